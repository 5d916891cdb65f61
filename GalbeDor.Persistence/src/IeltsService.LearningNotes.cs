/*
 * Records guide reads and keeps recurring-mistake learning notes for one profile in step with its
 * statistics report, writing appended events inside serializable transactions.
 * GenerateLearningNotes builds the set of notes the report calls for, compares it with the
 * existing notebook, and writes new note revisions only where something differs. It supersedes
 * notes the report no longer supports, then bumps the profile revision and saves.
 */
using System.Data;
using GalbeDor;
using Microsoft.EntityFrameworkCore;

namespace GalbeDor.Persistence;

public sealed partial class IeltsService
{
    /// <summary>
    /// Caps distinct known targets recorded per call; with 45 valid targets only the first 30 are
    /// written.
    /// </summary>
    const int guideReadLimit = 30;

    async Task RecordGuideReads(Actor actor, Guid id, string[] targets, CancellationToken ct)
    {
        // Empty input returns before the authorization check, and unauthorized callers get no
        // error and no write.
        if (targets.Length == 0 || !await Authorized(actor, id, ct)) return;
        var content = await Content(ct);
        // Distinct runs before Take so duplicates never use up the limit; ids absent from content
        // are dropped.
        var read = targets.Distinct()
            .Where(t => content.Records.Any(r => r.Id == t))
            .Take(guideReadLimit)
            .ToArray();
        if (read.Length == 0) return;
        await using var tx = await _ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        foreach (var target in read)
            AddEvent(id, "guide-read", target);
        await BumpRevision(id, ct); await _ctx.SaveChangesAsync(ct); await tx.CommitAsync(ct);
    }

    async Task GenerateLearningNotes(Guid id, Actor actor, CancellationToken ct)
    {
        var profile = await Read(actor, id, ct);
        if (profile is null) return;
        var report = Statistics.Report(profile.Evidence, new(), Now);
        var notebook = await Notebook(actor, id, ct);
        var content = await Content(ct);
        // Keeps one entry per target, scope version and mistake code, so each note id appears
        // once.
        var desired = report.Targets
            .SelectMany(t => t.RecurringMistakes.Select(code => new { Target = t, Code = code }))
            .GroupBy(x => new { variant = x.Target.TargetId, version = x.Target.ScopeVersion, mistake = x.Code })
            .Select(g => g.First())
            .ToArray();
        await using var tx = await _ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var changed = false;
        foreach (var v in desired)
        {
            var noteId = $"recurrence:{v.Target.TargetId}:{v.Target.ScopeVersion}:{v.Code}";
            var old = notebook.SingleOrDefault(n => n.Id == noteId);
            // User-authored or dismissed notes are never rewritten.
            if (old?.Source == "user" || old?.Status == "dismissed")
                continue;
            var evidence = report.Evidence.Where(e => e.Mistakes.Contains(v.Code) && e.TargetId == v.Target.TargetId && e.ScopeVersion == v.Target.ScopeVersion).ToArray();
            var latest = evidence.Max(e => e.At);
            // Skips notes already active, seen at or after the newest evidence, and holding the
            // same evidence ids in any order.
            if (old is not null && old.LastSeenAt >= latest && old.Status == "active" &&
                old.EvidenceIds.Order(StringComparer.Ordinal).SequenceEqual(evidence.Select(e => e.Id).Order(StringComparer.Ordinal)))
                continue;
            // The title comes from the mistake's content record, then the target's, then fixed
            // text.
            var title = content.Records.FirstOrDefault(r => r.Id == v.Code)?.Title ??
                content.Records.FirstOrDefault(r => r.Id == v.Target.TargetId)?.Title ?? "this distinction";
            // Revision goes up by one from the old note, while CreatedAt and Pinned carry over.
            AddEvent(id, "learning-note", new LearningNote(noteId, (old?.Revision ?? 0) + 1,
                "Review " + title.Replace("Check: ", "", StringComparison.OrdinalIgnoreCase) + ". Compare the linked examples, then try a new independent variant after a delay.",
                "confirmed-evidence", "active", old?.Pinned ?? false, v.Target.TargetId, v.Target.ScopeVersion,
                evidence.Select(e => e.Id).ToArray(), old?.CreatedAt ?? Now, latest, null, "ielts.note.v1"));
            changed = true;
        }
        // Active or needs-review system notes with no matching desired id are marked superseded.
        foreach (var old in notebook.Where(n => !desired.Any(v => n.Id == $"recurrence:{v.Target.TargetId}:{v.Target.ScopeVersion}:{v.Code}") &&
                                              (n.Status == "active" || n.Status == "needs-review") && n.Source != "user"))
        {
            AddEvent(id, "learning-note", old with { Revision = old.Revision + 1, Status = "superseded", LastSeenAt = Now });
            changed = true;
        }
        // Commits even when nothing changed, but saves and bumps the revision only after new
        // events.
        if (changed)
        {
            await BumpRevision(id, ct); await _ctx.SaveChangesAsync(ct);
        }
        await tx.CommitAsync(ct);
    }
}
