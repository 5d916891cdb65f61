namespace GalbeDor
{
    /// <summary>
    /// One mistake caught in an answer: a category code, and whether it
    /// points at a specific error in the text.
    /// </summary>
    public record FeedbackMistake(string Code, bool Specific);

    /// <summary>
    /// The feedback for one part of an attempt.
    /// </summary>
    public record PartFeedback(
        string Verdict, string Why, string Model, string[] Also,
        string Chosen, FeedbackMistake[] Mistakes, string Guide, string Example,
        string[] Task, ChecklistEntry[] Checklist, string AttemptId);

    /// <summary>
    /// One checklist line of a pending part: the units it covers, the criteria they share, and
    /// the learner's self-mark when every unit in it carries the same one.
    /// </summary>
    public record ChecklistEntry(string[] UnitIds, string[] Criteria, string? Mark);

    /// <summary>
    /// The user's self-marks for the units of one attempt.
    /// </summary>
    public record SelfCheckRequest(
        string AttemptId,
        SelfMark[] Units);
}
