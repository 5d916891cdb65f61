using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;

namespace MyLLMConnector.Transport.Abstractions;

/// <summary>Structured outcome of checking a model id against a family policy.</summary>
/// <param name="Allowed"><see langword="true"/> when the id matched an allowed family and no blocked token.</param>
/// <param name="BlockedToken">The matched blocked token, or <see langword="null"/> when none matched.</param>
public sealed record NearModelFamilyVerdict(bool Allowed, string? BlockedToken);

/// <summary>
/// Model-family privacy gate shared by every <c>near</c>/<c>near-direct</c>
/// profile — each of them forwards a well-known model id to a family-pinned
/// confidential provider, so a request for anything else must fail closed
/// before any token leaves the process. The built-in blocked tokens
/// (<see cref="BuiltInBlocked"/>) keep an overlap-prone family policy from
/// admitting a frontier-model id that happens to contain the
/// allowed family's substring.
/// </summary>
public static class NearModelPrivacy
{
    /// <summary>
    /// The family substrings an allowed model id must contain, used when a
    /// caller does not supply its own policy.
    /// </summary>
    public static IReadOnlyList<string> DefaultFamilies { get; } =
    [
        "qwen", "deepseek", "glm", "llama", "gpt-oss", "mistral", "gemma", "kimi"
    ];

    /// <summary>
    /// Frontier-model tokens blocked unconditionally, before the family
    /// match, so an id containing both a blocked token and an allowed
    /// family substring (e.g. a qwen check applied to an <c>o4</c> id)
    /// reads as rejected rather than misrouted.
    /// </summary>
    public static IReadOnlyList<string> BuiltInBlocked { get; } =
    [
        "gpt-4", "gpt-5", "gpt-6", "openai/o1", "openai/o3", "openai/o4",
        "claude", "anthropic/", "gemini", "grok", "x-ai/", "xai/"
    ];

    /// <summary>
    /// Normalized comparison form of a model id: trimmed and lower-cased,
    /// with a null input yielding the empty string. This is the only
    /// form <see cref="CheckFamily"/> compares, so downstream matching needs
    /// no case-awareness of its own.
    /// </summary>
    public static string NormalizeId(string? model) => model?.Trim().ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// Decides whether <c>model</c> may be forwarded to a family-pinned
    /// profile. The built-in blocked tokens are checked first in every
    /// case, before the family match, so the outcome reads as "blocked"
    /// rather than "misrouted" when an id carries both a blocked token and
    /// an allowed family substring. A blank/null id is rejected without
    /// any token matching. <c>families</c> defaults to
    /// <see cref="DefaultFamilies"/> and <c>additionalBlocked</c> to an
    /// empty list when not supplied.
    /// </summary>
    public static NearModelFamilyVerdict CheckFamily(
        string? model,
        IReadOnlyList<string>? families = null,
        IReadOnlyList<string>? additionalBlocked = null)
    {
        // Null, blank and whitespace-only ids all normalize to the empty string. They are rejected
        // with no token, so the verdict cannot tell them apart.
        var id = NormalizeId(model);
        if (id.Length is 0)
            return new NearModelFamilyVerdict(false, null);

        // Built-in tokens come before caller extras, so the reported token is the first built-in
        // hit. For example, "anthropic/claude-3" reports "claude", which precedes "anthropic/" in
        // the list. Matching is ordinal against the lower-cased id, so caller tokens must be
        // lowercase to ever match.
        var blocked = BuiltInBlocked.Concat(additionalBlocked ?? Array.Empty<string>())
            .FirstOrDefault(token => id.Contains(token, StringComparison.Ordinal));
        if (blocked is not null)
            return new NearModelFamilyVerdict(false, blocked);

        // The same lowercase rule applies to families, and an empty families list admits nothing.
        // For example, "meta-llama/llama-3.1-70b" contains "llama" and passes.
        var allowed = (families ?? DefaultFamilies).Any(family => id.Contains(family, StringComparison.Ordinal));
        return new NearModelFamilyVerdict(allowed, null);
    }

    /// <summary>
    /// Whether a model id carries an Ollama Cloud tag
    /// (<c>:cloud</c>, <c>-cloud</c>, or <c>-cloud:</c>) and must therefore
    /// never reach a confidential profile.
    /// </summary>
    public static bool HasOllamaCloudTag(string? model)
    {
        var id = NormalizeId(model);
        // For example, "gpt-oss:120b-cloud" matches the suffix rule.
        return id.Contains(":cloud", StringComparison.Ordinal)
            || id.EndsWith("-cloud", StringComparison.Ordinal)
            || id.Contains("-cloud:", StringComparison.Ordinal);
    }

