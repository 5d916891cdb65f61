/*
 * Validates model-produced assessments against a submitted attempt, and serves a profile's
 * notebook and conversation history from its stored event rows. The read methods first call
 * Authorized, which only asks whether the profile exists and whether the actor owns it or holds
 * scope over it. Denied reads return null or an empty result. Notes and conversations are
 * projections: legacy "note", "assistant" and "chat" rows are turned into the current record
 * shapes on read, and a higher note revision supersedes a lower one. SaveNote is the only method
 * here that writes, inside a serializable transaction keyed by an operation id.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalbeDor;
using Microsoft.EntityFrameworkCore;

namespace GalbeDor.Persistence;

public sealed partial class IeltsService
{
    /// <summary>
    /// Returns null when the judgments fit the attempt, and otherwise a message for the first rule
    /// broken. Checks stop at the first failure, so their order decides which message is reported.
    /// </summary>
    public static string? ValidateAssessment(Attempt attempt, UnitJudgment[] units)
    {
        if (units is null || units.Any(g => g is null || g.Mistakes is null || g.Evidence is null || g.Explanation is null))
        {
            return "Assessment judgments and their evidence, mistakes and explanations are required.";
        }
        // Each answer must name a different part of the attempt's question and must carry text.
        // For example, two answers on one part give 1 distinct id against a length of 2, and the
        // check fails.
        if (attempt.Answers.Select(a => a.PartId).Distinct().Count() != attempt.Answers.Length
            || attempt.Answers.Any(a => a.Text is null || attempt.Question.Parts.All(p => p.Id != a.PartId)))
        {
            return "Assessment answers must identify distinct submitted question parts.";
        }
        // Only units of parts that received an answer are eligible, so the units of an unanswered
        // part must not be judged.
        var eligible = attempt.Question.Parts.Where(p => attempt.Answers.Any(a => a.PartId == p.Id))
            .SelectMany(p => p.Units).ToArray();
        // Judgment unit ids must be distinct and must equal the eligible set in both directions:
        // no eligible unit is missing and no extra unit is present.
        if (units.Select(u => u.UnitId).Distinct().Count() != units.Length
            || eligible.Any(u => units.All(g => g.UnitId != u.Id))
            || units.Any(g => eligible.All(u => u.Id != g.UnitId)))
        {
            return "Assessment must cover exactly the submitted rubric units.";
        }
        foreach (var g in units)
        {
            // Quality is optional. When it is present it must lie within 0..1, and NaN or infinity
            // is rejected before any later comparison relies on it.
            if (g.Quality is { } q && (!double.IsFinite(q) || q < 0 || q > 1))
            {
                return "Quality must be finite and within 0..1.";
            }
            if (g.State is not ("accepted" or "pending" or "disputed"))
            {
                return "Unsupported assessment state.";
            }
            // Together with the next check: an accepted judgment needs a quality, while pending or
            // disputed ones carry neither a quality nor mistakes. Mistake codes therefore only
            // appear on accepted judgments.
            if ((g.State == "accepted" && g.Quality is null) || (g.Observable && string.IsNullOrWhiteSpace(g.Evidence)))
            {
                return "Accepted quality and observable response evidence are required.";
            }
            if (g.State != "accepted" && (g.Quality is not null || g.Mistakes.Length != 0))
            {
                return "Unconfirmed judgments cannot supply confirmed quality or mistake codes.";
            }
            // Positive credit and mistakes both need observable evidence. A mistake alongside
            // quality 1 is refused, while quality 0 without evidence is allowed for an
            // unobservable unit.
            if (g.Quality is > 0 && !g.Observable)
            {
                return "An unobservable capability cannot earn positive quality credit.";
            }
            if (g.Mistakes.Length > 0 && (!g.Observable || g.Quality is 1))
            {
                return "Confirmed mistakes require observable evidence and cannot contradict full-quality credit.";
            }
            if (g.Mistakes.Distinct(StringComparer.Ordinal).Count() != g.Mistakes.Length)
            {
                return "Mistake codes must be distinct.";
            }
            // Single assumes each unit id belongs to exactly one part. The owning part has an
            // answer because the unit passed the eligibility check, so the Text looked up on the
            // next line is not null.
            var owner = attempt.Question.Parts.Single(p => p.Units.Any(u => u.Id == g.UnitId));
            var answerText = attempt.Answers.Single(a => a.PartId == owner.Id).Text!;
            // PartId is optional. When given, it only has to agree with the owner found from the
            // unit.
            if (g.PartId is not null && g.PartId != owner.Id)
            {
                return "Judgment part identity must match its rubric unit's owning part.";
            }
            // Containment is ordinal and case-sensitive, so the evidence must appear character for
            // character in this part's answer, not in another part's.
            if (g.Observable && !answerText.Contains(g.Evidence, StringComparison.Ordinal))
            {
                return "Observable evidence must quote an exact span from the rubric unit's own submitted answer.";
            }
            if ((g.EvidenceStart is null) != (g.EvidenceLength is null))
            {
                return "Evidence start and length must be supplied together.";
            }
            // Comparing start with Length - length avoids overflowing start + length. For a
            // 10-character answer and length 3, start 7 is the last accepted start and start 8
            // fails. The span must then equal the evidence exactly.
            if (g.EvidenceStart is { } start && g.EvidenceLength is { } length
                && (start < 0 || length <= 0 || start > answerText.Length - length
                    || !answerText.AsSpan(start, length).SequenceEqual(g.Evidence.AsSpan())))
            {
                return "Evidence coordinates must identify the exact quoted span in the owning answer.";
            }
            // Allowed codes are the union of the mistake codes on the unit's targets. A target
            // without a mistake list contributes nothing.
            var allowed = eligible.Single(u => u.Id == g.UnitId).Targets
                .SelectMany(t => t.Mistakes ?? []).ToHashSet(StringComparer.Ordinal);
            if (g.Mistakes.Any(code => !allowed.Contains(code)))
            {
                return "An assessment cannot invent an active mistake code.";
            }
        }
        return null;
    }

    public async Task<CatalogueRecord[]> TargetDefinitions(Question question, CancellationToken ct = default)
    {
        // A record matches when one of the question's targets names it.
        return (await Content(ct)).Records.Where(r => question.Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets).Any(t => t.Id == r.Id)).ToArray();
    }

    /// <summary>
    /// Returns the newest summary for one conversation, or null when access is denied, none exists,
    /// it fails its identity check or it is outdated.
    /// </summary>
    public async Task<StoredConversationSummary?> ConversationSummary(Actor actor, Guid id, string conversationId,
        CancellationToken ct = default)
    {
        if (!await Authorized(actor, id, ct)) return null;
        // The JSON fragment is only a database-side prefilter. The decoded ConversationId is
        // compared exactly afterwards, because the fragment could match elsewhere in a payload.
        var summaryMatch = "\"conversationId\":\"" + conversationId + "\"";
        var e = (await _ctx.IeltsEvents.AsNoTracking()
            .Where(e => e.ProfileId == id && e.Kind == "conversation-summary" && e.Payload.Contains(summaryMatch))
            .OrderByDescending(e => e.Sequence).Take(1).ToArrayAsync(ct)).FirstOrDefault();
        var payload = e is null ? null : Wire.Decode<StoredConversationSummary>(e.Payload);
        if (payload is null || payload.ConversationId != conversationId) return null;
        // The row's id must equal the id derived from the profile and the summary's own source
        // ids; a row whose id does not follow from them is ignored.
        if (e!.Id != SummaryId(id, payload.SourceIds)) return null;
        // Any assessment recorded after the summary's time makes the summary outdated.
        if (await _ctx.IeltsEvents.AnyAsync(e => e.ProfileId == id && e.Kind == "assessed" && e.At > payload.At, ct)) return null;
        return payload;
    }

    /// <summary>
    /// Returns pinned notes first, then the rest by LastSeenAt, newest first. An unauthorized actor
    /// gets an empty array.
    /// </summary>
    public async Task<LearningNote[]> Notebook(Actor actor, Guid id, CancellationToken ct = default)
    {
        if (!await Authorized(actor, id, ct)) return [];
        var rows = await _ctx.IeltsEvents.AsNoTracking()
            .Where(e => e.ProfileId == id && (e.Kind == "learning-note" || e.Kind == "note"))
            .OrderBy(e => e.Sequence).ToArrayAsync(ct);
        return ProjectNotes(rows).OrderByDescending(n => n.Pinned).ThenByDescending(n => n.LastSeenAt).ToArray();
    }
    /// <summary>
    /// A migrated row may carry its former identity in legacyId. That id is used so that later
    /// revisions saved under it group with the legacy note.
    /// </summary>
    private static string LegacyIdentity(IeltsEvent e)
    {
        using var document = JsonDocument.Parse(e.Payload);
        return document.RootElement.TryGetProperty("legacyId", out var legacy) ? legacy.GetString() ?? e.Id : e.Id;
    }
    /// <summary>
    /// Rows must arrive in sequence order. Legacy "note" rows become revision-1 active user notes
    /// built from their text. Grouping keeps the highest revision per id: a legacy note and a
    /// revision-2 learning-note with the same id collapse to revision 2. On equal revisions, MaxBy
    /// keeps the earliest row.
    /// </summary>
    private static LearningNote[] ProjectNotes(IEnumerable<IeltsEvent> rows) => rows.Select(e => e.Kind == "note"
        ? new LearningNote(LegacyIdentity(e), 1, JsonElement.Parse(e.Payload).GetProperty("text").GetString() ?? "", "user", "active", false, null, 1, [], e.At, e.At, null, "ielts.note.v1")
        : Wire.Decode<LearningNote>(e.Payload)).GroupBy(n => n.Id).Select(g => g.MaxBy(n => n.Revision)!).ToArray();

    /// <summary>
    /// The scope check runs before the query, so the database sees it only as a constant.
    /// </summary>
    public async Task<bool> Authorized(Actor actor, Guid id, CancellationToken ct = default)
    {
        var scoped = HasProfileScope(actor, id);
        // Authorization needs only the durable owner/guardian identity. Routine
        // practice, assessment, chat and history reads must not materialize or
        // rewrite the retained aggregate.
        return await _ctx.IeltsProfiles.AsNoTracking()
            .AnyAsync(p => p.Id == id && (p.OwnerId == actor.Id || scoped), ct);
    }

    public async Task<Outcome<LearningNote>> SaveNote(Actor actor, Guid profileId, NoteRequest request,
        CancellationToken ct = default)
    {
        // The operation id must be a Guid, the text must be non-blank and at most 8000 characters
        // before trimming, and the status must be one of four values.
        if (!Guid.TryParse(request.OperationId, out _) || string.IsNullOrWhiteSpace(request.Text) || request.Text.Length > 8000
            || request.Status is not ("active" or "resolved" or "dismissed" or "hypothesis"))
        {
            return Outcome<LearningNote>.Fail("Use a valid operation, note and status.", "invalid");
        }
        // Every early return below leaves without committing, so disposing the transaction rolls
        // it back. The profile is loaded tracked because its Revision is increased later.
        await using var tx = await _ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var profile = await _ctx.IeltsProfiles.SingleOrDefaultAsync(p => p.Id == profileId, ct);
        if (profile is null || !CanRead(actor, profile)) return Outcome<LearningNote>.Fail("Profile access denied.", "forbidden");
        // The hash covers the actor, the profile and the whole request. A retry with the same
        // operation id replays the stored note only when all of these match, and any difference is
        // reported as a conflict.
        var hash = Wire.Hash(Wire.Encode(new { actor = actor.Id, profileId, request, schema = "notebook" }));
        var operation = await _ctx.IeltsOperations.AsNoTracking().SingleOrDefaultAsync(o => o.Id == request.OperationId, ct);
        if (operation is not null) return operation.ProfileId == profileId && operation.Hash == hash
            ? new(Wire.Decode<LearningNote>(operation.ResultJson)) : Outcome<LearningNote>.Fail("Operation identity conflict.", "conflict");
        var notes = await Notebook(actor, profileId, ct);
        var old = notes.SingleOrDefault(n => n.Id == request.Id);
        // Optimistic concurrency: an edit must quote the note's current revision, and a new note
        // must quote 0. A note at revision 3 edited with ExpectedRevision 3 becomes revision 4,
        // while ExpectedRevision 2 is refused.
        if ((request.Id is not null && (old is null || old.Revision != request.ExpectedRevision))
            || (request.Id is null && request.ExpectedRevision != 0)) return Outcome<LearningNote>.Fail("The note changed. Refresh its history before editing.", "conflict");
        var state = await Read(actor, profileId, ct);
        var ids = request.EvidenceIds ?? [];
        // Every cited evidence id must exist in this profile's state. A null or empty list passes.
        if (ids.Any(e => state.Evidence.All(x => x.Id != e))) return Outcome<LearningNote>.Fail("A note cannot cite evidence outside this profile.", "invalid");
        // A target must match one catalogue record on both its id and its scope version.
        if (request.TargetId is not null && (await Content(ct)).Records.All(r => r.Id != request.TargetId || r.ScopeVersion != request.ScopeVersion))
            return Outcome<LearningNote>.Fail("Unknown target or scope.", "invalid");
        var now = Now;
        // A new note gets a 32-digit hexadecimal Guid as its id. An edit keeps its id and creation
        // time.
        var id = old?.Id ?? Guid.NewGuid().ToString("N");
        var note = new LearningNote(id, (old?.Revision ?? 0) + 1, request.Text.Trim(), "user", request.Status,
            request.Pinned, request.TargetId, request.ScopeVersion, ids, old?.CreatedAt ?? now, now, null, "ielts.note.v1");

        // The event, the profile revision and the operation record are saved in one SaveChanges
        // inside the transaction, so a replay finds the operation only when the note was stored.
        AddEvent(profileId, "learning-note", note);
        profile.Revision++;
        _ctx.IeltsOperations.Add(new()
        {
            Id = request.OperationId, ProfileId = profileId, Hash = hash,
            ResultJson = Wire.Encode(note), At = Now
        });
        await _ctx.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new(note);
    }

    /// <summary>
    /// Pages backwards from a cursor through one conversation and returns its messages oldest
    /// first.
    /// </summary>
    public async Task<ConversationPage> Conversation(Actor actor, Guid id, string conversationId = "general",
        long? before = null, int take = 40, CancellationToken ct = default)
    {
        if (!await Authorized(actor, id, ct)) return new([], null);
        take = Math.Clamp(take, 1, 100);
        var match = "\"conversationId\":\"" + conversationId + "\"";
        // Only ids of the form "task:<id>" can match legacy assistant and chat rows. Any other id
        // gets a placeholder task id, and the exact check below rejects such rows anyway.
        var taskId = conversationId.StartsWith("task:", StringComparison.Ordinal) ? conversationId[5..] : "not-a-task";
        var taskMatch = "\"taskId\":\"" + taskId + "\"";
        var query = _ctx.IeltsEvents.AsNoTracking().Where(e => e.ProfileId == id
            && ((e.Kind == "conversation" && e.Payload.Contains(match))
            || ((e.Kind == "assistant" || e.Kind == "chat") && e.Payload.Contains(taskMatch))));
        if (before is not null) query = query.Where(e => e.Sequence < before.Value);
        // One extra row is read to learn whether older rows remain.
        var rows = await query.OrderByDescending(e => e.Sequence).Take(take + 1).ToArrayAsync(ct);
        var result = new List<(long Sequence, ConversationMessage Message)>();
        foreach (var e in rows)
        {
            if (e.Kind == "conversation")
            {
                var message = Wire.Decode<ConversationMessage>(e.Payload);
                if (message.ConversationId == conversationId) result.Add((e.Sequence, message));
                continue;
            }
            using var document = JsonDocument.Parse(e.Payload);
            var root = document.RootElement;
            var migratedTaskId = root.TryGetProperty("taskId", out var task) ? task.GetString() : null;
            if ("task:" + migratedTaskId != conversationId) continue;
            if (e.Kind == "assistant")
            {
                // A legacy assistant row can expand into two messages, the question and the reply,
                // sharing the row's sequence and time. The question's id gets ":user" appended so
                // the two ids differ.
                if (root.TryGetProperty("question", out var question)) result.Add((e.Sequence,
                    new(LegacyIdentity(e) + ":user", conversationId, "user",
                        question.GetString() ?? "", e.At, "legacy", null, "ielts.conversation.v1")));
                result.Add((e.Sequence, new(LegacyIdentity(e), conversationId, "assistant",
                    root.GetProperty("text").GetString() ?? "", e.At,
                    root.TryGetProperty("source", out var source) ? source.GetString() ?? "legacy" : "legacy",
                    null, "ielts.conversation.v1")));
            }
            else result.Add((e.Sequence, new(LegacyIdentity(e), conversationId, "user",
                root.GetProperty("text").GetString() ?? "", e.At, "legacy", null,
                "ielts.conversation.v1")));
        }
        // Selection is by sequence, not by message count, so every message at the cutoff sequence
        // is kept. With take 2 and rows 9 (question and reply), 8 and 7, both messages of 9 are
        // returned and the cursor is 9.
        var newest = result.OrderByDescending(x => x.Sequence).Take(take).ToArray();
        var min = newest.Select(x => x.Sequence).DefaultIfEmpty(long.MaxValue).Min();
        var selected = result.Where(x => x.Sequence >= min).OrderBy(x => x.Sequence).ToArray();
        // An assistant message is relabeled with NotAnAnswerSource, not dropped, when its request
        // completed as failed or superseded or when its text matches IsLegacyNonAnswer.
        var failed = await FailedRequests(id, selected.Where(x => x.Message.Role == "assistant")
            .Select(x => x.Message.RequestId), ct);
        var messages = selected.Select(x => x.Message.Role == "assistant"
            && ((x.Message.RequestId is not null && failed.Contains(x.Message.RequestId))
            || IsLegacyNonAnswer(x.Message.Text)) ? x.Message with { Source = NotAnAnswerSource } : x.Message).ToArray();
        // A cursor is returned only when more rows were read than asked for: the lowest returned
        // sequence, or the lowest row read when no entry was left out. The next page uses
        // before=cursor and reads strictly lower sequences.
        return new(messages, rows.Length <= take ? null : result.Count <= take ? rows[^1].Sequence : selected.Min(x => x.Sequence));
    }

    /// <summary>
    /// Ordinal substring match against any entry of LegacyNonAnswers.
    /// </summary>
    public static bool IsLegacyNonAnswer(string text) => LegacyNonAnswers.Any(t => text.Contains(t, StringComparison.Ordinal));

    /// <summary>
    /// Returns those of the given request ids that have a completion event with status failed or
    /// superseded.
    /// </summary>
    private async Task<HashSet<string>> FailedRequests(Guid id, IEnumerable<string?> requestIds, CancellationToken ct)
    {
        var ids = requestIds.Where(i => i is not null).Distinct().ToArray();
        // With no ids, the event query is skipped.
        if (ids.Length == 0) return [];
        // All completion payloads for the profile are loaded and parsed in memory, because the
        // request id is inside the JSON.
        var rows = await _ctx.IeltsEvents.AsNoTracking().Where(e => e.ProfileId == id && e.Kind == "continelle.completed")
            .Select(e => e.Payload).ToArrayAsync(ct);
        var failed = new HashSet<string>();
        foreach (var payload in rows)
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            var requestId = root.TryGetProperty("requestId", out var actual) ? actual.GetString() : null;
            var status = root.TryGetProperty("status", out var s) ? s.GetString() : null;
            if (requestId is not null && ids.Contains(requestId) && status is "failed" or "superseded") failed.Add(requestId);
        }
        return failed;
    }

    /// <summary>
    /// Returns task rows by id for an authorized actor, limited to tasks of that profile. No ids or
    /// denied access give an empty array.
    /// </summary>
    public async Task<IeltsTask[]> TasksForHistory(Actor actor, Guid id, string[] taskIds, CancellationToken ct = default)
    {
        if (taskIds.Length == 0 || !await Authorized(actor, id, ct)) return [];
        // The profile's own task rows for the given ids; an id that is not a Guid matches none.
        var wanted = taskIds.Select(t => Guid.TryParse(t, out var g) ? g : Guid.Empty).ToArray();
        return await _ctx.IeltsTasks.AsNoTracking().Where(t => t.ProfileId == id && wanted.Contains(t.Id)).ToArrayAsync(ct);
    }
}
