/*
 * Runs one learner command against a profile, chosen by the command's action string, and returns
 * either a receipt or a failure message with a short code such as "invalid", "conflict" or
 * "forbidden". Most branches decode the payload with Wire.DecodeImport and look up rows only for
 * the given profile id. They then change tracked task, profile or checkpoint rows and record an
 * event through AddEvent. The caller supplies `state`, the profile's projected history, which the
 * branches read for attempts, assessments, events, evidence and hint balance. Some receipts carry
 * an Undo payload that feeds back into the matching command.
 */
using System.Data.Common;
using GalbeDor;
using Microsoft.EntityFrameworkCore;
namespace GalbeDor.Persistence;
public sealed partial class IeltsService
{
    /// <summary>
    /// Payload of the "wallet" event. Delta is the requested balance minus the current one, so
    /// moving from 3 to 7 hints records +4, and moving from 7 to 3 records -4.
    /// </summary>
    sealed record WalletChange(int Delta, string Reason);

    /// <summary>
    /// `state` must be the projection of this same profile's history, because the branches trust
    /// its attempts, assessments and events without checking the profile id again.
    /// </summary>
    public async Task<Outcome<CommandReceipt>> Handle(Actor actor, IeltsProfile profile, ProfileProjection state, Command command, CancellationToken ct)
    {
        // Loaded before the switch because several branches read it: settings, checkpoint and
        // restore-plan use its BaseHash, and read-guide and estimate check target ids against its
        // Records.
        var content = await Content(ct, false);
        switch (command.Action)
        {
            case "open-task":
                {
                    // Replaces the content loaded above with a load that passes true, and all
                    // selection below works on this copy.
                    content = await Content(ct, true); var request = Wire.DecodeImport<OpenTaskRequest>(command.Payload);
                    // Enum.IsDefined rejects numeric mode values in the payload that fall outside
                    // LearningMode.
                    if (!Enum.IsDefined(request.Mode)) return Outcome<CommandReceipt>.Fail("Unsupported learning mode.", "invalid");
                    // A null filter passes, because `value?.Length > 120` is false when the value
                    // is null.
                    if (request.Difficulty is < 1 or > 5 || new[] { request.Family, request.Format, request.Topic }.Any(value => value?.Length > 120)) return Outcome<CommandReceipt>.Fail("Use a supported practice filter and difficulty 1 to 5.", "invalid");
                    // Counts are kept for the selection record. With 40 items and 30 admitted by
                    // the filters, filteredOut is 10.
                    var itemsBeforeFilters = content.Items.Length; var admitted = FilterPractice(content, request); content = content with { Items = admitted }; var filteredOut = itemsBeforeFilters - admitted.Length;
                    // Objective-only keeps an item only if no part is rubric-graded and every unit
                    // has at least one accepted answer.
                    if (request.ObjectiveOnly) content = content with { Items = content.Items.Where(q => q.Parts.All(p => p.GradingMode != "rubric" && p.Units.All(u => u.AcceptedAnswers.Length > 0))).ToArray() };
                    // Counts only items dropped by the objective rule, after the filters. With 30
                    // admitted and 24 kept, this is 6.
                    var objectiveOmitted = admitted.Length - content.Items.Length;
                    // Finds an unfinished task to compare with the request. If one exists and is
                    // not resumed, it is passed to Park below.
                    var existing = await _ctx.IeltsTasks.FirstOrDefaultAsync(t => t.ProfileId == profile.Id && t.State == "attempt", ct);
                    // Resume rules: an unfinished exam or checkpoint task is always resumed,
                    // whatever was asked. A direct item request resumes only the same item.
                    // Otherwise the modes must match, and a requested target must be assessed by
                    // the stored item.
                    var resume = existing != null && (existing.Mode is "exam" or "checkpoint"
                    || (request.ItemId == null ? existing.Mode == request.Mode.ToString().ToLowerInvariant() && (request.TargetId == null || Wire.Decode<Question>(existing.ItemJson).Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets).Any(t => t.Id == request.TargetId)) : request.ItemId == existing.ItemId));
                    // Returns the existing row unchanged, and no event is recorded for a resume.
                    if (resume) return new(new CommandReceipt(existing!.Id, existing, "Resumed the unfinished task."));
                    var settings = Wire.Decode<ProfileSettings>(profile.SettingsJson);
                    // Targeted, exam and checkpoint requests ignore the learner's long-question
                    // setting and always select with "balanced".
                    var pickMode = request.TargetId != null || request.Mode is LearningMode.Exam or LearningMode.Checkpoint ? "balanced" : settings.LongQuestions;
                    var history = await RecentSelection(profile.Id, state, settings, ct);
                    // Only the latest manual-estimate or task-opened event counts. Once a task
                    // opens after a focus-next estimate, that estimate no longer steers selection.
                    var latestManual = state.Events.LastOrDefault(e => e.Kind is "manual-estimate" or "task-opened");
                    var latest = latestManual?.Kind == "manual-estimate" ? Wire.DecodeImport<ManualEstimate>(latestManual.Payload) : null;
                    var focus = request.TargetId ?? (latest?.Effect == "focus-next" ? latest.TargetId : null);
                    // The seed depends on the new task id and the profile revision. Every `new
                    // Random(seed)` in this branch therefore starts the same sequence, and the
                    // fallback check below repeats the real draw with only the options changed.
                    var newTaskId = Guid.NewGuid(); var seed = DecisionSeed(profile.Id, newTaskId, profile.Revision);
                    // The focus source is recorded as "request" for an explicit target,
                    // "manual-estimate" for an estimate's focus, or null when neither applies.
                    var selectionRequest = new SelectionRequestContext(request.Mode.ToString().ToLowerInvariant(), new SelectionFilters(request.Family, request.Format, request.Topic, request.Difficulty, request.ObjectiveOnly), request.TargetId != null ? "request" : focus != null ? "manual-estimate" : null, seed, PolicyHash, itemsBeforeFilters, filteredOut, objectiveOmitted);
                    // A direct ItemId skips adaptive selection. Comfort mode draws from
                    // ComfortSelector and every other mode from ReviewScheduler, each with its own
                    // recent-history list.
                    var selection = request.ItemId != null ? null : request.Mode == LearningMode.Comfort
                    ? ComfortSelector.Select(content.Items, state.Evidence, new Random(seed), history.ComfortRecent, selectionRequest, Now, pickMode)
                    : ReviewScheduler.Select(content.Items, state.Evidence, Now, new Random(seed), focus, history.Recent, RecentTargets(state), history.Categories, selectionRequest, new SelectionOptions(history.Cooling, history.Picks, pickMode)
                    );
                    // SingleOrDefault throws if two content items share the id, and gives null
                    // when the selector found nothing.
                    var q = content.Items.SingleOrDefault(x => x.Id == (request.ItemId ?? selection?.ItemId));
                    // When nothing was found, the selector runs again with "balanced" and no
                    // request context. The long-questions message is shown only when the setting
                    // is "off" and the balanced rerun would have found an item. Otherwise the code
                    // is "comfort-empty" for comfort mode and "coverage-gap" for the rest.
                    if (q == null) return Outcome<CommandReceipt>.Fail(request.ItemId == null && pickMode == "off" && (request.Mode == LearningMode.Comfort
                    ? ComfortSelector.Select(content.Items, state.Evidence, new Random(seed), history.ComfortRecent, null, null, "balanced") != null : ReviewScheduler.Select(content.Items, state.Evidence, Now, new Random(seed), focus, history.Recent, RecentTargets(state), history.Categories, null, new SelectionOptions(history.Cooling, history.Picks, "balanced")) != null) ? "Only long questions fit this choice, and long questions are off in your settings. Turn them on in Settings, or choose other practice." : request.Mode == LearningMode.Comfort ? "Nothing is learnt well enough for comfort review yet. Try Focused practice first." : "No reviewed variant is available for this selection.", request.Mode == LearningMode.Comfort ? "comfort-empty" : "coverage-gap");
                    // This check applies to direct item picks too, so a requested target must be
                    // assessed by whichever item was chosen.
                    if (request.TargetId != null && !q.Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets).Any(t => t.Id == request.TargetId)) return Outcome<CommandReceipt>.Fail("The selected item does not assess the requested target.", "coverage-gap");
                    // A direct pick gets a synthetic "manual" selection. Its target is the
                    // requested one, or else the item's first target; First throws if the item has
                    // no targets.
                    if (request.ItemId != null) selection = new Selection(q.Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets).FirstOrDefault(t => t.Id == request.TargetId)?.Id ?? q.Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets).First().Id, q.Id, q.Family, "manual", 0, 1, "You selected this item directly; no adaptive sampling probability was used.", 1, "ielts.selection.v3", null, null);
                    // Unpublished items can be opened only in study mode.
                    if (q.Status != ReviewStatus.Published && request.Mode != LearningMode.Study) return Outcome<CommandReceipt>.Fail("This item is draft or awaiting review. It is available only as unscored study.", "review-required");
                    // Reserved roles may be opened only in exam, study or checkpoint mode, never
                    // in adaptive practice modes.
                    if (q.Role is "checkpoint" or "benchmark" && request.Mode is not (LearningMode.Exam or LearningMode.Study or LearningMode.Checkpoint)) return Outcome<CommandReceipt>.Fail("Reserved items cannot enter adaptive practice.", "invalid");
                    // Any earlier task for a reserved item, in any state, counts as exposure
                    // outside study mode.
                    if (q.Role is "checkpoint" or "benchmark" && request.Mode != LearningMode.Study && await _ctx.IeltsTasks.AnyAsync(t => t.ProfileId == profile.Id && t.ItemId == q.Id, ct)) return Outcome<CommandReceipt>.Fail("This assessment item has already been exposed; choose an unseen form.", "exposed");
                    // A single "author-preview" event on this profile blocks every reserved item
                    // outside study, matching the message the author-preview branch returns.
                    if (q.Role is "checkpoint" or "benchmark" && request.Mode != LearningMode.Study && state.Events.Any(e => e.Kind == "author-preview")) return Outcome<CommandReceipt>.Fail("This profile previewed reserved content as an author. Use a separate learner profile for an unseen assessment.", "exposed");
                    // A named form must list the item. The one exception is the
                    // "reading-benchmark-v1" form, which is accepted for benchmark items in exam
                    // mode without a form lookup.
                    if (request.FormId != null && !(request.FormId == "reading-benchmark-v1" && q.Role == "benchmark" && request.Mode == LearningMode.Exam) && !content.Forms.Any(f => f.Id == request.FormId && f.ItemIds.Contains(q.Id))) return Outcome<CommandReceipt>.Fail("Item does not belong to this checkpoint form.", "invalid");
                    var recentTask = await _ctx.IeltsTasks.AsNoTracking().Where(t => t.ProfileId == profile.Id).OrderByDescending(t => t.OpenedAt).FirstOrDefaultAsync(ct);
                    // An "estimate" event recorded after the latest task opened marks that task's
                    // session as stale, so the next task starts a new session.
                    var staleRepetition = recentTask != null && state.Events.Any(e => e.Kind == "estimate" && e.At > recentTask.OpenedAt);
                    // An explicit session id is used as given. Otherwise the latest task's session
                    // is reused only when it is not stale, opened within the idle window, and in
                    // the same mode; any other case gets a new GUID in "N" format.
                    var session = request.SessionId ?? (recentTask != null && !staleRepetition && Now - recentTask.OpenedAt < TimeSpan.FromMinutes(IeltsLearningPolicy.SessionIdleMinutes) && recentTask.Mode == request.Mode.ToString().ToLowerInvariant() ? recentTask.SessionId : Guid.NewGuid().ToString("N"));
                    // This mainly guards client-supplied session ids, since generated ones always
                    // parse.
                    if (!Guid.TryParse(session, out _)) return Outcome<CommandReceipt>.Fail("Session identity must be a GUID.", "invalid");
                    // Copies the definitions of the item's own targets into the stored item, so
                    // the task's ItemJson carries them with it.
                    q = q with { TargetDefinitions = content.Records.Where(r => q.Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets).Any(t => t.Id == r.Id)).ToArray() };
                    var row = new IeltsTask { Id = newTaskId, ProfileId = profile.Id, SessionId = session, ItemId = q.Id, ItemJson = Wire.Encode(q), Mode = request.Mode.ToString().ToLowerInvariant(), FormId = request.FormId, OpenedAt = Now, SelectionJson = Wire.Encode(selection) };
                    // The unfinished task that was not resumed goes to Park before the new row is
                    // added. The receipt below tells the learner it is saved under Today.
                    if (existing != null) Park(existing); _ctx.IeltsTasks.Add(row);
                    AddEvent(profile.Id, "task-opened", new { TaskId = row.Id, ItemId = q.Id, q.Version, request.Mode, row.SessionId, row.FormId, Selection = selection });
                    return new(new CommandReceipt(row.Id, row, existing == null ? "Started a new task." : "Started a new task. Your earlier task is saved under Today."));
                }
            case "draft":
                {
                    // Drafts use optimistic concurrency: the client must send the task's current
                    // Revision, and each save increments it.
                    var r = Wire.DecodeImport<DraftRequest>(command.Payload);
                    var row = await _ctx.IeltsTasks.SingleOrDefaultAsync(t => t.Id == r.TaskId && t.ProfileId == profile.Id, ct);
                    if (row == null || row.State != "attempt" || row.Revision != r.Revision) return Outcome<CommandReceipt>.Fail("Draft changed or task is closed.", "conflict");
                    // The limit is the total character count across all answers, not the length of
                    // any single answer.
                    if (r.Answers.Values.Sum(v => v.Length) > 100000) return Outcome<CommandReceipt>.Fail("Draft is too large.", "invalid");
                    row.DraftJson = Wire.Encode(r.Answers); row.Revision++; return new(new CommandReceipt(row.Id, row, "Draft saved."));
                }
            case "skip-task":
            case "resume-task":
            case "help":
                // These three actions are handled entirely by their own methods, and this branch
                // returns their outcome unchanged.
                return await (command.Action is "skip-task" ? SkipTask(profile, command, ct) : command.Action is "resume-task" ? ResumeTask(profile, command, ct) : HelpPreAnswerAsync(profile, command, state, ct));
            case "study":
                {
                    // Only an unfinished task that is not already in study can switch to study.
                    var id = Wire.DecodeImport<Guid>(command.Payload);
                    var row = await _ctx.IeltsTasks.SingleOrDefaultAsync(t => t.Id == id && t.ProfileId == profile.Id, ct);
                    if (row == null || row.State != "attempt") return Outcome<CommandReceipt>.Fail("Select an unfinished task.", "invalid");
                    if (row.Mode == "study") return Outcome<CommandReceipt>.Fail("This task is already in study.", "invalid");
                    var from = row.Mode; row.Mode = "study"; row.Revision++;
                    // The event keeps the previous mode under From.
                    AddEvent(profile.Id, "study", new { TaskId = id, From = from });
                    return new(new CommandReceipt(null, null, "Unfinished work is now unscored study. Existing evidence and spending remain unchanged."));
                }
            // The ScoredEvent constant serves both as the action name and as the recorded event
            // kind. StudySwitchBack decides the target mode, or returns an error when the task
            // must stay in study.
            case ScoredEvent:
                {
                    var id = Wire.DecodeImport<Guid>(command.Payload);
                    var row = await _ctx.IeltsTasks.SingleOrDefaultAsync(t => t.Id == id && t.ProfileId == profile.Id, ct);
                    if (row == null || row.State != "attempt" || row.Mode != "study") return Outcome<CommandReceipt>.Fail("Select an unfinished task in study.", "invalid");
                    var (to, error) = StudySwitchBack(row, state);
                    if (to == null) return Outcome<CommandReceipt>.Fail(error, "stays-study");
                    row.Mode = to; row.Revision++;
                    AddEvent(profile.Id, ScoredEvent, new { TaskId = id, To = to });
                    return new(new CommandReceipt(null, null, $"Back to {ModeName(to)} practice. This task is scored again."));
                }
            case "submit":
                return await SubmitAsync(profile, state, command, ct);
            case "close-task":
                {
                    // Closes the task whatever its current state, as long as it belongs to this
                    // profile.
                    var id = Wire.DecodeImport<Guid>(command.Payload);
                    var row = await _ctx.IeltsTasks.SingleOrDefaultAsync(t => t.Id == id && t.ProfileId == profile.Id, ct);
                    if (row == null) return Outcome<CommandReceipt>.Fail("Task not found.", "invalid");
                    row.State = "done"; row.Revision++;
                    AddEvent(profile.Id, "task-closed", new { TaskId = row.Id });
                    return new(new CommandReceipt(row.Id, row, "Task saved and closed."));
                }
            case "end-session":
                {
                    var session = Wire.DecodeImport<string>(command.Payload);
                    var rows = await _ctx.IeltsTasks.Where(t => t.ProfileId == profile.Id && t.SessionId == session).ToArrayAsync(ct);
                    if (rows.Length == 0) return Outcome<CommandReceipt>.Fail("Session not found.", "invalid");
                    // Parked and skipped tasks keep their state. Every other task in the session
                    // becomes "done", and ones already done still get a Revision bump.
                    foreach (var row in rows.Where(t => t.State is not ("parked" or "skipped"))) { row.State = "done"; row.Revision++; }
                    // The event payload is the bare session id, which self-check and read-guide
                    // compare against later.
                    AddEvent(profile.Id, "session-ended", session);
                    return new(new CommandReceipt(null, null, "Session saved. Due reviews and unfinished drafts remain in your history."));
                }
            case "correct":
            case "undo-assessment":
                {
                    // "correct" and "undo-assessment" share this path, so an undo is just another
                    // authorized correction.
                    if (!CanCorrect(actor, profile)) return Outcome<CommandReceipt>.Fail("This profile correction requires its local owner or an explicitly scoped moderator.", "forbidden");
                    var r = Wire.DecodeImport<Correction>(command.Payload);
                    var previous = state.Assessments.SingleOrDefault(a => a.AttemptId == r.AttemptId);
                    var attempt = state.Attempts.SingleOrDefault(a => a.Id == r.AttemptId);
                    // The expected revision must equal the current assessment's revision, which
                    // rejects stale or repeated corrections.
                    if (previous == null || attempt == null || previous.Revision != r.ExpectedRevision || string.IsNullOrWhiteSpace(r.Reason)) return Outcome<CommandReceipt>.Fail("Assessment revision or reason is invalid.", "conflict");
                    // The new units must pass ValidateAssessment for this attempt. The returned
                    // message, if any, becomes the failure reason.
                    if (ValidateAssessment(attempt, r.Units) is { } correctionGate) return Outcome<CommandReceipt>.Fail(correctionGate, "invalid");
                    // Each correction adds one revision. If the current revision is 2, the new
                    // assessment is 3.
                    var current = new Assessment(r.AttemptId, previous.Revision + 1, r.Units, "authorized-correction", Now, r.Reason, r.Excluded, "ielts.practice.v1");
                    AddEvent(profile.Id, "assessed", current);
                    // The inverse restores the previous units and exclusions and expects the new
                    // revision. Applying it to revision 3 creates revision 4 with the old marks.
                    var inverse = Wire.Encode(new Correction(previous.AttemptId, current.Revision, previous.Units, "Undo: " + r.Reason, previous.Excluded));
                    return new(new CommandReceipt(null, current, "Assessment corrected. Reports and schedules are recomputed from the accepted history.") { Undo = inverse });
                }
            case "settings":
                {
                    var r = Wire.DecodeImport<ProfileSettings>(command.Payload);
                    // Each setting is checked against a fixed set of values, and the first failing
                    // check decides the message.
                    if (r.AiTier is not ("efficient" or "balanced" or "premium")) return Outcome<CommandReceipt>.Fail("Choose a supported AI tier.", "invalid");
                    if (!QuestionLength.Valid(r.LongQuestions)) return Outcome<CommandReceipt>.Fail("Choose off, few, balanced or many for long questions.", "invalid");
                    // Anyone allowed to send settings may change the other fields, but only the
                    // owner may change the leaderboard choice.
                    if (r.PublicLeaderboard != Wire.Decode<ProfileSettings>(profile.SettingsJson).PublicLeaderboard && profile.OwnerId != actor.Id) return Outcome<CommandReceipt>.Fail("Only the learner can change the score-board setting.", "forbidden");
                    if (r.TextSize is not ("standard" or "large")) return Outcome<CommandReceipt>.Fail("Unsupported text size.", "invalid");
                    if (r.SoundKey is not (null or "tr" or "ipa")) return Outcome<CommandReceipt>.Fail("Choose Turkish letters or IPA only for sound notes.", "invalid");
                    if (r.SessionMinutes is < 5 or > 120 || r.Language is not ("en" or "tr") || r.Theme is not ("light" or "dark") || (!double.IsFinite(r.TrendMinimumChange) || r.TrendMinimumChange is < 0 or > 50)) return Outcome<CommandReceipt>.Fail("Unsupported settings.", "invalid");
                    // An id that the system cannot find fails with TimeZoneNotFoundException and
                    // is reported as unknown. Other exceptions from this call are not caught here.
                    try { TimeZoneInfo.FindSystemTimeZoneById(r.TimeZone); } catch (TimeZoneNotFoundException) { return Outcome<CommandReceipt>.Fail("Unknown timezone.", "invalid"); }
                    if (r.Goal.Length > 8000) return Outcome<CommandReceipt>.Fail("Keep the learning goal under 8,000 characters.", "invalid");
                    // WithGoal adjusts the settings before saving. A checkpoint of the current
                    // state is taken first, so the change can be rolled back.
                    r = WithGoal(r); await SaveCheckpoint(profile, "Before settings change", content.BaseHash, ct);
                    var before = profile.SettingsJson; profile.SettingsJson = Wire.Encode(r);
                    AddEvent(profile.Id, "settings", r);
                    // Undo carries the previous settings JSON exactly as it was stored.
                    return new(new CommandReceipt(profile.Id, r, "Preferences saved.") { Undo = before });
                }
            case "wallet":
                {
                    if (!CanCorrect(actor, profile)) return Outcome<CommandReceipt>.Fail("Wallet adjustment requires correction rights.", "forbidden");
                    var r = Wire.DecodeImport<WalletAdjustment>(command.Payload);
                    // The requested value is the final balance, from 0 to 20, not an increment.
                    if (r.Balance is < 0 or > 20 || string.IsNullOrWhiteSpace(r.Reason)) return Outcome<CommandReceipt>.Fail("Use a balance from 0 to 20 and provide a reason.", "invalid");
                    AddEvent(profile.Id, "wallet", new WalletChange(r.Balance - state.HintBalance, "Administrative adjustment: " + r.Reason));
                    // Undo is a new adjustment back to the balance held before this change, and it
                    // still needs correction rights and a reason.
                    return new(new CommandReceipt(null, new { r.Balance }, "Administrative wallet adjustment recorded.") { Undo = Wire.Encode<WalletAdjustment>(new(state.HintBalance, "Undo adjustment")) });
                }
            case "checkpoint":
                {
                    var name = Wire.DecodeImport<string>(command.Payload);
                    if (string.IsNullOrWhiteSpace(name) || name.Length > 120) return Outcome<CommandReceipt>.Fail("Use a checkpoint name of 1–120 characters.", "invalid");
                    // The name only labels the checkpoint. The receipt states that learning
                    // evidence is unchanged.
                    var checkpoint = await SaveCheckpoint(profile, name, content.BaseHash, ct);
                    return new(new CommandReceipt(profile.Id, checkpoint, "Checkpoint saved without changing learning evidence."));
                }
            case "restore-plan":
                {
                    var id = Wire.DecodeImport<Guid>(command.Payload);
                    var old = await _ctx.IeltsCheckpoints.SingleOrDefaultAsync(x => x.Id == id && x.ProfileId == profile.Id, ct);
                    if (old == null) return Outcome<CommandReceipt>.Fail("Checkpoint not found.", "invalid");
                    var snapshot = Wire.DecodeImport<CheckpointSnapshot>(old.Json);
                    // The current state is checkpointed before restoring, and that checkpoint's id
                    // becomes the Undo payload.
                    var checkpoint = await SaveCheckpoint(profile, "Before plan restore", content.BaseHash, ct);
                    // Every unfinished attempt is paused first, so at most the restored task below
                    // is active afterwards.
                    foreach (var active in await _ctx.IeltsTasks.Where(t => t.ProfileId == profile.Id && t.State == "attempt").ToArrayAsync(ct))
                    { active.State = "paused"; active.Revision++; }
                    // Only the first saved plan task is brought back.
                    var savedTask = snapshot.PlanTasks?.FirstOrDefault();
                    if (savedTask != null)
                    {
                        var currentTask = await _ctx.IeltsTasks.SingleOrDefaultAsync(t => t.ProfileId == profile.Id && t.Id == Guid.Parse(savedTask.TaskId), ct);
                        // The saved task is reactivated in place, with its saved draft, only if it
                        // still exists, is not done or skipped, and has produced no attempt.
                        // Otherwise a fresh copy opens in study.
                        if (currentTask != null && currentTask.State is not ("done" or "skipped") && !state.Attempts.Any(a => a.TaskId == savedTask.TaskId))
                        {
                            currentTask.State = "attempt"; currentTask.DraftJson = savedTask.DraftJson; currentTask.Revision++;
                        }
                        else
                        {
                            var item = Wire.DecodeImport<Question>(savedTask.ItemJson);
                            // The copy gets a new task id and session, and its mode is always
                            // "study", so work answered after the checkpoint can reopen only
                            // unscored.
                            _ctx.IeltsTasks.Add(new() { Id = Guid.NewGuid(), ProfileId = profile.Id, ItemId = item.Id, ItemJson = savedTask.ItemJson, DraftJson = savedTask.DraftJson, SessionId = Guid.NewGuid().ToString("N"), State = "attempt", Mode = "study", OpenedAt = Now });
                        }
                    }
                    // Preserve later lifetime evidence. Only the Workspace branch returns to the plan.
                    profile.SettingsJson = Wire.Encode(snapshot.Settings with { Branch = snapshot.Id, PublicLeaderboard = Wire.Decode<ProfileSettings>(profile.SettingsJson).PublicLeaderboard });
                    // Branch is set to the snapshot id, while the current leaderboard choice is
                    // kept rather than taken from the snapshot.
                    AddEvent(profile.Id, "plan-restored", new { SnapshotId = snapshot.Id, CheckpointId = checkpoint.Id, Branch = true });
                    return new(new CommandReceipt(null, snapshot, "Settings and saved workspace restored as a branch. Later-answered work can reopen only as study; lifetime evidence, exposure and hints remain intact.") { Undo = Wire.Encode(checkpoint.Id) });
                }
            case "self-check":
                {
                    var request = Wire.DecodeImport<SelfCheckRequest>(command.Payload);
                    // Only the owner may self-check, even though it does not affect scores.
                    if (profile.OwnerId != actor.Id) return Outcome<CommandReceipt>.Fail("Only the learner can check their own answer.", "forbidden");
                    var attempt = state.Attempts.FirstOrDefault(a => a.Id == request.AttemptId);
                    if (attempt == null || !Guid.TryParse(attempt.TaskId, out var taskId)) return Outcome<CommandReceipt>.Fail("Answer not found.", "invalid");
                    var task = await _ctx.IeltsTasks.AsNoTracking().SingleOrDefaultAsync(t => t.Id == taskId && t.ProfileId == profile.Id, ct);
                    // The task must have moved past answering into review, done or history.
                    if (task == null || task.State is not ("review" or "done" or "history")) return Outcome<CommandReceipt>.Fail("Submit every part before checking your answer.", "invalid");
                    // For form tasks, the task's own session must have a "session-ended" event.
                    if (task.FormId != null && !state.Events.Any(e => e.Kind == "session-ended" && Wire.DecodeImport<string>(e.Payload) == task.SessionId)) return Outcome<CommandReceipt>.Fail("End the assessment session before checking your answer.", "invalid");
                    // The request needs at least one unit, and each mark must be "met", "partly"
                    // or "not-met". Unit ids must be unique under ordinal comparison.
                    if (request.Units is not { Length: > 0 } || request.Units.Any(u => u is null || u.Mark is not "met" and not "partly" and not "not-met") || request.Units.Select(u => u.UnitId).Distinct(StringComparer.Ordinal).Count() != request.Units.Length) return Outcome<CommandReceipt>.Fail("Mark each step once as met, partly or not met.", "invalid");
                    // With no assessment for the attempt, the set is empty, so every unit is
                    // rejected below as not pending.
                    var open = state.Assessments.FirstOrDefault(a => a.AttemptId == request.AttemptId)?.Units.Where(u => u.State == "pending").Select(u => u.UnitId).ToHashSet(StringComparer.Ordinal) ?? new();
                    if (request.Units.Any(u => !open.Contains(u.UnitId))) return Outcome<CommandReceipt>.Fail("Only an answer that is still waiting for assessment can be self-checked.", "conflict");
                    // Only the latest self-check for this attempt is merged.
                    var replaced = state.Events.Where(e => e.Kind == SelfCheckEvent).Select(e => Wire.Decode<SelfCheck>(e.Payload)).LastOrDefault(c => c.AttemptId == request.AttemptId)?.Units ?? Array.Empty<SelfMark>();
                    // Marks for units in the new request replace earlier ones, and the others are
                    // kept. Earlier marks for A and B plus new marks for B and C give A, the new
                    // B, and C.
                    var check = new SelfCheck(attempt.Id, replaced.Where(u => !request.Units.Any(x => x?.UnitId == u.UnitId)).Concat(request.Units).ToArray(), Now);
                    AddEvent(profile.Id, SelfCheckEvent, check);
                    return new(new CommandReceipt(null, check, "Self-check saved. It is your own judgement and is not counted in your scores."));
                }
            case "read-guide":
                {
                    var id = Wire.DecodeImport<string>(command.Payload);
                    // The guide id must exist in the loaded content's records.
                    if (!content.Records.Any(c => c.Id == id)) return Outcome<CommandReceipt>.Fail("Guide not found.", "invalid");
                    var ended = state.Events.Where(e => e.Kind == "session-ended").Select(e => Wire.DecodeImport<string>(e.Payload)).ToHashSet();
                    // Every session that ever held a form task must have a "session-ended" event,
                    // whatever state its tasks are in.
                    var activeForms = await _ctx.IeltsTasks.AsNoTracking().Where(t => t.ProfileId == profile.Id && t.FormId != null).Select(t => t.SessionId).Distinct().ToArrayAsync(ct);
                    if (activeForms.Any(s => !ended.Contains(s))) return Outcome<CommandReceipt>.Fail("End the assessment session before opening coaching.", "invalid");
                    // Even without a form, an unfinished exam or checkpoint task blocks coaching.
                    var assessing = await _ctx.IeltsTasks.AnyAsync(t => t.ProfileId == profile.Id && t.State == "attempt" && (t.Mode == "exam" || t.Mode == "checkpoint"), ct);
                    if (assessing) return Outcome<CommandReceipt>.Fail("Finish the timed assessment before opening coaching.", "invalid");
                    AddEvent(profile.Id, "guide-read", id);
                    return new(new CommandReceipt(null, null, "Guide opened. Related practice within 24 hours will be labelled assisted, without a score penalty."));
                }
            case "tutorial":
                {
                    var r = Wire.DecodeImport<TutorialChange>(command.Payload);
                    // ValidTutorial decides which note ids and states are accepted.
                    if (!ValidTutorial(r)) return Outcome<CommandReceipt>.Fail("Unknown tutorial note or state.", "invalid");
                    AddEvent(profile.Id, "tutorial", r);
                    return new(new CommandReceipt(null, r, r.State == "hidden" ? "Note hidden. Bring it back in Settings." : "Note saved."));
                }
            case "tutorials-reset":
                // Records only the time of the reset, with no other payload.
                AddEvent(profile.Id, "tutorials-reset", new { At = Now });
                return new(new CommandReceipt(null, null, "Hidden notes are back."));
            case "note":
                {
                    var text = Wire.DecodeImport<string>(command.Payload);
                    // Notes need text and are limited to 8,000 characters, like the goal in
                    // settings.
                    if (string.IsNullOrWhiteSpace(text) || text.Length > 8000) return Outcome<CommandReceipt>.Fail("Use a note of 1–8,000 characters.", "invalid");
                    AddEvent(profile.Id, "note", new { Text = text });
                    return new(new CommandReceipt(null, new { Text = text }, "Private learning note saved."));
                }
            case "author-preview":
                // Needs author rights, not correction rights. The recorded event then blocks
                // reserved items for this profile in open-task.
                if (!actor.CanAuthor) return Outcome<CommandReceipt>.Fail("Content-author rights required.", "forbidden");
                AddEvent(profile.Id, "author-preview", new { content.BaseHash });
                return new(new CommandReceipt(null, null, "Author preview recorded. Reserved content is now treated as exposed for this profile."));
            case "estimate":
                if (!CanCorrect(actor, profile)) return Outcome<CommandReceipt>.Fail("Manual estimates require profile correction rights.", "forbidden");
                var estimate = Wire.DecodeImport<ManualEstimate>(command.Payload);
                // The value must be finite and from 0 to 100, the reason must not be blank, and
                // the target must exist in the loaded content. A "focus-next" effect steers the
                // next open-task, as read through the latest-event check there.
                if (!double.IsFinite(estimate.Value) || estimate.Value is < 0 or > 100 || string.IsNullOrWhiteSpace(estimate.Reason) || estimate.Effect is not ("display-only" or "focus-next") || !content.Records.Any(c => c.Id == estimate.TargetId)) return Outcome<CommandReceipt>.Fail("Use a current target, 0–100 estimate, reason, and explicit display-only or focus-next effect.", "invalid");
                AddEvent(profile.Id, "manual-estimate", estimate);
                return new(new CommandReceipt(null, estimate, "Manual estimate saved separately. It creates no attempts, mastery evidence or rewards."));
            case "import-content":
                // Content import is handled entirely by ImportContent, including its own rights
                // checks.
                return await ImportContent(actor, profile, command, ct);
            case "chat":
                {
                    var chat = Wire.DecodeImport<ChatRequest>(command.Payload);
                    // The task must belong to this profile, but it may be in any state.
                    if (chat.Text.Length > 8000 || !await _ctx.IeltsTasks.AnyAsync(t => t.Id == chat.TaskId && t.ProfileId == profile.Id, ct)) return Outcome<CommandReceipt>.Fail("Invalid task or message.", "invalid");
                    AddEvent(profile.Id, "chat", chat);
                    // The message is stored only as an event. The receipt returns fixed text and
                    // no generated reply.
                    return new(new CommandReceipt(null, new { chat.TaskId, Role = "saved", Text = "Your question is saved with this task. Use the reviewed explanation or a configured AI connection for a personalized response." }, "Task question saved."));
                }
            // Any action string not matched above fails here without changing anything.
            default: return Outcome<CommandReceipt>.Fail("Unsupported operation.", "invalid");
        }
    }
}
