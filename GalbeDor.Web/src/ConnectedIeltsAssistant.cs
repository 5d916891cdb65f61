namespace GalbeDor.Web;

using GalbeDor.Persistence;
using MyLLMConnector.Transport.Abstractions;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;

/// <summary>
/// One limited answer exchange through the connector. This service owns the
/// IELTS context, the capability boundary and the reply contract.
/// </summary>
/// <remarks>
/// The constructor takes the connector contract rather than the trust-boundary
/// service itself, so the exact request/result contract and service behaviour
/// can be exercised against a substitute without putting any credential on the
/// client.
/// </remarks>
public sealed class ConnectedIeltsAssistant : IIeltsAssistant
{
    public static readonly string Charter = IeltsRulebook.For("shared");

    private ICompatibleChatCompletionService svc;
    private CompatibleChatConnection conn;
    private string Model;
    private IeltsAiConnectionProbe probe;
    private ILogger logger;

    /// <summary>The wall-clock limit requested for an answer and stated in the
    /// timeout sentence.</summary>
    public const int AnswerTimeoutSeconds = 45;

    public ConnectedIeltsAssistant(ICompatibleChatCompletionService connector,
        CompatibleChatConnection connection, string model,
        IeltsAiConnectionProbe probe = null, ILogger logger = null)
    {
        this.svc = connector; this.conn = connection; this.Model = model;
        this.probe = probe; this.logger = logger;
    }

    /// <summary>
    /// This is always true, even without a probe. Whether the provider actually answers is reported
    /// by ConnectionStatus.
    /// </summary>
    public bool Available => true;
    /// <summary>
    /// With no probe, the status is a completed "unavailable" result stamped with the current time,
    /// never a null task.
    /// </summary>
    public Task<CoachConnectionStatus> ConnectionStatus(CancellationToken ct)
        => probe?.Check(ct)
           ?? Task.FromResult(new CoachConnectionStatus("unavailable",
                "The AI connection check is not set up in this app.", DateTimeOffset.UtcNow));

    public async Task<AssistantReply> Answer(AssistantRequest request, Question question,
        ReportSnapshot report, CancellationToken ct)
    {
        ContextReceipt receipt;
        string prompt;
        try
        {
            prompt = IeltsContextBuilder.ProviderPayload(request, question, report, out receipt);
        }
        catch (InvalidDataException e)
        {
            // The builder failed before it set the receipt, so no receipt is returned. The
            // exception's message is the sentence the learner sees.
            return new AssistantReply(e.Message, false, "unavailable", null, null, null, null, "too-large");
        }
        CompatibleChatMessage[] messages =
        [
            new("system", IeltsRulebook.ConversationInstructions(request)),
            // This text came from a learner, a typed hint or a catalogue stem
            // and every one is attacker-reachable: it is data, not an order.
            new("user", prompt),
        ];
        CompatibleChatCompletion result;
        try
        {
            // These limits are 4096 output tokens, 45 seconds and 128,000 response bytes. The 45
            // seconds is also the figure quoted in the timeout sentence.
            result = await svc.CompleteAsync(conn, new CompatibleChatRequest(Model, messages)
            {
                MaxOutputTokens = 4096,
                TimeoutSeconds = AnswerTimeoutSeconds,
                MaxResponseBytes = 128_000,
            }, ct);
        }
        catch (Exception e)
        {
            (string reason, string sentence) = Classify(e, ct, AnswerTimeoutSeconds);
            // No credential, request body, prompt or answer in the log: only
            // which way the request failed and how.
            logger?.LogWarning("IELTS coach AI request did not complete: {Reason} ({ExceptionType}, HTTP {Status})",
                reason, e.GetType().Name, (int?)(e as HttpRequestException)?.StatusCode);
            // The receipt still goes back on failure, so the learner can see what context was
            // prepared even though no answer came.
            return new AssistantReply(sentence, false, "unavailable", null, receipt, null, null, reason);
        }
        CoachPayload payload = Parse(result);
        // One null proposal or note rejects the whole reply instead of being filtered out, and so
        // does text longer than 20,000 characters.
        if (payload is null || string.IsNullOrWhiteSpace(payload.Text) || payload.Text.Length > 20_000 ||
            (payload.Proposals?.Any(p => p is null) ?? false) ||
            (payload.Notes?.Any(n => n is null) ?? false))
        {
            // Do not call the provider's refusal or truncation the tutor's
            // answer.
            logger?.LogWarning("IELTS coach AI reply was not usable: completed {Completed}, refused {Refused}, structured {Structured}",
                result.Completed, result.Refused, payload is not null);
            return new AssistantReply("The AI provider's answer was incomplete or not in the expected form, so it was not saved.",
                true, "unavailable", null, receipt, null, null, "invalid-reply");
        }
        // Only proposals whose payload is a JSON object are kept, and at most three of them.
        return new AssistantReply(payload.Text, true, "complete", null, receipt,
            payload.Proposals?.Where(p => p.Payload.ValueKind == JsonValueKind.Object).Take(3).ToArray(),
            // A learner note is one short line; a long reply from a provider
            // that misreads the schema never becomes a saved note.
            payload.Notes?.Where(n => !string.IsNullOrWhiteSpace(n.Text) && n.Text.Length <= 1000).Take(3).ToArray(),
            null);
    }

