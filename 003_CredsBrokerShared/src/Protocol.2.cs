using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CredsBroker.Shared;

/// <summary>
/// Wire shape of every client call. With the context's snake_case policy, RunId is sent as "run_id"
/// and TtlDays as "ttl_days". Null members are left out of the JSON, so only the fields an op sets
/// are sent.
/// </summary>
public sealed class BrokerRequest
{
    /// <summary>
    /// Op is never null, so "op" is always written, as an empty string when not set.
    /// </summary>
    public string Op { get; init; } = string.Empty;

    // For creds_get/secret_put
    public string? Name { get; init; }
    public string? Value { get; init; } // plaintext (client-side friendly)

    // For creds_get
    public string? Source { get; init; }
    public string? Mode { get; init; }
    public string? Comment { get; init; }
    public string? RunId { get; init; }
    public string? ApprovalMode { get; init; }
    public string? AgentId { get; init; }
    public string? AppId { get; init; }
    public string? SystemPrompt { get; init; }
    public string[]? Scopes { get; init; }
    public int? TtlDays { get; init; }
    public bool? HelloRequired { get; init; }
    public int? ExpiresIn { get; init; }
    public string? ChallengeId { get; init; }
    public string? ChallengeResponse { get; init; }
    public string? RequestId { get; init; }
    public int? ProtocolVersion { get; init; }
    public AgentInfo? ExpectedAgent { get; init; }
    public BrokerInputDelivery? InputDelivery { get; init; }
    public RequestSigningRequest? Signing { get; init; }

    // For secret_put
    public bool? Replace { get; init; }
    public string? Purpose { get; init; }
    public int? FingerprintVersion { get; init; }
}

public sealed class RequestSigningRequest
{
    public string Format { get; init; } = string.Empty;
    public string Operation { get; init; } = string.Empty;
    public string Data { get; init; } = string.Empty;
    public string DataEncoding { get; init; } = "utf8";
    public string KeyRef { get; init; } = string.Empty;
    public string KeyClass { get; init; } = string.Empty;
    public string Purpose { get; init; } = string.Empty;
    public string? ExpectedPublicKey { get; init; }
    public string? AllowedDomain { get; init; }
    public string? SubjectFingerprint { get; init; }
    public string? TrustBundlePath { get; init; }
}

/// <summary>
/// Non-nullable strings default to empty and are always written. A result lacking a value shows ""
/// rather than dropping the key.
/// </summary>
public sealed class RequestSigningResult
{
    public string Format { get; init; } = string.Empty;
    public string Operation { get; init; } = string.Empty;
    public string KeyRef { get; init; } = string.Empty;
    public string KeyClass { get; init; } = string.Empty;
    public string Algorithm { get; init; } = string.Empty;
    public string PublicKey { get; init; } = string.Empty;
    public string Purpose { get; init; } = string.Empty;
    public string DataSha256 { get; init; } = string.Empty;
    public string MessageEncoding { get; init; } = "broker-request-signing-v1";
    public string Signature { get; init; } = string.Empty;
    public string SignedAt { get; init; } = string.Empty;
    /// <summary>
    /// This is a JSON number here but the string "1" in SecretUpsertInfo and SecretFingerprintInfo.
    /// Readers have to accept both shapes.
    /// </summary>
    public int FingerprintVersion { get; init; } = 1;
}

public sealed class SigningAuditReceipt
{
    public string Source { get; init; } = "credential";
    public string ReceiptType { get; init; } = "requested_signing_v1";
    public string Format { get; init; } = string.Empty;
    public string Algorithm { get; init; } = string.Empty;
    public string KeyRef { get; init; } = string.Empty;
    public string KeyClass { get; init; } = string.Empty;
    public string PublicKey { get; init; } = string.Empty;
    public string Purpose { get; init; } = string.Empty;
    public string DataSha256 { get; init; } = string.Empty;
    public string Operation { get; init; } = string.Empty;
    public string Signature { get; init; } = string.Empty;
    public string MessageEncoding { get; init; } = "broker-request-signing-v1";
    public string SignedAt { get; init; } = string.Empty;
    /// <summary>
    /// The vsock fields and the "true"/"false" flags below are JSON strings, not booleans or
    /// numbers. Turning them into bool or int changes the wire format for anyone parsing these
    /// receipts.
    /// </summary>
    public string BrokerVsockCid { get; init; } = "2";
    public string BrokerVsockPort { get; init; } = "20090";
    public string Transport { get; init; } = "vsock";
    public string SamePathTransportAsBulkData { get; init; } = "true";
    public int FingerprintVersion { get; init; } = 1;
    public string Status { get; init; } = "signed";
    public string RequestScopedSigning { get; init; } = "true";
    public string CredentialBytesReturned { get; init; } = "false";
    public string Statement { get; init; } = string.Empty;
}

