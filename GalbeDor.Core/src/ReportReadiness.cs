/*
 * Turns a learner's saved practice evidence into a readiness snapshot for three report levels,
 * with a strip showing how each level's percentage changed day by day. Build fixes the reachable
 * points, the skills and the learner's local today. It then calls Count for the end of each day in
 * the strip, and each call rebuilds the counts from only the evidence, assessments and attempts
 * dated before that cut-off. Conditions turns one set of counts into a level's conditions, and
 * Percent averages them. For the current counts, Level adds the next steps from Steps and a time
 * estimate from Estimate, which uses Fill and the median daily pace from Pace.
 */
namespace GalbeDor;

public static class ReportReadiness
{
    /// <summary>
    /// Written unchanged into every snapshot Build returns.
    /// </summary>
    public const string Protocol = "ielts.report-readiness.v1";

    /// <summary>
    /// These level keys also serve as the case labels in Conditions and Level.
    /// </summary>
    public const string Basic = "basic", Standard = "standard", Detailed = "detailed";

    /// <summary>
    /// This is the largest sum Range can reach: two windows, each capped at 20 answers and 5
    /// sessions, give 20+20+5+5. The range condition is therefore met only when all four counts are
    /// full.
    /// </summary>
    private const int RangeNeed = 50;

    private const int BasicAnswers = IeltsLearningPolicy.ReadinessBasicAnswers, BasicDays = IeltsLearningPolicy.ReadinessBasicDays, BasicPerSkill = IeltsLearningPolicy.ReadinessBasicPerSkill;
    /// <summary>
    /// A point is strong for the standard level once it has Opportunities independent answers
    /// spread over StandardDays local days.
    /// </summary>
    private const int StandardPoints = IeltsLearningPolicy.ReadinessStandardPoints, Opportunities = 4, StandardDays = 2, StandardPerSkill = IeltsLearningPolicy.ReadinessStandardPointsPerSkill,
        StandardPracticeDays = IeltsLearningPolicy.ReadinessStandardDays, StandardWriting = IeltsLearningPolicy.ReadinessStandardWriting;
    /// <summary>
    /// Only BroadOpportunities feeds a calculation, as the answers Fill assumes a new point needs.
    /// Whether a point has broad evidence comes from the report, and the topic and day figures
    /// appear only in the explanation text.
    /// </summary>
    private const int BroadOpportunities = 5, BroadTopics = 3, BroadDays = 3;
    private const double BroadShare = IeltsLearningPolicy.ReadinessDetailedBroadShare;
    /// <summary>
    /// A like-for-like range needs RangeAnswersPerWindow comparable answers and
    /// RangeSessionsPerWindow sessions in each of two windows. RangeWindow is the number of days
    /// Estimate adds when the latest window has to refill.
    /// </summary>
    private const int RangeAnswersPerWindow = 20, RangeSessionsPerWindow = 5, RangeWindow = 14;
    private const int DetailedPracticeDays = IeltsLearningPolicy.ReadinessDetailedDays, DetailedWriting = IeltsLearningPolicy.ReadinessDetailedWriting;
    /// <summary>
    /// PaceWindow also sets the length of the two range windows in Count. ShortItems caps how many
    /// point titles Closest lists.
    /// </summary>
    private const int PaceWindow = 14, PaceMinimumDays = IeltsLearningPolicy.ReadinessPaceMinimumDays, ShortItems = 5;

    /// <summary>
    /// Evidence on one point so far: its independent answers, the distinct local days they fell on,
    /// and whether the report marks it broad. The default value (zero answers, zero days, not
    /// broad) stands for a point with no evidence.
    /// </summary>
    private readonly record struct Point(int Opportunities, int Days, bool Broad);

