namespace GalbeDor;

/// <summary>The spaced-retrieval ladder.</summary>
public static partial class ReviewScheduler
{
    /// <summary>
    /// The field is readonly but its elements are not. ToArray gives the ladder its own array,
    /// separate from the policy sequence it is read from.
    /// </summary>
    public static readonly int[] Intervals = IeltsLearningPolicy.ReviewIntervalsDays.ToArray();

    /// <summary>
    /// Replays the evidence into a review state per item. Only independent, non-repair
    /// evidence counts as retrieval.
    /// </summary>
    public static Dictionary<string, ReviewState> Replay(IEnumerable<Evidence> source) =>
        ReplayCore(source, null);

    /// <summary>
    /// Replays the evidence into a review state per item, taking the supplied set of
    /// retention-qualified entries into account.
    /// </summary>
    public static Dictionary<string, ReviewState> Replay(IEnumerable<Evidence> source, ISet<string> retentionQualified) =>
        ReplayCore(source, retentionQualified);

    /// <summary>
    /// The ladder walk behind both Replay overloads, keyed "targetId@scopeVersion". Each attempt's
    /// evidence on a target is one retrieval, taken in time order. A first retrieval starts the
    /// schedule at stage 0. A failure returns after <see cref="IeltsLearningPolicy.FailedReviewDelayDays"/>
    /// with a repair due and restarts the streak; the next success clears the repair without credit.
    /// A retrieval at or after its due date, with no repair open, is a delayed check: its evidence ids
    /// go into <paramref name="retentionQualified"/>, and a success moves the due date on from it and
    /// earns credit when its day is new and, for a family already credited, no family met since the
    /// streak began is still uncredited (each such family blocks one repeat). Credit on
    /// <see cref="IeltsLearningPolicy.PromotionQualifyingSuccesses"/> days moves up a stage.
    /// </summary>
    private static Dictionary<string, ReviewState> ReplayCore(IEnumerable<Evidence> source, ISet<string>? retentionQualified)
    {
        var states = new Dictionary<string, ReviewState>(StringComparer.Ordinal);
        // Families met since the last failure or promotion that earned no credit, per key.
        var uncredited = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var retrievals = source.Where(e => e.Independent && !e.IsRepair)
            .GroupBy(e => (Key: $"{e.TargetId}@{e.ScopeVersion}", e.AttemptId))
            .Select(g => (g.Key.Key, Evidence: g.ToArray(), At: g.Max(e => e.At)))
            .OrderBy(r => r.At).ThenBy(r => r.Evidence[0].AttemptId, StringComparer.Ordinal);
        foreach (var (key, evidence, at) in retrievals)
        {
            var success = Succeeded(evidence);
            var first = evidence[0];
            if (!states.TryGetValue(key, out var state))
            {
                states[key] = success
                    ? new ReviewState(first.TargetId, 0, 0, at, at.AddDays(Intervals[0]), false, [], [])
                    : new ReviewState(first.TargetId, 0, 0, at, at.AddDays(IeltsLearningPolicy.FailedReviewDelayDays), true, [], []);
                uncredited[key] = [];
                continue;
            }
            var blockers = uncredited[key];
            var delayed = at >= state.Due && !state.RepairDue;
            if (delayed) retentionQualified?.UnionWith(evidence.Select(e => e.Id));
            if (!success)
            {
                blockers.Clear();
                states[key] = state with { Streak = 0, Anchor = at, Due = at.AddDays(IeltsLearningPolicy.FailedReviewDelayDays), RepairDue = true, SuccessfulFamilies = [], SuccessfulDays = [] };
                continue;
            }
            var family = first.Family;
            var credited = state.SuccessfulFamilies.Contains(family, StringComparer.Ordinal);
            if (at < state.Due)
            {
                // An early success changes nothing, but a family it leaves uncredited is met.
                if (!credited && !blockers.Contains(family, StringComparer.Ordinal)) blockers.Add(family);
                continue;
            }
            if (state.RepairDue)
            {
                states[key] = state with { Anchor = at, Due = at.AddDays(Intervals[state.Stage]), RepairDue = false };
                continue;
            }
            var newDay = !state.SuccessfulDays.Contains(first.LocalDay, StringComparer.Ordinal);
            var credit = newDay && (!credited || blockers.Count == 0);
            if (credit)
            {
                blockers.Remove(family);
                state = state with
                {
                    Streak = state.Streak + 1,
                    SuccessfulFamilies = credited ? state.SuccessfulFamilies : [.. state.SuccessfulFamilies, family],
                    SuccessfulDays = [.. state.SuccessfulDays, first.LocalDay]
                };
            }
            else if (credited && newDay) blockers.RemoveAt(0);
            else if (!credited && !blockers.Contains(family, StringComparer.Ordinal)) blockers.Add(family);
            if (state.Streak >= IeltsLearningPolicy.PromotionQualifyingSuccesses)
            {
                blockers.Clear();
                state = state with { Stage = Math.Min(state.Stage + 1, Intervals.Length - 1), Streak = 0, SuccessfulFamilies = [], SuccessfulDays = [] };
            }
            states[key] = state with { Anchor = at, Due = at.AddDays(Intervals[state.Stage]) };
        }
        return states;
    }

    /// <summary>
    /// Complete success: every objective response of an attempt perfect, and every other
    /// response at a quality of at least 0.8.
    /// </summary>
    public static bool Succeeded(IEnumerable<Evidence> attempt) =>
        attempt.All(x => x.Channel == EvidenceChannel.Recognition ? x.Quality == 1 : x.Quality >= IeltsLearningPolicy.QualifyingQuality);

    /// <summary>
    /// Picks the next practice selection from the items and the evidence so far.
    /// </summary>
    public static Selection Select(
        Question[] items,
        IEnumerable<Evidence> source,
        DateTimeOffset now,
        Random random,
        string? focus = null,
        string[]? recentItems = null,
        string[]? recentTargets = null,
        string[]? recentCategories = null,
        SelectionRequestContext? context = null,
        SelectionOptions? options = null) =>
        EvidencePracticeSelector.Select(
            items, source, now, random, focus, recentItems, recentTargets,
            recentCategories, context, options);
}