/// <summary>
/// Deserialized through its constructor. A missing "mode" or "max_chars" stays null, and then
/// nothing is written back for it.
/// </summary>
public record BrokerInputDelivery(
    string? Mode = null, // stdin
    int? MaxChars = null
);

public sealed class BrokerInputValue
{
    public string Text { get; init; } = string.Empty;
    public string SourceFormat { get; init; } = "text";
    public IReadOnlyList<string> AllowedOperations { get; init; } = Array.Empty<string>();
    public string Fingerprint { get; init; } = string.Empty;
    /// <summary>
    /// The default is evaluated when the object is constructed. A payload without "issued_at"
    /// therefore takes the time of deserialization, not the time of issue.
    /// </summary>
    public DateTimeOffset IssuedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// The constructor parameters bind to Format and Fingerprint by name when deserializing. If a
/// parameter is renamed so it no longer matches a property, System.Text.Json rejects the type.
/// </summary>
public sealed class BrokerInputReceipt(string format, string fingerprint)
{
    public string Source { get; init; } = "credential";
    public string Format { get; init; } = format;
    public string Operation { get; init; } = "env_file_transform";
    public string Fingerprint { get; init; } = fingerprint;
    public string BrokerVsockCid { get; init; } = "2";
    public string BrokerVsockPort { get; init; } = "20090";
    public string Transport { get; init; } = "vsock";
    public string SamePathTransportAsBulkData { get; init; } = "true";
    public int FingerprintVersion { get; init; } = 1;
    public string CredentialBytesReturned { get; init; } = "false";
    public string Statement { get; init; } = "Credential material was released only through Lockbox's brokered runtime vsock path after configured consent and used by the CCA to transform request-scoped input. The raw credential was never mounted into the CCA as a file. Approval does not persist raw secret bytes in Ledger.";
}

public sealed class BrokerResponse
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;

    // Successful creds_get
    public string? Name { get; init; }
    public string? Value { get; init; }
    public string? Source { get; init; }
    public string? Status { get; init; }
    public BrokerInputValue? InputValue { get; init; }
    public BrokerInputReceipt? InputReceipt { get; init; }
    public RequestSigningResult? SigningResult { get; init; }
    public SigningAuditReceipt? SigningReceipt { get; init; }

    // Successful capability secret_sniff only: always includes every runtime-allowed capability family.
    public SecretSniffInfo? SecretSniff { get; init; }
    // Successful capability metrics only: non-secret safe operational counters.
    public MetricsInfo? Metrics { get; init; }
    // Successful capability status: configured non-secret agent identity routes for DL consults.
    public AgentInfo[]? Agents { get; init; }
    // Successful capability status: runtime-derived principal info (trusted_client_uid, etc.).
    public RuntimePrincipalInfo? RuntimePrincipal { get; init; }
}

/// <summary>
/// DLAgent is sent as "dl_agent" because the naming policy splits the capital run before the next
/// word.
/// </summary>
public sealed class AgentInfo
{
    public string AgentId { get; init; } = string.Empty;
    public string DLAgent { get; init; } = string.Empty;
    public string Purpose { get; init; } = string.Empty;
    public string? RequestDir { get; init; }
    public string? ResponseDir { get; init; }
    public string? PollUrl { get; init; }
    public string? ResultDir { get; init; }
}

public sealed class StatusInfo
{
    public string RuntimeMode { get; init; } = string.Empty;
    public string OperatingDecision { get; init; } = string.Empty;
    public bool SecretSniffSupported { get; init; }
    public bool MetricsSupported { get; init; }
    public bool StatusSupported { get; init; }
    public bool AgentSniffSupported { get; init; }
    /// <summary>
    /// This is a count of agents, while BrokerResponse.Agents is the list itself.
    /// </summary>
    public int Agents { get; init; }
    public bool PersistSupported { get; init; }
    public bool ExplicitUpsertSupported { get; init; }
    public bool ConsentRequired { get; init; }
    public bool CredentialOutputSupported { get; init; }
    public string PersistentStorage { get; init; } = "none";
    public string? ConsentSigningPublicKey { get; init; }
    public RuntimePrincipalInfo? RuntimePrincipal { get; init; }
}

