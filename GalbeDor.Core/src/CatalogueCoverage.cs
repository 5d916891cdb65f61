namespace GalbeDor;

/// <summary>
///   What the catalogue supports, per (target, channel, facet). Written here once so the assigner and the
///   server's band-coverage read cannot diverge.
///
///   Objective = no part is rubric-marked and every response carries accepted answers, so it is auto-marked.
/// </summary>
public static class CatalogueCoverage
{
    /// <summary>
    /// Record equality compares all six fields, which lets Build's Distinct collapse a question's
    /// repeated targets and its GroupBy count questions per cell. A target differing only in pool,
    /// elicitation or scope version lands in its own cell, so coverage of one never stands in for
    /// another. String fields compare ordinally under default record equality.
    /// </summary>
    public readonly record struct Key(
        string TargetId, int ScopeVersion, string Facet, EvidenceChannel Channel, string Pool, string Elicitation);

    /// <summary>A question counts as objective coverage when every response it holds is answer-backed.</summary>
    public static bool Objective(Question q) =>
        q.Parts.All(p => p.GradingMode != "rubric" && p.Units.All(u => u.AcceptedAnswers.Length != 0));

    /// <summary>
    ///   Coverage per key. <paramref name="objectiveOnly"/> selects what the assigner needs (count ≥ 1);
    ///   the server passes both counts so the band gate can demand depth. Each question counts once, however
    ///   many of its parts share the key.
    /// </summary>
    public static IReadOnlyDictionary<Key, CoverageCell> Build(IEnumerable<Question> items, bool objectiveOnly) =>
        items.Where(q => q.Status == ReviewStatus.Published && q.Role == "practice")
            // Newest version wins; one item counts once however many versions the catalogue holds.
            .GroupBy(q => q.Id, StringComparer.Ordinal).Select(g => g.MaxBy(q => q.Version)!)
            .Where(q => !objectiveOnly || Objective(q))
            .SelectMany(q => q.Parts.SelectMany(p => p.Units)
                .SelectMany(u => u.Targets)
                .Select(t => new Key(t.Id, t.ScopeVersion, t.Facet, t.Channel, t.Pool, t.Elicitation))
                .Distinct()
                .Select(key => (key, q)))
            .GroupBy(x => x.key)
            .ToDictionary(
                g => g.Key,
                g => new CoverageCell(
                    g.Count(),
                    g.Select(x => x.q.Topic).Distinct().Order(StringComparer.Ordinal).ToArray()));

    /// <summary>The key a report row describes (the server's coverage lookup).</summary>
    public static Key For(TargetReport row) =>
        new(row.TargetId, row.ScopeVersion, row.Facet, row.Channel, row.Pool, row.Elicitation);
}
