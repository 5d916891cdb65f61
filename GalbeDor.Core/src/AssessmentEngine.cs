/*
 * Grades submitted answers into per-unit judgments and turns those judgments into scores and
 * evidence records. GradeObjective compares each unit's answer with accepted keys under a
 * normalization policy, then Gate rewrites units whose earlier step was not fully shown. Score
 * combines judgments with help exposures, capping each unit's quality by a ceiling. Observe reuses
 * Score and aggregates observable units per target. Eligible collapses that evidence so each day
 * and context counts once.
 */
namespace GalbeDor;

using System;
using System.Collections.Generic;
using System.Linq;

public static class AssessmentEngine
{
    /// <summary>
    /// Each unit across all parts is scored separately; SingleOrDefault throws if two judgments
    /// share a unit id.
    /// </summary>
    public static Score Score(Question question, IReadOnlyCollection<UnitJudgment> judgments,
        IReadOnlyCollection<Exposure> exposures)
    {
        var units = question.Parts.SelectMany(p => p.Units).Select(unit =>
        {
            var judgment = judgments.SingleOrDefault(g => g.UnitId == unit.Id);
            var unitExposures = exposures.Where(e => e.Units.Contains(unit.Id)).ToArray();
            var study = unitExposures.Any(e => e.Kind == HelpKind.Study);
            // Study exposure wins over choice exposure; a unit with no exposure keeps ceiling 1.
            var ceiling = study ? IeltsLearningPolicy.StudyCeiling : unitExposures.Any(e => e.Kind == HelpKind.Choices) ? IeltsLearningPolicy.ChoiceCeiling : 1;
            // An accepted quality of 0 counts even when unobserved, so an empty answer scores
            // zero; other unobserved qualities stay null.
            var quality = judgment?.State == "accepted" && (judgment.Observable || judgment.Quality is 0)
                ? judgment.Quality
                : null;
            if (quality is < 0 or > 1 || quality is not null && !double.IsFinite(quality.Value))
                throw new ArgumentException("Quality must be finite and within 0..1.");
            // Contribution is weight times the capped quality, e.g. weight 0.5, quality 1, ceiling
            // 0.6 gives 0.3; the unit is independent only when no exposure touched it.
            return new UnitScore(unit.Id, unit.Weight, quality, ceiling,
                quality is null ? null : unit.Weight * Math.Min(quality.Value, ceiling), unitExposures.Length == 0,
                judgment?.Observable ?? false, study ? "study" : judgment?.State ?? "pending");
        }).ToArray();
        // A studied unit gets state "study", so any studied unit leaves the score incomplete.
        var complete = units.All(u => u.Quality is not null && u.State == "accepted");
        // Both totals are scaled by 5 and given only when complete; the third total, the capped
        // maximum, is always computed.
        return new Score(
            complete ? 5 * units.Sum(u => u.Weight * u.Quality!.Value) : null,
            complete ? 5 * units.Sum(u => u.Contribution!.Value) : null,
            5 * units.Sum(u => u.Weight * u.Ceiling), complete, units);
    }

