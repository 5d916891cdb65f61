/*
 * Declares immutable positional records that only carry data: proposals, note suggestions, a
 * receipt, and an envelope that bundles settings, conversation, notes, definitions, report and
 * receipt.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using GalbeDor.Persistence;
using Microsoft.Extensions.Primitives;

namespace GalbeDor.Web;

public record CoachProposal(
    string Id,
    string Kind,
    string Title,
    string Summary,
    JsonElement Payload,
    long ExpectedRevision);

public record NoteSuggestion(
    string Text,
    string? TargetId = null,
    string[]? EvidenceIds = null);

/// <summary>
/// ContextWindowTokens defaults to 32768 and SummarySourceIds to null when omitted; generated
/// record equality compares these arrays by reference, not by contents.
/// </summary>
public record ContextReceipt(
    string Version,
    DateTimeOffset At,
    string[] EvidenceIds,
    string[] NoteIds,
    string[] Omissions,
    int EstimatedInputTokens,
    int ContextWindowTokens = 32768,
    string[]? SummarySourceIds = null);

/// <summary>
/// Report is nullable but must still be passed; only Weaknesses may be omitted.
/// </summary>
public record AiContextEnvelope(
    string Version,
    string Role,
    DateTimeOffset At,
    string Rulebook,
    ProfileSettings Settings,
    ConversationMessage[] Conversation,
    LearningNote[] Notes,
    CatalogueRecord[] Definitions,
    ReportSnapshot? Report,
    ContextReceipt Receipt,
    string Summary,
    string[] Capabilities,
    WeaknessProfileSnapshot? Weaknesses = null);