    /// <summary>
    /// What the practice evidence shows as it stood at one instant: counted answers and days,
    /// answers per skill, each point's opportunities and local days, marked writing tasks,
    /// the comparable counts of the last two windows and the counted answers per local day.
    /// </summary>
    private sealed record Counts(
        int Answers, int Days, Dictionary<string, int> SkillAnswers,
        Dictionary<(string Id, int Scope), Point> Points,
        int Writing, bool Task1, bool Task2,
        (int ThisAnswers, int ReferenceAnswers, int ThisSessions, int ReferenceSessions) Range,
        Dictionary<string, int> AnswersByDay);

    /// <summary>
    /// Holds what stays fixed across every Count call within one Build: the input, the kind of each
    /// target, the reachable points in id-then-scope order, the skills those points cover, and the
    /// title lookup for a point.
    /// </summary>
    private sealed record Context(
        LearnerReportInput Input, Dictionary<string, RecordKind> Kinds,
        (string Id, int Scope)[] Reachable, string[] Skills, Func<string, int, string> Title);

    /// <summary>The whole journey over the last fortnight, with per-level readiness.</summary>
    public static ReadinessSnapshot Build(LearnerReportInput input, DateTimeOffset now)
    {
        // The newest version of each record decides what kind a target is.
        var kinds = input.Records.GroupBy(r => r.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.MaxBy(r => r.Version)!.Kind, StringComparer.Ordinal);
        // The newest version of each record within its scope, for the titles of points.
        var latest = input.Records.GroupBy(r => (r.Id, r.ScopeVersion))
            .ToDictionary(g => g.Key, g => g.MaxBy(r => r.Version)!);
        // When long questions are set to "off", their points do not count as reachable, so no
        // level waits for them.
        var reachableItems = input.LongQuestions == "off"
            ? input.Items.Where(q => !QuestionLength.IsLong(q)) : input.Items;
        // The sort order is what Closest and Fill walk through, so ties between equal points
        // always resolve by id and then scope.
        var reachable = CatalogueCoverage.Build(reachableItems, input.AnswerKeyOnly).Keys
            .Select(k => (k.TargetId, k.ScopeVersion))
            .Distinct()
            .OrderBy(k => k.TargetId, StringComparer.Ordinal).ThenBy(k => k.ScopeVersion)
            .ToArray();
        // Skills keep LearnerReport.Skills order, and only those with at least one reachable point
        // are kept. A skill the learner cannot practise therefore never blocks a per-skill
        // condition.
        var skills = LearnerReport.Skills.Select(s => s.Key)
            .Where(s => reachable.Any(k => LearnerReport.SkillOf(k.TargetId, kinds) == s)).ToArray();
        // A point with no record in its scope is titled by its bare id. Otherwise the title loses
        // any trailing dots and spaces.
        var ctx = new Context(input, kinds, reachable, skills,
            (id, scope) => latest.TryGetValue((id, scope), out var r) ? r.Title.TrimEnd('.', ' ') : id);

        var zone = Zone(input.TimeZone);
        // Today is taken in the learner's zone. An unknown zone id falls back to UTC through Zone.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        const int strip = IeltsLearningPolicy.ReadinessStripDays;
        // There are strip+1 cut-offs: the end of each of the last strip days, plus the day before
        // them as a baseline. If strip were 3 and today the 10th, the cut-offs would be the ends
        // of the 7th to 9th and now. The 7th serves only as the baseline for the 8th's change.
        var ends = Enumerable.Range(0, strip + 1).Select(i => today.AddDays(i - strip))
            .Select(d => (Day: d, End: d == today ? now : Min(now, Midnight(d.AddDays(1), zone))))
            .ToArray();
        // Each cut-off gets a full, independent recount, so an earlier day's figure reflects only
        // what existed before its end.
        var timeline = ends.Select(e => Count(ctx, e.End)).ToArray();
        var current = timeline[^1];
        var pace = Pace(current, today);
        var levels = new[] { Basic, Standard, Detailed }.Select(key =>
        {
            var percents = timeline.Select(c => Percent(Conditions(key, ctx, c))).ToArray();
            var conditions = Conditions(key, ctx, current);
            // A day's change is its end-of-day percentage minus the previous day's, so it is
            // negative whenever the later percentage is lower.
            var days = Enumerable.Range(1, strip).Select(i =>
            {
                var d = ends[i].Day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                // Answers per day come from the current counts keyed by the yyyy-MM-dd date; a day
                // with no counted answer shows 0.
                return new ReadinessDay(d, percents[i] - percents[i - 1],
                    current.AnswersByDay.GetValueOrDefault(d));
            }).ToArray();
            return Level(key, ctx, current, conditions, percents[^1], days, pace);
        }).ToArray();

        var notes = new List<string> { "A practice record, not an IELTS band estimate. Listening and speaking are not covered." };
        if (input.AnswerKeyOnly)
        {
            notes.Add("Writing and other open answers are not marked in this setup, so no level waits for marked writing.");
        }

        string[] how = [
            "Counted: independent Daily and Focused answers with a final mark, the same answers the practice report counts.",
            Invariant($"Basic: {BasicAnswers} counted answers on {BasicDays} days, at least {BasicPerSkill} in each skill."),
            Invariant($"Standard: {StandardPoints} points with {Opportunities} answers on {StandardDays} days (the smallest sample the report names a strength or weak point from), {StandardPerSkill} in each skill, {StandardPracticeDays} practice days{(input.AnswerKeyOnly ? "" : Invariant($", {StandardWriting} marked writing tasks"))}."),
            Invariant($"Detailed: broad evidence ({BroadOpportunities} answers, {BroadTopics} topics, {BroadDays} days) on {Math.Round(100 * BroadShare)}% of the {reachable.Length} points the app can measure, enough comparable answers for a like-for-like range ({RangeAnswersPerWindow} answer groups and {RangeSessionsPerWindow} sessions in each of the last two {RangeWindow}-day windows), {DetailedPracticeDays} practice days{(input.AnswerKeyOnly ? "" : Invariant($", {DetailedWriting} marked writing tasks with Task 1 and Task 2"))}."),
            "Each condition counts equally. The percentage is the average of how full each condition is, each capped at full.",
            "Saved evidence never expires here, so a bar only falls when an answer is marked again.",
            Invariant($"Time estimates use your median counted answers on a practice day over the last {PaceWindow} days, once you have {PaceMinimumDays} such days; before that they are a minimum."),
            "A like-for-like range compares only the same kind of answer in both windows, so the count can rise slower than your answers.",
        ];

        // The flag passed here is whether writing is marked, the opposite of AnswerKeyOnly.
        return new ReadinessSnapshot(Protocol, now, input.TimeZone, !input.AnswerKeyOnly, pace, levels, notes.ToArray(), how);
    }

