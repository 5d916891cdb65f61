/*
 * One key/value hit from a parser, or a parse problem when ErrorReason is set.
 */
namespace CredsBroker.Client.Scan;

public sealed record RawFinding(string Source, string Path, string KeyPath, string Value, string? ErrorReason = null);
