namespace CredsBroker.Client.Scan;

/// <summary>
/// Match grain for the scan engine. Determines how a on-disk secret value
/// is mapped back to a vault entry or alias.
/// </summary>
public enum MatchMode
{
    /// <summary>Match by secret NAME (alias / cred_name) only.</summary>
    Name = 0,
    /// <summary>Match by hash of the on-disk value.</summary>
    Hash,
    /// <summary>Try name first, then hash.</summary>
    Both,
}
