/*
 * Three help kinds, read and written as JSON strings by IeltsEnumConverter.
 */
namespace GalbeDor;

[System.Text.Json.Serialization.JsonConverter(typeof(global::GalbeDor.IeltsEnumConverter<global::GalbeDor.HelpKind>))]
public enum HelpKind
{
    Hint,
    Choices,
    Study
}
