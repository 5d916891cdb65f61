/*
 * Serves help for a profile's tasks: it forwards confirmed hint commands to Apply, lists the
 * profile's recent tasks with their topics, and handles requests to open help before an answer is
 * submitted. HelpPreAnswerAsync reads the task through _ctx and rebuilds the delivery history and
 * submitted parts from the projection's events and attempts. It then records new deliveries and
 * credit charges through AddEvent.
 */
using Microsoft.EntityFrameworkCore;

namespace GalbeDor.Persistence;

public sealed partial class IeltsService
{
    /// <summary>
    /// Passes the command to Apply unchanged, with no checks of its own.
    /// </summary>
    public async Task<Outcome<CommandReceipt>> ConfirmedHintAsync(Actor actor, Guid profileId, Command command, CancellationToken ct) =>
        await Apply(profileId, actor, command, ct);

    public async Task<DecisionRow[]> DecisionsAsync(Guid profileId, CancellationToken ct)
    {
        ContentBundle bundle = await Content(ct, true);
        // Grouping by id first keeps ToDictionary from throwing on duplicate ids; the first item's
        // topic wins.
        Dictionary<string, string> topics = bundle.Items.GroupBy(q => q.Id).ToDictionary(g => g.Key, g => g.First().Topic);
        var tasks = await _ctx.IeltsTasks.AsNoTracking()
            .Where(t => t.ProfileId == profileId)
            .OrderByDescending(t => t.OpenedAt).Take(ReviewHistoryLimit)
            .Select(t => new { t.Id, t.OpenedAt, t.Mode, t.ItemId, t.SelectionJson }).ToArrayAsync(ct);
        // The query takes the newest ReviewHistoryLimit tasks; reversing returns them oldest
        // first. Items missing from the bundle get an empty topic.
        return tasks.AsEnumerable().Reverse().Select(t => new DecisionRow(
                t.Id.ToString(), t.OpenedAt, t.Mode, t.ItemId, DecodeSelection(t.SelectionJson)!, topics.GetValueOrDefault(t.ItemId) ?? "")).ToArray();
    }

    public async Task<Outcome<CommandReceipt>> HelpPreAnswerAsync(IeltsProfile profile, Command command, ProfileProjection state, CancellationToken ct)
    {
        var r = Wire.Decode<HelpRequest>(command.Payload);
        // Matching on ProfileId as well makes another profile's task id read as not found.
        IeltsTask? task = await _ctx.IeltsTasks.SingleOrDefaultAsync(t => t.Id == r.TaskId && t.ProfileId == profile.Id, ct);
        if (task is null || task.State != "attempt")
            return Outcome<CommandReceipt>.Fail("Pre-answer help is only for an unfinished task.", "invalid");
        if (task.Mode is "exam" or "checkpoint")
            return Outcome<CommandReceipt>.Fail("Submit the assessment before opening coaching.", "invalid");
        Question item = Wire.Decode<Question>(task.ItemJson);

        QuestionPart? part = item.Parts.SingleOrDefault(p => p.Id == r.PartId);
        HelpAsset? asset = part?.Help.SingleOrDefault(h => h.Id == r.AssetId);
        // When the id is not among the part's listed help but equals the part's auto-hint id, the
        // first hint is built instead.
        if (asset is null && part is not null && r.AssetId == AnswerFeedback.AutoHintId(part))
            asset = AnswerFeedback.FirstHint(item, part);
        if (asset is null || !asset.Reviewed) return Outcome<CommandReceipt>.Fail("Reviewed help is not available.", "invalid");

        // A re-open of help that was already delivered is not charged again.
        HelpDelivery[] delivered = state.Events.Where(e => e.Kind == "help").Select(e => Wire.Decode<HelpDelivery>(e.Payload)).ToArray();
        if (delivered.Any(d => d.TaskId == task.Id.ToString() && d.Exposure.AssetId == asset.Id))
            return new Outcome<CommandReceipt>(new CommandReceipt(command.OperationId, profile.Revision, asset, "Reopened previously delivered help; no extra charge."));

        // Parts are submitted once any attempt on this task answered them, and every unit of such
        // a part is frozen.
        HashSet<string> submittedParts = state.Attempts.Where(a => a.TaskId == task.Id.ToString())
            .SelectMany(a => a.Answers).Select(a => a.PartId).ToHashSet();
        HashSet<string> frozenUnits = item.Parts.Where(p => submittedParts.Contains(p.Id)).SelectMany(p => p.Units).Select(u => u.Id).ToHashSet();
        // An exposed id counts while its part, or the part holding that unit, is not yet submitted.
        string[] exposes = asset.Exposes.Where(id => !frozenUnits.Contains(id) && !submittedParts.Contains(id)).ToArray();
        // When nothing unsubmitted is exposed, no event is recorded and nothing is charged.
        if (exposes.Length == 0)
            return new Outcome<CommandReceipt>(new CommandReceipt(command.OperationId, profile.Revision, asset, "Post-submission explanation is free."));
        // Only hints whose Free is not true cost credit, and never in study or comfort mode; Free
        // left null counts as paid.
        bool paid = asset.Kind == HelpKind.Hint && asset.Free != true && task.Mode is not ("study" or "comfort");
        if (paid && state.HintBalance <= 0)
            return Outcome<CommandReceipt>.Fail("No hint credits left. Try a free hint, submit, or switch to Study.", "empty-wallet");
        AddEvent(profile.Id, "help", new HelpDelivery(task.Id.ToString(), new Exposure(asset.Id, asset.Kind, exposes, Now)));
        // The wallet change follows the help event and names the asset.
        if (paid) AddEvent(profile.Id, "wallet", new WalletChange(-1, "Delivered hint: " + asset.Id));
        // Choices is checked first, so a free Choices asset still gets the 80% message.
        return new Outcome<CommandReceipt>(new CommandReceipt(command.OperationId, profile.Revision, asset,
            asset.Kind == HelpKind.Choices ? "Choices shown. This part can now earn up to 80%."
            : asset.Free == true ? "Free hint. The answer counts as assisted."
            : paid ? "Hint used: 1 credit. The answer counts as assisted." : "Help shown. The answer counts as assisted."));
    }
}
