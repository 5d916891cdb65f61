using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace CredsBroker.Client.Scan.Parsers;

/// <summary>
/// Line-based TOML parser. Tracks [section] headers and scans key = value lines.
/// </summary>
public static partial class TomlParser
{
    public const string Source = "toml";
}
