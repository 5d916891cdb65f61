using System.Text.RegularExpressions;

namespace GalbeDor.Web;

/// <summary>
/// The coach when no AI is configured or the profile has not opted in: nothing leaves the
/// device, every answer says the coach is offline, and progress questions are answered from
/// the saved learner report.
/// </summary>
public sealed class UnavailableIeltsAssistant : IIeltsAssistant
{
    private static readonly Regex ProgressQuestion = new(@"\b(progress|how am i doing|improv\w*|my (band|score|level|report|weak\w*|strength\w*))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public bool Available => false;

    public Task<CoachConnectionStatus> ConnectionStatus(CancellationToken ct) =>
        Task.FromResult(new CoachConnectionStatus("offline", "AI is not set up in this app.", DateTimeOffset.UtcNow));

    public Task<AssistantReply> Answer(AssistantRequest request, Question question, ReportSnapshot report, CancellationToken ct) =>
        Task.FromResult(new AssistantReply(
            "The AI coach is offline, so this question stays on this device. Use the Guide, the task's help and your practice report.",
            false, "offline", Reason: CoachReason.NotConfigured));

    public Task<Outcome<UnitJudgment[]>> Grade(Attempt attempt, CancellationToken ct) =>
        Task.FromResult(Outcome<UnitJudgment[]>.Fail("AI is not configured; the saved answer remains pending.", CoachReason.NotConfigured));

    public Task<Outcome<object>> Draft(AuthoringRequest request, ContentBundle content, CancellationToken ct) =>
        Task.FromResult(Outcome<object>.Fail("AI is not configured, so no draft was made.", CoachReason.NotConfigured));

    /// <summary>True when the learner's text asks about their own progress.</summary>
    public static bool AsksAboutProgress(string text) => ProgressQuestion.IsMatch(text ?? "");

    /// <summary>The progress answer without AI: the saved learner report as text.</summary>
    public static string OfflineProgress(LearnerReportSnapshot report) => LearnerReport.Markdown(report);
}
