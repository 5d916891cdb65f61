/*
 * Immutable records for chat messages, tool function definitions and tool calls, where message
 * content can be a plain string, a list of text parts, or typed items with optional image fields.
 */
using System.Collections.Generic;

namespace MyLLMConnector.Transport.Abstractions;

public sealed record ChatFunctionCall(string Id, string Name, string Arguments);

public sealed record ChatFunction(
    string Name,
    string Description,
    System.Text.Json.JsonElement Parameters);

/// <summary>
/// Only Role is required; the other constructor values default to null, and both content lists are
/// set only through initializers.
/// </summary>
public sealed record CompatibleChatMessage(
    string Role,
    string? Content = null,
    IReadOnlyList<ChatFunctionCall>? ToolCalls = null,
    string? ToolCallId = null)
{
    public IReadOnlyList<CompatibleChatTextPart>? ContentParts { get; init; }

    public IReadOnlyList<CompatibleChatContentPart>? ContentItems { get; init; }
}

public sealed record CompatibleChatTextPart(string Text);

public sealed record CompatibleChatContentPart(
    string Type,
    string? Text = null,
    string? ImageUrl = null,
    string? ImageDetail = null);
