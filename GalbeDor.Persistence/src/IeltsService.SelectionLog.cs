using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using GalbeDor;
using Microsoft.EntityFrameworkCore;

namespace GalbeDor.Persistence;

public sealed partial class IeltsService
{
    /// <summary>
    /// "What have I decided, and where did it lead?": the profile's decision log, newest first, one page
    /// at a time. Decisions are the events a profile carries that produced a Selection - practice
    /// openings, full openings, and mock openings. The summary
    /// is the shared <see cref="ReviewReportBuilder.Summarise"/>, so the log and the in-session review
    /// report the same answer for the same opening and cannot drift apart; the parameters are what was
    /// asked for and were never stored, so they are not part of a logged decision.
    ///
    /// A page is the most recent <paramref name="take"/> decisions strictly before <paramref name="before"/>
    /// (every opening when that is null), together with the count of every decision the profile holds. The
    /// incomplete sweep overlay is not tracked in persistence, so it is null here.
    /// </summary>
    public async Task<SelectionLogPage?> GetSelectionLogAsync(
        Actor actor, Guid profileId, DateTimeOffset? before, int take, CancellationToken ct)
    {
        // An unauthorized caller gets null, never an empty page.
        if (!await Authorized(actor, profileId, ct))
            return null;
        // A take of 0 becomes 1 and 500 becomes 100. Keeping it at least 1 guarantees page[^1]
        // exists whenever an extra row came back.
        take = Math.Clamp(take, 1, 100);

        var query = _ctx.IeltsTasks
            .AsNoTracking()
            .Where(t => t.ProfileId == profileId
                && (before == null || t.OpenedAt < before));
        // This counts every decision the profile holds, ignoring before, so the total is the same
        // on every page.
        var total = await _ctx.IeltsTasks
            .AsNoTracking()
            .CountAsync(t => t.ProfileId == profileId, ct);

        // One taken past the page size, so the page can say whether there is an older page without a
        // second query.
        var rows = await query
            .OrderByDescending(t => t.OpenedAt)
            .Take(take + 1)
            .Select(t => new { t.Id, t.OpenedAt, t.Mode, t.ItemId, t.SelectionJson })
            .ToArrayAsync(ct);
        // The next page starts strictly before the cursor, so when the extra row shares the oldest
        // returned time, every opening at that time comes on this page.
        if (rows.Length > take && rows[take].OpenedAt == rows[take - 1].OpenedAt)
        {
            var boundary = rows[take].OpenedAt;
            take = await query.CountAsync(t => t.OpenedAt >= boundary, ct);
            rows = await query
                .OrderByDescending(t => t.OpenedAt)
                .Take(take + 1)
                .Select(t => new { t.Id, t.OpenedAt, t.Mode, t.ItemId, t.SelectionJson })
                .ToArrayAsync(ct);
        }

        // The sweep overlay is passed as null.
        var page = rows.Take(take)
            .Select(r => ReviewReportBuilder.Summarise(new DecisionRow(
                r.Id.ToString(), r.OpenedAt, r.Mode, r.ItemId, DecodeSelection(r.SelectionJson), null)))
            .ToArray();
        // The cursor is the oldest returned opening in round-trip "O" format, and it is set only
        // when the extra row was found. The next call passes it as before, which is exclusive.
        return new SelectionLogPage(
            page,
            rows.Length > take ? page[^1].OpenedAt.ToString("O") : null,
            total);
    }
}
