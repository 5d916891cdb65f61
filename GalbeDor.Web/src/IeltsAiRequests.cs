/*
 * Data records with no behaviour of their own: a request to the assistant, the reply it returns,
 * and a separate request to author content from a prompt.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeDor.Web;

/// <summary>
/// Omitted fields default to the review purpose, English, revision 0, the general conversation and
/// qa mode.
/// </summary>
public record AssistantRequest(
    Guid TaskId, string Text, string Purpose = "review", ReportFilter? Filters = null, string Language = "en",
    SubmittedAnswer[]? Answers = null, string? OperationId = null, long ExpectedRevision = 0,
    string ConversationId = "general", AiContextEnvelope? Context = null, string Mode = "qa");

public record AssistantReply(
    string Text,
    bool AiUsed,
    string State,
    string? RequestId = null,
    ContextReceipt? Context = null,
    CoachProposal[]? Proposals = null,
    NoteSuggestion[]? Notes = null,
    string? Reason = null);

/// <summary>
/// Only Prompt is required; Route defaults to one-prompt.
/// </summary>
public record AuthoringRequest(
    string Prompt,
    string Route = "one-prompt",
    string? TargetId = null,
    string? AuthoringNotes = null,
    string? OperationId = null);
