/*
 * Declining default for reviewer access, registered by AddIelts only when the host has not
 * registered its own: it lists nobody, refuses every grant and revokes nothing.
 */
namespace GalbeDor.Web;

/// <summary>The default that declines: reviewer access is only offered by the website.</summary>
public sealed class NoIeltsReviewerGrants : IIeltsReviewerGrants
{
    public bool Available => false;

    public Task<IeltsReviewer[]> List(Guid profileId, CancellationToken ct = default)
        => Task.FromResult(Array.Empty<IeltsReviewer>());

    /// <summary>
    /// Fails regardless of arguments, with the "unavailable" code as well as the message.
    /// </summary>
    public Task<Outcome<IeltsReviewer>> Grant(Guid profileId, string ownerId, string userName, CancellationToken ct = default)
        => Task.FromResult(Outcome<IeltsReviewer>.Fail("Reviewer access is available on the website only.", "unavailable"));

    /// <summary>
    /// False here means no grant was removed.
    /// </summary>
    public Task<bool> Revoke(Guid profileId, string userId, CancellationToken ct = default) => Task.FromResult(false);
}
