/*
 * Holds analytics totals as one immutable record: fourteen counts, optional quality and error
 * rate, an error interval, and an optional latest timestamp.
 */
namespace GalbeDor;

/// <summary>
/// Records compare by value, so two totals are equal when all eighteen members are equal.
/// </summary>
public record AnalyticsTotals(
    int SubmittedTasks,
    int AnswerParts,
    int Opportunities,
    int Errors,
    int RawErrors,
    int Pending,
    int Excluded,
    int Corrected,
    int Independent,
    int Assisted,
    int RetentionOpportunities,
    int RetentionSuccesses,
    int TransferOpportunities,
    int TransferSuccesses,
    double? Quality,
    double? ErrorRate,
    Interval ErrorInterval,
    DateTimeOffset? Latest);