    /// <summary>
    /// Only parts with a submitted answer are graded; Single throws if a part has two answers.
    /// </summary>
    public static UnitJudgment[] GradeObjective(Question question, SubmittedAnswer[] answers) =>
        question.Parts.Where(p => answers.Any(a => a.PartId == p.Id)).SelectMany(part =>
        {
            var answer = answers.Single(a => a.PartId == part.Id).Text;
            var graded = part.Units.Select(unit =>
            {
                // Rubric parts and units with no answer key are left pending for later assessment.
                if (part.GradingMode == "rubric" || unit.AcceptedAnswers.Length == 0)
                    return new UnitJudgment(unit.Id, null, false, "", [], "Saved for rubric assessment.",
                        "pending", part.Id);
                var normalized = Normalize(answer, unit.Normalization);
                var correct = unit.AcceptedAnswers.Any(key => Normalize(key, unit.Normalization) == normalized);
                var constraints = part.Constraints;
                // An answer over the word or character limit is marked wrong even if it matches a
                // key.
                var tooLong = constraints is not null &&
                              (constraints.MaxWords is { } words && CountWords(answer) > words ||
                               constraints.MaxCharacters is { } characters && answer.Length > characters);
                if (tooLong) correct = false;
                var empty = string.IsNullOrWhiteSpace(answer);
                // Anticipated mistakes are looked up only for a non-empty, in-limit, wrong answer.
                var matched = correct || tooLong || empty ? null : Anticipated(unit, normalized);
                // In hybrid parts, or text parts without a mode, an unrecognised wrong answer may
                // be a valid alternative, so it waits for review instead of scoring 0.
                if (!correct && !tooLong && !empty && matched is null &&
                    (part.GradingMode == "hybrid" ||
                     (part.GradingMode is null && part.ResponseKind == "text")))
                    return new UnitJudgment(unit.Id, null, false, answer, [],
                        "This may be a valid alternative; rubric assessment is pending.", "pending", part.Id);
                // When no anticipated mistake matched, the first distinct mistake listed on the
                // unit's targets is attached; an empty answer is accepted with quality 0 but not
                // observable.
                return new UnitJudgment(unit.Id, correct ? 1 : 0, !empty, answer,
                    correct || empty ? [] : matched ?? [.. unit.Targets.SelectMany(t => t.Mistakes ?? []).Distinct().Take(1)],
                    tooLong ? "The response exceeds the declared answer limit. " + part.Explanation : part.Explanation,
                    "accepted", part.Id, string.IsNullOrWhiteSpace(answer) ? null : 0,
                    string.IsNullOrWhiteSpace(answer) ? null : answer.Length);
            }).ToArray();

            return Gate(part, graded);
        }).ToArray();

    /// <summary>
    /// When no entry matches, the default entry's null value makes the result null.
    /// </summary>
    private static string[]? Anticipated(RubricUnit unit, string normalized) =>
        unit.AnswerMistakes?.FirstOrDefault(entry => Normalize(entry.Key, unit.Normalization) == normalized).Value?
            .Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Units whose dependency is not accepted, observable and fully correct are replaced, so a
    /// later step can only count once its earlier step was shown.
    /// </summary>
    private static UnitJudgment[] Gate(QuestionPart part, UnitJudgment[] graded)
    {
        if (part.Units.All(u => u.DependsOn is null)) return graded;
        var units = part.Units.ToDictionary(u => u.Id, StringComparer.Ordinal);
        var current = graded.ToDictionary(j => j.UnitId, StringComparer.Ordinal);
        // Chain length from a unit to its root, capped at the unit count so a cycle stops; a
        // parent outside this part ends the chain.
        int Depth(RubricUnit unit, int hops)
        {
            return hops >= units.Count ? hops
                : unit.DependsOn is { } parent && units.TryGetValue(parent, out var next) ? Depth(next, hops + 1) : hops;
        }

        // Shallow units go first, so a parent already rewritten here is seen by its children: with
        // A, B on A, C on B and A wrong, B becomes unobserved 0 and then C does too.
        foreach (var unit in part.Units.Where(u => u.DependsOn is not null).OrderBy(u => Depth(u, 0)))
        {
            // A missing dependency gives null and falls to the unobserved branch.
            var dependency = current.GetValueOrDefault(unit.DependsOn!);
            if (dependency?.State == "accepted" && dependency.Observable &&
                dependency.Quality is 1) continue;
            if (dependency?.State == "pending")
                current[unit.Id] = new UnitJudgment(unit.Id, null, false, "", [],
                    "Waiting for review of the earlier step.", "pending", part.Id);
            else
                current[unit.Id] = new UnitJudgment(unit.Id, 0, false, "", [],
                    "Not assessed: the earlier step was not shown, so this step stays unobserved.",
                    "accepted", part.Id);
        }

        // Output keeps the original order of the graded array.
        return graded.Select(j => current[j.UnitId]).ToArray();
    }

    /// <summary>
    /// A null separator array splits on whitespace, so runs of spaces count once.
    /// </summary>
    public static int CountWords(string answer) =>
        answer.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// "space" collapses whitespace runs to single spaces, "case-space" also lowercases; any other
    /// policy throws.
    /// </summary>
    public static string Normalize(string answer, string policy) => policy switch
    {
        "trim" => answer.Trim(),
        "space" => string.Join(' ', answer.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)),
        "case-space" => string.Join(' ',
            answer.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant(),
        _ => throw new ArgumentException("Unknown normalization policy.")
    };

