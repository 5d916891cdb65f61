/*
 * Walks a set of root directories for configuration files that may hold secrets, parses each one,
 * and turns every key/value hit into a redacted ScanFinding classified against an optional vault
 * snapshot and an alias map. RunAsync runs one depth-first WalkAsync per root. All walks share one
 * visited-directory set, one findings list and two counters passed in as callbacks, so a directory
 * reached from two roots is scanned once and finding ids run across the whole scan. For each file,
 * PickParserSource picks a parser by file name and ParseFileAsync runs it; ToFinding then hashes,
 * redacts and classifies each raw value before ShouldEmit filters it. The static exclusion helpers
 * and ResolveDefaultRoots work without an instance.
 */
using System.Diagnostics;
using CredsBroker.Client.Scan.Parsers;

namespace CredsBroker.Client.Scan;

public sealed class DiskScanner
{
    /// <summary>
    /// Directory names pruned when they appear as a path segment below a scan root. Matching is by
    /// whole segment and ignores case, so "bin" excludes "src\bin\Debug" but not "binaries".
    /// </summary>
    private static readonly string[] DefaultExcludeDirNames =
    {
        "bin", "obj", "node_modules", ".git", "publish", "packages", ".vs", "dist",
        "target", ".next", ".venv", "venv", "TestData", "AppData",
        ".nuget", ".dotnet", ".npm", ".gradle", ".cargo", ".cache", ".vscode", ".vscode-insiders", ".docker",
    };

    /// <summary>
    /// Backslash-bounded folder fragments; a file whose full path contains one is skipped unless
    /// IncludeUserStores is set. The surrounding backslashes make them match only whole folder
    /// names in Windows-style paths.
    /// </summary>
    private static readonly string[] UserStoreSegments =
    {
        "\\.claude\\", "\\.codex\\", "\\.landenex-exec\\", "\\LANDENEXControlCenter\\",
    };

    public DiskScanner(ScanOptions options, VaultSnapshot? vaultSnapshot, IReadOnlyDictionary<string, string> aliasToCanonical)
    {
        Options = options;
        VaultSnapshot = vaultSnapshot;
        AliasToCanonical = aliasToCanonical;
    }

    public ScanOptions Options { get; }
    public VaultSnapshot? VaultSnapshot { get; }
    public IReadOnlyDictionary<string, string> AliasToCanonical { get; }

    /// <summary>
    /// Roots that do not exist are skipped without notice. Cancellation is checked per root and per
    /// entry and surfaces as OperationCanceledException, not as a partial result. Counts are built
    /// from the final findings list, so hits dropped by ShouldEmit are not counted.
    /// </summary>
    public async Task<ScanResult> RunAsync(CancellationToken ct = default)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var sw = Stopwatch.StartNew();
        var findings = new List<ScanFinding>();
        var visitedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var filesParsed = 0;
        // The callback pre-increments nextId, so the first finding gets id 1 ("f0001"). Hits that
        // ShouldEmit later drops still use up an id, so emitted ids can skip numbers.
        var nextId = 0;

        foreach (var root in Options.Roots)
        {
            ct.ThrowIfCancellationRequested();
            if (!Directory.Exists(root)) continue;
            // The root's canonical form is the base for the exclusion check, so excluded names
            // above the root, or the root's own name, never prune it.
            var rootCanonical = TryCanonicalize(root) ?? root;
            await WalkAsync(root, rootCanonical, 0, visitedDirs, findings, onParsed: () => filesParsed++, nextId: () => ++nextId, ct).ConfigureAwait(false);
        }
        sw.Stop();

