/*
 * Immutable records for grading data: per-unit judgments, submitted answers, and an attempt that
 * bundles a question, its answers, exposures, timing and mode.
 */
using System.Text.Json.Serialization;

namespace GalbeDor;

/// <summary>
/// State defaults to "accepted"; the part id and evidence span are left out of serialized JSON when
/// null, so judgments without them carry no such keys.
/// </summary>
public record UnitJudgment(
    string UnitId, double? Quality, bool Observable,
    string Evidence, string[] Mistakes, string Explanation,
    string State = "accepted",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PartId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? EvidenceStart = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? EvidenceLength = null);

/// <summary>A learner's submitted answer for the part they were answering.</summary>
public record SubmittedAnswer(string PartId, string Text, DateTimeOffset At);

/// <summary>
/// Everything after DueTargets has a default (null, false or zero), so callers may supply only the
/// leading required values.
/// </summary>
public record Attempt(
    string Id, string TaskId, string SessionId,
    Question Question,
    SubmittedAnswer[] Answers,
    Exposure[] Exposures,
    DateTimeOffset SubmittedAt, string LocalDay, LearningMode Mode,
    string[] DueTargets,
    string? RepairOf = null,
    bool UnfamiliarContext = false,
    double ActiveSeconds = 0, double HelpSeconds = 0,
    double ServiceSeconds = 0, double InterruptedSeconds = 0,
    bool TimedOut = false,
    string[]? UnfamiliarTargets = null);
