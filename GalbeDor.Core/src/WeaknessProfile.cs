using System.Runtime.CompilerServices;

namespace GalbeDor;

/// <summary>
/// The learner's weakness view: problems grouped by target and axis, scored by need, persistence and
/// confirmation, given a plain reason and the next action. Pure part of the protocol: no I/O.
/// </summary>
public static class WeaknessProfile
{
    /// <summary>Protocol identifier for this view.</summary>
    public const string Protocol = "ielts.weakness-profile.v2";

    // Need 0.35 + Error 0.30 + Recurrence 0.20 + Due 0.15 = 1.00; the error rate is the penalised
    // Wilson low bound, so n=1 cannot read as 100% need.
    private const double NeedWeight = IeltsLearningPolicy.WeaknessNeedWeight;
    private const double ErrorWeight = IeltsLearningPolicy.WeaknessErrorWeight;
    private const double RecurrenceWeight = IeltsLearningPolicy.WeaknessRecurrenceWeight;
    private const double DueWeight = IeltsLearningPolicy.WeaknessDueWeight;

    // Confidence damps the score of thinner groups: confirmed keeps its full claim, a building pattern counts
    // less, a sparse one least. Listed below a confirmed problem with any score; within a confidence by severity.
    private static readonly Dictionary<string, double> ConfidenceDamping = new()
    {
        ["confirmed"] = IeltsLearningPolicy.WeaknessDampingConfirmed, ["building"] = IeltsLearningPolicy.WeaknessDampingBuilding, ["sparse"] = IeltsLearningPolicy.WeaknessDampingSparse
    };

    /// <summary>
    /// Any unknown confidence sorts with sparse.
    /// </summary>
    private static int Order(string level) => level switch { "confirmed" => 0, "building" => 1, _ => 2 };

