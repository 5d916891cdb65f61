namespace MyLLMConnector.Transport.Abstractions;

/// <summary>
/// Normalized final result of one non-streaming compatible chat
/// completion plus the model identity proven by the endpoint itself.
/// </summary>
public sealed record CompatibleChatCompletion(
    string Text,
    IReadOnlyList<ChatFunctionCall> ToolCalls,
    string Model,
    string? FinishReason,
    long? InputTokens,
    long? OutputTokens,
    bool Completed)
{
    /// <summary>Total usage reported by the endpoint, if any.</summary>
    public long? TotalTokens { get; init; }

    /// <summary>
    /// <see langword="true"/> when the endpoint reported any token usage.
    /// Health evidence uses this to distinguish <c>0</c> from missing usage.
    /// </summary>
    public bool HasUsage { get; init; }

    /// <summary>
    /// <see langword="true"/> when normalized text is non-empty OR
    /// the message carried a non-empty reasoning / thinking trace.
    /// Some thinking models (qwen3 through the <see langword="ollama"/>
    /// profile, DeepSeek-R1) emit only reasoning into the message until a
    /// sufficient token budget is granted, so this flag lets a health
    /// probe report the real cause rather than empty text — even though
    /// <see cref="Text"/> itself reads empty here.
    /// </summary>
    public bool HasContent { get; init; }

    /// <summary>
    /// <see langword="true"/> when the provider returned a structured
    /// refusal payload rather than ordinary text. <see cref="Text"/> stays
    /// empty in that case; supervisors can distinguish the normalized shape
    /// from a content-filter finish reason or transport failure.
    /// </summary>
    public bool Refused { get; init; }

    /// <summary>
    /// <see langword="true"/> when a provider supplied any tool-call
    /// evidence in the completion transcript, even if the call could not
    /// be normalized into <see cref="ToolCalls"/>. Protocol repair may
    /// retry invented native names, but must not classify answer/thinking
    /// prose as an invalid tool call.
    /// </summary>
    public bool ObservedToolCalls { get; init; }

    /// <summary>
    /// <see langword="true"/> when the completion's natural length appears
    /// cut off and no tool call was observed: a token-limit finish reason
    /// (<c>length</c>, <c>max_tokens</c>, <c>max_completion_tokens</c>),
    /// a content-filter finish reason (<c>content_filter</c>) or a tool-call
    /// finish reason (<c>tool_calls</c>) that arrived with no observed call.
    /// The latter covers a runtime whose upstream emits native call sigils
    /// it cannot parse and returns an OpenAI finish reason with empty
    /// content and no parsed calls. Any other or missing finish reason
    /// yields <see langword="false"/>.
    /// </summary>
    public bool IsKnownIncompleteText
    {
        // Tool-call evidence overrides every finish reason. Even a "length" or "tool_calls" finish
        // yields false once any call was observed, whether or not it normalized into ToolCalls.
        get
        {
            if (ObservedToolCalls)
                return false;

            // Lower-casing makes "LENGTH" match "length". A null finish reason stays null, matches
            // no pattern and yields false.
            var normalized = FinishReason?.ToLowerInvariant();
            // "tool_calls" only gets this far when no call was observed, so here it signals the
            // empty-content case. "stop" and any unlisted reason read as complete.
            return normalized
                is "length" or "max_tokens" or "max_completion_tokens" or "tool_calls"
                or "content_filter";
        }
    }

    /// <summary>
    /// Raw content-parts shape observed in the response, such as
    /// <c>["text"]</c>, <c>["text", "fragment"]</c>,
    /// <c>["text", "image"]</c>, or <c>[".notString"]</c>. This is
    /// <see langword="null"/> unless the producer sets it.
    /// </summary>
    public IReadOnlyList<string> ContentParts { get; init; }
}
