/*
 * Tracks AI requests against a learner profile as operation rows whose ResultJson holds an encoded
 * AiWork, together with the conversation, summary, note and preview events around them. BeginAi
 * creates a row in the "running" state or replays an existing one. AiRequest reads it back and
 * marks it failed when the profile cannot be read, and FinishAi writes the final state and reply
 * messages. BindProposalRevision stamps the stored proposals with the profile's current revision.
 * Most writes run inside serializable transactions, and writes that add profile events call
 * BumpRevision. Smaller helpers filter practice questions, pick recent targets, decode task
 * selections and build review and readiness reports.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalbeDor;
using Microsoft.EntityFrameworkCore;

namespace GalbeDor.Persistence;

public sealed partial class IeltsService
{
    /// <summary>
    /// Checks run in a fixed order: the GUID format of operationId, then profile access, then
    /// replay. A replayed id returns the stored work with Code "existing" only when both profile
    /// and hash match. The same id with a different profile or hash is a conflict, so retries are
    /// idempotent and id reuse is refused.
    /// </summary>
    public async Task<Outcome<AiWork>> BeginAi(
        Actor actor,
        Guid id,
        string operationId,
        string kind,
        string hash,
        string? userText = null,
        string conversationId = "general",
        CancellationToken ct = default)
    {
        // Hold the database-level profile witness through both reads and the
        // journal write; in-memory locks are invisible in offline/multi-process runs.
        if (!Guid.TryParse(operationId, out _))
            return Outcome<AiWork>.Fail("A GUID operation identity is required.", "invalid");
        // The transaction is opened only after the cheap format check, so a malformed id never
        // touches the database.
        await using var tx = await _ctx.Database.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        var profile = await _ctx
            .IeltsProfiles
            .AsNoTracking()
            .SingleOrDefaultAsync(p => p.Id == id, ct);
        if (profile is null || !CanRead(actor, profile))
            return Outcome<AiWork>.Fail(
                "Profile access denied.",
                "forbidden");
        var replay = await _ctx
            .IeltsOperations
            .AsNoTracking()
            .SingleOrDefaultAsync(
                o => o.Id == operationId,
                ct);
        // For example, a retry with the same id and hash gets the earlier work back, which is
        // still "running" if FinishAi has not run yet.
        if (replay is not null)
            return replay.ProfileId == id
                && replay.Hash == hash
                ? new(
                    Wire.Decode<AiWork>(
                        replay.ResultJson),
                    Code: "existing")
                : Outcome<AiWork>.Fail(
                    "Operation identity conflict.",
                    "conflict");
        var work = new AiWork(
            operationId,
            kind,
            "running",
            hash,
            Now,
            Now);
        // The journal row stores the initial "running" work, and that is what a later replay or
        // AiRequest decodes.
        _ctx.IeltsOperations.Add(new IeltsOperation {
            Id = operationId,
            ProfileId = id,
            Hash = hash,
            ResultJson = Wire.Encode(work),
            At = Now
        });
        // The user message id is operationId plus ":user", so each operation has at most one such
        // id.
        if (userText is not null)
            AddEvent(id,
                "conversation",
                new ConversationMessage(
                    operationId + ":user",
                    conversationId,
                    "user",
                    userText,
                    Now,
                    "learner",
                    operationId));
        try
        {
            await _ctx.SaveChangesAsync(ct);
            // The revision is bumped only when a conversation event was added, and only after
            // SaveChanges has succeeded.
            if (userText is not null)
                await BumpRevision(id, ct);
            await tx.CommitAsync(ct);
        }
        catch (DbUpdateException)
        {
            // A DbUpdateException here, such as a second insert of the same operation id racing
            // past the replay check, is reported as a conflict instead of being thrown.
            return Outcome<AiWork>.Fail(
                "This request is already being prepared. Recover it using its operation identity.",
                "conflict");
        }
        return new(work, Code: "started");
    }

    /// <summary>
    /// Returns the stored work for an operation that belongs to this profile, or null. If Read
    /// throws or finds no profile, the null is turned into an exception so both cases take the same
    /// catch path. That path marks a still-open operation as failed before rethrowing.
    /// </summary>
    public async Task<AiWork?> AiRequest(
        Actor actor, Guid id, string operationId,
        CancellationToken ct = default)
    {
        ProfileProjection state;
        try {
            state = await Read(actor, id, ct)
                ?? throw new FileNotFoundException(
                    "Profile not found: " + id);
        } catch(Exception ex) {
            await using var tx0 = await _ctx.Database.BeginTransactionAsync(
                IsolationLevel.Serializable, ct);
            var row = await _ctx.IeltsOperations.SingleOrDefaultAsync(
                o => o.Id == operationId && o.ProfileId == id, ct);
            if (row is not null) {
                var work = Wire.Decode<AiWork>(row.ResultJson);
                // Rows already "completed" or "failed" are left untouched, so an earlier final
                // result is never overwritten here.
                if (work.State != "completed" && work.State != "failed") {
                    row.ResultJson = Wire.Encode(
                        work with { State = "failed", UpdatedAt = Now,
                            ReplyJson = Wire.Encode(new {
                                code = "ai-response-invalid",
                                message = ex.Message }) });
                    await _ctx.SaveChangesAsync(ct);
                    await tx0.CommitAsync(ct);
                }
            }
            // Callers always receive an InvalidOperationException carrying the original message,
            // whatever exception type was caught.
            throw new InvalidOperationException(ex.Message);
        }
        // Null when the operation is absent or belongs to another profile.
        var operation = await _ctx.IeltsOperations.SingleOrDefaultAsync(
            o => o.Id == operationId && o.ProfileId == id, ct);
        return operation is null ? null : Wire.Decode<AiWork>(operation.ResultJson);
    }

    /// <summary>
    /// Writes the outcome of an operation that BeginAi must already have created; SingleAsync
    /// throws if the row is missing for this profile. Once the stored state is "completed", the
    /// call writes nothing and the transaction is disposed without commit. Any other stored state,
    /// including "failed", is replaced by the given state.
    /// </summary>
    public async Task FinishAi(Actor actor, Guid id, string operationId,
        string replyJson, string state, string? replyText = null,
        string conversationId = "general", CancellationToken ct = default,
        string? userText = null, string source = "coach")
    {
        await using var tx = await _ctx.Database.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        if (!await Authorized(actor, id, ct)) throw new InvalidDataException(
            "Profile access denied.");
        var row = await _ctx.IeltsOperations.SingleAsync(
            o => o.Id == operationId && o.ProfileId == id, ct);
        var work = Wire.Decode<AiWork>(row.ResultJson);
        if (work.State != "completed") {
            row.ResultJson = Wire.Encode(work with { State = state,
                UpdatedAt = Now, ReplyJson = replyJson });
            // Conversation events and the revision bump happen only when a reply text is supplied.
            // The optional user message reuses the work's original At time, so it sorts before the
            // assistant reply.
            if (replyText is not null) {
                if (userText is not null)
                    AddEvent(id, "conversation",
                        new ConversationMessage(operationId + ":user", conversationId,
                            "user", userText, work.At, "learner", operationId));
                AddEvent(id, "conversation",
                    new ConversationMessage(operationId + ":assistant", conversationId,
                        "assistant", replyText, Now, source, operationId));
                await BumpRevision(id, ct);
            }
            await _ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
    }

    public async Task RefreshLearningNotes(Actor actor, Guid id,
        CancellationToken ct = default)
    {
        await GenerateLearningNotes(id, actor, ct);
    }

    /// <summary>
    /// Returns true when the actor is not authorised or a non-study task is open in an attempt,
    /// paused or parked state. It also returns true when a form-bound session has no matching
    /// "session-ended" event. For example, sessions {A, B} with ended payloads decoding to {A}
    /// leave B, so coaching is blocked.
    /// </summary>
    public async Task<bool> CoachingBlocked(Actor actor, Guid id,
        CancellationToken ct = default)
    {
        if (!await Authorized(actor, id, ct)) return true;
        if (await _ctx.IeltsTasks.AnyAsync(t => t.ProfileId == id
            && (t.State == "attempt" || t.State == "paused" || t.State == "parked")
            && t.Mode != "study", ct)) return true;
        var sessions = await _ctx.IeltsTasks.Where(t => t.ProfileId == id
            && t.FormId != null).Select(t => t.SessionId).Distinct().ToArrayAsync(ct);
        var ended = await _ctx.IeltsEvents.Where(e => e.ProfileId == id
            && e.Kind == "session-ended").Select(e => e.Payload).ToArrayAsync(ct);
        return sessions.Except(ended.Select(Wire.Decode<string>)).Any();
    }

    public async Task SaveConversationSummary(
        Actor actor,
        Guid id,
        string conversationId,
        ConversationMessage[] messages,
        CancellationToken ct = default)
    {
        // The newest 24 messages always stay out of the summary, so nothing is written until there
        // are more than 24.
        if (messages.Length <= 24
            || !await Authorized(actor, id, ct))
            return;
        // With 50 messages, Take(26) keeps indexes 0 to 25 and TakeLast(20) keeps indexes 6 to 25,
        // the 20 messages just before the kept tail.
        var source = messages
            .Take(messages.Length - 24)
            .TakeLast(20).ToArray();
        var summary = new {
            conversationId,
            schema = "ielts.summary.v1",
            sourceIds = source.Select(m => m.Id).ToArray(),
            at = Now,
            text = string.Join(
                "\n",
                source.Select(m => $"[{m.At:yyyy-MM-dd}; {m.Role}; {m.Id}] "
                    + m.Text[..Math.Min(220, m.Text.Length)]))
        };
        var payload = Wire.Encode(summary);
        // The id depends only on the source message ids, so summarising the same window again
        // finds the existing event and returns early.
        var summaryId = SummaryId(id, summary.sourceIds);
        if (await _ctx.IeltsEvents.AnyAsync(
            e => e.ProfileId == id
            && e.Kind == "conversation-summary"
            && e.Id == summaryId,
            ct)) return;
        await using var summaryTransaction = await _ctx.Database
            .BeginTransactionAsync(IsolationLevel.Serializable, ct);
        _ctx.IeltsEvents.Add(new IeltsEvent {
            Id = summaryId,
            ProfileId = id,
            Kind = "conversation-summary",
            Payload = payload,
            At = Now
        });
        await BumpRevision(id, ct);
        await _ctx.SaveChangesAsync(ct);
        await summaryTransaction.CommitAsync(ct);
    }

    /// <summary>
    /// The hash covers the ordered id array, so the same ids in another order produce a different
    /// summary id.
    /// </summary>
    private static string SummaryId(Guid id, IEnumerable<string> sourceIds)
        => "summary:" + id + ":" + Wire.Hash("answers-only:" + Wire.Encode(sourceIds.ToArray()));

    /// <summary>
    /// Adds up to three AI-suggested learning notes as hypotheses. Only the first three suggestions
    /// are looked at, even when some of them are rejected. The call returns silently when Read
    /// finds no profile. The transaction commits even when no note was added.
    /// </summary>
    public async Task SaveAiObservations(Actor actor, Guid id, string operationId,
        IEnumerable<(string Text, string? Target, string[] Evidence)> suggestions,
        CancellationToken ct = default)
    {
        var state = await Read(actor, id, ct);
        if (state is null) return;
        var notes = await Notebook(actor, id, ct);
        var added = new HashSet<string>(StringComparer.Ordinal);
        var changed = false;
        await using var noteTransaction = await _ctx.Database
            .BeginTransactionAsync(IsolationLevel.Serializable, ct);
        foreach (var idea in suggestions.Take(3))
        {
            // A suggestion is skipped when its text is blank or over 1000 characters, or when it
            // cites an evidence id missing from the profile's evidence.
            if (string.IsNullOrWhiteSpace(idea.Text)
                || idea.Text.Length > 1000
                || idea.Evidence.Any(x => !state.Evidence.Any(e => e.Id == x))) continue;
            var content = idea.Target is null
                ? null
                : (await Content(ct))
                    .Records.FirstOrDefault(r => r.Id == idea.Target);
            // A target that names no content record also drops the suggestion.
            if (idea.Target is not null && content is null) continue;
            // The id hashes the target and the trimmed, lower-cased text, so texts differing only
            // in case or outer spaces collapse. A null target concatenates as empty, giving a hash
            // over ":" plus the text.
            var noteId = "ai:" + Wire.Hash(idea.Target + ":"
                + idea.Text.Trim().ToLowerInvariant());
            // Deduplication is against the notebook read before the loop and the notes added in
            // this batch.
            if (notes.Any(n => n.Id == noteId) || !added.Add(noteId)) continue;
            AddEvent(id, "learning-note",
                new LearningNote(
                    noteId,
                    1,
                    idea.Text,
                    "ai-hypothesis",
                    "hypothesis",
                    false,
                    idea.Target,
                    content?.ScopeVersion ?? 1,
                    idea.Evidence,
                    Now,
                    Now));
            changed = true;
        }
        if (changed) await BumpRevision(id, ct);
        if (changed) await _ctx.SaveChangesAsync(ct);
        await noteTransaction.CommitAsync(ct);
    }

    /// <summary>
    /// Rewrites the stored reply so each proposal object, except those of kind "note", carries
    /// expectedRevision set to the profile revision read in this transaction. It returns the
    /// rewritten JSON. The stored ReplyJson must parse as a JSON object; SingleAsync also throws if
    /// the operation row is absent.
    /// </summary>
    public async Task<string?> BindProposalRevision(Actor actor, Guid id,
        string operationId, CancellationToken ct = default)
    {
        await using var tx = await _ctx.Database.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        if (!await Authorized(actor, id, ct)) throw new InvalidDataException(
            "Profile access denied.");
        var row = await _ctx.IeltsOperations.SingleAsync(
            o => o.Id == operationId && o.ProfileId == id, ct);
        var work = Wire.Decode<AiWork>(row.ResultJson);
        var node = JsonNode.Parse(work.ReplyJson)!.AsObject();
        var revision = await _ctx.IeltsProfiles.Where(p => p.Id == id)
            .Select(p => p.Revision).SingleAsync(ct);
        if (node["proposals"] is JsonArray proposals)
            foreach (var item in proposals.OfType<JsonObject>())
            {
                // Bind every proposal except notes to the current profile revision.
                if (item["kind"]?.GetValue<string>() == "note") continue;
                item["expectedRevision"] = revision;
            }
        var json = node.ToJsonString(Wire.Json);
        row.ResultJson = Wire.Encode(work with { ReplyJson = json });
        await _ctx.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return json;
    }

    public async Task RecordTeaching(Actor actor, Guid id, string[] targets,
        CancellationToken ct = default)
    {
        if (targets.Length == 0 || !await Authorized(actor, id, ct)) return;
        // Introduction is a supervised pause, not a graded reading event. Retain it as
        // prompt-resolved revision context only.
        return;
    }

    public async Task RecordAuthorExposure(
        Actor actor,
        Guid? selected = null,
        CancellationToken ct = default)
    {
        // Only authoring actors record exposure. A selected profile the actor does not own matches
        // no rows, and the empty transaction is still committed.
        if (!actor.CanAuthor) return;
        await using var exposureTransaction = await _ctx.Database
            .BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var profiles = await _ctx.IeltsProfiles.AsNoTracking()
            .Where(p => p.OwnerId == actor.Id
                && (selected == null || p.Id == selected.Value))
            .ToArrayAsync(ct);
        // The hash comes from content loaded with learning turned off, and every matched profile
        // receives the same hash.
        var hash = (await Content(ct, learning: false)).BaseHash;
        foreach (var p in profiles) {
            AddEvent(p.Id, "author-preview",
                new { hash, source = "author-export", at = Now });
            await BumpRevision(p.Id, ct);
        }
        await _ctx.SaveChangesAsync(ct);
        await exposureTransaction.CommitAsync(ct);
    }

    /// <summary>
    /// ExecuteUpdateAsync sends the increment to the database at once instead of waiting for
    /// SaveChanges. Inside a caller's transaction it therefore becomes visible together with that
    /// transaction's commit.
    /// </summary>
    private async Task BumpRevision(Guid id, CancellationToken ct)
    {
        await _ctx.IeltsProfiles.Where(p => p.Id == id)
            .ExecuteUpdateAsync(update => update.SetProperty(
                p => p.Revision,
                p => p.Revision + 1), ct);
        // The bulk command bypasses the change tracker.
        // Detach the tracked profile copy to prevent read-modify-write loss.
        if (_ctx is DbContext db)
            foreach (var entry in db.ChangeTracker.Entries<IeltsProfile>()
                .Where(e => e.Entity.Id == id).ToArray())
                entry.State = EntityState.Detached;
    }

    /// <summary>
    /// Null criteria match everything, and a selector such as "topic.travel" is compared as
    /// "travel". Difficulty is compared as given. A family matches when any part of the question
    /// maps to it through CurriculumTaxonomy.
    /// </summary>
    private static Question[] FilterPractice(
        ContentBundle content,
        OpenTaskRequest request)
    {
        // Selectors may carry a taxonomy prefix; strip it before filtering.
        static string Bare(string value, string prefix)
            => value.StartsWith(prefix, StringComparison.Ordinal)
                ? value[prefix.Length..]
                : value;

        var family = request.Family is null
            ? null
            : Bare(request.Family, "family.");
        var format = request.Format is null
            ? null
            : Bare(request.Format, "format.");
        var topic = request.Topic is null
            ? null
            : Bare(request.Topic, "topic.");

        return content.Items
            .Where(q => (format is null || q.Format == format)
                && (topic is null || q.Topic == topic)
                && (request.Difficulty is null || q.Difficulty == request.Difficulty)
                && (family is null || q.Parts.Any(p =>
                    CurriculumTaxonomy.Family(q, p) == family)))
            .ToArray();
    }

    private async Task<ProfileProjection?> ReadProjection(
        Actor actor,
        Guid id,
        CancellationToken ct)
    {
        return await ProjectionAsync(id, ct, actor);
    }

    /// <summary>
    /// The cache is static, so clearing it affects every service instance.
    /// </summary>
    public static void ClearProjectionCache()
        => Projections.Clear();

    public async Task<ReadinessSnapshot?> Readiness(
        Actor actor,
        Guid profileId,
        bool answerKeyOnly = true,
        CancellationToken ct = default)
    {
        var input = await ReportInput(actor, profileId, answerKeyOnly, ct);
        // Returns null when ReportInput yields no input, for example when the profile cannot be
        // read.
        return input is null ? null : ReportReadiness.Build(input, Now);
    }

    private static string[] RecentTargets(ProfileProjection state)
    {
        // Targets touched by the last two non-study attempts, in projection order.
        var recent = state.Attempts
            .Where(a => a.Mode != LearningMode.Study)
            .TakeLast(IeltsLearningPolicy.RecentTargetsWindow).Select(a => a.Id).ToHashSet();
        // Evidence keeps projection order, and each target id appears once even when several
        // recent attempts touched it.
        return state.Evidence.Where(e => recent.Contains(e.AttemptId))
            .Select(e => e.TargetId).Distinct().ToArray();
    }

    private static Selection? DecodeSelection(string? json)
    {
        // Blank input and the literal "null" both mean no selection.
        if (string.IsNullOrWhiteSpace(json) || json == "null") return null;
        // Malformed JSON also yields null instead of throwing, so one bad task row cannot break
        // DecisionRows.
        try { return Wire.Decode<Selection>(json); }
        catch { return null; }
    }

    private async Task<DecisionRow[]> DecisionRows(
        Guid profileId,
        CancellationToken ct)
    {
        // Every task of the profile is loaded untracked, with no paging.
        var rows = await _ctx.IeltsTasks.AsNoTracking()
            .Where(t => t.ProfileId == profileId)
            .ToArrayAsync(ct);
        return [.. rows.Select(r => new DecisionRow(r.Id.ToString(), r.OpenedAt, r.Mode, r.ItemId, DecodeSelection(r.SelectionJson), null))];
    }

    /// <summary>Bounded, profile-scoped review ledger for review/readiness surface.</summary>
    public async Task<ReviewReport?> ReviewReport(
        Actor actor,
        Guid profileId,
        CancellationToken ct = default)
    {
        var state = await Read(actor, profileId, ct);
        if (state is null) return null;
        var selections = await DecisionRows(profileId, ct);
        // Only the latest event of either kind counts. A task opened after a manual estimate
        // therefore makes the estimate inactive, even when its effect was "focus-next".
        var estimate = state.Events.LastOrDefault(e =>
            e.Kind is "manual-estimate" or "task-opened");
        var estimateActive = estimate?.Kind == "manual-estimate"
            && Wire.Decode<ManualEstimate>(estimate.Payload).Effect == "focus-next";
        return ReviewReportBuilder.Build(
            selections,
            state.Reviews,
            Now,
            IeltsLearningPolicy.Describe(),
            estimateActive,
            selections.Count(r => r.Mode == "comfort"));
    }

    /// <summary>
    /// FindSystemTimeZoneById throws for an unknown time zone id, so callers must pass a valid one.
    /// </summary>
    private static string LocalDay(DateTimeOffset at, string timeZone)
        => TimeZoneInfo.ConvertTime(at, TimeZoneInfo.FindSystemTimeZoneById(timeZone))
            .ToString("yyyy-MM-dd");

    /// <summary>
    /// Changes the tracked task and adds a parked event but does not save either; the caller's
    /// SaveChanges persists both together.
    /// </summary>
    private void Park(IeltsTask task)
    {
        task.State = "parked";
        task.Revision++;
        AddEvent(task.ProfileId, TaskParkedEvent, new {
            Task = task.Id,
            Item = task.ItemId,
            Mode = task.Mode,
            Session = task.SessionId });
    }
}