    /// <summary>
    /// Non-cryptographic structural marker for a provider attestation
    /// report: the Intel quote version, total length, report-body length
    /// and signature length. Nothing here verifies a certificate —
    /// malformed or truncated hex reports
    /// <c>quote_shape_unavailable</c>. Deliberately exposes no raw
    /// attestation material.
    /// </summary>
    public static string DescribeQuoteShape(JsonElement report)
    {
        try
        {
            var attestation = report.GetProperty("model_attestations")[0];
            var quote = Hex(attestation.GetProperty("intel_quote").GetString());
            // A short quote still yields a length-only marker. A JSON null or empty quote gives
            // "quote_bytes=0".
            if (quote.Length < 636)
                return $"quote_bytes={quote.Length}";

            var version = BinaryPrimitives.ReadUInt16LittleEndian(quote);
            // Every version other than 5 is described with the fixed 584-byte body. A version-5
            // length above int.MaxValue turns negative in the cast, and the range check below then
            // reports "missing" without reading.
            var bodyLength = version == 5
                ? (int)BinaryPrimitives.ReadUInt32LittleEndian(quote.AsSpan(50))
                : 584;
            // For example, version 4 puts the signature length at 48 + 584 = 632, which the
            // 636-byte minimum always covers.
            var signatureOffset = (version == 5 ? 54 : 48) + bodyLength;
            var signature = signatureOffset >= 0 && signatureOffset <= quote.Length - 4
                ? BinaryPrimitives.ReadUInt32LittleEndian(quote.AsSpan(signatureOffset)).ToString(CultureInfo.InvariantCulture)
                : "missing";
            return $"quote_version={version}; quote_bytes={quote.Length}; body_bytes={bodyLength}; signature_bytes={signature}";
        }
        catch (Exception error) when (
            error is FormatException or InvalidOperationException or
                KeyNotFoundException or IndexOutOfRangeException)
        {
            return "quote_shape_unavailable";
        }
    }

    /// <summary>
    /// Returns the stable reason one attestation entry fails its checks, or
    /// <see langword="null"/> when the entry passes.
    /// </summary>
    private static string? EntryFailure(JsonElement entry, byte[] nonce)
    {
        // An absent signing_algo passes. Only a present value other than "ecdsa" fails.
        if (entry.TryGetProperty("signing_algo", out var algorithm)
            && algorithm.GetString() != "ecdsa")
            return "signing_algorithm_invalid";

        var address = Hex(entry.GetProperty("signing_address").GetString());
        var quote = Hex(entry.GetProperty("intel_quote").GetString());
        // For version 4, the 636-byte floor covers every fixed read below. Version 5 depends on
        // the truncation check.
        if (address.Length != 20 || quote.Length < 636
            || BinaryPrimitives.ReadUInt16LittleEndian(quote.AsSpan(2)) != 2
            || BinaryPrimitives.ReadUInt32LittleEndian(quote.AsSpan(4)) != 129)
            return "quote_header_invalid";

        int bodyOffset, bodyLength;
        switch (BinaryPrimitives.ReadUInt16LittleEndian(quote))
        {
            case 4:
                bodyOffset = 48; bodyLength = 584; break;
            case 5:
                int bodyType = BinaryPrimitives.ReadUInt16LittleEndian(quote.AsSpan(48));
                var length = BinaryPrimitives.ReadUInt32LittleEndian(quote.AsSpan(50));
                // Only the exact pairs (2, 584) and (3, 648) are accepted.
                if ((bodyType != 2 || length != 584) && (bodyType != 3 || length != 648))
                    return "quote_body_invalid";
                bodyOffset = 54; bodyLength = (int)length; break;
            default:
                return "quote_version_unsupported";
        }

        var signatureOffset = bodyOffset + bodyLength;
        // For example, version 5 with a 584-byte body needs 54 + 584 + 4 = 642 bytes. Passing this
        // check also keeps the body reads at +520 and +552 in range.
        if (quote.Length < signatureOffset + 4)
            return "quote_truncated";
        var signatureLength = BinaryPrimitives.ReadUInt32LittleEndian(quote.AsSpan(signatureOffset));
        // 4L widens the sum to long, so a huge declared length cannot wrap below the bound.
        if (signatureLength < 128 || signatureOffset + 4L + signatureLength > quote.Length)
            return "quote_signature_shape_invalid";

        // The 20-byte address is zero-padded to match the 32-byte report field.
        var expectedAddress = new byte[32];
        address.CopyTo(expectedAddress, 0);
        if (!quote.AsSpan(bodyOffset + 520, 32).SequenceEqual(expectedAddress))
            return "signing_address_mismatch";
        // The nonce must be exactly 32 bytes. Any other length never matches, here or in the GPU
        // check.
        if (!quote.AsSpan(bodyOffset + 552, 32).SequenceEqual(nonce))
            return "cpu_nonce_mismatch";

        var payload = entry.GetProperty("nvidia_payload");
        // nvidia_payload may be a string holding encoded JSON or an inline object. Both parse to
        // the same document.
        using var nested = JsonDocument.Parse(
            payload.ValueKind == JsonValueKind.String ? payload.GetString()! : payload.GetRawText(), default(JsonDocumentOptions));
        var gpuPayload = nested.RootElement;
        if (!Hex(gpuPayload.GetProperty("nonce").GetString()).AsSpan().SequenceEqual(nonce))
            return "gpu_nonce_mismatch";
        var devices = gpuPayload.GetProperty("evidence_list");
        // This requires 1 to 64 devices, each with non-blank evidence and certificate. Anywhere in
        // this method, missing properties or malformed hex throw instead of returning a reason.
        return devices.ValueKind == JsonValueKind.Array
            && devices.GetArrayLength() is > 0 and <= 64
            && devices.EnumerateArray().All(item =>
                !string.IsNullOrWhiteSpace(item.GetProperty("evidence").GetString()) &&
                !string.IsNullOrWhiteSpace(item.GetProperty("certificate").GetString()))
                ? null
                : "gpu_evidence_missing";
    }

    /// <summary>
    /// Null or empty input yields an empty array. Only a lowercase "0x" prefix is stripped, and
    /// odd-length or non-hex input throws FormatException.
    /// </summary>
    private static byte[] Hex(string? value) => string.IsNullOrEmpty(value)
        ? []
        : Convert.FromHexString(value.StartsWith("0x", StringComparison.Ordinal) ? value[2..] : value);
}
