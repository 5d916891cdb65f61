/*
 * Removes Concept evidence that exactly repeats the evidence of a Rule target listing that Concept
 * in its Related ids, at two levels: WeaknessParentMap compares report targets by encoded
 * signatures of their realised evidence, and Analytics compares groups of opportunity rows by
 * encoded signatures of the rows. A Concept-Rule pair counts as a duplicate only when the
 * signatures match and PinnedRelationship holds for every attempt that owns the prerequisite's
 * evidence. WeaknessParents exposes only the prerequisites found by WeaknessParentMap.
 */
using System.Linq;

namespace GalbeDor;

/// <summary>Removes prerequisite evidence that only duplicates the evidence of
/// a rule naming that prerequisite, when every owning attempt pins the
/// relationship between the two.</summary>
internal static class ReportDeduplication
{
    /// <summary>
    /// Looks only at the attempt question's own target definitions. It needs exactly one definition
    /// for each identity, so a missing or repeated parent or child definition gives false, as does
    /// a null definition list.
    /// </summary>
    static bool PinnedRelationship(Attempt attempt, string parent, int parentScope, string child, int childScope)
    {
        var exact = attempt.Question.TargetDefinitions;
        if (exact == null) return false;
        var parents = exact.Where(r => r.Id == parent && r.ScopeVersion == parentScope).ToArray();
        var children = exact.Where(r => r.Id == child && r.ScopeVersion == childScope).ToArray();
        return parents.Length == 1 && parents[0].Kind == RecordKind.Concept
            && children.Length == 1 && children[0].Kind == RecordKind.Rule
            // The relationship is stored on the child.
            && children[0].Related.Contains(parent);
    }


    /// <summary>
    /// Returns the keys of WeaknessParentMap built from the same inputs, which drops the child each
    /// parent maps to.
    /// </summary>
    public static System.Collections.Generic.HashSet<(string id, int scope)> WeaknessParents(
        ReportSnapshot report, System.Collections.Generic.IEnumerable<Evidence> rawEvidence,
        System.Collections.Generic.IEnumerable<Attempt> attempts,
        System.Collections.Generic.IEnumerable<CatalogueRecord> definitions,
        System.Func<TargetReport, bool>? candidate = null)
    {
        var result = new System.Collections.Generic.HashSet<(string id, int scope)>();
        foreach (var key in WeaknessParentMap(
            report, rawEvidence, attempts, definitions, candidate).Keys)
            result.Add(key);
        return result;
    }

