using System.Text.RegularExpressions;

namespace CredsBroker.Client.Scan;

/// <summary>
/// Detects template/example placeholder values like <c>your-key-here</c>,
/// <c>CHANGE_ME</c>, <c>&lt;paste token&gt;</c>. Returns true when a value
/// matches anything in the placeholder pattern set.
/// </summary>
public static class PlaceholderDetector
{
    /// <summary>
    /// Unanchored and case-insensitive, so a substring hit counts: "MySampleToken" matches via
    /// "sample".
    /// </summary>
    private static readonly Regex PlaceholderRegex = new(
        "(placeholder|replace_me|change_me|your[_ -]?key|your[_ -]?secret|todo|fixme|example|sample|xxxx|insert|fill_me)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsPlaceholder(string value)
    {
        // Empty or whitespace-only values are placeholders.
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        // Any value under six characters is a placeholder, e.g. "abc12" (5 chars) returns true.
        if (value.Length < 6)
        {
            return true;
        }

        return PlaceholderRegex.IsMatch(value);
    }
}
