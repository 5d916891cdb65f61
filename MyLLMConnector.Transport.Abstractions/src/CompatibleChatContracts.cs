/*
 * Declares the contracts for calling OpenAI-compatible Chat Completions endpoints: one service
 * streams updates for a connection and request, and the other returns one finished completion.
 */
namespace MyLLMConnector.Transport.Abstractions;

/// <summary>
/// Selects the token budget field sent to OpenAI-compatible Chat Completions endpoints.
/// </summary>
public enum CompatibleChatTokenField
{
    MaxTokens,
    MaxCompletionTokens
}

public interface ICompatibleChatService
{
    /// <summary>
    /// Yields updates as they arrive, so callers consume them with await foreach and can stop early
    /// through the token.
    /// </summary>
    IAsyncEnumerable<CompatibleChatUpdate> StreamAsync(
        CompatibleChatConnection connection,
        CompatibleChatRequest request,
        CancellationToken cancellationToken = default);
}

public interface ICompatibleChatCompletionService
{
    Task<CompatibleChatCompletion> CompleteAsync(
        CompatibleChatConnection connection,
        CompatibleChatRequest request,
        CancellationToken cancellationToken = default);
}
