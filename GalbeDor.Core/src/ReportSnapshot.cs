using System;
using System.Text.Json;

namespace GalbeDor;

/// <summary>
/// Immutable answer to "what is evidenced, independently evidenced,
/// and pending", with the filters it was taken under and the
/// exclusions that were left out of it.
/// </summary>
public record ReportFilter(
    string? Target = null,
    string? Facet = null,
    EvidenceChannel? Channel = null,
    bool? Independent = null,
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    int? Difficulty = null,
    string? Pool = null,
    int? ScopeVersion = null);

/// <summary>
/// Lexical stays null unless lexical summaries are supplied. Record equality compares these arrays
/// by reference, so two snapshots with equal contents in separate arrays are unequal.
/// </summary>
public record ReportSnapshot(string Protocol, DateTimeOffset At,
                             ReportFilter Filters,
                             TargetReport[] Targets,
                             Evidence[] Evidence,
                             int Pending, string[] Exclusions,
                             LexicalSummary[]? Lexical = null);
