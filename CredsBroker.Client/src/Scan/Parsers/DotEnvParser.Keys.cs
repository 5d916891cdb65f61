using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace CredsBroker.Client.Scan.Parsers;

/// <summary>
/// Parses .env-style files: <c>KEY=value</c> lines, surrounding quote stripping.
/// </summary>
public static partial class DotEnvParser
{
    public const string Source = "dotenv";

    private static readonly Regex KeyRegex = new(
        @"^[A-Za-z_][A-Za-z0-9_]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Keys that start with a digit or hold other characters are not dotenv names and yield no
    /// value finding.
    /// </summary>
    public static bool KeyMatch(string key) => KeyRegex.IsMatch(key);
}
