/*
 * Registers the IELTS AI services from the "Ielts:Ai" configuration section. It validates the
 * budget, model pricing and context window at startup and records them in an immutable host
 * policy. When AI is enabled, each scope gets an assistant whose chat calls pass through budget
 * control and then an authorization check before reaching the provider. Budget control sizes the
 * request and picks the tier, reserves spend and settles it. The credential, reservation and
 * settlement callbacks are wrapped by the guard helpers so their failures reach the student as
 * refusals.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Json;
using GalbeDor.Persistence;
using Microsoft.Extensions.DependencyInjection.Extensions;
using MyLLMConnector.Transport.Services;
using MyLLMConnector.Transport.Abstractions;

namespace GalbeDor.Web;

/// <summary>Immutable, non-secret runtime policy resolved once at startup from reviewed settings.</summary>
public sealed record IeltsAiHostPolicy(bool Enabled, IeltsAiBudgetOptions Budget, IeltsAiModelPreset[] Models, int ContextWindowTokens = 32768);

/// <summary>
/// Host composition for the REVIEWED endpoint path. No settings value performs network IO; invalid
/// low-level security configuration remains a startup exception rather than a user fallback.
/// </summary>
public static class IeltsAiRegistration
{
    public static IServiceCollection AddIeltsAi(
        this IServiceCollection services,
        IConfiguration configuration,
        Func<string, CancellationToken, Task<string?>> resolveCredential)
    {
        // Budget options fall back to defaults when the section is absent, and those defaults must
        // still pass IsValid and the $4 monthly ceiling.
        var section = configuration.GetSection("Ielts:Ai");
        var budget = section.GetSection("Budget").Get<IeltsAiBudgetOptions>() ?? new();
        if (!budget.IsValid() || budget.MonthlyBudgetUsd > 4)
            throw new InvalidOperationException("IELTS AI budget must be positive and at most $4 per monthly store ledger.");
        var enabled = section.GetValue<bool>("Enabled");
        var qualification = section.GetValue<bool>("QualificationMode");
        var models = new List<IeltsAiModelPreset>();
        // Only an OpenAI provider may use the built-in preset model names and prices unchanged;
        // any other enabled provider must supply every tier explicitly.
        var providerSelected = string.Equals(section["Provider"], "OpenAI", StringComparison.OrdinalIgnoreCase);
        foreach (var preset in IeltsAiModels.Presets)
        {
            // A disabled host also takes this branch, so its policy still lists the presets, for
            // example for display.
            if (!enabled || providerSelected)
            {
                // Only the "efficient" tier falls back to the flat "Model" key; every tier finally
                // falls back to its preset model name.
                var configuredModel = section[$"Models:{preset.Tier}:Model"] ?? ((preset.Tier == "efficient" ? section["Model"] : null) ?? preset.Model);
                // A model name that differs from the preset keeps that tier only with positive
                // input and output prices and a price source; otherwise the tier is dropped.
                if (configuredModel == preset.Model) models.Add(preset);
                else if (section.GetValue<decimal>($"Models:{preset.Tier}:InputUsdPerMillion") > 0 &&
                         section.GetValue<decimal>($"Models:{preset.Tier}:OutputUsdPerMillion") > 0 &&
                         !string.IsNullOrWhiteSpace(section[$"Models:{preset.Tier}:PriceSource"]))
                    models.Add(preset with
                    {
                        Model = configuredModel,
                        InputUsdPerMillion = section.GetValue<decimal>($"Models:{preset.Tier}:InputUsdPerMillion"),
                        OutputUsdPerMillion = section.GetValue<decimal>($"Models:{preset.Tier}:OutputUsdPerMillion"),
                        PriceSource = section[$"Models:{preset.Tier}:PriceSource"]!
                    });
                continue;
            }
            // For a non-OpenAI provider nothing comes from the preset except its tier and other
            // fields. A missing model, a non-positive price or a blank source drops the tier.
            var model = section[$"Models:{preset.Tier}:Model"] ?? (preset.Tier == "efficient" ? section["Model"] : null);
            var input = section.GetValue<decimal>($"Models:{preset.Tier}:InputUsdPerMillion");
            var output = section.GetValue<decimal>($"Models:{preset.Tier}:OutputUsdPerMillion");
            if (!string.IsNullOrWhiteSpace(model) && input > 0 && output > 0 && !string.IsNullOrWhiteSpace(section[$"Models:{preset.Tier}:PriceSource"]))
                models.Add(preset with { Model = model, Provider = section["Provider"] ?? "", InputUsdPerMillion = input, OutputUsdPerMillion = output, PriceSource = section[$"Models:{preset.Tier}:PriceSource"]! });
        }
        // With the default of 32768, a request of 4096 output tokens leaves 27648 bytes for the
        // serialized request at the check below.
        var contextWindow = section.GetValue<int?>("ContextWindowTokens") ?? 32768;
        if (contextWindow < 16384 || contextWindow > 131072)
            throw new InvalidOperationException("IELTS context window must be 16384..131072 tokens.");
        // Replace runs before the enabled check, so disabled hosts still expose a policy and a
        // second call overwrites rather than duplicates it.
        services.Replace(ServiceDescriptor.Singleton(new IeltsAiHostPolicy(enabled, budget, [.. models], contextWindow)));
        if (!enabled) return services;
        // The assistant below uses the efficient model as its default, so an enabled host without
        // it fails at startup.
        if (models.All(p => p.Tier != "efficient")) throw new InvalidOperationException("An efficient model with explicit admitted pricing is required.");
        var connection = new CompatibleChatConnection("ielts-host", section["Provider"] ?? "", section["BaseUrl"] ?? "", section["CredentialReference"] ?? "");
        // Validating here turns a bad provider, URL or credential reference into a startup
        // exception instead of a per-request refusal.
        connection.Validate(); // fail fast on an invalid connection
        var guarded = GuardCredential(resolveCredential);
        // One HttpClient is shared by the probe and every scope, and the container disposes it.
        services.AddSingleton<IeltsHttpClient>();
        services.AddSingleton<IeltsAiConnectionProbe>(sp => new IeltsAiConnectionProbe(
            sp.GetRequiredService<IeltsHttpClient>().Client, connection, guarded, sp.GetService<TimeProvider>(), sp.GetService<ILoggerFactory>()?.CreateLogger<IeltsAiConnectionProbe>()));
        services.AddScoped<IIeltsAssistant>(sp =>
        {
            var http = sp.GetRequiredService<IeltsHttpClient>().Client;
            // The authorization callback refuses unless the connection equals the configured one,
            // the model is an admitted preset and no tools are requested.
            ICompatibleChatCompletionService chat = new CompatibleChatService(http, guarded,
                // Authorize to the EXACT configured endpoint credential, never to peer metadata.
                (candidate, request, _) =>
                    candidate != connection || !models.Any(p => p.Model == request.Model) || request.Tools.Count > 0
                        ? throw new IeltsAiRefusedException("not-admitted", "This request is not admitted for the configured AI connection, so nothing was sent.")
                        : Task.FromResult(request));
            var scopeFactory = sp.GetRequiredService<IServiceScopeFactory>();
            var accessor = sp.GetRequiredService<IHttpContextAccessor>();
            // Captured per scope, so the first chat call fixes the tier and later calls in the
            // same scope skip the profile lookup.
            string? pinnedTier = null;
            chat = new BudgetedIeltsChatService(
                chat,
                async (request, ct) =>
                {
                    // A cheap pre-check in bytes plus 1024 spare. Oversized requests are refused
                    // before any reservation is made.
                    if (JsonSerializer.SerializeToUtf8Bytes(request, Wire.Json).Length + request.MaxOutputTokens + 1024 > contextWindow)
                        throw new IeltsAiRefusedException("too-large", "This question and its context are larger than the AI model allows. Ask about a smaller part.");
                    var tier = pinnedTier ?? "efficient";
                    // Without a parsable route "id", the tier stays "efficient" and no profile
                    // access is checked.
                    if (pinnedTier == null && Guid.TryParse(accessor.HttpContext?.Request.RouteValues["id"]?.ToString(), out var profileId))
                    {
                        var actor = await sp.GetRequiredService<IIeltsAccess>().Current(ct);
                        // A profile the current actor cannot read yields a refusal rather than a
                        // fallback tier.
                        var projection = await sp.GetRequiredService<IeltsService>().Read(actor, profileId, ct)
                            ?? throw new IeltsAiRefusedException("not-admitted", "This profile cannot use the AI connection.");
                        tier = Wire.Decode<ProfileSettings>(projection.Profile.SettingsJson).AiTier;
                    }
                    pinnedTier = tier;
                    // A tier stored in settings but dropped during configuration, for example for
                    // lacking pricing, is refused here.
                    return models.SingleOrDefault(p => p.Tier == tier) ?? throw new IeltsAiRefusedException("not-admitted", "The AI model chosen in Settings is not available in this app. Choose another model.");
                },
                GuardReservation(async (input, ct) =>
                {
                    // A fresh scope keeps each reservation's persistence work separate from the
                    // request scope's services.
                    using var scope = scopeFactory.CreateScope();
                    var service = scope.ServiceProvider.GetRequiredService<IeltsService>();
                    // Unauthenticated callers share the "local" owner for budget accounting.
                    var owner = accessor.HttpContext?.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "local";
                    return await service.ReserveAiSpend(input.EstimatedUsd, input.Model, owner, budget.MonthlyBudgetUsd, budget.MaxCalls, budget.SessionBudgetUsd, budget.SessionMaxCalls, qualification, ct);
                }),
                GuardSettlement(async (settlement, ct) =>
                {
                    using var scope = scopeFactory.CreateScope();
                    // The settlement callback is called with CancellationToken.None, so the write
                    // is not stopped by caller cancellation.
                    await scope.ServiceProvider.GetRequiredService<IeltsService>().SettleAiSpend(settlement.ReservationId, settlement.ChargedUsd, settlement.State, ct);
                }));
            // The efficient model is passed as the assistant's default model, independent of the
            // tier later pinned for a profile.
            return new ConnectedIeltsAssistant(
                chat, connection, models.Single(p => p.Tier == "efficient").Model, sp.GetRequiredService<IeltsAiConnectionProbe>(), sp.GetService<ILoggerFactory>()?.CreateLogger<ConnectedIeltsAssistant>());
        });
        return services;
    }

    /// <summary>Turns every credential-loader fault into the generic refusal the student sees.</summary>
    public static Func<string, CancellationToken, Task<string>> GuardCredential(
        Func<string, CancellationToken, Task<string?>> resolveCredential) =>
        async (reference, ct) =>
        {
            string? credential;
            // Both a thrown fault and a blank result give the same refusal text, so the student
            // cannot tell them apart.
            try { credential = await resolveCredential(reference, ct); }
            // Cancellation is control flow, not a credential problem.
            catch (OperationCanceledException) { throw; }
            // A faulting loader would otherwise expose raw database or protector wording.
            catch (Exception cause) { throw new IeltsAiRefusedException("credential", "The AI credential could not be loaded, so nothing was sent to the AI provider.", cause); }
            return string.IsNullOrWhiteSpace(credential)
                ? throw new IeltsAiRefusedException("credential", "The AI credential could not be loaded, so nothing was sent to the AI provider.")
                : credential;
        };

    /// <summary>Turns a refused reservation into the budget refusal the student sees.</summary>
    public static Func<AiBudgetReservationInput, CancellationToken, Task<string>> GuardReservation(
        Func<AiBudgetReservationInput, CancellationToken, Task<string>> reserve) =>
        async (input, ct) =>
        {
            // Only InvalidDataException is translated; other exceptions from the reserve callback
            // pass through unchanged.
            try { return await reserve(input, ct); }
            // Nothing has left the machine yet, so the hard budget remains protected.
            catch (InvalidDataException cause) { throw new IeltsAiRefusedException("budget", "The AI spending limit stopped this request, so nothing was sent to the AI provider.", cause); }
        };

    /// <summary>
    /// Writes the settlement, then refuses if provider usage crossed the admitted reservation -
    /// the settled charge is then the observed one and further AI needs budget review.
    /// </summary>
    public static Func<AiBudgetSettlement, CancellationToken, Task> GuardSettlement(
        Func<AiBudgetSettlement, CancellationToken, Task> settle) =>
        async (settlement, ct) =>
        {
            // The settlement is written before the check, so an exceeded charge is recorded even
            // though the call then fails. Because this throws first, the student sees this
            // refusal, not the InvalidDataException the chat service would raise next.
            await settle(settlement, ct);
            if (settlement.State == "usage-exceeded-reservation")
                throw new IeltsAiRefusedException("budget", "The AI answer used more than its reserved budget, so AI is paused until the budget is reviewed.");
        };

    /// <summary>
    /// Wraps the client so the container owns and disposes it as a singleton.
    /// </summary>
    private sealed class IeltsHttpClient : IDisposable
    {
        public HttpClient Client { get; } = CompatibleChatService.CreateHttpClient();
        public void Dispose() => Client.Dispose();
    }
}
