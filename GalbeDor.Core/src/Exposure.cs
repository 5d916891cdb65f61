/*
 * Holds one timestamped record of an asset, its help kind and units.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeDor;

public record Exposure(string AssetId, HelpKind Kind, string[] Units, DateTimeOffset At);
