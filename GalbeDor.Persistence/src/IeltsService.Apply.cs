/*
 * Applies client commands to a profile exactly once under revision-based concurrency, and builds
 * the history used to pick the next items. Apply hashes the request and replays the stored receipt
 * when an operation id comes back with the same hash. Otherwise it opens a serializable
 * transaction, checks access and the expected revision, and delegates to Handle. On success it
 * increments the revision and saves the receipt with the operation in one save. RecentSelection
 * combines the newest task rows with the projection's evidence to list recent and completed items.
 */
namespace GalbeDor.Persistence;

using Microsoft.EntityFrameworkCore;
using GalbeDor;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

public sealed partial class IeltsService
{
    public async Task<Outcome<CommandReceipt>> Apply(Guid profileId, Actor actor, Command command, CancellationToken ct)
    {
        // Malformed operation ids and payloads longer than 32,000,000 are rejected before any
        // database access.
        if (!Guid.TryParse(command.OperationId, out _) || command.Payload.Length > 32_000_000) return Outcome<CommandReceipt>.Fail("Invalid operation identity or oversized request.", "invalid");
        // The hash covers profile, actor, action and payload, so reusing an id with any of these
        // changed is reported as a conflict rather than replayed.
        var hash = Wire.Hash(Wire.Encode(new { profileId, actor.Id, command.Action, command.Payload }));
        var prior = await _ctx.IeltsOperations.AsNoTracking().SingleOrDefaultAsync(o => o.Id == command.OperationId, ct);
        // A matching replay returns the saved receipt without running Handle again.
        if (prior != null) return prior.ProfileId == profileId && prior.Hash == hash ? new(Wire.Decode<CommandReceipt>(prior.ResultJson)) : Outcome<CommandReceipt>.Fail("Operation identity was used for a different request.", "conflict");
        await using var tx = await _ctx.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var row = await _ctx.IeltsProfiles.SingleOrDefaultAsync(p => p.Id == profileId, ct);
        if (row == null || !CanRead(actor, row)) return Outcome<CommandReceipt>.Fail("Profile access denied.", "forbidden");
        // For example, a client that read revision 5 while the row is now at 6 gets a conflict.
        if (row.Revision != command.ExpectedRevision) return Outcome<CommandReceipt>.Fail("The profile changed. Refresh before applying this operation.", "conflict");
        var state = await Read(actor, profileId, ct);
        Outcome<CommandReceipt> outcome;
        // Only these three exception types become "invalid"; returning here disposes the
        // transaction without committing it.
        try { outcome = await Handle(actor, row, state, command, ct); }
        catch (ArgumentException ex) { return Outcome<CommandReceipt>.Fail(ex.Message, "invalid"); }
        catch (JsonException) { return Outcome<CommandReceipt>.Fail("The request does not match its schema.", "invalid"); }
        catch (InvalidDataException) { return Outcome<CommandReceipt>.Fail("A supported non-null document is required.", "invalid"); }
        if (!outcome.Ok) return outcome;
        // The revision only advances on success, and the receipt reports the new value, for
        // example 5 becoming 6.
        row.Revision++; var receipt = outcome.Value! with { OperationId = command.OperationId, Revision = row.Revision };
        // Saving the operation record in the same save and transaction as the profile change keeps
        // the replay record and the state change together.
        _ctx.IeltsOperations.Add(new()
        {
            Id = command.OperationId, ProfileId = profileId, Hash = hash,
            ResultJson = Wire.Encode(receipt), At = Now
        });
        try { await _ctx.SaveChangesAsync(ct); await tx.CommitAsync(ct); }
        catch (DbUpdateException) { return Outcome<CommandReceipt>.Fail("A concurrent change won. Refresh and retry the same operation.", "conflict"); }
        return new(receipt);
    }

    private async Task<SelectionHistory> RecentSelection(Guid profileId, ProfileProjection state, ProfileSettings settings, CancellationToken ct)
    {
        var tasks = await _ctx.IeltsTasks.AsNoTracking().Where(t => t.ProfileId == profileId).OrderByDescending(t => t.OpenedAt).Take(200)
            .Select(t => new { t.ItemId, t.Mode, t.OpenedAt }).ToArrayAsync(ct);
        var main = tasks.Where(t => t.Mode != "comfort").ToArray();
        // Distinct item ids are taken newest first up to the window and then reversed, so the
        // oldest of the window comes first.
        var recent = main.Select(t => t.ItemId).Distinct(StringComparer.Ordinal).Take(IeltsLearningPolicy.RecentItemsWindow).Reverse().ToArray();
        var comfortRecent = tasks.Where(t => t.Mode == "comfort").Select(t => t.ItemId).Distinct(StringComparer.Ordinal).Take(IeltsLearningPolicy.ComfortRecentItems).ToArray();
        var today = LocalDay(Now, settings.TimeZone);
        var completed = state.Evidence.Where(e => e.Mode != LearningMode.Comfort && !e.IsRepair && e.ItemId.Length > 0)
            .GroupBy(e => e.ItemId, StringComparer.Ordinal).Select(g =>
            {
                // Only the evidence from an item's latest task decides its entry, and an item
                // counts as completed only if that evidence falls on a local day other than today.
                var latestTask = g.MaxBy(e => e.At)!.TaskId; var outcome = g.Where(e => e.TaskId == latestTask).ToArray(); var at = outcome.Max(e => e.At);
                return (g.Key, at, outcome.MaxBy(e => e.At)!.LocalDay, !ReviewScheduler.Succeeded(outcome));
            })
            .Where(x => x.LocalDay != today).Select(x => x.Key).Order(StringComparer.Ordinal).ToArray();
        var adaptive = await RecentAdaptivePicks(profileId, ct);
        return new SelectionHistory(recent, comfortRecent, completed, adaptive.Categories, adaptive.Targets);
    }
}
