using GalbeDor;

namespace GalbeDor.Persistence;

/// <summary>
/// An authenticated principal.
/// </summary>
public record Actor(
    string Id,
    bool Local,
    bool CanCorrect,
    bool CanAuthor,
    string[] ProfileScopes);

/// <summary>
/// Outcome of a seed-upgrade attempt.
/// </summary>
public record SeedUpgradeResult(bool Applied, string[] Conflicts, int Added);