    private static Counts Count(Context ctx, DateTimeOffset asOf)
    {
        var input = ctx.Input;
        // The comparison is strictly before, so an item dated exactly at a cut-off belongs to the
        // next day.
        var before = input.Evidence.Where(e => e.At < asOf).ToArray();
        var practice = before.Where(e => e.Mode is LearningMode.Daily or LearningMode.Focused).ToArray();
        // Only Daily and Focused evidence goes to the report, and the report decides which of it
        // is independent.
        var report = Statistics.Report(practice, new(), asOf, 0);
        var independent = report.Evidence.Where(e => e.Independent).ToArray();
        // Independent evidence built from several pieces contributes its component ids, so the raw
        // evidence rows behind it are the ones counted.
        var counted = independent
            .SelectMany(e => e.ComponentIds ?? [e.Id]).ToHashSet(StringComparer.Ordinal);
        var counting = practice.Where(e => counted.Contains(e.Id)).ToArray();

        // Answers are distinct attempts, so several evidence rows from one attempt count once
        // within a skill.
        var skillAnswers = counting.GroupBy(e => LearnerReport.SkillOf(e.TargetId, ctx.Kinds))
            .ToDictionary(g => g.Key, g => g.Select(e => e.AttemptId).Distinct(StringComparer.Ordinal).Count());
        // The points the report itself counts as independent with broad evidence.
        var broad = report.Targets.Where(t => t.Independent && t.BroadEvidence)
            .Select(t => (t.TargetId, t.ScopeVersion)).ToHashSet();
        // Opportunities is the number of independent evidence rows on the point, and Days is the
        // number of distinct local days among them.
        var points = independent.GroupBy(e => (e.TargetId, e.ScopeVersion))
            .ToDictionary(g => g.Key,
                g => new Point(g.Count(), g.Select(e => e.LocalDay).Distinct(StringComparer.Ordinal).Count(),
                    broad.Contains(g.Key)));

        // The latest assessment of each attempt as it stood then.
        var grades = input.Assessments.Where(a => a.At < asOf)
            .GroupBy(a => a.AttemptId)
            .ToDictionary(g => g.Key, g => g.MaxBy(a => a.Revision)!);
        // Writing is counted per task. Repairs and other modes are left out, and a task counts
        // only when every one of its attempts has a latest assessment before the cut-off that is
        // not excluded, has at least one unit and has no pending unit. The task's format comes
        // from its first attempt.
        var formats = input.Attempts
            .Where(a => a.SubmittedAt < asOf && a.RepairOf == null
                && a.Mode is LearningMode.Daily or LearningMode.Focused
                && a.Question.Format is "writing-task1" or "writing-task2")
            .GroupBy(a => a.TaskId)
            .Where(g => g.All(a => grades.TryGetValue(a.Id, out var v) && !v.Excluded
                && v.Units.Length > 0 && v.Units.All(u => u.State != "pending")))
            .Select(g => g.First().Question.Format)
            .ToArray();

        // The latest window is the 14 days before the cut-off and the reference window the 14
        // before that. Both draw on all evidence before the cut-off, of any mode.
        var window = TimeSpan.FromDays(PaceWindow);
        var range = Statistics.ComparableCounts(
            before.Where(e => e.At >= asOf - 2 * window && e.At < asOf - window),
            before.Where(e => e.At >= asOf - window));
        var byDay = counting.GroupBy(e => e.LocalDay, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(e => e.AttemptId).Distinct(StringComparer.Ordinal).Count(), StringComparer.Ordinal);
        // Days is the number of local days with at least one counted answer.
        return new(counting.Select(e => e.AttemptId).Distinct(StringComparer.Ordinal).Count(), byDay.Count,
            skillAnswers, points, formats.Length,
            formats.Contains("writing-task1"), formats.Contains("writing-task2"), range, byDay);
    }

