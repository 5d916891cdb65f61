/*
 * Sorts confirmed strength groups into three tiers and assembles a learner-facing strength profile
 * snapshot. Tier judges one diagnosis group against the catalogue coverage map. Build keeps groups
 * flagged Strength and removes target/version pairs returned by
 * ReportDeduplication.WeaknessParents. It then picks one representative per target/version, orders
 * the results, and splits them into plain and mixed lists by whether the same pair is also ranked.
 * The snapshot carries summary counts and fixed explanatory notes, and the trailing records hold
 * report filters and self-check marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeDor;

public static class StrengthProfile
{
    public const string Protocol = "ielts.strength-profile.v1";
    public const string Reliable = "reliable";
    public const string Secure = "secure";
    public const string Consistent = "consistent";

    /// <summary>
    /// Maps reliable to 0 and secure to 1, and anything else to 2, so an ascending sort puts
    /// reliable first and consistent last.
    /// </summary>
    private static int Order(string tier)
        => tier switch { Reliable => 0, Secure => 1, _ => 2 };

    // Reliable when the row already shows reliable use. Secure when the app has
    // fewer than three topics for the point, all of them were met, and enough
    // answers, days, index and retention back it. Otherwise consistent.
    public static string Tier(GroupDiagnosis g, IReadOnlyDictionary<CatalogueCoverage.Key, CoverageCell>? coverage)
    {
        if (g.Row.ReliableUse) return Reliable;
        // A null coverage map, or a row without a cell, always falls through to Consistent.
        // Array.TrueForAll is true for an empty Topics array, so a cell with no topics passes the
        // topic check.
        if (coverage is not null
            && coverage.TryGetValue(CatalogueCoverage.For(g.Row), out var cell)
            && cell.Topics.Length < IeltsLearningPolicy.CoverageMinimumContexts
            && Array.TrueForAll(cell.Topics, topic => g.Evidence.Any(e => e.Context == topic))
            && g.Observed >= IeltsLearningPolicy.CoverageMinimumGroups
            && g.Days >= IeltsLearningPolicy.CoverageMinimumDays
            && g.Row.Index >= IeltsLearningPolicy.ReliableUseIndex
            && g.RetentionQualified)
        {
            return Secure;
        }
        return Consistent;
    }

    // Uses the same diagnosis groups as the weakness list; confirmed strengths
    // that are also ranked weaknesses are listed separately as mixed.
    public static StrengthProfileSnapshot Build(
        ReportSnapshot report, GroupDiagnosis[] groups, Func<string, int, string> title,
        DateTimeOffset now, int take = IeltsLearningPolicy.StrengthListSize,
        IReadOnlyDictionary<CatalogueCoverage.Key, CoverageCell>? coverage = null,
        IEnumerable<Evidence>? rawEvidence = null, IEnumerable<Attempt>? attempts = null,
        IEnumerable<CatalogueRecord>? definitions = null)
    {
        var confirmed = groups.Where(g => g.Strength).ToArray();
        var confirmedRows = confirmed.Select(g => g.Row).ToHashSet();
        // Parents are only excluded when all three raw inputs are supplied; otherwise the set is
        // empty. The confirmed-row predicate limits deduplication to rows that are confirmed
        // strengths.
        var duplicateParents = rawEvidence is null || attempts is null || definitions is null
            ? new HashSet<(string Target, int Version)>()
            : ReportDeduplication.WeaknessParents(report, rawEvidence, attempts, definitions, confirmedRows.Contains);
        // Keyed only by target and version, so a strength is treated as mixed if any facet or
        // channel of the same point is ranked.
        var weak = groups.Where(g => g.Ranked).Select(g => (g.Row.TargetId, g.Row.ScopeVersion)).ToHashSet();
        // Each target/version keeps one row: best tier, then higher SuccessLow, then more answers,
        // then facet and channel. For example, a reliable row with SuccessLow 0.6 beats a secure
        // row with 0.9 for the same point, because tier is compared first.
        var ordered = confirmed
            .Where(g => !duplicateParents.Contains((g.Row.TargetId, g.Row.ScopeVersion)))
            .GroupBy(g => (g.Row.TargetId, g.Row.ScopeVersion))
            .Select(g => g.Select(x => (Diagnosis: x, Tier: Tier(x, coverage)))
                .OrderBy(x => Order(x.Tier))
                .ThenByDescending(x => x.Diagnosis.SuccessLow)
                .ThenByDescending(x => x.Diagnosis.Observed)
                .ThenBy(x => x.Diagnosis.Row.Facet, StringComparer.Ordinal)
                .ThenBy(x => x.Diagnosis.Row.Channel)
                .First())
            .OrderBy(x => Order(x.Tier))
            .ThenByDescending(x => x.Diagnosis.SuccessLow)
            .ThenByDescending(x => x.Diagnosis.Observed)
            .ThenBy(x => x.Diagnosis.Row.TargetId, StringComparer.Ordinal)
            .ToArray();
        var unmet = ordered.Where(x => !weak.Contains((x.Diagnosis.Row.TargetId, x.Diagnosis.Row.ScopeVersion))).ToArray();
        var mixed = ordered.Where(x => weak.Contains((x.Diagnosis.Row.TargetId, x.Diagnosis.Row.ScopeVersion))).ToArray();
        // The first count covers distinct target/version pairs across all groups, not just
        // confirmed ones. The later counts ignore the take limit.
        var summary = new StrengthSummary(
            groups.Select(g => (g.Row.TargetId, g.Row.ScopeVersion)).Distinct().Count(),
            unmet.Count(x => x.Tier == Reliable),
            unmet.Count(x => x.Tier == Secure),
            unmet.Count(x => x.Tier == Consistent),
            mixed.Length);
        Strength Row((GroupDiagnosis Diagnosis, string Tier) item, int rank, bool isMixed)
        {
            var (g, tier) = item;
            // Counts distinct evidence contexts by ordinal comparison, so topics differing only in
            // case count separately.
            var topics = g.Evidence.Select(e => e.Context).Distinct(StringComparer.Ordinal).Count();
            // Null when there is no coverage map or no matching cell. Secure is only reached with
            // a cell, so its text always has a value.
            int? available = coverage is not null && coverage.TryGetValue(CatalogueCoverage.For(g.Row), out var found) ? found.Topics.Length : null;
            // Days of 1 gives "day" and any other value gives "days", for example "5 of 6 correct
            // on 2 days".
            var evidenceText = $"{g.Successes} of {g.Observed} correct on {g.Days} day{(g.Days == 1 ? "" : "s")}";
            var evidence = tier switch
            {
                Reliable => evidenceText + ", including a delayed review and a new context.",
                Secure => evidenceText + "; you have met " + (available == 1 ? "the only topic" : $"all {available} topics") + " the app has for this.",
                _ => evidenceText + "; not yet checked after a gap or in enough topics."
            };
            // The last-seen time is the final evidence entry's At. With no evidence it falls back
            // to Row.Latest, then to now.
            return new Strength(rank, g.Row.TargetId, g.Row.ScopeVersion, title(g.Row.TargetId, g.Row.ScopeVersion),
                tier, g.Row.Facet, g.Row.Channel, g.Row.Pool, g.Observed, g.Successes, g.SuccessLow, g.Row.Index,
                g.Days, topics,
                available,
                g.Evidence.Length == 0 ? g.Row.Latest ?? now : g.Evidence[^1].At,
                evidence, isMixed);
        }
        // Take applies to each list separately, and ranks restart at 1 in each.
        return new StrengthProfileSnapshot(Protocol, now, summary,
            unmet.Take(take).Select((x, i) => Row(x, i + 1, false)).ToArray(),
            mixed.Take(take).Select((x, i) => Row(x, i + 1, true)).ToArray(),
            [
                "Built from the same confirmed, independent Daily and Focused answers as the weakness list.",
                "Consistent so far: at least four answers on two days, a success rate whose 95% lower bound is one half or more, better than guessing, and the latest answer correct.",
                "Secure on available material: the app has fewer than three topics for this point and you have met them all, so broad evidence is not possible yet.",
                "Reliable use also needs a correct answer after a scheduled gap and in a new context. None of these is an IELTS band."
            ]);
    }
}

/// <summary>
/// Every filter is optional, and Take defaults to 10.
/// </summary>
public record LearnerReportFilter(
    DateTimeOffset? From = null, DateTimeOffset? To = null, string? Skill = null,
    string? Mode = null, string? Target = null, int Take = 10);

public record SelfMark(string UnitId, string Mark);

/// <summary>
/// Groups the per-unit marks for one attempt together with the time they were given.
/// </summary>
public record SelfCheck(string AttemptId, SelfMark[] Units, DateTimeOffset At);
