using System.Text.Json;

namespace MyLLMConnector.Transport.Abstractions;

/// <summary>
/// Provider-neutral Chat Completions request forwarded verbatim on a same-format route.
/// </summary>
public sealed record CompatibleChatRequest(
    string Model,
    IReadOnlyList<CompatibleChatMessage> Messages)
{
    /// <summary>Gets tools exposed for one request.</summary>
    public IReadOnlyList<ChatFunction> Tools { get; init; } = Array.Empty<ChatFunction>();

    /// <summary>Gets the output token limit for one request.</summary>
    public int MaxOutputTokens { get; init; } = 4096;

    /// <summary>True when the caller omitted max_tokens and the limit must stay internal-only.</summary>
    public bool OmitMaxOutputTokens { get; init; }

    /// <summary>Which Chat Completions token-limit property to name when forwarding upstream.</summary>
    public CompatibleChatTokenField TokenField { get; init; }

    /// <summary>Optional request seed.</summary>
    public long? Seed { get; init; }

    /// <summary>Optional stop strings.</summary>
    public IReadOnlyList<string>? StopSequences { get; init; }

    /// <summary>Optional response_format object for native JSON output.</summary>
    public JsonElement? ResponseFormat { get; init; }

    /// <summary>
    /// True when the caller accepts forwarding a text JSON object even though the gateway cannot parse or expose it.
    /// Object-shaped response_format normally fails closed instead of creating an untyped pass-through route.
    /// </summary>
    public bool AllowUnverifiedTextResponse { get; init; }

    /// <summary>Optional sampling temperature.</summary>
    public double? Temperature { get; init; }

    /// <summary>Optional nucleus sampling value.</summary>
    public double? TopP { get; init; }

    /// <summary>Name of the tool the model must call for this request.</summary>
    public string? RequiredTool { get; init; }

    /// <summary>Whether model thinking mode is explicitly enabled.</summary>
    public bool? Thinking { get; init; }

    /// <summary>Provider reasoning effort value.</summary>
    public string? ReasoningEffort { get; init; }

    /// <summary>Per-request timeout override.</summary>
    public int? TimeoutSeconds { get; init; }

    /// <summary>Response read cap for one request.</summary>
    public int MaxResponseBytes { get; init; } = 4_000_000;
}

/// <summary>
/// One parsed Chat Completions stream update.
/// </summary>
public sealed record CompatibleChatUpdate(
    string Text = "",
    IReadOnlyList<ChatFunctionCall>? ToolCalls = null,
    string? Model = null,
    string? FinishReason = null,
    long? InputTokens = null,
    long? OutputTokens = null,
    bool Completed = false);
