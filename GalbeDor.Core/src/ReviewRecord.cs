using System.Text.Json.Serialization;

namespace GalbeDor;

/// <summary>
/// A non-authoritative review layer: the status of each review stage, who reviewed,
/// and optional findings.
/// </summary>
public record ReviewRecord(
    string Structural = "pending",
    string Linguistic = "pending",
    string Target = "pending",
    string Grading = "pending",
    string Help = "not-applicable",
    string Reviewer = "",
    string ReviewerKind = "AI",
    string Trial = "not-run",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? Findings = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ReviewedAt = null);
