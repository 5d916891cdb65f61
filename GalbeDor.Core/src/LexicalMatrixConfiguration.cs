/*
 * Throws unless every listed metric rate is a finite fraction from 0 to 1 and the cache, memory
 * and profile settings meet fixed requirements.
 */
namespace GalbeDor;

public static class LexicalMatrixConfiguration
{
    public static void Validate(LearningProductMetricValues metrics, KnowledgeGraphViewFilter profile, int cacheTtlSeconds, int memoryLimit)
    {
        ArgumentNullException.ThrowIfNull(metrics); ArgumentNullException.ThrowIfNull(profile);
        foreach (var value in new[] { metrics.GapCacheHitRate, metrics.CollocationCacheHitRate, metrics.ProjectionSuccessRate, metrics.EmptyStateTransitionRate, metrics.ErrorRate })
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 1) throw new ArgumentOutOfRangeException(nameof(metrics));
        // A non-positive TTL or memory limit is also reported under the profile parameter name.
        if (cacheTtlSeconds <= 0 || memoryLimit <= 0 || profile.Purpose != "ielts-collocation" || profile.EncounterStatus != GraphEncounterStatus.Available || !profile.RequiredNodeKinds.Contains("pattern") || !profile.RequiredEdgeKinds.Contains("grammar-dependency")) throw new ArgumentOutOfRangeException(nameof(profile));
    }
}