    /// <summary>The conditions of one level with the figure each one has reached: have over need.</summary>
    private static ReadinessCondition[] Conditions(string level, Context ctx, Counts c)
    {
        var conditions = new List<ReadinessCondition>();
        switch (level)
        {
            case Basic:
                conditions.Add(Simple("answers", "Counted answers", c.Answers, BasicAnswers,
                    n => Plural(n, "more counted answer", "more counted answers")));
                conditions.Add(Simple("days", "Practice days", c.Days, BasicDays,
                    n => Plural(n, "more practice day", "more practice days")));
                conditions.Add(PerSkill("skill-answers", "Answers in each skill", ctx,
                    s => c.SkillAnswers.GetValueOrDefault(s), BasicPerSkill, "answer", "answers"));
                break;
            case Standard:
            {
                // A point with enough answers but all on one day is not strong.
                static bool Strong(Point p)
                    => p.Opportunities >= Opportunities && p.Days >= StandardDays;
                var strong = c.Points.Where(p => Strong(p.Value)).Select(p => p.Key).ToArray();
                conditions.Add(Simple("points", Invariant($"Points with {Opportunities} answers on {StandardDays} days"),
                    strong.Length, StandardPoints,
                    n => Plural(n, "more point", "more points") + Invariant($" with {Opportunities} answers on {StandardDays} days"),
                    Closest(ctx, c, k => !Strong(c.Points.GetValueOrDefault(k)))));
                conditions.Add(PerSkill("skill-points", "Such points in each skill", ctx,
                    s => strong.Count(k => LearnerReport.SkillOf(k.Id, ctx.Kinds) == s),
                    StandardPerSkill, "point", "points"));
                conditions.Add(Simple("days", "Practice days", c.Days, StandardPracticeDays,
                    n => Plural(n, "more practice day", "more practice days")));
                // In answer-key-only setups writing is never marked, so the condition is left out
                // rather than left unmeetable.
                if (!ctx.Input.AnswerKeyOnly)
                {
                    conditions.Add(Simple("writing", "Marked writing tasks",
                        c.Writing, StandardWriting, n => Plural(n, "more marked writing task", "more marked writing tasks")));
                }

                break;
            }
            case Detailed:
            {
                // A quarter of the points the app can measure, rounded up.
                var broadNeed = Math.Max(1, (int)Math.Ceiling(BroadShare * ctx.Reachable.Length));
                // Only reachable points are checked, so broad evidence on a point hidden by the
                // long-question setting does not count.
                var broad = ctx.Reachable.Count(k => c.Points.GetValueOrDefault(k).Broad);
                conditions.Add(Simple("broad", "Points with broad evidence", broad, broadNeed,
                    n => Plural(n, "more point", "more points") + " with broad evidence",
                    Closest(ctx, c, k => !c.Points.GetValueOrDefault(k).Broad)));
                conditions.Add(Range(c));
                conditions.Add(Simple("days", "Practice days", c.Days, DetailedPracticeDays,
                    n => Plural(n, "more practice day", "more practice days")));
                if (!ctx.Input.AnswerKeyOnly)
                {
                    var needed = DetailedWriting;
                    // Without both a Task 1 and a Task 2, have stays one below the need, so the
                    // condition cannot be met on task count alone. For example, enough Task 2
                    // tasks but no Task 1 still shows need minus 1.
                    var marked = Math.Min(c.Writing, needed);
                    if (!c.Task1 || !c.Task2) { marked = Math.Min(marked, needed - 1); }
                    var missing = !c.Task1 ? " including a Task 1" : !c.Task2 ? " including a Task 2" : "";
                    conditions.Add(Simple("writing", "Marked writing tasks, Task 1 and Task 2", marked, needed,
                        n => Plural(n, "more marked writing task", "more marked writing tasks") + missing));
                }

                break;
            }
        }
        return conditions.ToArray();
    }