public sealed class RuntimePrincipalInfo
{
    public string TrustedClientUid { get; init; } = string.Empty;
    /// <summary>
    /// When these uids are null the keys are left out, never written as 0.
    /// </summary>
    public uint? BrokerZiaUid { get; init; }
    public uint? BrokerOsaUid { get; init; }
    public uint? SshdUid { get; init; }
    public List<string> AcceptedUids { get; init; } = [];
    public string BrokerZiaIdentityFile { get; init; } = string.Empty;
    public string BrokerOsaIdentityFile { get; init; } = string.Empty;
    public string SshdIdentityFile { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
}

public sealed class SecretUpsertInfo
{
    public string Name { get; init; } = string.Empty;
    public bool Existed { get; init; }
    public bool Replaced { get; init; }
    /// <summary>
    /// FingerprintVersion is a string here, so "1" is sent quoted.
    /// </summary>
    public string FingerprintVersion { get; init; } = "1";
    public string Fingerprint { get; init; } = string.Empty;
    public string PersistentStorage { get; init; } = "removed";
    public bool PersistOperation { get; init; }
}

public sealed class SecretFingerprintInfo
{
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a payload without "hello_verified" reads as verified.
    /// </summary>
    public bool HelloVerified { get; init; } = true;
    public bool Exists { get; init; }
    public string? FingerprintVersion { get; init; } = "1";
    /// <summary>
    /// Nullable but defaults to empty. It is left out only when explicitly set to null.
    /// </summary>
    public string? Fingerprint { get; init; } = string.Empty;
    public bool CredentialBytesReturned { get; init; }
}

public sealed class SecretSniffEntry
{
    // Stable non-secret capability family identifier; never a registry slot or credential name.
    public string Family { get; init; } = string.Empty;
    /// <summary>
    /// Bools are never null, so "present" is always written, including false.
    /// </summary>
    public bool Present { get; init; }
    // Filled only after AEAD validation and only on the trusted supervisor/SSH path.
    public string? Name { get; init; }
}

public sealed class SecretSniffInfo
{
    public string Mode { get; init; } = "capability";
    public bool CredentialNameReturned { get; init; }
    public bool CredentialBytesReturned { get; init; }
    public bool AuthenticationNoncequenceSupported { get; init; }
    public bool AuthenticationNonceReturned { get; init; }
    public bool ProofChallengePublicKeyFingerprintSupported { get; init; }
    public bool ExplicitUpsertSupported { get; init; }
    public bool ConsentRequired { get; init; }
    public bool KeepSniffingBehaviorPreserved { get; init; }
    public string? ConsentSigningPublicKey { get; init; }
    public SecretSniffEntry[] Secrets { get; init; } = [];
}

public sealed class MetricsOpInfo
{
    public long Total { get; init; }
    public long Ok { get; init; }
    public long Err { get; init; }
    public long Timeout { get; init; }
}

/// <summary>
/// The counters in Ops, Errors and Timeouts are plain longs. Zero is written as 0, not left out.
/// </summary>
public sealed class MetricsInfo
{
    public string GeneratedAt { get; init; } = string.Empty;
    /// <summary>
    /// An empty map serializes as {}, not as a missing key, because it is non-null by default.
    /// </summary>
    public Dictionary<string, MetricsOpInfo> Ops { get; init; } = [];
    public MetricsOpInfo Errors { get; init; } = new();
    public MetricsOpInfo Timeouts { get; init; } = new();
    public string Outcome { get; init; } = "count";
    public bool CredentialNameReturned { get; init; }
    public bool CredentialBytesReturned { get; init; }
    public bool CredentialSniffingRemoved { get; init; }
}

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = false)]
[JsonSerializable(typeof(BrokerRequest))]
[JsonSerializable(typeof(RequestSigningRequest))]
[JsonSerializable(typeof(RequestSigningResult))]
[JsonSerializable(typeof(SigningAuditReceipt))]
[JsonSerializable(typeof(BrokerInputDelivery))]
[JsonSerializable(typeof(BrokerInputValue))]
[JsonSerializable(typeof(BrokerInputReceipt))]
[JsonSerializable(typeof(BrokerResponse))]
[JsonSerializable(typeof(AgentInfo))]
[JsonSerializable(typeof(AgentInfo[]))]
[JsonSerializable(typeof(StatusInfo))]
[JsonSerializable(typeof(RuntimePrincipalInfo))]
[JsonSerializable(typeof(SecretUpsertInfo))]
[JsonSerializable(typeof(SecretFingerprintInfo))]
[JsonSerializable(typeof(SecretSniffEntry))]
[JsonSerializable(typeof(SecretSniffEntry[]))]
[JsonSerializable(typeof(SecretSniffInfo))]
[JsonSerializable(typeof(MetricsInfo))]
[JsonSerializable(typeof(MetricsOpInfo))]
[JsonSerializable(typeof(Dictionary<string, MetricsOpInfo>))]
public partial class ProtocolJsonContext : JsonSerializerContext
{
}
