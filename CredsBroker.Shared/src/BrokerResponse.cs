/*
 * Defines the JSON shape of broker replies, plus a record holding the inputs for a request-signing
 * operation. In the reply, only Ok is required and every other field has a default, so a reply
 * sets just the fields that apply to it. Each reply property carries an explicit snake_case JSON
 * name, which keeps the wire names fixed even if the C# names change.
 */
using System;
using System.Text.Json.Serialization;

namespace CredsBroker.Shared;

/// <summary>
/// ProtocolVersion is the one optional value not defaulting to null, so any reply built without
/// naming it carries ProtocolVersions.Current. ChallengeRule is still serialized under its old
/// name, while code that reads it gets an Obsolete warning.
/// </summary>
public sealed record BrokerResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("value")] string? Value = null,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("agents")] AgentInfo[]? Agents = null,
    [property: JsonPropertyName("status")] StatusInfo? Status = null,
    [property: JsonPropertyName("secret_upsert")] SecretUpsertInfo? SecretUpsert = null,
    [property: JsonPropertyName("fingerprint")] SecretFingerprintInfo? Fingerprint = null,
    [property: JsonPropertyName("refresh_required")] bool? RefreshRequired = null,
    [property: JsonPropertyName("expired_tiers")] string[]? ExpiredTiers = null,
    [property: JsonPropertyName("refresh_command")] string? RefreshCommand = null,
    [property: JsonPropertyName("challenge_required")] bool? ChallengeRequired = null,
    [property: JsonPropertyName("challenge_rule")]
    [property: Obsolete("Broker no longer sends the challenge rule. Field retained for wire compat only. Will be removed in a future major version.")]
    string? ChallengeRule = null,
    [property: JsonPropertyName("challenge_id")] string? ChallengeId = null,
    [property: JsonPropertyName("request_id")] string? RequestId = null,
    [property: JsonPropertyName("sniff")] SecretSniffInfo? Sniff = null,
    [property: JsonPropertyName("principal")] RuntimePrincipalInfo? Principal = null,
    [property: JsonPropertyName("protocol_version")] int ProtocolVersion = ProtocolVersions.Current,
    // Capability advertisement. Optional.
    [property: JsonPropertyName("capabilities")] string[]? Capabilities = null,
    [property: JsonPropertyName("input_outcome")] string? InputOutcome = null,
    [property: JsonPropertyName("input_failure_code")] string? InputFailureCode = null,
    // Structured request-signing payload. Null when no signing result applies.
    [property: JsonPropertyName("signing_result")] RequestSigningResult? SigningResult = null,
    // Machine-readable failure code.
    [property: JsonPropertyName("error_code")] string? ErrorCode = null
);

/// <summary>
/// Every parameter is a required, non-nullable value. No JsonPropertyName attributes are applied,
/// so any JSON names come from the serializer's naming policy rather than fixed snake_case names.
/// </summary>
public sealed record RequestSigningRequest(
    int SchemaVersion,
    string IssuanceId,
    string GrantId,
    string GrantRevisionSha256,
    string TargetId,
    string TargetOrigin,
    string TargetIdentitySha256,
    string TargetConfigurationSha256,
    string Channel,
    string Kid,
    string Purpose,
    string Method,
    string PathAndQuery,
    string BodySha256
);
