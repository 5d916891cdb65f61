using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeDor;

/// <summary>The recorded input the evidence comfort path worked from.</summary>
public record ComfortReviewStep(int LearntTargets, int PoolItems, int TierDifficulty, int TierSize);

/// <summary>
/// Why a selected item is what it is. An answer carries one so a reviewer can see how the item was chosen:
/// the context and parameters it was chosen over, every exclusion applied, the category and variant steps,
/// the top candidates and the seed.
/// </summary>
public record SelectionReview(
    string Version,
    string PolicyHash,
    DateTimeOffset At,
    int Seed,
    string Mode,
    SelectionFilters Filters,
    string Focus,
    string FocusSource,
    string[] RecentItems,
    string[] RecentTargets,
    string[] RecentCategories,
    int EvidenceCount,
    DateTimeOffset? LatestEvidence,
    int TotalTargets,
    SelectionExclusion[] Exclusions,
    SelectionCategoryStep Category,
    SelectionCandidate[] TopCandidates,
    SelectionFacetStep[] Facets,
    SelectionVariantStep Variant,
    ComfortReviewStep Comfort,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[] CoolingItems = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[] RecentPicks = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string LongQuestions = null);

/// <summary>The outcome of replaying a recorded decision from its own inputs and seed.</summary>
public record ReplayResult(bool Matches, string RecordedItemId, string ReplayedItemId, string Note);

/// <summary>
/// Re-runs a recorded selection from its own inputs (the recorded focus, the recorded date, the evidence
/// that was visible then) and seed, to confirm the recorded item_id is what the current selector gives.
/// </summary>
public static class SelectionReplay
{
    /// <summary>Replays a small selection. items = the item bank the decision was made over.</summary>
    public static ReplayResult Replay(Selection recorded, Question[] items, System.Collections.Generic.IEnumerable<Evidence> evidence)
    {
        var review = recorded.Review;
        if (review is null)
            return new ReplayResult(false, recorded.ItemId, null, "This selection predates decision records, or was chosen manually; there is nothing to replay.");
        // Comfort picks skip the protocol check; every other category must carry the current
        // protocol to be replayed.
        if (recorded.Category != "comfort" && recorded.Protocol != EvidencePracticeSelector.Policy)
            return new ReplayResult(false, recorded.ItemId, null, $"This decision was made by an earlier selection version ({recorded.Protocol}); the current rules ({EvidencePracticeSelector.Policy}) cannot replay it.");

        var at = review.At;
        // Only evidence visible at the recorded time is used, since later assessments or
        // corrections could change the pick.
        var evidenceAt = evidence.Where(e => e.At <= at).ToArray();
        // Seeding from the recorded seed reproduces the same random draws, provided the selector
        // consumes them in the same order.
        var random = new Random(review.Seed);
        // Records without LongQuestions fall back to "balanced"; the field is left out of the JSON
        // when null.
        var longQuestions = review.LongQuestions ?? "balanced";
        // The comfort path is replayed from recent items only, without recent targets or a time.
        var replayed = recorded.Category == "comfort"
            ? ComfortSelector.Select(items, evidenceAt, random, review.RecentItems, context: null, at: null, longQuestions: longQuestions)
            : EvidencePracticeSelector.Select(items, evidenceAt, at, random, review.Focus, recentItems: review.RecentItems, recentTargets: review.RecentTargets,
                recentCategories: review.RecentCategories, context: null,
                options: new SelectionOptions(review.CoolingItems, review.RecentPicks, longQuestions));
        // A null selector result gives a null replayed id rather than an exception.
        var same = replayed?.ItemId == recorded.ItemId;
        return new ReplayResult(same, recorded.ItemId, replayed?.ItemId,
            same ? "Replay chose the same item from the recorded inputs and seed." : "Replay chose a different item. Content, assessments or corrections have changed since this decision was made.");
    }
}
