using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using CredsBroker.Shared;

namespace CredsBroker.Client;

/// <summary>
/// Reads one secret from the per-user credentials broker over its named pipe. Each frame on the
/// pipe is a u32 little-endian length followed by that many bytes of UTF-8 JSON: one
/// <see cref="BrokerRequest"/> out, one <see cref="BrokerResponse"/> back.
/// </summary>
public static class Creds
{
    /// <summary>The app id sent with every request, so the broker knows which app asks.</summary>
    public static string? AppId { get; set; }

    /// <summary>
    /// The secret, or null when the broker is not running, refuses or does not answer within
    /// <paramref name="timeoutMs"/>. Only the caller's own cancellation throws.
    /// </summary>
    public static async Task<string?> TryGetAsync(string name, int timeoutMs, CancellationToken ct)
    {
        var result = await GetAsync(name, timeoutMs, ct);
        return result.Status == CredsStatus.Ok ? result.Value : null;
    }

    static async Task<CredsResult> GetAsync(string name, int timeoutMs, CancellationToken ct)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(timeoutMs);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName.ForCurrentUser(), PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(budget.Token);
            if (PipeServerCheck.Verify(pipe) is { } problem)
                return new CredsResult(CredsStatus.Unavailable, Error: problem);

            var request = new BrokerRequest(Ops.Get, Name: name, AppId: AppId, ProtocolVersion: ProtocolVersions.Current);
            var body = JsonSerializer.SerializeToUtf8Bytes(request, ProtocolJsonContext.Default.BrokerRequest);
            var header = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)body.Length);
            await pipe.WriteAsync(header, budget.Token);
            await pipe.WriteAsync(body, budget.Token);
            await pipe.FlushAsync(budget.Token);

            await pipe.ReadExactlyAsync(header, budget.Token);
            var reply = new byte[checked((int)BinaryPrimitives.ReadUInt32LittleEndian(header))];
            await pipe.ReadExactlyAsync(reply, budget.Token);
            var response = JsonSerializer.Deserialize(reply, ProtocolJsonContext.Default.BrokerResponse)
                           ?? throw new InvalidDataException("The broker sent an empty response.");

            var status = response.Ok ? CredsStatus.Ok
                : response.RefreshRequired == true ? CredsStatus.RefreshRequired
                : response.ChallengeRequired == true ? CredsStatus.ChallengeRequired
                : CredsStatus.Denied;
            return new CredsResult(status, response.Value, response.ChallengeId, response.RefreshCommand, response.Error, response.RequestId);
        }
        // Not running, refused, timed out or garbled all read as unavailable; the caller's own
        // cancellation still throws.
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            return new CredsResult(CredsStatus.Unavailable, Error: e.Message);
        }
    }
}
