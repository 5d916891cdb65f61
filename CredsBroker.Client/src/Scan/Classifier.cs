using System.Diagnostics.CodeAnalysis;
using CredsBroker.Client;

namespace CredsBroker.Client.Scan;

/// <summary>Pure-logic status + suggested-action classification for
/// <c>creds-cli scan</c> findings. No I/O. Driven by the vault snapshot
/// the CLI has already pulled.</summary>
public static class Classifier
{
    /// <summary>Decide a <see cref="ScanFindingStatus"/> for one detected
    /// candidate. Inputs:
    /// - <paramref name="shaPrefix"/> — first 16 hex chars of SHA256(value)
    /// - <paramref name="vault"/> — snapshot from the most recent vault
    ///   probe, or null when the caller opted into disk-only scan
    /// - <paramref name="aliasToCanonical"/> — manifest aliases folded
    ///   from the canonical name to the on-disk alias (case-sensitive)
    /// - <paramref name="mode"/> — see <see cref="MatchMode"/>
    /// - <paramref name="isPlaceholder"/> — heuristic verdict from
    ///   <see cref="PlaceholderDetector.IsPlaceholder"/>
    /// </summary>
    public static ScanFindingStatus Classify(
        RawFinding finding,
        string shaPrefix,
        VaultSnapshot? vault,
        IReadOnlyDictionary<string, string> aliasToCanonical,
        MatchMode mode,
        bool isPlaceholder)
    {
        // Placeholders are labelled before any vault comparison, so a stub value is never reported
        // as Synced or Drift, even when its hash is in the vault.
        if (isPlaceholder)
            return ScanFindingStatus.PlaceholderOnDisk;
        // With no snapshot, every other finding is DiskOnly whatever the mode.
        if (vault is null)
            return ScanFindingStatus.DiskOnly;

        // The lookup is keyed by the finding's KeyPath. A missing entry leaves canonicalCandidate
        // null, so nameMatch is false.
        aliasToCanonical.TryGetValue(finding.KeyPath, out var canonicalCandidate);
        bool nameMatch = canonicalCandidate is not null && vault.ByName.ContainsKey(canonicalCandidate);
        // A prefix mapped to an empty name list counts as no hash match.
        bool shaMatch = vault.NamesByShaPrefix.TryGetValue(shaPrefix, out var namesWithSha) && namesWithSha.Count > 0;

        switch (mode)
        {
            case MatchMode.Name:
                if (!nameMatch) return ScanFindingStatus.DiskOnly;
                // nameMatch implies canonicalCandidate is non-null. A differing prefix under the
                // same name means Drift.
                return vault.ByName[canonicalCandidate!].ShaPrefix == shaPrefix
                    ? ScanFindingStatus.Synced
                    : ScanFindingStatus.Drift;
            case MatchMode.Hash:
                if (!shaMatch) return ScanFindingStatus.DiskOnly;
                // Hash mode never yields Drift or DupUnderOtherName. A matching prefix under any
                // vault name counts as Synced.
                return ScanFindingStatus.Synced;
            case MatchMode.Both:
            // Unrecognised mode values behave like Both.
            default:
                // A name match takes precedence, so a changed value reports Drift even if its hash
                // also exists under another name.
                if (nameMatch)
                {
                    return vault.ByName[canonicalCandidate!].ShaPrefix == shaPrefix
                        ? ScanFindingStatus.Synced
                        : ScanFindingStatus.Drift;
                }
                if (shaMatch)
                {
                    return ScanFindingStatus.DupUnderOtherName;
                }
                return ScanFindingStatus.DiskOnly;
        }
    }

    /// <summary>Pre-fill text for the CLI's actionable suggest column.
    /// Pure function — no I/O.</summary>
    public static string SuggestedActionFor(ScanFindingStatus status, string? canonical) =>
        status switch
        {
            ScanFindingStatus.Synced => "None — disk copy is consistent with vault.",
            ScanFindingStatus.Drift => canonical is null
                ? "Disk value differs from vault. Decide canonical side; push via scripts\\sync-secrets-to-vault.ps1."
                : $"Disk value for '{canonical}' differs from vault. Decide canonical side; push via scripts\\sync-secrets-to-vault.ps1 -ReportOnly first.",
            ScanFindingStatus.DupUnderOtherName => "Same SHA exists in vault under a different name. Confirm intent: alias these names or remove the local copy.",
            ScanFindingStatus.DiskOnly => canonical is null
                ? "Disk value not in vault. Add to deploy/jetson-vault/secrets-manifest.json + sync."
                : $"'{canonical}' is in manifest but not in vault. Push via scripts\\sync-secrets-to-vault.ps1.",
            ScanFindingStatus.PlaceholderOnDisk => "Looks like a placeholder/stub. No action — but consider deleting the local copy.",
            ScanFindingStatus.Error => "Parse error. Inspect the file manually.",
            _ => "Unknown status.",
        };
}
