using Microsoft.Extensions.Logging;
using MyLLMConnector.Transport.Abstractions;

namespace GalbeDor.Web;

public sealed record CoachConnectionStatus(string State, string? Reason, DateTimeOffset CheckedAt);

// Expected ways the AI refuses a request, carrying a short reason.
// Ordinary failures keep their real exception type (timeout,
// HttpRequestException, ...) for the caller's own catch.
public sealed class IeltsAiRefusedException(string reason, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public string Reason { get; } = reason;
}

// Checks that the app can reach the AI provider, i.e. its credential
// resolves and the provider's model list answers.
//
// A failed check is cached for a minute so a closed gateway costs the
// coach one probe per minute rather than one per press; a successful
// check is cached for five minutes.
public sealed class IeltsAiConnectionProbe
{
    /// <summary>
    /// A ready result checked at minute 0 is reused until minute 5; an unavailable one only until
    /// minute 1.
    /// </summary>
    public static readonly TimeSpan ReadyFor = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan UnavailableFor = TimeSpan.FromMinutes(1);
    /// <summary>
    /// One budget for the whole probe, covering both credential resolution and the model-list
    /// request.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

    private readonly HttpClient client;
    private readonly CompatibleChatConnection connection;
    private readonly Func<string, CancellationToken, Task<string>> resolveCredential;
    private readonly ILogger? logger;
    private readonly TimeProvider clock;
    /// <summary>
    /// Lets only one probe run at a time, so simultaneous presses share a single request to the
    /// provider.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private CoachConnectionStatus? last;

    public IeltsAiConnectionProbe(
        HttpClient client,
        CompatibleChatConnection connection,
        Func<string, CancellationToken, Task<string>> resolveCredential,
        TimeProvider? time = null,
        ILogger? logger = null)
    {
        this.client = client;
        this.connection = connection;
        this.resolveCredential = resolveCredential;
        this.logger = logger;
        clock = time ?? TimeProvider.System;
    }

    public async Task<CoachConnectionStatus> Check(CancellationToken ct)
    {
        var cached = Fresh();
        if (cached is not null) return cached;

        try
        {
            await gate.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Cancelled while waiting for the gate: the last result is returned even if stale, and
            // nothing new is cached.
            return last ?? Unavailable("The connection check was interrupted.");
        }

        try
        {
            // Checked again under the gate, so a caller that waited behind a probe gets that
            // probe's result instead of starting another.
            return Fresh() ?? (last = await Probe());
        }
        finally
        {
            gate.Release();
        }
    }

    // A connection answered yesterday says nothing about whether it
    // answers now, so "connected" expires even when nothing here was
    // touched.
    private CoachConnectionStatus? Fresh() =>
        last is { } status && clock.GetUtcNow() - status.CheckedAt < (status.State == "ready" ? ReadyFor : UnavailableFor)
            ? status
            : null;

    private CoachConnectionStatus Unavailable(string reason) => new("unavailable", reason, clock.GetUtcNow());

    private async Task<CoachConnectionStatus> Probe()
    {
        // The caller's token never reaches the probe, so a caller giving up does not cut short a
        // probe others are queued behind; the timer follows the injected clock.
        using var budget = new CancellationTokenSource(Timeout, clock);
        var ct = budget.Token;
        try
        {
            var token = await resolveCredential(connection.CredentialReference, ct);
            // Trimming avoids a double slash: a base ending in /v1/ gives .../v1/models.
            using var request = new HttpRequestMessage(HttpMethod.Get, connection.BaseUrl.TrimEnd('/') + "/models");
            request.Headers.Authorization = new("Bearer", token);
            // Only the status code is used, so the body is never read.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.IsSuccessStatusCode)
                return new("ready", "Connected to the AI provider.", clock.GetUtcNow());
            logger?.LogWarning(
                "IELTS coach connection check: provider answered HTTP {Status}", (int)response.StatusCode);
            // 401 and 403 point at the credential; any other status gets a generic reason carrying
            // its code.
            var refused = response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                or System.Net.HttpStatusCode.Forbidden;
            return Unavailable(refused
                ? "The AI provider did not accept this app's credential."
                : $"The AI provider answered with an error (HTTP {(int)response.StatusCode}).");
        }
        catch (Exception failure)
        {
            // Only the exception's type name is logged, not its message.
            logger?.LogWarning(
                "IELTS coach connection check failed ({ExceptionType})", failure.GetType().Name);
            // When the eight-second budget runs out, the failure arrives as
            // OperationCanceledException.
            var reason = failure switch
            {
                IeltsAiRefusedException refusal => refusal.Message,
                OperationCanceledException => "The AI provider did not answer the connection check in time.",
                HttpRequestException => "The AI provider could not be reached.",
                _ => "The AI connection could not be checked."
            };
            return Unavailable(reason);
        }
    }
}
