using GalbeDor;

namespace GalbeDor.Persistence;

/// <summary>
/// A client command. Carries the revision the client expected to act on.
/// </summary>
public record Command(
    string OperationId,
    long ExpectedRevision,
    string Action,
    string Payload);

/// <summary>
/// Outcome of a submitted command, with an optional undo.
/// </summary>
public record CommandReceipt(
    string OperationId,
    long Revision,
    object? Data,
    string Message,
    string? Undo = null)
{
    /// <summary>
    /// A receipt as a command handler writes it: the task it concerns, if any, its data and its
    /// message. Apply fills in the operation identity and the new revision.
    /// </summary>
    public CommandReceipt(Guid? taskId, object? data, string message) : this("", 0, data, message) => TaskId = taskId;

    public Guid? TaskId { get; init; }
}

/// <summary>
/// Read model of a learner profile and its related records.
/// </summary>
public record ProfileProjection(
    IeltsProfile Profile,
    int HintBalance,
    Attempt[] Attempts,
    Assessment[] Assessments,
    Evidence[] Evidence,
    Dictionary<string, ReviewState> Reviews,
    string[] Milestones,
    IeltsEvent[] Events);
