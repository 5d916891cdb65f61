namespace GalbeDor;

/// <summary>
/// A category's mistake rate for one tracked target, with the contexts,
/// days, families and formats its attempts came from.
/// </summary>
public record AnalyticsMistakeRate(
    string Category,
    string TargetId,
    int ScopeVersion,
    string Title,
    string Facet,
    EvidenceChannel Channel,
    string Pool,
    string Elicitation,
    bool Independent,
    string Mode,
    int Opportunities,
    int Errors,
    int RawErrors,
    double? ErrorRate,
    Interval ErrorInterval,
    int Contexts,
    int Days,
    string[] Families,
    string[] Formats,
    bool Recurring,
    string CategoryTitle);

/// <summary>
/// One use of a lexical target inside a task.
/// </summary>
public record LexicalEncounter(
    string TargetId,
    int ScopeVersion,
    string TaskId,
    string SessionId,
    DateTimeOffset At,
    string Context,
    string Family,
    string Format,
    string Source = "targeted-item",
    string? Mode = null,
    int? Difficulty = null);
