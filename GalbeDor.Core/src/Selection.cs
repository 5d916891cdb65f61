/*
 * Immutable record of one item chosen for a target, with its utility, probability, reason and the
 * number of eligible targets.
 */
using System.Text.Json.Serialization;

namespace GalbeDor;

/// <summary>
/// Protocol defaults to ielts.selection.v1, and Trace and Review are left out of JSON output
/// whenever they are null.
/// </summary>
public record Selection(
    string TargetId,
    string ItemId,
    string Family,
    string Category,
    double Utility,
    double Probability,
    string Reason,
    int EligibleTargets,
    string Protocol = "ielts.selection.v1",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SelectionTrace? Trace = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SelectionReview? Review = null);
