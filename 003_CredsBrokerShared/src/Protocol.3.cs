using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CredsBroker.Shared;

// Wire contract between the CLI client(s) and the broker.
// Lengths are u32-LE framed; payloads are UTF-8 JSON
// using snake_case field names to match TCP-1.

public sealed class BrokerRequest
{
    /// <summary>
    /// Defaults to "" so a request that omits op reads back as an empty string rather than null,
    /// and the empty value is still written because only nulls are skipped.
    /// </summary>
    public string Op { get; set; } = "";
    // Secret name (get/invalidate) or --name filter (list).
    // For `write`, this is the env-var name to upsert.
    public string? Name { get; set; }
    // Fields used by op=="write" only:
    public string? Value { get; set; }
    // nullable for additive wire compat; daemon falls back
    // to name.EndsWith("_WRITE") when absent.
    public bool? IsWriteSecret { get; set; }
    public bool? MasterKey { get; set; }
    public string? Adapter { get; set; }
    public string? Category { get; set; }
    public string? Description { get; set; }
    public string? Kind { get; set; }
    public bool? Replace { get; set; }
}

public sealed class BrokerResponse
{
    /// <summary>
    /// Never null after construction, so "status" is always written even before it is set.
    /// </summary>
    public string Status { get; set; } = "";      // ok | error
    public string? Error { get; set; }
    public string? Matched { get; set; }          // original name used for an alias-resolved get
    /// <summary>
    /// Nullable like the other optional fields so that responses for unrelated operations omit it
    /// instead of sending false.
    /// </summary>
    public bool? MasterKey { get; set; }
    public string? Value { get; set; }
    public string? Name { get; set; }            // canonical secret name for stdout env vars
    public string? Adapter { get; set; }          // canonical adapter name for stdout env vars
    public bool? IsWriteSecret { get; set; }     // up-shift forbidden if true
    public string? UnboxedFromAdapter { get; set; } // set when the daemon up-shifted a canonical name into a write-tagged entry
    // list-only fields:
    public List<AgentInfo>? Agents { get; set; }
    public DateTime? PeakLastSeenUtc { get; set; }
    /// <summary>
    /// Serializes as "status_info", distinct from "status" above; both names must stay apart or the
    /// wire keys collide.
    /// </summary>
    public StatusInfo? Status_info { get; set; }
    // Windows-only hardening diagnostics; null on Unix.
    public RuntimePrincipalInfo? RuntimePrincipal { get; set; }
    /// <summary>
    /// Null means the field is absent, which a reader must not treat the same as false.
    /// </summary>
    public bool? AuditSinkOk { get; set; }
    // generate-random metadata:
    public List<string>? GeneratedNames { get; set; }
    // write acknowledgement:
    public SecretUpsertInfo? Upsert { get; set; }
    // fingerprint metadata:
    public SecretFingerprintInfo? Fingerprint { get; set; }
    // sniff metadata (never carries plaintext values):
    public SecretSniffInfo? Sniff { get; set; }
    // notation resolution (broker resolves broker://... in TOML;
    // agents never see the plaintext secret value):
    public string? Resolved { get; set; }
    // metrics (P10):
    public MetricsInfo? Metrics { get; set; }
}

// Hardening state for status output. Only populated on Windows;
// omitted on POSIX (the JSON property naming annotation skips
// nulls). Matches Windows-Hardening-Spec.md §14.
public sealed record RuntimePrincipalInfo(
    bool Elevated,
    string Account);

// Persistence acknowledgement for `op=write`. The legacy
// `created` bool is preserved as an additive mirror of
// `action == "created"` for one release cycle; new operators
// should read `action` instead. Spec documenting the contract:
// ../sekisho/TOTP-2-Spec.md §3.7.
public sealed record SecretUpsertInfo(
    string Action,                // "created" | "replaced"
    int Length,                   // value length, not the value
    string? Sha256Prefix,         // first 16 hex chars of SHA-256(value); null on legacy path
    DateTime? ExistedAt,          // prior-entry timestamp; null on create or legacy path
    bool Created);                // legacy mirror of Action == "created"

// Fingerprint of a stored secret. Reveals only metadata
// (length, kind) and the first 16 hex chars of the SHA-256
// digest — never the value itself.
public sealed record SecretFingerprintInfo(
    string Name,
    int Length,
    string Sha256Prefix,
    string Kind);

