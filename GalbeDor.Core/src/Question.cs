/*
 * Declares immutable records for a question and its parts, with attributes for System.Text.Json
 * serialization; a Question holds an array of QuestionPart, and each part carries rubric units,
 * help assets, an explanation and optional response settings.
 */
using System.Text.Json.Serialization;

namespace GalbeDor;

/// <summary>
/// When they are null, GradingMode, Constraints, IeltsFamily and Reference are left out of written
/// JSON, so they appear in the output only when set; ResponseKind defaults to text.
/// </summary>
public record QuestionPart(
    string Id,
    string Prompt,
    RubricUnit[] Units,
    HelpAsset[] Help,
    string Explanation,
    string ResponseKind = "text",
    string[]? Options = null,
    string? Evidence = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? GradingMode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ResponseConstraints? Constraints = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? IeltsFamily = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reference = null);

/// <summary>
/// Role, Format, Protocol and Minutes take defaults when omitted, and TargetDefinitions is dropped
/// from written JSON when null.
/// </summary>
public record Question(
    string Id,
    int Version,
    string Family,
    string Title,
    string Context,
    string Topic,
    int Difficulty,
    QuestionPart[] Parts,
    string[] ContextTags,
    ReviewStatus Status,
    ReviewRecord Review,
    string Role = "practice",
    string Format = "sentence",
    string? Passage = null,
    string? Turkish = null,
    string? TechniqueId = null,
    string? SourceData = null,
    string Protocol = "ielts.practice.v1",
    int Minutes = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CatalogueRecord[]? TargetDefinitions = null);
