using System.Text.Json.Serialization;

namespace CredsBroker.Shared;

// Outer envelope for a sniff over a set of secret names.
public sealed record SecretSniffInfo(
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("accessible")] int Accessible,
    [property: JsonPropertyName("missing")] int Missing,
    [property: JsonPropertyName("empty")] int Empty,
    [property: JsonPropertyName("entries")] SecretSniffEntry[] Entries,
    [property: JsonPropertyName("sniffed_at")] string SniffedAt,
    [property: JsonPropertyName("fingerprint_version")] int FingerprintVersion = FingerprintVersions.LegacySha256);
