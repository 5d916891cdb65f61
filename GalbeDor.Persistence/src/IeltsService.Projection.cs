/*
 * Builds two read-only views for the IELTS service. The import preview sorts each incoming content
 * row against the stored rows and collects validation, ledger-patch, collision and quality
 * findings. The profile projection is rebuilt from the event log and kept in the shared
 * Projections cache. When the cache has an entry, only events past its last sequence are read and
 * folded into the cached attempts, assessments, evidence, hint balance and milestones. The cache
 * is written only outside a database transaction, and a full rebuild is cached only if the profile
 * revision did not move meanwhile.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalbeDor;
using Microsoft.EntityFrameworkCore;

namespace GalbeDor.Persistence;

public sealed partial class IeltsService
{
    /// <summary>
    /// Rows are sorted by key first, then by id. Example: the newest stored version of an id is 4;
    /// a new key at version 3 is stale, and one at version 5 is an upgrade. The preview allows
    /// import only when there are no content errors and no stale entries.
    /// </summary>
    public async Task<ImportPreview> PreviewAsync(ContentBundle bundle, CancellationToken ct)
    {
        var current = await Content(ct);
        var existing = await _ctx.IeltsContent.AsNoTracking().ToArrayAsync(ct);
        var incoming = ContentRows(bundle).ToArray();
        var create = new List<string>(); var upgrade = new List<string>(); var same = new List<string>(); var stale = new List<string>();
        foreach (var row in incoming)
        {
            // SingleOrDefault throws if two stored rows share a key.
            var exact = existing.SingleOrDefault(x => x.Key == row.Key);
            if (exact is not null) { if (exact.Hash == row.Hash) same.Add(row.Key); else stale.Add($"{row.Key}: same version, different content"); continue; }
            var latest = existing.Where(x => x.Id == row.Id).MaxBy(x => x.Version);
            if (latest is null) create.Add(row.Key); else if (row.Version <= latest.Version) stale.Add($"{row.Key}: stale version"); else upgrade.Add(row.Key);
        }
        var contentErrors = ContentValidator.Validate(bundle);
        // A record counts as changed if it is new to the catalogue or if its encoded form differs
        // from the current record with the same id.
        var changed = bundle.Records.Where(r => current.Records.SingleOrDefault(s => s.Id == r.Id) is CatalogueRecord old
            ? Wire.Encode(old) != Wire.Encode(r) : true).ToArray();
        // Any change needs a schema-1 ledger-patch that targets the current ledger id and base
        // hash and has a GUID id. If that fails, one error covers all changes and the per-record
        // checks are skipped.
        if (changed.Length > 0
            && (bundle.LedgerPatch is not { SchemaVersion: 1, Type: "ledger-patch", LedgerId: var ledger, BaseHash: var basePatch, Id: var patchId }
                || ledger != current.Id || basePatch != current.BaseHash || !Guid.TryParse(patchId, out _)))
            contentErrors = [.. contentErrors, "ledgerPatch: shared registry changes require a versioned patch against the current ledger identity and hash."];
        else
            foreach (var r in changed)
            {
                var old = current.Records.SingleOrDefault(x => x.Id == r.Id);
                // The `!` holds because this branch runs only when the patch matched, or when
                // nothing changed and the loop body never runs.
                var ops = bundle.LedgerPatch!.Operations.Where(o => o.TargetId == r.Id).ToArray();
                if (ops.Length != 1) { contentErrors = [.. contentErrors, $"ledgerPatch.{r.Id}: declare exactly one registry operation."]; continue; }
                var o = ops[0];
                // Records new to the catalogue expect version 0 and scope version 0.
                if (o.ExpectedVersion != (old?.Version ?? 0) || o.ExpectedScopeVersion != (old?.ScopeVersion ?? 0)
                    || Wire.Encode(o.Proposed) != Wire.Encode(r) || string.IsNullOrWhiteSpace(o.Reason))
                    contentErrors = [.. contentErrors, $"ledgerPatch.{r.Id}: expected versions, proposal or reason do not match."];
                if (o.Operation is not ("add" or "revise" or "retire" or "rename" or "split" or "merge"))
                    contentErrors = [.. contentErrors, $"ledgerPatch.{r.Id}: unsupported operation."];
                if (o.MigrationEffect is not ("preserve-scope" or "new-scope-unknown" or "new-identity-unknown"))
                    contentErrors = [.. contentErrors, $"ledgerPatch.{r.Id}: migration effect must preserve compatible scope or leave a new scope/identity unknown."];
                // Example: changing the scope version from 2 to 3 passes only with
                // new-scope-unknown. Changing it from 2 to 1 always fails.
                if (old is not null && r.ScopeVersion != old.ScopeVersion && (r.ScopeVersion <= old.ScopeVersion || o.MigrationEffect != "new-scope-unknown"))
                    contentErrors = [.. contentErrors, $"ledgerPatch.{r.Id}: substantive scope revisions must increase scope and start unknown."];
                if (o.Operation is "split" or "merge" && o.MigrationEffect == "preserve-scope")
                    contentErrors = [.. contentErrors, $"ledgerPatch.{r.Id}: split/merge cannot copy mastery to changed identities."];
            }
        // Each published item is validated again on its own, with forms cleared. Repeated messages
        // are removed later by Distinct.
        foreach (var q in bundle.Items.Where(q => q.Status == ReviewStatus.Published))
            contentErrors = [.. contentErrors, .. ContentValidator.Validate(bundle with { Items = [q], Forms = [] }, true)];
        // A base-hash mismatch only counts when something would be created or upgraded.
        if (create.Count + upgrade.Count > 0 && bundle.BaseHash != current.BaseHash)
            stale.Add("baseHash: the catalogue changed; compare and export a fresh baseline.");

        var fingerprints = existing.Select(x => (x.Id, Fingerprint(x))).ToArray();
        // A row is flagged when its fingerprint matches a stored row under a different id. Flags
        // are reported but do not block import.
        var collisions = incoming.Select(r => (r.Key, r.Id, Fingerprint(r)))
            .Where(r => fingerprints.Any(x => x.Id != r.Id && x.Item2 == r.Item3))
            .Select(r => $"{r.Key}: matching content under another identity; review before importing").ToArray();
        var changedIds = create.Concat(upgrade).ToHashSet(StringComparer.Ordinal);
        var audits = ContentQuality.Check(bundle.Items.Where(q => q.Status == ReviewStatus.Published)).Select(w => w.ToString()).ToArray();
        return new(current.BaseHash, bundle.BaseHash, create.ToArray(), upgrade.ToArray(), same.ToArray(), stale.ToArray(),
            contentErrors.Distinct().ToArray(), collisions, contentErrors.Length == 0 && stale.Count == 0, audits);
    }

    /// <summary>
    /// Returns null if the profile is missing or the actor cannot read it. If the cached revision
    /// still matches, the cached projection is returned with the fresh profile row and no event
    /// query.
    /// </summary>
    public async Task<ProfileProjection?> ProjectionAsync(Guid id, CancellationToken ct, Actor? actor = null)
    {
        var profile = await _ctx.IeltsProfiles.AsNoTracking().SingleOrDefaultAsync(p => p.Id == id, ct);
        if (profile is null || !CanRead(actor, profile)) return null;
        Projections.TryGetValue(id, out var cached);
        if (cached?.Profile.Revision == profile.Revision) return cached with { Profile = profile };
        // Query only the sequence suffix since the cached projection.
        var watermark = cached?.Events.LastOrDefault()?.Sequence ?? 0;
        // With no cache entry the watermark is 0, so the whole history is read.
        var upstream = await _ctx.IeltsEvents.AsNoTracking().Where(e => e.ProfileId == id && e.Sequence > watermark).OrderBy(e => e.Sequence).ToArrayAsync(ct);
        if (cached is not null && upstream.Length == 0)
        {
            // No new events, so only the profile row in the cached entry is refreshed.
            if (_ctx.Database.CurrentTransaction is null) Projections[id] = cached with { Profile = profile };
            return cached with { Profile = profile };
        }
        IeltsEvent[] events = cached is null ? upstream : [.. cached.Events, .. upstream];

        var attempts = (cached?.Attempts ?? []).ToDictionary(a => a.Id);
        // A later submission with the same attempt id replaces the earlier one.
        foreach (var e in upstream.Where(e => e.Kind == "submitted")) { var attempt = Wire.Decode<Attempt>(e.Payload); attempts[attempt.Id] = attempt; }
        var grades = (cached?.Assessments ?? []).ToDictionary(a => a.AttemptId);
        var changed = new HashSet<string>();
        // A grade replaces the stored one only if its revision is strictly higher. The changed set
        // marks attempts whose evidence must be worked out again.
        foreach (var e in upstream.Where(e => e.Kind == "assessed")) { var g = Wire.Decode<Assessment>(e.Payload); if (!grades.TryGetValue(g.AttemptId, out var old) || old.Revision < g.Revision) { grades[g.AttemptId] = g; changed.Add(g.AttemptId); } }
        // Evidence for changed attempts is dropped and observed again. A grade whose attempt is
        // unknown yields no evidence.
        var evidence = (cached?.Evidence ?? []).Where(x => !changed.Contains(x.AttemptId)).Concat(changed.Where(attempts.ContainsKey).SelectMany(x => AssessmentEngine.Observe(attempts[x], grades[x]))).ToArray();
        // Example: a cached balance of 5 plus wallet deltas of -1 and +3 gives 7.
        var balance = (cached?.HintBalance ?? IeltsLearningPolicy.InitialHintCredits) + upstream.Where(e => e.Kind == "wallet").Sum(e => Wire.Decode<WalletChange>(e.Payload).Delta);
        var milestones = (cached?.Milestones ?? []).Concat(upstream.Where(e => e.Kind == "milestone").Select(e => Wire.Decode<Milestone>(e.Payload).Id)).ToArray();
        // The review schedule is replayed from all the evidence on every rebuild.
        var projection = new ProfileProjection(profile, balance, [.. attempts.Values], [.. grades.Values], evidence, ReviewScheduler.Replay(evidence), milestones, events);
        if (_ctx.Database.CurrentTransaction is null)
        {
            // If another write raised the revision during the rebuild, the projection is returned
            // but not cached.
            var current = await _ctx.IeltsProfiles.AsNoTracking().Where(p => p.Id == id).Select(p => p.Revision).SingleAsync(ct);
            // The cache holds at most 8 profiles. When it is full and this id is new, whichever
            // key enumerates first is evicted.
            if (current == profile.Revision) { if (Projections.Count >= 8 && !Projections.ContainsKey(id)) Projections.TryRemove(Projections.Keys.First(), out _); Projections[id] = projection; }
        }
        return projection;
    }
}
