/*
 * Bundles one time-stamped analytics result into an immutable positional record with value
 * equality.
 */
namespace GalbeDor;

/// <summary>
/// The trailing counts default to zero and MistakeRates defaults to null rather than an empty
/// array, so callers may omit them.
/// </summary>
public record LearningAnalyticsSnapshot(
    string Protocol,
    DateTimeOffset At,
    AnalyticsFilter Filters,
    AnalyticsTotals Summary,
    AnalyticsTotals Lifetime,
    AnalyticsTarget[] Targets,
    AnalyticsTarget[] Formats,
    LexicalDetail[] Lexical,
    AnalyticsSession[] Sessions,
    AnalyticsDay[] Timeline,
    AssessableOpportunity[] Opportunities,
    string[] Exclusions,
    int OpportunitiesTotal = 0,
    int OpportunitiesOmitted = 0,
    int HeldAttempts = 0,
    int HeldSessions = 0,
    AnalyticsMistakeRate[]? MistakeRates = null);
