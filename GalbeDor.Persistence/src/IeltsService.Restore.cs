/*
 * Restores a profile backup as a new profile owned by the acting user. The backup is validated
 * first. Its curriculum versions are then reconciled with the content already installed on this
 * host, and the profile, events, tasks and checkpoints are copied under fresh identities.
 * References between these records are rewritten through old-to-new id maps. All writes go through
 * one serializable transaction. An optional operation id makes a repeated request return the first
 * result instead of restoring twice.
 */
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace GalbeDor.Persistence;

public sealed partial class IeltsService
{
	public async Task<Outcome<IeltsProfile>> RestoreAsync(ProfileBackup backup, string name, Actor actor, string? operationId, CancellationToken ct = default)
	{
		// A backup is accepted only with schema version 1, type "profile-backup", and every event,
		// task and checkpoint belonging to the backup's own profile id.
		if (backup.SchemaVersion != 1 || backup.Type != "profile-backup" || backup.Events.Any(e => backup.Profile.Id != e.ProfileId) || backup.Tasks.Any(t => backup.Profile.Id != t.ProfileId) || backup.Checkpoints.Any(c => backup.Profile.Id != c.ProfileId)) return Outcome<IeltsProfile>.Fail("Invalid backup or mixed profile identities.", "invalid");
		if (string.IsNullOrWhiteSpace(name) || name.Length > 120) return Outcome<IeltsProfile>.Fail("Name the restored profile.", "invalid");
		// Event ids must be unique even though restored events get new ids, because each old id
		// can become a legacyId in the payload below.
		if (backup.Events.Select(e => e.Id).Distinct().Count() != backup.Events.Length) return Outcome<IeltsProfile>.Fail("Duplicate event identities in backup.", "invalid");
		var errors = ContentValidator.Validate(backup.Content);
		if (errors.Length != 0) return Outcome<IeltsProfile>.Fail(string.Join('\n', errors), "invalid");
		// ValidateBackup returns null when the backup passes; any string it returns becomes the
		// failure message.
		var contentIntegrity = ValidateBackup(backup);
		if (contentIntegrity != null) return Outcome<IeltsProfile>.Fail(contentIntegrity, "invalid");
		// The hash covers the actor, the new name and the whole backup. Reusing an operation id
		// with any different input therefore ends in "conflict" rather than a replay.
		var operationHash = Wire.Hash(Wire.Encode(new { actor.Id, name, backup, kind = "restore-backup" }));
		await using var transaction = await _ctx.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
		if (operationId != null)
		{
			if (!Guid.TryParse(operationId, out _)) return Outcome<IeltsProfile>.Fail("A GUID operation identity is required.", "invalid");
			// A replay decodes the profile stored by the first run, so no new rows are written and
			// the same profile is returned.
			if (await _ctx.IeltsOperations.AsNoTracking().SingleOrDefaultAsync(o => o.Id == operationId, ct) is { } previous) return previous.Hash == operationHash ? new(Wire.Decode<IeltsProfile>(previous.ResultJson)) : Outcome<IeltsProfile>.Fail("Operation identity conflict.", "conflict");
		}
		var currentRows = ContentRows(backup.Content).ToArray();
		// Without an explicit version history, the current content rows serve as their own
		// history.
		var versions = backup.ContentVersions ?? currentRows;
		// History keys must be unique, and each current row's key must appear in the history.
		if (versions.Select(r => r.Key).Distinct().Count() != versions.Length || currentRows.Any(r => !versions.Any(v => v.Key == r.Key))) return Outcome<IeltsProfile>.Fail("Backup curriculum history is incomplete or duplicated.", "invalid");
		var historicalRecords = versions.Where(v => v.Kind == "record").Select(v => Wire.Decode<CatalogueRecord>(v.Json)).GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.ToArray());
		foreach (var row in versions)
		{
			// The matching current row is the highest version with the same id; a history row
			// whose id has no current row fails the check below.
			var current = currentRows.Where(r => r.Id == row.Id).MaxBy(r => r.Version);
			// Each history row must match the current row of its id and be no newer than it, carry the
			// key "id@version" (id "reading-3", version 2 gives "reading-3@2"), hash to its own
			// JSON and keep the same kind.
			if (current == null || row.Version > current.Version || row.Key != $"{row.Id}@{row.Version}" || row.Hash != Wire.Hash(row.Json) || row.Kind != current.Kind) return Outcome<IeltsProfile>.Fail("Backup curriculum history failed its integrity check.", "invalid");
			using var document = JsonDocument.Parse(row.Json);
			// Forms are exempt from the status comparison; every kind must still carry matching
			// "id" and "version" properties in its JSON.
			if (document.RootElement.GetProperty("id").GetString() != row.Id || document.RootElement.GetProperty("version").GetInt32() != row.Version || (row.Kind != "form" && document.RootElement.GetProperty("status").GetString() != row.Status)) return Outcome<IeltsProfile>.Fail("Backup content identity or publication state does not match its payload.", "invalid");
			if (row.Kind == "item")
			{
				var question = Wire.Decode<Question>(row.Json);
				var targets = question.Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets).ToArray();
				// The item's catalogue record is validated with Related replaced by the distinct
				// ids of all targets in the item's units. A historic item is then checked against
				// the record it actually points to.
				var related = backup.Content.Records.Select(r => r.Id == question.Id && r.Version == question.Version ? r with { Related = [.. targets.Select(t => t.Id).Distinct()] } : r).ToArray();
				// The second argument to Validate is true only for published items.
				if (question.Id != row.Id || question.Version != row.Version || ContentValidator.Validate(backup.Content with { Records = related, Items = [question], Forms = [] }, question.Status == ReviewStatus.Published).Length != 0) return Outcome<IeltsProfile>.Fail("A historic curriculum item failed validation.", "invalid");
			}
		}
		var installed = (await _ctx.IeltsContent.AsNoTracking().ToArrayAsync(ct)).ToDictionary(r => r.Key);
		// A version already installed under the same key must match in every stored field. This
		// check runs before anything is added, so a conflict leaves the host unchanged.
		if (versions.Any(r => installed.TryGetValue(r.Key, out var h) && (h.Id != r.Id || h.Version != r.Version || h.Json != r.Json || h.Hash != r.Hash || h.Status != r.Status))) return Outcome<IeltsProfile>.Fail("A curriculum version conflicts with this host. Resolve the content conflict before restoring; nothing was changed.", "conflict");
		var missing = versions.Where(r => !installed.ContainsKey(r.Key)).ToArray();
		// Only authors may bring new curriculum versions onto the host. A restore that needs none
		// is open to any actor.
		if (missing.Length != 0 && !actor.CanAuthor) return Outcome<IeltsProfile>.Fail("A content author must import the missing curriculum versions before this profile can be restored.", "forbidden");
		foreach (var row in missing)
			_ctx.IeltsContent.Add(new IeltsContent { Key = row.Key, Id = row.Id, Version = row.Version, Kind = row.Kind, Json = row.Json, Hash = row.Hash, Status = row.Status });
		// The restored profile always gets a new id, so restoring the same backup twice without an
		// operation id yields two profiles.
		var p = new IeltsProfile { Id = Guid.NewGuid(), OwnerId = actor.Id, Name = name, SettingsJson = backup.Profile.SettingsJson, CreatedAt = Now };
		_ctx.IeltsProfiles.Add(p);
		// Old ids are matched as strings, ignoring case, and mapped to fresh GUIDs. A repeated
		// task or checkpoint id makes ToDictionary throw.
		var taskMap = backup.Tasks.ToDictionary(t => t.Id.ToString(), _ => Guid.NewGuid(), StringComparer.OrdinalIgnoreCase);
		var checkpointMap = backup.Checkpoints.ToDictionary(c => c.Id.ToString(), _ => Guid.NewGuid(), StringComparer.OrdinalIgnoreCase);
		var imported = Wire.Decode<ProfileSettings>(p.SettingsJson);
		// Restored settings never keep a public leaderboard.
		var settings = WithGoal(imported) with { PublicLeaderboard = false };
		// A branch that names no checkpoint in the backup is kept as it was.
		if (settings.Branch != null && checkpointMap.TryGetValue(settings.Branch, out var branch)) settings = settings with { Branch = branch.ToString() };
		// Record equality means the settings JSON is rewritten only when something actually
		// changed.
		if (settings != imported) p.SettingsJson = Wire.Encode(settings);
		// Events are replayed in their original sequence order and keep their original timestamps.
		// Each event gets a new id under the new profile.
		foreach (var e in backup.Events.OrderBy(e => e.Sequence))
		{
			var payload = JsonNode.Parse(e.Payload);
			// Notes, chats and assistant messages remember their old event id unless one is
			// already recorded.
			if (payload is JsonObject obj && e.Kind is "note" or "chat" or "assistant" && obj["legacyId"] == null) obj["legacyId"] = e.Id;
			// "task:" is five characters, so "task:abc" maps the old task id "abc" and becomes
			// "task:" plus its new GUID.
			if (payload is JsonObject messageObject && messageObject["conversationId"] is JsonValue conversationValue && conversationValue.TryGetValue<string>(out var conversationId) && conversationId.StartsWith("task:") && taskMap.TryGetValue(conversationId[5..], out var remapped)) messageObject["conversationId"] = $"task:{remapped}";
			// A blank goal in a settings event is replaced with the goal of a default
			// ProfileSettings.
			if (e.Kind == "settings" && payload is JsonObject settingsObject && settingsObject["goal"] is JsonValue goalValue && goalValue.TryGetValue<string>(out var goal) && string.IsNullOrWhiteSpace(goal)) settingsObject["goal"] = new ProfileSettings().Goal;
			if (e.Kind == "settings" && payload is JsonObject branchObject && branchObject["branch"] is JsonValue branchValue && branchValue.TryGetValue<string>(out var branchId) && checkpointMap.TryGetValue(branchId, out var localBranchId)) branchObject["branch"] = localBranchId.ToString();
			if (e.Kind == "task-closed" && payload is JsonObject closedObject && closedObject["id"] is JsonValue closedValue && closedValue.TryGetValue<string>(out var closedId) && taskMap.TryGetValue(closedId, out var localClosedId)) closedObject["id"] = localClosedId.ToString();
			// Any taskId property in any event kind is remapped; ids absent from the map stay
			// unchanged.
			if (payload is JsonObject taskIdObject && taskIdObject["taskId"] is JsonValue taskIdValue && taskIdValue.TryGetValue<string>(out var oldTaskId) && taskMap.TryGetValue(oldTaskId, out var localTaskId)) taskIdObject["taskId"] = localTaskId.ToString();
			_ctx.IeltsEvents.Add(new IeltsEvent { Id = Guid.NewGuid().ToString("N"), ProfileId = p.Id, Kind = e.Kind, Payload = payload!.ToJsonString(Wire.Json), At = e.At });
		}
		// Tasks keep all their content and revision, changing only id and owning profile.
		foreach (var t in backup.Tasks)
			_ctx.IeltsTasks.Add(new IeltsTask { Id = taskMap[t.Id.ToString()], ProfileId = p.Id, SessionId = t.SessionId, ItemId = t.ItemId, ItemJson = t.ItemJson, DraftJson = t.DraftJson, SelectionJson = t.SelectionJson, State = t.State, Mode = t.Mode, FormId = t.FormId, OpenedAt = t.OpenedAt, Revision = t.Revision });
		foreach (var c in backup.Checkpoints)
		{
			var snapshot = Wire.Decode<CheckpointSnapshot>(c.Json);
			var remappedId = checkpointMap[c.Id.ToString()];
			// In each snapshot, task ids with no mapping are dropped, and a parent or branch with
			// no mapping becomes null. Plan tasks are kept only when their task id, read as an
			// empty string when null, is in the map.
			var remapped = snapshot with { Id = remappedId.ToString(), TaskIds = snapshot.TaskIds.Where(taskMap.ContainsKey).Select(id => taskMap[id].ToString()).ToArray(), ParentId = snapshot.ParentId != null && checkpointMap.TryGetValue(snapshot.ParentId, out var parent) ? parent.ToString() : null, Settings = WithGoal(snapshot.Settings) with { Branch = snapshot.Settings.Branch != null && checkpointMap.TryGetValue(snapshot.Settings.Branch, out var settingsParent) ? settingsParent.ToString() : null, PublicLeaderboard = false }, PlanTasks = snapshot.PlanTasks?.Where(t => taskMap.ContainsKey(t.TaskId ?? "")).Select(t => t with { TaskId = t.TaskId == null ? null : taskMap[t.TaskId].ToString() }).ToArray() };
			_ctx.IeltsCheckpoints.Add(new IeltsCheckpoint { Id = remappedId, ProfileId = p.Id, Name = c.Name, Json = Wire.Encode(remapped), At = c.At });
		}
		// With no events, maxEventSequence is the default value of the sequence type.
		AddEvent(p.Id, "backup-restored", new { oldProfileId = backup.Profile.Id, backup.ExportedAt, maxEventSequence = backup.Events.Select(e => e.Sequence).DefaultIfEmpty().Max() });
		// The stored result is the new profile itself, which is what a replay in the check above
		// decodes.
		if (operationId != null) _ctx.IeltsOperations.Add(new IeltsOperation { Id = operationId, ProfileId = p.Id, Hash = operationHash, ResultJson = Wire.Encode(p), At = Now });
		// Content, profile, events, tasks, checkpoints and the operation record are saved in one
		// call and committed together.
		await _ctx.SaveChangesAsync(ct);
		await transaction.CommitAsync(ct);
		return new(p);
	}
}
