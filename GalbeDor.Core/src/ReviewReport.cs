/*
 * Turns a history of decision rows and the current review states into one inert ReviewReport.
 * Build keeps only adaptive picks, sorted by OpenedAt, and feeds them to three helpers. Window
 * computes category shares for the last 20, the last 50 and all picks. Feel computes variety and
 * repetition checks, and Modifiers counts the limits recorded on each pick. A backlog is then
 * taken from the review states that are due at or before the supplied time.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeDor;

/// <summary>
/// Everything the Review section shows, as one plain record. Like
/// <see cref="PlanningReport"/> it is inert data so the app and the API
/// print exactly the same numbers and bands.
/// </summary>
public sealed record ReviewReport(
    string Protocol,
    DateTimeOffset GeneratedAt,
    string PolicyHash,
    IReadOnlyList<RatioWindow> RatioWindows,
    IReadOnlyList<FeelMetric> Feel,
    IReadOnlyList<ReviewModifier> Modifiers,
    ReviewBacklog Backlog,
    int AdaptiveTasks,
    int ManualTasks,
    int ComfortTasks,
    IReadOnlyList<PolicyFactor> FactorsInForce,
    IReadOnlyList<string> Notes);

/// <summary>One practice ratio in one window. Values are counts and fractions, never made-up scores.</summary>
public sealed record RatioWindow(
    string Label,
    int Tasks,
    IReadOnlyDictionary<string, int> OpenedByCategory,
    IReadOnlyDictionary<string, double> Share,
    double ProtectionShare,
    double ProtectionVsTarget,
    double WeaknessVsTarget,
    double TransferVsTarget);

/// <summary>One check against a comfortable band.</summary>
public sealed partial record FeelMetric
{
    /// <summary>
    /// True only for status "watch", which Metric assigns when a check fails.
    /// </summary>
    public bool Attention => Status == "watch";
}

/// <summary>A named limit on how "pure" the pick could be.</summary>
public sealed record ReviewModifier(string Code, string Title, string Note, int Count, bool Active);

/// <summary>What is waiting, and for how long.</summary>
public sealed record ReviewBacklog(int DueNow, int OverduePastDay, double OldestOverdueDays, int Total);

public static class ReviewReportBuilder
{
    public const string Protocol = "ielts.review-report.v1";

    /// <summary>
    /// Daily and Focused open the adaptive selector, which is what the ratios
    /// describe. Manual choices, Comfort, exam, checkpoint and study work are
    /// real tasks but are not adaptive picks, so they never enter the ratios.
    /// </summary>
    public static bool IsAdaptive(DecisionRow row) =>
        (row.Mode is "daily" or "focused")
        && row.Selection?.Category is "oldest-overdue" or "review" or "weakness" or "new-transfer";

    /// <summary>
    /// Flattens one row for display and never throws on a missing selection: category falls back to
    /// "unknown", target to empty, probability to 0, and the joint probability stays null when no
    /// trace exists.
    /// </summary>
    public static DecisionSummary Summarise(DecisionRow row)
    {
        var s = row.Selection;
        return new DecisionSummary(
            row.TaskId, row.OpenedAt, row.Mode, row.ItemId,
            s?.Category ?? "unknown", s?.TargetId ?? "", s?.Probability ?? 0,
            s?.Trace?.JointProbability, s?.Reason ?? "No selection record.",
            s?.Review is not null,
            s?.Review?.Category?.Capped ?? false,
            s?.Review?.Category?.OverduePreempted ?? false);
    }

    public static ReviewReport Build(
        IReadOnlyList<DecisionRow> decisions, IReadOnlyDictionary<string, ReviewState> reviews,
        DateTimeOffset now, PolicySnapshot policy, bool focusNextActive, int comfortTasks)
    {
        // IsAdaptive fails when Selection is null, so every row kept here has a selection; the
        // null-forgiving accesses in the helpers rely on this. Sorting by OpenedAt makes TakeLast
        // mean the most recent picks.
        var adaptive = decisions.Where(IsAdaptive).OrderBy(d => d.OpenedAt).ToArray();
        // Counts manual selections across all decisions, whatever their mode.
        var manual = decisions.Count(d => d.Selection?.Category == "manual");
        // int.MaxValue makes TakeLast return every pick. With 30 adaptive picks, "Last 50" and
        // "All" therefore hold the same 30.
        var windows = new[] { ("Last 20", 20), ("Last 50", 50), ("All", int.MaxValue) }
            .Select(w =>
            {
                var picks = adaptive.TakeLast(w.Item2).ToArray();
                return Window(w.Item1, picks);
            })
            .ToArray();
        var feel = Feel(adaptive);
        var modifiers = Modifiers(decisions, adaptive, policy, focusNextActive, comfortTasks, manual);
        // A review whose Due equals now already counts as due.
        var due = reviews.Values.Where(r => r.Due <= now).ToArray();
        // Overdue past a day requires strictly more than one day late. The oldest overdue age is
        // rounded to one decimal and is 0 when nothing is due. Total counts every review state,
        // due or not.
        var backlog = new ReviewBacklog(
            due.Length,
            due.Count(r => now - r.Due > TimeSpan.FromDays(1)),
            due.Length == 0 ? 0 : Math.Round(due.Max(r => (now - r.Due).TotalDays), 1),
            reviews.Count);
        return new ReviewReport(
            Protocol, now, policy.Hash, windows, feel, modifiers, backlog,
            adaptive.Length, manual, comfortTasks, policy.Factors,
            new[]
            {
                "Ratios and feel metrics use adaptive Daily and Focused picks only. Manual choices, Comfort, exam, checkpoint and study work are counted separately and never enter them.",
                "A decision can be opened and replayed from its record. Replay differs only when content or corrections changed afterwards.",
                "Bands are product targets, not learning laws. A metric outside its band is a prompt to look, not a fault by itself.",
            });
    }

    /// <summary>
    /// IsAdaptive accepts exactly these four categories, so each adaptive pick lands in one count
    /// and the counts sum to the window's task count. Window reads these keys by name.
    /// </summary>
    private static readonly string[] Categories = { "review", "oldest-overdue", "weakness", "new-transfer" };

    private static RatioWindow Window(string label, DecisionRow[] picks)
    {
        var counts = Categories.ToDictionary(c => c, c => picks.Count(p => p.Selection!.Category == c));
        // Dividing by at least 1 makes an empty window report zero shares instead of NaN.
        var n = Math.Max(1, picks.Length);
        var shares = counts.ToDictionary(c => c.Key, c => Math.Round(c.Value / (double)n, 3));
        // Protection is review plus oldest-overdue, taken from the raw counts rather than the
        // rounded shares. Example: 20 picks with 8 review and 3 oldest-overdue give shares 0.4 and
        // 0.15 and protection 0.55.
        var protection = Math.Round((counts["review"] + counts["oldest-overdue"]) / (double)n, 3);
        // Each VsTarget value is the share minus the policy target, so a positive value means
        // above target.
        return new RatioWindow(
            label, picks.Length, counts, shares,
            protection,
            Math.Round(protection - IeltsLearningPolicy.ReviewSelectionShare, 3),
            Math.Round(shares["weakness"] - IeltsLearningPolicy.WeaknessSelectionShare, 3),
            Math.Round(shares["new-transfer"] - IeltsLearningPolicy.NewTransferSelectionShare, 3));
    }

    private static FeelMetric[] Feel(DecisionRow[] adaptive)
    {
        // With no adaptive picks, no metrics are reported at all, rather than a list of failing
        // ones.
        if (adaptive.Length == 0) return Array.Empty<FeelMetric>();
        var recent = adaptive.TakeLast(50).ToArray();

        // Longest run of the same category.
        var run = 0; var best = 0; string? prev = null; string? bestCat = null;
        foreach (var r in recent)
        {
            var c = r.Selection!.Category;
            // A new category restarts the run at 1. For review, review, weakness the runs are 1,
            // 2, 1, so best is 2 on review.
            run = c == prev ? run + 1 : 1;
            prev = c;
            // The strict comparison means that on a tie the category that first reached the length
            // is kept.
            if (run > best) { best = run; bestCat = c; }
        }
        var last20 = adaptive.TakeLast(20).ToArray();
        var seenTargets = new HashSet<string>(StringComparer.Ordinal);
        var firstTimeTargets = 0;
        foreach (var r in adaptive)
        {
            // Scans all adaptive picks in order, so a target is counted only if its first
            // appearance ever falls among the last 50.
            if (seenTargets.Add(r.Selection!.TargetId) && recent.Contains(r)) firstTimeTargets++;
        }
        // Exposure counts per target over all adaptive picks, sorted ascending because Gini
        // expects that order.
        var counts = adaptive.GroupBy(p => p.Selection!.TargetId).Select(g => (double)g.Count()).OrderBy(x => x).ToArray();
        var gini = Gini(counts);
        // Empty or null contexts are not counted as a distinct context.
        var contexts = last20.Select(p => p.Context).Where(c => !string.IsNullOrEmpty(c)).Distinct().Count();

        // The variety and contexts thresholds are capped at the number of picks available. With 6
        // picks that all differ, the threshold is 6, so a short history can still pass.
        return new[]
        {
            Metric("streak", "Longest same-category run", $"{best} ({bestCat})", "at most 5",
                best <= IeltsLearningPolicy.FeelMaxCategoryStreak, "A long run of the same kind of task can feel repetitive."),
            Metric("repeat-5", "Picks repeating a target from the previous 5 (of last 50)",
                Repeats(recent, 5).ToString(), "at most 12", Repeats(recent, 5) <= IeltsLearningPolicy.FeelMaxRepeatsIn5,
                "How often the same target comes straight back."),
            Metric("repeat-10", "Picks repeating a target from the previous 10 (of last 50)",
                Repeats(recent, 10).ToString(), "at most 28", Repeats(recent, 10) <= IeltsLearningPolicy.FeelMaxRepeatsIn10,
                "Spacing over a short session."),
            Metric("variety", "Different targets in the last 20 picks", last20.Select(p => p.Selection!.TargetId).Distinct().Count().ToString(),
                "at least 10",
                last20.Select(p => p.Selection!.TargetId).Distinct().Count() >= Math.Min(IeltsLearningPolicy.FeelMinDistinctIn20, last20.Length),
                "Breadth of what was practised."),
            Metric("contexts", "Different contexts in the last 20 picks", contexts.ToString(),
                "at least 5", contexts >= Math.Min(IeltsLearningPolicy.FeelMinContextsIn20, last20.Length),
                "Topic variety of the passages and prompts."),
            Metric("new", "First-time targets in the last 50 picks",
                $"{firstTimeTargets} of {recent.Length}", "informational",
                true, "How much new ground is being introduced."),
            Metric("concentration", "Exposure concentration (Gini)", gini.ToString("0.00", CultureInfo.InvariantCulture), "at most " + 0.70.ToString("0.00", CultureInfo.InvariantCulture),
                gini <= IeltsLearningPolicy.FeelMaxGini, "0 means every target is practised equally; near 1 means a few targets dominate."),
        };
    }

    /// <summary>
    /// For the pick at index i, looks at the picks from index max(0, i-window) up to i-1 and counts
    /// it when one of them has the same target. For targets A, B, A with window 5, only the third
    /// pick counts, giving 1. The first pick never counts.
    /// </summary>
    private static int Repeats(DecisionRow[] recent, int window) =>
        recent.Where((p, i) => recent.Skip(Math.Max(0, i - window)).Take(Math.Min(window, i))
            .Any(q => q.Selection!.TargetId == p.Selection!.TargetId)).Count();

    /// <summary>
    /// Gini coefficient of ascending counts: 2Σ(i·x)/(n·Σx) - (n+1)/n, with i starting at 1. Counts
    /// [1,1,4] give weighted 15, so 30/18 - 4/3 ≈ 0.3333. Equal counts [2,2] give 12/8 - 1.5 = 0.
    /// </summary>
    private static double Gini(double[] sorted)
    {
        var n = sorted.Length;
        var sum = sorted.Sum();
        // Fewer than two targets, or no exposure at all, reports 0 rather than dividing by zero.
        if (n < 2 || sum == 0) return 0;
        var weighted = sorted.Select((x, i) => (i + 1) * x).Sum();
        return Math.Round((2 * weighted) / (n * sum) - (n + 1.0) / n, 4);
    }

    private static ReviewModifier[] Modifiers(
        IReadOnlyList<DecisionRow> all, DecisionRow[] adaptive, PolicySnapshot policy,
        bool focusNext, int comfort, int manual)
    {
        // Only picks among the last 50 that carry a full decision record contribute. The views
        // keep the opening order, so the last one is the most recent.
        var views = adaptive.TakeLast(50).Select(a => a.Selection!.Review).Where(r => r is not null).Select(r => r!).ToArray();
        var latest = views.LastOrDefault();
        var capped = views.Count(r => r.Category?.Capped ?? false);
        var preempted = views.Count(r => r.Category?.OverduePreempted ?? false);
        // Sums how many targets were relabelled across the picks, not how many picks had any.
        var relabelled = views.Sum(r => r.Category?.RelabelledTargets.Length ?? 0);
        var adaptiveFiltered = views.Count(r => r.Filters.ObjectiveOnly);
        var filtered = views.Count(r => r.Filters.Family is not null || r.Filters.Format is not null ||
                                        r.Filters.Topic is not null || r.Filters.Difficulty is not null);
        // A pick counts as stale when its recorded policy hash differs from the current policy's
        // hash.
        var stalePolicy = views.Count(r => r.PolicyHash != policy.Hash);
        // Exclusion counts come only from the most recent record. The result is 0 when there is no
        // record or when that code is absent.
        int ExclusionTotal(string code) => latest?.Exclusions.FirstOrDefault(e => e.Code == code)?.Count ?? 0;
        // Most modifiers are active when their count is above zero. The recent-items modifier is
        // always active, and history counts over all adaptive picks rather than the last 50.
        return new[]
        {
            new ReviewModifier("overdue-cap", "Overdue reviews share the review budget",
                $"In the last {views.Length} recorded picks the cap held back overdue protection {capped} times and let it pre-empt {preempted} times.", capped, capped > 0),
            new ReviewModifier("weakness-relabel", "Due weaknesses practised as weaknesses",
                "Once the review budget is spent, a due target with real need is counted as a weakness instead of waiting.", relabelled, relabelled > 0),
            new ReviewModifier("focus-next", "A planning estimate asks to focus the next practice",
                "A manual estimate set to focus-next raises goal relevance for that target until the next task opens.", focusNext ? 1 : 0, focusNext),
            new ReviewModifier("objective-only", "Only objective items offered",
                $"AI assessment was unavailable or not allowed for {adaptiveFiltered} of the last {views.Length} recorded picks, so rubric-only tasks were left out.", adaptiveFiltered, adaptiveFiltered > 0),
            new ReviewModifier("filters", "Practice filters in force",
                $"{filtered} of the last {views.Length} recorded picks used a question family, format, topic or difficulty filter.", filtered, filtered > 0),
            new ReviewModifier("held-out", "Held-out assessments excluded",
                "Checkpoint and benchmark items are never offered to adaptive practice, so they cannot change the ratios.", ExclusionTotal("held-out"), ExclusionTotal("held-out") > 0),
            new ReviewModifier("drafts", "Draft or retired items excluded",
                "Unpublished items are never offered.", ExclusionTotal("not-published"), ExclusionTotal("not-published") > 0),
            new ReviewModifier("recent-items", "Recently seen items excluded",
                "The last 5 items are not offered again, so repeats cannot come straight back.", ExclusionTotal("recent-item"), true),
            new ReviewModifier("comfort", "Comfort practice kept out", "Comfort tasks have their own statistics and never enter the ratios, schedule, rewards or weaknesses.", comfort, comfort > 0),
            new ReviewModifier("manual", "Manual choices kept out", "Items you chose yourself are not adaptive picks and are not counted in the ratios.", manual, manual > 0),
            new ReviewModifier("history", "Decisions without a full record",
                "Tasks opened before decision records existed show their category only and cannot be replayed.",
                adaptive.Count(a => a.Selection!.Review is null), adaptive.Any(a => a.Selection!.Review is null)),
            new ReviewModifier("policy-changed", "Policy changed since some decisions",
                "Decisions made under an earlier policy hash are shown with that hash. Their shares may not match today's policy.", stalePolicy, stalePolicy > 0),
        };
    }

    /// <summary>
    /// Maps the pass or fail result to the status strings "ok" and "watch" that
    /// FeelMetric.Attention checks.
    /// </summary>
    internal static FeelMetric Metric(string code, string title, string value, string band, bool ok, string meaning) =>
        new FeelMetric(code, title, value, band, ok ? "ok" : "watch", meaning);
}