    private static ReadinessCondition Range(Counts c)
    {
        const int minimumAnswers = RangeAnswersPerWindow, minimumSessions = RangeSessionsPerWindow;
        var (thisAnswers, referenceAnswers, thisSessions, referenceSessions) = c.Range;
        // Each count is capped before summing, so surplus in one window cannot cover a shortfall
        // in another. For example, 20 latest answers, 5 latest sessions, 12 reference answers and
        // 5 reference sessions give 42 of 50, with the gap "8 more comparable answers in the
        // latest two weeks".
        var have = Math.Min(thisAnswers, minimumAnswers) + Math.Min(referenceAnswers, minimumAnswers)
            + Math.Min(thisSessions, minimumSessions) + Math.Min(referenceSessions, minimumSessions);
        string? gap = null;
        if (have < RangeNeed)
        {
            var shortfalls = new List<string>();
            if (referenceSessions < minimumSessions) { shortfalls.Add(Plural(minimumSessions - referenceSessions, "more session", "more sessions")); }
            if (referenceAnswers < minimumAnswers) { shortfalls.Add(Plural(minimumAnswers - referenceAnswers, "more comparable answer", "more comparable answers")); }
            // When the latest window is short, it has to refill first. Otherwise the latest window
            // is full and have is below 50, so the reference window must be short and shortfalls is
            // never empty.
            gap = thisAnswers < minimumAnswers || thisSessions < minimumSessions
                ? "two more weeks of steady practice" : Join(shortfalls) + " in the latest two weeks";
        }
        return new ReadinessCondition("range", "Like-for-like range", have, RangeNeed, have >= RangeNeed, gap, []);
    }