    /// <param name="report">Report of this attempt (reliable, eligible), for the per-target index.</param>
    /// <param name="reviews">Review state per target@version (for the "review due" reason).</param>
    /// <param name="title">Catalogue title lookup (target -> title), caller may return null.</param>
    /// <param name="groups">Streaming path callers may supply groups already built over <paramref name="rawEvidence"/>.</param>
    /// <remarks>Must be called with the full learner ledger: target problems are rebuilt from the evidence.</remarks>
    public static WeaknessProfileSnapshot Build(ReportSnapshot report,
        IReadOnlyDictionary<string, ReviewState> reviews, Func<string, int, string?> title, DateTimeOffset now,
        int take = IeltsLearningPolicy.WeaknessListSize, IEnumerable<Evidence>? rawEvidence = null, IEnumerable<Attempt>? attempts = null,
        IEnumerable<CatalogueRecord>? definitions = null, IEnumerable<Assessment>? assessments = null,
        GroupDiagnosis[]? groups = null)
    {
        groups ??= LearnerDiagnosis.Groups(report, rawEvidence, attempts, assessments);
        // Without all three inputs the map stays empty and no target is dropped as a duplicate.
        var duplicateParents = rawEvidence is not null && attempts is not null && definitions is not null
            ? ReportDeduplication.WeaknessParentMap(report, rawEvidence, attempts, definitions)
            : new Dictionary<(string Task, int Version), (string Parent, int Version)>();
        var candidates = groups.Where(g => g.Problems > 0 && !g.Row.ReliableUse
                && !duplicateParents.ContainsKey((g.Row.TargetId, g.Row.ScopeVersion)))
            .GroupBy(g => (g.Row.TargetId, g.Row.ScopeVersion))
            .Select(g => g
                .Select(x => Score(x, reviews, now))
                // Same target+version, two axes at risk: the first each way, by tier then severity
                .OrderBy(x => x.Group.Ranked ? 0 : x.Group.State == "resolved" ? 1 : 2)
                .ThenBy(x => Order(x.Confidence))
                .ThenByDescending(x => x.Severity)
                .ThenBy(x => x.Group.Row.Facet, StringComparer.Ordinal).First())
            .ToArray();
        var confirmed = candidates.Where(c => c.Group.Ranked)
            .OrderBy(c => Order(c.Confidence))
            .ThenByDescending(c => c.Severity)
            .ThenBy(c => c.Group.Row.TargetId, StringComparer.Ordinal).ToArray();
        // Every candidate gets an entry, so the lookups in the merge loop and in related() always
        // find a key, even for slips and resolved items.
        var covered = candidates.ToDictionary(Key, _ => new List<(string, int)>());
        // Each dropped duplicate (the map's key) is listed under its parent (the map's value), but
        // only when that parent is a candidate.
        foreach (var (duplicate, keeper) in duplicateParents)
            if (covered.TryGetValue(keeper, out var list)) list.Add(duplicate);

        var distinct = new List<Scored>();
        foreach (var c in confirmed)
        {
            var owner = distinct.FirstOrDefault(k => SameAnswers(k.Group, c.Group));
            if (owner is null)
            {
                // Order by score is also the precondition: every duplicate parent of a card already placed
                // is itself ahead in this walk, so nothing claims a target not yet on screen.
                distinct.Add(c);
                continue;
            }
            // The owner takes the merged card and any duplicates already folded into it, so they
            // show up as related targets of the owner.
            covered[Key(owner)].Add(Key(c));
            covered[Key(owner)].AddRange(covered[Key(c)]);
        }
        var shown = distinct.ToArray();
        var slips = Listed("slip");
        var resolved = Listed("resolved");

        // These counts cover every distinct card, not just the first take. Slip and resolved
        // totals come from all candidates.
        var summary = new WeaknessSummary(shown.Length,
            shown.Count(c => c.Confidence == "confirmed"), shown.Count(c => c.Confidence == "building"),
            shown.Count(c => c.Confidence == "sparse"),
            groups.Where(g => g.Row.ReliableUse).Select(g => (g.Row.TargetId, g.Row.ScopeVersion)).Distinct().Count(),
            candidates.Count(c => c.Group.State == "slip"), candidates.Count(c => c.Group.State == "resolved"));

        // Rank is 1-based and given only to shown weaknesses. Listed items carry rank 0.
        return new WeaknessProfileSnapshot(Protocol, now, summary,
            shown.Take(take).Select((c, i) => Describe(c, i + 1, title, now, related(c))).ToArray(),
            new[]
            {
                "Built from confirmed, independent Daily and Focused answers only. Pending, assisted, study, exam, checkpoint and Comfort work is left out.",
                "Order: persistent weaknesses first (the same named error keeps returning and appeared in the last five answers), then building ones, then early signals. Inside a level the score combines the error rate (conservatively), the practice index, repetition and whether a review is due.",
                "Trend is descriptive: it compares the latest 14 days with the 14 before and is withheld without enough opportunities in both. It is not a claim of improvement or an IELTS band.",
                "One error among at least three correct answers is listed as a likely slip, not ranked. An error followed by three correct answers on two items and two days, one of them a due review, is listed as recently fixed.",
                "One answer can be marked for two points. When it is the known wrong form of one of them, the error counts for that point only. Where the answers cannot tell two points apart, the weakness names the other point, and two weaknesses resting on the same wrong answers are listed once."
            },
            slips.Length > 0 ? slips : null, resolved.Length > 0 ? resolved : null);

        RelatedTarget[]? related(Scored c)
        {
            // The card's own key is removed, because AlsoTested may name it.
            var others = covered[Key(c)].Concat(c.Group.AlsoTested ?? []).Distinct().Where(x => x != Key(c)).ToArray();
            return others.Length > 0
                ? others.Select(x => new RelatedTarget(x.Item1, x.Item2, title(x.Item1, x.Item2))).ToArray()
                : null;
        }
        // The most recent error comes first, and the target id breaks ties so the order stays
        // stable.
        Weakness[] Listed(string state) => candidates.Where(c => c.Group.State == state)
            .OrderByDescending(c => c.Group.LastErrorAt).ThenBy(c => c.Group.Row.TargetId, StringComparer.Ordinal)
            .Take(take).Select(c => Describe(c, 0, title, now, related(c))).ToArray();
    }

    private static (string, int) Key(Scored c) => (c.Group.Row.TargetId, c.Group.Row.ScopeVersion);

    private static bool SameAnswers(GroupDiagnosis a, GroupDiagnosis b)
    {
        if (a.ProblemUnits?.Length is not > 0 || b.ProblemUnits?.Length is not > 0)
            return false;
        var p = a.ProblemUnits.Intersect(b.ProblemUnits, StringComparer.Ordinal).Count();
        // The two cards count as the same problem when they share at least 80% of the smaller
        // problem set, for example 4 of 5 units.
        if (p >= IeltsLearningPolicy.WeaknessSharedAnswerShare * Math.Min(a.ProblemUnits.Length, b.ProblemUnits.Length))
            return true;

        // Two parents fed by the same dropped answers: the same recall gap, named per parent.
        var (smaller, larger) = (a.UnexplainedAnswers?.Length ?? 0) <= (b.UnexplainedAnswers?.Length ?? 0) ? (a, b) : (b, a);
        var smallerAnswers = smaller.UnexplainedAnswers;
        if (!(smallerAnswers?.Length > 0) || larger.UnexplainedAnswers is not { Length: > 0 } largerAnswers)
            return false;
        var dropped = smallerAnswers.Intersect(largerAnswers, StringComparer.Ordinal).Count();
        // ProblemUnits is known to be non-empty here because of the first check. Dropped answers
        // must make up at least 80% of the smaller card's problems and be at least 80% shared.
        return smallerAnswers.Length >= IeltsLearningPolicy.WeaknessSharedAnswerShare * smaller.ProblemUnits!.Length && dropped >= IeltsLearningPolicy.WeaknessSharedAnswerShare * smallerAnswers.Length;
    }