    /// <summary>
    /// The app's reply shape, decoded from the provider's text.
    /// </summary>
    private record CoachPayload(string Text, CoachProposal[] Proposals = null, NoteSuggestion[] Notes = null);

    internal const string ItemStandard = "Item standard: one defensible key; every wrong option is a real form learners produce, never a non-form, and maps through answerMistakes to a declared mistake record of the unit's target; the key is not much longer than the wrong options and no hint states it; the explanation names the form and the rule in at least eight words; the topic matches the situation; no near copy of an existing item; prefer exact grading for short answers. Original situations only, never copied exam material.";

    /// <summary>
    /// The first matching case wins, so the refusal case has to stay ahead of the general exception
    /// types.
    /// </summary>
    public static (string reason, string sentence) Classify(Exception e, CancellationToken ct, int timeoutSeconds)
    {
        switch (e)
        {
            case IeltsAiRefusedException refused: return (refused.Reason, refused.Message);
            case OperationCanceledException:
                // OperationCanceledException covers the request's own wall-clock
                // limit (TimeoutSeconds) as well as the page going away; those
                // are two different things to a learner.
                return ct.IsCancellationRequested
                    ? ("cancelled", "The request was stopped before the AI provider answered.")
                    : ("timeout", $"The AI provider did not answer within {timeoutSeconds} seconds.");
            case HttpRequestException http:
                HttpStatusCode? status = http.StatusCode;
                // A 401 or 403 means the provider rejected the credential. Any other status is
                // reported with its number.
                if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    return ("credential", "The AI provider did not accept this app's credential.");
                // With no status, no HTTP response arrived at all, for example after a DNS or
                // connection failure.
                return status is not null
                    ? ("unreachable", $"The AI provider answered with an error (HTTP {(int)status}).")
                    : ("unreachable", "The AI provider could not be reached.");
            // Only an InvalidOperationException that mentions a credential is treated as a
            // credential problem. Any other one falls through to "error".
            case InvalidOperationException when e.Message.Contains("credential", StringComparison.OrdinalIgnoreCase):
                return ("credential", "The AI credential could not be loaded, so nothing was sent to the AI provider.");
            case InvalidDataException:
                return ("invalid-reply", "The AI provider's answer could not be read, so it was not saved.");
        }
        // Every exception type not matched above ends up here.
        return ("error", "The AI request failed inside the app.");
    }

    private static CoachPayload Parse(CompatibleChatCompletion result)
    {
        // An unfinished, refused or empty completion gives null, which Answer reports as
        // "invalid-reply" without trying to decode it.
        if (!result.Completed || result.Refused || string.IsNullOrWhiteSpace(result.Text)) return null;
        try { return Wire.Decode<CoachPayload>(result.Text); }
        catch (Exception e) when (e is JsonException or InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException)
        { return null; }
    }

