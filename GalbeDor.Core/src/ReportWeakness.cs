/*
 * Pairs a Weakness entry with a skill and ReportExample array; equality compares the array by
 * reference.
 */
namespace GalbeDor;

public record ReportWeakness(Weakness Entry, string Skill, ReportExample[] Examples);
