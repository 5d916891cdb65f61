/*
 * Turns a report snapshot into one diagnosis per independent target group that has opportunities.
 * Groups builds an optional lookup from raw evidence, attempts and assessments, passes a retention
 * set to ReviewScheduler.Replay, and buckets the report's evidence by the seven-part group key.
 * Diagnose then orders each bucket, drops events blamed on other targets, and derives a state
 * label, persistence, a mistake cause, strength statistics and the failing rubric units. Every
 * attribution helper goes through Components and Units, so without both raw evidence and attempts
 * no event is dropped and the cause and unit fields stay null.
 */
using System.Text.Json.Serialization;

namespace GalbeDor;

/// <summary>The learner's single outcome over one reviewed performance group.</summary>
public static class LearnerDiagnosis
{
    /// <summary>
    /// Diagnosis labels returned by Diagnose; ObjectiveSource is compared with the Source of an
    /// attempt's latest non-excluded assessment.
    /// </summary>
    public const string Clean = "clean", Active = "active", Recovering = "recovering",
        Relapsed = "relapsed", Resolved = "resolved", Slip = "slip", ObjectiveSource = "reviewed-item-key";

    /// <summary>
    /// All six fields must match; Independent is not compared here.
    /// </summary>
    private static bool Matches(TargetRef t, TargetReport row) =>
        t.Id == row.TargetId && t.ScopeVersion == row.ScopeVersion && t.Facet == row.Facet &&
        t.Channel == row.Channel && t.Pool == row.Pool && t.Elicitation == row.Elicitation;

    /// <summary>
    /// A success needs no mistake codes and at least the qualifying quality, so low-quality
    /// mistake-free events are neither successes nor mistakes.
    /// </summary>
    private static bool Success(Evidence e) => e.Mistakes.Length == 0 && e.Quality >= IeltsLearningPolicy.QualifyingQuality;

    /// <summary>
    /// Pairs each question part with those of its rubric units that test this exact group.
    /// </summary>
    private static IEnumerable<(QuestionPart Part, RubricUnit Unit)> Units(Attempt attempt, TargetReport row) =>
        attempt.Question.Parts.SelectMany(part => part.Units
            .Where(unit => unit.Targets.Any(t => Matches(t, row)))
            .Select(unit => (part, unit)));

    /// <summary>
    /// Raw and Attempts keep only ids that occurred once; ByAttempt indexes the raw evidence by
    /// attempt; Source maps an attempt id to its latest assessment source.
    /// </summary>
    private sealed record Lookup(Dictionary<string, Evidence> Raw,
        Dictionary<string, Attempt> Attempts, ILookup<string, Evidence> ByAttempt,
        Dictionary<string, string> Source);

    private static IEnumerable<(Evidence Raw, Attempt Attempt)> Components(
        Evidence e, Lookup? lookup)
    {
        if (lookup is null) yield break;
        // Evidence without ComponentIds stands for itself; ids missing from Raw, or whose attempt
        // is missing, are skipped silently.
        foreach (var component in e.ComponentIds ?? [e.Id])
        {
            if (lookup.Raw.TryGetValue(component, out var raw) &&
                lookup.Attempts.TryGetValue(raw.AttemptId, out var attempt))
                yield return (raw, attempt);
        }
    }

    /// <summary>
    /// True when an attempt behind this evidence also tests other targets in the same units and raw
    /// evidence for one of those targets in that attempt carries mistakes, so a shortfall can be
    /// put down to them.
    /// </summary>
    private static bool BlamedElsewhere(Evidence e, TargetReport row, Lookup? lookup) =>
        Components(e, lookup).Any(component =>
        {
            var (raw, attempt) = component;
            var others = Units(attempt, row).SelectMany(x => x.Unit.Targets)
                .Where(t => t.Id != row.TargetId || t.ScopeVersion != row.ScopeVersion)
                .Select(t => (t.Id, t.ScopeVersion)).ToHashSet();
            // others excludes this target by id and scope version only, so a unit testing this
            // target under another facet or channel does not count as another target.
            return others.Count > 0 && lookup!.ByAttempt[raw.AttemptId].Any(o =>
                o.Mistakes.Length > 0 && others.Contains((o.TargetId, o.ScopeVersion)));
        });

    private static bool Objective(Evidence raw, Lookup? lookup) =>
        lookup?.Source.TryGetValue(raw.AttemptId, out var source) == true && source == ObjectiveSource;

    private static bool Anticipates(RubricUnit unit, string answer) =>
        unit.AnswerMistakes?.Keys.Any(k =>
            AssessmentEngine.Normalize(k, unit.Normalization) ==
            AssessmentEngine.Normalize(answer, unit.Normalization)) == true;

