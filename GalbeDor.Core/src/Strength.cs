/*
 * Immutable records describing a strength profile: ranked per-target entries, their counts, and a
 * timestamped snapshot grouping both.
 */
namespace GalbeDor;

/// <summary>
/// When serialized with System.Text.Json, a null TopicsAvailable is omitted, while a null Index is
/// still written.
/// </summary>
public record Strength(int Rank, string TargetId, int ScopeVersion, string Title, string Tier, string Facet, EvidenceChannel Channel, string Pool,
int Opportunities, int Successes, double SuccessLow, double? Index, int Days, int Topics, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
int? TopicsAvailable, DateTimeOffset Latest, string Reason, bool Mixed);

public record StrengthSummary(int Measured, int Reliable, int Secure, int Consistent, int Mixed);

/// <summary>
/// Strengths and Mixed hold the same Strength record type in two separate arrays.
/// </summary>
public record StrengthProfileSnapshot(string Protocol, DateTimeOffset At, StrengthSummary Summary, Strength[] Strengths, Strength[] Mixed, string[] Notes);
