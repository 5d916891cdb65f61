using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Security.Cryptography;

namespace GalbeDor;

/// <summary>The portable wire contract: one versioned document, fixed by construction.</summary>
public static class Wire
{
    /// <summary>Lenient: missing optional fields fall back to record defaults.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,                    // one canonical form, so the hash is stable
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    /// <summary>For user-supplied documents: refuse unknown fields and missing required ones.</summary>
    public static readonly JsonSerializerOptions ImportJson = new(Json)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    public const string Protocol = "ielts.practice.v1";

    public static string Encode<T>(T value) => JsonSerializer.Serialize(value, Json);

    /// <summary>
    /// A JSON null literal deserializes to null and is refused here; malformed text throws from the
    /// deserializer instead.
    /// </summary>
    public static T Decode<T>(string value) =>
        JsonSerializer.Deserialize<T>(value, Json)
        ?? throw new InvalidDataException("Empty document.");

    /// <summary>
    /// Unknown properties or missing required constructor parameters throw rather than falling back
    /// to defaults.
    /// </summary>
    public static T DecodeImport<T>(string value) =>
        JsonSerializer.Deserialize<T>(value, ImportJson)
        ?? throw new InvalidDataException("Empty document.");

    /// <summary>
    /// Hashes the UTF-8 bytes of the exact text, as 64 lowercase hex characters; any change in
    /// spacing or property order changes the hash.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}

/// <summary>
/// The result of an attempt that may legitimately be refused: an invalid request, a stale
/// version, bad evidence. Carries a stable <see cref="Code"/> the host maps to its own
/// exception and status semantics. This is NOT for "this result type can represent failure" cases.
/// </summary>
public record Outcome<T>(T Value, string? Error = null, string? Code = null)
{
    /// <summary>
    /// Only Error decides success; a Code without an Error still counts as Ok.
    /// </summary>
    public bool Ok => Error is null;
    /// <summary>
    /// Value is left as default, null for reference types, so check Ok before reading it.
    /// </summary>
    public static Outcome<T> Fail(string error, string code = "invalid") => new(default!, error, code);
}
