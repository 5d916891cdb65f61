/*
 * Declares two immutable positional records that only carry evidence and event data, with no
 * behavior beyond what records generate.
 */
namespace GalbeDor;

/// <summary>
/// Record equality compares the Mistakes and ComponentIds arrays by reference, so copies with equal
/// contents are unequal; ComponentIds defaults to null rather than an empty array.
/// </summary>
public record Evidence(string Id, string AttemptId, string TaskId, string SessionId, string TargetId, int ScopeVersion, string Facet,
    EvidenceChannel Channel, string Elicitation, string Pool, string Family, string Context, int Difficulty, string LocalDay,
    DateTimeOffset At, double Quality, bool Independent, bool IsRepair, bool Unfamiliar, bool WasDue, string[] Mistakes,
    string Span, string Protocol = "ielts.practice.v1", string ItemId = "", LearningMode Mode = LearningMode.Daily, double Weight = 1,
    string[]? ComponentIds = null);
/// <summary>
/// Payload is a plain string with no parsing or validation here.
/// </summary>
public record EventData(string Id, string Kind, string Payload, DateTimeOffset At);