// Single secret entry reported by sniff. Carries only a redacted
// form of the value plus metadata, never the value itself.
public sealed record SecretSniffEntry(
    string Name,
    string Category,
    string? Description,
    string RedactedValue,
    string? Sha256Prefix,
    int? Length,
    string Status,
    string? ExistedAt,
    string Kind,
    string[]? Aliases = null);

/// <summary>
/// The underscores already match the snake_case output, so these travel as name_pid, self_pid,
/// max_depth, walked_depth and status_code.
/// </summary>
public sealed record SecretSniffInfo(
    int Name_pid,
    int Self_pid,
    int Max_depth,
    int Walked_depth,
    SecretSniffEntry[] Chain,
    string? Name,
    int Status_code);

// Output of `broker-cli signing request`. The daemon signs the
// request against a key the agent doesn't hold; the agent gets
// back the result + a content-addressable receipt it can cite.
// Schema: SigningKey-Spec.md v1.2 §5.
public sealed class RequestSigningRequest
{
    // Full CloudEvents 1.0 JSON object (incl. data field).
    public string Cloudevent { get; set; } = "";
    // Identifies the key the request is bound to.
    public string Requesting_agent { get; set; } = "";
    // Identifies the physical human the process is running for.
    public string? Operator { get; set; }
    // Plaintext store key, e.g. "GITLAB_SIGNING_PAT_EXPORT"
    // (for export format). Used to find the signing_key TOML
    // entry. Required when the entry uses type=
    // broker_gitlab_signing.
    public string? Key { get; set; }
    // Backend selector. Required for keyless mode -- the broker
    // observes the agent identity (PID + SHA-256) AFTER
    // validating the envelope agent_id, so adapter cannot be
    // injected ahead of the check. Legacy operators also send
    // ["write","default"] here; those values are removed and
    // return unknown_signing_adapter.
    // For export backends, this is a list (the keys to load,
    // typically [name, "default"]) and `key` must be provided
    // as the primary lookup key.
    public string? Adapter { get; set; }
    /// <summary>
    /// An omitted format deserializes as "export", so callers relying on that backend may leave it
    /// out.
    /// </summary>
    public string Format { get; set; } = "export";
}

/// <summary>
/// Deserialization rejects any result whose JSON lacks receipt_cloudevent because that property is
/// required, even when status is "error"; C# initializers must also set it.
/// </summary>
public sealed class RequestSigningResult
{
    public string Status { get; set; } = ""; // ok | error
    public string? Error { get; set; }
    // Primary result for format==export and
    // broker_kubernetes_exec: the signed event as JSON.
    public string? Cloudevent { get; set; }
    // Primary result for format==gitlab: a "key-N\n<base64>" string.
    public string? Gitlab_armored_signature { get; set; }
    // Primary result for format==npm_intoto: a signature wire blob.
    public string? Signature { get; set; }
    // Always present on success. Canonical bytes of the issued receipt.
    public required string Receipt_cloudevent { get; set; }
}

// Agent-produced inputs delivered alongside a signing request
// without entering the signed CloudEvent bytes (Keypo v1.3 §&26–29A).
// Canonical names live in const BrokerInput* below — mismatch with
// Keypo rejects at startup, not at sign time.
public sealed class BrokerInputDelivery
{
    public string? AttestationPath { get; set; }
    public List<BrokerInputValue>? Inputs { get; set; }
}

public sealed class BrokerInputValue
{
    public string? Name { get; set; }
    public string? Kind { get; set; }
    public string? ContentType { get; set; }
    /// <summary>
    /// Decides how Bytes is read: as text for "utf-8", decoded for "base64".
    /// </summary>
    public string? Encoding { get; set; } // "utf-8" | "base64"
    public string? Bytes { get; set; }
}

public static class BrokerInputKinds
{
    /// <summary>
    /// These exact strings are compared against the kind field on the wire; changing one breaks
    /// matching with peers that kept the old value.
    /// </summary>
    public const string BytesJson = "bytes_json";
    public const string WitnessFileJson = "witness_file_json";
}

// Per-operation statistics for a single command (request_signing, write, etc).
public sealed class MetricsOpInfo
{
    /// <summary>
    /// Unsigned 64-bit, so a client that parses it as a signed or 32-bit number can overflow on
    /// long-lived sessions.
    /// </summary>
    public ulong Count { get; set; }
    public double Rate_per_min { get; set; }
    public double Error_pct { get; set; }
}

