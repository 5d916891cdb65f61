using CredsBroker.Shared;

namespace CredsBroker.Client;

/// <summary>The response envelope for a single credential probe. Mirrors the
/// broker's <see cref="BrokerResponse"/> minus the wire metadata.</summary>
public sealed record CredsResult(
    CredsStatus Status,
    string? Value = null,
    string? ChallengeId = null,
    string? RefreshCommand = null,
    string? Error = null,
    string? RequestId = null);

/// <summary>Identifying facts about a secret value without the value itself:
/// hash prefix, last four characters, length and creation time.</summary>
public sealed record SecretFingerprint(
    string Name,
    string Sha256Prefix,
    string Last4,
    int Length,
    string ExistedAt);

/// <summary>
/// One row per secret referenced in the manifest, after Key Vault
/// enumeration. No values are returned — inventory + hash-prefix only.
/// </summary>
public sealed record SniffResult(
    int Total,
    int Accessible,
    int Missing,
    int Empty,
    SniffEntry[] Entries,
    string SniffedAt);

/// <summary>
/// One inventory row per secret. Sha256Prefix, Length, ExistedAt, Kind and Aliases are nullable, so
/// consumers must handle rows where any of them is absent.
/// </summary>
public sealed record SniffEntry(
    string Name,
    string Category,
    string Description,
    string RedactedValue,
    string? Sha256Prefix,
    int? Length,
    string Status,
    string? ExistedAt,
    string? Kind,
    string[]? Aliases);

/// <summary>Thrown when a caller asked for an INFI_-prefixed secret and the
/// broker forbids any fallback source.</summary>
public sealed class InfiBrokerRequiredException : Exception
{
    /// <summary>
    /// The message quotes only the secret name and points to the runbook. Name keeps the same
    /// string for callers that branch on it without parsing the message.
    /// </summary>
    public InfiBrokerRequiredException(string name) : base($"'{name}' is INFI_-prefixed and must come from creds-broker. The broker was unreachable or the value is missing. See docs/14-secret-rotation-runbooks.md and the README in src/CredsBroker.Client/.") => Name = name;
    public string Name { get; }
}
