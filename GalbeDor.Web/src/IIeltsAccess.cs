/*
 * Declares contracts for the current request's Actor, per-profile reviewer grants, and publishing
 * or withdrawing score snapshots per owner.
 */
namespace GalbeDor.Web;

using GalbeDor.Persistence;

public interface IIeltsAccess
{
    Task<Actor> Current(CancellationToken ct = default);
}

public interface IIeltsReviewerGrants
{
    bool Available { get; }
    Task<IeltsReviewer[]> List(Guid profileId, CancellationToken ct = default);

    /// <summary>
    /// Grant identifies the reviewer by user name and returns an Outcome; Revoke takes a user id
    /// instead.
    /// </summary>
    Task<Outcome<IeltsReviewer>> Grant(Guid profileId, string ownerId, string userName,
        CancellationToken ct = default);

    Task<bool> Revoke(Guid profileId, string userId, CancellationToken ct = default);
}

public interface IIeltsScoreBoard
{
    bool Available { get; }

    Task Publish(IeltsScoreOwner owner, IeltsScoreSnapshot snapshot, CancellationToken ct);

    Task Withdraw(IeltsScoreOwner owner, CancellationToken ct);
}
