/*
 * Immutable records model learning notes, the requests that carry note changes, and conversation
 * messages returned in pages; note and message records default their Protocol string.
 */
namespace GalbeDor.Persistence;

public record LearningNote(
    string Id, int Revision, string Text, string Source, string Status, bool Pinned,
    string? TargetId, int ScopeVersion, string[] EvidenceIds, DateTimeOffset CreatedAt,
    DateTimeOffset LastSeenAt, string? Supersedes = null, string Protocol = "ielts.note.v1");

/// <summary>
/// Fields after Text have defaults, and EvidenceIds defaults to null rather than an empty array.
/// </summary>
public record NoteRequest(
    string OperationId, string? Id, int ExpectedRevision, string Text, string Status = "active",
    bool Pinned = false, string? TargetId = null, int ScopeVersion = 1,
    string[]? EvidenceIds = null);

public record ConversationMessage(
    string Id, string ConversationId, string Role, string Text, DateTimeOffset At, string Source,
    string? RequestId = null, string Protocol = "ielts.conversation.v1");

/// <summary>
/// NextCursor is nullable, so a page may carry no cursor.
/// </summary>
public record ConversationPage(ConversationMessage[] Items, long? NextCursor);
