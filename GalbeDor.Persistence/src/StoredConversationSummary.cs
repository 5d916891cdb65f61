/*
 * Immutable record of a conversation's summary text, with its version, source ids and timestamp.
 */
using System;

namespace GalbeDor.Persistence;

public record StoredConversationSummary(string ConversationId, string Version, string[] SourceIds, DateTimeOffset At, string Text);
