/*
 * Records which filters a selection request applied and the context it ran under, including its
 * seed, policy hash and counts of removed items.
 */
namespace GalbeDor;

/// <summary>The filters a selection request applied.</summary>
public record SelectionFilters(
    string? Family = null,
    string? Format = null,
    string? Topic = null,
    int? Difficulty = null,
    bool ObjectiveOnly = false);

public record SelectionRequestContext(
    string? Mode,
    SelectionFilters Filters,
    string FocusSource,
    int Seed,
    string PolicyHash,
    int ItemsBeforeFilters,
    int FilteredOut,
    int NotObjective);
