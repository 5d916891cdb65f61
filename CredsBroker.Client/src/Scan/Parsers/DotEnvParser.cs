/*
 * Reads .env-style lines and reports KEY=value pairs whose key KeyMatch accepts. It also reports
 * the password of any URI with userinfo in a value, under "KEY:password". Blank lines, "#" lines
 * and a leading "export " are skipped.
 */
namespace CredsBroker.Client.Scan.Parsers;

public static partial class DotEnvParser
{
    public static async Task<IReadOnlyList<RawFinding>> ParseAsync(string filePath, CancellationToken ct = default)
    {
        var text = await File.ReadAllTextAsync(filePath, ct).ConfigureAwait(false);
        return Parse(filePath, text);
    }

    public static IReadOnlyList<RawFinding> Parse(string filePath, string text)
    {
        var findings = new List<RawFinding>();
        // Splitting on '\n' and dropping one trailing '\r' handles both LF and CRLF files.
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            if (raw.EndsWith("\r")) raw = raw[..^1];
            var trimmed = raw.TrimStart();
            if (trimmed.Length == 0 || trimmed.StartsWith('#')) continue;
            if (trimmed.StartsWith("export ", StringComparison.Ordinal)) trimmed = trimmed[7..].TrimStart();

            var eq = trimmed.IndexOf('=');
            // A line with no '=', or one that starts with '=', has no key and is skipped.
            if (eq <= 0) continue;

            var key = trimmed[..eq].TrimEnd();
            var rhs = trimmed[(eq + 1)..];

            var lineNumber = i + 1;
            AddIfHit(findings, filePath, key, rhs, lineNumber);
        }
        return findings;
    }

    private static void AddIfHit(List<RawFinding> acc, string path, string key, string rhs, int lineNumber)
    {
        // The URI check below runs whatever the key name, so one line can yield both a key hit and
        // a ":password" hit.
        if (KeyMatch(key)) AddToken(acc, path, key, rhs, lineNumber);

        var hashIdx = FindCommentStart(rhs);
        var prefix = hashIdx < 0 ? rhs : rhs[..hashIdx];

        var uri = UriUserinfoParser.TryParse(prefix);
        if (uri is not null) acc.Add(new RawFinding(Source, path, key + ":password", uri.Password));
    }

    private static void AddToken(List<RawFinding> acc, string path, string key, string rhs, int lineNumber)
    {
        // An inline comment is cut off and the spaces around the value dropped before unquoting.
        var hashIdx = FindCommentStart(rhs);
        var unquoted = UnquoteMaybe((hashIdx < 0 ? rhs : rhs[..hashIdx]).Trim());
        if (unquoted.Length == 0) return;
        acc.Add(new RawFinding(Source, path, key, unquoted));
    }

    /// <summary>
    /// A '#' starts a comment only outside quotes, and only at the start or after whitespace. In
    /// `"a # b" # note` the second '#' is found, and in "abc#def" none is. An unclosed quote hides
    /// any later '#'.
    /// </summary>
    private static int FindCommentStart(string s)
    {
        var inSingle = false;
        var inDouble = false;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '\'' && !inDouble) { inSingle = !inSingle; continue; }
            if (c == '"' && !inSingle) { inDouble = !inDouble; continue; }
            if (!inSingle && !inDouble)
            {
                if (c == '#')
                {
                    if (i == 0 || char.IsWhiteSpace(s[i - 1])) return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Strips one pair of double or single quotes, or a $'...' wrapper, without processing escapes.
    /// An empty result, such as from KEY="", makes AddToken add nothing.
    /// </summary>
    private static string UnquoteMaybe(string s)
    {
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') return s[1..^1];
        if (s.Length >= 2 && s[0] == '\'' && s[^1] == '\'') return s[1..^1];
        if (s.Length >= 3 && (s[0] == '$' && s[1] == '\'') && s[^1] == '\'') return s[2..^1];
        return s.Trim();
    }
}
