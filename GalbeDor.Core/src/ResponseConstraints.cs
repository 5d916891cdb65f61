/*
 * Optional word and character limits for a response; each limit is omitted from written JSON while
 * null.
 */
namespace GalbeDor;

using System.Text.Json.Serialization;

public record ResponseConstraints(
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? MinWords = null,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? MaxWords = null,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? MaxCharacters = null);
