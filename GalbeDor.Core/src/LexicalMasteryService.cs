/*
 * Builds a lexical mastery view around an example browser. Concepts sharing the browser's item id
 * are bounded by the graph filter, and a collocation row whose id equals the browser target
 * becomes a one-row matrix. The result is validated before it is returned.
 */
namespace GalbeDor;

public static class LexicalMasteryService
{
    public static LexicalMasteryProjection BuildMastery(IReadOnlyList<GapConcept> items, CollocationMatrixProjection? collocation, ExampleBrowserProjection browser,
        KnowledgeGraphViewFilter filter, int requestedCount, int? scopeVersion = null, string? sourceHash = null)
    {
        ArgumentNullException.ThrowIfNull(items); ArgumentNullException.ThrowIfNull(browser);
        if (requestedCount <= 0) throw new ArgumentOutOfRangeException(nameof(requestedCount));
        var scoped = KnowledgeGraphViewProjectionService.ApplyBounded(items.Where(x => x.ItemId == browser.ItemId).ToList(), s => x => new KnowledgeGraphViewNode(s+"/input", s, s, new HashSet<string>{"input"}), filter, requestedCount, scopeVersion, sourceHash);
        CollocationRowProjection? row = collocation?.Rows.FirstOrDefault(r => r.CollocationId == browser.TargetId);
        // When a row matches, its id becomes TargetId and the collocation scope version is used;
        // otherwise TargetId stays null and the browser's version is used.
        var result = new LexicalMasteryProjection(row?.CollocationId, browser.ItemId, row == null ? browser.ScopeVersion : collocation!.ScopeVersion, browser.Mode, browser.Interpretation ?? "Mixed performances are being distinguished.", scoped.Nodes, row == null ? null : new CollocationMatrixProjection(row.CollocationId, collocation!.ScopeVersion, HeadWord(row), new[] { row }), browser, browser.EncountersUnavailable, true);
        LexicalProjectionValidator.ValidateLexicalMastery(result); return result;
    }
    /// <summary>
    /// Takes the first space-separated word, so "make progress" gives "make", and a single word is
    /// returned whole.
    /// </summary>
    private static string HeadWord(CollocationRowProjection row) => row.Surface.Split(' ', 2)[0];
}
