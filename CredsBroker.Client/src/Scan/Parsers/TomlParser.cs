/*
 * Scans TOML text line by line and reports each key whose value starts with a single-line string
 * or a bare token. Keys are named "table:key" after the last "[table]" or "[[table]]" header.
 * Trailing comments are cut before the literal is read, and a value holding a URI with userinfo
 * also yields a ":password" finding. Multi-line strings are not read.
 */
namespace CredsBroker.Client.Scan.Parsers;

public static partial class TomlParser
{
    public static async Task<IReadOnlyList<RawFinding>> ParseAsync(string filePath, CancellationToken ct = default)
    {
        var text = await File.ReadAllTextAsync(filePath, ct).ConfigureAwait(false);
        return Parse(filePath, text);
    }

    public static IReadOnlyList<RawFinding> Parse(string filePath, string text)
    {
        var findings = new List<RawFinding>();
        var lines = text.Split('\n');
        string? currentTable = null;

        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            if (raw.EndsWith("\r")) raw = raw[..^1];

            var trimmed = raw.TrimStart();
            if (trimmed.Length == 0 || trimmed.StartsWith('#')) continue;

            // Array-of-tables headers are left to the next branch, which gives them the same
            // "table:key" prefix as a plain table.
            if (trimmed.StartsWith('[') && !trimmed.StartsWith("[["))
            {
                var close = trimmed.IndexOf(']');
                if (close > 0)
                {
                    currentTable = trimmed[1..close].Trim();
                    continue;
                }
            }
            if (trimmed.StartsWith("[["))
            {
                var close = trimmed.IndexOf("]]");
                if (close > 2)
                {
                    currentTable = trimmed[2..close].Trim();
                    continue;
                }
            }

            var eq = trimmed.IndexOf('=');
            if (eq <= 0) continue;

            var key = trimmed[..eq].TrimEnd();
            var rhs = trimmed[(eq + 1)..].TrimStart();

            // Keys are prefixed with the current table: "[db]" followed by "pass = 'x'" gives
            // "db:pass".
            var keyPath = currentTable is null ? key : $"{currentTable}:{key}";

            var value = FirstLiteral(StripEndOfLineComment(rhs));
            if (value is not null) findings.Add(new RawFinding(Source, filePath, keyPath, value));

            // Receives the right-hand side with any trailing comment still attached.
            var uri = UriUserinfoParser.TryParse(rhs);
            if (uri is not null) findings.Add(new RawFinding(Source, filePath, keyPath + ":password", uri.Password));
        }
        return findings;
    }

    /// <summary>
    /// A quoted value ends at the next matching quote with no escape handling, so `"a\"b"` gives
    /// `a\`. A bare value ends at the first space, tab, ',', ']' or '}'. Returns null for empty
    /// input and for triple-quoted strings.
    /// </summary>
    private static string? FirstLiteral(string rhs)
    {
        rhs = rhs.TrimStart();
        if (rhs.Length == 0) return null;
        if (rhs.StartsWith("\"\"\"", StringComparison.Ordinal) || rhs.StartsWith("'''", StringComparison.Ordinal)) return null;

        var quote = rhs[0];
        if (quote == '"' || quote == '\'')
        {
            var endIdx = rhs.IndexOf(quote, 1);
            if (endIdx > 0) return rhs[1..endIdx];
        }
        var stop = rhs.IndexOfAny(new[] { ' ', '\t', ',', ']', '}' });
        var bare = stop < 0 ? rhs : rhs[..stop];
        if (string.IsNullOrWhiteSpace(bare)) return null;
        return bare;
    }

    /// <summary>
    /// inQuote holds the open quote character, with ' ' meaning none. A '#' outside quotes cuts the
    /// line even with no space before it, so `"a#b" # c` gives `"a#b"` and `x#y` gives `x`.
    /// </summary>
    private static string StripEndOfLineComment(string s)
    {
        var inQuote = ' ';
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (inQuote != ' ')
            {
                if (c == inQuote) inQuote = ' ';
                continue;
            }
            if (c == '"' || c == '\'') { inQuote = c; continue; }
            if (c == '#') return s[..i].TrimEnd();
        }
        return s;
    }
}
