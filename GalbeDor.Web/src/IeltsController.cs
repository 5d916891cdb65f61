/*
 * Serves the JSON API and the single page behind the "ielts" route for practice profiles: reports,
 * history, tasks, notebook, conversations, backups, curriculum content, reviewer grants and AI
 * coaching, grading and drafting. Nearly every action resolves the caller with access.Current and
 * then reads the profile through service.Read or service.Authorized, answering 404 when that comes
 * back null or false, so a profile the caller may not read looks the same as one that does not
 * exist. AI actions share one sequence: hash the request, look up any earlier record for the
 * client's operation id, claim it with BeginAi, call the assistant and store the outcome with
 * FinishAi. Answer explanations stay hidden while a task is open or its exam session has not
 * ended. After a successful submit, correction, undo or settings change, the learning notes and
 * the optional score board are refreshed, and a score board failure never fails the request.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using GalbeDor.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace GalbeDor.Web;

/// <summary>
/// Every action requires an authenticated user, and unsafe HTTP methods must carry a valid
/// antiforgery token. Only service, access and assistant are required. Each optional dependency has
/// a fallback used throughout: with no aiPolicy the limits are 4 USD and 1000 calls a month, a 1
/// USD session budget and a 32768-token context window; with no reviewers service sharing is
/// reported unavailable; with no scoreBoard nothing is published; with no logger nothing is logged.
/// </summary>
[Authorize]
[ApiController]
[AutoValidateAntiforgeryToken]
[Route("ielts")]
public sealed class IeltsController(IeltsService service, IIeltsAccess access, IIeltsAssistant assistant,
    IeltsAiHostPolicy? aiPolicy = null, IOptions<IeltsTutorialOptions>? tutorialOptions = null,
    IIeltsReviewerGrants? reviewers = null, IIeltsScoreBoard? scoreBoard = null,
    ILogger<IeltsController>? logger = null) : Controller {
    [HttpGet("api/taxonomy")]
    public async Task<IActionResult> Taxonomy(CancellationToken ct) {
        // Builds the curriculum taxonomy from the content bundle read with the same flag that
        // Bootstrap and the assistant use.
        var bundle = await service.Content(ct, true);
        return Ok(CurriculumTaxonomy.Build(bundle));
    }
    [HttpGet("api/profiles/{id:guid}/weaknesses")]
    public async Task<IActionResult> Weaknesses(Guid id, CancellationToken ct) {
        // A null snapshot from the service covers both an unknown profile and one the caller may
        // not read; both become 404.
        var snapshot = await service.Weaknesses(await access.Current(ct), id, ct);
        return snapshot is null ? NotFound() : Ok(snapshot);
    }
    [HttpGet("api/weaknesses/overview")]
    public async Task<IActionResult> WeaknessOverview(CancellationToken ct) {
        var actor = await access.Current(ct);
        // Answers 403 with a JSON error body rather than Forbid(), so the client gets a readable
        // reason. Any caller who is not a moderator is refused before the service is asked.
        if (!actor.CanCorrect) return StatusCode(StatusCodes.Status403Forbidden, new { error = "Learner overviews are for moderators." });
        return Ok(await service.WeaknessOverview(actor, ct));
    }
    [HttpGet("api/profiles/{id:guid}/review-report")]
    public async Task<IActionResult> ReviewReport(Guid id, CancellationToken ct) {
        var snapshot = await service.ReviewReport(await access.Current(ct), id, ct);
        return snapshot is null ? NotFound() : Ok(snapshot);
    }
    [HttpGet("api/profiles/{id:guid}/selection-review")]
    public async Task<IActionResult> SelectionLog(Guid id, [FromQuery] int take = 50,
        [FromQuery] string? before = null, CancellationToken ct = default) {
        // A missing cursor asks for the first page. A cursor must parse as an invariant-culture
        // date-time; RoundtripKind keeps the offset of the ISO 8601 value the previous page
        // returned.
        DateTimeOffset? cursor = null;
        if (before is not null) {
            if (!DateTimeOffset.TryParse(before, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var value)) {
                // An unparsable cursor is refused here instead of silently restarting from the
                // first page.
                return BadRequest(new { error = "Use the cursor returned by the previous page." });
            }
            cursor = value;
        }
        // take goes to the service unchanged; this action does not bound it.
        var page = await service.GetSelectionLogAsync(await access.Current(ct), id, cursor, take, ct);
        return page is null ? NotFound() : Ok(page);
    }
    [HttpGet("api/profiles/{id:guid}/selection-review/{taskId:guid}")]
    public async Task<IActionResult> SelectionDetail(Guid id, Guid taskId, CancellationToken ct) {
        // 404 when the profile cannot be read or the task has no selection record for it.
        var detail = await service.SelectionDetailAsync(await access.Current(ct), id, taskId, ct);
        return detail is null ? NotFound() : Ok(detail);
    }
    [HttpGet("api/profiles/{id:guid}/comfort")]
    public async Task<IActionResult> Comfort(Guid id, CancellationToken ct) {
        var snapshot = await service.Comfort(await access.Current(ct), id, ct);
        return snapshot is null ? NotFound() : Ok(snapshot);
    }
    [HttpGet("api/profiles/{id:guid}/learner-report")]
    public async Task<IActionResult> LearnerReport(Guid id, [FromQuery] LearnerReportFilter filters,
        [FromQuery] string? format, CancellationToken ct) {
        try {
            // The flag passed is true exactly when no assistant is configured, so the service can
            // shape the report for an offline app. Filter values the service rejects come back as
            // ArgumentException and become a 400 with that message.
            var snapshot = await service.LearnerReport(
                await access.Current(ct), id, filters, !assistant.Available, ct);
            if (snapshot is null) return NotFound();
            // Any format other than "md", compared case-insensitively, returns the structured
            // snapshot; "md" or "MD" turns it into Markdown.
            if (!string.Equals(format, "md", StringComparison.OrdinalIgnoreCase)) return Ok(snapshot);
            var report = GalbeDor.LearnerReport.Markdown(snapshot);
            // The web UI needs the text, not a download it cannot show or copy.
            return Request.Headers.Accept.ToString().Contains("application/json", StringComparison.OrdinalIgnoreCase)
                ? Ok(new { markdown = report })
                : Content(report, "text/markdown; charset=utf-8");
        } catch (ArgumentException e) {
            return BadRequest(new { error = e.Message });
        }
    }
    [HttpGet("api/profiles/{id:guid}/readiness")]
    public async Task<IActionResult> Readiness(Guid id, CancellationToken ct) {
        var snapshot = await service.Readiness(
            await access.Current(ct), id, !assistant.Available, ct);
        return snapshot is null ? NotFound() : Ok(snapshot);
    }
    [HttpGet("api/profiles/{id:guid}/analytics")]
    public async Task<IActionResult> Analytics(Guid id, [FromQuery] AnalyticsFilter filters, CancellationToken ct) {
        try {
            // The service validates the filters and throws ArgumentException for invalid ones; its
            // message is returned as the 400 error.
            var snapshot = await service.Analytics(await access.Current(ct), id, filters, ct);
            return snapshot is null ? NotFound() : Ok(snapshot);
        } catch (ArgumentException e) {
            return BadRequest(new { error = e.Message });
        }
    }
    [HttpGet("api/profiles/{id:guid}/ai-spending")]
    public async Task<IActionResult> Spending(Guid id, [FromQuery] int qualification = 0, CancellationToken ct = default) {
        // The authorization check alone decides access here, because the ledger itself is read
        // without a profile.
        if (!await service.Authorized(await access.Current(ct), id, ct)) return NotFound();
        // qualification=1 selects the separate qualification ledger and its hard caps; 0 and any
        // other value select the regular ledger and the policy limits.
        var ledger = await service.AiSpending(ct, qualification == 1);
        // The estimate is the sum of reservation amounts and the call count is the number of
        // reservations. With the defaults, 37 reservations of 0.02 USD report 0.74 of a 4 USD
        // budget and 37 of 1000 calls.
        return Ok(new {
            period = ledger.Period,
            estimateUsd = ledger.Reservations.Sum(static r => r.Amount),
            calls = ledger.Reservations.Length,
            monthlyBudgetUsd = qualification == 1 ? BudgetedIeltsChatService.QualificationHardCapUsd : aiPolicy?.Budget.MonthlyBudgetUsd ?? 4m,
            maximumCalls = qualification == 1 ? BudgetedIeltsChatService.QualificationHardMaxCalls : aiPolicy?.Budget.MaxCalls ?? 1000,
            frozen = ledger.Frozen,
            conservative = true,
            note = "Conservative per-store usage estimate; not a provider invoice. Unknown usage retains its reservation."
        });
    }
    /// <summary>
    /// Turns a stored event into a client item: the payload must be a JSON object, and it gains the
    /// event id and an ISO 8601 round-trip "at" timestamp, which replace any keys of the same names
    /// in the payload.
    /// </summary>
    private static object DatedEvent(IeltsEvent e) {
        var item = JsonNode.Parse(e.Payload)!.AsObject();
        item["id"] = e.Id;
        item["at"] = e.At.ToString("O");
        return item;
    }
    [HttpGet("api/profiles/{id:guid}/history")]
    public async Task<IActionResult> History(Guid id, [FromQuery] int before = int.MaxValue, [FromQuery] int take = 50, CancellationToken ct = default) {
        // 404 when the profile cannot be read.
        var state = await service.Read(await access.Current(ct), id, ct);
        if (state is null) return NotFound();
        // Pages over the attempts by position, counting back from before. Worked example with 230
        // attempts and take 50: the default before gives end 230, items 180..229 and nextBefore
        // 180; before=180 then gives items 130..179 and nextBefore 130. A before larger than the
        // count is clamped to the count.
        var end = Math.Min(before, state.Attempts.Length);
        // take is clamped to 1..100, so 0 becomes 1 and 500 becomes 100.
        take = Math.Clamp(take, 1, 100);
        var items = state.Attempts.Take(end).TakeLast(take).ToArray();
        // Loads only the tasks named by this page's attempts, so the hidden set stays as small as
        // the page.
        var tasks = await service.TasksForHistory(await access.Current(ct), id, items.Select(static a => a.TaskId).ToArray(), ct);
        // A task counts as hidden while it is attempted, paused or parked, or while its exam
        // session has not ended (HeldSession). Its ids are compared as strings because attempts
        // store TaskId as a string.
        var hidden = tasks.Where(t => t.State is "attempt" or "paused" or "parked" || HeldSession(t, state))
            .Select(static t => t.Id.ToString()).ToHashSet();
        // Returns only the listed attempt fields and only the assessments of this page's attempts.
        // Assessments of hidden tasks keep their judgments but replace every explanation with a
        // placeholder.
        return Ok(new {
            attempts = items.Select(static a => new { a.Id, a.TaskId, a.SessionId, a.Answers, a.SubmittedAt, a.Exposures, a.Mode, a.RepairOf }),
            assessments = state.Assessments.Where(a => items.Any(x => x.Id == a.AttemptId)).Select(a =>
                items.Any(x => x.Id == a.AttemptId && hidden.Contains(x.TaskId))
                ? a with { Units = a.Units.Select(u => u with { Explanation = "Finish the assessment before opening explanations." }).ToArray() } : a),
            nextBefore = end <= take ? (int?)null : end - take
        });
    }
    [HttpGet("api/profiles/{id:guid}/notebook")]
    public async Task<IActionResult> Notebook(Guid id, CancellationToken ct) =>
        !await service.Authorized(await access.Current(ct), id, ct)
            ? NotFound()
            : Ok(await service.Notebook(await access.Current(ct), id, ct));

    [HttpPost("api/profiles/{id:guid}/notebook")]
    public async Task<IActionResult> NotebookSave(
        Guid id, [FromBody] NoteRequest request, CancellationToken ct) {
        var result = await service.SaveNote(await access.Current(ct), id, request, ct);
        // Maps the service's result codes: "conflict" to 409, "forbidden" to 403 and any other
        // failure to 400, with the whole result as the body.
        return result.Ok ? Ok(result.Value) : StatusCode(
            result.Code == "conflict" ? StatusCodes.Status409Conflict :
            result.Code == "forbidden" ? StatusCodes.Status403Forbidden : StatusCodes.Status400BadRequest, result);
    }

    [HttpGet("api/profiles/{id:guid}/notebook/{noteId}/history")]
    public async Task<IActionResult> NotebookHistory(Guid id, string noteId, CancellationToken ct) {
        var state = await service.Read(await access.Current(ct), id, ct);
        if (state is null) return NotFound();
        // Rebuilds one note's revision history from every "learning-note" event, newest revision
        // first. Every such event payload is decoded before the id filter, and an unknown noteId
        // yields an empty list, not a 404.
        return Ok(state.Events.Where(e => e.Kind == "learning-note").Select(e => Wire.Decode<LearningNote>(e.Payload)).Where(n => n.Id == noteId).OrderByDescending(n => n.Revision));
    }

    [HttpGet("api/profiles/{id:guid}/conversation")]
    public async Task<IActionResult> Conversation(Guid id, [FromQuery] string conversationId = "general",
        [FromQuery] long? before = null, [FromQuery] int take = 40, CancellationToken ct = default) {
        var actor = await access.Current(ct);
        // The authorization check returns 404 before any conversation is read. The "general"
        // default selects the conversation that has no task.
        if (!await service.Authorized(actor, id, ct)) return NotFound();
        return Ok(await service.Conversation(actor, id, conversationId, before, take, ct));
    }

    [HttpPost("api/profiles/{id:guid}/enhancement-prompt")]
    public async Task<IActionResult> Enhancement(Guid id, [FromBody] EnhancementRequest request, CancellationToken ct) {
        var actor = await access.Current(ct);
        var state = await service.Read(actor, id, ct);
        if (state is null) return NotFound();
        // Only the two kinds "content" and "architecture" are accepted, and the goal must be
        // non-blank and at most 8000 characters.
        if (request.Kind is not ("content" or "architecture") ||
            string.IsNullOrWhiteSpace(request.Goal) || request.Goal.Length > 8000)
            return BadRequest(new { error = "Choose content or architecture and a bounded outcome." });
        // The report uses an all-null filter over all of the profile's evidence and a pending
        // count of 0, unlike the assistant path, which counts pending assessments.
        var report = Statistics.Report(
            state.Evidence, new ReportFilter(null, null, null, null, null, null, null, null, null),
            service.Now, 0);
        // The caller's author and moderator rights are passed on so the prompt builder can take
        // them into account.
        return Ok(IeltsContextBuilder.Enhancement(
            request, await service.Content(ct, false), report, actor.CanAuthor, actor.CanCorrect));
    }
    [HttpGet("api/profiles/{id:guid}/ai-requests/{operationId}")]
    public async Task<IActionResult> RecoverAi(Guid id, string operationId, CancellationToken ct) {
        // Recovers a coach or grading request by the client's operation id, within this profile
        // and caller.
        var work = await service.AiRequest(await access.Current(ct), id, operationId, ct);
        if (work is null) return NotFound();
        // While no reply is stored yet, an empty-text placeholder carries the stored state and id
        // so the client can poll again. Once stored, the reply JSON is returned as saved; Clone
        // detaches the element from the parsed document.
        return work.ReplyJson is null
            ? Ok(new AssistantReply("", false, work.State, work.Id, null))
            : Ok(JsonDocument.Parse(work.ReplyJson).RootElement.Clone());
    }

    // The compose bar turns a request with no open task into an Edit that still has
    // to be prepared by the AI provider. A refusal is given honestly - AI is never
    // presented as reachable when it is not - and without an offline answer.
    internal static string EditNeedsAiText(string reason) => reason switch {
        "not-opted-in" =>
            "Preparing an edit sends your request to the AI provider, and cloud assistance is off for this profile. " +
            "Turn it on in Settings, or change settings there directly.",
        _ => "Preparing an edit needs the AI connection, which is not set up in this app. " +
             "You can change settings directly in Settings."
    };

    // The header status: one call answering every question the header must
    // distinguish between, instead of one per question. Profile-scoped because cloud
    // assistance is a per-profile setting; where there is no profile yet it reports
    // the app-level truth.
    [HttpGet("api/coach/status")]
    public async Task<IActionResult> CoachStatus([FromQuery] Guid? profileId = null, CancellationToken ct = default) {
        // The checks run in a fixed order and the first match answers: no assistant configured,
        // then cloud assistance off for the given profile, then the monthly limits, and only then
        // the assistant's own connection check.
        try {
            if (!assistant.Available)
                return Ok(new CoachConnectionStatus("offline",
                    "AI is not set up in this app. The coach answers from the Guide and your practice report.", service.Now));
            // A profile the caller cannot read gives a null state, and the answer then falls back
            // to the app-level status.
            if (profileId is { } pid) {
                var state = await service.Read(await access.Current(ct), pid, ct);
                if (state is not null && !Wire.Decode<ProfileSettings>(state.Profile.SettingsJson).AllowCloudAssistance)
                    return Ok(new CoachConnectionStatus("offline",
                        "Cloud assistance is off for this profile, so questions stay on this device. Turn it on in Settings to use the AI coach.", service.Now));
            }
            // Uses the regular ledger (flag false), the same one that Spending reports for
            // qualification values other than 1.
            var ledger = await service.AiSpending(ct, false);
            // Either limit counts as reached when the total equals it: with the defaults, the
            // 1000th reservation or 4.00 USD of estimates already reports "unavailable".
            if (ledger.Frozen || ledger.Reservations.Length >= (aiPolicy?.Budget.MaxCalls ?? 1000)
                || ledger.Reservations.Sum(static r => r.Amount) >= (aiPolicy?.Budget.MonthlyBudgetUsd ?? 4m))
                return Ok(new CoachConnectionStatus("unavailable",
                    "The AI spending limit for this month is reached.", service.Now));
            return Ok(await assistant.ConnectionStatus(ct));
        } catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) {
            logger?.LogWarning("IELTS coach status check failed ({ExceptionType})", e.GetType().Name);
            return Ok(new CoachConnectionStatus("unavailable",
                "The coach status could not be checked.", service.Now));
        }
    }
    /// <summary>
    /// Refusal text used when CoachingBlocked reports unfinished scored practice for the profile.
    /// </summary>
    internal const string TaskOpenText =
        "The coach stays closed while scored practice is unfinished: an open task, a task saved under Today (Unfinished), or an exam or checkpoint that has not ended. " +
        "Finish, skip or discard it, then ask again. Inside a task, use its hints.";

    /// <summary>
    /// Refusal text used when a named task has no submitted attempt yet.
    /// </summary>
    internal const string TaskNotSubmittedText =
        "This task has no submitted answer, so the coach keeps its explanation closed. Answer it in practice first, then ask here.";

    [HttpPost("api/profiles/{id:guid}/assistant")]
    public async Task<IActionResult> Assistant(Guid id, [FromBody] AssistantRequest request, CancellationToken ct) {
        var actor = await access.Current(ct);
        var state = await service.Read(actor, id, ct);
        if (state is null) return NotFound();
        // A request is accepted only with text of 1..8000 non-blank characters, one of three
        // purposes, English or Turkish, mode "qa" or "edit", and an operation id that parses as a
        // GUID.
        if (string.IsNullOrWhiteSpace(request.Text) || request.Text.Length > 8000 ||
            request.Purpose is not ("review" or "general" or "progress") || request.Language is not ("en" or "tr") ||
            request.Mode is not ("qa" or "edit") || !Guid.TryParse(request.OperationId, out _))
            return BadRequest(new { error = "Use a supported question, language and operation identity." });
        // The conversation id comes from the task alone: "general" for Guid.Empty, otherwise
        // "task:" and the task GUID.
        var conversation = request.TaskId == Guid.Empty ? "general" : $"task:{request.TaskId}";
        // Any conversation id, answers or context sent by the client are replaced, so later steps
        // work only from server-side state. Answers and Context are filled in again further down.
        request = request with { ConversationId = conversation, Answers = null, Context = null };
        // The fingerprint ties the operation id to this caller, profile and request content. The
        // version tag keeps fingerprints from other request kinds, such as "grade-v2", from ever
        // matching.
        var hash = Wire.Hash(Wire.Encode(new { actor = actor.Id, id, request.TaskId, request.Text, request.Purpose,
            request.Filters, request.Language, conversation = request.ConversationId, request.Mode, version = "assistant-v2" }));
        var existing = await service.AiRequest(actor, id, request.OperationId, ct);
        // Reusing an operation id with different content gives 409. Reusing it with the same
        // content replays the stored reply, or a "saved" placeholder while no reply exists yet,
        // and never calls the provider a second time.
        if (existing is not null) return existing.Hash != hash ? Conflict(new { error = "Operation identity conflict." })
            : Ok(existing.ReplyJson is null ? new AssistantReply("Your request is saved. Recover this same request before starting another.", false, existing.State, existing.Id, null)
                : Wire.Decode<AssistantReply>(existing.ReplyJson));
        var task = request.TaskId == Guid.Empty ? null : await service.TaskById(actor, id, request.TaskId, ct);
        // A task id that is set but cannot be found for this caller and profile is refused before
        // anything is recorded.
        if (request.TaskId != Guid.Empty && task is null) return BadRequest(new { error = "Saved task not found." });
        // Open scored practice has its own in-task hints. Guide prose must not become a
        // cheaper route around Guess/Hints/Reveal/Check, so both refusal branches close
        // before opening the AI request record or consulting a provider.
        if (await service.CoachingBlocked(actor, id, ct))
            return Ok(Unsaved(TaskOpenText, "help-control-required", "task-open", request.OperationId));
        // A task counts as submitted once any attempt names it. Neither refusal creates an AI
        // request record, so a retry with the same operation id is checked again from the start.
        if (task is not null && !state.Attempts.Any(a => a.TaskId == task.Id.ToString()))
            return Ok(Unsaved(TaskNotSubmittedText, "unanswered", "task-not-submitted", request.OperationId));
        var settings = Wire.Decode<ProfileSettings>(state.Profile.SettingsJson);
        // No AI configured, or cloud assistance switched off, is reported as what it
        // is - offline - so the composer says "AI not connected" instead of failing a
        // request that nobody sent. An Edit is the exception: it cannot be prepared
        // without the model, so it is refused with guidance rather than answered offline.
        var connected = assistant.Available && settings.AllowCloudAssistance;
        // When neither condition holds, the reason names the missing configuration rather than the
        // profile setting.
        var offlineReason = assistant.Available ? "not-opted-in" : "not-configured";
        if (!connected && request.Mode == "edit")
            return Ok(Unsaved(EditNeedsAiText(offlineReason), "unanswered", offlineReason, request.OperationId));
        var begun = await service.BeginAi(actor, id, request.OperationId, "assistant", hash,
            null, conversation, ct);
        // A claim that the service rejects is returned whole as a 409.
        if (!begun.Ok) return Conflict(begun);
        // Any code other than "started" means this operation id was already claimed, so the stored
        // reply is returned if there is one, or a "running" placeholder if not, and the provider
        // is not called.
        if (begun.Code != "started")
            return Ok(begun.Value.ReplyJson is null
                ? new AssistantReply("Request already running.", false, begun.Value.State, begun.Value.Id, null)
                : Wire.Decode<AssistantReply>(begun.Value.ReplyJson));
        // The client's filters apply when given, otherwise an all-null filter. The pending count
        // is the number of assessments with at least one unit still "pending".
        var report = Statistics.Report(state.Evidence, request.Filters ?? new ReportFilter(null,null,null,null,null,null,null,null,null),
            service.Now, state.Assessments.Count(a => a.Units.Any(u => u.State == "pending")));
        var conversationState = await service.Conversation(
            actor, id, conversation, null, 100, ct);
        // Up to 100 recent messages, without this operation's own messages and without the
        // non-answer source, so refusals and placeholders do not feed the prompt.
        var recentMessages = conversationState.Items.Where(m =>
            m.RequestId != request.OperationId && m.Source != IeltsService.NotAnAnswerSource).ToArray();
        var notes = await service.Notebook(actor, id, ct);
        var content = await service.Content(ct, true);
        // A "progress" purpose picks Analyst even when a task is named; otherwise General without
        // a task and Tutor with one.
        var role = request.Purpose == "progress" ? "Analyst"
            : request.TaskId == Guid.Empty ? "General" : "Tutor";
        // Weaknesses, at most 6, are only gathered for questions without a task. The context
        // window falls back to 32768 tokens when there is no policy.
        var context = IeltsContextBuilder.Build(role, request, settings,
            report, content, recentMessages, notes, state.Profile.Revision,
            aiPolicy?.ContextWindowTokens ?? 32768,
            await service.ConversationSummary(actor, id, conversation, ct), task is null ? await service.WeaknessesFor(state, ct, 6) : null);
        // The learner's own answers to the named task, over all attempts in order, are attached
        // together with the built context.
        request = request with { Answers = state.Attempts.Where(a => a.TaskId == request.TaskId.ToString()).SelectMany(a => a.Answers).ToArray(), Context = context };
        // A progress question with no task open, while the AI is not connected, is
        // answered from the saved report when there is one; otherwise the assistant
        // in use answers.
        AssistantReply reply;
        LearnerReportSnapshot? offline = null;
        // An offline progress answer is tried only without a task: either the purpose is
        // "progress" or the offline assistant recognizes a progress question in the text. The
        // report is asked for in its offline form.
        if (!connected && task is null
            && (request.Purpose == "progress" || UnavailableIeltsAssistant.AsksAboutProgress(request.Text)))
            offline = await service.LearnerReport(actor, id,
                new LearnerReportFilter(null, null, null, null, null, 3), true, ct);
        // A report snapshot wins over any assistant and is sent as an "offline" reply.
        if (offline is not null)
            reply = new AssistantReply(UnavailableIeltsAssistant.OfflineProgress(offline), false, "offline");
        else
            reply = await (connected ? assistant : new UnavailableIeltsAssistant()).Answer(
                request,
                task is null
                    ? null
                    : Wire.Decode<Question>(task.ItemJson),
                report, ct);
        // An unconnected reply is named for what it is, not for why, so the composer
        // can tell "the model declined" from "there is no AI here".
        if (!connected && reply.State == "offline") reply = reply with { Reason = offlineReason };
        // "answered" includes offline replies, so those are also stored in the conversation and
        // count as teaching.
        var answered = reply.State is "complete" or "offline";
        // Note suggestions are only taken from a complete model reply and are saved separately
        // below.
        var suggestions = reply.State == "complete"
            ? reply.Notes ?? Array.Empty<NoteSuggestion>() : Array.Empty<NoteSuggestion>();
        // The reply is stamped with the operation id and falls back to the built context's
        // receipt. Proposals survive only for a complete reply in edit mode, after filtering.
        // Notes are cleared so suggestions reach the client only through the saved observations.
        reply = reply with {
            RequestId = request.OperationId,
            Context = reply.Context ?? context.Receipt,
            Proposals = reply.State == "complete" && request.Mode == "edit"
                ? SafeProposals(reply.Proposals, settings, state.Profile.Revision, actor) : null,
            Notes = null
        };
        // From here on CancellationToken.None is used, so once an answer exists its record,
        // conversation, summary and teaching are written even if the client disconnects. Only an
        // "unavailable" reply marks the operation failed; any other state completes it.
        await service.FinishAi(actor, id, request.OperationId, Wire.Encode(reply),
            reply.State == "unavailable" ? "failed" : "completed",
            answered ? reply.Text : null, conversation, CancellationToken.None,
            answered ? request.Text : null, reply.State == "complete" ? "coach" : "offline");
        // An unanswered question is logged with its state and reason; the request
        // text is never logged.
        if (reply.State != "complete")
            logger?.LogInformation("IELTS coach request {OperationId} without an AI answer: {State}/{Reason}",
                request.OperationId, reply.State, reply.Reason);
        // The summary is refreshed from the recent messages after every request that got this far,
        // answered or not.
        await service.SaveConversationSummary(actor, id, conversation, recentMessages, CancellationToken.None);
        // Each suggestion is stored with its target and evidence ids, and missing evidence becomes
        // an empty list.
        if (suggestions.Length > 0) await service.SaveAiObservations(actor, id, request.OperationId, suggestions.Select(n => (n.Text, n.TargetId, n.EvidenceIds ?? Array.Empty<string>())), CancellationToken.None);
        if (answered) {
            // An open task attributes teaching to its own targets; otherwise the
            // topics the context matched the question to. Either way teaching
            // is recorded only once the answer arrived.
            var taught = task is null
                ? IeltsContextBuilder.StrongMatches(request.Text, context.Definitions, 2).Select(r => r.Id).ToArray()
                : Wire.Decode<Question>(task.ItemJson).Parts.SelectMany(p => p.Units)
                    .SelectMany(u => u.Targets).Select(t => t.Id).ToArray();
            // Recorded ids are the task's unit targets, or the strongest matches (at most 2)
            // between the question text and the context definitions.
            await service.RecordTeaching(actor, id, taught, CancellationToken.None);
        }
        // The response is the stored reply as the service returns it after binding proposals to a
        // revision, not the local reply object.
        return Ok(Wire.Decode<AssistantReply>(await service.BindProposalRevision(actor, id, request.OperationId, CancellationToken.None)));
    }

    // A refusal in the same structured answer the controller returns everywhere
    // else. Nothing saved, nothing sent, nothing to undo.
    private AssistantReply Unsaved(string text, string state, string? reason, string operationId) {
        // Logged per reason, so support can tell "no AI connected", "task not
        // attempted" and an open task apart from the log alone.
        logger?.LogInformation("IELTS coach request {OperationId} not answered: {State}/{Reason}", operationId, state, reason);
        // The request id is the client's operation id, so the client can match the refusal to its
        // request even though no record exists.
        return new AssistantReply(text, false, state, operationId, null, Reason: reason);
    }

    /// <summary>
    /// Filters the model's proposals: only the first 3 are considered, and any kind other than
    /// "settings", "note" or "content" is dropped. The result is always an array, empty when
    /// proposals is null.
    /// </summary>
    private static CoachProposal[]? SafeProposals(CoachProposal[]? proposals, ProfileSettings settings, long revision, Actor actor) {
        var result = new List<CoachProposal>();
        foreach (var proposal in proposals?.Take(3) ?? Array.Empty<CoachProposal>())
            if (proposal.Kind == "settings" && proposal.Payload.ValueKind == JsonValueKind.Object) {
                // A settings proposal starts from the current settings and takes over only three
                // checked fields; any other property is ignored. For example
                // {"sessionMinutes":15,"goal":"Band 7"} keeps the current minutes, because only 10
                // or 20 pass, and sets the goal.
                var next = settings;
                if (proposal.Payload.TryGetProperty("sessionMinutes", out var m) && m.ValueKind == JsonValueKind.Number
                    && m.TryGetInt32(out var minutes) && minutes is 10 or 20) next = next with { SessionMinutes = minutes };
                if (proposal.Payload.TryGetProperty("goal", out var g) && g.ValueKind == JsonValueKind.String
                    && g.GetString() is { Length: > 0 and <= 1000 } goal) next = next with { Goal = goal };
                if (proposal.Payload.TryGetProperty("language", out var l) && l.ValueKind == JsonValueKind.String &&
                    l.GetString() is "en" or "tr") next = next with { Language = l.GetString()! };
                // The payload is replaced by the whole merged settings object and pinned to the
                // profile revision the proposal was built against.
                result.Add(proposal with { Payload = JsonSerializer.SerializeToElement(next, Wire.Json), ExpectedRevision = revision });
            } else if (proposal.Kind == "note" && proposal.Payload.ValueKind == JsonValueKind.Object)
                result.Add(proposal with { ExpectedRevision = 0 });
            else if (proposal.Kind == "content" && actor.CanAuthor && proposal.Payload.ValueKind == JsonValueKind.Object)
                result.Add(proposal with { ExpectedRevision = revision });
        return result.ToArray();
    }
    [HttpPost("api/profiles/{id:guid}/grade")]
    public async Task<IActionResult> Grade(Guid id, [FromBody] GradeRequest request, CancellationToken ct) {
        // 404 when the profile cannot be read.
        var actor = await access.Current(ct); var state = await service.Read(actor, id, ct); if (state is null) return NotFound();
        if (!Guid.TryParse(request.OperationId, out _)) return BadRequest(new { error = "A GUID operation identity is required." });
        // The fingerprint covers only caller, profile and attempt, so a replay with a different
        // expected revision still matches.
        var hash = Wire.Hash(Wire.Encode(new { actor = actor.Id, id, request.AttemptId, version = "grade-v2" }));
        var existing = await service.AiRequest(actor, id, request.OperationId, ct);
        // An operation id reused for a different attempt gives 409. A finished one returns its
        // stored result as saved, and one still running returns its state and id.
        if (existing is not null) return existing.Hash != hash
            ? Conflict() : existing.ReplyJson is not null
                ? Ok(JsonDocument.Parse(existing.ReplyJson).RootElement.Clone())
                : Ok(new { existing.State, existing.Id });
        // The stored answer stays pending when no assistant is configured or cloud assistance is
        // off; no record is started in either case.
        if (!assistant.Available) return BadRequest(new { error = "AI is not configured; the saved answer remains pending." });
        if (!Wire.Decode<ProfileSettings>(state.Profile.SettingsJson).AllowCloudAssistance)
            return BadRequest(new { error = "Enable cloud assistance first." });
        // An unknown attempt id gives 404.
        var attempt = state.Attempts.SingleOrDefault(a => a.Id == request.AttemptId); if (attempt is null) return NotFound();
        // Single requires exactly one assessment for the attempt.
        var assessment = state.Assessments.Single(a => a.AttemptId == attempt.Id);
        // An assessment whose units are all already accepted goes through the correction workflow,
        // not through AI grading.
        if (assessment.Units.All(u => u.State == "accepted")) return BadRequest(new { error = "Use the correction workflow for an already accepted assessment." });
        // The claim is recorded in the "general" conversation, like the other non-coach AI
        // operations here.
        var begun = await service.BeginAi(actor,id,request.OperationId,"grade",hash,null,"general",ct);
        if (!begun.Ok) return Conflict(begun);
        // An operation already claimed returns its state and id instead of grading twice.
        if (begun.Code != "started") return Ok(new { begun.Value.State, begun.Value.Id });
        // Target definitions are looked up and attached only when the stored question lacks them,
        // for the grader's use; the saved attempt is not changed.
        if (attempt.Question.TargetDefinitions is null) attempt=attempt with {Question = attempt.Question with {TargetDefinitions = await service.TargetDefinitions(attempt.Question, ct)}};
        var judged=await assistant.Grade(attempt,ct);
        // A failed judgment is stored as a failed operation and returned as a 400, and nothing is
        // applied to the assessment.
        if(!judged.Ok){ await service.FinishAi(actor,id,request.OperationId,Wire.Encode(judged),"failed",null,"general",CancellationToken.None,null,"coach"); return BadRequest(judged); }
        // The grading identity is derived from the operation identity, so a retry of the same
        // operation reaches ApplyUnitAssessment with the same id. The first 16 of SHA-256's 32 bytes fill
        // exactly one Guid. Another operation id gives a different grading id.
        var grading=new Guid(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(request.OperationId+":grade"))[..16]).ToString();
        // Both the profile revision the client expects and the assessment revision read above must
        // still hold, or the service reports a conflict.
        var result=await service.ApplyUnitAssessment(actor,grading,attempt.Id,id,request.ExpectedRevision,assessment.Revision,judged.Value,CancellationToken.None);
        await service.FinishAi(actor,id,request.OperationId,Wire.Encode(result),result.Ok?"completed":"failed",null,"general",CancellationToken.None,null,"coach");
        // Notes and the score board are only refreshed after a successful apply. The null consent
        // means the board is updated only when the learner has opted in.
        if(result.Ok) await service.RefreshLearningNotes(actor,id,CancellationToken.None);
        if(result.Ok) await UpdateScoreBoard(actor,id,null,CancellationToken.None);
        // A "conflict" code becomes 409 and any other failure 400.
        return result.Ok?Ok(result.Value):StatusCode(result.Code=="conflict"?409:400,result);
    }

    // The optional leaderboard is a derived aggregate, never the learning source.
    private bool BoardAvailable() {
        // Treats a null board or any exception from its availability check as unavailable, so
        // board trouble never fails a learner request.
        try { return scoreBoard?.Available ?? false; } catch (Exception e) {
            logger?.LogWarning(e, "The IELTS score board did not report whether it is available; treating it as unavailable."); return false; }
    }

    /// <summary>
    /// null when the profile cannot be read, otherwise the profile's public leaderboard setting.
    /// </summary>
    private async Task<bool?> Consent(Actor actor, Guid id, CancellationToken ct) {
        var state = await service.Read(actor, id, ct);
        return state is null ? null : Wire.Decode<ProfileSettings>(state.Profile.SettingsJson).PublicLeaderboard;
    }

    private async Task UpdateScoreBoard(Actor actor, Guid id, bool? consentBefore, CancellationToken ct) {
        // Without a board service nothing is done.
        if (scoreBoard is null) return;
        try {
            if (!BoardAvailable()) return;
            var consent = await Consent(actor, id, ct);
            if (consent is null) return;
            // Without an earlier consent (any action other than settings), the board is touched
            // only when consent is on. With an earlier consent (a settings change), only a change
            // of consent acts: on to off withdraws, off to on publishes, and an unchanged value
            // does nothing.
            if (consentBefore is not null ? consent == consentBefore : consent == false) return;
            // Totals are computed in offline form when no assistant is configured, the same flag
            // the reports use; null skips the update.
            var totals = await service.ScoreTotals(actor, id, !assistant.Available, ct);
            if (totals is null) return;
            var (profile, learner, fullSessions) = totals.Value;
            var owner = new IeltsScoreOwner(profile.Id, profile.OwnerId, profile.Name);
            // Withdrawal and publication are keyed by profile id, owner id and name; publication
            // sends practice days, correct answers, best day streak, full sessions and points
            // known.
            if (consent == false) await scoreBoard.Withdraw(owner, ct);
            else await scoreBoard.Publish(owner, new IeltsScoreSnapshot(learner.PracticeDays, learner.CorrectAnswers,
                learner.BestDayStreak, fullSessions, learner.PointsKnown), ct);
        } catch (Exception e) { logger?.LogWarning(e, "The IELTS score board could not be updated for profile {ProfileId}; the learner's save is unaffected.", id); }
    }

    [HttpGet("api/profiles/{id:guid}/tasks/{taskId:guid}")]
    public async Task<IActionResult> HistoryTask(Guid id, Guid taskId, CancellationToken ct) {
        // 404 when the profile or the task cannot be read.
        var actor = await access.Current(ct); var state = await service.Read(actor, id, ct); if (state is null) return NotFound();
        var task = await service.TaskById(actor, id, taskId, ct);
        if (task is null) return NotFound();
        var repairs = Repairs(state);
        // The task view is built first and serialized to a mutable JSON object so that the full
        // attempt and assessment lists can be added to it.
        var item = JsonSerializer.SerializeToNode(TaskView(task, state, repairs), Wire.Json)!.AsObject();
        var attempts = state.Attempts.Where(a => a.TaskId == taskId.ToString()).ToArray();
        item["attempts"] = JsonSerializer.SerializeToNode(attempts.Select(a => new { a.Id, a.TaskId, a.SessionId, a.Answers, a.SubmittedAt, a.Exposures, a.Mode, a.RepairOf }), Wire.Json);
        // Explanations are replaced under the same open-or-held rule as History, and judgments are
        // kept.
        item["assessments"] = JsonSerializer.SerializeToNode(state.Assessments.Where(a => attempts.Any(x => x.Id == a.AttemptId)).Select(a =>
            task.State is "attempt" or "paused" or "parked" || HeldSession(task, state)
            ? a with { Units = a.Units.Select(u => u with { Explanation = "Finish the assessment before opening explanations." }).ToArray() }
            : a), Wire.Json);
        return Ok(item);
    }
    [HttpGet("api/profiles/{id:guid}/assessment-sessions")]
    public async Task<IActionResult> AssessmentSessions(Guid id, CancellationToken ct) {
        var actor = await access.Current(ct);
        var state = await service.Read(actor, id, ct);
        if (state is null) return NotFound();
        var content = await service.Content(ct, true);
        // Only exam and checkpoint attempts are compared, grouped by session and mode, so a
        // session holding both modes yields two entries.
        var comparable = state.Attempts.Where(a => a.Mode is LearningMode.Exam or LearningMode.Checkpoint)
            .GroupBy(a => new { a.SessionId, a.Mode }).Select(g => {
                var tasks = g.GroupBy(a => a.TaskId).Select(task => {
                    var question = task.First().Question;
                    // A task's score uses the units of its non-excluded assessments and the
                    // exposures of all its attempts.
                    var judgments = state.Assessments.Where(x => task.Any(a => a.Id == x.AttemptId) && !x.Excluded).SelectMany(x => x.Units).ToArray();
                    var score = AssessmentEngine.Score(question, judgments, task.SelectMany(a => a.Exposures).ToArray());
                    return new { task = task.Key, formTaskId = question.Id, formTaskVersion = question.Version,
                        title = question.Title, score, late = task.Any(a => a.TimedOut) };
                }).ToArray();
                // The form is the first content form that lists any question answered in the
                // session; none is found when no form lists one.
                var form = content.Forms.FirstOrDefault(f => g.Any(a => f.ItemIds.Contains(a.Question.Id)));
                var targetIds = g.SelectMany(a => a.Question.Parts).SelectMany(p => p.Units).SelectMany(u => u.Targets)
                    .Select(t => t.Id).Distinct().ToArray();
                var benchmark = g.Any(a => a.Question.Role == "benchmark");
                // The expected item count is the form's item count, else 3 for a benchmark
                // session, else the number of tasks answered. For example a benchmark with 2
                // answered tasks and no form expects 3, so it cannot be complete.
                var expectedItems = form?.ItemIds.Length ?? (benchmark ? 3 : tasks.Length);
                // A session is complete only when every expected item was answered, each score is
                // complete and no task timed out.
                var blueprintComplete = tasks.Length == expectedItems && tasks.All(t => t.score.Complete && !t.late);
                return new { sessionId = g.Key.SessionId, mode = g.Key.Mode,
                    formVersion = form?.Id ?? (benchmark ? "reading-benchmark-v1" : null),
                    startedAt = g.Min(a => a.SubmittedAt), completedAt = g.Max(a => a.SubmittedAt),
                    activeSeconds = g.Sum(a => a.ActiveSeconds), itemsDelivered = expectedItems,
                    itemsCompleted = tasks.Count(t => t.score.Complete), complete = blueprintComplete,
                    scorePercent = blueprintComplete ? 20 * tasks.Average(t => t.score.Quality) : null,
                    tasks, targetIds,
                    untestedTargetIds = content.Records
                        .Where(r => r.Kind is RecordKind.Technique or RecordKind.Rule or RecordKind.Word)
                        .Select(r => r.Id).Except(targetIds).ToArray()
                };
            }).ToArray();
        // The trend compares the two most recent complete checkpoints by start time, and stays
        // null until there are two.
        var completeCheckpoints = comparable.Where(static s => s.complete && s.mode == LearningMode.Checkpoint)
            .OrderBy(static s => s.startedAt).TakeLast(2).ToArray();
        var trend = completeCheckpoints.Length == 2 ? Statistics.CompareCheckpoints(
            state.Evidence.Where(e => e.SessionId == completeCheckpoints[0].sessionId),
            state.Evidence.Where(e => e.SessionId == completeCheckpoints[1].sessionId)) : null;
        return Ok(new { schema = "ielts.checkpoint.v1", exportedAt = service.Now, sessions = comparable, trend,
            notes = new[] { "Editorially matched forms are not psychometrically equivalent.", "Compare identical blueprint, target versions, assistance and timing conditions.", "These checks measure sampled performance; they neither imply an IELTS band nor reset review dates." } });
    }
    [HttpGet("api/profiles/{id:guid}/report")]
    public async Task<IActionResult> Report(Guid id, [FromQuery] ReportFilter filters, CancellationToken ct) {
        var state = await service.Read(await access.Current(ct), id, ct); if (state is null) return NotFound();
        // The report's pending count is the number of assessments with any unit still pending.
        return Ok(Statistics.Report(state.Evidence, filters, service.Now, state.Assessments.Count(a => a.Units.Any(u => u.State == "pending"))));
    }
    [HttpGet("api/profiles/{id:guid}/comparison")]
    public async Task<IActionResult> Comparison(Guid id, [FromQuery] ReportFilter filters, CancellationToken ct) {
        var state = await service.Read(await access.Current(ct), id, ct); if (state is null) return NotFound();
        // Filtered evidence is split into two windows of TrendWindowDays each: the earlier one
        // runs from two windows before now up to, but not including, the cutoff; the recent one
        // runs from the cutoff to now inclusive. The policy's fixed seed and the profile's minimum
        // change are passed to the comparison.
        var evidence = Statistics.Filter(state.Evidence, filters); var cutoff = service.Now.AddDays(-IeltsLearningPolicy.TrendWindowDays);
        return Ok(Statistics.Compare(evidence.Where(e => e.At >= cutoff.AddDays(-IeltsLearningPolicy.TrendWindowDays) && e.At < cutoff), evidence.Where(e => e.At >= cutoff && e.At <= service.Now), IeltsLearningPolicy.BootstrapSeed, Wire.Decode<ProfileSettings>(state.Profile.SettingsJson).TrendMinimumChange));
    }
    [HttpGet("api/profiles/{id:guid}/backup")]
    public async Task<IActionResult> Backup(Guid id, CancellationToken ct) {
        ProfileBackup? backup;
        // An InvalidDataException from the service becomes a 400 with its message.
        try { backup = await service.Backup(await access.Current(ct), id, ct); }
        catch (InvalidDataException e) {
            return BadRequest(new { error = e.Message });
        }
        // The backup is sent as a UTF-8 JSON download named with the profile id in 32 hex digits
        // without hyphens.
        return backup is null ? NotFound() : File(System.Text.Encoding.UTF8.GetBytes(Wire.Encode(backup)), "application/json", $"ielts-profile-{id:N}.json");
    }
    [HttpPost("api/restore-backup")]
    [RequestSizeLimit(64_000_000)]
    public async Task<IActionResult> Restore([FromBody] RestoreRequest request, CancellationToken ct) {
        // The restore is not tied to a route profile; the service creates it for the caller under
        // the given name and operation id, and any failure is returned as 400.
        if (!Guid.TryParse(request.OperationId, out _)) return BadRequest(new { error = "A GUID operation identity is required." });
        var result = await service.RestoreAsync(request.Backup, request.Name, await access.Current(ct), request.OperationId, ct);
        return result.Ok ? Ok(result.Value) : BadRequest(result);
    }
    [HttpGet("api/content/export")]
    public async Task<IActionResult> Export(CancellationToken ct) {
        var actor = await access.Current(ct);
        // Non-authors get Forbid(), which the authentication handler turns into its forbidden
        // response.
        if (!actor.CanAuthor) return Forbid();
        // The export is recorded as author exposure, with no profile, before the file is sent.
        await service.RecordAuthorExposure(actor, null, ct);
        return File(System.Text.Encoding.UTF8.GetBytes(Wire.Encode(await service.Content(ct, false))), "application/json", "ielts-curriculum.json");
    }

    [HttpPost("api/content/preview")]
    [RequestSizeLimit(32_000_000)]
    public async Task<IActionResult> Preview([FromBody] JsonElement document, CancellationToken ct) {
        if (!(await access.Current(ct)).CanAuthor) return Forbid();
        // Import decoding errors become a 400 naming the JSON path of the offending field.
        try { return Ok(await service.PreviewAsync(Wire.DecodeImport<ContentBundle>(document.GetRawText()), ct)); }
        catch (JsonException e) { return BadRequest(new { error = "Unsupported or invalid package field: " + e.Path }); }
    }
    [HttpGet("api/content/builtin")]
    public async Task<IActionResult> Builtin(CancellationToken ct) {
        var actor = await access.Current(ct);
        if (!actor.CanAuthor) return Forbid();
        await service.RecordAuthorExposure(actor, null, ct);
        // The built-in catalogue is loaded again for download after the author exposure is
        // recorded.
        var bundle = SeedCatalogue.Load();
        return File(System.Text.Encoding.UTF8.GetBytes(Wire.Encode(bundle)), "application/json", "ielts-built-in-content-review.json");
    }
    [HttpGet("api/content/schema")]
    public IActionResult Schema() => Ok(Wire.ImportJson.GetJsonSchemaAsNode(typeof(ContentBundle)));

    [HttpGet("api/content/history/{id}")]
    public async Task<IActionResult> ContentHistory(string id, CancellationToken ct) {
        var actor = await access.Current(ct);
        // Authors only; other callers get Forbid().
        return !actor.CanAuthor ? Forbid() : Ok(await service.ContentHistory(actor, id, ct));
    }
    [HttpPost("api/profiles/{id:guid}/authoring")]
    public async Task<IActionResult> Authoring(Guid id, [FromBody] AuthoringRequest request, CancellationToken ct) {
        var actor = await access.Current(ct);
        // Authors only, on a profile they can read, with cloud assistance on, since drafting sends
        // the prompt to the provider.
        if (!actor.CanAuthor) return Forbid();
        var profile = await service.Read(actor, id, ct);
        if (profile is null) return NotFound();
        if (!Wire.Decode<ProfileSettings>(profile.Profile.SettingsJson).AllowCloudAssistance)
            return BadRequest(new { error = "Enable cloud assistance before requesting provider-based drafting." });
        // A request without an operation id gets a fresh one, so it can never be recognized as a
        // replay.
        var op = request.OperationId ?? Guid.NewGuid().ToString();
        var hash = Wire.Hash(Wire.Encode(new { actor = actor.Id, id, request.Prompt, request.Route, request.TargetId, request.AuthoringNotes, version = "authoring-v2" }));
        var begun = await service.BeginAi(actor, id, op, "authoring", hash, null, "general", ct);
        if (!begun.Ok) return Conflict(begun);
        // A replay returns the operation id and state while it is running, or the stored JSON once
        // finished: 200 when the stored state is "completed", otherwise 400.
        if (begun.Code != "started") return begun.Value.ReplyJson is null
            ? Ok(new { operationId = op, state = begun.Value.State }) : StatusCode(begun.Value.State == "completed" ? 200 : 400, JsonDocument.Parse(begun.Value.ReplyJson).RootElement.Clone());
        var result = await assistant.Draft(request, await service.Content(ct, false), ct);
        // Author exposure is recorded only when a draft actually came back.
        if (result.Ok) await service.RecordAuthorExposure(actor, id, CancellationToken.None);
        // A success stores the draft itself and a failure stores the whole failed result.
        await service.FinishAi(actor, id, op, Wire.Encode(result.Ok ? result.Value : result), result.Ok ? "completed" : "failed", null, "general", CancellationToken.None, null, "coach");
        return result.Ok ? Ok(result.Value) : BadRequest(result);
    }

    [HttpPost("api/profiles/{id:guid}/package")]
    public async Task<IActionResult> ApplyPackage(Guid id, [FromBody] JsonElement document, CancellationToken ct) {
        try {
            // The body must be a JSON object with a string "type".
            if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String)
                return BadRequest(new { error = "A package type is required." });
            var name = type.GetString();
            Command command;
            if (name == "configuration") {
                var package = Wire.DecodeImport<ConfigurationPackage>(document.GetRawText());
                // Both package kinds must have schema version 1 and name the profile in the route.
                if (package.SchemaVersion != 1 || package.ProfileId != id) return BadRequest(new { error = "Profile or schema mismatch." });
                // The package becomes an ordinary settings or correction command with the
                // package's operation id and expected revision.
                command = new(package.OperationId, package.ExpectedRevision, "settings", Wire.Encode(package.Settings));
            } else if (name == "personal-correction") {
                var package = Wire.DecodeImport<PersonalCorrectionPackage>(document.GetRawText());
                if (package.SchemaVersion != 1 || package.ProfileId != id) return BadRequest(new { error = "Profile or schema mismatch." });
                command = new(package.OperationId, package.ExpectedRevision, "correct", Wire.Encode(package.Correction));
            } else return BadRequest(new { error = "Use the separate curriculum or profile-backup workflow for this package type." });
            // Calls the Command action directly, so the open-task handling, notes refresh and
            // score board update apply the same way.
            return await Command(id, command, ct);
        } catch (JsonException e) { return BadRequest(new { error = "Unsupported or invalid package field: " + e.Path }); }
    }
    /// <summary>
    /// Body of CreateProfile; SoundKey is optional.
    /// </summary>
    public record NameRequest(string Name, string OperationId, string? SoundKey = null);
    public sealed record ReviewerRequest(string UserName);
    public record GradeRequest(string AttemptId, string OperationId, long ExpectedRevision);
    public record RestoreRequest(string Name, ProfileBackup Backup, string OperationId);
    /// <summary>
    /// Payload of "repair" events, grouped per task by Repairs.
    /// </summary>
    public sealed record RepairRecord(Guid TaskId, string RepairOf, Dictionary<string, string> Answers, DateTimeOffset At);
    /// <summary>
    /// Only the Id is read back from a command result's data.
    /// </summary>
    private sealed record TaskReference(Guid Id);
    /// <summary>
    /// Payload of "help" events; only the task id and the exposed asset id are used.
    /// </summary>
    private sealed record OpenedHelp(string TaskId, Exposure Exposure);

    /// <summary>
    /// Round-trips the command's help data through the wire format as a help asset and returns only
    /// a chosen subset: id, kind, text, exposes, the free flag (null counts as false) and each
    /// choice's id and text. Any other field is left out.
    /// </summary>
    public static object SafeHelp(object data) {
        var asset = Wire.Decode<HelpAsset>(Wire.Encode(data));
        return new { asset.Id, asset.Kind, asset.Text, asset.Exposes, free = asset.Free == true,
            choices = asset.Choices?.Select(c => new { c.Id, c.Text }) };
    }

    /// <summary>
    /// Item summaries carry metadata and their distinct target ids but no passages or parts;
    /// lessons and forms are passed whole.
    /// </summary>
    private static object CatalogueView(ContentBundle b) => new {
        baseContentHash = b.BaseHash,
        lessons = b.Records,
        items = b.Items.Select(q => new { q.Id, q.Version, q.Title, q.Topic, q.Difficulty, q.Format, q.Role, q.Status, q.Minutes, q.Review,
            targetIds = q.Parts.SelectMany(p => p.Units).SelectMany(u => u.Targets).Select(t => t.Id).Distinct() }),
        forms = b.Forms
    };

    /// <summary>
    /// Every "repair" event is decoded and grouped by task; looking up a task with no repairs gives
    /// an empty sequence.
    /// </summary>
    private static ILookup<Guid, RepairRecord> Repairs(ProfileProjection state) => state.Events
        .Where(static e => e.Kind == "repair").Select(static e => Wire.Decode<RepairRecord>(e.Payload)).ToLookup(r => r.TaskId);

    private static object TaskView(IeltsTask t, ProfileProjection state, ILookup<Guid, RepairRecord> repairs) {
        var q = Wire.Decode<Question>(t.ItemJson);
        // Review material opens only once the task is in review, done or history and its session
        // is not held. It gates target contexts, internal feedback and evidence, learner feedback,
        // unit targets and the score.
        var review = t.State is "review" or "done" or "history" && !HeldSession(t, state);
        var attempts = state.Attempts.Where(a => a.TaskId == t.Id.ToString()).ToArray();
        var assessments = state.Assessments.Where(a => attempts.Any(x => x.Id == a.AttemptId) && !a.Excluded).SelectMany(a => a.Units).ToArray();
        // Self-checks are read only during review; the last one for each attempt wins.
        var checks = review ? state.Events.Where(e => e.Kind == "self-checked").Select(e => Wire.Decode<SelfCheck>(e.Payload)).Where(c => attempts.Any(a => a.Id == c.AttemptId)).GroupBy(c => c.AttemptId).ToDictionary(g => g.Key, g => g.Last()) : new Dictionary<string, SelfCheck>();
        // Ids of help assets the learner already opened on this task, compared ordinally.
        var opened = state.Events.Where(e => e.Kind == "help").Select(e => Wire.Decode<OpenedHelp>(e.Payload)).Where(h => h.TaskId == t.Id.ToString()).Select(h => h.Exposure.AssetId).ToHashSet(StringComparer.Ordinal);
        return new { t.Id, t.ProfileId, t.SessionId, t.State, t.Mode, t.FormId, t.OpenedAt, t.Revision, t.DraftJson, t.SelectionJson,
            studySwitchBack = IeltsService.StudySwitchBack(t, state).Item1,
            repairs = repairs[t.Id].Select(r => new { r.RepairOf, r.Answers, r.At }),
            item = new { q.Id, q.Version, q.Title, passageTitle = TaskContext.ForLearner(q), q.Topic, q.Format, passage = q.Passage, sourceData = q.SourceData, q.Minutes, q.Status, q.Turkish,
                hasSounds = t.ItemJson.Contains("[[ipa:", StringComparison.Ordinal),
                targetContexts = review ? (q.TargetDefinitions ?? Array.Empty<CatalogueRecord>()).Select(r => new { r.Id, r.Kind, r.Title, r.ScopeVersion }).ToArray() : null,
                parts = q.Parts.Select(p => new { p.Id, p.Prompt, p.ResponseKind, p.Options,
                    solved = attempts.Any(a => a.Answers.Any(x => x.PartId == p.Id)),
                    internalFeedback = review ? AnswerFeedback.ForLearner(p.Explanation) : null,
                    internalEvidence = review ? p.Evidence : null,
                    learnerFeedback = ((Func<PartFeedback?>)(() => {
                        if (!review) return null;
                        // Feedback uses the last attempt that answered the part, its last answer
                        // to that part, and the units of its first non-excluded assessment, or
                        // none.
                        var attempt = attempts.LastOrDefault(a => a.Answers.Any(x => x.PartId == p.Id));
                        UnitJudgment[] judgments = attempt is null
                            ? [] : state.Assessments.FirstOrDefault(g => g.AttemptId == attempt.Id && !g.Excluded)?.Units ?? [];
                        return AnswerFeedback.For(q, p, attempt?.Id, attempt?.Answers.Last(x => x.PartId == p.Id).Text,
                            judgments, attempt is null ? null : checks.GetValueOrDefault(attempt.Id));
                    }))(),
                    units = p.Units.Select(u => new { u.Id, u.Weight, targets = review ? u.Targets : null }),
                    help = ((Func<IEnumerable<HelpAsset>>)(() => {
                        // Reviewed help is shown whenever a part has any. Otherwise exams and
                        // checkpoints show none, and other modes show at most the first generated
                        // hint.
                        if (p.Help.Any(h => h.Reviewed)) return p.Help.Where(h => h.Reviewed);
                        if (t.Mode is "exam" or "checkpoint") return [];
                        var first = AnswerFeedback.FirstHint(q, p);
                        return first is null ? [] : [first];
                    }))().Select(h => new { h.Id, h.Kind,
                        covered = h.Kind == HelpKind.Hint && h.Free != true && t.Mode is not ("study" or "comfort") ? 1 : 0,
                        free = h.Free == true, exposed = opened.Contains(h.Id), h.Exposes }).OrderBy(h => h.free ? 0 : 1) }) },
            score = review ? AssessmentEngine.Score(q, assessments, attempts.SelectMany(a => a.Exposures).ToArray()) : null };
    }

    /// <summary>
    /// Only tasks from a form can be held, and only until a "session-ended" event carries their
    /// session id; tasks without a form never are.
    /// </summary>
    private static bool HeldSession(IeltsTask task, ProfileProjection state) => task.FormId is not null &&
        !state.Events.Any(e => e.Kind == "session-ended" && Wire.Decode<string>(e.Payload) == task.SessionId);

    // Sound-notation substitution tables, keyed on the content hash and sizes so an
    // edited or switched catalogue never reuses a stale table.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,
        Dictionary<string, string>> SoundTables = new();

    // The table covers every word the learner can be shown: the content's learner
    // texts, the tutorials' lines and the notation guide's examples.
    private static Dictionary<string, string> Sounds(ContentBundle content) =>
        SoundTables.GetOrAdd(content.BaseHash + ":" + content.Items.Length + ":" + content.Records.Length,
            _ => SoundNotation.Table(string.Join('\n', ContentValidator.LearnerTexts(content)
                .Concat(IeltsTutorials.Notes.SelectMany(n => n.Lines))
                .Concat(SoundNotation.Guide.Select(g => g.Example))), "tr"));

    /// <summary>
    /// Serves the single-page shell; data comes from the API routes.
    /// </summary>
    [HttpGet("")] public IActionResult Index() => View("~/Views/Ielts/Index.cshtml");
    [HttpGet("api/bootstrap")] public async Task<IActionResult> Bootstrap(CancellationToken ct) {
        var actor = await access.Current(ct);
        // Seeding runs on every bootstrap before the content is read, so the catalogue in the
        // response already includes the upgrade.
        var seedUpgrade = await service.SeedContentAsync(SeedCatalogue.Load(), ct);
        var content = await service.Content(ct, true);
        // Combines profiles, catalogue summary, sound table and notation guide with AI settings;
        // policy values fall back to the same defaults as elsewhere. The capability manifest lists
        // the supported commands, AI routes and package types, and the board's availability.
        return Ok(new {
            seedUpgrade, profiles = await service.Profiles(actor, ct),
            content = CatalogueView(content),
            sounds = Sounds(content),
            shareAvailable = reviewers?.Available ?? false,
            soundExamples = SoundNotation.Guide.Select(g => new { g.Sound, g.Tr, g.Example, g.Note }),
            modelPresets = aiPolicy?.Models ?? IeltsAiModels.Presets,
            ai = new { available = assistant.Available, monthlyBudgetUsd = aiPolicy?.Budget.MonthlyBudgetUsd ?? 4m, sessionBudgetUsd = aiPolicy?.Budget.SessionBudgetUsd ?? 1m, contextWindow = aiPolicy?.ContextWindowTokens ?? 32768, officialPricingUrl = IeltsAiModels.PriceSource },
            capabilities = new CapabilityManifest(actor.Local, actor.CanCorrect, actor.CanAuthor, assistant.Available, ["open-task", "skip-task", "resume-task", "draft", "help", "submit", "close-task", "correct", "settings", "wallet", "checkpoint", "restore-plan", "note", "self-check", "import-content", "chat", "tutorial", "tutorials-reset"], ["direct", "one-prompt", "authoring-and-processor"], ["curriculum-batch", "configuration", "personal-correction", "profile-backup"], BoardAvailable()), service.Now
        }); }
    [HttpPost("api/profiles")] public async Task<IActionResult> CreateProfile([FromBody] NameRequest request, CancellationToken ct) {
        // Names must be 1..120 characters and not blank, and the operation id must be a GUID.
        if (string.IsNullOrWhiteSpace(request.Name) || request.Name.Length > 120) return BadRequest(new { error = "Use a name of 1–120 characters." });
        if (!Guid.TryParse(request.OperationId, out _)) return BadRequest(new { error = "A GUID operation identity is required." });
        // An ArgumentException from the service becomes a 409 with its message.
        try { return Ok(await service.CreateProfile(await access.Current(ct), request.Name, ct, request.OperationId, request.SoundKey)); }
        catch (ArgumentException e) { return Conflict(new { error = e.Message }); }
    }
    [HttpGet("api/profiles/{id:guid}")] public async Task<IActionResult> Profile(Guid id, CancellationToken ct, [FromQuery] int summary = 0) {
        var actor = await access.Current(ct);
        // 404 when the profile cannot be read.
        var state = await service.Read(actor, id, ct); if (state is null) return NotFound();
        var tasks = await service.Tasks(actor, id, ct);
        var repairs = Repairs(state);
        var settings = Wire.Decode<ProfileSettings>(state.Profile.SettingsJson);
        return Ok(new {
            state.Profile, state.HintBalance,
            sound = SoundNotation.KeyFor(settings), tutorials = IeltsTutorials.View(state.Events, settings, ShowAllTutorials),
            session = service.SessionClockFor(state, tasks),
            attempts = state.Attempts.TakeLast(summary == 1 ? 100 : state.Attempts.Length).Select(a => new { a.Id, a.TaskId, a.SessionId, a.Answers, a.SubmittedAt, a.Exposures, a.Mode, a.RepairOf }),
            assessments = state.Assessments.Where(a => summary != 1 || state.Attempts.TakeLast(100).Any(x => x.Id == a.AttemptId)).Select(a => {
                // Explanations stay hidden while the attempt's task is still open or
                // its exam session has not ended.
                if (!state.Attempts.Any(x => x.Id == a.AttemptId && tasks.Any(t => t.Id.ToString() == x.TaskId &&
                        (t.State is "attempt" or "paused" or "parked" || HeldSession(t, state)))))
                    return a;
                return a with { Units = a.Units.Select(u => u with
                    { Explanation = "Submit the remaining parts to open the explanation." }).ToArray() };
            }),
            reviews = state.Reviews, tasks = tasks.Select(t => TaskView(t, state, repairs)),
            checkpoints = await service.Checkpoints(actor, id, ct),
            // Saved notes and manual estimates, rendered separately from the
            // assistant's messages.
            notes = state.Events.Where(e => e.Kind == "note")
                .TakeLast(100).Select(DatedEvent),
            manualEstimates = state.Events.Where(e => e.Kind == "manual-estimate")
                .Select(e => Wire.Decode<ManualEstimate>(e.Payload)),
            messages = state.Events.Where(e => e.Kind is "chat" or "assistant")
                .TakeLast(100).Select(DatedEvent),
            hintsUsed = new { exercises = state.Attempts.Where(a => a.Mode != LearningMode.Comfort).Select(a => a.TaskId).Distinct().Count(), days = state.Attempts.Where(a => a.Mode != LearningMode.Comfort).Select(a => a.LocalDay).Distinct().Count() },
            hasAuthorExposure = state.Events.Any(e => e.Kind == "author-preview"),
            pendingJudgments = state.Assessments.Count(a => a.Units.Any(u => u.State == "pending"))
        }); }
    [HttpPost("api/profiles/{id:guid}/commands")]
    [RequestSizeLimit(32_000_000)]
    public async Task<IActionResult> Command(Guid id, [FromBody] Command request, CancellationToken ct) {
        var actor = await access.Current(ct);
        // Only an open-task command is inspected before being applied; a payload that fails import
        // decoding gives a 400.
        if (request.Action == "open-task") try {
            var open = Wire.DecodeImport<OpenTaskRequest>(request.Payload);
            var state = await service.Read(actor, id, ct);
            // An open-ended daily selection is limited to objective items when AI grading cannot
            // run: no assistant, or cloud assistance off. A profile this viewer cannot read is
            // judged on assistant availability alone.
            if (open.ItemId is null && open.TargetId is null && open.Mode == LearningMode.Daily &&
                (!assistant.Available || state is not null && !Wire.Decode<ProfileSettings>(state.Profile.SettingsJson).AllowCloudAssistance))
                request = request with { Payload = Wire.Encode(open with { ObjectiveOnly = true }) };
        } catch (JsonException) { return BadRequest(new { error = "Invalid practice selection." }); }
        // Consent is read before a settings change, so UpdateScoreBoard can see whether it
        // changed.
        var consentBefore = request.Action == "settings" ? await Consent(actor, id, ct) : null;
        var result = await service.Apply(id, actor, request, ct);
        // A "forbidden" code becomes 403, "conflict" 409 and any other failure 400.
        if (!result.Ok) return StatusCode(result.Code == "forbidden" ? 403 : result.Code == "conflict" ? 409 : 400, result);
        // Notes are refreshed only after the commands that change assessments.
        if (request.Action is "submit" or "correct" or "undo-assessment")
            await service.RefreshLearningNotes(actor, id, ct);
        if (request.Action is "submit" or "correct" or "undo-assessment" or "settings") await UpdateScoreBoard(actor, id, consentBefore, ct);
        // For open and resume, the new task's id is read from the result data.
        Guid? created = request.Action is "open-task" or "resume-task" && result.Value.Data is not null
            ? Wire.Decode<TaskReference>(Wire.Encode(result.Value.Data)).Id : null;
        // Help data is narrowed through SafeHelp. Open and resume return only the task id, and
        // every other command returns no data.
        return Ok(new { result.Value.OperationId, result.Value.Revision, result.Value.Message, result.Value.Undo, taskId = created,
            data = request.Action == "help" && result.Value.Data is not null ? SafeHelp(result.Value.Data) : created is null ? null : new { taskId = created } });
    }
    [HttpGet("api/profiles/{id:guid}/reviewers")]
    public async Task<IActionResult> Reviewers(Guid id, CancellationToken ct) {
        // Owner-only; anyone else, reviewers included, gets 404.
        var (_, owned) = await Owner(id, ct);
        if (!owned) return NotFound();
        // Without a reviewers service the list is empty and "available" is false.
        return Ok(new { available = reviewers?.Available ?? false, reviewers = reviewers is null ? Array.Empty<IeltsReviewer>() : await reviewers.List(id, ct) });
    }

    [HttpPost("api/profiles/{id:guid}/reviewers")]
    public async Task<IActionResult> AddReviewer(Guid id, [FromBody] ReviewerRequest request, CancellationToken ct) {
        var (actor, owned) = await Owner(id, ct);
        if (!owned) return NotFound();
        // The username must be 1..256 characters and not blank, and a missing reviewers service is
        // refused with the same message.
        if (reviewers is null || string.IsNullOrWhiteSpace(request.UserName) || request.UserName.Length > 256)
            return BadRequest(new { error = "Enter the reviewer's username." });
        // Surrounding spaces are trimmed before the grant, and the owner's id is recorded as the
        // grantor.
        var result = await reviewers.Grant(id, actor.Id, request.UserName.Trim(), ct);
        return result.Ok ? Ok(new { reviewer = result.Value, message = result.Value.Name + " can now review this profile." }) : BadRequest(new { error = result.Error });
    }

    [HttpDelete("api/profiles/{id:guid}/reviewers/{userId}")]
    public async Task<IActionResult> RemoveReviewer(Guid id, string userId, CancellationToken ct) {
        var (_, owned) = await Owner(id, ct);
        // 404 covers a caller who is not the owner, a missing reviewers service and a revoke that
        // found nothing.
        return !owned || reviewers is null || !await reviewers.Revoke(id, userId, ct) ? NotFound() : Ok(new { message = "Reviewer access removed." });
    }

    // The owner of a profile, whether this viewer is it - and so whether an
    // owner-only control may be offered or applied at all.
    private async Task<(Actor Actor, bool Owned)> Owner(Guid id, CancellationToken ct) {
        var actor = await access.Current(ct);
        var state = await service.Read(actor, id, ct);
        // A profile the caller cannot read is never owned; otherwise ownership means the stored
        // owner id equals the caller's id.
        return (actor, state is not null && state.Profile.OwnerId == actor.Id);
    }

    /// <summary>
    /// Without tutorial options, only the tutorials due for the profile are shown.
    /// </summary>
    private bool ShowAllTutorials => tutorialOptions?.Value.ShowAll ?? false;

}
