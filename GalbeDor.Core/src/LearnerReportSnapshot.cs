/*
 * Immutable record bundling everything one learner report shows: stamp, coverage, progress, skill
 * rows, weakness and strength groupings, due reviews, self-checks, next actions and method notes.
 */
namespace GalbeDor;

/// <summary>
/// Record equality compares the array members by reference, so two snapshots with equal array
/// contents still differ; only WeaknessSummary is declared nullable.
/// </summary>
public record LearnerReportSnapshot(
    ReportStamp Stamp,
    ReportCoverage Coverage,
    ReportProgress Progress,
    SkillRow[] Skills,
    WeaknessSummary? WeaknessSummary,
    StrengthSummary StrengthSummary,
    ReportWeakness[] Misunderstood,
    ReportWeakness[] EarlySignals,
    ReportWeakness[] Slips,
    ReportWeakness[] Recovering,
    ReportWeakness[] Fixed,
    ReportStrength[] BestUnderstood,
    ReportStrength[] Mixed,
    int ReviewsDue,
    ReportReview[] Reviews,
    ReportSelfCheck[] SelfChecked,
    string[] NextActions,
    string[] Method);
