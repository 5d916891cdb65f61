namespace GalbeDor;

/// <summary>An analytics query predicate. Every dimension is optional and defaults to null.
/// This type only holds the filter values; it never computes any aggregate itself.</summary>
public record AnalyticsFilter(
    string? Target = null,
    int? ScopeVersion = null,
    string? Family = null,
    string? Format = null,
    string? SessionId = null,
    bool? Independent = null,
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    string? Facet = null,
    EvidenceChannel? Channel = null,
    string? Pool = null,
    string? Mode = null,
    int? Difficulty = null);