    /// <summary>
    /// True only when at least one mistaken component is objectively marked and, in every unit
    /// testing this group, the learner's last answer is not anticipated by that unit but is
    /// anticipated by a sibling unit in the same part that does not test this target; any failed
    /// check returns false at once.
    /// </summary>
    private static bool ShownElsewhere(Evidence e, TargetReport row, Lookup? lookup)
    {
        var shown = false;
        foreach (var (raw, attempt) in Components(e, lookup))
        {
            if (raw.Mistakes.Length == 0) continue;
            if (!Objective(raw, lookup)) return false;
            var units = Units(attempt, row).ToArray();
            if (units.Length == 0) return false;
            foreach (var (part, unit) in units)
            {
                // Only the last answer for the part counts when it was answered several times.
                var answer = attempt.Answers.LastOrDefault(a => a.PartId == part.Id)?.Text;
                if (answer is null || Anticipates(unit, answer)) return false;
                if (!part.Units.Any(u =>
                    !u.Targets.Any(t => t.Id == row.TargetId && t.ScopeVersion == row.ScopeVersion) &&
                    Anticipates(u, answer))) return false;
            }
            shown = true;
        }
        return shown;
    }

    private static string? Cause(Evidence e, TargetReport row, Lookup? lookup)
    {
        // Stays null when no component carries mistakes, which the caller leaves unclassified.
        string? fallback = null;
        foreach (var (raw, attempt) in Components(e, lookup))
        {
            if (raw.Mistakes.Length == 0) continue;
            if (Units(attempt, row).Any(x =>
            {
                var actual = attempt.Answers.LastOrDefault(a => a.PartId == x.Part.Id)?.Text;
                return actual is not null && x.Unit.AnswerMistakes is not null &&
                    x.Unit.AnswerMistakes.Any(m => m.Value.Intersect(raw.Mistakes, StringComparer.Ordinal).Any() &&
                        AssessmentEngine.Normalize(m.Key, x.Unit.Normalization) == AssessmentEngine.Normalize(actual, x.Unit.Normalization));
            })) return "mapped";
            // The conditional binds last: a component with a non-objective source gives "graded",
            // otherwise the earlier fallback is kept or "default" is used, so once "graded" it
            // stays "graded".
            fallback = lookup is not null && lookup.Source.TryGetValue(raw.AttemptId, out var source) &&
                source != ObjectiveSource ? "graded" : fallback ?? "default";
        }
        return fallback;
    }

    /// <summary>
    /// Guess probability of the most guessable unit, 1/option count for parts with two or more
    /// options, else 0; e.g. a four-option part gives 0.25.
    /// </summary>
    private static double Chance(Evidence e, TargetReport row, Lookup? lookup) =>
        Components(e, lookup).SelectMany(c => Units(c.Attempt, row)).Select(x =>
            x.Item1.Options is { Length: >= 2 } o ? 1d / o.Length : 0d).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Probability of reaching at least the given number of successes by guessing alone, with each
    /// event succeeding independently at its own chance.
    /// </summary>
    public static double ChanceTail(IReadOnlyList<double> chances, int successes)
    {
        if (successes <= 0) return 1;
        var p = new double[chances.Count + 1];
        p[0] = 1;
        // p[k] holds the chance of exactly k successes after i events; k runs downward so p[k - 1]
        // is still the previous event's value. For chances 0.5 and 0.5, p becomes [0.5, 0.5, 0]
        // then [0.25, 0.5, 0.25], so two successes give 0.25.
        for (var i = 0; i < chances.Count; i++)
            for (var k = i + 1; k >= 0; k--)
                p[k] = p[k] * (1 - chances[i]) + (k > 0 ? p[k - 1] * chances[i] : 0);
        // A success count above the event count sums nothing and gives 0; the clamp absorbs
        // rounding.
        return Math.Clamp(p.Skip(successes).Sum(), 0, 1);
    }

    /// <summary>
    /// Items fall back to the task id when ItemId is empty; all four thresholds must hold.
    /// </summary>
    private static bool QualifyingRun(IReadOnlyCollection<Evidence> run) =>
        run.Count >= IeltsLearningPolicy.ResolvedCleanRun && run.Select(e => e.ItemId.Length > 0 ? e.ItemId : e.TaskId).Distinct(StringComparer.Ordinal).Count() >= IeltsLearningPolicy.ResolvedCleanItems &&
        run.Select(e => e.LocalDay).Distinct(StringComparer.Ordinal).Count() >= IeltsLearningPolicy.ResolvedCleanDays &&
        run.Count(e => e.WasDue) >= IeltsLearningPolicy.ResolvedDueReviews;

