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
    /// Complete success: every objective response of an attempt perfect, and every other
    /// response at a quality of at least 0.8.
    /// </summary>
    public static bool Succeeded(IEnumerable<Evidence> attempt) =>
        attempt.All(x => x.Channel == EvidenceChannel.Objective ? x.Quality == 1 : x.Quality >= 0.8);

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