    /// <summary>
    /// Have is capped at need so no condition passes 100% in Percent, while Met compares the
    /// uncapped figure. The gap text receives the exact shortfall.
    /// </summary>
    private static ReadinessCondition Simple(string key, string label, int have, int need,
        Func<int, string> gap, string[]? shortList = null)
        => new(key, label, Math.Min(have, need), need, have >= need,
            have >= need ? null : gap(need - have), shortList ?? []);

    private static ReadinessCondition PerSkill(string key, string label, Context ctx,
        Func<string, int> count, int each, string one, string many)
    {
        // Each skill is capped at its share, so one strong skill cannot make up for another. With
        // no skills, need is 0 and the condition counts as met.
        var have = ctx.Skills.Sum(s => Math.Min(count(s), each));
        var need = each * ctx.Skills.Length;
        var gaps = ctx.Skills.Where(s => count(s) < each)
            .Select(s => (Missing: each - count(s), Skill: SkillWord(s))).ToList();
        // With one short skill the text reads like "1 more grammar answer". With several it reads
        // like "3 vocabulary, 1 grammar answers", and Steps relies on that last trailing word.
        var gap = gaps.Count == 0 ? null
            : string.Join(", ", gaps.Select(g => Invariant($"{g.Missing} {(gaps.Count == 1 ? "more " : "")}{g.Skill}")))
                + " " + (gaps.Count == 1 && gaps[0].Missing == 1 ? one : many);
        return new ReadinessCondition(key, label, have, need, have >= need, gap, []);
    }

    private static string[] Closest(Context ctx, Counts c, Func<(string, int), bool> isShort)
        => ctx.Reachable.Where(k => c.Points.TryGetValue(k, out var p) && isShort(k))
            .OrderByDescending(k => c.Points[k].Opportunities).ThenByDescending(k => c.Points[k].Days)
            .ThenBy(k => k.Item1, StringComparer.Ordinal)
            .Take(ShortItems).Select(k => ctx.Title(k.Item1, k.Item2)).ToArray();

    /// <summary>The mean of how full each condition is, rounded down and kept below done until every one is met.</summary>
    private static int Percent(ReadinessCondition[] conditions)
    {
        // When every condition is met, the result is exactly 100 and the floor below is skipped.
        if (conditions.Length == 0 || conditions.All(c => c.Met)) { return 100; }
        // A need of 0 counts as full. For example, conditions at 10/20 and 3/3 average 0.75,
        // giving 75.
        var ratio = conditions.Average(c => c.Need == 0 ? 1.0 : Math.Min(1.0, (double)c.Have / c.Need));
        // Capping at 99 keeps an unmet level from rounding up to look done.
        return (int)Math.Min(99, Math.Floor(100 * ratio));
    }

    private static ReadinessLevel Level(string key, Context ctx, Counts c, ReadinessCondition[] conditions,
        int percent, ReadinessDay[] days, double? pace)
    {
        // Any key other than Basic or Standard is named as the detailed report.
        var (name, aim) = key switch
        {
            Basic => ("Basic report", "Accuracy by skill and first signals."),
            Standard => ("Standard report", "Named strengths and weak points."),
            _ => ("Detailed report", "Broad evidence and like-for-like change with a range."),
        };
        if (conditions.All(x => x.Met))
        {
            return new(key, name, aim, 100, 0, true, conditions, days, "Ready. Open the practice report.", 0, false);
        }

        // Open conditions are ordered by the largest missing share first, with ties keeping their
        // original order. The first two steps therefore name the furthest-off conditions.
        var open = conditions.Select((x, i) => (x, i)).Where(p => !p.x.Met)
            .OrderByDescending(p => 1 - (double)p.x.Have / Math.Max(1, p.x.Need)).ThenBy(p => p.i)
            .Select(p => p.x).ToArray();
        var (minimum, atLeast) = Estimate(key, ctx, c, conditions, pace);
        var estimate = minimum is null ? ""
            : atLeast ? Invariant($" · at least {Plural(minimum.Value, "day", "days")}")
            : Invariant($" · about {Plural(minimum.Value, "day", "days")} at your usual pace");
        // The remaining share is 100 minus the percent, so the two always add to 100.
        return new(key, name, aim, percent, 100 - percent, false, conditions, days,
            Invariant($"Add {Join(Steps(open).Take(2).ToList())} to unlock the {name}{estimate}."),
            minimum, atLeast);
    }

