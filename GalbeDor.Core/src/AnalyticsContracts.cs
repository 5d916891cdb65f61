/*
 * Declares positional records carrying analytics results per target, per session and per day; they
 * hold data only, with init-only properties and value equality.
 */
namespace GalbeDor;

/// <summary>
/// Family and Format default to null and may be omitted by callers, unlike every parameter before
/// them.
/// </summary>
public record AnalyticsTarget(
    string TargetId, int ScopeVersion, string Title, string Facet, EvidenceChannel? Channel, string Pool,
    string Elicitation, bool? Independent, string Mode, int Opportunities, int Errors, int RawErrors,
    double? Quality, double? ErrorRate, Interval ErrorInterval, int Contexts, int Days,
    string[] Families, string[] Formats, DateTimeOffset? Latest, string[] RecurringMistakes, string EvidenceState,
    string? Family = null, string? Format = null);

public record AnalyticsSession(string SessionId, DateTimeOffset Started, DateTimeOffset Latest, AnalyticsTotals Summary);

public record AnalyticsDay(
    string Day, int Opportunities, int Errors, int Pending, int Independent, int Assisted,
    double? Quality, double? ErrorRate);
