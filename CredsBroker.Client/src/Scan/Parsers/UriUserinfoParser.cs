namespace CredsBroker.Client.Scan.Parsers;

public sealed record UriUserinfo(string User, string Password);

/// <summary>
/// Finds a password in the user info of an absolute URI such as "postgres://user:pass@host/db".
/// One pair of matching outer quotes is removed first; a URI without a password gives null.
/// </summary>
public static class UriUserinfoParser
{
    public static UriUserinfo? TryParse(string value)
    {
        var s = value.Trim();
        if (s.Length >= 2 && (s[0] == '"' || s[0] == '\'') && s[^1] == s[0]) s = s[1..^1];
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri)) return null;
        var colon = uri.UserInfo.IndexOf(':');
        if (colon < 0 || colon == uri.UserInfo.Length - 1) return null;
        return new UriUserinfo(Uri.UnescapeDataString(uri.UserInfo[..colon]), Uri.UnescapeDataString(uri.UserInfo[(colon + 1)..]));
    }
}
