namespace CredsBroker.Client.Scan;

/// <summary>One secret found on disk. Carries no vault value, only SHA-256 prefixes
/// (<see cref="ShaPrefix"/> and <see cref="VaultShaPrefix"/>).</summary>
/// <param name="Id">Finding id.</param>
/// <param name="Status">Status bucket.</param>
/// <param name="Source">Source the finding was matched by.</param>
/// <param name="Path">Display path of the file.</param>
/// <param name="KeyPath">Path naming the secret; null when not classified.</param>
/// <param name="Canonical">Canonicalized form of the found value, if any.</param>
/// <param name="Shape">Shape kind of the found value, if any.</param>
/// <param name="ShaPrefix">SHA-256 prefix of the found value, if any.</param>
/// <param name="Length">Length of the found value in chars.</param>
/// <param name="VaultKind">How the found value relates to the vault, if known.</param>
/// <param name="VaultShaPrefix">Matched vault entry's SHA-256 prefix, if any.</param>
/// <param name="VaultLength">Matched vault entry's length, if any.</param>
/// <param name="IsPlaceholder">Whether the found value looks like a placeholder.</param>
/// <param name="SuggestedAction">Suggested action for the finding.</param>
/// <param name="ErrorReason">Reason for an error finding.</param>
public sealed record ScanFinding(
    string Id,
    ScanFindingStatus Status,
    string Source,
    string Path,
    string? KeyPath,
    string? Canonical,
    string? Shape,
    string? ShaPrefix,
    int Length,
    string? VaultKind,
    string? VaultShaPrefix,
    int? VaultLength,
    bool IsPlaceholder,
    string SuggestedAction,
    string? ErrorReason);

/// <summary>One vault entry as seen by the scan; never the value.</summary>
/// <param name="Name">Vault entry name.</param>
/// <param name="ShaPrefix">SHA-256 prefix of the entry's value.</param>
/// <param name="Length">Value length in chars.</param>
/// <param name="Kind">Shape kind of the entry.</param>
public sealed record VaultSnapshotEntry(string Name, string ShaPrefix, int Length, string Kind);

/// <summary>Snapshot of the vault entries used while matching findings.</summary>
/// <param name="ByName">Entries keyed by <see cref="VaultSnapshotEntry.Name"/>.</param>
/// <param name="NamesByShaPrefix">Reverse map from a SHA-256 prefix to the names of the entries
/// that share it.</param>
/// <param name="FetchedAtTicks">When the snapshot was taken, in ticks.</param>
/// <param name="ReachableSecrets">Number of reachable secrets.</param>
public sealed record VaultSnapshot(
    IReadOnlyDictionary<string, VaultSnapshotEntry> ByName,
    IReadOnlyDictionary<string, IReadOnlyList<string>> NamesByShaPrefix,
    long FetchedAtTicks,
    int ReachableSecrets);

/// <summary>Scan settings.</summary>
/// <param name="Roots">Extra roots to walk.</param>
/// <param name="IncludeUserStores">Walk per-user stores.</param>
/// <param name="IncludeUnmanaged">Include unmanaged sources.</param>
/// <param name="ScanExtras">Include the off-by-default sweep paths.</param>
/// <param name="MaxDepth">Directory depth cap below each root.</param>
/// <param name="MaxFileSize">File size cap in bytes.</param>
/// <param name="ExtraExcludes">Additional directory names to exclude.</param>
/// <param name="Match">Match mode.</param>
/// <param name="MatchVault">Whether findings are matched against the vault.</param>
public sealed record ScanOptions(
    IReadOnlyList<string> Roots,
    bool IncludeUserStores,
    bool IncludeUnmanaged,
    bool ScanExtras,
    int MaxDepth,
    long MaxFileSize,
    IReadOnlyList<string> ExtraExcludes,
    MatchMode Match,
    bool MatchVault)
{
    /// <summary>Defaults: no extra roots, user stores, unmanaged sources and extras off,
    /// depth 12, 1 MiB size cap, <see cref="MatchMode.Both"/>, vault matching on.</summary>
    public static ScanOptions Defaults() => new([], IncludeUserStores: false, IncludeUnmanaged: false, ScanExtras: false, MaxDepth: 12, MaxFileSize: 1L * 1024 * 1024, ExtraExcludes: [], Match: MatchMode.Both, MatchVault: true);
}