// Metrics response — in-memory operation statistics from the current daemon session.
// Resets on broker-cli daemon stop.
public sealed class MetricsInfo
{
    public DateTime Collection_started_at { get; set; }
    /// <summary>
    /// Starts as an empty dictionary rather than null, so a session with no operations still writes
    /// "by_command": {} instead of omitting it.
    /// </summary>
    public Dictionary<string, MetricsOpInfo> By_command { get; set; } = new();
}

// Verifier-facing receipt. Serialised + SHA-256'd as the
// daemon's signature read-out at handshake. The agent forwards
// the canonical bytes to its verifier without re-serialising.
// I-hash for Keyless-Architecture-Spec v1.3 §11A.3 input #5 is
// computed over this exact byte sequence. Schema:
// SigningKey-Spec.md v1.2 §8.3.
// Bumped to v0.3-broker on 2026-05-06 to reflect the
// agentId boundary patch: agent_id added as a boundary
// claim between verifier-contract (TCP-9 ingressAgent) and
// signing-key (Spec §9 adapter routing). Not yet released;
// no v0.2-broker compatibility path needed.
// adapter_profile removed 2026-05-08; publicly:
// attestation bytes representing broker-specific provenance reserved for former adapter_profile.
// broker_response_hash removed 2026-05-08; daemon does
// not fill it (would be self-committing — TCP-9 §7.3.1).
public sealed class SigningAuditReceipt
{
    /// <summary>
    /// A receipt deserialized without a schema field silently takes this default, so changing it
    /// alters how older receipts read back.
    /// </summary>
    public string Schema { get; set; } = "keypo.audit_receipt.v0.3-broker";
    /// <summary>
    /// Properties serialize in declaration order and null ones are dropped, so reordering, renaming
    /// or adding members changes the receipt bytes and every hash taken over them.
    /// </summary>
    public string Daemon_mode { get; set; } = "";
    public string Daemon_id { get; set; } = "";
    /// <summary>
    /// Unsigned 64-bit here, while AgentInfo.Generation is a nullable int; the two are separate
    /// fields.
    /// </summary>
    public ulong Generation { get; set; }
    public string Requesting_agent { get; set; } = "";
    public string? Operator { get; set; }
    public string Agent_id { get; set; } = "";
    public long Issued_at_ms { get; set; }
    /// <summary>
    /// These three hashes are omitted, not written as null, when unset, so a receipt with and
    /// without them has different bytes.
    /// </summary>
    public string? Request_envelope_hash { get; set; }
    public string? Signing_payload_hash { get; set; }
    public string? Aws_request_attestation_hash { get; set; }
}

// Agent identity summary returned by `broker-cli agent list`.
// Reveals only metadata; no secret value unless explicitly requested
// via the `value` mode (n-mode).
public sealed class AgentInfo
{
    // Normalized PID key (decimal, no leading zeros). Unique key in the
    // agent registry. Kept for backward-compat; use `pid` alias too.
    public string Pid { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public DateTime? FirstSeenUtc { get; set; }     // first time listed; "since" for stable entries
    public DateTime? LastSeenUtc { get; set; }      // most recent client accept for this exact agent identity
    public string? RegistrationState { get; set; }  // "transient" | "stable" | "session_only"
    // Lineage: populated when broker-cli sets env vars before spawning.
    public string? Agent { get; set; }          // human-readable agent name
    public string? Session { get; set; }        // session identifier
    public string? Parent { get; set; }         // parent PID (normalized, numeric string) or agent name label
    public string? GrandParent { get; set; }    // grandparent PID (normalized, numeric string)
    public string? Repo { get; set; }           // repository the agent was working in
    public int? Generation { get; set; }        // 1 = direct child of broker-cli, 2 = child of gen-1, etc.
}
/// <summary>
/// Positional record, so deserialization binds started_at_utc, agent_count and
/// heartbeat_ttl_minutes through the constructor; renaming a parameter renames the wire field.
/// </summary>
public sealed record StatusInfo(
    DateTime StartedAtUtc,
    int AgentCount,
    int HeartbeatTtlMinutes);

// ===== Protocol context =====
// Runtime request/response serialization uses the source-generated context so
// AOT deploys do not retain reflection-only JSON metadata.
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
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = false)]
public partial class ProtocolJsonContext : JsonSerializerContext;
