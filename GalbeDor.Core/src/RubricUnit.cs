/*
 * Weighted rubric entry that ties targets to outcome texts and accepted answers.
 */
namespace GalbeDor;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Normalization defaults to "trim" and Required to true; DependsOn and AnswerMistakes are omitted
/// from written JSON while null.
/// </summary>
public record RubricUnit(
    string Id,
    double Weight,
    TargetRef[] Targets,
    string Success,
    string Partial,
    string Failure,
    string Unobservable,
    string[] AcceptedAnswers,
    string Normalization = "trim",
    bool Required = true,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? DependsOn = null,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Dictionary<string, string[]>? AnswerMistakes = null);
