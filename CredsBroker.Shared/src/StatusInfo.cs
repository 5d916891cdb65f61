using System.Text.Json.Serialization;

namespace CredsBroker.Shared;

/// <summary>Service status snapshot.</summary>
public sealed record StatusInfo(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("vault_endpoint")] string VaultEndpoint,
    [property: JsonPropertyName("vault_reachable")] bool VaultReachable,
    [property: JsonPropertyName("agents")] int AgentCount,
    [property: JsonPropertyName("uptime_seconds")] long UptimeSeconds,
    [property: JsonPropertyName("transport")] string? Transport = null,
    [property: JsonPropertyName("transport_detail")] string? TransportDetail = null,
    [property: JsonPropertyName("projects")] int ProjectCount = 1,
    [property: JsonPropertyName("tls_pinned")] bool TlsPinned = false,
    [property: JsonPropertyName("yubikey_gated_tiers")] int YubiKeyGatedTiers = 0,
    [property: JsonPropertyName("expired_tiers")] string[]? ExpiredTiers = null,
    [property: JsonPropertyName("metrics")] MetricsInfo? Metrics = null,
    [property: JsonPropertyName("protocol_version")] int ProtocolVersion = ProtocolVersions.Current,
    [property: JsonPropertyName("config_schema_version")] int ConfigSchemaVersion = 2);
