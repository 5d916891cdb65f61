namespace GalbeDor.Persistence;

/// <summary>A learner's change to one tutorial note: open, collapsed or hidden at a note version.</summary>
public record TutorialChange(string Id, int Version, string State);

/// <summary>
/// The open-task payload. Without an item, the selector picks one for the mode, optionally
/// steered to a target and narrowed by family, format, topic and difficulty.
/// </summary>
public record OpenTaskRequest(
    LearningMode Mode = LearningMode.Daily, string? ItemId = null, string? TargetId = null, string? FormId = null,
    string? SessionId = null, string? Family = null, string? Format = null, string? Topic = null,
    int? Difficulty = null, bool ObjectiveOnly = false);

/// <summary>The draft payload: the task, the task revision the client saw, and the answers by part.</summary>
public record DraftRequest(Guid TaskId, long Revision, Dictionary<string, string> Answers);

/// <summary>The submit payload: answers by part id, an optional earlier attempt it repairs, and active time.</summary>
public record SubmitRequest(Guid TaskId, Dictionary<string, string> Answers, string? RepairOf = null, double ActiveSeconds = 0);

/// <summary>The help payload: one help asset of one part of an unfinished task.</summary>
public record HelpRequest(Guid TaskId, string PartId, string AssetId);

/// <summary>A question saved with a task.</summary>
public record ChatRequest(Guid TaskId, string Text);

/// <summary>Why help was shown: guidance while answering.</summary>
public enum HelpPurpose { Guide }

/// <summary>One delivered help asset, logged as a "help" event; it becomes an exposure of the task's next submission.</summary>
public record HelpDelivery(string TaskId, Exposure Exposure, string? PartId = null, HelpPurpose Purpose = HelpPurpose.Guide, string? AttemptId = null);

/// <summary>A milestone reached by an attempt and the hint credits it granted.</summary>
public record Milestone(string Id, int Granted, string AttemptId);