    public static Evidence[] Observe(Attempt attempt, Assessment assessment)
    {
        // Excluded assessments and timed-out attempts yield no evidence.
        if (assessment.Excluded || attempt.TimedOut) return [];
        var score = Score(attempt.Question, assessment.Units, attempt.Exposures);
        var byId = score.Units.ToDictionary(u => u.UnitId);
        var observations = new List<(RubricUnit Unit, TargetRef Target, UnitJudgment Judgment, UnitScore Score)>();
        foreach (var unit in attempt.Question.Parts.SelectMany(p => p.Units))
        {
            var judgment = assessment.Units.SingleOrDefault(g => g.UnitId == unit.Id);
            // Only accepted, observable units with a quality that were not studied produce
            // observations.
            if (judgment?.Quality is null || !judgment.Observable ||
                judgment.State != "accepted" || byId[unit.Id].State == "study") continue;
            foreach (var target in unit.Targets)
                observations.Add((unit, target, judgment, byId[unit.Id]));
        }
        // One evidence record per target context and independence flag, so units sharing a target
        // merge.
        return [.. observations.GroupBy(x => (
                x.Target.Id,
                x.Target.ScopeVersion,
                x.Target.Facet,
                x.Target.Channel,
                x.Target.Elicitation,
                x.Target.Pool,
                x.Score.Independent))
            .Select(group =>
            {
                var key = group.Key;
                // Weighted mean: weight 2 at quality 1 and weight 1 at quality 0 give 2/3.
                var quality = group.Sum(x => x.Unit.Weight * x.Judgment.Quality!.Value) /
                              group.Sum(x => x.Unit.Weight);
                return new Evidence($"{attempt.Id}:{key.Id}:{key.Facet}:{key.Channel}:{key.Pool}:{key.Independent}",
                    attempt.Id, attempt.TaskId, attempt.SessionId, key.Id, key.ScopeVersion, key.Facet, key.Channel,
                    key.Elicitation, key.Pool, attempt.Question.Family, attempt.Question.Topic,
                    attempt.Question.Difficulty, attempt.LocalDay, attempt.SubmittedAt, quality,
                    key.Independent && attempt.Mode != LearningMode.Study,
                    attempt.RepairOf is not null, attempt.UnfamiliarTargets?.Contains(key.Id) ?? attempt.UnfamiliarContext,
                    attempt.DueTargets.Contains(key.Id),
                    [.. group.SelectMany(x => x.Judgment.Mistakes.Intersect(x.Target.Mistakes ?? [],
                        StringComparer.Ordinal)).Distinct()],
                    string.Join(" | ", group.Select(x => x.Judgment.Evidence).Distinct()),
                    "ielts.practice.v1", attempt.Question.Id, attempt.Mode, group.Sum(x => x.Unit.Weight), null);
            })];
    }

    /// <summary>
    /// Repairs are dropped; evidence sharing target context, family, local day, protocol and mode
    /// (focused treated as daily) merges into the earliest record.
    /// </summary>
    public static Evidence[] Eligible(IEnumerable<Evidence> evidence)
    {
        return [.. evidence.Where(e => !e.IsRepair)
            .OrderBy(e => e.At).ThenBy(e => e.Id, StringComparer.Ordinal)
            .GroupBy(e => (e.TargetId, e.ScopeVersion, e.Facet, e.Channel, e.Pool, e.Elicitation, e.Independent,
                e.Family, e.LocalDay, e.Protocol, e.Mode == LearningMode.Focused ? LearningMode.Daily : e.Mode))
            .Select(g =>
            {
                // GroupBy keeps source order, so this is the earliest record, ties broken by id.
                var first = g.First();
                // Only evidence from the earliest record's task is merged; later tasks that day
                // are discarded, and duplicate ids count once.
                var observations = g.Where(e => e.TaskId == first.TaskId).DistinctBy(e => e.Id).ToArray();
                // Merged quality is the weighted mean, e.g. weights 1 and 1 at qualities 1 and 0
                // give 0.5; records without component ids contribute their own id.
                return first with
                {
                    Quality = observations.Sum(e => e.Weight * e.Quality) / observations.Sum(e => e.Weight),
                    Weight = observations.Sum(e => e.Weight),
                    Mistakes = [.. observations.SelectMany(e => e.Mistakes).Distinct()],
                    Span = string.Join(" | ", observations.Select(e => e.Span).Distinct()),
                    ComponentIds = [.. observations.SelectMany(e => e.ComponentIds ?? [e.Id]).Distinct()]
                };
            })];
    }
}
