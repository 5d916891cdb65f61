/*
 * Positional record of capability flags and string lists; Leaderboard defaults to false.
 */
namespace GalbeDor;

public record CapabilityManifest(bool Local, bool CanCorrect, bool CanAuthor, bool AiAvailable, string[] Operations, string[] AuthoringRoutes, string[] PackageTypes, bool Leaderboard = false);
