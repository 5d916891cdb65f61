/*
 * Immutable record pairing a Strength entry with a skill name.
 */
namespace GalbeDor;

public record ReportStrength(Strength Entry, string Skill);
