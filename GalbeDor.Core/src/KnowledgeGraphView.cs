namespace GalbeDor;

/// <summary>Whether learner encounters can be read for a graph view.</summary>
public enum GraphEncounterStatus { Available, Unavailable }

/// <summary>The profile a knowledge-graph view is built under: its purpose, whether encounters can
/// be read, and the node and edge kinds it requires.</summary>
public sealed record KnowledgeGraphViewFilter(string Purpose, GraphEncounterStatus EncounterStatus,
    IReadOnlySet<string> RequiredNodeKinds, IReadOnlySet<string> RequiredEdgeKinds);

/// <summary>One node of a graph view with the kinds it carries.</summary>
public sealed record KnowledgeGraphViewNode(string Id, string Label, string Source, HashSet<string> Kinds);

/// <summary>A bounded view: the items kept, in input order.</summary>
public sealed record KnowledgeGraphViewProjection<T>(T[] Nodes);

/// <summary>The rates the lexical matrix reports about itself, each a share from 0 to 1.</summary>
public sealed record LearningProductMetricValues(double GapCacheHitRate, double CollocationCacheHitRate,
    double ProjectionSuccessRate, double EmptyStateTransitionRate, double ErrorRate);

public static class KnowledgeGraphViewProjectionService
{
    /// <summary>
    /// Keeps the items of the requested scope version (every item when none is given), at most
    /// requestedCount of them, in input order.
    /// </summary>
    public static KnowledgeGraphViewProjection<GapConcept> ApplyBounded(IReadOnlyList<GapConcept> items,
        Func<string, Func<GapConcept, KnowledgeGraphViewNode>> node, KnowledgeGraphViewFilter filter,
        int requestedCount, int? scopeVersion, string? sourceHash)
    {
        return new(items.Where(x => scopeVersion is null || x.ScopeVersion == scopeVersion).Take(requestedCount).ToArray());
    }
}
