namespace CredsBroker.Client.Scan;

/// <summary>How a finding compares to the local vault.</summary>
public enum ScanFindingStatus
{
    /// <summary>
    /// Synced is 0, so a default-initialised status reads as Synced.
    /// </summary>
    Synced = 0,
    Drift,
    DupUnderOtherName,
    DiskOnly,
    PlaceholderOnDisk,
    Error,
}
