using Microsoft.EntityFrameworkCore;

namespace GalbeDor.Persistence;

public sealed partial class IeltsService
{
    // The practice modes a study switch-back may return to.
    static readonly string[] ScoredModes = ["daily", "focused", "comfort"];

    // The learning policy's hash, recorded with every selection.
    static string PolicyHash => IeltsLearningPolicy.Describe().Hash;

    static IeltsContent ContentRow(string id, int version, string kind, string json, string status) =>
        new() { Key = $"{id}@{version}", Id = id, Version = version, Kind = kind, Json = json, Hash = Wire.Hash(json), Status = status };

    // The stored catalogue's identity: every row's key and content hash, in key order.
    static string BaseHashOf(IEnumerable<IeltsContent> rows) => Wire.Hash(string.Join('\n', rows.OrderBy(r => r.Key, StringComparer.Ordinal).Select(r => r.Key + "=" + r.Hash)));

    /// <summary>Skipping sets an unfinished task aside; resume-task brings it back.</summary>
    async Task<Outcome<CommandReceipt>> SkipTask(IeltsProfile profile, Command command, CancellationToken ct)
    {
        var r = Wire.DecodeImport<SkipRequest>(command.Payload);
        var task = await _ctx.IeltsTasks.SingleOrDefaultAsync(t => t.Id == r.TaskId && t.ProfileId == profile.Id, ct);
        if (task == null || task.State != "attempt" || task.Revision != r.Revision) return Outcome<CommandReceipt>.Fail("Task changed or is closed.", "conflict");
        task.State = "skipped"; task.Revision++;
        AddEvent(profile.Id, TaskSkippedEvent, new { Task = task.Id, Item = task.ItemId, task.Mode, ActiveSeconds = Math.Clamp(r.ActiveSeconds, 0, 86400), At = Now });
        return new(new CommandReceipt(task.Id, task, "Task skipped. Resume it from Today."));
    }

    /// <summary>Resuming parks any other unfinished task, so one task is open at a time.</summary>
    async Task<Outcome<CommandReceipt>> ResumeTask(IeltsProfile profile, Command command, CancellationToken ct)
    {
        var r = Wire.DecodeImport<ResumeRequest>(command.Payload);
        var task = await _ctx.IeltsTasks.SingleOrDefaultAsync(t => t.Id == r.TaskId && t.ProfileId == profile.Id, ct);
        if (task == null || task.State is not ("skipped" or "parked" or "paused")) return Outcome<CommandReceipt>.Fail("Only a skipped or set-aside task can be resumed.", "invalid");
        foreach (var open in await _ctx.IeltsTasks.Where(t => t.ProfileId == profile.Id && t.State == "attempt").ToArrayAsync(ct)) Park(open);
        task.State = "attempt"; task.Revision++;
        AddEvent(profile.Id, TaskResumedEvent, new { Task = task.Id, Item = task.ItemId, task.Mode, At = Now });
        return new(new CommandReceipt(task.Id, task, "Task resumed."));
    }

    /// <summary>Logs a lap event for each whole goal the session's practice time passed with this attempt.</summary>
    void RecordLaps(IeltsProfile profile, ProfileProjection state, IeltsTask task, Attempt attempt, ProfileSettings settings)
    {
        if (!SessionClock.Applies(attempt.Mode)) return;
        var goal = settings.SessionMinutes * 60;
        var session = state.Attempts.Where(a => a.SessionId == attempt.SessionId).ToArray();
        var before = SessionClock.Laps(SessionClock.ActiveSeconds(session), goal);
        var after = SessionClock.Laps(SessionClock.ActiveSeconds(session.Append(attempt)), goal);
        for (var lap = before + 1; lap <= after; lap++)
            AddEvent(profile.Id, SessionClock.LapEvent, new SessionLap(attempt.SessionId, lap, task.Mode, goal));
    }

    /// <summary>The session clock of the newest unfinished practice session.</summary>
    public SessionClockView? SessionClockFor(ProfileProjection state, IeltsTask[] tasks)
    {
        var current = tasks.Where(t => SessionClock.Applies(t.Mode)).OrderByDescending(t => t.OpenedAt).FirstOrDefault();
        if (current is null) return null;
        var settings = Wire.Decode<ProfileSettings>(state.Profile.SettingsJson);
        var goal = settings.SessionMinutes * 60;
        var active = SessionClock.ActiveSeconds(state.Attempts.Where(a => a.SessionId == current.SessionId));
        var laps = state.Events.Where(e => e.Kind == SessionClock.LapEvent).Select(e => (e.At, Lap: Wire.Decode<SessionLap>(e.Payload))).ToArray();
        var today = LocalDay(Now, settings.TimeZone);
        return new(current.SessionId, current.Mode, (int)active, goal, SessionClock.Laps(active, goal) + 1,
            laps.Count(l => LocalDay(l.At, settings.TimeZone) == today), laps.Length);
    }

    /// <summary>The profile's weakness profile, or null when the actor cannot read the profile.</summary>
    public async Task<WeaknessProfileSnapshot?> Weaknesses(Actor actor, Guid id, CancellationToken ct = default) =>
        await Read(actor, id, ct) is { } state ? await WeaknessesFor(state, ct) : null;

    /// <summary>The weakness profile of a projection read already: the report over its evidence and its review states.</summary>
    public async Task<WeaknessProfileSnapshot> WeaknessesFor(ProfileProjection state, CancellationToken ct = default, int take = IeltsLearningPolicy.WeaknessListSize) =>
        WeaknessesFor(state, await Content(ct), take);

    WeaknessProfileSnapshot WeaknessesFor(ProfileProjection state, ContentBundle content, int take)
    {
        var titles = content.Records.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.MaxBy(r => r.Version)!.Title);
        var pending = state.Assessments.Count(a => a.Units.Any(u => u.State == "pending"));
        var report = Statistics.Report(state.Evidence, new ReportFilter(), Now, pending);
        return WeaknessProfile.Build(report, state.Reviews, (id, _) => titles.GetValueOrDefault(id), Now, take,
            state.Evidence, state.Attempts, content.Records, state.Assessments);
    }

    /// <summary>The top weaknesses of every profile the actor can see.</summary>
    public async Task<LearnerWeaknessOverview[]> WeaknessOverview(Actor actor, CancellationToken ct = default)
    {
        // The catalogue is read once for every profile.
        var content = await Content(ct);
        var overview = new List<LearnerWeaknessOverview>();
        foreach (var profile in await Profiles(actor, ct))
            if (await Read(actor, profile.Id, ct) is { } state && WeaknessesFor(state, content, 3) is var weaknesses)
                overview.Add(new(profile.Id, profile.Name, weaknesses.Summary, weaknesses.Weaknesses));
        return [.. overview];
    }
}

/// <summary>What learners may practise: published records, items that are not retired or quarantined, and the forms.</summary>
static class Release
{
    public static ContentBundle EligibleForLearning(ContentBundle source) => source with
    {
        Records = source.Records.Where(r => r.Status == ReviewStatus.Published).ToArray(),
        Items = source.Items.Where(q => q.Status is not (ReviewStatus.Retired or ReviewStatus.Quarantined)).ToArray(),
    };
}
