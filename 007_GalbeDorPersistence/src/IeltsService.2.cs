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
    async Task<IeltsCheckpoint> SaveCheckpoint(
        IeltsProfile profile,
        string name,
        string contentHash,
        CancellationToken ct)
    {
        // The nullable cast makes a profile with no events give 0 instead of throwing.
        var watermark = await rg.IeltsEvents.Where(e => e.ProfileId == profile.Id).MaxAsync(e => (long?)e.Sequence, ct) ?? 0;
        var tasks = await rg.IeltsTasks.Where(t => t.ProfileId == profile.Id && t.State != "done").Select(t => t.Id).ToArrayAsync(ct);
        var taskIds = tasks.Select(t => t.ToString()).ToArray();
        var id = Guid.NewGuid();
        var settings = Wire.Decode<ProfileSettings>(profile.SettingsJson);
        // Only tasks in attempt carry their drafts. Other unfinished tasks are kept as ids.
        var working = await rg.IeltsTasks.AsNoTracking().Where(t =>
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
        // Added to the context only; nothing is saved until the caller calls SaveChanges.
        rg.IeltsCheckpoints.Add(row);
        return row;
    }

    public static IEnumerable<IeltsContent> ContentRows(ContentBundle bundle)
    {
        foreach (var r in bundle.Records)
            yield return ContentRow(r.Id, r.Version, "record", Wire.Encode(r), r.Status.ToString().ToLowerInvariant());
        foreach (var q in bundle.Items)
            yield return ContentRow(q.Id, q.Version, "item", Wire.Encode(q), q.Status.ToString().ToLowerInvariant());
        // Forms are always stored with status "draft".
        foreach (var f in bundle.Forms)
            yield return ContentRow(f.Id, f.Version, "form", Wire.Encode(f), "draft");
    }

    public static (string Mode, string Rejection) StudySwitchBack(IeltsTask task, ProfileProjection state)
    {
        if (task.State != "attempt" || task.Mode != "study")
            return (null, "Only an unfinished task in study can be scored again.");
        var id = task.Id.ToString();
        IeltsEvent began = null;
        string from = null;
        // Events are walked in sequence order and every match overwrites the last, so the latest
        // study claim for the task decides.
        foreach (var claim in state.Events.Where(e => e.Kind == "study").OrderBy(e => e.Sequence))
        {
            using var document = JsonDocument.Parse(claim.Payload);
            if (document.RootElement.TryGetProperty("taskId", out var tid) &&
                tid.GetString() == id)
            {
                began = claim;
                from = document.RootElement.TryGetProperty("from", out var f) &&
                       f.ValueKind == JsonValueKind.String
                    ? f.GetString()
                    : null;
            }
        }
        // Study counts only as a switch-back when the claim recorded a string "from" mode that is
        // one of the scored modes.
        if (began is null || from is null || !ScoredModes.Contains(from))
            return (null, "This task started in study, so it stays unscored.");
        // Any help delivered for this task after the claim keeps it unscored.
        if (state.Events.Any(e => e.Sequence > began.Sequence && e.Kind == "help" &&
                                 Wire.Decode<HelpDelivery>(e.Payload).TaskId == id))
            return (null, "Help was opened in study, so this task stays unscored.");
        // An attempt submitted at the same instant as the claim also disqualifies the task.
        if (state.Attempts.Any(a => a.TaskId == id && a.SubmittedAt >= began.At))
            return (null, "A part was submitted in study, so this task stays unscored.");
        return (from, null);
    }

    /// <summary>
    /// Any unknown mode shows as "Daily".
    /// </summary>
    static string ModeName(string mode) => mode switch
    {
        "focused" => "Focused",
        "comfort" => "Comfort",
        _ => "Daily",
    };

    public IeltsService(IIeltsDataContext db, TimeProvider clock)
    {
        rg = db;
        rh = clock;
    }

    /// <summary>Authoritative timestamp.</summary>
    public DateTimeOffset Now => rh.GetUtcNow();

    /// <summary>Deterministic seed.</summary>
    public static int DecisionSeed(Guid profileId, Guid taskId, long revision) =>
        BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes($"{profileId:N}|{taskId:N}|{revision}")), 0) & int.MaxValue;

    /// <summary>Profiles visible to the actor.</summary>
    public Task<IeltsProfile[]> Profiles(Actor actor, CancellationToken ct = default)
    {
        // Matches the owner, or an operator with an open-ended grant on a profile that has a
        // projection row. Archived profiles are excluded. The Id tie-break keeps the order stable.
        return rg.IeltsProfiles
            .Where(p => p.OwnerId == actor.Id || rg.ProfileProjections.Any(x => x.ProfileId == p.Id)).Where(p => p.ArchivedAt == null &&
                        (p.OwnerId == actor.Id || rg.IeltsAccessGrants.Any(grant =>
                            grant.ProfileId == p.Id &&
                            grant.OperatorId == actor.Id &&
                            grant.EndsAt == null)))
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
        // The length is checked before trimming, but the stored name is trimmed.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 120) throw new ArgumentException("Use a profile name of 1–120 characters.");
        if (soundKey is not (null or "tr" or "ipa"))
            throw new ArgumentException("Choose Turkish letters or IPA only for sound notes.");
        // soundKey is left out of the hash when null, so a call without it and a call with it
        // never share a replay.
        var hash = Wire.Hash(soundKey is null
            ? Wire.Encode(new { actor = actor.Id, name, kind = "create-profile" })
            : Wire.Encode(new { actor = actor.Id, name, kind = "create-profile", soundKey }));
        await using var tx = await rg.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        if (operationId != null)
        {
             // The id format is checked only when an operation id is given. Without one, every
             // call creates a new profile.
             if (!Guid.TryParse(operationId, out _)) throw new ArgumentException("A GUID operation identity is required.");
            var replay = await rg.IeltsOperations.AsNoTracking().SingleOrDefaultAsync(o => o.Id == operationId, ct);
            if (replay != null)
            {
                if (replay.Hash != hash) throw new ArgumentException("Operation identity conflict.");
                return Wire.Decode<IeltsProfile>(replay.ResultJson);
            }
        }
        var profile = new IeltsProfile { Id = Guid.NewGuid(), OwnerId = actor.Id, Name = name.Trim(), CreatedAt = Now };
        // Settings are written only when a sound key is given. Otherwise the profile keeps its
        // default SettingsJson.
        if (soundKey != null)
            profile.SettingsJson = Wire.Encode(new ProfileSettings("America/Vancouver", 20, "en", null, "Precise, flexible Academic English", false, true, "light", null, false, 5d, "standard", false, "efficient", soundKey, null, "balanced", false));
        rg.IeltsProfiles.Add(profile);
        AddEvent(profile.Id, "profile-created", new { profile.Name, Wallet = 10 });
        // The operation row is saved in the same transaction as the profile, so a replay always
        // finds the profile it returned.
        if (operationId != null)
            rg.IeltsOperations.Add(new IeltsOperation { Id = operationId, ProfileId = profile.Id, Hash = hash, ResultJson = Wire.Encode(profile), At = Now });
        await rg.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return profile;
    }

    /// <summary>Reads a visible profile projection.</summary>
    public Task<ProfileProjection> Read(Actor actor, Guid id, CancellationToken ct = default) =>
        ReadProjection(actor, id, ct);

    /// <summary>Lists a profile's tasks.</summary>
    public async Task<IeltsTask[]> Tasks(Actor actor, Guid profile, CancellationToken ct = default) =>
        await Authorized(actor, profile, ct)
            ? await rg.IeltsTasks.AsNoTracking().Where(t => t.ProfileId == profile).OrderBy(t => t.CreatedAt).ThenBy(t => t.Id).ToArrayAsync(ct)
            : Array.Empty<IeltsTask>();

    public async Task<IeltsTask> TaskById(
        Actor actor,
        Guid profile,
        Guid task,
        CancellationToken ct = default)
        => !await Authorized(actor, profile, ct) ? null : await rg.IeltsTasks.AsNoTracking()
               .SingleOrDefaultAsync(t => t.Id == task && t.ProfileId == profile, ct);

    /// <summary>Loads the stored catalogue.</summary>
    public async Task<ContentBundle> Content(CancellationToken ct = default, bool learning = false)
    {
        var records = await rg.IeltsContent.AsNoTracking().Where(c => c.Kind == "record").ToArrayAsync(ct);
        var items = await rg.IeltsContent.AsNoTracking().Where(c => c.Kind == "item").ToArrayAsync(ct);
        var forms = await rg.IeltsContent.AsNoTracking().Where(c => c.Kind == "form").ToArrayAsync(ct);
        try
        {
            var source = new ContentBundle(
                records.Select(x => Wire.Decode<CatalogueRecord>(x.Json)).ToArray(),
                items.Select(x => Wire.Decode<Question>(x.Json)).ToArray(),
                forms.Select(x => Wire.Decode<CheckpointForm>(x.Json)).ToArray());
            // With learning set, only the Release-filtered subset is returned.
            return learning
                ? Release.EligibleForLearning(source)
                : source;
        }
        catch (JsonException ex)
        {
            // Any undecodable stored row fails the whole load rather than being skipped.
            throw new InvalidOperationException("Stored nominee content is incompatible; release the nominee and import its version again.", ex);
        }
    }

    /// <summary>Reads all content rows for one item id, newest version first.</summary>
    public async Task<IeltsContent[]> ContentHistory(
        Actor actor,
        string id,
        CancellationToken ct = default)
        => !actor.CanAuthor ? [] : await rg.IeltsContent.AsNoTracking()
            .Where(c => c.Id == id).OrderByDescending(c => c.Version)
            .ToArrayAsync(ct);

    /// <summary>
    /// Ids are 1–40 characters of lowercase a–z or '-'.
    /// </summary>
    internal static bool ValidTutorial(TutorialChange c) =>
        c.Id is { Length: >= 1 and <= 40 } &&
        c.Id.All(ch => ch is >= 'a' and <= 'z' or '-') &&
        c.Version is >= 1 and <= ReviewHistoryLimit &&
        c.State is "open" or "collapsed" or "hidden";

    /// <summary>Validates and records a seed bundle.</summary>
    public async Task<SeedUpgradeResult> Seed(ContentBundle seed, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(seed);
        // All validation runs before the transaction opens, so an invalid bundle writes nothing.
        foreach (var record in seed.Records)
            if (!record.Configuration.ValidFor(record.Class))
                throw new InvalidOperationException($"Invalid configuration for {record.Id}.");
        foreach (var item in seed.Items) AssessmentEngine.Validate(item);
        foreach (var report in seed.Memories)
        {
            // Each target names either a 64-character lowercase-hex id or a section, never both
            // and never neither.
            if (report.ProfileId == default ||
                string.IsNullOrWhiteSpace(report.Kind) ||
                report.Kind.Length > 40 ||
                report.Title is { Length: > 120 } ||
                report.Expiry is { Length: > 40 } ||
                report.Note is { Length: > 800 } ||
                report.Contexts.Length > 10 ||
                report.Contexts.Any(c => c is not (null or "daily" or "focused" or "comfort" or "marked" or "timed") || c is "" or { Length: > 80 }) ||
                report.Targets.Length is < 1 or > 10 ||
                report.Targets.Any(t => t.TargetId is not (null or { Length: 64 }) ||
                                        !string.IsNullOrWhiteSpace(t.TargetId) && t.TargetId.Any(ch => !(ch is >= '0' and <= '9' or >= 'a' and <= 'f')) ||
                                        string.IsNullOrWhiteSpace(t.TargetId) == string.IsNullOrWhiteSpace(t.Section) ||
                                        t.Section is not (null or "listening" or "reading" or "writing" or "speaking") ||
                                        t.ScopeVersion is < 1 or > ReviewHistoryLimit))
                throw new InvalidOperationException("Invalid public memory report rule.");
        }
        foreach (var support in seed.SupportResources)
        {
             // A resource needs a content id or an https URL. Wallet thresholds range from 0 to
             // 20.
             if (support.ContentId is not (null or { Length: <= 64 }) ||
                 string.IsNullOrWhiteSpace(support.ContentId) && string.IsNullOrWhiteSpace(support.Url) ||
                 support.Title is not { Length: > 0 and <= 120 } || support.Section is not (null or "listening" or "reading" or "writing" or "speaking") ||
                 support.MinimumWalletBalance is < 0 or > 20 ||
                 support.Url is { Length: > 2048 } || support.Url is { Length: > 0 } value && !(value.StartsWith("https://", StringComparison.Ordinal) && Uri.TryCreate(value, UriKind.Absolute, out _)) ||
                 support.RequiredPerformance is not (null or "below-band-5") || support.RequiredPerformance is null && (support.Partner is not (null or { Length: <= 80 }) || support.Title is not { Length: > 0 and <= 120 })) throw new InvalidOperationException("Invalid lesson connection.");
        }
        // Tutorial ids must be unique under ordinal comparison.
        var distinct = seed.Tutorials.Select(t => t.Id).Distinct(StringComparer.Ordinal).Count();
        if (distinct != seed.Tutorials.Length || seed.Tutorials.Any(t => !ValidTutorial(t)))
            throw new InvalidOperationException("A tutorial change must use a bounded id, version and state.");
        await using var tx = await rg.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        await rg.Database.ExecuteSqlInterpolatedAsync($"SELECT ielts_lock_seed()", ct);
        var existing = await rg.IeltsContent.AsNoTracking().ToDictionaryAsync(c => (c.Id, c.Version), c => c, ct);
        var durableMemories = await rg.LearnerMemories.AsNoTracking()
            .Select(m => m.Id).ToArrayAsync(ct);
        var added = 0; var records = 0; var items = 0; var forms = 0;
        foreach (var row in ContentRows(seed))
        {
            // Reseeding an identical (Id, Version) is skipped. The same key with a different hash
            // aborts the whole seed.
            if (existing.TryGetValue((row.Id, row.Version), out var found))
            {
                if (found.Hash != row.Hash) throw new InvalidOperationException($"Conflicting version for {row.Id}.");
                continue;
            }
            rg.IeltsContent.Add(row); added++;
            if (row.Kind == "record")
                records += Wire.Decode<CatalogueRecord>(row.Json).Active &&
                           row.Hash == "nominee"
                    ? 1 : 0;
            else if (row.Kind == "item") items++;
            else
            {
                var form = Wire.Decode<CheckpointForm>(row.Json);
                // Form items are checked against memory ids read before this loop, so a memory
                // added by this same seed does not satisfy the check.
                if (form.Items.Any(i => !durableMemories.Contains(i.Item.Id)))
                    throw new InvalidOperationException("A website form references an unknown public memory rule.");
                forms++;
            }
        }
        var buckets = await rg.LearningBuckets.ToArrayAsync(ct);
        foreach (var report in seed.Memories)
        {
            // Single throws unless the report has exactly one target, although validation above
            // allows up to ten.
            var target = report.Targets.Single();
            // A catalogue target must match the bucket's scope version. A section target matches
            // by the "section:" id alone.
            var bucket = target.TargetId is { } catalogue
                ? buckets.SingleOrDefault(b => b.ProfileId == report.ProfileId && b.TargetId == catalogue && b.ScopeVersion == target.ScopeVersion)
                : target.Section is { } section
                    ? buckets.SingleOrDefault(b => b.ProfileId == report.ProfileId && b.TargetId == $"section:{section}")
                    : null;
            if (bucket is null)
                throw new InvalidOperationException("A public memory rule must target one existing memory skill for that profile.");
            foreach (var context in report.Contexts)
                if (context is not ("daily" or "focused" or "comfort"))
                    throw new InvalidOperationException("Public memory contexts must be daily, focused or comfort.");
            // A memory id already in the store must match its stored rule field by field. It is
            // never updated in place.
            if (await rg.LearnerMemories.AsNoTracking()
                    .SingleOrDefaultAsync(m => m.Id == report.Id, ct) is { } stored)
            {
                // Scope is the contexts sorted ordinally and joined with commas, or "any" when
                // there are none. For example, ["focused","daily"] gives "daily,focused".
                var scope = report.Contexts is [] ? "any" : string.Join(',', report.Contexts.Order(StringComparer.Ordinal));
                var targetId = target.TargetId ?? $"section:{target.Section}";
                var compatible = stored.ProfileId == report.ProfileId &&
                                 stored.Kind == report.Kind &&
                                 stored.Scope == scope &&
                                 stored.TargetId == targetId &&
                                 stored.ScopeVersion == target.ScopeVersion &&
                                 stored.Window == report.WindowDays &&
                                 stored.Minimum == report.Minimum &&
                                 stored.Weight == report.Weight;
                if (!compatible)
                    throw new InvalidOperationException("A public memory id must retain its released rule.");
            }
            else
                rg.LearnerMemories.Add(new LearnerMemory
                {
                    Id = report.Id,
                    ProfileId = report.ProfileId,
                    Kind = report.Kind,
                    Scope = report.Contexts is [] ? "any" : string.Join(',', report.Contexts.Order(StringComparer.Ordinal)),
                    TargetId = target.TargetId ?? $"section:{target.Section}",
                    ScopeVersion = target.ScopeVersion,
                    Window = report.WindowDays,
                    Minimum = report.Minimum,
                    Weight = report.Weight,
                    At = Now,
                });
        }
        var activeSupport = seed.SupportResources.Where(x => x.Enabled)
            .OrderBy(x => x.Id).ToArray();
        var storedSupport = await rg.SupportResources.AsNoTracking().ToDictionaryAsync(x => x.Id, ct);
        var imported = activeSupport.Any(x => !storedSupport.TryGetValue(x.Id, out var found) || found != x);
        if (imported)
        {
            // Once any support event exists, an imported support change is refused.
            if (await rg.IeltsEvents.AnyAsync(e => e.Kind == "support", ct))
                throw new InvalidOperationException("A changed support resource requires data migration.");
            var digest = new ArrayBufferWriter<byte>(); var writer = new Utf8JsonWriter(digest);
            JsonSerializer.Serialize(writer, activeSupport, Wire.EventOptions());
            writer.Flush();
            // Support resources are ordered by Id before hashing, so the same enabled set always
            // gives the same 32-hex-character digest.
            var id = "support-" + Convert.ToHexString(SHA256.HashData(digest.WrittenSpan)).ToLowerInvariant()[..32];
            // The event goes to the lowest profile id, or to Guid.Empty when no profile exists.
            if (!await rg.IeltsEvents.AnyAsync(e => e.Id == id, ct))
                AddEvent((await rg.IeltsProfiles.Select(p => p.Id).ToArrayAsync(ct))
                    .OrderBy(x => x).FirstOrDefault(), "support", activeSupport);
        }
        await rg.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new(records, items, forms, added, 0, 0, []);
    }

    /// <summary>Applies a command; replay with an equal id returns its stored effect.</summary>
    public async Task<Outcome<CommandReceipt>> Execute(Actor actor, Guid profileId, Command command, CancellationToken ct = default)
    {
        if (command.OperationId is not { Length: 36 } ||
            !Guid.TryParseExact(command.OperationId, "D", out _))
            throw new ArgumentException("A canonical lowercase GUID operation identity is required.");
        var id = command.OperationId;
        var hash = AssessmentEngine.Hash(Wire.Encode(command.Payload));
        // At most two tries. A transient failure is followed by a stored-operation lookup, because
        // the failed try may still have committed; if so, the stored effect is returned instead of
        // running the command again.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                return await ExecuteTransaction(actor, profileId, command, ct);
            }
            catch (Exception ex) when (IsTransient(ex))
            {
                // Drops the events and operation rows the failed try left tracked, so the next
                // SaveChanges does not write them a second time.
                rg.IeltsEvents.Local.Clear();
                rg.IeltsOperations.Local.Clear();
                var replay = await rg.IeltsOperations.AsNoTracking().SingleOrDefaultAsync(o => o.Id == id, ct);
                if (replay != null)
                {
                    if (replay.Hash != hash) throw new ArgumentException("Operation identity conflict.");
                    return new Outcome<CommandReceipt>(
                        replay.Status,
                        new CommandReceipt(Wire.Decode<EffectResult>(replay.ResultJson), true),
                        0,
                        replay.SnapshotJson is null ? [] : [Wire.Decode<Milestone>(replay.SnapshotJson)]);
                }
                // Only a DbUpdateException on the first try leads to a retry. Any other transient
                // error is rethrown once the replay lookup finds nothing.
                if (ex is DbUpdateException && attempt == 0) continue;
                if (ex is not DbUpdateException) throw;
            }
        }
        // Reached only when both tries ended in a DbUpdateException and no operation row was
        // stored under this id.
        throw new InvalidOperationException("Operation identity conflict.");
    }

    async Task<Outcome<CommandReceipt>> ExecuteTransaction(
        Actor actor,
        Guid profileId,
        Command command,
        CancellationToken ct)
    {
        await using var tx = await rg.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var id = command.OperationId;
        var hash = AssessmentEngine.Hash(Wire.Encode(command.Payload));
        // The replay check runs inside the serializable transaction, so two requests with the same
        // id cannot both get past it and apply the command.
        var replay = await rg.IeltsOperations.AsNoTracking().SingleOrDefaultAsync(o => o.Id == id, ct);
        if (replay != null)
        {
            if (replay.Hash != hash) throw new ArgumentException("Operation identity conflict.");
            return new Outcome<CommandReceipt>(
                replay.Status,
                new CommandReceipt(Wire.Decode<EffectResult>(replay.ResultJson), true),
                0,
                replay.SnapshotJson is null ? [] : [Wire.Decode<Milestone>(replay.SnapshotJson)]);
        }
        var profile = await rg.IeltsProfiles.SingleOrDefaultAsync(p => p.Id == profileId, ct) ?? throw new InvalidOperationException("Profile not found.");
        // A profile the actor cannot see gets the same "not found" error as a missing one.
        var state = await Read(actor, profileId, ct) ?? throw new InvalidOperationException("Profile not found.");
        var result = await Apply(actor, profile, state, command, ct);
        // Rejected, blocked and other non-applied outcomes store no operation row and are not
        // committed, so a later call with the same id is evaluated again.
        if (result.Status is not "applied" and not "noop") return result;
        foreach (var milestone in result.Milestones) AddEvent(profile.Id, "milestone", milestone);
        var value = result.Value.Result;
        // Only the first milestone is kept in SnapshotJson, so a replay returns at most one
        // milestone even when more were applied.
        rg.IeltsOperations.Add(new IeltsOperation { Id = id, ProfileId = profile.Id, Hash = hash, ResultJson = Wire.Encode(value), SnapshotJson = result.Milestones.Length == 0 ? null : Wire.Encode(result.Milestones[0]), Status = result.Status, At = Now });
        await rg.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Read after the commit: the highest event sequence for the profile at that moment, or 0
        // when it has no events.
        return result with { Value = result.Value with { CommittedSequence = rg.IeltsEvents.Where(e => e.ProfileId == profile.Id).Max(e => (long?)e.Sequence) ?? 0 } };
    }

    /// <summary>
    /// Scopes that do not parse, Guid.Empty and duplicates are dropped.
    /// </summary>
    static Guid[] ProfileScopeIds(Actor actor) =>
        actor.ProfileScopes
            .Select(scope => Guid.TryParse(scope, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty).Distinct().ToArray();

    static bool HasProfileScope(Actor actor, Guid id) => ProfileScopeIds(actor).Contains(id);

    static bool CanRead(Actor actor, IeltsProfile p) =>
        p.OwnerId == actor.Id || HasProfileScope(actor, p.Id);
    /// <summary>
    /// A local actor corrects their own profiles, and a corrector needs a scope for the profile.
    /// </summary>
    static bool CanCorrect(Actor actor, IeltsProfile p) =>
        (actor.Local && p.OwnerId == actor.Id) ||
        (actor.CanCorrect && HasProfileScope(actor, p.Id));

    /// <summary>
    /// Each event gets a new 32-character id and the service clock time.
    /// </summary>
    void AddEvent<T>(Guid profile, string kind, T value) =>
        rg.IeltsEvents.Add(new IeltsEvent
        {
            Id = Guid.NewGuid().ToString("N"), ProfileId = profile, Kind = kind,
            Payload = Wire.Encode(value), At = Now
        });

    async Task<Outcome<CommandReceipt>> Apply(
        Actor actor,
        IeltsProfile profile,
        ProfileProjection state,
        Command command,
        CancellationToken ct)
    {
        // True while any repair or reconciliation is queued or running for the profile. It only
        // changes the status string of some arms.
        var async = rg.ContentReleaseRepairs.Any(r => r.Profile == profile.Id && (r.Status == "queued" || r.Status == "running")) ||
            rg.ContentReconciliations.Any(r => r.Profile == profile.Id && (r.Status == "queued" || r.Status == "running"));
        Outcome<CommandReceipt> Recorded<T>(string kind, T value, EffectResult effect)
        {
            AddEvent(profile.Id, kind, value);
            return new("applied", new(effect, []));
        }
        // The first matching arm wins, and a failed permission or state guard falls through to
        // "not-permitted".
        return command.Payload switch
        {
            TutorialChange tutorial when CanCorrect(actor, profile) && ValidTutorial(tutorial) => TutorialChanged(profile, state, tutorial, async),
            SetBranch b when CanCorrect(actor, profile)
                && (b.Branch == "study" || b.Branch == "scored")
                && b.ScopeVersion == state.Profile.ScopeVersion
                && b.RecordVersion == state.Contents.Records.SingleOrDefault(r => r.Id == b.RecordId)?.Version
                && (state.Tasks.Count(t => t.State is "open" or "attempt") == 0 ||
                    state.Contents.Records.AnyKnown(r => r.Id == b.RecordId)) => SetBranch(profile, state, b, async ? "applied-with-acknowledged-repairs" : "applied", ct),
            PreferenceCommand p when CanCorrect(actor, profile) => await Preference(profile, state, p, async ? "applied-with-acknowledged-repairs" : "applied"),
            HelpRequest h when actor.CanUseHelp(profile.OwnerId, profile.Id)
                && state.Tasks.App(h.TaskId)?.State == "attempt" => Help(profile, h, async ? "applied-with-repairs" : "applied"),
            HelpOffer offer when actor.CanUseHelp(profile.OwnerId, profile.Id)
                && state.Tasks.App(offer.TaskId)?.State == "attempt" => await DeliverHelp(profile, state, command, ct),
            HintRequest h when actor.CanUseHelp(profile.OwnerId, profile.Id)
                && state.Tasks.App(h.TaskId)?.State == "attempt" => Hint(profile, h),
            TaskSelect s when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Tasks.App(s.TaskId)?.State is "open" or "attempt"
                && state.Contents.Items.SingleOrDefault(q => q.Id == s.ItemId)?.Version == s.Version => Select(profile, state, s, state.Contents.Items.Single(q => q.Id == s.ItemId), ct),
            TaskAdvance adv when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Tasks.App(adv.FromTaskId) is { State: "attempt" } from
                => Advance(profile, state, from, adv.ToTaskId, ct),
            StudyPause p when actor.CanUseHelp(profile.OwnerId, profile.Id) => Lifecycle(profile, state, "manual-pause", "applied-with-repairs", new[] { "open", "attempt" }),
            StudyResume when actor.CanUseHelp(profile.OwnerId, profile.Id) => Lifecycle(profile, state, "study-resumed", "applied-with-repairs", "study-paused"),
            StudyResults _ when actor.CanUseHelp(profile.OwnerId, profile.Id) => StudyResults(profile, state),
            SessionResults _ when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Sessions.App(command.SessionId)?.EndedAt == null => SessionResults(profile, state),
            SessionBreak when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Sessions.App(command.SessionId)?.EndedAt == null => await Submit(profile, state, command, ct),
            StudyView v when actor.CanAuthor => StudyView(profile, state, v.ItemId),
            StageBegin when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Contents.Forms.Any(f => f.TestForm && f.Id == command.FormId && f.Version == command.FormVersion) => await Stage(profile, state, command, ct),
            BlockBegin when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Stages.App(command.FormId)?.EndedAt == null => Block(profile, state, command),
            Reflection when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Attempts.App(command.TaskId, command.Version)?.TimedOut != true =>
                Recorded("reflect", new { command.TaskId, command.ItemId, command.Version, command.Note }, new EffectResult() with { AttemptId = command.AttemptId }),
            MoveTask move when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Tasks.App(move.TaskId) is not null => Move(profile, state, move),
            DailyBegin when state.Contents.Records.SingleOrDefault(r => r.Id == command.ItemId)?.Active == true && state.Contents.Records.AnyKnown(r => r.Id == command.ItemId) =>
                await Daily(profile, command, state, ct),
            SessionStart when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Contents.Records.Any(r => r.Id == command.ItemId && r.Active) =>
                await Start(profile, command, state.Contents.Records.Single(r => r.Id == command.ItemId), state.Contents, ct),
             SessionBegin when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Stages.App(state.Sessions.App(command.SessionId)?.FormId)?.EndedAt == null =>
                await Begin(profile, command, state, ct),
             ReviewBeginCommand review when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Stages.App(state.Sessions.App(command.SessionId)?.FormId)?.EndedAt == null && (int)review.Mode >= 2 && (int)review.Mode <= 5 && review.Mode.Choices() ==
                     state.Sessions.Single(s => s.Id == command.SessionId)
                          .Layout.Single(l => l.Section == review.Section).Mode.Choices()
                         => Review(profile, state, review),
             ExamStart exam when actor.CanUseHelp(profile.OwnerId, profile.Id) && exam.Learning.Available(actor) => await ExamStart(profile, state, exam, ct),
             LearningLifecycle life when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Tasks.SingleOrDefault(t => t.Id == life.TaskId) is { State: not "done" and not "retired" } old => await Life(profile, state, life, ct),
            Submit _ when actor.CanUseHelp(profile.OwnerId, profile.Id) => await Submit(profile, state, command, ct),
            Record when actor.CanAuthor && command.Mastery is { } level => Mastery(profile, state, command, level, ct),
            CloseFlow when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Tasks.App(command.TaskId)?.State == "attempt" =>
                Recorded("closed", command, new EffectResult()),
            RestoreFlow when actor.CanUseHelp(profile.OwnerId, profile.Id) && state.Tasks.App(command.TaskId) is { State: not "attempt" and not "retired" } => await Restore(profile, state, command, ct),
            _ => Reject("not-permitted", "This task is not available.")
        };
    }

    /// <summary>Builds the learner report for a profile.</summary>
    public async Task<LearnerReportSnapshot> LearnerReport(
        Actor actor,
        Guid profileId,
        LearnerReportFilter filter = null,
        bool answerKeyOnly = true,
        CancellationToken ct = default)
    {
        var input = await ReportInput(actor, profileId, answerKeyOnly, ct);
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
        // Null when either read finds no visible profile.
        return state is null || report is null ? null : (
            state.Profile,
            GalbeDor.LearnerReport.Totals(report, Now),
            state.Events.LongCount(e => e.Kind == "session-lap"));
    }

    async Task<LearnerReportInput> ReportInput(
        Actor actor,
        Guid profileId,
        bool answerKeyOnly,
        CancellationToken ct) => await Read(actor, profileId, ct) is { } state
        ? new LearnerReportInput(
            state.Profile,
            state.Events,
            state.Attempts,
            state.Evidence,
            state.Buckets,
            state.Contents,
            GradeEligibleSubmissions(state, answerKeyOnly))
        : null;

    async Task<Outcome<CommandReceipt>> DeliverHelp(IeltsProfile profile, ProfileProjection state, Command command, CancellationToken ct)
    {
        if (command.Payload is not HelpOffer offer)
            throw new InvalidOperationException("A help delivery needs its chosen help.");
        try
        {
            var effect = HelpAccess.Apply(state, offer, Now);
            AddEvent(profile.Id, "help", effect);
            // The URL and speech fields are returned only for the "google" help.
            return new Outcome<CommandReceipt>(
                "applied",
                new(new EffectResult(), [], AttemptId: offer.Help == "google" ? effect.AttemptId : null,
                    ProfileUrl: offer.Help == "google" ? effect.ProfileUrl : null,
                    SearchUrl: offer.Help == "google" ? effect.SearchUrl : null,
                    Speakable: offer.Help == "google" ? effect.Speakable : null),
                0,
                []);
        }
        catch (InvalidOperationException ex)
        {
            // The status depends on the exact message text: only "Help is off." becomes "blocked".
            return new Outcome<CommandReceipt>(
                ex.Message == "Help is off." ? "blocked" : "rejected",
                new(new EffectResult(Error: ex.Message)),
                0,
                []);
        }
    }

    async Task<Outcome<CommandReceipt>> Submit(IeltsProfile profile, ProfileProjection state, Command command, CancellationToken ct)
    {
        var task = state.Tasks.Single(t => t.Id == command.TaskId);
        var shared = new Attempt(
            Guid.NewGuid(),
            command.TaskId,
            profile.Id,
            command.SessionId,
            command.FormId,
            task.Item,
            command.Response,
            task.OpenedAt,
            Now,
            command.Assist,
            command.TimedOut,
            command.Seed,
            command.Mode);
        var settings = AssessmentEngine.ForProfile(Wire.Decode<ProfileSettings>(profile.SettingsJson));
        var grade = AssessmentEngine.Grade(shared, settings.QualityPolicy, state.Attempts.Where(a => a.TaskId == shared.TaskId).ToArray(), settings.AnswerKeyEnforced);
        // An incomplete grade returns before any event is added.
        if (grade.Status != "complete")
            return new("insufficient-observation", new(Error: grade.Error));
        var score = AssessmentEngine.Score(grade.Result);
        Outcome<CommandReceipt> Done()
        {
            var a = state.Attempts.App(command.TaskId, command.Version);
            // A different answer to an already answered version is a conflict. An equivalent
            // resubmission goes on to record again.
            if (a != null && !EquivalentSubmission(a, command))
                return Reject("conflict", "This version is already answered.");
            AddEvent(profile.Id, "answer", new { command.TaskId, command.ItemId, command.Version, command.Response, command.Assist, command.TimedOut, command.Seed, command.Mode });
            var effect = new EffectResult() with { AttemptId = command.AttemptId };
            Award(profile, state, shared, grade.Result, score);
            return new("applied", new(effect, []));
        }
        if (command.RetireTask)
        {
            // Retiring skips the session and form capacity checks.
            if (!RetirementAllowed(state, task))
                return Reject("not-permitted", "The first answer opens the journey.");
            return Done();
        }
        if (command.SessionId != null)
        {
            // Blocks when 100 other tasks in this session are already in attempt.
            if (state.Tasks.Count(t => t.Id != command.TaskId && t.SessionId == command.SessionId && t.State == "attempt") >= 100)
                return Blocked("This session is full. Advance or finish before adding another.");
            var session = state.Sessions.Single(s => s.Id == command.SessionId);
            // An item that is not a TaskItem matches the first layout line.
            var backupSection = session.Layout.FirstOrDefault(l => state.Tasks.Single(t => t.Id == command.TaskId).Item is not TaskItem item || item.Family == l.Family || item.Skill == l.Skill || item.Modality == l.Section)?.Section;
            if (backupSection != null && TaskRules.ModeCapacityUsed(state, session, backupSection) >= session.Layout.Single(l => l.Section == backupSection).Targets)
                return Blocked("This session is full. Advance or finish before adding another.");
        }
        if (command.FormId != null)
        {
            var form = state.Contents.Forms.SingleOrDefault(f => f.Id == command.FormId && f.Version == command.FormVersion);
            if (form is null) return Reject("not-permitted", "That timed form is not catalogued.");
            var stage = state.Stages.Single(s => s.Id == command.FormId);
            if (stage.EndedAt != null || stage.Cancelled) return Reject("not-permitted", "This timed form is no longer open.");
            // The turn is picked by the task's position in the form. An id not in the form gives
            // an index past the end, so no turn.
            var turn = stage.TimerSnapshot.Turns.ElementAtOrDefault(form.Items.TakeWhile(i => i.Item.Id != command.TaskId).Count());
            if (turn is null || turn.Mode != command.Mode)
                return Reject("not-permitted", "That item is not part of this timed form.");
            var first = form.Items.First(i => i.Item.Id == command.TaskId);
            // A checkpoint section opens only after Threshold done tasks from lower-numbered parts
            // of the same section.
            if (TaskRules.Checkpoint(first.Item) is { Section: var sectionId } section && state.Tasks.Count(t =>
                    t.State == "done" &&
                    t.Id != command.TaskId &&
                    t.Item is { } item && TaskRules.Checkpoint(item) is var c &&
                    c?.Section == sectionId && c.Number < section.Number) < section.Threshold)
                return Reject("checkpoint", $"Complete the previous {sectionId} section before opening the final section.");
        }
        return Done();
    }

    void Award(IeltsProfile profile, ProfileProjection state, Attempt attempt, Assessment grade, Score score)
    {
        const int HintStock = 20;
        const double BandFiveQuality = 0.8;
        // Practice modes, timed-out attempts, unapproved questions, incomplete scores and any
        // dependent unit earn no milestone.
        if (attempt.Mode is LearningMode.Daily or LearningMode.Focused or LearningMode.Comfort or LearningMode.Study ||
            attempt.TimedOut || attempt.Question.Status != ReviewStatus.Approved || !score.Complete || score.Units.Any(u => !u.Independent))
            return;
        var candidates = new List<(string Key, int Bonus)>();
        if (score.Quality is 5)
            candidates.Add(("family:" + attempt.Question.Family, 1));
        foreach (var e in AssessmentEngine.Observe(attempt, grade).Where(e => e.Quality >= BandFiveQuality && e.Independent))
        {
            if (e.Unfamiliar) candidates.Add(($"transfer:{e.TargetId}@{e.ScopeVersion}", 1));
            var prior = AssessmentEngine.Eligible(state.Evidence.Where(x =>
                x.Mode != LearningMode.Study && x.TargetId == e.TargetId && x.ScopeVersion == e.ScopeVersion && x.Independent));
            var failures = prior.Where(x => x.Mistakes.Length > 0).ToArray();
            // Recovery needs at least three earlier independent failures, spread over at least two
            // items and two sessions.
            if (failures.Length < 3 || failures.Select(x => x.ItemId).Distinct().Count() < 2 || failures.Select(x => x.SessionId).Distinct().Count() < 2) continue;
            var lastFailure = failures.Max(x => x.At);
            // The current evidence counts toward recovery. Successes must come after the last
            // failure, be due, and reach quality 0.8, on at least two local days and two items.
            var success = prior.Concat([e]).Where(x => x.At > lastFailure && x.WasDue && x.Quality >= BandFiveQuality).ToArray();
            if (success.Select(x => x.LocalDay).Distinct().Count() >= 2 && success.Select(x => x.ItemId).Distinct().Count() >= 2)
                candidates.Add(($"recovery:{e.TargetId}@{e.ScopeVersion}", 2));
        }
        // At most one milestone per attempt. Keys already held are skipped, the highest bonus
        // wins, and ties go to the ordinal-first key.
        var next = candidates.Where(c => !state.Milestones.Contains(c.Key)).OrderByDescending(c => c.Bonus).ThenBy(c => c.Key, StringComparer.Ordinal).FirstOrDefault();
        if (next.Key is null) return;
        // The grant never raises the hint balance above 20. For example, a balance of 19 and a
        // bonus of 2 give 1, and a balance of 20 gives 0. The milestone is still recorded, which
        // uses up its key.
        var granted = Math.Min(HintStock - state.HintBalance, next.Bonus);
        AddEvent(profile.Id, "milestone", new Milestone(next.Key, granted, attempt.Id));
        if (granted > 0) AddEvent(profile.Id, "wallet", new WalletChange(granted, next.Key));
    }
}
