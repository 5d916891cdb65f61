/*
 * Persists and reads learner profiles, tasks, catalogue content and checkpoints through the data
 * context, taking every timestamp from the injected clock. Reads are gated on the actor owning the
 * profile or holding a GUID profile scope for it. Profile creation runs in a serializable
 * transaction and can be replayed by operation id against a request hash. SaveCheckpoint and Award
 * only stage rows and events on the context, so a caller must save changes for them to persist.
 * Report input joins the profile projection with the newest version of each catalogue entry.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using GalbeDor;

namespace GalbeDor.Persistence;

public sealed partial class IeltsService
{
    /// <summary>
    /// Captures the profile's event watermark, its unfinished task ids, its settings and a draft
    /// snapshot of each task in the "attempt" state, then serializes them into a checkpoint row.
    /// The row is only added to the context, so it is written by the caller's next save.
    /// </summary>
    async Task<IeltsCheckpoint> SaveCheckpoint(
        IeltsProfile profile,
        string name,
        string contentHash,
        CancellationToken ct)
    {
        // The nullable cast makes MaxAsync yield null instead of throwing when the profile has no
        // events, so the watermark falls back to 0.
        var watermark = await _ctx.IeltsEvents.Where(e => e.ProfileId == profile.Id).MaxAsync(e => (long?)e.Sequence, ct) ?? 0;
        // Every task not in the "done" state is listed, including tasks that are still in
        // "attempt".
        var tasks = await _ctx.IeltsTasks.Where(t => t.ProfileId == profile.Id && t.State != "done").Select(t => t.Id).ToArrayAsync(ct);
        var taskIds = tasks.Select(t => t.ToString()).ToArray();
        var id = Guid.NewGuid();
        var settings = Wire.Decode<ProfileSettings>(profile.SettingsJson);
        var working = await _ctx.IeltsTasks.AsNoTracking().Where(t =>
            t.ProfileId == profile.Id && t.State == "attempt").ToArrayAsync(ct);
        var snapshot = new CheckpointSnapshot(
            id.ToString(),
            name,
            Now,
            watermark,
            settings,
            contentHash,
            settings.Branch,
            taskIds,
            working.Select(t => new PlanTaskSnapshot(
                    t.Id.ToString(),
                    t.ItemJson,
                    t.DraftJson,
                    t.SessionId,
                    t.FormId,
                    t.OpenedAt,
                    t.Mode)).ToArray());
        var row = new IeltsCheckpoint
        {
            Id = id,
            ProfileId = profile.Id,
            Name = name,
            Json = Wire.Encode(snapshot),
            At = Now,
        };
        _ctx.IeltsCheckpoints.Add(row);
        return row;
    }

    /// <summary>
    /// Flattens a bundle lazily into content rows tagged "record", "item" or "form", which are the
    /// same kind strings that Content filters on when reading back. Records and items store their
    /// status enum name in lower case, while forms are always stored as "draft".
    /// </summary>
    public static IEnumerable<IeltsContent> ContentRows(ContentBundle bundle)
    {
        foreach (var r in bundle.Records)
            yield return ContentRow(r.Id, r.Version, "record", Wire.Encode(r), r.Status.ToString().ToLowerInvariant());
        foreach (var q in bundle.Items)
            yield return ContentRow(q.Id, q.Version, "item", Wire.Encode(q), q.Status.ToString().ToLowerInvariant());
        foreach (var f in bundle.Forms)
            yield return ContentRow(f.Id, f.Version, "form", Wire.Encode(f), "draft");
    }

    /// <summary>
    /// Returns either the mode to switch back to or a rejection message, never both. The task must
    /// be an unfinished study task whose study claim came from a scored mode, with no help opened
    /// and no part submitted since that claim.
    /// </summary>
    public static (string Mode, string Rejection) StudySwitchBack(IeltsTask task, ProfileProjection state)
    {
        if (task.State != "attempt" || task.Mode != "study")
            return (null, "Only an unfinished task in study can be scored again.");
        var id = task.Id.ToString();
        IeltsEvent began = null;
        string from = null;
        // Study events are walked in sequence order and each match overwrites the previous one, so
        // the latest claim wins. For example, claims at sequence 4 from "focused" and at sequence
        // 9 from "comfort" leave began at sequence 9 and from set to "comfort".
        foreach (var claim in state.Events.Where(e => e.Kind == "study").OrderBy(e => e.Sequence))
        {
            using var document = JsonDocument.Parse(claim.Payload);
            if (document.RootElement.TryGetProperty("taskId", out var tid) &&
                tid.GetString() == id)
            {
                began = claim;
                // A missing or non-string "from" leaves from null, which the next check rejects.
                from = document.RootElement.TryGetProperty("from", out var f) &&
                       f.ValueKind == JsonValueKind.String
                    ? f.GetString()
                    : null;
            }
        }
        if (began is null || from is null || !ScoredModes.Contains(from))
            return (null, "This task started in study, so it stays unscored.");
        // Help is matched by event sequence after the claim, while submitted attempts are matched
        // by time at or after the claim.
        if (state.Events.Any(e => e.Sequence > began.Sequence && e.Kind == "help" &&
                                 Wire.Decode<HelpDelivery>(e.Payload).TaskId == id))
            return (null, "Help was opened in study, so this task stays unscored.");
        if (state.Attempts.Any(a => a.TaskId == id && a.SubmittedAt >= began.At))
            return (null, "A part was submitted in study, so this task stays unscored.");
        return (from, null);
    }

    /// <summary>
    /// Any mode other than "focused" or "comfort", null included, is named "Daily".
    /// </summary>
    static string ModeName(string mode) => mode switch
    {
        "focused" => "Focused",
        "comfort" => "Comfort",
        _ => "Daily",
    };

    public IeltsService(IIeltsDataContext db, TimeProvider clock)
    {
        _ctx = db;
        _clock = clock;
    }

    /// <summary>Authoritative timestamp.</summary>
    public DateTimeOffset Now => _clock.GetUtcNow();

    /// <summary>Deterministic seed.</summary>
    public static int DecisionSeed(Guid profileId, Guid taskId, long revision) =>
        BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes($"{profileId:N}|{taskId:N}|{revision}")), 0) & int.MaxValue;

    /// <summary>Profiles visible to the actor.</summary>
    public Task<IeltsProfile[]> Profiles(Actor actor, CancellationToken ct = default)
    {
        // Matches the owner, or an actor holding a scope for the profile. The Id tie-break keeps
        // the order stable.
        var scopes = ProfileScopeIds(actor);
        return _ctx.IeltsProfiles
            .Where(p => p.OwnerId == actor.Id || scopes.Contains(p.Id))
            .OrderBy(p => p.CreatedAt).ThenBy(p => p.Id).ToArrayAsync(ct);
    }

    /// <summary>Creates one bounded learner profile.</summary>
    public async Task<IeltsProfile> CreateProfile(
        Actor actor,
        string name,
        CancellationToken ct = default,
        string operationId = null,
        string soundKey = null)
    {
        // The length is checked before trimming, so surrounding spaces count toward the
        // 120-character limit, and only the trimmed name is stored.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 120) throw new ArgumentException("Use a profile name of 1–120 characters.");
        if (soundKey is not (null or "tr" or "ipa"))
            throw new ArgumentException("Choose Turkish letters or IPA only for sound notes.");
        // The hash includes soundKey only when one is given, so it ties an operation id to the
        // actor, the name and the sound choice.
        var hash = Wire.Hash(soundKey is null
            ? Wire.Encode(new { actor = actor.Id, name, kind = "create-profile" })
            : Wire.Encode(new { actor = actor.Id, name, kind = "create-profile", soundKey }));
        // The replay lookup and the inserts share one serializable transaction.
        await using var tx = await _ctx.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        if (operationId != null)
        {
             // A reused operation id with the same hash returns the stored profile without
             // creating another one. The same id with a different request throws.
             if (!Guid.TryParse(operationId, out _)) throw new ArgumentException("A GUID operation identity is required.");
            var replay = await _ctx.IeltsOperations.AsNoTracking().SingleOrDefaultAsync(o => o.Id == operationId, ct);
            if (replay != null)
            {
                if (replay.Hash != hash) throw new ArgumentException("Operation identity conflict.");
                // The replayed profile is deserialized from the stored JSON, so it is not a
                // tracked entity.
                return Wire.Decode<IeltsProfile>(replay.ResultJson);
            }
        }
        var profile = new IeltsProfile { Id = Guid.NewGuid(), OwnerId = actor.Id, Name = name.Trim(), CreatedAt = Now };
        // Settings are written only when a sound key is chosen; otherwise SettingsJson keeps the
        // entity's default.
        if (soundKey != null)
            profile.SettingsJson = Wire.Encode(new ProfileSettings("America/Vancouver", 20, "en", null, "Precise, flexible Academic English", false, true, "light", null, false, 5d, "standard", false, "efficient", soundKey, null, "balanced", false));
        _ctx.IeltsProfiles.Add(profile);
        // The creation event records the trimmed name and an opening wallet of 10.
        AddEvent(profile.Id, "profile-created", new { profile.Name, Wallet = 10 });
        if (operationId != null)
            _ctx.IeltsOperations.Add(new IeltsOperation { Id = operationId, ProfileId = profile.Id, Hash = hash, ResultJson = Wire.Encode(profile), At = Now });
        // One save persists the profile, its event and the operation record before the commit.
        await _ctx.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return profile;
    }

    /// <summary>Reads a visible profile projection.</summary>
    public Task<ProfileProjection> Read(Actor actor, Guid id, CancellationToken ct = default) =>
        ReadProjection(actor, id, ct);

    /// <summary>Lists a profile's tasks.</summary>
    public async Task<IeltsTask[]> Tasks(Actor actor, Guid profile, CancellationToken ct = default) =>
        await Authorized(actor, profile, ct)
            ? await _ctx.IeltsTasks.AsNoTracking().Where(t => t.ProfileId == profile).OrderBy(t => t.OpenedAt).ThenBy(t => t.Id).ToArrayAsync(ct)
            : Array.Empty<IeltsTask>();

    /// <summary>
    /// Returns null when the actor is not authorized, or when the task does not exist or belongs to
    /// another profile.
    /// </summary>
    public async Task<IeltsTask> TaskById(
        Actor actor,
        Guid profile,
        Guid task,
        CancellationToken ct = default)
        => !await Authorized(actor, profile, ct) ? null : await _ctx.IeltsTasks.AsNoTracking()
               .SingleOrDefaultAsync(t => t.Id == task && t.ProfileId == profile, ct);

    /// <summary>Loads the stored catalogue.</summary>
    public async Task<ContentBundle> Content(CancellationToken ct = default, bool learning = false)
    {
        var records = await _ctx.IeltsContent.AsNoTracking().Where(c => c.Kind == "record").ToArrayAsync(ct);
        var items = await _ctx.IeltsContent.AsNoTracking().Where(c => c.Kind == "item").ToArrayAsync(ct);
        var forms = await _ctx.IeltsContent.AsNoTracking().Where(c => c.Kind == "form").ToArrayAsync(ct);
        try
        {
            // The base hash covers every stored row, including older versions, and is computed
            // before the bundle is reduced to the newest versions. For example, item rows for "q1"
            // at versions 1 and 3 both feed the hash, but only version 3 stays in Items.
            var source = new ContentBundle(1, "ielts-store", 1, BaseHashOf(records.Concat(items).Concat(forms)),
                records.Select(x => Wire.Decode<CatalogueRecord>(x.Json)).ToArray(),
                items.Select(x => Wire.Decode<Question>(x.Json)).ToArray(),
                forms.Select(x => Wire.Decode<CheckpointForm>(x.Json)).ToArray());
            // The newest version of each id is current; the older ones stay in the content history.
            source = source with { Records = [.. source.Records.GroupBy(r => r.Id).Select(g => g.MaxBy(r => r.Version)!)],
                Items = [.. source.Items.GroupBy(q => q.Id).Select(g => g.MaxBy(q => q.Version)!)], Forms = [.. source.Forms.GroupBy(f => f.Id).Select(g => g.MaxBy(f => f.Version)!)] };
            return learning
                ? Release.EligibleForLearning(source)
                : source;
        }
        catch (JsonException ex)
        {
            // Any JSON decode failure in the stored rows is rethrown as this error, with the
            // original exception kept as the inner one.
            throw new InvalidOperationException("Stored nominee content is incompatible; release the nominee and import its version again.", ex);
        }
    }

    /// <summary>Reads all content rows for one item id, newest version first.</summary>
    public async Task<IeltsContent[]> ContentHistory(
        Actor actor,
        string id,
        CancellationToken ct = default)
        => !actor.CanAuthor ? [] : await _ctx.IeltsContent.AsNoTracking()
            .Where(c => c.Id == id).OrderByDescending(c => c.Version)
            .ToArrayAsync(ct);

    /// <summary>
    /// The id must be 1 to 40 characters, each a lowercase ASCII letter or a hyphen, the version
    /// must lie between 1 and ReviewHistoryLimit, and the state must be one of the three names.
    /// </summary>
    internal static bool ValidTutorial(TutorialChange c) =>
        c.Id is { Length: >= 1 and <= 40 } &&
        c.Id.All(ch => ch is >= 'a' and <= 'z' or '-') &&
        c.Version is >= 1 and <= ReviewHistoryLimit &&
        c.State is "open" or "collapsed" or "hidden";

    /// <summary>
    /// Scope strings that do not parse as GUIDs are dropped, as is Guid.Empty, and duplicates are
    /// removed.
    /// </summary>
    static Guid[] ProfileScopeIds(Actor actor) =>
        actor.ProfileScopes
            .Select(scope => Guid.TryParse(scope, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty).Distinct().ToArray();

    static bool HasProfileScope(Actor actor, Guid id) => ProfileScopeIds(actor).Contains(id);

    static bool CanRead(Actor actor, IeltsProfile p) =>
        p.OwnerId == actor.Id || HasProfileScope(actor, p.Id);
    /// <summary>
    /// An owner can correct only from a local actor. Anyone holding the profile's scope also needs
    /// the CanCorrect flag.
    /// </summary>
    static bool CanCorrect(Actor actor, IeltsProfile p) =>
        (actor.Local && p.OwnerId == actor.Id) ||
        (actor.CanCorrect && HasProfileScope(actor, p.Id));

    /// <summary>
    /// The event is staged with a hyphen-free GUID id and the current time, and nothing is written
    /// until the context is saved.
    /// </summary>
    void AddEvent<T>(Guid profile, string kind, T value) =>
        _ctx.IeltsEvents.Add(new IeltsEvent
        {
            Id = Guid.NewGuid().ToString("N"), ProfileId = profile, Kind = kind,
            Payload = Wire.Encode(value), At = Now
        });

    public async Task<LearnerReportSnapshot> LearnerReport(
        Actor actor,
        Guid profileId,
        LearnerReportFilter filter = null,
        bool answerKeyOnly = true,
        CancellationToken ct = default)
    {
        var input = await ReportInput(actor, profileId, answerKeyOnly, ct);
        // Returns null when the profile is not readable. A missing filter becomes a default one.
        return input is null ? null : GalbeDor.LearnerReport.Build(input, filter ?? new(), Now);
    }

    public async Task<(IeltsProfile Profile, LearnerTotals Totals, long LapEvents)?> ScoreTotals(
        Actor actor,
        Guid profileId,
        bool answerKeyOnly = true,
        CancellationToken ct = default)
    {
        var state = await Read(actor, profileId, ct);
        var report = await ReportInput(actor, profileId, answerKeyOnly, ct);
        // The projection is read here and again inside ReportInput, and a null from either yields
        // null. LapEvents counts the events of the SessionClock lap kind.
        return state is null || report is null ? null : (
            state.Profile,
            GalbeDor.LearnerReport.Totals(report, Now),
            state.Events.LongCount(e => e.Kind == SessionClock.LapEvent));
    }

    /// <summary>
    /// Builds report input from the unfiltered catalogue, the profile's self-check events and its
    /// settings for time zone and long questions. Returns null when Read finds no visible profile.
    /// </summary>
    async Task<LearnerReportInput> ReportInput(
        Actor actor,
        Guid profileId,
        bool answerKeyOnly,
        CancellationToken ct) => await Read(actor, profileId, ct) is { } state
        ? await Content(ct) is var content && Wire.Decode<ProfileSettings>(state.Profile.SettingsJson) is var settings
            ? new LearnerReportInput(state.Evidence, state.Attempts, state.Assessments, content.Records, content.Items,
                state.Events.Where(e => e.Kind == SelfCheckEvent).Select(e => Wire.Decode<SelfCheck>(e.Payload)).ToArray(), content.BaseHash, settings.TimeZone, answerKeyOnly, LongQuestions: settings.LongQuestions)
            : null
        : null;

    /// <summary>
    /// Grants at most one new milestone per attempt. Candidates are a family milestone for a
    /// perfect score, a transfer milestone for each qualifying unfamiliar observation, and a
    /// recovery milestone for each target that recovered after recurring mistakes.
    /// </summary>
    void Award(IeltsProfile profile, ProfileProjection state, Attempt attempt, Assessment grade, Score score)
    {
        // Practice modes, timed-out attempts, unpublished questions, incomplete scores and any
        // dependent unit earn no milestone.
        if (attempt.Mode is LearningMode.Daily or LearningMode.Focused or LearningMode.Comfort or LearningMode.Study ||
            attempt.TimedOut || attempt.Question.Status != ReviewStatus.Published || !score.Complete || score.Units.Any(u => !u.Independent))
            return;
        var candidates = new List<(string Key, int Bonus)>();
        if (score.Quality is 5)
            candidates.Add(("family:" + attempt.Question.Family, IeltsLearningPolicy.RewardFamilyHints));
        foreach (var e in AssessmentEngine.Observe(attempt, grade).Where(e => e.Quality >= IeltsLearningPolicy.QualifyingQuality && e.Independent))
        {
            if (e.Unfamiliar) candidates.Add(($"transfer:{e.TargetId}@{e.ScopeVersion}", IeltsLearningPolicy.RewardTransferHints));
            // Prior evidence is restricted to eligible, independent, non-study observations of the
            // same target and scope version.
            var prior = AssessmentEngine.Eligible(state.Evidence.Where(x =>
                x.Mode != LearningMode.Study && x.TargetId == e.TargetId && x.ScopeVersion == e.ScopeVersion && x.Independent));
            var failures = prior.Where(x => x.Mistakes.Length > 0).ToArray();
            // Recovery needs at least the minimum number of failures, spread over two or more
            // distinct items and two or more sessions.
            if (failures.Length < IeltsLearningPolicy.RecurrenceMinimumInstances || failures.Select(x => x.ItemId).Distinct().Count() < 2 || failures.Select(x => x.SessionId).Distinct().Count() < 2) continue;
            var lastFailure = failures.Max(x => x.At);
            // Successes count only after the last failure and must be due and qualifying, with the
            // current observation included.
            var success = prior.Concat([e]).Where(x => x.At > lastFailure && x.WasDue && x.Quality >= IeltsLearningPolicy.QualifyingQuality).ToArray();
            if (success.Select(x => x.LocalDay).Distinct().Count() >= IeltsLearningPolicy.RewardRecoveryDays && success.Select(x => x.ItemId).Distinct().Count() >= IeltsLearningPolicy.RewardRecoveryItems)
                candidates.Add(($"recovery:{e.TargetId}@{e.ScopeVersion}", IeltsLearningPolicy.RewardRecoveryHints));
        }
        // Milestones the profile already holds are skipped. The highest bonus wins, and ties go to
        // the ordinally smaller key.
        var next = candidates.Where(c => !state.Milestones.Contains(c.Key)).OrderByDescending(c => c.Bonus).ThenBy(c => c.Key, StringComparer.Ordinal).FirstOrDefault();
        // With no candidate left, FirstOrDefault returns the default tuple, whose Key is null.
        if (next.Key is null) return;
        // Credit is capped at the hint cap. If the cap were 10, a balance of 8 and a bonus of 5
        // would grant 2; at or above the cap, the milestone is still recorded but no wallet event
        // is added.
        var granted = Math.Min(IeltsLearningPolicy.HintCreditCap - state.HintBalance, next.Bonus);
        AddEvent(profile.Id, "milestone", new Milestone(next.Key, granted, attempt.Id));
        if (granted > 0) AddEvent(profile.Id, "wallet", new WalletChange(granted, next.Key));
    }
}
