using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace CredsBroker.Client.Scan.Parsers;

/// <summary>
/// Parses .env-style files: <c>KEY=value</c> lines, surrounding quote stripping.
/// </summary>
public static class DotEnvParser
{
    public const string Source = "dotenv";

    private static readonly Regex LineRegex = new(
        @"^(?<key>[A-Za-z_][A-Za-z0-9_]*)\s*=\s*(?<value>.*)$",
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
            // A read failure returns one finding with empty key and value and the error text,
            // instead of throwing.
            findings.Add(new RawFinding(Source, filePath, "", "", $"read error: {ex.Message}"));
            return findings;
        }

        foreach (var line in lines)
        {
            ct.ThrowIfCancellationRequested();
            var trimmed = line.TrimStart();
            // Comments count only at line start; "KEY=val # note" keeps "# note" in the value.
            if (trimmed.Length == 0 || trimmed[0] == '#')
            {
                continue;
            }

            var stripped = line.Trim();
            // Lines like "export KEY=v" or keys starting with a digit don't match and are skipped.
            var m = LineRegex.Match(stripped);
            if (!m.Success)
            {
                continue;
            }

            var key = m.Groups["key"].Value;
            // "KEY=" still yields a finding, with an empty value.
            var value = m.Groups["value"].Value.Trim();
            if (value.Length >= 2)
            {
                var first = value[0];
                var last = value[^1];
                // Quotes are removed only when both ends match: 'abc' becomes abc, but "abc' stays
                // as written.
                if ((first == '"' && last == '"') || (first == '\'' && last == '\''))
                {
                    value = value.Substring(1, value.Length - 2);
                }
            }

            findings.Add(new RawFinding(Source, filePath, key, value, null));
        }

        return findings;
    }
}
