/*
 * Positional records nest into a readiness report: a snapshot holds levels, and each level holds
 * its conditions and per-day entries.
 */
namespace GalbeDor;

public record ReadinessCondition(
    string Key,
    string Label,
    int Have,
    int Need,
    bool Met,
    string Gap,
    string[] Short);

public record ReadinessDay(string Day, int Added, int Answers);

public record ReadinessLevel(
    string Key,
    string Title,
    string Unlocks,
    int Percent,
    int StillNeeded,
    bool Ready,
    ReadinessCondition[] Conditions,
    ReadinessDay[] Days,
    string Next,
    int? EstimatedDays,
    bool EstimateIsMinimum);

/// <summary>
/// Record equality compares the array members by reference, so snapshots with equal contents in
/// separate arrays are not equal.
/// </summary>
public record ReadinessSnapshot(
    string Protocol,
    DateTimeOffset AsOf,
    string TimeZone,
    bool WritingMarked,
    double? AnswersPerDay,
    ReadinessLevel[] Levels,
    string[] Notes,
    string[] Method);
