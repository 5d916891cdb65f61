/*
 * Serves a learner profile's commands, AI spending ledger, analytics and backups over one shared
 * data context and clock. Writes run in serializable transactions, and most commands store an
 * operation row keyed by the caller's operation id together with a hash of the request, so a retry
 * returns the stored receipt while a reused id with different input is a conflict. AI spending
 * lives as one JSON ledger per period in an operations row keyed "ai-budget:" plus the period.
 * ReserveAiSpend returns a reservation id, and SettleAiSpend later resolves it. The static
 * validators reject bad backup data by throwing.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Text.Json;
using GalbeDor;
using Microsoft.EntityFrameworkCore;
namespace GalbeDor.Persistence;
public sealed partial class IeltsService
{
    public const string ScoredEvent = "scored";
    // One context and one clock, set by the constructor.
    private readonly IIeltsDataContext _ctx;
    private readonly TimeProvider _clock;
    // The last projections read outside a transaction, keyed by profile id.
    private static readonly ConcurrentDictionary<Guid, ProfileProjection> Projections = new();
    public const string SelfCheckEvent = "self-checked";
    public const string NotAnAnswerSource = "not-an-answer";
    private const int ReviewHistoryLimit = 1000;
    public const string TaskParkedEvent = "task-parked";
    public const string TaskSkippedEvent = "task-skipped";
    public const string TaskResumedEvent = "task-resumed";
    /// <summary>
    /// Returns null whenever Read yields no profile state for this actor; otherwise builds the
    /// snapshot from the attempts, the assessments, the content records and the current time.
    /// </summary>
    public async Task<LearningAnalyticsSnapshot?> Analytics(Actor actor, Guid profileId, AnalyticsFilter? filters = null, CancellationToken ct = default)
    {
        var p = await Read(actor, profileId, ct); if (p is null) return null;
        var library = await Content(ct);
        return LearningAnalytics.Build(p.Attempts, p.Assessments, library.Records, Now, filters);
    }
    public async Task<Outcome<CommandReceipt>> SaveAssistantReply(Actor actor, Guid profileId, string operationId, long expectedRevision, Guid taskId, string question, string text, string source, CancellationToken ct = default)
    {
        // The operation id must parse as a Guid and the reply may be at most 20000 characters;
        // both checks run before any database work.
        if (!Guid.TryParse(operationId, out _) || text.Length > 20000) return Outcome<CommandReceipt>.Fail("Invalid conversation operation.", "invalid");
        await using var tx = await _ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var profile = await _ctx.IeltsProfiles.SingleOrDefaultAsync(p => p.Id == profileId, ct);
        if (profile is null || !CanRead(actor, profile)) return Outcome<CommandReceipt>.Fail("Profile access denied.", "forbidden");
        // The hash covers actor, profile, task and question but not the reply text or source, so a
        // retry with the same id and question replays the first receipt even if the text differs.
        var hash = Wire.Hash(Wire.Encode(new { actor = actor.Id, profileId, taskId, question, kind = "assistant" }));
        var existing = await _ctx.IeltsOperations.AsNoTracking().SingleOrDefaultAsync(o => o.Id == operationId, ct);
        // A stored operation is checked before the revision, so a retry after a successful save
        // still gets its receipt although the revision has since moved on.
        if (existing is not null) return existing.Hash == hash
            ? new(Wire.Decode<CommandReceipt>(existing.ResultJson)) : Outcome<CommandReceipt>.Fail("Operation identity conflict.", "conflict");
        if (profile.Revision != expectedRevision) return Outcome<CommandReceipt>.Fail("The profile changed while the reply was prepared. Refresh and ask again.", "conflict");
        AddEvent(profileId, "assistant", new { taskId, question, text, source });
        // The receipt carries the incremented revision, which the client must send as
        // expectedRevision on its next command.
        profile.Revision++;
        var receipt = new CommandReceipt(operationId, profile.Revision, new { text, source }, "Task conversation saved.", null);
        _ctx.IeltsOperations.Add(new() { Id = operationId, ProfileId = profileId, Hash = hash, ResultJson = Wire.Encode(receipt), At = Now });
        await _ctx.SaveChangesAsync(ct); await tx.CommitAsync(ct);
        return new(receipt);
    }
    /// <summary>
    /// Returns null only when no operation with this id is stored, meaning the grade has not been
    /// recorded yet; access failure and hash mismatch return failures instead.
    /// </summary>
    public async Task<Outcome<CommandReceipt>?> GradeReceipt(Actor actor, Guid profileId, string operationId, string attemptId, long expectedRevision, CancellationToken ct = default)
    {
        if (await Read(actor, profileId, ct) is null) return Outcome<CommandReceipt>.Fail("Profile access denied.", "forbidden");
        var existing = await _ctx.IeltsOperations.AsNoTracking().SingleOrDefaultAsync(o => o.Id == operationId, ct);
        if (existing is null) return null;
        var expected = GradeHash(actor, profileId, attemptId, expectedRevision);
        return existing.ProfileId == profileId && existing.Hash == expected
            ? new(Wire.Decode<CommandReceipt>(existing.ResultJson))
            : Outcome<CommandReceipt>.Fail("Operation identity conflict.", "conflict");
    }
    /// <summary>
    /// expectedRevision is part of the hash, so reusing one operation id for the same attempt at
    /// another revision counts as a conflict.
    /// </summary>
    private static string GradeHash(Actor actor, Guid profileId, string attemptId, long expectedRevision) =>
        Wire.Hash(Wire.Encode(new { actor = actor.Id, profileId, attemptId, expectedRevision, kind = "ai-grade" }));

    /// <summary>
    /// A blank goal is replaced by the default goal of a fresh ProfileSettings; only its Goal is
    /// taken, and every other field of s is kept.
    /// </summary>
    internal static ProfileSettings WithGoal(ProfileSettings s) => !string.IsNullOrWhiteSpace(s.Goal) ? s :
        s with { Goal = new ProfileSettings("America/Vancouver", 20).Goal };
    /// <summary>
    /// Every listed rule is checked in one condition, so the exception does not say which field
    /// failed; a branch must name a known checkpoint, and an exam date must be exactly yyyy-MM-dd.
    /// </summary>
    private static void ValidateBackupSettings(ProfileSettings s, HashSet<string> checkpoints)
    {
        if (s.SoundKey is not (null or "tr" or "ipa") ||
            s.AiTier is not ("efficient" or "balanced" or "premium") ||
            !QuestionLength.Valid(s.LongQuestions) ||
            s.SessionMinutes < 5 || s.SessionMinutes > 120 ||
            s.Language is not ("en" or "tr") ||
            s.Theme is not ("light" or "dark") ||
            s.TextSize is not ("standard" or "large") ||
            !double.IsFinite(s.TrendMinimumChange) ||
            s.TrendMinimumChange is < 0 or > 50 ||
            s.Goal is null || s.Goal.Length > 8000 ||
            (s.Branch is not null && !checkpoints.Contains(s.Branch)) ||
            (s.ExamDate is not null && !DateOnly.TryParseExact(s.ExamDate, "yyyy-MM-dd", out _)))
            throw new InvalidDataException("Unsupported saved profile settings or branch.");
        // FindSystemTimeZoneById throws for an unknown zone id, so a bad time zone fails with a
        // different exception type from the rules above.
        TimeZoneInfo.FindSystemTimeZoneById(s.TimeZone);
    }
    private static void ValidateBackupAnswers(Dictionary<string, string>? answers, Question question)
    {
        // Keys other than "final" and "draft" must be part ids of the question, and the text is
        // summed as long so that many large values cannot overflow before the 100000 limit is
        // compared.
        if (answers is null || answers.Any(p => p.Key is not ("final" or "draft") && !question.Parts.Any(t => t.Id == p.Key)) ||
            answers.Values.Sum(s => (long)s.Length) > 100000)
            throw new InvalidDataException("Saved answers or drafts contain unknown parts or excessive text.");
    }
    private static void ValidateBackupExposure(Exposure? exposure, Question question)
    {
        // Each exposure needs a defined kind, a non-blank asset id, a real timestamp and at least
        // one unit, and every unit id must occur among the units of the question's parts.
        if (exposure is null || !Enum.IsDefined(exposure.Kind) || string.IsNullOrWhiteSpace(exposure.AssetId) ||
            exposure.At == default || exposure.Units is null || exposure.Units.Length == 0 ||
            exposure.Units.Any(id => question.Parts.SelectMany(p => p.Units).All(u => u.Id != id)))
            throw new InvalidDataException("Saved assistance references unknown rubric units.");
    }
    /// <summary>
    /// Each value must be finite and between 0 and 86400 inclusive; an empty argument list passes.
    /// </summary>
    private static bool FiniteNonnegative(params double[] values) => values.All(v => double.IsFinite(v) && v is >= 0 and <= 86400);
    /// <summary>
    /// A positive scope matches either a current record with that id and scope version or an older
    /// "record" version from the backup's history, decoding each candidate; a missing history
    /// counts as empty.
    /// </summary>
    private static bool BackupTargetExists(ProfileBackup backup, string id, int scope) =>
        scope > 0 && (backup.Content.Records.Any(r => r.Id == id && r.ScopeVersion == scope) ||
        (backup.ContentVersions ?? []).Where(r => r.Kind == "record" && r.Id == id)
            .Select(r => Wire.DecodeImport<CatalogueRecord>(r.Json)).Any(r => r.ScopeVersion == scope));
    /// <summary>
    /// For example "task:abc" is accepted only when the tasks dictionary has key "abc"; "general"
    /// is always accepted.
    /// </summary>
    private static bool BackupConversationExists(string id, Dictionary<string, IeltsTask> tasks) =>
        id == "general" || (id.StartsWith("task:", StringComparison.Ordinal) && tasks.ContainsKey(id[5..]));
    public async Task<string?> ReserveAiSpend(decimal amount, string model, string owner,
        decimal monthlyLimit = 4m, int maxCalls = 1000, decimal sessionLimit = 1m,
        int sessionCalls = 100, bool qualification = false, CancellationToken ct = default)
    {
        // Qualification spending goes to one fixed period; otherwise the period is the current
        // year and month.
        var month = qualification ? "qualification-v011" : Now.ToString("yyyy-MM");
        // A failed save is retried: after the first failure at once, after the second with a 25 ms
        // pause; the catch filters stop matching after that, so a third failure propagates. Each
        // pass opens a new transaction and rereads the ledger.
        for (var attempt = 0; ; attempt++)
        {
        await using var tx = await _ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var key = "ai-budget:" + month;
        var row = await _ctx.IeltsOperations.SingleOrDefaultAsync(o => o.Id == key, ct);
        var ledger = row is null ? new(month, [], false, IeltsProductBounds.AiSpendSchema)
            : Wire.Decode<AiSpendLedger>(row.ResultJson);
        // The ledger goes through Settle with the current time before the new amount is added, and
        // a false result from Add means no reservation is written.
        ledger = ledger.Settle(Now);
        if (!ledger.Add(amount, model, Now, monthlyLimit, maxCalls, IeltsProductBounds.AiPendingLease,
                sessionLimit, sessionCalls, owner, out var ready, out var id))
            throw new InvalidDataException("The AI budget is frozen or exhausted.");
        string value = Wire.Encode(ready!);
        if (row is null)
        {
            // The budget row belongs to no profile, so ProfileId is Guid.Empty, and the Hash is a
            // fixed marker instead of a request hash.
            row = new() { Id = key, ProfileId = Guid.Empty, Hash = "AI-BUDGET", ResultJson = value, At = Now };
            _ctx.IeltsOperations.Add(row);
        }
        else row.ResultJson = value;
        try
        {
            await _ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            // The result has the form "ai-budget:<period>:<id>", which SettleAiSpend splits at its
            // last colon.
            return key + ":" + id;
        }
        catch when (attempt == 0) { _ctx.ChangeTracker.Clear(); continue; }
        catch when (attempt == 1) { _ctx.ChangeTracker.Clear(); await Task.Delay(25, ct); continue; }
        }
    }
    public async Task SettleAiSpend(string reservationId, decimal charge, string state, CancellationToken ct = default)
    {
        // Splitting at the last colon keeps keys that contain colons whole, such as the
        // "ai-budget:" prefix plus the period.
        var split = reservationId.LastIndexOf(':');
        if (split < 1) throw new InvalidDataException("Invalid spending reservation.");
        var key = reservationId[..split]; var id = reservationId[(split + 1)..];
        await using var tx = await _ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // SingleAsync and Single throw when the ledger row or the reservation is absent.
        var row = await _ctx.IeltsOperations.SingleAsync(o => o.Id == key, ct);
        var settled = Wire.Decode<AiSpendLedger>(row.ResultJson);
        var reservation = settled.Reservations.Single(r => r.Id == id);
        // Only a reservation still in state "reserved" is settled; repeating a settlement returns
        // without writing, and the uncommitted transaction is disposed.
        if (reservation.State != "reserved") return;
        if (charge < 0) throw new InvalidDataException("Invalid provider usage.");
        // Freezing persists once set and is triggered by a charge above the reserved amount or the
        // "usage-exceeded-reservation" state; the reserved amount is replaced by the actual
        // charge.
        settled = settled with
        {
            Frozen = settled.Frozen || charge > reservation.Amount || state == "usage-exceeded-reservation",
            Reservations = [.. settled.Reservations.Select(r => r.Id == id
                ? r with { Amount = charge, State = state } : r)]
        };
        row.ResultJson = Wire.Encode(settled);
        await _ctx.SaveChangesAsync(ct); await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Read-only; unlike ReserveAiSpend it does not pass the ledger through Settle, so it shows the
    /// stored state.
    /// </summary>
    public async Task<AiSpendLedger> AiSpending(CancellationToken ct = default, bool qualification = false)
    {
        var period = qualification ? "qualification-v011" : Now.ToString("yyyy-MM");
        var row = await _ctx.IeltsOperations.AsNoTracking()
            .SingleOrDefaultAsync(o => o.Id == "ai-budget:" + period, ct);
        return row is null ? new(period, [], false, "ielts.ai-spend.v1")
            : Wire.Decode<AiSpendLedger>(row.ResultJson);
    }
    public async Task<ComfortSummary?> Comfort(Actor actor, Guid profileId, CancellationToken ct = default)
    { var p = await Read(actor, profileId, ct); return p is null ? null : ComfortStats.Build(p.Attempts, p.Assessments, Now); }

    /// <summary>
    /// Reads the 20 most recently opened daily or focused tasks, skips selections that fail to
    /// decode or have another category, keeps the newest 10 and reverses them to oldest first. For
    /// example, 20 rows with 4 bad ones leave 16, and the newest 10 are returned as two parallel
    /// arrays.
    /// </summary>
    private async Task<(string[] Categories, string[] Targets)> RecentAdaptivePicks(Guid profileId, CancellationToken ct)
    {
        const int window = 10;
        var rows = await _ctx.IeltsTasks.AsNoTracking()
            .Where(t => t.ProfileId == profileId &&
                (t.Mode == "daily" || t.Mode == "focused"))
            .OrderByDescending(t => t.OpenedAt)
            .Take(window * 2)
            .Select(t => t.SelectionJson)
            .ToArrayAsync(ct);
        var decoded = rows.Select(json => { try { return Wire.Decode<Selection>(json); } catch { return null; } })
            .Where(s => s?.Category is "oldest-overdue" or "review" or "weakness" or "new-transfer")
            .Select(s => s!).ToArray();
        var recent = decoded.Take(window).Reverse().ToArray();
        return (recent.Select(s => s.Category).ToArray(), recent.Select(s => s.TargetId).ToArray());
    }
    /// <summary>
    /// Nothing is saved here: the new rows and the event stay pending on the context, and the
    /// receipt reports the profile revision unchanged.
    /// </summary>
    private async Task<Outcome<CommandReceipt>> ImportContent(Actor actor, IeltsProfile p, Command c, CancellationToken ct)
    {
        if (!actor.CanAuthor) return Outcome<CommandReceipt>.Fail("Shared content changes require content-author rights.", "forbidden");
        var b = Wire.DecodeImport<ContentBundle>(c.Payload);
        var preview = await PreviewAsync(b, ct);
        if (!preview.CanApply) return Outcome<CommandReceipt>.Fail(string.Join('\n', preview.Conflicts.Concat(preview.Errors)), "invalid-content");
        await SaveCheckpoint(p, "Before content import", preview.CurrentHash, ct);
        // Only keys that are not yet stored are added, so existing content versions are never
        // overwritten.
        var existing = (await _ctx.IeltsContent.AsNoTracking().Select(r => r.Key).ToArrayAsync(ct)).ToHashSet();
        foreach (var row in ContentRows(b)) if (!existing.Contains(row.Key)) _ctx.IeltsContent.Add(row);
        AddEvent(p.Id, "content-imported", new { b.Id, b.Version, b.Route, preview.Additions, preview.Updates });
        return new(new(c.OperationId, p.Revision, preview, "Validated content versions imported. Existing tasks keep their pinned versions.", null));
    }
    public async Task<ProfileBackup?> Backup(Actor actor, Guid id, CancellationToken ct = default)
    {
        // The serializable transaction keeps the profile, tasks, checkpoints and content reads
        // consistent with each other; it only reads and is committed at the end.
        await using var snapshot = await _ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var state = await Read(actor, id, ct); if (state is null) return null;
        var tasks = await _ctx.IeltsTasks.AsNoTracking().Where(t => t.ProfileId == id).ToArrayAsync(ct);
        // Collects the ids of sessions that have a "session-ended" event, which the next check
        // uses.
        var ended = state.Events.Where(e => e.Kind == "session-ended").Select(e => Wire.Decode<string>(e.Payload)).ToHashSet(StringComparer.Ordinal);
        // An exam or checkpoint task blocks export while it is in attempt or paused, or while it
        // has a form whose session has not ended.
        if (tasks.Any(t => t.Mode is "exam" or "checkpoint" &&
            (t.State is "attempt" or "paused" || t.FormId is not null && !ended.Contains(t.SessionId))))
            throw new InvalidDataException("End the assessment session before exporting a backup containing its protected answer keys.");
        // The catalogue holds the newest version of each id; the older ones travel in the history below.
        var content = await Content(ct);
        // Keeps practice items and items any task refers to; a form survives only if all its items
        // survived this filter.
        content = content with { Items = [.. content.Items.Where(q => q.Role == "practice" || tasks.Any(t => t.ItemId == q.Id))] };
        content = content with { Forms = [.. content.Forms.Where(f => f.ItemIds.All(i => content.Items.Any(q => q.Id == i)))] };
        var included = ContentRows(content).Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        // Loads every content row and keeps the versions whose id belongs to the exported content.
        var history = (await _ctx.IeltsContent.AsNoTracking().ToArrayAsync(ct)).Where(r => included.Contains(r.Id)).ToArray();
        var backup = new ProfileBackup(1, "profile-backup",
            state.Profile, state.Events, tasks,
            await _ctx.IeltsCheckpoints.AsNoTracking().Where(x => x.ProfileId == id).ToArrayAsync(ct), content, Now, history);
        await snapshot.CommitAsync(ct);
        return backup;
    }
    /// <summary>
    /// Returns an empty array when Read yields nothing for this actor; otherwise newest checkpoints
    /// come first.
    /// </summary>
    public async Task<IeltsCheckpoint[]> Checkpoints(Actor actor, Guid profile, CancellationToken ct = default) =>
        await Read(actor, profile, ct) is null ? [] : await _ctx.IeltsCheckpoints.AsNoTracking().Where(x => x.ProfileId == profile).OrderByDescending(x => x.At).ToArrayAsync(ct);
}
