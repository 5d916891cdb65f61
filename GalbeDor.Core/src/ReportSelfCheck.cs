/*
 * Immutable record of one attempt's time, day, item and its Met, Partly and NotMet counts.
 */
namespace GalbeDor;

public record ReportSelfCheck(string AttemptId, DateTimeOffset At, string Day, string Item, int Met, int Partly, int NotMet);
