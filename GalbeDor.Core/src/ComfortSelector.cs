/*
 * Works out which targets a learner reliably knows from independent objective evidence, then picks
 * one easy comfort item whose targets are all among them. Select calls LearntTargets first and
 * returns null when nothing is learnt or no item qualifies. Among the qualifying items it takes
 * the easiest difficulty level that has enough items, draws one uniformly or by length weight, and
 * reports that draw's probability, with a review record when a request context is given.
 */
namespace GalbeDor;

public sealed record ComfortTarget(string TargetId, int Answers, double? Accuracy, DateTimeOffset Last);

/// <summary>
///   The comfort lane chooses automatically. A person should not pick an answer they already know and watch it
///   confirm. This lane uses independent objective evidence, so acknowledgement practice does not bootstrap comfort.
/// </summary>
public static class ComfortSelector
{
    public const string Policy = "ielts.comfort-selection.v1";
    public const int LearntStage = IeltsLearningPolicy.ComfortLearntStage;

    public static HashSet<string> LearntTargets(IEnumerable<Evidence> source)
    {
        // Only independent evidence from daily or focused practice counts, so comfort or
        // acknowledgement sessions cannot feed back into what is learnt.
        Evidence[] eligible = AssessmentEngine.Eligible(source)
            .Where(e => e.Independent && e.Mode is LearningMode.Daily or LearningMode.Focused)
            .ToArray();
        // The replayed schedule is looked up below by the same "TargetId@ScopeVersion" key that
        // groups the evidence.
        Dictionary<string, ReviewState> schedule = ReviewScheduler.Replay(eligible);
        HashSet<string> learnt = new(StringComparer.Ordinal);
        foreach (var group in eligible.GroupBy(e => $"{e.TargetId}@{e.ScopeVersion}")) {
            Evidence[] observations = group.OrderBy(e => e.At).ToArray();
            Evidence[] strong = observations
                .Where(e => e.Quality >= IeltsLearningPolicy.QualifyingQuality && e.Mistakes.Length == 0)
                .ToArray();
            bool mature = schedule.TryGetValue(group.Key, out ReviewState? state) &&
                state.Stage >= LearntStage && !state.RepairDue;
            // A second route to learnt: enough strong observations spread over enough distinct
            // local days, with the latest ComfortCleanRun observations all qualifying and
            // mistake-free.
            bool multiDayStrong = strong.Length >= IeltsLearningPolicy.ComfortSteadySuccesses && strong.Select(e => e.LocalDay).Distinct().Count() >= IeltsLearningPolicy.ComfortSteadyDays
                && observations.TakeLast(IeltsLearningPolicy.ComfortCleanRun).All(e => e.Quality >= IeltsLearningPolicy.QualifyingQuality
                    && e.Mistakes.Length == 0);
            // A mistake in the latest run blocks the target even when the scheduler rates it
            // mature.
            bool recentTrouble = observations.TakeLast(IeltsLearningPolicy.ComfortCleanRun).Any(e => e.Mistakes.Length != 0);
            if ((mature || multiDayStrong) && !recentTrouble &&
                !(schedule.TryGetValue(group.Key, out state) && state.RepairDue))
                learnt.Add(group.Key);
        }

        return learnt;
    }

    /// <summary>
    /// Objective means no rubric-marked part and accepted answers on every unit.
    /// </summary>
    private static bool Objective(Question q) =>
        q.Parts.All(p => p.GradingMode != "rubric" && p.Units.All(u => u.AcceptedAnswers.Length != 0));

    public static Selection? Select(Question[] items, IEnumerable<Evidence> source, Random random,
        string[]? recentItems = null, SelectionRequestContext? context = null, DateTimeOffset? at = null,
        string longQuestions = "balanced")
    {
        HashSet<string> learnt = LearntTargets(source);
        if (learnt.Count == 0) return null;
        HashSet<string> recent = new(recentItems ?? [], StringComparer.Ordinal);
        double longWeight = QuestionLength.LongWeight(longQuestions);
        // Long items are dropped only when the long weight is zero, and an item must name at least
        // one target, because All over an empty set would otherwise pass.
        var candidates = items.Where(q => q.Status == ReviewStatus.Published && q.Role == "practice"
                && Objective(q) && q.Difficulty <= IeltsLearningPolicy.ComfortMaxDifficulty
                && !recent.Contains(q.Id)
                && (longWeight > 0 || !QuestionLength.IsLong(q)))
            .Select(q => (q, targets: q.Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets)
                .Select(t => $"{t.Id}@{t.ScopeVersion}").Distinct().ToArray()))
            .Where(x => x.targets.Length != 0 && x.targets.All(learnt.Contains))
            .ToArray();
        if (candidates.Length == 0) return null;

        // Takes the lowest difficulty holding at least ComfortTierMinimum items; with levels 1 (2
        // items) and 2 (5 items) and a minimum of 3, level 2 is used, and if no level qualifies,
        // level 1.
        var level = candidates.GroupBy(x => x.q.Difficulty)
            .OrderBy(g => g.Key).FirstOrDefault(g => g.Count() >= IeltsLearningPolicy.ComfortTierMinimum) ?? candidates.GroupBy(x => x.q.Difficulty)
                .OrderBy(g => g.Key).First();
        // Sorting by Id makes the pick depend only on the Random sequence, not on the order of the
        // input.
        var chosen = level.OrderBy(x => x.q.Id, StringComparer.Ordinal).ToArray();
        double[] weights = chosen.Select(x => QuestionLength.Weight(x.q, longQuestions)).ToArray();
        // Equal weights (no preference, or the level holds one kind only) keep the choice uniform.
        bool uniform = weights.All(w => w == weights[0]);
        int pick = uniform ? random.Next(chosen.Length) : Draw(weights, random);
        var chosenCandidate = chosen[pick];
        // Every target of the item is learnt, so the first one stands for the selection.
        TargetRef target = chosenCandidate.q.Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets).First();
        SelectionReview? review = null;
        if (context is not null) {
            review = new SelectionReview(EvidencePracticeSelector.ReviewVersion, context.PolicyHash,
                at ?? DateTimeOffset.UtcNow, context.Seed, context.Mode, context.Filters,
                null, null, recentItems ?? [], [], [], 0, null, learnt.Count,
                [
                    new("recent-item", items.Count(q => recent.Contains(q.Id)),
                        "The most recent comfort items are not offered again."),
                    new("not-learnt", Math.Max(0, items.Length - candidates.Length),
                        "Items whose targets are not all learnt, or that are hard, drafted, held out, not objective or long while long questions are off.")
                ],
                null, [], [], null,
                new(learnt.Count, candidates.Length, level.Key, chosen.Length),
                null, null, longQuestions);
        }

        return new(target.Id, chosenCandidate.q.Id, chosenCandidate.q.Family, "comfort", 0,
            uniform ? 1d / chosen.Length : weights[pick] / weights.Sum(),
            "Comfort review of something you already do reliably. This session is kept separate from Progress.",
            learnt.Count, Policy, null, review);
    }

    /// <summary>
    /// Weighted draw by subtraction: weights [1, 3] and NextDouble 0.5 give value 2, then 1 after
    /// the first weight and -2 after the second, so index 1 is returned.
    /// </summary>
    private static int Draw(double[] weights, Random random)
    {
        double value = random.NextDouble() * weights.Sum();
        for (int i = 0; i < weights.Length; i++) {
            value -= weights[i];
            if (value <= 0) return i;
        }

        // Reached only if floating-point rounding leaves value just above zero after the last
        // weight.
        return weights.Length - 1;
    }
}