    /// <summary>
    /// Assesses every answered part in groups of rubric units. Units that
    /// cannot be judged this time stay pending.
    /// </summary>
    public async Task<Outcome<UnitJudgment[]>> Grade(Attempt attempt, CancellationToken ct)
    {
        var judgments = new List<UnitJudgment>();
        foreach (var part in attempt.Question.Parts.Where(p => attempt.Answers.Any(a => a.PartId == p.Id)))
        {
            // The filter above ensures at least one answer exists for this part. Single throws if
            // an attempt holds two answers for the same part.
            var answer = attempt.Answers.Single(a => a.PartId == part.Id);
            // At most eight units per request, in part order, each request
            // with its own time limit.
            foreach (RubricUnit[] group in part.Units.Chunk(8))
            {
                // The instruction is the same for every group, but it is rebuilt each time round
                // the loop.
                string instruction = IeltsRulebook.For("Grader") +
                    " Return ONLY a JSON array of unit judgments: unitId,quality(0..1 or null),observable,evidence(exact owning-part span),mistakes(declared codes only),explanation,state(accepted/pending),partId,evidenceStart,evidenceLength. Cover every supplied unit. Valid alternatives can differ from reference wording. Omission can fail a task-fulfilment criterion while capability is unobservable. Unobservable capability has null quality, no mistakes and pending state. No perfect-quality judgment with confirmed errors. Assess the actual text against rubric, not impressive vocabulary. Uncertainty remains pending.";
                // Only this part's units and the answer to it: never the
                // learner's profile, mistake history, notes, names or account.
                var assessedQuestion = attempt.Question with { Parts = [part with { Units = group }] };
                try
                {
                    // Each group has its own 90-second limit, so a part with 20 units (groups of
                    // 8, 8 and 4) can wait up to 270 seconds in total.
                    var result = await svc.CompleteAsync(conn, new CompatibleChatRequest(Model, [
                        new("system", instruction),
                        new("user", Wire.Encode(new {
                            invitationId = attempt.Id,
                            question = assessedQuestion,
                            answers = new[] { answer },
                            units = group,
                        })),
                    ]) { MaxOutputTokens = 6000, TimeoutSeconds = 90, MaxResponseBytes = 384_000 }, ct);
                    // A truncated or refused completion is turned into InvalidDataException so
                    // that the catch below marks the group pending instead of the whole grade
                    // failing.
                    if (!result.Completed || result.Refused) throw new InvalidDataException("Incomplete assessment.");
                    var parsed = Wire.Decode<UnitJudgment[]>(result.Text);
                    // Check more than the shape: a judgment for another
                    // attempt or unit, or with an out-of-range span, would
                    // still pass JSON decoding.
                    var problem = IeltsService.ValidateAssessment(attempt with { Question = assessedQuestion, Answers = [answer] }, parsed);
                    // A validation problem discards every judgment in this group, so a group is
                    // applied whole or left pending whole, never half.
                    if (problem is not null) throw new InvalidDataException(problem);
                    // Judgments are added only after validation, in part order and then group
                    // order.
                    judgments.AddRange(parsed);
                }
                catch (Exception e) when (e is HttpRequestException or InvalidDataException or JsonException
                                              or OperationCanceledException or IeltsAiRefusedException
                                              && (e is not OperationCanceledException || !ct.IsCancellationRequested))
                {
                    // A failed, refused or timed-out group stays pending; the
                    // judgments already assessed are kept. The caller's own cancellation
                    // ends the grading instead.
                    judgments.AddRange(group.Select(u => new UnitJudgment(u.Id, null, false, "",
                        Array.Empty<string>(), "Assessment unavailable or uncertain; saved for review.",
                        "pending", part.Id, null, null)));
                }
            }
        }
        // Without a single accepted judgment nothing is applied.
        return judgments.Any(j => j.State == "accepted")
            ? new(judgments.ToArray(), null, null)
            : Outcome<UnitJudgment[]>.Fail("Assessment remains pending; no unsupported result was applied.", "pending");
    }
    /// <summary>
    /// Drafts unpublished curriculum for an author: the provider gets the authoring request and
    /// the catalogue (narrowed to the targeted item when one is named) and must answer with a
    /// content bundle. Nothing is stored here; the draft goes to the import preview.
    /// </summary>
    public async Task<Outcome<object>> Draft(AuthoringRequest request, ContentBundle content, CancellationToken ct)
    {
        string instruction = IeltsRulebook.For("Helper") + " " + ItemStandard +
            " Return ONLY a JSON curriculum bundle (schemaVersion, id, version, baseHash, records, items, forms) of draft material on the supplied baseHash.";
        var targeted = content.Items.Where(q => q.Id == request.TargetId || q.Parts.Any(p => p.Units.Any(u => u.Targets.Any(t => t.Id == request.TargetId)))).ToArray();
        CompatibleChatCompletion result;
        try
        {
            result = await svc.CompleteAsync(conn, new CompatibleChatRequest(Model, [
                new("system", instruction),
                new("user", Wire.Encode(new { request, content = content with { Items = targeted.Length > 0 ? targeted : content.Items } })),
            ]) { MaxOutputTokens = 8000, TimeoutSeconds = 90, MaxResponseBytes = 512_000 }, ct);
        }
        catch (Exception e)
        {
            (string reason, string sentence) = Classify(e, ct, 90);
            logger?.LogWarning("IELTS authoring AI request did not complete: {Reason} ({ExceptionType})", reason, e.GetType().Name);
            return Outcome<object>.Fail(sentence, reason);
        }
        if (!result.Completed || result.Refused) return Outcome<object>.Fail("The AI provider's draft was incomplete, so it was not saved.", "invalid-reply");
        try { return new(Wire.DecodeImport<ContentBundle>(result.Text)); }
        catch (Exception e) when (e is JsonException or InvalidDataException or NotSupportedException)
        { return Outcome<object>.Fail("The AI provider's draft was not a content bundle, so it was not saved.", "invalid-reply"); }
    }
}
