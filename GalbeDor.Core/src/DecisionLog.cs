/*
 * Two positional records describe a decision: a raw row holding a Selection, and a flat summary.
 */
using System.Text.Json;

namespace GalbeDor;

public record DecisionRow(string TaskId, DateTimeOffset OpenedAt, string Mode, string ItemId, Selection Selection, string Context);

/// <summary>
/// JointProbability is nullable and may be absent, while Probability always holds a value.
/// </summary>
public record DecisionSummary(
    string TaskId, DateTimeOffset OpenedAt, string Mode, string ItemId, string Category, string TargetId,
    double Probability, double? JointProbability, string Reason, bool Replayable, bool Capped, bool Preempted);