    private sealed record Scored(GroupDiagnosis Group, string Confidence, double Severity, bool Due,
        bool RepairOnly = false);

    private static Scored Score(GroupDiagnosis group, IReadOnlyDictionary<string, ReviewState> reviews, DateTimeOffset now)
    {
        var row = group.Row;
        var level = group.Level;
        // An index of 70 gives a need of 0.30. A missing index adds no need.
        var need = row.Index is not null ? Math.Clamp(1 - row.Index.Value / 100.0, 0.0, 1) : 0.0;
        var errorLow = ErrorLow(group) ?? 0.0;
        var due = reviews.TryGetValue($"{row.TargetId}@{row.ScopeVersion}", out var review)
            && (review!.Due <= now || review.RepairDue);
        // For example, with need 0.30, error low 0.25, a recurring mistake and no review due:
        // 0.105 + 0.075 + 0.20 = 0.38. For a building group this becomes 38 × 0.8 = 30.4.
        var score = NeedWeight * need + ErrorWeight * errorLow
            + RecurrenceWeight * (group.RecurringMistakes.Length > 0 ? 1 : 0) + DueWeight * (due ? 1 : 0);
        // Level must be "confirmed", "building" or "sparse", because any other value is missing
        // from the damping table. RepairOnly means the review is due only through RepairDue, while
        // the scheduled date still lies ahead.
        return new Scored(group, level, Math.Round(100 * score * ConfidenceDamping[level], 1), due,
            due && review!.Due > now);
    }

    // Wilson low bound of the error rate over the counts this group shows; the row's stored interval
    // when those counts are the row's own.
    private static double? ErrorLow(GroupDiagnosis g)
    {
        // The stored interval is reused only when the group covers exactly the row's counts.
        // Otherwise it is recomputed from the group's own counts.
        return g.Observed == g.Row.Opportunities && g.Errors == g.Row.Errors
            ? g.Row.ErrorInterval?.Low
            : Statistics.Wilson(g.Errors, g.Observed)?.Low;
    }

    // Citation of what the label claims: the stored row's id list clipped to the group's own evidence.
    private static IEnumerable<string> EvidenceIds(GroupDiagnosis g) => g.Observed == g.Row.Opportunities
        ? g.Row.EvidenceIds : g.Row.EvidenceIds.Where(g.Evidence.Select(e => e.Id).ToHashSet(StringComparer.Ordinal).Contains);

    /// <summary>Catalogue title for an error code; null when the catalogue has none (the raw code is never shown).</summary>
    public static string? MistakeName(string code, Func<string, int, string?> title)
    {
        // Error codes are looked up as version 1 of the catalogue.
        var name = title(code, 1);
        return string.IsNullOrWhiteSpace(name) || name == code ? null : name;
    }

    private static string Count(int n, string one, string many) => $"{n} {(n == 1 ? one : many)}";

    private static string Reason(Scored c, Func<string, int, string?> title)
    {
        var g = c.Group;
        _ = g.Row;
        var seen = (g.Errors > 0 ? Count(g.Errors, "error", "errors") + " in " + Count(g.Observed, "answer", "answers")
            : Count(g.Shortfalls, "low score", "low scores") + " in " + Count(g.Observed, "answer", "answers"));
        if (g.State == "slip") return seen + "; the rest were correct, so this looks like a slip.";
        if (g.State == "resolved")
            return seen + ", none in the latest answers, including a scheduled review.";

        // The recent figure is added only when it covers part of the answers, not all of them.
        var lately = g.RecentOpportunities > 0 && g.Observed > g.RecentOpportunities
            ? $", {g.RecentErrors} in the last {g.RecentOpportunities}" : "";
        string what;
        if (g.Errors == 0)
            what = "no specific error was identified.";
        else if (g.RecurringMistakes.Length > 0)
        {
            // A named wrong form counts for its own point only; an attributed axis without one keeps the generic line.
            var codes = g.Attribution is not null
                ? g.NamedMistake is { } one ? [one] : Array.Empty<string>()
                : g.RecurringMistakes.Take(2);
            var names = codes.Select(code => MistakeName(code, title)).Where(n => n is not null).ToArray();
            // A "default" attribution always gets the generic line, even when names were found.
            what = g.Attribution == "default" || names.Length == 0
                ? "errors keep returning, but the cause is not identified yet."
                : "the same mistake keeps returning: " + string.Join("; ", names) + ".";
        }
        else
            what = c.Confidence == "sparse" ? "still too little evidence to call it a pattern." : "a pattern may be forming.";

        var aftermath = g.State switch { "recovering" => " Your latest answer was correct.", "relapsed" => " It came back after a clean spell.", _ => "" };
        return $"{seen}{lately}; {what}{aftermath}";
    }

