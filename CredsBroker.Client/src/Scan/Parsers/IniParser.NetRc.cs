/*
 * Routes a config file to a .netrc parser or the sectioned INI parser by its file name. The .netrc
 * path turns the whole file into a flat list of whitespace-separated tokens and walks it once,
 * emitting a RawFinding for each login, password or account value under the current machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CredsBroker.Client.Scan.Parsers;

/// <summary>
/// Parses INI-style config (<c>[section]</c> / <c>key=value</c>) and the .netrc format
/// (<c>machine HOST</c> / <c>login NAME</c> / <c>password PASS</c> triples).
/// </summary>
public static partial class IniParser
{
    public const string Source = "ini";

    public static Task<IReadOnlyList<RawFinding>> ParseAsync(string filePath, CancellationToken ct = default)
    {
        var fileName = Path.GetFileName(filePath);
        // The name check ignores case and accepts both the .netrc and _netrc spellings; every
        // other file name goes to the sectioned parser.
        if (fileName.Equals(".netrc", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("_netrc", StringComparison.OrdinalIgnoreCase))
        {
            return ParseNetRcAsync(filePath, ct);
        }

        return ParseSectionedIniAsync(filePath, ct);
    }

    private static readonly char[] NetRcDelimiters = new[] { ' ', '\t', '\r', '\n' };

    private static async Task<IReadOnlyList<RawFinding>> ParseNetRcAsync(string filePath, CancellationToken ct)
    {
        var findings = new List<RawFinding>();
        string content;
        try
        {
            content = await File.ReadAllTextAsync(filePath, ct).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            // A read failure is not thrown; it becomes a single finding with an empty label and
            // value that carries the error message.
            findings.Add(new RawFinding(Source, filePath, "", "", $"read error: {ex.Message}"));
            return findings;
        }

        // Line breaks count as plain whitespace, so "machine h login u password p" yields
        // h:login=u and h:password=p whether it is on one line or spread over several.
        var tokens = content.Split(NetRcDelimiters, StringSplitOptions.RemoveEmptyEntries);
        // This stays null until a machine or default token appears. A login, password or account
        // keyword before that does not consume its value, so the next token is checked as a
        // keyword.
        string? machine = null;
        for (var i = 0; i < tokens.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Keywords are matched without regard to case, but the values taken from tokens keep
            // their original case.
            var key = tokens[i].ToLowerInvariant();
            switch (key)
            {
                case "machine":
                    if (i + 1 < tokens.Length)
                    {
                        // The pre-increment consumes the value token, so a host named like a
                        // keyword is not read again as one.
                        machine = tokens[++i];
                    }
                    break;
                case "default":
                    machine = "default";
                    break;
                case "login":
                    if (i + 1 < tokens.Length && machine != null)
                    {
                        findings.Add(new RawFinding(Source, filePath, machine + ":login", tokens[++i], null));
                    }
                    break;
                case "password":
                    if (i + 1 < tokens.Length && machine != null)
                    {
                        findings.Add(new RawFinding(Source, filePath, machine + ":password", tokens[++i], null));
                    }
                    break;
                case "account":
                    if (i + 1 < tokens.Length && machine != null)
                    {
                        findings.Add(new RawFinding(Source, filePath, machine + ":account", tokens[++i], null));
                    }
                    break;
                case "macdef":
                    // .netrc macro blocks: skip the macro name.
                    if (i + 1 < tokens.Length)
                    {
                        i++;
                    }
                    break;
            }
        }

        return findings;
    }
}
