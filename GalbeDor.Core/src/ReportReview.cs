/*
 * Immutable record of a target's scope version, title, due time and repair flag.
 */
namespace GalbeDor;

public record ReportReview(string TargetId, int ScopeVersion, string Title, DateTimeOffset Due, bool Repair);
