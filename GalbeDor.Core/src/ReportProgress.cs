namespace GalbeDor;

/// <summary>Error rate then against now — not a rating.</summary>
public record ReportProgress(
    DateTimeOffset? From,
    DateTimeOffset To,
    int Answers,
    int Days,
    int EarlierAnswers,
    double? Previous,
    double? Current,
    double? Change,
    Interval Interval,
    bool Withheld,
    string Finding);