    /// <summary>
    /// The gaps of the open conditions as steps, each with its per-skill gaps named behind it;
    /// a per-skill condition whose overall condition also stands open is folded into that one.
    /// </summary>
    private static IEnumerable<string> Steps(ReadinessCondition[] open)
    {
        var keys = open.Select(x => x.Key).ToHashSet(StringComparer.Ordinal);
        foreach (var x in open)
        {
            // Only per-skill keys map to an overall key. A per-skill condition is skipped when its
            // overall condition is also open, because its detail is appended to that one instead.
            var skill = x.Key is "skill-answers" ? "answers" : x.Key is "skill-points" ? "points" : null;
            if (skill is null || !keys.Contains(skill))
            {
                if (open.FirstOrDefault(y => y.Key == $"skill-{x.Key}")?.Gap is { } inSkill)
                {
                    // Dropping " more " and the last word turns "1 more grammar answer" into "1
                    // grammar", giving "12 more counted answers (1 grammar)".
                    var word = inSkill.Replace(" more ", " ", StringComparison.Ordinal);
                    yield return Invariant($"{x.Gap} ({word[..word.LastIndexOf(' ')]})");
                }
                else { yield return x.Gap!; }
            }
        }
    }

    /// <summary>
    /// The days until the open conditions are met: the answers still missing at the median
    /// practice day, but no fewer than the practice days and fresh windows they need. Without
    /// a pace the estimate is only a minimum.
    /// </summary>
    private static (int? Days, bool AtLeast) Estimate(string key, Context ctx, Counts c,
        ReadinessCondition[] conditions, double? pace)
    {
        // Answer needs are combined by maximum rather than sum, since the same answers can close
        // several conditions at once. Day needs go into floor, and a refill of the latest range
        // window goes into freshWindows.
        var missing = 0;
        var floor = 0;
        var freshWindows = 0;
        foreach (var x in conditions.Where(x => !x.Met))
        {
            // Have is capped at need for every condition, so this gap is positive for each unmet
            // one.
            var gap = x.Need - x.Have;
            switch (x.Key)
            {
                case "answers" or "writing" or "skill-answers":
                {
                    missing = Math.Max(missing, gap);
                    break;
                }
                case "days":
                {
                    floor = Math.Max(floor, gap);
                    break;
                }
                case "points" or "skill-points":
                {
                    missing = Math.Max(missing, Fill(ctx, c, gap,
                        p => Math.Max(0, Opportunities - p.Opportunities),
                        p => p.Opportunities >= Opportunities && p.Days >= StandardDays, Opportunities));
                    // A strong point needs answers on a second day, so at least one more day is
                    // assumed.
                    floor = Math.Max(floor, 1);
                    break;
                }
                case "broad":
                {
                    missing = Math.Max(missing, Fill(ctx, c, gap,
                        p => Math.Max(0, BroadOpportunities - p.Opportunities), p => p.Broad, BroadOpportunities));
                    // Broad evidence is assumed to need at least two more days.
                    floor = Math.Max(floor, 2);
                    break;
                }
                case "range":
                {
                    var (curAns, baseAns, curSess, baseSess) = c.Range;
                    // If the latest window is short, a whole fresh window of RangeWindow days is
                    // needed. The reference shortfalls add answers and sessions on top of that.
                    if (curAns < RangeAnswersPerWindow || curSess < RangeSessionsPerWindow) { freshWindows = Math.Max(freshWindows, RangeWindow); }
                    missing = Math.Max(missing, Math.Max(0, RangeAnswersPerWindow - baseAns));
                    floor = Math.Max(floor, Math.Max(0, RangeSessionsPerWindow - baseSess));
                    break;
                }
            }
        }

        if (pace is > 0)
        {
            // For example, with 12 answers missing at a pace of 5, ceil(2.4) gives 3 days, but a
            // floor of 4 days raises it to 4.
            var need = Math.Max(1, Math.Max((int)Math.Ceiling(missing / pace!.Value), Math.Max(floor, freshWindows)));
            return (need, false);
        }

        // Without a pace only day-bound needs can be counted, so the result is flagged as a
        // minimum.
        return (Math.Max(1, Math.Max(floor, freshWindows)), true);
    }

