/*
 * Status values for credentials; Ok is zero, so it is the default.
 */
namespace CredsBroker.Client;

public enum CredsStatus
{
    Ok = 0,
    Denied,
    RefreshRequired,
    ChallengeRequired,
    Unavailable,
}
