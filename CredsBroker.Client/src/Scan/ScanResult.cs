/*
 * Immutable summary of one scan: timing, roots, file count, vault snapshot, findings and
 * string-keyed counts.
 */
using System.Collections.Generic;

namespace CredsBroker.Client.Scan;

public sealed record ScanResult(
    System.DateTimeOffset StartedAt,
    long DurationMs,
    IReadOnlyList<string> Roots,
    int FilesParsed,
    VaultSnapshot VaultSnapshot,
    IReadOnlyList<ScanFinding> Findings,
    IReadOnlyDictionary<string, int> Counts);
