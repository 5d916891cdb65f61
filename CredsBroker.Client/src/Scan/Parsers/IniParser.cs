/*
 * Parses INI-style text into one finding per key=value line, whatever the key name. Each key gets
 * the current section as a prefix, as in "section:key". Both "[name]" and "@[name]" headers set
 * the section, and lines starting with ';' or '#' are comments. A value that holds a URI with
 * userinfo adds a second finding for its password.
 */
namespace CredsBroker.Client.Scan.Parsers;

public static partial class IniParser
{
    private static async Task<IReadOnlyList<RawFinding>> ParseSectionedIniAsync(string filePath, CancellationToken ct)
    {
        var text = await File.ReadAllTextAsync(filePath, ct).ConfigureAwait(false);
        return Parse(filePath, text);
    }

    public static IReadOnlyList<RawFinding> Parse(string filePath, string text)
    {
        var findings = new List<RawFinding>();
        var lines = text.Split('\n');
        string? currentSection = null;
        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            if (raw.EndsWith("\r")) raw = raw[..^1];
            var trimmed = raw.TrimStart();
            if (trimmed.Length == 0) continue;
            var first = trimmed[0];
            if (first == ';' || first == '#') continue;

            // The ']' must come after at least one character, so "[]" is not a header. A line with
            // no ']' falls through to the assignment check.
            if (first == '[' && IndexOf(trimmed, ']') is var rb && rb > 1)
            {
                currentSection = trimmed[1..rb].Trim();
                continue;
            }
            if (first == '@' && trimmed.Length > 1 && trimmed[1] == '[')
            {
                var rb2 = IndexOf(trimmed, ']');
                if (rb2 > 2)
                {
                    currentSection = trimmed[2..rb2].Trim();
                    continue;
                }
            }

            // Searched in the untrimmed line; any leading spaces are trimmed from the key
            // afterwards.
            var eq = FindAssignment(raw);
            if (eq < 0) continue;

            var keyName = raw[..eq].Trim();
            var value = raw[(eq + 1)..].Trim();
            // Only one matching outer pair of quotes is removed, and empty values are still
            // reported.
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value[1..^1];
            else if (value.Length >= 2 && value[0] == '\'' && value[^1] == '\'') value = value[1..^1];

            var key = currentSection is null ? keyName : $"{currentSection}:{keyName}";
            findings.Add(new RawFinding(Source, filePath, key, value));

            var uri = UriUserinfoParser.TryParse(value);
            if (uri is not null) findings.Add(new RawFinding(Source, filePath, key + ":password", uri.Password));
        }
        return findings;
    }

    private static int IndexOf(string s, char c)
    {
        return s.IndexOf(c);
    }

    /// <summary>
    /// The '=' counts only if no quote comes before it, so a line like `"name"=value` is skipped.
    /// </summary>
    private static int FindAssignment(string line)
    {
        var dq = line.IndexOf('"');
        var sq = line.IndexOf('\'');
        var eq = line.IndexOf('=');
        if (eq < 0) return -1;
        if (dq >= 0 && dq < eq) return -1;
        if (sq >= 0 && sq < eq) return -1;
        return eq;
    }
}
