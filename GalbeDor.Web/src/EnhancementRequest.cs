/*
 * Two records: an enhancement request with optional target IDs, and a prompt holding Markdown
 * alongside a JSON object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalbeDor.Web;

public record EnhancementRequest(string Kind, string Goal, string[]? TargetIds = null);
public record EnhancementPrompt(string Id, string Kind, string Markdown, object Json);
