namespace GalbeDor.Web;

/// <summary>Who a row of the leaderboard belongs to.</summary>
public sealed record IeltsScoreOwner(Guid ProfileId, string AccountId, string DisplayName);

/// <summary>What a board row carries of the person's practice.</summary>
public sealed record IeltsScoreSnapshot(long PracticeDays, long CorrectAnswers, long BestDayStreak, long FullSessions, long PointsKnown);

/// <summary>The default board: nothing is published or withdrawn.</summary>
public sealed class NoIeltsScoreBoard : IIeltsScoreBoard
{
    /// <summary>
    /// False tells callers the board is off.
    /// </summary>
    public bool Available => false;

    /// <summary>
    /// Completes without storing anything, so callers may publish unconditionally.
    /// </summary>
    public Task Publish(IeltsScoreOwner owner, IeltsScoreSnapshot snapshot, CancellationToken ct) => Task.CompletedTask;

    public Task Withdraw(IeltsScoreOwner owner, CancellationToken ct) => Task.CompletedTask;
}
