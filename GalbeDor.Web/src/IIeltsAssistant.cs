namespace GalbeDor.Web;

/// <summary>
/// The coach the controller talks to: ConnectedIeltsAssistant when AI is configured,
/// UnavailableIeltsAssistant otherwise.
/// </summary>
public interface IIeltsAssistant
{
    bool Available { get; }

    Task<CoachConnectionStatus> ConnectionStatus(CancellationToken ct);

    Task<AssistantReply> Answer(AssistantRequest request, Question question, ReportSnapshot report, CancellationToken ct);

    Task<Outcome<UnitJudgment[]>> Grade(Attempt attempt, CancellationToken ct);

    Task<Outcome<object>> Draft(AuthoringRequest request, ContentBundle content, CancellationToken ct);
}
