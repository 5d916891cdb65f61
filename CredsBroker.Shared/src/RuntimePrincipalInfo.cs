using System.Text.Json.Serialization;

namespace CredsBroker.Shared;

// Identity of a calling runtime process and how it was reached.
public sealed record RuntimePrincipalInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("transport")] string Transport,
    [property: JsonPropertyName("process_id")] long? ProcessId = null,
    [property: JsonPropertyName("executable_path")] string? ExecutablePath = null,
    [property: JsonPropertyName("executable_sha256")] string? ExecutableSha256 = null,
    [property: JsonPropertyName("process_started_at")] string? ProcessStartedAt = null,
    [property: JsonPropertyName("attested")] bool Attested = false);
