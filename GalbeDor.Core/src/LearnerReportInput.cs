/*
 * Immutable positional records holding a learner report's inputs, its summary totals, and the
 * stamp that identifies how and when a report was made.
 */
using System;

namespace GalbeDor;

/// <summary>
/// Record equality compares these arrays by reference, so two inputs with equal but separate arrays
/// are unequal; callers who omit the last two arguments get the policy default and "balanced".
/// </summary>
public sealed record LearnerReportInput(
    Evidence[] Evidence,
    Attempt[] Attempts,
    Assessment[] Assessments,
    CatalogueRecord[] Records,
    Question[] Items,
    SelfCheck[] SelfChecks,
    string ContentVersion,
    string TimeZone,
    bool AnswerKeyOnly,
    double MinimumChange = IeltsLearningPolicy.DefaultMinimumChange,
    string LongQuestions = "balanced");

public sealed record LearnerTotals(long PracticeDays, long CorrectAnswers, long BestDayStreak, long PointsKnown);

/// <summary>
/// Unlike the other two records, this one is not sealed, so other records can derive from it.
/// </summary>
public record ReportStamp(
    string Protocol,
    string PolicyVersion,
    string PolicyHash,
    string ContentVersion,
    LearnerReportFilter Filters,
    DateTimeOffset AsOf,
    string TimeZone,
    string GradingMode,
    DateTimeOffset GeneratedAt,
    string Hash);