    private static Weakness Describe(Scored c, int rank, Func<string, int, string?> title, DateTimeOffset now,
        RelatedTarget[]? related = null)
    {
        var g = c.Group;
        var row = g.Row;
        // A target without a catalogue title is named by its id.
        var name = title(row.TargetId, row.ScopeVersion) ?? row.TargetId;
        // Newest first, so the examples are the two latest answers with a quoted span.
        var evidence = g.Evidence.OrderByDescending(e => e.At).ToArray();

        var examples = evidence.Where(e => e.Mistakes.Length > 0 && !string.IsNullOrWhiteSpace(e.Span))
            .Take(2).Select(e => new WeaknessExample(e.Id, e.Span!, e.Mistakes, e.At)).ToArray();

        // The rate stays null when there are no observations, so nothing is divided by zero.
        double? errorRate = g.Observed != 0 ? (double)g.Errors / g.Observed : null;
        // A final stop, "!" or "?" is dropped and the name is quoted, so the action sentence can
        // end with its own punctuation.
        var quoted = name!.Length > 1 && name[^1] is '.' or '!' or '?' ? "“" + name.TrimEnd('.', '!', '?', ' ') + "”" : name;
        // The first match wins. Unranked cards only watch, and a recurring mistake wins over a due
        // review.
        var action = !g.Ranked ? new WeaknessAction("watch", row.TargetId, "No extra work needed; it stays in normal review.")
            : g.RecurringMistakes.Length > 0
                ? new WeaknessAction("focus", row.TargetId, "Do three short focused tasks on " + quoted + ", on different days.")
            : c.Due && c.RepairOnly
                ? new WeaknessAction("repair", row.TargetId, "Practise " + quoted + " once more to fix the last error. Its next scheduled review comes later.")
                : c.Due
                    ? new WeaknessAction("review", row.TargetId, "Review " + quoted + ": its scheduled review is due now.")
            : c.Confidence == "sparse"
                ? new WeaknessAction("sample", row.TargetId, "Try " + quoted + " in another context to see if the error repeats.")
                : new WeaknessAction("focus", row.TargetId, "Practise " + quoted + " with a fresh variant.");

        // At most 12 evidence ids are cited.
        return new Weakness(rank, row.TargetId, row.ScopeVersion, name, row.Facet, row.Channel, row.Pool,
            g.Observed, g.Errors, errorRate, ErrorLow(g), row.Index, c.Confidence,
            Trend(evidence, now), c.Severity, g.RecurringMistakes, Reason(c, title), action, examples,
            EvidenceIds(g).Take(12).ToArray(), c.Due, g.State, g.RecentErrors, g.RecentOpportunities, g.LastErrorAt,
            g.Attribution, related);
    }

    /// <summary>
    /// Direction of the wrong-rate over the latest 14 days against the 14 before; descriptive only, withheld
    /// without at least three answers from two sessions in each span. Never serialised as an improvement claim.
    /// </summary>
    public static string Trend(IEnumerable<Evidence> evidence, DateTimeOffset now)
    {
        var dated = AssessmentEngine.Eligible(evidence).ToArray();
        var window = TimeSpan.FromDays(IeltsLearningPolicy.WeaknessTrendWindowDays);
        var recent = dated.Where(e => now - e.At <= window).ToArray();
        // Recent covers up to 14 days inclusive. Older covers more than 14 and up to 28 days.
        // Anything older is ignored.
        var older = dated.Where(e => now - e.At > window && now - e.At <= window * 2).ToArray();
        if (recent.Length < IeltsLearningPolicy.WeaknessTrendMinimumEvidence || older.Length < IeltsLearningPolicy.WeaknessTrendMinimumEvidence || recent.Select(e => e.SessionId).Distinct().Count() < IeltsLearningPolicy.WeaknessTrendMinimumSessions
            || older.Select(e => e.SessionId).Distinct().Count() < IeltsLearningPolicy.WeaknessTrendMinimumSessions)
            return "not-enough-data";
        // An answer counts as wrong when it has any mistake at all.
        double Rate(Evidence[] r) => (double)r.Count(e => e.Mistakes.Length > 0) / r.Length;
        var delta = Rate(recent) - Rate(older);
        // A change smaller than 0.15 either way reads as flat. For example, 3 of 10 answers wrong
        // recently against 1 of 10 before is +0.20, so "worse".
        return delta <= -IeltsLearningPolicy.WeaknessTrendChange ? "improving" : delta >= IeltsLearningPolicy.WeaknessTrendChange ? "worse" : "flat";
    }
}
