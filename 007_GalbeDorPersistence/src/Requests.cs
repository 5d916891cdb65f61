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
