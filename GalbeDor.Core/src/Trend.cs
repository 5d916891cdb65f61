/*
 * Immutable record comparing a previous and a current value, with an interval, a finding, and
 * group and session counts for each side.
 */
using System.Text.Json.Serialization;

namespace GalbeDor;

/// <summary>
/// Previous, Current and Change are nullable; when omitted, the seed, resample count and minimum
/// change take their values from IeltsLearningPolicy constants.
/// </summary>
public record Trend(
    double? Previous,
    double? Current,
    double? Change,
    Interval Interval,
    string Finding,
    int PreviousGroups,
    int CurrentGroups,
    int PreviousSessions,
    int CurrentSessions,
    string[] Strata,
    string CalculationVersion = "ielts.cluster-bootstrap.v1",
    int Seed = IeltsLearningPolicy.BootstrapSeed,
    int Resamples = IeltsLearningPolicy.BootstrapResamples,
    double MinimumChange = IeltsLearningPolicy.DefaultMinimumChange);
