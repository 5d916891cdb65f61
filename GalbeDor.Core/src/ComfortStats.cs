/*
 * Summarises comfort-mode practice into a report kept apart from other progress. Build pairs each
 * comfort attempt with its latest assessment, turns the pairs into evidence through
 * AssessmentEngine.Observe, then counts activity and per-target accuracy.
 */
namespace GalbeDor;

public record ComfortSummary(string Protocol, DateTimeOffset At, int Sessions, int Tasks, int Answers, double? Accuracy, int Days, int Last7Days, int WithHelp, DateTimeOffset? Latest, ComfortTarget[] Targets, string[] Notes);

public static class ComfortStats {
    public const string Protocol = "ielts.comfort-stats.v1";
    public static ComfortSummary Build(IEnumerable<Attempt> attempts, IEnumerable<Assessment> assessments, DateTimeOffset now) {
        // Duplicate ids keep their first occurrence, and sorting by SubmittedAt lets LastOrDefault
        // yield the newest submission.
        var rows = attempts.Where(a => a.Mode == LearningMode.Comfort).DistinctBy(a => a.Id).OrderBy(a => a.SubmittedAt).ToArray();
        // Only the highest Revision per attempt counts; unassessed attempts add no evidence but
        // still count as activity.
        var latest = assessments.GroupBy(a => a.AttemptId).ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.Revision).First(), StringComparer.Ordinal);
        var evidence = rows.SelectMany(a => latest.TryGetValue(a.Id, out var assessment) ? AssessmentEngine.Observe(a, assessment) : Array.Empty<Evidence>()).ToArray();
        // Keeps the 20 most recently seen targets, with ties ordered by ordinal id.
        var targets = evidence.GroupBy(e => e.TargetId).Select(g => new ComfortTarget(g.Key, g.Count(), Accuracy(g.Select(e => e.Quality)), g.Max(e => e.At))).OrderByDescending(t => t.Last).ThenBy(t => t.TargetId, StringComparer.Ordinal).Take(20).ToArray();
        // Last7Days includes attempts exactly seven days old.
        return new(Protocol, now, rows.Select(a => a.SessionId).Distinct().Count(), rows.Select(a => a.TaskId).Distinct().Count(), evidence.Length, Accuracy(evidence.Select(e => e.Quality)), rows.Select(a => a.LocalDay).Distinct().Count(), rows.Count(a => now - a.SubmittedAt <= TimeSpan.FromDays(7)), rows.Count(a => a.Exposures.Length > 0), rows.LastOrDefault()?.SubmittedAt, targets, ["Comfort practice is kept separate. It is not counted in Progress, weaknesses, reviews, rewards or practice selection.", "Accuracy here describes easy review items only; it says nothing about new material."]);
    }
    /// <summary>
    /// Returns null, not zero, for no values; qualities 0.5 and 1 give 75.
    /// </summary>
    internal static double? Accuracy(IEnumerable<double> values) { var v = values.ToArray(); return v.Length == 0 ? null : Math.Round(v.Average() * 100d, 1); }
}
public partial record ContentWarning(string ItemId, string PartId, string Code, string Message) { public override string ToString() { return $"{ItemId}/{PartId}: {Message}"; }}
