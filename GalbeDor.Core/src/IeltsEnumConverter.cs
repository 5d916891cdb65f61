/*
 * Reads an enum from a JSON string and writes it back as its member name. Parsing first tries the
 * exact, case-sensitive name, then a snake_case form rebuilt by capitalising each
 * underscore-separated part. A non-string token or an unmatched name throws JsonException.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeDor;

public sealed class IeltsEnumConverter<TEnum> : JsonConverter<TEnum>
    where TEnum : struct, Enum
{
    public override TEnum Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException($"{typeof(TEnum).Name} requires a JSON string value.");

        var value = reader.GetString()!;
        // Numeric strings that name a defined value also pass here.
        if (Enum.TryParse<TEnum>(value, ignoreCase: false, out var enumeration) && Enum.IsDefined(enumeration))
            return enumeration;

        // Example: "cued_recall" becomes "CuedRecall". Empty parts from doubled underscores are
        // dropped, and "CUED_RECALL" still fails because the rest of each part keeps its case.
        var parts = value.Split('_');
        var pascalValue = string.Concat(parts.Select(part => part.Length == 0 ? string.Empty : string.Create(part.Length, part, (span, source) =>
        {
            span[0] = char.ToUpperInvariant(source[0]);
            source.AsSpan(1).CopyTo(span[1..]);
        })));
        if (Enum.TryParse(pascalValue, ignoreCase: false, out enumeration) && Enum.IsDefined(enumeration))
            return enumeration;

        throw new JsonException($"'{value}' is not a valid {typeof(TEnum).Name}.");
    }

    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options) =>
        writer.WriteStringValue(FormattableString.Invariant($"{value}"));
}
