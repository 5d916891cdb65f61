/*
 * Declares an interval record carrying the name of its method, and a per-target evidence report.
 */
namespace GalbeDor;

public record Interval(double Low, double High, string Method);

/// <summary>
/// Index and Latest may be null, and ScopeVersion and Elicitation take 1 and "prompted" when a
/// caller leaves them out.
/// </summary>
public record TargetReport(
    string TargetId,
    string Facet,
    EvidenceChannel Channel,
    string Pool,
    bool Independent,
    double? Index,
    int Opportunities,
    int Errors,
    Interval ErrorInterval,
    int Contexts,
    int Days,
    bool BroadEvidence,
    bool ReliableUse,
    DateTimeOffset? Latest,
    string[] EvidenceIds,
    string[] RecurringMistakes,
    int ScopeVersion = 1,
    string Elicitation = "prompted");