    /// <summary>Maps a prerequisite identity to its proven, independently
    /// exercised child identity inside the same logged constituent.</summary>
    public static System.Collections.Generic.Dictionary<(string id, int scope), (string id, int scope)>
        WeaknessParentMap(
        ReportSnapshot report, System.Collections.Generic.IEnumerable<Evidence> rawEvidence,
        System.Collections.Generic.IEnumerable<Attempt> attempts,
        System.Collections.Generic.IEnumerable<CatalogueRecord> definitions,
        System.Func<TargetReport, bool>? candidate = null)
    {
        // With no candidate filter given, a target qualifies when it has errors and is not marked
        // as reliable use.
        candidate ??= t => t.Errors > 0 && !t.ReliableUse;
        // Ids that occur more than once are left out of these lookups rather than resolved to one
        // entry. Any component that names such an evidence id or attempt id later makes Signature
        // return null.
        var raw = rawEvidence.GroupBy(e => e.Id).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single(), System.StringComparer.Ordinal);
        var attemptsById = attempts.GroupBy(a => a.Id).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single(), System.StringComparer.Ordinal);
        var records = definitions.ToArray();
        var result = new System.Collections.Generic.Dictionary<(string,int),(string,int)>();
        // Only independent targets that pass the filter can serve as parent or child, each target
        // and scope pair once.
        var anchors = report.Targets.Where(t => t.Independent && candidate(t))
            .Select(t => (t.TargetId, t.ScopeVersion)).Distinct().ToArray();
        // Builds one encoded string per component of each independent evidence entry for the
        // target. An entry without ComponentIds counts as its own single component. The units
        // listed are those whose targets match this id and scope and the entry's facet, channel,
        // pool and elicitation, and that no exposure of the attempt lists. The units are filtered
        // by this target's id, so a parent and a child match only when the same units carry both.
        string[]? Signature(string id, int scope)
        {
            var values = new System.Collections.Generic.List<string>();
            foreach (var entry in report.Evidence.Where(e =>
                e.TargetId == id && e.ScopeVersion == scope && e.Independent))
            foreach (var component in entry.ComponentIds ?? [entry.Id])
            {
                if (!raw.TryGetValue(component, out var realised)
                    || !attemptsById.TryGetValue(realised.AttemptId, out var attempt)) return null;
                var units = attempt.Question.Parts.SelectMany(p => p.Units.Select(u => (p.Id, u)))
                    .Where(x => x.u.Targets.Any(t => t.Id == id && t.ScopeVersion == scope
                        && t.Facet == entry.Facet && t.Channel == entry.Channel
                        && t.Pool == entry.Pool && t.Elicitation == entry.Elicitation)
                        && !attempt.Exposures.Any(h => h.Units.Contains(x.u.Id)))
                    .OrderBy(x => x.Item1, System.StringComparer.Ordinal)
                    .ThenBy(x => x.u.Id, System.StringComparer.Ordinal)
                    .Select(x => new { Part = x.Item1, Unit = x.u.Id }).ToArray();
                // Null here, as with an unresolved component, makes the whole target unusable for
                // matching.
                if (units.Length == 0) return null;
                values.Add(Wire.Encode(new { task = realised.AttemptId, units,
                    entry.Facet, entry.Channel, entry.Pool, entry.Elicitation,
                    quality = realised.Quality,
                    mistakes = realised.Mistakes.OrderBy(m => m, System.StringComparer.Ordinal).ToArray(),
                    used = realised.WasDue, dynamic = realised.Unfamiliar }));
            }
            // Sorting makes the comparison independent of evidence order. A target with no
            // independent evidence yields an empty array, which the parent check skips.
            return values.OrderBy(v => v, System.StringComparer.Ordinal).ToArray();
        }
        foreach (var parent in anchors.Where(a => records.Any(r => r.Id == a.TargetId
            && r.ScopeVersion == a.ScopeVersion && r.Kind == RecordKind.Concept)))
        {
            var parentSignature = Signature(parent.TargetId, parent.ScopeVersion);
            if (parentSignature == null || parentSignature.Length == 0) continue;
            // A child is any other anchor with a Rule definition whose Related ids contain the
            // parent id.
            foreach (var child in anchors.Where(c => c != parent
                && records.Any(r => r.Id == c.TargetId && r.ScopeVersion == c.ScopeVersion
                    && r.Kind == RecordKind.Rule
                    && r.Related.Contains(parent.TargetId))))
            {
                var childSignature = Signature(child.TargetId, child.ScopeVersion);
                // The signatures must match element by element, so a child with one extra or one
                // differing component does not match.
                if (childSignature == null || !parentSignature.SequenceEqual(childSignature)) continue;
                // Every attempt id behind the parent's evidence, independent or not, must resolve
                // and pin the pair. An id missing from the raw lookup becomes null and fails the
                // check. The first child that passes is kept and later children are not tried.
                if (report.Evidence.Where(e => e.TargetId == parent.TargetId
                        && e.ScopeVersion == parent.ScopeVersion)
                    .SelectMany(e => e.ComponentIds ?? [e.Id])
                    .Select(id => raw.TryGetValue(id, out var evidence) ? evidence?.AttemptId : null)
                    .Distinct().ToArray()
                    .All(id => id != null && attemptsById.TryGetValue(id, out var attempt)
                    && PinnedRelationship(attempt,
                        parent.TargetId, parent.ScopeVersion, child.TargetId, child.ScopeVersion)))
                { result[parent] = child; break; }
            }
        }
        return result;
    }

    /// <summary>Returns the rows with duplicated prerequisite rows removed.</summary>
    public static AssessableOpportunity[] Analytics(
        AssessableOpportunity[] rows,
        System.Collections.Generic.IReadOnlyDictionary<(string id, int scope), CatalogueRecord> records,
        System.Collections.Generic.IReadOnlyDictionary<string, Attempt> attempts)
    {
        // Rows differ in group only by identity, facet, channel, pool, elicitation, independence
        // and mode. Daily and Focused rows for the same key fall into one group keyed as Daily.
        var groups = rows.GroupBy(o => (o.TargetId, o.ScopeVersion, o.Facet, o.Channel,
            o.Pool, o.Elicitation, o.Independent,
            // Daily and focused exposures are grouped together.
            // Other modes remain separate.
            Mode: o.Mode is LearningMode.Daily or LearningMode.Focused ? LearningMode.Daily : o.Mode)).ToArray();
        // Encodes every row field that affects scoring, with mistakes and parts sorted, then sorts
        // the strings. Two groups compare equal only when their rows correspond one to one.
        string[] Signature(System.Collections.Generic.IEnumerable<AssessableOpportunity> group) =>
            group.Select(o => Wire.Encode(new { attempt = o.AttemptId, task = o.TaskId,
                state = o.State, quality = o.Quality,
                mistakes = o.Mistakes.OrderBy(m => m, System.StringComparer.Ordinal).ToArray(),
                correlated = o.Correlated, eligible = o.Eligible, group = o.GroupEligible,
                repair = o.IsRepair, weight = o.Weight, due = o.WasDue,
                transfer = o.Transfer, rq = o.RetentionQualified,
                parts = o.Parts.Select(w => new { w.PartId, w.UnitId })
                    .OrderBy(x => x.PartId, System.StringComparer.Ordinal)
                    .ThenBy(y => y.UnitId, System.StringComparer.Ordinal).ToArray() }))
                .OrderBy(v => v, System.StringComparer.Ordinal).ToArray();
        // Collects the Id of each row to drop.
        var remove = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var prerequisite in groups)
        {
            if (!records.TryGetValue((prerequisite.Key.TargetId,
                    prerequisite.Key.ScopeVersion), out var p)
                || p.Kind != RecordKind.Concept) continue;
            var signature = Signature(prerequisite);
            foreach (var child in groups)
            {
                // A child group must share every grouping field except the target identity. Its
                // record must be a Rule that lists the prerequisite, and its signature must equal
                // the prerequisite's.
                if (child.Key.Facet != prerequisite.Key.Facet
                    || child.Key.Channel != prerequisite.Key.Channel
                    || child.Key.Pool != prerequisite.Key.Pool
                    || child.Key.Elicitation != prerequisite.Key.Elicitation
                    || child.Key.Independent != prerequisite.Key.Independent
                    || child.Key.Mode != prerequisite.Key.Mode
                    || !records.TryGetValue((child.Key.TargetId,
                        child.Key.ScopeVersion), out var childTarget)
                    || childTarget.Kind != RecordKind.Rule
                    || !childTarget.Related.Contains(p.Id)
                    || !signature.SequenceEqual(Signature(child))) continue;
                // Each row's owning attempt must be found and must pin the pair. The whole
                // prerequisite group is then removed, and the search stops at the first matching
                // child.
                if (prerequisite.All(o => attempts.TryGetValue(o.AttemptId, out var owner)
                    && PinnedRelationship(owner,
                        p.Id, p.ScopeVersion,
                        childTarget.Id, childTarget.ScopeVersion))) {
                    foreach (var o in prerequisite) remove.Add(o.Id);
                    break;
                }
            }
        }
        // Keeps the surviving rows in input order. Filtering is by row Id, so any row sharing an
        // Id with a removed row is dropped too.
        return rows.Where(o => !remove.Contains(o.Id)).ToArray();
    }
}
