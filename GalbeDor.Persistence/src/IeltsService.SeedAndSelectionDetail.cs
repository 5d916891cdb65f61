using System.Data;
using System.Linq;
using GalbeDor;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace GalbeDor.Persistence;

public sealed partial class IeltsService
{
  /// <summary>
  /// Validates a content bundle and adds the members the store does not hold yet, in one
  /// serializable transaction. Members that clash with stored content come back by key, and
  /// then nothing is written. An invalid bundle leaves content untouched.
  /// </summary>
  public async Task<SeedUpgradeResult> SeedContentAsync(
    ContentBundle seed,
    CancellationToken ct = default)
  {
    string[] errors = ContentValidator.Validate(seed, false);
    if (errors.Length != 0)
    {
      throw new InvalidDataException(string.Join('\n', errors));
    }

    // Serializable isolation keeps the read of stored keys and the inserts consistent against
    // other writers until commit.
    IDbContextTransaction transaction = await _ctx.Database.BeginTransactionAsync(
      IsolationLevel.Serializable, ct);
    await using (transaction)
    {
      IeltsContent[] existing = await _ctx.IeltsContent.AsNoTracking().ToArrayAsync(ct);
      Dictionary<string, IeltsContent> before = existing.ToDictionary(r => r.Key);
      IeltsContent[] rows = [.. ContentRows(seed)];
      // A key is refused only when the store already holds it with a different value; an identical
      // stored value counts as present, not as a clash.
      string[] refused = [.. rows
        .Where(r => before.TryGetValue(r.Key, out IeltsContent? old) && old.Hash != r.Hash)
        .Select(r => r.Key)];
      if (refused.Length != 0)
      {
        // Returning before commit disposes the transaction uncommitted, and no row has been added
        // to the context yet.
        return new SeedUpgradeResult(false, refused, 0);
      }

      foreach (IeltsContent row in rows)
      {
        if (!before.ContainsKey(row.Key))
        {
          _ctx.IeltsContent.Add(row);
        }
      }

      await _ctx.SaveChangesAsync(ct);
      await transaction.CommitAsync(ct);
      // Example: 5 rows, 3 of them already stored unchanged, gives 2 added.
      return new SeedUpgradeResult(true, [], rows.Count(r => !before.ContainsKey(r.Key)));
    }
  }

  /// <summary>
  /// Replays one recorded decision against its own pool: the same filters and the
  /// profile's evidence. Nothing is written, so this is only the evaluation.
  /// </summary>
  public async Task<SelectionDetail?> SelectionDetailAsync(
    Actor actor,
    Guid profileId,
    Guid taskId,
    CancellationToken ct = default)
  {
    ProfileProjection? projection = await Read(actor, profileId, ct);
    if (projection is null)
    {
      return null;
    }

    // The profile filter makes a task of another profile come back as null.
    var row = await _ctx.IeltsTasks.AsNoTracking().Where(t => t.ProfileId == profileId && t.Id == taskId)
      .Select(t => new { t.Id, t.OpenedAt, t.Mode, t.ItemId, t.SelectionJson })
      .SingleOrDefaultAsync(ct);
    if (row is null)
    {
      return null;
    }

    Selection? selection = DecodeSelection(row.SelectionJson);
    DecisionSummary summary = ReviewReportBuilder.Summarise(
      new DecisionRow(row.Id.ToString(), row.OpenedAt, row.Mode, row.ItemId, selection, null));
    // A missing selection (records from before decisions were written), or one with no
    // review decision (a manual selection, whose pick predates these inputs).
    if (selection?.Review is null)
    {
      return new(
        summary,
        selection,
        new ReplayResult(false, row.ItemId, null, "This selection predates decision records, or was chosen manually; there is nothing to replay."));
    }

    SelectionFilters filters = selection.Review.Filters;
    ContentBundle content = (await Content(ct, true))!;
    // The pool is rebuilt from the content now in the store, using the recorded filters.
    Question[] pool = FilterPractice(
      content,
      new(Family: filters.Family, Format: filters.Format, Topic: filters.Topic, Difficulty: filters.Difficulty));
    if (filters.ObjectiveOnly)
    {
      // Only questions whose every part is marked against accepted answers.
      pool = [.. pool.Where(q => q.Parts.All(p => p.GradingMode != "rubric" && p.Units.All(u => u.AcceptedAnswers.Length > 0)))];
    }

    return new(summary, selection, SelectionReplay.Replay(selection, pool, projection.Evidence));
  }
}
