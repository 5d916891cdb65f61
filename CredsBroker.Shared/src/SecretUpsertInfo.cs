using System.Text.Json.Serialization;

namespace CredsBroker.Shared;

// Result of a single upsert.
public sealed record SecretUpsertInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("existing")] bool Existing,
    [property: JsonPropertyName("changed")] bool Changed,
    [property: JsonPropertyName("verified")] bool Verified);
