/*
 * Reads a JSON file and flattens it into a list of RawFinding values. Each string, number or
 * boolean becomes one finding, labeled with its colon-joined property path. A read or parse
 * failure becomes a single error finding instead of an exception.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CredsBroker.Client.Scan.Parsers;

/// <summary>
/// Parses JSON files and walks the object tree to emit one RawFinding per
/// terminal (string/number/bool) value, with the colon-joined property path as the finding label.
/// </summary>
public static class JsonFlattenParser
{
    public const string Source = "json";

    public static async Task<IReadOnlyList<RawFinding>> ParseAsync(string filePath, CancellationToken ct = default)
    {
        var findings = new List<RawFinding>();
        Stream? stream = null;
        JsonDocument? doc = null;
        try
        {
            stream = File.OpenRead(filePath);
            // If the open succeeds but parsing fails, the catch blocks below still dispose the
            // stream.
            doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            // Malformed JSON gets a "parse error" message, which keeps it apart from I/O failures.
            findings.Add(new RawFinding(Source, filePath, "", "", $"parse error: {ex.Message}"));
            stream?.Dispose();
            return findings;
        }
        catch (System.Exception ex)
        {
            findings.Add(new RawFinding(Source, filePath, "", "", $"read error: {ex.Message}"));
            stream?.Dispose();
            return findings;
        }

        try
        {
            // The document is disposed after the walk, and the finally block closes the stream
            // even when cancellation throws mid-walk.
            using (doc)
            {
                Walk(doc.RootElement, "", findings, filePath, ct);
            }
        }
        finally
        {
            stream?.Dispose();
        }

        return findings;
    }

    private static void Walk(JsonElement node, string prefix, List<RawFinding> findings, string filePath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Arrays and nulls have no case here, so nothing inside an array is emitted.
        switch (node.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var prop in node.EnumerateObject())
                {
                    // For example, {"db":{"pass":"x"}} gives the label "db:pass", and a string at
                    // the root gets an empty label.
                    var next = string.IsNullOrEmpty(prefix) ? prop.Name : prefix + ":" + prop.Name;
                    Walk(prop.Value, next, findings, filePath, ct);
                }
                break;
            case JsonValueKind.String:
                findings.Add(new RawFinding(Source, filePath, prefix, node.GetString() ?? "", null));
                break;
            case JsonValueKind.Number:
                // The raw text keeps the number exactly as written in the file, for example 1.50
                // rather than 1.5.
                findings.Add(new RawFinding(Source, filePath, prefix, node.GetRawText(), null));
                break;
            case JsonValueKind.True:
                findings.Add(new RawFinding(Source, filePath, prefix, "True", null));
                break;
            case JsonValueKind.False:
                findings.Add(new RawFinding(Source, filePath, prefix, "False", null));
                break;
        }
    }
}