    public static GroupDiagnosis[] Groups(ReportSnapshot report,
        IEnumerable<Evidence>? rawEvidence = null, IEnumerable<Attempt>? attempts = null,
        IEnumerable<Assessment>? assessments = null)
    {
        Lookup? lookup = null;
        if (rawEvidence is not null && attempts is not null)
        {
            // Duplicated evidence or attempt ids are dropped entirely rather than one of them
            // being chosen.
            var raw = rawEvidence.GroupBy(e => e.Id).Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.Single(), StringComparer.Ordinal);
            lookup = new(raw, attempts.GroupBy(a => a.Id).Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.Single(), StringComparer.Ordinal),
                raw.Values.ToLookup(e => e.AttemptId, StringComparer.Ordinal),
                (assessments ?? []).Where(a => !a.Excluded).GroupBy(a => a.AttemptId)
                    .ToDictionary(g => g.Key, g => g.MaxBy(a => a.Revision)!.Source, StringComparer.Ordinal));
        }
        var retention = new HashSet<string>(StringComparer.Ordinal);
        ReviewScheduler.Replay(report.Evidence, retention);
        var byGroup = report.Evidence.ToLookup(e => (e.TargetId, e.ScopeVersion, e.Facet,
            e.Channel, e.Pool, e.Independent, e.Elicitation));
        // Non-independent rows and rows without opportunities produce no diagnosis.
        return report.Targets.Where(t => t.Independent && t.Opportunities > 0).Select(row => Diagnose(row,
            byGroup[(row.TargetId, row.ScopeVersion, row.Facet, row.Channel, row.Pool, row.Independent,
                row.Elicitation)], lookup, retention)).ToArray();
    }

    private static GroupDiagnosis Diagnose(TargetReport row, IEnumerable<Evidence> source, Lookup? lookup,
        HashSet<string> retention)
    {
        // Ordering by time then id makes the last-event checks deterministic. Mistake events are
        // dropped when the wrong answer belongs to another target; mistake-free shortfalls are
        // dropped when another target failed in the same units.
        var events = source.OrderBy(e => e.At).ThenBy(e => e.Id, StringComparer.Ordinal)
            .Where(e => e.Mistakes.Length > 0 ? !ShownElsewhere(e, row, lookup) :
                e.Quality >= IeltsLearningPolicy.ShortfallQuality || !BlamedElsewhere(e, row, lookup)).ToArray();
        // A recurring code must still meet the instance, item and session minimums among the kept
        // events.
        var recurring = row.RecurringMistakes.Where(code =>
        {
            var u = events.Where(e => e.Mistakes.Contains(code)).ToArray();
            return u.Length >= IeltsLearningPolicy.RecurrenceMinimumInstances && u.Select(e => e.ItemId).Distinct().Count() >= IeltsLearningPolicy.RecurrenceMinimumItems &&
                u.Select(e => e.SessionId).Distinct().Count() >= IeltsLearningPolicy.RecurrenceMinimumSessions;
        }).ToArray();
        var mistakes = events.Count(e => e.Mistakes.Length > 0);
        var shortfalls = events.Count(e => e.Mistakes.Length == 0 && e.Quality < IeltsLearningPolicy.ShortfallQuality);
        var success = events.Count(Success);
        var days = events.Select(e => e.LocalDay).Distinct(StringComparer.Ordinal).Count();
        var latestSucceeded = events.Length > 0 && Success(events[^1]);
        var diagnosis = Clean;
        var lastProblem = Array.FindLastIndex(events, e => e.Mistakes.Length > 0 || e.Quality < IeltsLearningPolicy.ShortfallQuality);
        if (lastProblem >= 0)
        {
            var post = events.Skip(lastProblem + 1).Where(Success).ToArray();
            // FindLastIndex searches backward from the given start; with lastProblem 0 the start
            // is 0 and may find lastProblem itself, which the previous < lastProblem check
            // rejects.
            var previous = Array.FindLastIndex(events, lastProblem - 1 < 0 ? 0 : lastProblem - 1,
                e => e.Mistakes.Length > 0 || e.Quality < IeltsLearningPolicy.ShortfallQuality);
            var earlierRunQualified = lastProblem > 0 && previous >= 0 && previous < lastProblem &&
                QualifyingRun(events.Skip(previous + 1).Take(lastProblem - previous - 1).Where(Success).ToArray());
            // Order matters: a single problem followed by enough successes and a successful latest
            // event is a slip before any run is checked; a qualifying run after the last problem
            // resolves; any later success is recovering; an earlier qualifying run between two
            // problems makes it relapsed.
            diagnosis = mistakes + shortfalls == 1 && success >= IeltsLearningPolicy.SlipMinimumClean && latestSucceeded ? Slip :
                QualifyingRun(post) ? Resolved : post.Length > 0 ? Recovering : earlierRunQualified ? Relapsed : Active;
        }
        var recent = events.TakeLast(IeltsLearningPolicy.DiagnosisRecentOpportunities).ToArray();
        // Persistence needs a recurring code inside the recent window and is ruled out for
        // resolved or slip diagnoses.
        var persistent = recurring.Length > 0 && diagnosis is not (Resolved or Slip) &&
            recent.Any(e => e.Mistakes.Intersect(recurring).Any());
        string? cause = null;
        string? dominant = null;
        if (mistakes > 0 && lookup is not null)
        {
            var classified = events.Where(e => e.Mistakes.Length > 0)
                .Select(e => (Evidence: e, Cause: Cause(e, row, lookup)))
                .Where(c => c.Cause is "mapped" or "graded").ToArray();
            if (classified.Length >= IeltsLearningPolicy.MisconceptionMinimumAttributed)
            {
                // A tie between mapped and graded goes to mapped; the dominant code is the most
                // frequent among classified events, ties broken by ordinal order.
                cause = classified.Count(c => c.Cause == "mapped") >=
                    classified.Count(c => c.Cause == "graded") ? "mapped" : "graded";
                dominant = classified.SelectMany(c => c.Evidence.Mistakes)
                    .GroupBy(m => m, StringComparer.Ordinal)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                    .First().Key;
            }
            else cause = "default";
        }
        var incorrect = events.Length - success;
        // One minus the upper Wilson bound for the incorrect share; a null interval gives 0.
        var successLow = events.Length == 0 ? 0 : 1 - (Statistics.Wilson(incorrect, events.Length)?.High ?? 1);
        var chanceTail = ChanceTail(events.Select(e => Chance(e, row, lookup)).ToArray(), success);
        // ReliableUse alone is enough; otherwise every threshold, a low guessing tail, a
        // successful latest event and a settled diagnosis are required.
        var strength = row.ReliableUse || (events.Length >= IeltsLearningPolicy.StrengthMinimumOpportunities && days >= IeltsLearningPolicy.StrengthMinimumDays &&
            successLow >= IeltsLearningPolicy.StrengthSuccessLow && chanceTail <= IeltsLearningPolicy.ChanceTailAlpha && latestSucceeded && diagnosis is Clean or Resolved or Slip);
        // Only components that are themselves mistaken or short are traced to units, keyed
        // attempt|part|unit and deduplicated.
        var failingUnits = lookup is null ? null : events.Where(e => e.Mistakes.Length > 0 || e.Quality < IeltsLearningPolicy.ShortfallQuality)
            .SelectMany(component => Components(component, lookup)).Where(c =>
                c.Raw.Mistakes.Length > 0 || c.Raw.Quality < IeltsLearningPolicy.ShortfallQuality)
            .SelectMany(c => Units(c.Attempt, row).Select(x =>
            {
                var key = $"{c.Attempt.Id}|{x.Part.Id}|{x.Unit.Id}";
                // Blind marks an objectively marked wrong answer that the unit's anticipated
                // mistakes did not cover; its attempt|part path is reported.
                return (key, x.Unit, Path: $"{c.Attempt.Id}|{x.Part.Id}",
                    Blind: c.Raw.Mistakes.Length > 0 && Objective(c.Raw, lookup) &&
                    c.Attempt.Answers.LastOrDefault(a => a.PartId == x.Part.Id)?.Text is { } answer &&
                    !Anticipates(x.Unit, answer));
            })).DistinctBy(x => x.key, StringComparer.Ordinal)
            .OrderBy(x => x.key, StringComparer.Ordinal).ToArray();
        // Each other target counts once per failing unit and is kept when it appears on at least
        // the shared-answer share of those units.
        var alsoTested = failingUnits is not { Length: > 0 } ? null : failingUnits.SelectMany(x =>
            x.Unit.Targets.Where(t => t.Id != row.TargetId || t.ScopeVersion != row.ScopeVersion)
                .Select(t => (t.Id, t.ScopeVersion)).Distinct())
            .GroupBy(t => t).Where(g => g.Count() >= IeltsLearningPolicy.WeaknessSharedAnswerShare * failingUnits.Length).Select(g => g.Key)
            .OrderBy(t => t.Id, StringComparer.Ordinal).ThenBy(t => t.ScopeVersion).ToArray();
        return new(row, events, events.Length, mistakes, shortfalls, success, diagnosis, persistent,
            recent.Count(e => e.Mistakes.Length > 0 || e.Quality < IeltsLearningPolicy.ShortfallQuality), recent.Length,
            lastProblem < 0 ? null : events[lastProblem].At, cause, dominant, days,
            Math.Round(successLow, 4), chanceTail, strength,
            events.Any(e => retention.Contains(e.Id) && e.Quality >= IeltsLearningPolicy.QualifyingQuality),
            failingUnits?.Select(x => x.key).ToArray(),
            alsoTested is { Length: > 0 } ? alsoTested : null,
            recurring,
            failingUnits is null ? null : failingUnits.Where(x => x.Blind).Select(x => x.Path).Distinct(StringComparer.Ordinal).ToArray());
    }
}
