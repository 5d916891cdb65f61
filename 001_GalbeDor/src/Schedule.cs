namespace GalbeDor;

public record ReviewModifier(string Code, string Title, string Text, int Count, bool Active);
public record ReviewBacklog(int Overdue, int OverdueOverWeek, double OldestOverdueDays, int Scheduled);
/// <summary>
/// Record equality compares these arrays by reference, so equal contents in new arrays still
/// differ.
/// </summary>
public record ReviewReport(
    string Protocol,
    DateTimeOffset At,
    string PolicyHash,
    RatioWindow[] Ratios,
    FeelMetric[] Feel,
    ReviewModifier[] Modifiers,
    ReviewBacklog Backlog,
    int AdaptivePicks,
    int ManualPicks,
    int ComfortPicks,
    PolicyFactor[] Factors,
    string[] Notes);
