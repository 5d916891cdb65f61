using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CredsBroker.Shared;

/// <summary>Request envelope read from the client over the pipe.</summary>
public sealed record IpcRequest(
    [property: JsonPropertyName("op")] string? Op,
    [property: JsonPropertyName("tier")] string? Tier,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("project_dir")] string? ProjectDir,
    [property: JsonPropertyName("challenge_response")] string? ChallengeResponse,
    [property: JsonPropertyName("protocol_version")] int? ProtocolVersion);

/// <summary>Response envelope returned from the service to the client.</summary>
public sealed record IpcResponse(
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("is_error")] bool IsError,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("challenge")] string? Challenge = null,
    [property: JsonPropertyName("tier")] string? Tier = null,
    [property: JsonPropertyName("pid")] int? Pid = null,
    [property: JsonPropertyName("lease_expires_in_s")] int? LeaseExpiresInS = null,
    [property: JsonPropertyName("env")] IReadOnlyDictionary<string, string>? Env = null,
    [property: JsonPropertyName("audit_seq")] long? AuditSeq = null,
    [property: JsonPropertyName("audit_hash")] string? AuditHash = null,
    [property: JsonPropertyName("run_dir")] string? RunDir = null,
    [property: JsonPropertyName("transport")] string? Transport = null,
    [property: JsonPropertyName("transport_detail")] string? TransportDetail = null,
    [property: JsonPropertyName("project_count")] int? ProjectCount = null,
    [property: JsonPropertyName("vault_reachable")] bool? VaultReachable = null,
    [property: JsonPropertyName("agent_count")] int? AgentCount = null,
    [property: JsonPropertyName("yubikey_gated_tiers")] int? YubiKeyGatedTiers = null,
    [property: JsonPropertyName("tls_pinned")] bool? TlsPinned = null,
    [property: JsonPropertyName("renewal_interval_s")] int? RenewalIntervalS = null,
    [property: JsonPropertyName("protocol_version")] int? ProtocolVersion = null,
    [property: JsonPropertyName("expires_in_s")] int? ExpiresInS = null,
    [property: JsonPropertyName("priority")] string[]? Priority = null,
    [property: JsonPropertyName("tier_ttl_s")] Dictionary<string, int>? TierTtlS = null,
    [property: JsonPropertyName("metrics")] MetricsInfo? Metrics = null,
    [property: JsonPropertyName("config_schema_version")] int? ConfigSchemaVersion = null);

/// <summary>
///     Aggregate service metrics. <c>ByOp</c> buckets per opcode for
///     total/allowed/denied counts and average/maximum latency.
/// </summary>
public sealed record MetricsInfo(
    [property: JsonPropertyName("total_requests")] long TotalRequests,
    [property: JsonPropertyName("total_allows")] long TotalAllows,
    [property: JsonPropertyName("total_denies")] long TotalDenies,
    [property: JsonPropertyName("total_challenge_issued")] long TotalChallengeIssued,
    [property: JsonPropertyName("total_challenge_failed")] long TotalChallengeFailed,
    [property: JsonPropertyName("total_refresh_required")] long TotalRefreshRequired,
    [property: JsonPropertyName("vault_probe_failures")] long VaultProbeFailures,
    [property: JsonPropertyName("pipe_denials")] long PipeDenials,
    [property: JsonPropertyName("audit_chain_breaks")] long AuditChainBreaks,
    [property: JsonPropertyName("internal_errors")] long InternalErrors,
    [property: JsonPropertyName("by_op")] IReadOnlyDictionary<string, MetricsOpInfo>? ByOp = null);

/// <summary>Per-opcode metrics bucket.</summary>
public sealed record MetricsOpInfo(
    [property: JsonPropertyName("total")] long Total,
    [property: JsonPropertyName("allowed")] long Allowed,
    [property: JsonPropertyName("denied")] long Denied,
    [property: JsonPropertyName("avg_ms")] long AvgMs,
    [property: JsonPropertyName("max_ms")] long MaxMs);
