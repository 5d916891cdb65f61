/*
 * Produces the two forms in which a secret is reported: a 16-hex-digit SHA-256 prefix for
 * comparing values, and a masked shape that shows a few characters at each end.
 */
using System.Security.Cryptography;

namespace CredsBroker.Client.Scan;

internal static class Hashing
{
    private const int MinLengthForBookends = 20;
    private const double RevealPercent = 0.15;
    private const int MaxRevealChars = 8;
    private const int MinRevealChars = 2;

    public static string Sha256Prefix16(string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    public static string Redact(string value)
    {
        if (string.IsNullOrEmpty(value)) return "(empty)";
        if (value.Length < MinLengthForBookends) return "****";

        // The reveal count is 15% of the length rounded down, held between 2 and 8. A 20-character
        // value shows 3 characters at each end, a 40-character one shows 6, and anything 54
        // characters or longer shows 8.
        var reveal = (int)(value.Length * RevealPercent);
        reveal = Math.Clamp(reveal, MinRevealChars, MaxRevealChars);

        return value[..reveal] + "****" + value[^reveal..];
    }
}
