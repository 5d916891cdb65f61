using System;
using System.Text.Json.Serialization;

namespace GalbeDor;

/// <summary>One rankable focus target. <c>Title</c> and <c>Facet</c> are stored so history stays
/// meaningful after the card is retired; identity is the version-scoped <see cref="TargetId"/>.
///
/// <para>Telemetry fields are optional and omitted from JSON when absent.
/// <see cref="Related"/> references linked targets (<see cref="RelatedTarget"/>).</para></summary>
public record Weakness(
    int Rank,
    string TargetId,
    int ScopeVersion,
    string Title,
    string Facet,
    EvidenceChannel Channel,
    string Pool,
    int Opportunities,
    int Errors,
    double? ErrorRate,
    double? ErrorLow,
    double? Index,
    string Confidence,
    string Trend,
    double Severity,
    string[] RecurringMistakes,
    string Reason,
    WeaknessAction Action,
    WeaknessExample[] Examples,
    string[] EvidenceIds,
    bool Due,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? State = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? RecentErrors = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? RecentOpportunities = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? LastErrorAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Attribution = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RelatedTarget[]? Related = null);

/// <summary>Headline counts for a tracker window.</summary>
public record WeaknessSummary(int Tracked, int Confirmed, int Building, int Sparse, int ReliableTargets, int Slips = 0, int Fixed = 0);
