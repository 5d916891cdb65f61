/*
 * Defines immutable record types for the broker: a delivery saying where and to whom an input
 * goes, the value sent under the same attempt, binding and ticket, a receipt, and two records
 * describing secrets whose JSON property names are fixed in snake_case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CredsBroker.Shared;

public sealed record BrokerInputDelivery(
    string AttemptId,
    string PromptBinding,
    string PipeName,
    int RecipientProcessId,
    DateTimeOffset RecipientStartedUtc,
    string Ticket,
    DateTimeOffset ExpiresUtc);

/// <summary>
/// Repeats the AttemptId, PromptBinding and Ticket fields of BrokerInputDelivery alongside the
/// Value itself.
/// </summary>
public sealed record BrokerInputValue(
    string AttemptId,
    string PromptBinding,
    string Ticket,
    string Value);

public sealed record BrokerInputReceipt(
    bool Accepted,
    string? Code);

/// <summary>
/// Leaving out the last two arguments records FingerprintVersions.LegacySha256 and a null
/// algorithm.
/// </summary>
public sealed record SecretFingerprintInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("sha256_prefix")] string Sha256Prefix,
    [property: JsonPropertyName("last4")] string? Last4,
    [property: JsonPropertyName("length")] int Length,
    [property: JsonPropertyName("existed_at")] string ExistedAt,
    [property: JsonPropertyName("fingerprint_version")] int FingerprintVersion = FingerprintVersions.LegacySha256,
    [property: JsonPropertyName("algorithm")] string? Algorithm = null);

/// <summary>
/// Unlike SecretFingerprintInfo, the hash prefix, length and existed_at may be null here.
/// </summary>
public sealed record SecretSniffEntry(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("redacted_value")] string RedactedValue,
    [property: JsonPropertyName("sha256_prefix")] string? Sha256Prefix,
    [property: JsonPropertyName("length")] int? Length,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("existed_at")] string? ExistedAt,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("aliases")] string[]? Aliases = null);
