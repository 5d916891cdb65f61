/*
 * Turns a learner's practice record (definitions, evidence, attempts, assessments, self-checks and
 * catalogue items) into a stamped report snapshot, and renders a snapshot as Markdown. The private
 * Build clamps and normalises the filter, then passes the evidence through Statistics,
 * LearnerDiagnosis, ReviewScheduler, WeaknessProfile and StrengthProfile. From their results it
 * assembles coverage, a before-and-after comparison, per-skill rows, reviews, self-checks, next
 * actions and method notes. The snapshot is hashed while its stamp has a default GeneratedAt and
 * an empty Hash, and only then are both filled in. Totals reuses that Build with an open filter,
 * and Markdown only reads a finished snapshot.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GalbeDor;

/// <summary>
/// The learner's portable progress report. It describes what the practice record says and never
/// invents what it is missing: a point with no counted answer is reported as not measured. Only
/// independent Daily and Focused answers with a final mark are counted; assisted attempts,
/// self-checks, study and exam answers are kept as records but never inflate the level. Nothing
/// here is an official IELTS score.
/// </summary>
public static class LearnerReport
{
    /// <summary>
    /// Clip keeps at most this many characters of the whitespace-collapsed text and then appends
    /// "...", so a clipped string is 203 characters long.
    /// </summary>
    const int ClipLength = 200;

    /// <summary>The shared report protocol identifier.</summary>
    public const string Protocol = "ielts.learner-report.v1";

    /// <summary>Vocabulary skill key, as accepted by <c>--skill</c>.</summary>
    public const string Vocabulary = "vocabulary";

    /// <summary>Grammar &amp; word building skill key, as accepted by <c>--skill</c>.</summary>
    public const string Grammar = "grammar";

    /// <summary>Reading &amp; writing technique skill key, as accepted by <c>--skill</c>.</summary>
    public const string Technique = "technique";

    /// <summary>A self-check mark for a unit that was met.</summary>
    public const string Met = "met";

    /// <summary>A self-check mark for a unit that was partly met.</summary>
    public const string Partly = "partly";

    /// <summary>A self-check mark for a unit that was not met.</summary>
    public const string NotMet = "not-met";

    /// <summary>Whether an answer matches one of a rubric unit's accepted answers.</summary>
    internal static bool Applied(RubricUnit unit, string? answer)
    {
        // Both the accepted answer and the learner's answer go through the unit's own
        // normalisation before each comparison. A null answer, or a unit with no accepted answers,
        // is never applied.
        return answer is not null && unit.AcceptedAnswers.Any(k =>
            AssessmentEngine.Normalize(k, unit.Normalization) ==
            AssessmentEngine.Normalize(answer, unit.Normalization));
    }

    /// <summary>The catalogue's own skill arrangement, in the order every reader shows it.</summary>
    public static readonly (string Key, string Title)[] Skills =
    {
        (Vocabulary, "Vocabulary"),
        (Grammar, "Grammar and word building"),
        (Technique, "Reading and writing technique"),
    };

    /// <summary>The skill a named point belongs to, which the catalogue decides and not the data.</summary>
    public static string SkillOf(string targetId, IReadOnlyDictionary<string, RecordKind> kinds)
    {
        // Any id starting with "writing." is Technique whatever kind it was recorded with. Other
        // ids take the kind of their highest-version record, which Build gathers per id. Unknown
        // ids, and kinds other than Technique or Word, fall back to Grammar.
        if (targetId.StartsWith("writing.", StringComparison.Ordinal))
        {
            return Technique;
        }
        return kinds.TryGetValue(targetId, out var kind)
            ? kind switch
            {
                RecordKind.Technique => Technique,
                RecordKind.Word => Vocabulary,
                _ => Grammar,
            }
            : Grammar;
    }

    /// <summary>
    /// The mode is trimmed and lowercased, so " Daily " selects Daily only. Null, blank or
    /// "practice" selects both Daily and Focused, and any other text throws.
    /// </summary>
    static LearningMode[] Modes(string? mode) => mode?.Trim().ToLowerInvariant() switch
    {
        null or "" or "practice" => [LearningMode.Daily, LearningMode.Focused],
        "daily" => [LearningMode.Daily],
        "focused" => [LearningMode.Focused],
        _ => throw new ArgumentException("Use practice, daily or focused as the report mode."),
    };

    static string? Skill(string? skill)
    {
        // A null result means no skill filter. It is returned for null, blank or "all" in any
        // letter case; any other key must equal one of the three Skills keys after lowering.
        var key = skill?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(key) || key == "all")
        {
            return null;
        }
        if (!Skills.Any(s => s.Key == key))
        {
            throw new ArgumentException("Use vocabulary, grammar or technique as the report skill.");
        }
        return key;
    }

    static string Clip(string text)
    {
        // Splitting with null separators splits on any whitespace and drops empty pieces, so
        // "a\n\n  b" becomes "a b" before the length check.
        var single = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return single.Length <= ClipLength ? single : single[..ClipLength] + "...";
    }

    /// <summary>Builds the stamped report, or rejects a filter the report cannot make sense of.</summary>
    public static LearnerReportSnapshot Build(LearnerReportInput input, LearnerReportFilter filter, DateTimeOffset now)
        => Build(input, filter, now, out _);

    /// <summary>The all-time counts for the summary line.</summary>
    public static LearnerTotals Totals(LearnerReportInput input, DateTimeOffset now)
    {
        // The private Build counts only evidence strictly before its end, so one extra tick lets
        // an answer stamped exactly at now be included. The filter has no bounds, both modes and a
        // take of 10.
        var report = Build(input, new LearnerReportFilter(null, null, null, null, null, 10), now.AddTicks(1),
            out var totals);
        // The days are the distinct counted local days in yyyy-MM-dd form; ParseExact throws on
        // any other shape. They are sorted so that consecutive days sit next to each other.
        var days = totals.Days.Select(d => DateOnly.ParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture))
            .Order().ToArray();
        var longest = 0;
        var run = 0;
        for (int i = 0; i < days.Length; i++)
        {
            // A run grows only when a day is exactly one day after the previous one, and otherwise
            // restarts at 1. For 03-01, 03-02 and 03-04 the runs are 1, 2, 1, so the longest is 2.
            run = i > 0 && days[i].DayNumber == days[i - 1].DayNumber + 1 ? run + 1 : 1;
            longest = Math.Max(longest, run);
        }
        // Points known well are the sum of the reliable, secure and consistent strength tiers in
        // the summary.
        return new LearnerTotals(report.Coverage.Days, totals.Sessions, longest,
            report.StrengthSummary.Reliable + report.StrengthSummary.Secure + report.StrengthSummary.Consistent);
    }

    static LearnerReportSnapshot Build(
        LearnerReportInput input, LearnerReportFilter filter, DateTimeOffset now,
        out (string[] Days, long Sessions) totals)
    {
        // The report end is the earlier of filter.To and now, so a future To is clamped to now.
        // The start must come strictly before that end: a From equal to the end throws.
        var asOf = filter.To is { } end && end < now ? end : now;
        if (filter.From is { } start && start >= asOf)
        {
            throw new ArgumentException("The report end must follow its start.");
        }
        var modes = Modes(filter.Mode);
        var skill = Skill(filter.Skill);
        var target = string.IsNullOrWhiteSpace(filter.Target) ? null : filter.Target.Trim();
        // A take of zero or less becomes 10, and larger values are capped at 50, so 200 gives 50.
        var take = filter.Take <= 0 ? 10 : Math.Min(filter.Take, 50);
        // This is the filter as actually applied and written into the stamp. To is replaced by the
        // clamped end only when one was given, and the mode is written as "practice" for both
        // modes or as the single mode's lowercase name.
        var appliedFilter = new LearnerReportFilter(filter.From, filter.To is null ? null : asOf, skill,
            modes.Length == 2 ? "practice" : modes[0].ToString().ToLowerInvariant(), target, take);
        // The definition with the highest Version for each (Id, ScopeVersion) pair; Title reads
        // display titles from it.
        var latest = input.Records.GroupBy(r => (r.Id, r.ScopeVersion))
            .ToDictionary(g => g.Key, g => g.MaxBy(r => r.Version)!);
        // Each id's kind comes from its highest Version across all scopes; SkillOf reads it.
        var kinds = input.Records.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.MaxBy(r => r.Version)!.Kind);
        // Applies both the skill filter and the exact, ordinal match against the trimmed target.
        bool InScope(string id) => (skill is null || SkillOf(id, kinds) == skill) && (target is null || id == target);
        // Trailing periods and spaces are trimmed from titles. An id with no record at that scope
        // is shown as the id itself.
        string Title(string id, int scope) =>
            latest.TryGetValue((id, scope), out var r) ? r.Title.TrimEnd('.', ' ') : id;

        // all keeps every mode and point before the end; it feeds diagnosis, scheduler replay and
        // the weakness and strength profiles. rows narrows it to the chosen modes and scope, and
        // feeds the statistics and the counting.
        var all = input.Evidence.Where(e => e.At < asOf).ToArray();
        var rows = all.Where(e => modes.Contains(e.Mode) && InScope(e.TargetId)).ToArray();
        var attempts = input.Attempts.Where(a => a.SubmittedAt < asOf).ToArray();
        // If an attempt id repeats, the first attempt with that id is kept.
        var attemptById = attempts.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
        // The highest-revision assessment per attempt. Unlike attempts, assessments are not cut at
        // the report end.
        var grades = input.Assessments.GroupBy(a => a.AttemptId).ToDictionary(g => g.Key, g => g.MaxBy(a => a.Revision)!);
        // An attempt is pending when it is in a chosen mode and has a unit aimed at an in-scope
        // point, and it has either no assessment or a latest assessment with any unit still
        // "pending".
        var pendingOpen = attempts.Where(a => modes.Contains(a.Mode)
                && a.Question.Parts.Any(p => p.Units.Any(u => u.Targets.Any(t => InScope(t.Id)))))
            .Where(a => !grades.TryGetValue(a.Id, out var g) || g.Units.Any(u => u.State == "pending"))
            .ToArray();
        // The latest self-check per attempt made before the report end.
        var checks = input.SelfChecks.Where(c => c.At < asOf).GroupBy(c => c.AttemptId)
            .ToDictionary(g => g.Key, g => g.MaxBy(c => c.At)!);
        // Only pending attempts can count as self-checked, so a self-check on an attempt that
        // already has its final marks is neither shown nor counted.
        var selfChecked = pendingOpen.Where(a => checks.ContainsKey(a.Id)).ToArray();
        // The rows are already filtered, so Statistics.Report is given an empty filter, the report
        // end, and the pending count.
        var profile = Statistics.Report(rows, new ReportFilter(null, null, null, null, null, null, null, null, null),
            asOf, pendingOpen.Length);
        var groups = LearnerDiagnosis.Groups(profile, all, attempts, input.Assessments);
        var replayed = ReviewScheduler.Replay(all);
        // The weakness profile gets the unfiltered evidence and an unlimited take. The take limit
        // is applied later, once for each category.
        var weaknessProfile = WeaknessProfile.Build(profile, replayed,
            Title, now: asOf, take: int.MaxValue, rawEvidence: all,
            attempts: attempts, definitions: input.Records, assessments: input.Assessments, groups: groups);
        var coverage = CatalogueCoverage.Build(input.Items, input.AnswerKeyOnly);
        var strengths = StrengthProfile.Build(profile, groups,
            Title, asOf, take, coverage,
            all, attempts, input.Records);
        // Lookups by evidence id, one over the profile's rows and one over the raw evidence; the
        // first row wins when an id repeats.
        var rowById = profile.Evidence.GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());
        var rawById = all.GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());

        // Builds a displayable example for one weakness example. It picks the evidence, then its
        // attempt, then the question part and unit aimed at the weakness's point and scope, and
        // from those takes the learner's text and the model answer.
        ReportExample Example(Weakness w, WeaknessExample x)
        {
            var row = rowById.GetValueOrDefault(x.EvidenceId);
            // A profile row may stand for several raw answers listed in ComponentIds. The last of
            // them with any recorded mistake is preferred, and the row itself is used when none
            // has one.
            var answer = (row?.ComponentIds ?? new[] { x.EvidenceId })
                .Select(id => rawById.GetValueOrDefault(id)).LastOrDefault(e => e is { Mistakes.Length: > 0 }) ?? row;
            var attempt = answer is null ? null : attemptById.GetValueOrDefault(answer.AttemptId);
            static string? Answer(Attempt a, QuestionPart p)
                => a.Answers.LastOrDefault(x2 => x2.PartId == p.Id)?.Text;
            // Sorting puts units whose answer is not applied (key 0) ahead of applied ones (key
            // 1), so an answer that missed the key is shown first when one exists.
            var unit = attempt?.Question.Parts.SelectMany(p => p.Units
                    .Where(u => u.Targets.Any(t => t.Id == w.TargetId && t.ScopeVersion == w.ScopeVersion))
                    .Select(u => new { Part = p, Unit = u }))
                .OrderBy(z => Applied(z.Unit, Answer(attempt!, z.Part)) ? 1 : 0).FirstOrDefault();
            var text = unit is null ? null : Answer(attempt!, unit.Part);
            // The attempt's own local day is preferred. Without an attempt, the example's
            // timestamp is formatted as yyyy-MM-dd in its own offset. The learner's text falls
            // back to the example span when it is blank.
            return new ReportExample(x.At, attempt?.LocalDay ?? x.At.ToString("yyyy-MM-dd",
                CultureInfo.InvariantCulture), attempt?.Question.Title ?? "",
                unit is null ? "" : Clip(unit.Part.Prompt), Clip(string.IsNullOrWhiteSpace(text) ? x.Span : text!),
                unit is null ? null : AnswerFeedback.Model(unit.Part).Model,
                x.Mistakes.Select(m => WeaknessProfile.MistakeName(m, Title)).Where(n => n is not null)
                    .Select(n => n!).Distinct().ToArray());
        }

        // Pairs each weakness with its skill and its display examples.
        ReportWeakness Weakness(Weakness w) => new(w, LearnerReport.SkillOf(w.TargetId, kinds),
            w.Examples.Select(x => Example(w, x)).ToArray());

        // Recovering weaknesses are set apart first. The remaining open ones are split by
        // confidence, "sparse" giving early signals and the rest misunderstood points, and each
        // list keeps the profile's order and is cut to take.
        var recovering = weaknessProfile.Weaknesses.Where(w => w.State == "recovering").ToArray();
        var open = weaknessProfile.Weaknesses.Except(recovering).ToArray();
        var misunderstood = open.Where(w => w.Confidence != "sparse").Take(take).Select(Weakness).ToArray();
        var earlySignals = open.Where(w => w.Confidence == "sparse").Take(take).Select(Weakness).ToArray();

        // The denominator is what this catalogue can show for the report's filters, not every
        // point that ever received evidence. A point the catalogue can show only through long
        // questions, which these settings turn off, is counted separately.
        var counted = profile.Evidence.Where(e => e.Independent)
            .SelectMany(e => e.ComponentIds ?? new[] { e.Id }).ToHashSet(StringComparer.Ordinal);
        // A row is counted when its id is an independent profile row or a component of one.
        var countedRows = rows.Where(e => counted.Contains(e.Id)).ToArray();
        // A point counts as measured when any diagnosis group exists for its target and scope
        // version.
        var measured = groups.Select(g => (g.Row.TargetId, g.Row.ScopeVersion)).ToHashSet();
        // With long questions off, the measurable points are rebuilt from the catalogue without
        // long questions; otherwise the full coverage is reused.
        var cataloguePoints = input.LongQuestions == "off"
            ? CatalogueCoverage.Build(input.Items.Where(q => !QuestionLength.IsLong(q)), input.AnswerKeyOnly)
            : coverage;
        var measurable = cataloguePoints.Keys.Where(k => InScope(k.TargetId))
            .Select(k => (k.TargetId, k.ScopeVersion)).ToHashSet();
        var unmeasured = measurable.Count(k => !measured.Contains(k));
        // Points that the full catalogue covers in scope, which are neither measurable under these
        // settings nor already measured. For example, with 10 covered points, 7 measurable and 1
        // of the other 3 already measured, this gives 2.
        var longOnly = coverage.Keys.Where(k => InScope(k.TargetId))
            .Select(k => (k.TargetId, k.ScopeVersion)).Distinct()
            .Count(k => !measurable.Contains(k) && !measured.Contains(k));
        // Pending answers that the learner has not self-checked yet.
        var awaiting = pendingOpen.Length - selfChecked.Length;

        // The first and the last note are always present; the conditional ones go between them in
        // this order.
        var notes = new List<string>
        {
            "This is a practice record. It is not an IELTS band estimate.",
        };
        if (input.AnswerKeyOnly)
        {
            notes.Add("Only answers the app can mark with its answer key are measured. "
                + "Writing and other open answers are not scored here.");
        }
        if (pendingOpen.Length > 0)
        {
            // For example, with 2 pending answers and 1 self-check this reads "2 open answers are
            // waiting for marking and not counted; you self-checked 1."
            notes.Add(Invariant($"{Plural(pendingOpen.Length, "open answer is", "open answers are")} waiting for ") +
                Invariant($"marking and not counted{(selfChecked.Length > 0 ? Invariant($"; you self-checked {selfChecked.Length}") : "")}."));
        }
        if (unmeasured > 0)
        {
            notes.Add(Invariant($"{unmeasured} of the {measurable.Count} points the app can measure have no counted answer yet."));
        }
        if (longOnly > 0)
        {
            notes.Add(Invariant($"{Plural(longOnly, "point is", "points are")} assessed only by long questions, ") +
                Invariant($"which your settings turn off. Turn them on in Settings to practise {(longOnly == 1 ? "it" : "them")}."));
        }
        notes.Add("Listening and speaking are not covered.");

        // Answers counts distinct attempts among the counted rows, not rows. Because local days
        // are yyyy-MM-dd strings, an ordinal min and max give the first and latest day.
        var reportCoverage = new ReportCoverage(measurable.Count, measured.Count, unmeasured, Distinct(countedRows),
            countedRows.Select(e => e.LocalDay).Distinct().Count(), countedRows.Length == 0 ? null : countedRows.Min(e => e.At),
            countedRows.Length == 0 ? null : countedRows.Max(e => e.At), pendingOpen.Length, selfChecked.Length,
            notes.ToArray(), countedRows.Length == 0 ? null : countedRows.Select(e => e.LocalDay).Min(StringComparer.Ordinal),
            countedRows.Length == 0 ? null : countedRows.Select(e => e.LocalDay).Max(StringComparer.Ordinal), longOnly);

        // Without a start date there is no comparison, and the result is marked withheld. With
        // one, in-scope rows are split at the start and compared using the policy's bootstrap seed
        // and the input's minimum change. When the interval is missing, the before, after and
        // change values are all set to null.
        ReportProgress Comparison()
        {
            if (filter.From is not { } from)
            {
                return new ReportProgress(null, asOf, reportCoverage.Answers, reportCoverage.Days, 0, null, null, null, null,
                    true, "No start date was chosen, so this report covers all practice up to its end and " +
                        "makes no before-and-after comparison.");
            }
            var earlier = rows.Where(e => e.At < from).ToArray();
            var since = rows.Where(e => e.At >= from).ToArray();
            var trend = Statistics.Compare(earlier, since, IeltsLearningPolicy.BootstrapSeed, input.MinimumChange);
            var sinceCounted = since.Where(e => counted.Contains(e.Id)).ToArray();
            var withheld = trend.Interval is null;
            return new ReportProgress(from, asOf, Distinct(sinceCounted), sinceCounted.Select(e => e.LocalDay).Distinct().Count(),
                Distinct(earlier.Where(e => counted.Contains(e.Id))),
                withheld ? null : trend.Previous, withheld ? null : trend.Current, withheld ? null : trend.Change,
                trend.Interval, withheld, withheld
                    ? "Comparison withheld: there are not enough comparable answers before and after the start date."
                    : trend.Finding);
        }

        // For each selected skill, answers (n) and errors (c) are summed over its groups. Correct
        // is 100*(n-c)/n rounded to one decimal, so n=8, c=3 gives 62.5, and it is null when n is
        // 0. The point counts use distinct (target, scope) pairs.
        var skills = Skills.Where(s => skill is null || s.Key == skill).Select(s =>
        {
            var mine = groups.Where(g => LearnerReport.SkillOf(g.Row.TargetId, kinds) == s.Key).ToArray();
            int Count(Func<GroupDiagnosis, bool> where) =>
                mine.Where(where).Select(g => (g.Row.TargetId, g.Row.ScopeVersion)).Distinct().Count();
            var n = mine.Sum(g => g.Observed);
            var c = mine.Sum(g => g.Errors);
            return new SkillRow(s.Key, s.Title, Count(_ => true), n, c, n == 0 ? null : Math.Round(100.0 * (n - c) / n, 1),
                Count(g => g.Ranked), Count(g => g.Strength), Count(g => g.State == "resolved"));
        }).ToArray();

        // A review is kept when it is in scope and either due by the report end or waiting on
        // repair. The scope version is parsed from the key after its last '@': "x@3" gives 3.
        // Without an '@' the whole key is parsed, and any unparsable text gives 1.
        var reviews = replayed
            .Where(r => InScope(r.Value.TargetId) && (r.Value.Due <= asOf || r.Value.RepairDue))
            .Select(r => (Review: r.Value, ScopeVersion: int.TryParse(
                r.Key[(r.Key.LastIndexOf('@') + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 1))
            .OrderBy(r => r.Review.Due).ThenBy(r => r.Review.TargetId, StringComparer.Ordinal).ToArray();

        // With a start date, only self-checks on or after it are listed. They run newest first,
        // with ties broken by attempt id.
        var selfRows = selfChecked
            .Select(a => (Attempt: a, Check: checks[a.Id]))
            .Where(x => filter.From is null || x.Check.At >= filter.From.Value)
            .OrderByDescending(x => x.Check.At).ThenBy(x => x.Attempt.Id, StringComparer.Ordinal).ToArray();
        // Each shown self-check counts its units by mark; marks other than the three known ones
        // are not counted.
        var shownSelfChecks = selfRows.Take(take)
            .Select(x => new ReportSelfCheck(x.Attempt.Id, x.Check.At, x.Attempt.LocalDay,
                x.Attempt.Question.Title, x.Check.Units.Count(u => u.Mark == Met),
                x.Check.Units.Count(u => u.Mark == Partly), x.Check.Units.Count(u => u.Mark == NotMet)))
            .ToArray();

        // At most two distinct actions come from weaknesses, in the order misunderstood,
        // recovering, early signals. The conditional additions follow, and the snapshot keeps only
        // the first three, so with two weakness actions only the first addition survives.
        var nextActions = misunderstood.Concat(recovering.Select(Weakness)).Concat(earlySignals)
            .Select(w => w.Entry.Action.Text).Distinct().Take(2).ToList();
        // Reviews kept only because of pending repair, with a due time after the end, are not
        // counted as due now.
        var dueNow = reviews.Count(r => r.Review.Due <= asOf);
        if (dueNow > 0)
        {
            nextActions.Add($"Do the {Plural(dueNow, "scheduled review that is", "scheduled reviews that are")} due.");
        }
        if (awaiting > 0)
        {
            nextActions.Add($"Check your {Plural(awaiting, "open answer", "open answers")} against the model answers.");
        }
        if (unmeasured > 0)
        {
            nextActions.Add($"Keep the daily mix going: {Plural(unmeasured, "point has", "points have")} no counted answer yet.");
        }

        var method = new List<string>
        {
            "Counted: independent Daily and Focused answers with a final mark. Assisted, study, exam, " +
                "checkpoint, Comfort and unmarked answers are left out.",
            "Levels are worked out as of the report end from every counted answer before it. The start " +
                "date only sets the before-and-after comparison.",
            "Answers keep their current marking, including later corrections. Self-checks are shown but never counted.",
            "A point is known well only after enough correct answers on different days to rule out luck; " +
                "one error among correct answers is a slip, not a weakness.",
        };
        method.AddRange(weaknessProfile.Notes.Skip(1));
        method.AddRange(strengths.Notes);
        var policy = IeltsLearningPolicy.Describe();
        // GeneratedAt is default and Hash is empty here, so neither can enter the hash taken
        // below.
        var draftStamp = new ReportStamp(LearnerReport.Protocol, policy.Version, policy.Hash,
            input.ContentVersion, appliedFilter, asOf, input.TimeZone,
            input.AnswerKeyOnly ? "answer-key" : "answer-key+assistant", default, "");
        var snapshot = new LearnerReportSnapshot(draftStamp, reportCoverage, Comparison(), skills, weaknessProfile.Summary,
            strengths.Summary, misunderstood, earlySignals,
            (weaknessProfile.Slips ?? Array.Empty<Weakness>()).Take(take).Select(Weakness).ToArray(),
            recovering.Take(take).Select(Weakness).ToArray(),
            (weaknessProfile.Fixed ?? Array.Empty<Weakness>()).Take(take).Select(Weakness).ToArray(),
            strengths.Strengths.Select(s => new ReportStrength(s, LearnerReport.SkillOf(s.TargetId, kinds))).ToArray(),
            strengths.Mixed.Select(s => new ReportStrength(s, LearnerReport.SkillOf(s.TargetId, kinds))).ToArray(),
            reviews.Length, reviews.Take(take).Select(r => new ReportReview(r.Review.TargetId, r.ScopeVersion,
                Title(r.Review.TargetId, r.ScopeVersion), r.Review.Due, r.Review.RepairDue)).ToArray(),
            shownSelfChecks, nextActions.Take(3).ToArray(), method.ToArray());
        // Sessions counts the counted attempts that pass ReviewScheduler.Succeeded; days are the
        // distinct local days.
        totals = (countedRows.Select(e => e.LocalDay).Distinct(StringComparer.Ordinal).ToArray(),
            countedRows.GroupBy(e => e.AttemptId, StringComparer.Ordinal)
                .LongCount(ReviewScheduler.Succeeded));
        // The hash is taken from the draft snapshot and then written into the stamp together with
        // the real generation time.
        var stamp = snapshot with { Stamp = draftStamp with { GeneratedAt = now, Hash = Wire.Hash(Wire.Encode(snapshot)) } };
        return stamp;
    }

    static string Invariant(FormattableString text) => FormattableString.Invariant(text);
    static string Plural(int n, string one, string many) => Invariant($"{n} {(n == 1 ? one : many)}");
    /// <summary>
    /// One decimal at most, and none when it is zero: 62.5 gives "62.5", 62.0 gives "62" and 3.14
    /// gives "3.1".
    /// </summary>
    static string Number(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>A skill's display name by its key, or the key itself when it is unknown.</summary>
    public static string SkillTitle(string key) => Skills.FirstOrDefault(s => s.Key == key).Title ?? key;

    /// <summary>A pattern's level in words for headings, which never show the internal key.</summary>
    public static string LevelTitle(string level) => level switch
    {
        "confirmed" => "Confirmed pattern",
        "building" => "Building pattern",
        _ => "Early signal",
    };

    /// <summary>A strength's proficiency tier in words, reliable use being the strongest.</summary>
    public static string TierTitle(string tier) => tier switch
    {
        "reliable" => "Reliable use",
        "secure" => "Secure on available material",
        _ => "Consistent so far",
    };

    /// <summary>
    /// Counts submissions rather than rows: three rows from two attempts give 2.
    /// </summary>
    internal static int Distinct(IEnumerable<Evidence> rows) =>
        rows.Select(e => e.AttemptId).Distinct().Count();

    /// <summary>Renders the stamped snapshot as a complete, self-contained Markdown document for saving or sharing.</summary>
    public static string Markdown(LearnerReportSnapshot r)
    {
        var sb = new StringBuilder();
        // Every line ends with '\n' on any platform.
        void Line(string text = "") => sb.Append(text).Append('\n');
        // Keeps table-breaking characters out of a single line: pipes become slashes and newlines
        // become spaces.
        string Cell(string text) => text.Replace("|", "/").Replace('\n', ' ');
        TimeZoneInfo zone;
        // An unknown or invalid time zone id falls back to UTC, so rendering does not fail on it.
        try { zone = TimeZoneInfo.FindSystemTimeZoneById(r.Stamp.TimeZone); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { zone = TimeZoneInfo.Utc; }
        string When(DateTimeOffset at) => TimeZoneInfo.ConvertTime(at, zone).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        string Day(DateTimeOffset at) => TimeZoneInfo.ConvertTime(at, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var f = r.Stamp.Filters;
        Line("# English practice report");
        Line();
        Line(Invariant($"As of {When(r.Stamp.AsOf)} ({r.Stamp.TimeZone}). Period: {(f.From is { } since ? "from " + Day(since) : "all practice")}. ") +
            Invariant($"Skill: {(f.Skill is null ? "all" : SkillTitle(f.Skill))}. Mode: {(f.Mode == "practice" ? "Daily and Focused" : f.Mode)}.{(f.Target is null ? "" : $" Point: {f.Target}.")}"));
        Line();
        // Short prefixes of the hashes and the content version; Math.Min keeps strings shorter
        // than the prefix length from throwing.
        Line(Invariant($"Report {r.Stamp.Hash[..Math.Min(12, r.Stamp.Hash.Length)]}, rules {r.Stamp.PolicyVersion} ({r.Stamp.PolicyHash[..Math.Min(8, r.Stamp.PolicyHash.Length)]}), ") +
            Invariant($"content {r.Stamp.ContentVersion[..Math.Min(8, r.Stamp.ContentVersion.Length)]}, marking: {(r.Stamp.GradingMode == "answer-key" ? "answer key only" : "answer key and assistant")}. ") +
            Invariant($"Generated {When(r.Stamp.GeneratedAt)}."));
        Line();
        Line("## What this report covers");
        Line();
        // The stored local days are preferred; the first and latest timestamps, converted into the
        // zone, are used only when a day is missing.
        Line(r.Coverage.Answers == 0
            ? "- No counted submissions yet."
            : Invariant($"- {Plural(r.Coverage.Answers, "counted submission", "counted submissions")} on {Plural(r.Coverage.Days, "day", "days")}, ") +
                Invariant($"from {r.Coverage.FirstDay ?? Day(r.Coverage.First!.Value)} to {r.Coverage.LatestDay ?? Day(r.Coverage.Latest!.Value)}."));
        // Max keeps the wording true when more points are measured than the catalogue can show: 12
        // measured of 10 measurable reads "12 of 12".
        Line(Invariant($"- Points measured: {r.Coverage.Measured} of {Math.Max(r.Coverage.Measurable, r.Coverage.Measured)} the app can measure."));
        foreach (var limit in r.Coverage.Limits)
        {
            Line($"- {limit}");
        }
        Line();
        Line("## Progress in the period");
        Line();
        // The "since" line appears only with a start date. The index line also needs the
        // comparison not withheld and all four values present.
        if (r.Progress.From is { } start)
        {
            Line(Invariant($"- Since {Day(start)}: {Plural(r.Progress.Answers, "counted submission", "counted submissions")} on {Plural(r.Progress.Days, "day", "days")}; {r.Progress.EarlierAnswers} before it."));
            if (!r.Progress.Withheld && r.Progress.Previous is { } previous && r.Progress.Current is { } current && r.Progress.Change is { } change
                    && r.Progress.Interval is { } interval)
            {
                Line(Invariant($"- Practice index {Number(previous)} before, {Number(current)} since (change {(change >= 0 ? "+" : "")}{Number(change)}; 95% interval {Number(interval.Low)} to {Number(interval.High)})."));
            }
        }
        Line($"- {r.Progress.Finding}");
        Line();
        Line("## By skill");
        Line();
        Line("| Skill | Points measured | Answers | Correct | To work on | Known well | Recently fixed |");
        Line("|---|---|---|---|---|---|---|");
        foreach (var s in r.Skills)
        {
            // A skill with no answers has a null Correct, which is shown as "-".
            Line(Invariant($"| {s.Title} | {s.Measured} | {s.Answers} | {(s.Correct is { } c ? Number(c) + "%" : "-")} | {s.ToWorkOn} | {s.KnownWell} | {s.Fixed} |"));
        }
        // In detail mode each weakness gets a numbered subsection with level, reason, related
        // points, examples and next action, and a blank line between entries but not after the
        // last. Otherwise each weakness is a single bullet.
        void Examples(IList<ReportWeakness> rows, string heading, string none, bool detail)
        {
            Line();
            Line("## " + heading);
            Line();
            if (rows.Count == 0)
            {
                Line(none);
                return;
            }
            for (int i = 0; i < rows.Count; i++)
            {
                var w = rows[i].Entry;
                Line(detail ? Invariant($"### {i + 1}. {w.Title}") : Invariant($"- **{w.Title}** ({SkillTitle(rows[i].Skill)}): {w.Reason}"));
                if (detail)
                {
                    Line();
                    Line(Invariant($"{LevelTitle(w.Confidence)} in {SkillTitle(rows[i].Skill)}. {char.ToUpperInvariant(w.Reason[0])}{w.Reason[1..]}"));
                    Line();
                    if (w.Related is { Length: > 0 } related)
                    {
                        Line("- The same answers also test: " + string.Join("; ", related.Select(x => x.Title)) + ".");
                    }
                    foreach (var e in rows[i].Examples)
                    {
                        Line(Invariant($"- {e.Day}, {(e.Item.Length > 0 ? e.Item : "practice item")}: you wrote \"{e.Answer}\"") +
                            Invariant($"{(e.Expected is { } m ? $"; expected \"{m}\"" : "")}") +
                            Invariant($"{(e.Mistakes.Length > 0 ? " (" + string.Join("; ", e.Mistakes) + ")" : "")}."));
                    }
                    Line("- Next: " + w.Action.Text);
                    if (i < rows.Count - 1)
                    {
                        Line();
                    }
                }
            }
        }
        // A numbered list of strengths, with the tier title lowercased inside the sentence.
        void StrengthSection(IList<ReportStrength> rows, string heading, string none)
        {
            Line();
            Line("## " + heading);
            Line();
            if (rows.Count == 0)
            {
                Line(none);
                return;
            }
            for (int i = 0; i < rows.Count; i++)
            {
                Line(Invariant($"{i + 1}. **{rows[i].Entry.Title}** ({SkillTitle(rows[i].Skill)}), {TierTitle(rows[i].Entry.Tier).ToLowerInvariant()}: {rows[i].Entry.Reason}"));
            }
        }
        // Only misunderstood points are rendered in detail; the other categories get single
        // bullets.
        Examples(r.Misunderstood, "Main misunderstood points", "No confirmed or building weakness in the counted answers.", true);
        Examples(r.EarlySignals, "Early signals", "None.", false);
        Examples(r.Slips, "Likely slips", "None.", false);
        Examples(r.Recovering, "Recovering", "None.", false);
        Examples(r.Fixed, "Recently fixed", "None yet.", false);
        StrengthSection(r.BestUnderstood, "Best understood", "Nothing has enough correct answers on different days yet.");
        StrengthSection(r.Mixed, "Recognised but not yet produced", "None.");
        Line();
        Line("## Reviews due");
        Line();
        if (r.ReviewsDue == 0)
        {
            Line("None.");
        }
        else
        {
            foreach (var d in r.Reviews)
            {
                // A listed review that is not due by the report end is in the list only because of
                // pending repair.
                Line(Invariant($"- {d.Title}: {(d.Due <= r.Stamp.AsOf ? "due since " + Day(d.Due) : "repair practice waiting")}."));
            }
            // The snapshot lists at most take reviews, while ReviewsDue counts them all, so the
            // remainder is summarised.
            if (r.ReviewsDue > r.Reviews.Length)
            {
                Line(Invariant($"- and {r.ReviewsDue - r.Reviews.Length} more."));
            }
        }
        Line();
        Line("## Self-checked open answers");
        Line();
        if (r.SelfChecked.Length == 0)
        {
            Line("None. Self-checks are your own judgement and are never counted in the levels above.");
        }
        else
        {
            Line("Your own judgement against the model answer. Never counted in the levels above.");
            Line();
            foreach (var c in r.SelfChecked)
            {
                Line(Invariant($"- {c.Day}, {Cell(c.Item)}: {c.Met} met, {c.Partly} partly, {c.NotMet} not met."));
            }
        }
        Line();
        Line("## Next steps");
        Line();
        // With no actions the fallback line is written, and the loop below then adds nothing.
        if (r.NextActions.Length == 0)
        {
            Line("Keep practising as usual.");
        }
        for (int i = 0; i < r.NextActions.Length; i++)
        {
            Line(Invariant($"{i + 1}. {r.NextActions[i]}"));
        }
        Line();
        Line("## How this report is made");
        Line();
        foreach (var item in r.Method)
        {
            Line("- " + item);
        }
        return sb.ToString();
    }
}
