/*
 * Holds one text sample with its identifiers, timestamp, channel and elicitation label.
 */
using System;

namespace GalbeDor;

/// <summary>
/// Positional record: properties are init-only, and equality compares all eleven values.
/// </summary>
public record LexicalExample(string AttemptId, string TaskId, string SessionId, string Context, string Family, string Format, DateTimeOffset At, string Text, bool Independent, EvidenceChannel Channel, string Elicitation);
