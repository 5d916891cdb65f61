/*
 * Defines the one JSON request shape for the broker: an operation name in "op" plus optional
 * parameters, each mapped to a snake_case wire name. Any field the JSON omits takes its default,
 * which is null for every optional member, so one type can carry the parameters of every operation
 * named in Ops.
 */
using System.Text.Json.Serialization;

namespace CredsBroker.Shared;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, where
/// System.Text.Json reads it both when writing and when binding constructor parameters. AgentInfo,
/// BrokerInputDelivery and RequestSigningRequest values appear as nested JSON objects.
/// </summary>
public sealed record BrokerRequest(
    [property: JsonPropertyName("op")] string Op,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("value")] string? Value = null,
    [property: JsonPropertyName("source")] string? Source = null,
    [property: JsonPropertyName("mode")] string? Mode = null,
    [property: JsonPropertyName("comment")] string? Comment = null,
    [property: JsonPropertyName("run_id")] string? RunId = null,
    [property: JsonPropertyName("approval_mode")] string? ApprovalMode = null,
    [property: JsonPropertyName("agent_id")] string? AgentId = null,
    [property: JsonPropertyName("app_id")] string? AppId = null,
    [property: JsonPropertyName("system_prompt")] string? SystemPrompt = null,
    [property: JsonPropertyName("scopes")] string[]? Scopes = null,
    [property: JsonPropertyName("ttl_days")] int? TtlDays = null,
    [property: JsonPropertyName("hello_required")] bool? HelloRequired = null,
    [property: JsonPropertyName("expires_in")] int? ExpiresIn = null,
    [property: JsonPropertyName("challenge_id")] string? ChallengeId = null,
    [property: JsonPropertyName("challenge_response")] string? ChallengeResponse = null,
    [property: JsonPropertyName("request_id")] string? RequestId = null,
    [property: JsonPropertyName("protocol_version")] int? ProtocolVersion = null,
    [property: JsonPropertyName("expected_agent")] AgentInfo? ExpectedAgent = null,
    [property: JsonPropertyName("input_delivery")] BrokerInputDelivery? InputDelivery = null,
    [property: JsonPropertyName("signing")] RequestSigningRequest? Signing = null,
    [property: JsonPropertyName("replace")] bool? Replace = null,
    [property: JsonPropertyName("purpose")] string? Purpose = null,
    [property: JsonPropertyName("fingerprint_version")] int? FingerprintVersion = null);