        return new ScanResult(
            startedAt,
            sw.ElapsedMilliseconds,
            Options.Roots,
            filesParsed,
            VaultSnapshot,
            findings,
            BuildCounts(findings));
    }

    /// <summary>
    /// Depth counts from 0 at the root. With MaxDepth 2, files at depths 0 to 2 are parsed and a
    /// directory at depth 3 returns at once. The visited check runs before exclusion, so a path is
    /// marked as seen even when it is excluded. Unreadable directories and entries are skipped
    /// without a finding.
    /// </summary>
    private async Task WalkAsync(string dir, string rootCanonical, int depth, HashSet<string> visited, List<ScanFinding> findings, Action onParsed, Func<int> nextId, CancellationToken ct)
    {
        if (depth > Options.MaxDepth) return;
        var canonical = TryCanonicalize(dir);
        if (canonical is null) return;
        // The set is shared across roots: if one root lies inside another that was already walked,
        // the inner root returns here and its files are not scanned twice.
        if (!visited.Add(canonical)) return;

        if (IsExcludedBelowRoot(canonical, rootCanonical, Options.ExtraExcludes)) return;

        string[] entries;
        try { entries = Directory.GetFileSystemEntries(dir); } catch { return; }

        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();

            FileAttributes attrs;
            try { attrs = File.GetAttributes(entry); } catch { continue; }

            if ((attrs & FileAttributes.Directory) != 0)
            {
                await WalkAsync(entry, rootCanonical, depth + 1, visited, findings, onParsed, nextId, ct).ConfigureAwait(false);
                continue;
            }

            // This filter applies only to files; directories under those folders are still walked.
            if (!Options.IncludeUserStores && IsUserStorePath(entry)) continue;

            var source = PickParserSource(entry, Options.ScanExtras);
            if (source is null) continue;

            long length;
            try { length = new FileInfo(entry).Length; } catch { continue; }
            // Oversized files are skipped before counting, so they do not add to filesParsed.
            if (length > Options.MaxFileSize) continue;

            // Counted before parsing, so a file that fails to parse still counts as parsed.
            onParsed();

            IReadOnlyList<RawFinding> list;
            try
            {
                list = await ParseFileAsync(entry, source, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception from a parser becomes one error finding for the whole file. This
                // includes a cancellation raised inside the parser; the next entry's cancellation
                // check then stops the walk.
                findings.Add(MakeErrorFinding(source, entry, "parse error: " + ex.Message, nextId()));
                continue;
            }

            foreach (var raw in list)
            {
                // Parsers report per-entry problems through ErrorReason. Those become error
                // findings and skip both classification and ShouldEmit.
                if (raw.ErrorReason is not null)
                {
                    findings.Add(MakeErrorFinding(raw.Source, raw.Path, raw.ErrorReason, nextId()));
                    continue;
                }
                var f = ToFinding(raw, nextId());
                if (ShouldEmit(f)) findings.Add(f);
            }
        }
    }

    /// <summary>
    /// Only a hash prefix, the redacted shape and the length of the raw value go into the finding.
    /// The canonical name comes from an exact lookup of KeyPath in the alias map. Vault fields are
    /// filled only when that name has a row in the snapshot and stay null when a snapshot exists
    /// without one; VaultKind reads "not-queried" when no snapshot was given.
    /// </summary>
    private ScanFinding ToFinding(RawFinding raw, int id)
    {
        var sha = Hashing.Sha256Prefix16(raw.Value);
        var redacted = Hashing.Redact(raw.Value);
        var placeholder = PlaceholderDetector.IsPlaceholder(raw.Value);

        var status = Classifier.Classify(raw, sha, VaultSnapshot, AliasToCanonical, Options.Match, placeholder);

        AliasToCanonical.TryGetValue(raw.KeyPath, out var canonical);

        string? vaultKind = null;
        string? vaultShaPrefix = null;
        int? vaultLen = null;

        if (canonical is not null && VaultSnapshot is not null && VaultSnapshot.ByName.TryGetValue(canonical, out var row))
        {
            vaultKind = row.Kind;
            vaultShaPrefix = row.ShaPrefix;
            vaultLen = row.Length;
        }
        else if (VaultSnapshot is null)
        {
            vaultKind = "not-queried";
        }

        var action = Classifier.SuggestedActionFor(status, canonical);

        // Ids are zero-padded to four digits, so 7 gives "f0007"; past 9999 they simply grow
        // longer, as in "f12345".
        return new ScanFinding(
            Id: $"f{id:D4}",
            Status: status,
            Source: raw.Source,
            Path: raw.Path,
            KeyPath: raw.KeyPath,
            Canonical: canonical,
            Shape: redacted,
            ShaPrefix: sha,
            Length: raw.Value.Length,
            VaultKind: vaultKind,
            VaultShaPrefix: vaultShaPrefix,
            VaultLength: vaultLen,
            IsPlaceholder: placeholder,
            SuggestedAction: action,
            ErrorReason: null);
    }

    /// <summary>
    /// Keys with no canonical name are dropped unless IncludeUnmanaged is set, except that a
    /// DupUnderOtherName hit is kept even without a canonical name.
    /// </summary>
    private bool ShouldEmit(ScanFinding finding)
    {
        if (Options.IncludeUnmanaged) return true;
        if (finding.Canonical is not null) return true;
        return finding.Status == ScanFindingStatus.DupUnderOtherName;
    }

    /// <summary>
    /// Error findings carry no key, hash or length. Because they bypass ShouldEmit, they are
    /// reported even when IncludeUnmanaged is off.
    /// </summary>
    private static ScanFinding MakeErrorFinding(string source, string path, string reason, int id) =>
        new(
            Id: $"f{id:D4}",
            Status: ScanFindingStatus.Error,
            Source: source,
            Path: path,
            KeyPath: "",
            Canonical: null,
            Shape: "(error)",
            ShaPrefix: "",
            Length: 0,
            VaultKind: null,
            VaultShaPrefix: null,
            VaultLength: null,
            IsPlaceholder: false,
            SuggestedAction: "Parse error. Inspect the file manually.",
            ErrorReason: reason);

    private static Dictionary<string, int> BuildCounts(IReadOnlyList<ScanFinding> findings)
    {
        // Every bucket starts at zero, so the result has all six keys even for an empty scan.
        var counts = new Dictionary<string, int>
        {
            ["synced"] = 0,
            ["drift"] = 0,
            ["dup_under_other_name"] = 0,
            ["disk_only"] = 0,
            ["placeholder_on_disk"] = 0,
            ["errors"] = 0,
        };
        foreach (var f in findings)
        {
            // Any status not listed is counted under "errors".
            var key = f.Status switch
            {
                ScanFindingStatus.Synced => "synced",
                ScanFindingStatus.Drift => "drift",
                ScanFindingStatus.DupUnderOtherName => "dup_under_other_name",
                ScanFindingStatus.DiskOnly => "disk_only",
                ScanFindingStatus.PlaceholderOnDisk => "placeholder_on_disk",
                ScanFindingStatus.Error => "errors",
                _ => "errors",
            };
            counts[key]++;
        }
        return counts;
    }

    /// <summary>
    /// Any source other than dotenv, json and toml, including "npmrc", "netrc" and "ini", goes to
    /// IniParser.
    /// </summary>
    private static Task<IReadOnlyList<RawFinding>> ParseFileAsync(string filePath, string source, CancellationToken ct) => source switch
    {
        "dotenv" => DotEnvParser.ParseAsync(filePath, ct),
        "json" => JsonFlattenParser.ParseAsync(filePath, ct),
        "toml" => TomlParser.ParseAsync(filePath, ct),
        _ => IniParser.ParseAsync(filePath, ct),
    };

    /// <summary>
    /// Returns the parser key for a file from its name alone, or null to skip it. The
    /// example/template check runs first, so ".env.example" and "appsettings.Sample.json" are
    /// skipped. Always scanned are ".env" and ".env.*", "appsettings*.json" and any ".toml". With
    /// scanExtras it also picks ".npmrc", ".netrc" or "_netrc", files named "credentials" and any
    /// ".config" file.
    /// </summary>
    private static string? PickParserSource(string filePath, bool scanExtras)
    {
        var name = Path.GetFileName(filePath);
        var ext = Path.GetExtension(filePath);

        if (IsExampleOrTemplate(name)) return null;

        if (name.Equals(".env", StringComparison.OrdinalIgnoreCase) || name.StartsWith(".env.", StringComparison.OrdinalIgnoreCase)) return "dotenv";
        if (ext.Equals(".json", StringComparison.OrdinalIgnoreCase) && name.StartsWith("appsettings", StringComparison.OrdinalIgnoreCase)) return "json";
        if (ext.Equals(".toml", StringComparison.OrdinalIgnoreCase)) return "toml";

        if (scanExtras)
        {
            if (name.Equals(".npmrc", StringComparison.OrdinalIgnoreCase)) return "npmrc";
            if (name.Equals(".netrc", StringComparison.OrdinalIgnoreCase) || name.Equals("_netrc", StringComparison.OrdinalIgnoreCase)) return "netrc";
            if (name.Equals("credentials", StringComparison.OrdinalIgnoreCase)) return "ini";
            if (ext.Equals(".config", StringComparison.OrdinalIgnoreCase)) return "ini";
        }
        return null;
    }

    /// <summary>
    /// This is a substring match anywhere in the name that ignores case, so a name like
    /// "resample.toml" also counts as a sample.
    /// </summary>
    private static bool IsExampleOrTemplate(string fileName) =>
        fileName.Contains("example", StringComparison.OrdinalIgnoreCase) ||
        fileName.Contains("sample", StringComparison.OrdinalIgnoreCase) ||
        fileName.Contains("template", StringComparison.OrdinalIgnoreCase);

    private static bool IsUserStorePath(string path)
    {
        foreach (var segment in UserStoreSegments)
        {
            if (path.Contains(segment, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null for paths that GetFullPath rejects, which makes WalkAsync skip that directory;
    /// it does not resolve links.
    /// </summary>
    private static string? TryCanonicalize(string path)
    {
        try { return Path.GetFullPath(path); } catch { return null; }
    }

    /// <summary>
    /// Only the part of the path under the root is checked, so a root such as
    /// "C:\Users\me\AppData\Tool" is still walked even though "AppData" is an excluded name. The
    /// root's trailing separator is trimmed: root "C:\" and path "C:\src\bin" give "src\bin", which
    /// "bin" excludes. A fixed drive prefix is excluded as a whole unless the path contains a
    /// "Customization" folder, and that check runs before the root comparison.
    /// </summary>
    internal static bool IsExcludedBelowRoot(string canonical, string rootCanonical, IReadOnlyList<string> extraExcludes)
    {
        var canonicalNorm = canonical.Replace('/', '\\');
        if (canonicalNorm.StartsWith(@"D:\AcumaticaSites\", StringComparison.OrdinalIgnoreCase) &&
            !canonicalNorm.Contains(@"\Customization\", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var rootNorm = rootCanonical.Replace('/', '\\').TrimEnd('\\');
        string rel;
        // Checking for a separator right after the prefix keeps a sibling like "C:\repo2" from
        // counting as inside root "C:\repo". A path equal to the root, or outside it, is never
        // excluded by name.
        if (canonicalNorm.Length > rootNorm.Length &&
            canonicalNorm.StartsWith(rootNorm, StringComparison.OrdinalIgnoreCase) &&
            canonicalNorm[rootNorm.Length] == '\\')
        {
            rel = canonicalNorm[(rootNorm.Length + 1)..];
        }
        else
        {
            return false;
        }

        foreach (var seg in rel.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var def in DefaultExcludeDirNames)
            {
                if (string.Equals(seg, def, StringComparison.OrdinalIgnoreCase)) return true;
            }
            foreach (var extra in extraExcludes)
            {
                if (string.Equals(seg, extra, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same rules as IsExcludedBelowRoot, but applied to every segment of the full path, drive and
    /// root folders included, so anything under an "AppData" folder is excluded.
    /// </summary>
    public static bool IsExcluded(string path, IReadOnlyList<string> extraExcludes)
    {
        var norm = path.Replace('/', '\\');
        if (norm.StartsWith(@"D:\AcumaticaSites\", StringComparison.OrdinalIgnoreCase) &&
            !norm.Contains(@"\Customization\", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (var seg in norm.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var def in DefaultExcludeDirNames)
            {
                if (string.Equals(seg, def, StringComparison.OrdinalIgnoreCase)) return true;
            }
            foreach (var extra in extraExcludes)
            {
                if (string.Equals(seg, extra, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Climbs from the current directory to the first folder holding a ".git" directory or a ".sln"
    /// file and takes it as the first root. An IO error stops the climb, and no repository root is
    /// added if none is found. It then adds a fixed project folder and the "source\repos",
    /// "Projects" and "Code" folders under USERPROFILE when they exist, with the profile itself
    /// last. That order matters to RunAsync: the narrower roots are walked first and claim their
    /// directories in the visited set, so the later profile walk skips them.
    /// </summary>
    public static IReadOnlyList<string> ResolveDefaultRoots(string currentDirectory)
    {
        var roots = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var cur = currentDirectory;
        while (!string.IsNullOrEmpty(cur))
        {
            try
            {
                if (Directory.Exists(Path.Combine(cur, ".git")) || HasMatchingFile(cur, "*.sln"))
                {
                    if (seen.Add(cur)) roots.Add(cur);
                    break;
                }
            }
            catch { break; }

            var parent = Path.GetDirectoryName(cur);
            // GetDirectoryName returns null at a drive root, which ends the climb; the equality
            // test is a second guard against looping on the same folder.
            if (string.IsNullOrEmpty(parent) || string.Equals(parent, cur, StringComparison.OrdinalIgnoreCase)) break;
            cur = parent;
        }

        if (Directory.Exists(@"P:\LANDENEX\landenex-projects") && seen.Add(@"P:\LANDENEX\landenex-projects")) roots.Add(@"P:\LANDENEX\landenex-projects");
        var userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
        if (!string.IsNullOrEmpty(userProfile))
        {
            foreach (var sub in new[] { @"source\repos", @"Projects", @"Code" })
            {
                var p = Path.Combine(userProfile, sub);
                if (Directory.Exists(p) && seen.Add(p)) roots.Add(p);
            }
            if (Directory.Exists(userProfile) && seen.Add(userProfile)) roots.Add(userProfile);
        }
        return roots;
    }

    /// <summary>
    /// Stops at the first match instead of listing the whole directory.
    /// </summary>
    private static bool HasMatchingFile(string dir, string pattern)
    {
        foreach (var f in Directory.EnumerateFiles(dir, pattern))
        {
            return true;
        }
        return false;
    }
}
