/*
 * Records one report row's diagnosis and derives its problem total, recurring mistakes, ranking
 * and level.
 */
using static System.FormattableString;

#pragma warning disable CS1591

namespace GalbeDor;

public sealed record GroupDiagnosis(TargetReport Row, Evidence[] Evidence, int Observed, int Errors, int Shortfalls,
    int Successes, string State, bool Persistent, int RecentErrors, int RecentOpportunities,
    DateTimeOffset? LastErrorAt, string Attribution, string NamedMistake, int Days, double SuccessLow,
    double ChanceTail, bool Strength, bool RetentionQualified, string[]? ProblemUnits = null,
    (string, int)[]? AlsoTested = null, string[]? Recurring = null, string[]? UnexplainedAnswers = null)
{
    public int Problems => Errors + Shortfalls;
    /// <summary>
    /// Uses the row's own recurring mistakes when none were given for this diagnosis.
    /// </summary>
    public string[] RecurringMistakes => Recurring ?? Row.RecurringMistakes;
    // Ranking is problem-driven: unreliable rows with problems rank unless resolved or a slip.
    public bool Ranked => Problems > 0 && !Row.ReliableUse && State is not ("resolved" or "slip");
    /// <summary>
    /// Persistent gives confirmed; otherwise any recurring mistake, or something like Observed 3
    /// with Errors 1 and Shortfalls 1, gives building; anything less is sparse.
    /// </summary>
    public string Level => Persistent ? "confirmed" : RecurringMistakes.Length > 0 ? "building" :
        Observed >= 3 && Problems >= 2 ? "building" : "sparse";
}
