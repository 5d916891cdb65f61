using System.Text.Json.Serialization;

namespace CredsBroker.Shared;

// Registered agent: prompt hash, granted scopes and lifetime.
public sealed record AgentInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("prompt_sha256")] string PromptSha256,
    [property: JsonPropertyName("scopes")] string[] Scopes,
    [property: JsonPropertyName("expires_at")] string ExpiresAt,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("hello_required")] bool HelloRequired);
