using System.Text.Json;
using GalbeDor.Persistence;
using MyLLMConnector.Transport.Abstractions;

namespace GalbeDor.Web;

/// <summary>
/// Fail-closed IELTS provider boundary: selects and bounds the model, requires an accepted durable
/// budget reservation before dispatch and writes a single settlement after the exact attempt ends.
/// </summary>
public sealed class BudgetedIeltsChatService(
    ICompatibleChatCompletionService inner,
    Func<CompatibleChatRequest, CancellationToken, Task<IeltsAiModelPreset>> selectModel,
    Func<AiBudgetReservationInput, CancellationToken, Task<string>> reserve,
    Func<AiBudgetSettlement, CancellationToken, Task> settle) : ICompatibleChatCompletionService
{
    /// <summary>Absolute qualification allowance.</summary>
    public static readonly decimal QualificationHardCapUsd = 4m;
    public const int QualificationHardMaxCalls = 20;

    /// <summary>
    /// Order matters: the model is chosen and the request prepared before estimating, so the
    /// reservation prices exactly what is sent. Dispatch happens only after a non-blank reservation
    /// id, and every dispatch attempt ends in exactly one settle call.
    /// </summary>
    public async Task<CompatibleChatCompletion> CompleteAsync(
        CompatibleChatConnection connection,
        CompatibleChatRequest request,
        CancellationToken cancellationToken = default)
    {
        // This is checked before reserving, so an already-cancelled call reserves nothing.
        cancellationToken.ThrowIfCancellationRequested();
        connection.Validate();
        var preset = await selectModel(request, cancellationToken);
        // The caller's model is always replaced by the selected preset's model.
        var prepared = request with { Model = preset.Model };
        if (string.Equals(preset.Provider, "OpenAI", StringComparison.OrdinalIgnoreCase))
        {
            // OpenAI models use the modern token field and the provider's default sampling.
            prepared = prepared with
            {
                TokenField = CompatibleChatTokenField.MaxCompletionTokens,
                Temperature = null,
                TopP = null
            };
        }
        // The reservation is the maximum possible provider charge under the UTF-8 SDK wire
        // estimate, a fixed protocol allowance and the model's exact output ceiling.
        var input = Estimate(prepared, preset);
        var reservationId = await reserve(input, cancellationToken);
        // An empty reservation id means refusal or missing budget persistence and must never be dispatched.
        if (string.IsNullOrWhiteSpace(reservationId)) throw new InvalidDataException("AI budget reservation was not durably accepted.");
        CompatibleChatCompletion result;
        try { result = await inner.CompleteAsync(connection, prepared, cancellationToken); }
        catch
        {
            // Cancellation or provider failure may already have reached the network; preserve the
            // reservation as a conservative uncertain charge. Use no caller token so caller
            // cancellation cannot prevent the exact reservation from being closed.
            await settle(new AiBudgetSettlement(reservationId, input.Model, input.Tier, input.EstimatedUsd, input.EstimatedUsd, null, null, false, "uncertain"), CancellationToken.None);
            // If settle itself throws, that exception replaces the provider's.
            throw;
        }
        var observed = Settlement(input, reservationId, result);
        await settle(observed, CancellationToken.None);
        // This is reached only when settle returns normally. When composed with GuardSettlement,
        // that guard throws its own refusal for this state first.
        if (observed.State == "usage-exceeded-reservation")
            throw new InvalidDataException("Provider usage exceeded its admitted token bounds. Further AI requires budget review.");
        return result;
    }

    /// <summary>Pure fail-closed estimate.</summary>
    public static AiBudgetReservationInput Estimate(CompatibleChatRequest request, IeltsAiModelPreset preset)
    {
        if (string.IsNullOrWhiteSpace(preset.Model) || string.IsNullOrWhiteSpace(preset.Tier) ||
            preset.InputUsdPerMillion <= 0 || preset.OutputUsdPerMillion <= 0 ||
            string.IsNullOrWhiteSpace(preset.PriceSource))
            throw new InvalidDataException("An exact model and explicit positive input/output pricing are required before AI dispatch.");
        if (request.OmitMaxOutputTokens || request.MaxOutputTokens is <= 0 or > 128000 ||
            request.Tools.Count > 0 || request.RequiredTool != null ||
            request.Messages.Any(m => m.ContentItems?.Any(p => p.Type != "text") == true))
            throw new InvalidDataException("Budgeted IELTS requests require bounded text output and no provider tools or images.");
        // Exact SDK-serialized bytes plus a protocol allowance, so multibyte scripts and unknown
        // tokenizers cannot understate the estimate.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(request, Wire.Json).Length;
        // checked makes an oversized count throw OverflowException instead of wrapping. Example:
        // 10,000 bytes and 3 messages give 10,000 + 256 + 192 = 10,448.
        var inputUpperBound = checked(serialized + 256L + 64L * request.Messages.Count);
        // Providers can price the same token family at different context tiers. Reserve the higher
        // deterministic tier only when the conservative input estimate has crossed the lower edge.
        var largeTier = inputUpperBound > 272000;
        // The 2.5 input factor applies in both tiers. Example at $1 input and $4 output per
        // million: the small tier uses 2.5 and 4, the large tier 5 and 6.
        var inputRate = preset.InputUsdPerMillion * (largeTier ? 2m : 1m) * 2.5m;
        var outputRate = preset.OutputUsdPerMillion * (largeTier ? 1.5m : 1m);
        // Example in the small tier: (10,448 × 2.5 + 1,000 output tokens × 4) / 1,000,000 =
        // $0.03012.
        var estimated = (inputUpperBound * inputRate + request.MaxOutputTokens * outputRate) / 1_000_000m;
        // The scaled rates, not the preset's raw prices, are passed on to the reservation.
        return new AiBudgetReservationInput(preset.Model, preset.Tier, estimated, inputUpperBound, request.MaxOutputTokens, inputRate, outputRate, preset.PriceSource, preset.PricingVersion);
    }

    /// <summary>Pure settlement.</summary>
    public static AiBudgetSettlement Settlement(AiBudgetReservationInput reservation, string id, CompatibleChatCompletion response)
    {
        // Null or negative token counts count as missing usage, and the full estimate stays
        // charged.
        if (!response.HasUsage || response.InputTokens is not >= 0 || response.OutputTokens is not >= 0)
            // A refund without provider usage would be an attacker-controlled free request. Keep
            // the bounded estimate and require monthly reconciliation.
            return new AiBudgetSettlement(id, reservation.Model, reservation.Tier, reservation.EstimatedUsd, reservation.EstimatedUsd, response.InputTokens, response.OutputTokens, false, "missing-usage");
        var actual = (response.InputTokens!.Value * reservation.InputUsdPerMillion + response.OutputTokens!.Value * reservation.OutputUsdPerMillion) / 1_000_000m;
        // Observed usage can reveal that the estimate understated serialization or tokenization.
        // Charge at least the reservation and require remediation instead of expanding the
        // admitted request after it has returned.
        var exceededTokenBounds = response.InputTokens > reservation.InputUpperBound || response.OutputTokens > reservation.MaxOutputTokens;
        // This is exceeded when either token count passes its reserved bound or the priced cost
        // passes the estimate; the charge is then never below the estimate. Otherwise the charge
        // is the observed cost, which is at most the estimate.
        var exceeded = exceededTokenBounds || actual > reservation.EstimatedUsd;
        return new AiBudgetSettlement(id, reservation.Model, reservation.Tier, reservation.EstimatedUsd, exceeded ? Math.Max(actual, reservation.EstimatedUsd) : actual, response.InputTokens, response.OutputTokens, true, exceeded ? "usage-exceeded-reservation" : "settled-upper-bound");
    }
}