    /// <summary>
    /// The answers needed to bring <paramref name="missing"/> more points to done: the smallest
    /// shortfalls of points already started first, then <paramref name="fresh"/> for each new point.
    /// </summary>
    private static int Fill(Context ctx, Counts c, int missing, Func<Point, int> deficit,
        Func<Point, bool> done, int fresh)
    {
        // Only reachable points that are started but not done take part. Each costs at least one
        // answer, because a point with enough answers but too few days still needs another on a
        // new day.
        var parts = ctx.Reachable
            .Where(k => c.Points.TryGetValue(k, out var p) && !done(p))
            .Select(k => Math.Max(1, deficit(c.Points[k]))).Order().ToArray();
        // The cheapest points are filled first. For example, deficits 1, 2 and 3 with 5 points
        // missing and fresh 4 give 1+2+3+2×4 = 14.
        return parts.Take(missing).Sum() + Math.Max(0, missing - parts.Length) * fresh;
    }

    private static double? Pace(Counts c, DateOnly today)
    {
        // The window covers today and the 13 days before it. Keys are compared as strings, which
        // orders by date when they share the yyyy-MM-dd form.
        var from = today.AddDays(-(PaceWindow - 1))
            .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Only days with at least one counted answer are present, so idle days do not pull the
        // median down.
        var days = c.AnswersByDay.Where(d => string.CompareOrdinal(d.Key, from) >= 0)
            .Select(d => d.Value).Order().ToArray();
        if (days.Length < PaceMinimumDays) { return null; }
        // The median: for 2, 4, 6 and 9 it averages the middle pair to 5.
        return days.Length % 2 == 1 ? days[days.Length / 2] : (days[days.Length / 2 - 1] + days[days.Length / 2]) / 2.0;
    }

    private static TimeZoneInfo Zone(string id)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException) { return TimeZoneInfo.Utc; }
    }

    private static DateTimeOffset Midnight(DateOnly day, TimeZoneInfo zone)
    {
        var local = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        // A midnight skipped by a clock change is moved forward in 30-minute steps to the first
        // valid local time.
        for (; zone.IsInvalidTime(local); local = local.AddMinutes(30)) { }
        return new(TimeZoneInfo.ConvertTimeToUtc(local, zone), TimeSpan.Zero);
    }

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    /// <summary>
    /// Any skill other than vocabulary or grammar is worded as reading and writing.
    /// </summary>
    private static string SkillWord(string skill) => skill switch
    {
        "vocabulary" => "vocabulary",
        "grammar" => "grammar",
        _ => "reading and writing",
    };

    /// <summary>
    /// The parts are joined as "a, b and c". An empty list gives an empty string.
    /// </summary>
    private static string Join(IReadOnlyList<string> parts)
        => parts.Count switch
        {
            0 => "",
            1 => parts[0],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1],
        };

    /// <summary>
    /// The singular is used only for exactly 1, so 0 reads "0 more answers".
    /// </summary>
    private static string Plural(int n, string one, string many) => Invariant($"{n} {(n == 1 ? one : many)}");

    private static string Invariant(FormattableString text) => FormattableString.Invariant(text);
}
