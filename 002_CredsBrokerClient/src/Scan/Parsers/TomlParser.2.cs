using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace CredsBroker.Client.Scan.Parsers;

/// <summary>
/// Line-based TOML parser. Tracks [section] headers and scans key = value lines.
/// </summary>
public static class TomlParser
{
    public const string Source = "toml";

    private static readonly Regex SectionRegex = new(
        @"^\[(?<section>[^\]]+)\]$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Dots are allowed in keys, so "a.b = 1" stays a single key "a.b". ".+" needs a value, so "key
    /// =" with nothing after it is skipped.
    /// </summary>
    private static readonly Regex KeyValueRegex = new(
        @"^(?<key>[A-Za-z0-9_.-]+)\s*=\s*(?<value>.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static async Task<IReadOnlyList<RawFinding>> ParseAsync(string filePath, CancellationToken ct = default)
    {
        var findings = new List<RawFinding>();
        string[] lines;
        try
        {
            lines = await File.ReadAllLinesAsync(filePath, ct).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            findings.Add(new RawFinding(Source, filePath, "", "", $"read error: {ex.Message}"));
            return findings;
        }

        var section = "";
        foreach (var raw in lines)
        {
            ct.ThrowIfCancellationRequested();
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            // A header must fill the whole line; "[a] # c" and "[[arr]]" fail both patterns and
            // leave the current section unchanged.
            var sMatch = SectionRegex.Match(line);
            if (sMatch.Success)
            {
                section = sMatch.Groups["section"].Value;
                continue;
            }

            var kvMatch = KeyValueRegex.Match(line);
            if (!kvMatch.Success)
            {
                continue;
            }

            var key = kvMatch.Groups["key"].Value;
            // Trim removes every leading and trailing quote, not a matched pair, so "abc' becomes
            // abc. A trailing "# comment" stays in the value.
            var value = kvMatch.Groups["value"].Value.Trim().Trim('"').Trim('\'');
            // Keys before any header have no prefix; otherwise "section:key", e.g. "server:token".
            var finding = string.IsNullOrEmpty(section) ? key : $"{section}:{key}";
            findings.Add(new RawFinding(Source, filePath, finding, value, null));
        }

        return findings;
    }
}
