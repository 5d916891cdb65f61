/*
 * Checks outgoing signing requests, builds the bytes to be signed, and decides whether a signing
 * result may be used. Validate returns an error code, or null when the request passes.
 * CanonicalHmacMessage throws if Validate returns a code, and IsDispatchable returns false.
 * IsDispatchable then checks the result's fields, its time window and its audit receipt. Last, it
 * recomputes BindingSha256 and compares it with the value in the result. Hashes are written as
 * lowercase hex by Hex, which is the only form IsSha256 accepts.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace CredsBroker.Shared;

public static class RequestSigningCodec
{
    public const string Capability = "target-request-signing-v1";
    public const string VerifierProfile = "lufulus-hmac-sha256-v1";
    /// <summary>
    /// Writes no byte-order mark, and throws instead of replacing invalid text such as a lone
    /// surrogate, so the same string always gives the same bytes.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static byte[] EncodeBody(string body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // A leading U+FEFF would be encoded as content bytes and change BodySha256, so it is
        // rejected rather than stripped.
        if (body.StartsWith('\uFEFF'))
            throw new ArgumentException("signing-body-bom-prohibited", nameof(body));
        return StrictUtf8.GetBytes(body);
    }

    public static string BodySha256(ReadOnlySpan<byte> body) => Hex(SHA256.HashData(body));
    /// <summary>
    /// Accepts exactly 64 characters of lowercase hex, matching Hex output; uppercase digits fail.
    /// </summary>
    public static bool IsSha256(string? value) => value is { Length: 64 } && value.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    public static string? Validate(RequestSigningRequest request)
    {
        if (request is null || request.SchemaVersion != 1) return "signing-schema-unsupported";
        // The round trip through "D" format rejects valid but non-canonical spellings, such as an
        // uppercase GUID, which formats back in lowercase and so no longer matches.
        if (!Guid.TryParseExact(request.IssuanceId, "D", out var id) || id.ToString("D") != request.IssuanceId) return "signing-issuance-invalid";
        // IsNullOrWhiteSpace also catches null, which lets the lines below index Channel[0] and
        // read Method safely.
        if (new[] { request.GrantId, request.TargetId, request.TargetOrigin, request.Channel, request.Kid, request.Purpose, request.Method, request.PathAndQuery }
            .Any(f => string.IsNullOrWhiteSpace(f) || f.Length > 4096 || f.Any(char.IsControl))) return "signing-field-invalid";
        if (!IsSha256(request.GrantRevisionSha256) || !IsSha256(request.TargetIdentitySha256) || !IsSha256(request.BodySha256)
            || request.TargetConfigurationSha256 is not null && !IsSha256(request.TargetConfigurationSha256))
            return "signing-hash-invalid";
        // Channel must be 1 to 64 characters, start with a lowercase letter or digit, and use only
        // those characters or _ - .; Method must be uppercase ASCII letters only.
        if (request.Channel.Length > 64 || request.Channel[0] is not ((>= 'a' and <= 'z') or (>= '0' and <= '9'))
            || request.Channel.Any(c => c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-' or '.')) || request.Method.Any(c => c is < 'A' or > 'Z'))
            return "signing-field-invalid";
        if (!Uri.TryCreate(request.TargetOrigin, UriKind.Absolute, out var origin) || (origin.Scheme != "https" && (origin.Scheme != "http" || !origin.IsLoopback))
            || origin.UserInfo.Length != 0 || origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.Fragment.Length != 0 || origin.GetLeftPart(UriPartial.Authority) != request.TargetOrigin)
            return "signing-origin-invalid";
        var pathAndQuery = request.PathAndQuery; var path = pathAndQuery.Split('?', 2)[0];
        // These checks apply only to the path before '?', so percent-escapes are banned there but
        // still allowed in the query.
        if (path.Contains('%') || path.Contains("//", StringComparison.Ordinal) || path.EndsWith("/..", StringComparison.Ordinal) || path.EndsWith("/.", StringComparison.Ordinal))
            return "signing-path-invalid";
        if (!pathAndQuery.StartsWith('/') || pathAndQuery.StartsWith("//", StringComparison.Ordinal) || pathAndQuery.Any(c => c > 127 || c == '#' || c == '\\')
            || pathAndQuery.Contains("/../", StringComparison.Ordinal) || pathAndQuery.Contains("/./", StringComparison.Ordinal)) return "signing-path-invalid";
        // Each '%' needs two hex digits after it. For example, a string ending in "%4" fails
        // because index + 2 reaches Length.
        for (var index = 0; index < pathAndQuery.Length; index++)
            if (pathAndQuery[index] == '%')
            {
                if (index + 2 >= pathAndQuery.Length || !Uri.IsHexDigit(pathAndQuery[index + 1]) || !Uri.IsHexDigit(pathAndQuery[index + 2])) return "signing-path-invalid";
                index += 2;
            }
        // Checks the decoded text again, so a query such as "?x=%2F..%2F", which becomes "/../",
        // is rejected.
        var decodedPathAndQuery = Uri.UnescapeDataString(pathAndQuery);
        if (decodedPathAndQuery.Any(char.IsControl) || decodedPathAndQuery.Contains('\\') || decodedPathAndQuery.Contains("/../", StringComparison.Ordinal) || decodedPathAndQuery.Contains("/./", StringComparison.Ordinal))
            return "signing-path-invalid";
        var editorPull = pathAndQuery.StartsWith("/api/lufulus-editor/", StringComparison.Ordinal); var runtimeAdmin = pathAndQuery.StartsWith("/admin/content/", StringComparison.Ordinal);
        if (!editorPull && !runtimeAdmin) return "signing-route-invalid";
        // Keys are decoded and compared ignoring case, so "Channel=" or "%63hannel=" is counted
        // but then rejected, because only the literal lowercase key is accepted. Values are
        // compared without decoding.
        var components = pathAndQuery.Split('?', 2); var channelCount = 0; var configurationCount = 0;
        if (components.Length == 2) foreach (var pair in components[1].Split('&'))
        {
            var parts = pair.Split('=', 2);
            var key = Uri.UnescapeDataString(parts[0]);
            if (key.Equals("channel", StringComparison.OrdinalIgnoreCase)) { channelCount++; if (parts[0] != "channel" || parts.Length != 2 || parts[1] != request.Channel) return "signing-channel-invalid"; }
            if (key.Equals("configuration_id", StringComparison.OrdinalIgnoreCase)) { configurationCount++; if (parts[0] != "configuration_id" || parts.Length != 2 || parts[1] != request.TargetConfigurationSha256) return "signing-configuration-invalid"; }
        }
        // Editor routes need exactly one channel parameter; other routes may have none or one.
        if (editorPull && channelCount != 1 || channelCount > 1) return "signing-channel-invalid";
        // When TargetConfigurationSha256 is set, configuration_id must appear exactly once, and
        // editor routes require it to be set.
        if (editorPull && (request.TargetConfigurationSha256 is null || configurationCount != 1) || configurationCount > 1 || request.TargetConfigurationSha256 is not null && configurationCount != 1) return "signing-configuration-invalid";
        return null;
    }
    public static byte[] CanonicalHmacMessage(long timestamp, RequestSigningRequest request)
    {
        var error = Validate(request);
        if (error is not null) throw new ArgumentException(error, nameof(request));
        // The timestamp is formatted with the invariant culture so that no locale separators
        // appear in the signed text.
        return StrictUtf8.GetBytes(timestamp.ToString(CultureInfo.InvariantCulture) + "\n" + request.Method + "\n" + request.PathAndQuery + "\n" + request.BodySha256);
    }
    public static string BindingSha256(string agentId, RequestSigningRequest request, RequestSigningResult result)
    {
        // The order of the fields is part of the binding. Optional values become empty strings so
        // that both sides join the same number of fields.
        var fields = new[] { "creds-request-signing-v1", agentId, request.IssuanceId, request.GrantId, request.GrantRevisionSha256, request.TargetId, request.TargetOrigin,
            request.TargetIdentitySha256, request.TargetConfigurationSha256 ?? "", request.Channel, request.Kid, request.Purpose, request.Method, request.PathAndQuery,
            request.BodySha256, result.VerifierProfile ?? "", result.KeyUsage ?? "", result.KeyRevision ?? "", result.TimestampUnixSeconds?.ToString(CultureInfo.InvariantCulture) ?? "",
            result.UseBeforeUtc?.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) ?? "" };
        // A NUL inside a field would let two different field lists join into the same string, so
        // it is refused.
        if (fields.Any(field => field is null || field.Contains('\0'))) throw new ArgumentException("signing-field-invalid", nameof(request));
        return Hex(SHA256.HashData(StrictUtf8.GetBytes(string.Join("\0", fields))));
    }
    public static bool IsDispatchable(string agentId, RequestSigningRequest request, RequestSigningResult result, DateTimeOffset now)
    {
        // The deadline must be later than now and at most 30 seconds after the timestamp, and the
        // timestamp must not be in the future. With timestamp 1000, a deadline of 1030 passes and
        // 1031 fails.
        if (Validate(request) is not null || result is null || result.SchemaVersion != 1 || result.Status != "signed" || result.Code != "signing-issued"
            || result.IssuanceId != request.IssuanceId || result.VerifierProfile != VerifierProfile || result.GrantRevisionSha256 != request.GrantRevisionSha256 || string.IsNullOrWhiteSpace(result.KeyRevision)
            || result.TimestampUnixSeconds is not { } timestamp || result.UseBeforeUtc is not { } deadline || deadline <= now || timestamp > now.ToUnixTimeSeconds() || deadline.ToUnixTimeSeconds() > timestamp + 30
            || !IsSha256(result.SignatureHex) || result.AuditReceipt is not { PersistenceConfirmed: true } receipt || !IsSha256(receipt.IntentEntrySha256) || !IsSha256(receipt.IssueEntrySha256))
            return false;
        // Uses the same route prefix as Validate to decide which key usage the result must report.
        var usage = request.PathAndQuery.StartsWith("/api/lufulus-editor/", StringComparison.Ordinal) ? "editor-pull" : "runtime-admin";
        // The binding is rebuilt from the local request, so any request field changed after
        // signing makes the comparison fail.
        return result.KeyUsage == usage && result.BindingSha256 == BindingSha256(agentId, request, result);
    }
    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}

/// <summary>
/// Optional members default to null, which BindingSha256 turns into empty strings.
/// </summary>
public sealed record RequestSigningResult(int SchemaVersion, string IssuanceId, string Status, string Code, string? VerifierProfile = null, string? KeyUsage = null, string? KeyRevision = null, string? GrantRevisionSha256 = null,
    string? BindingSha256 = null, long? TimestampUnixSeconds = null, DateTimeOffset? UseBeforeUtc = null, string? SignatureHex = null, SigningAuditReceipt? AuditReceipt = null);
