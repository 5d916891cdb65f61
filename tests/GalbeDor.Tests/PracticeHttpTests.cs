/*
 * Exercises the practice commands of a running host over HTTP: profile creation, opening tasks in
 * each learner mode, drafts, help, submission and marking, skipping and resuming, settings and
 * records, self-check, correction and undo, content import and packages, and refusal of stale or
 * unknown commands. All facts in the class share one SignedInHost fixture, so sign-in happens once
 * before the first fact and the host is disposed after the last. Each fact therefore starts with
 * its own profile from NewProfile, so that profile data from one fact does not reach another. Most
 * steps go through host.Command with an action name and a payload. Two facts build the command
 * envelope by hand, with operationId, expectedRevision, action and payload, so they can control
 * the revision.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace GalbeDor.Tests;

/// <summary>One signed-in host shared by a test class.</summary>
public sealed class SignedInHost : IAsyncLifetime, IDisposable
{
    /// <summary>
    /// Created once per fixture instance, so every fact of a class that uses this fixture talks to
    /// the same host process.
    /// </summary>
    public HostProcess Host { get; } = new();
    /// <summary>
    /// xUnit awaits this before the first fact of the class runs, so every request is made after
    /// sign-in has finished.
    /// </summary>
    public Task InitializeAsync() => Host.SignIn();
    /// <summary>
    /// Nothing is released asynchronously; the host is released in Dispose.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;
    public void Dispose() => Host.Dispose();
}

/// <summary>Every practice job through POST /ielts/api/profiles/{id}/commands on the running host.</summary>
public class PracticeHttpTests(SignedInHost fixture) : IClassFixture<SignedInHost>
{
    /// <summary>
    /// Content imported through the shared host is not scoped to a profile, so it stays visible to
    /// later facts in this class.
    /// </summary>
    readonly HostProcess host = fixture.Host;

    /// <summary>
    /// Success bodies carry "message" and refusals carry "error"; if a body has neither,
    /// GetProperty throws and the fact fails at this point instead of comparing against null.
    /// </summary>
    static string Msg(JsonElement body) => body.TryGetProperty("message", out var m) ? m.GetString()! : body.GetProperty("error").GetString()!;

    [Fact]
    public async Task ProfilesAreCreatedReadAndListed()
    {
        var id = await host.NewProfile("Ada");
        // The name comes back nested under profile.name in the single-profile read.
        Assert.Equal("Ada", (await host.Get($"/ielts/api/profiles/{id}")).Body.GetProperty("profile").GetProperty("name").GetString());
        // The summary variant is checked only for its status, not for its shape.
        Assert.Equal(HttpStatusCode.OK, (await host.Get($"/ielts/api/profiles/{id}?summary=1")).Status);
        // Searching the raw text for the id keeps the check independent of how each profile entry
        // is shaped in the bootstrap list.
        Assert.Contains(id, (await host.Get("/ielts/api/bootstrap")).Body.GetProperty("profiles").GetRawText());
        // An empty name is posted straight to the profiles endpoint with a fresh operationId, and
        // the expected refusal is 400 with the 1–120 character message.
        var empty = await host.Post("/ielts/api/profiles", new { name = "", operationId = Guid.NewGuid() });
        Assert.Equal((HttpStatusCode.BadRequest, "Use a name of 1–120 characters."), (empty.Status, Msg(empty.Body)));
    }

    [Fact]
    public async Task TasksOpenInEveryLearnerMode()
    {
        var id = await host.NewProfile();
        // The task opened in each of the five modes is closed before the next mode is opened, so
        // only one task from this loop is open at a time.
        foreach (var mode in new[] { "daily", "focused", "study", "exam", "checkpoint" })
        {
            var opened = await host.Command(id, "open-task", new { mode });
            // The mode and the body go into the failure message, so a refused mode shows which one
            // failed and why.
            Assert.True(opened.Status == HttpStatusCode.OK, mode + ": " + opened.Body);
            var task = opened.Body.GetProperty("taskId").GetString();
            Assert.Equal(mode, (await host.Get($"/ielts/api/profiles/{id}/tasks/{task}")).Body.GetProperty("mode").GetString());
            // close-task takes the bare task id string as its payload, not an object.
            Assert.Equal(HttpStatusCode.OK, (await host.Command(id, "close-task", task)).Status);
        }
        // Passing itemId pins the item instead of leaving the choice to the mode.
        var chosen = await host.Command(id, "open-task", new { mode = "daily", itemId = "cohesion.contrast.1" });
        var view = await host.Get($"/ielts/api/profiles/{id}/tasks/{chosen.Body.GetProperty("taskId").GetString()}");
        Assert.Equal("cohesion.contrast.1", view.Body.GetProperty("item").GetProperty("id").GetString());
        // Comfort practice needs something learnt first.
        Assert.Equal("comfort-empty", (await host.Command(id, "open-task", new { mode = "comfort" })).Body.GetProperty("code").GetString());
    }

    [Fact]
    public async Task AnswersAreDraftedHelpedSubmittedAndMarked()
    {
        var id = await host.NewProfile();
        // grammar.agreement.1 has a single part p1, which the draft, help and submit steps below
        // all address.
        var task = (await host.Command(id, "open-task", new { mode = "daily", itemId = "grammar.agreement.1" })).Body.GetProperty("taskId").GetString();
        // revision 0 is the first draft of a freshly opened task.
        Assert.Equal("Draft saved.", Msg((await host.Command(id, "draft", new { taskId = task, revision = 0, answers = new { p1 = "are" } })).Body));
        // Asset h1 is a paid hint, and its message states the one-credit cost.
        var hint = await host.Command(id, "help", new { taskId = task, partId = "p1", assetId = "h1" });
        Assert.Contains("1 credit", Msg(hint.Body));
        // Asset h2 returns a choice list of six entries in data.choices.
        var choices = await host.Command(id, "help", new { taskId = task, partId = "p1", assetId = "h2" });
        Assert.Equal(6, choices.Body.GetProperty("data").GetProperty("choices").GetArrayLength());
        // The wallet fact shows a new profile starting at 10 credits, so 9 here means only the
        // one-credit hint was charged across both help requests.
        Assert.Equal(9, (await host.Get($"/ielts/api/profiles/{id}")).Body.GetProperty("hintBalance").GetInt32());

        // The submitted answer "is" replaces the drafted "are".
        Assert.Equal(HttpStatusCode.OK, (await host.Command(id, "submit", new { taskId = task, answers = new { p1 = "is" }, activeSeconds = 40 })).Status);
        var view = (await host.Get($"/ielts/api/profiles/{id}/tasks/{task}")).Body;
        Assert.Equal("review", view.GetProperty("state").GetString());
        // Expected earned score of 4 after a correct answer with help taken.
        Assert.Equal(4, view.GetProperty("score").GetProperty("earned").GetDouble());
        // The first scored unit is expected not to count as independent after the help taken on
        // this task.
        Assert.False(view.GetProperty("score").GetProperty("units")[0].GetProperty("independent").GetBoolean());

        // passive.report.1 has a second, free-text part p2 next to the short answer p1.
        var written = (await host.Command(id, "open-task", new { mode = "daily", itemId = "passive.report.1" })).Body.GetProperty("taskId").GetString();
        var pending = await host.Command(id, "submit", new { taskId = written, answers = new { p1 = "was opened", p2 = "The bridge was built in 1990." }, activeSeconds = 60 });
        // The free-text part cannot be marked at once, so the submit message tells the learner to
        // wait for marking.
        Assert.Contains("wait for marking", Msg(pending.Body));
        // The session id is read from the task view so the session that holds the task can be
        // ended.
        var session = (await host.Get($"/ielts/api/profiles/{id}/tasks/{written}")).Body.GetProperty("sessionId").GetString();
        Assert.Equal(HttpStatusCode.OK, (await host.Command(id, "close-task", written)).Status);
        // end-session, like close-task, takes the bare id string as its payload.
        Assert.Equal(HttpStatusCode.OK, (await host.Command(id, "end-session", session)).Status);
        // Two attempts are expected, one for each task submitted in this fact.
        Assert.Equal(2, (await host.Get($"/ielts/api/profiles/{id}/history")).Body.GetProperty("attempts").GetArrayLength());
    }

    [Fact]
    public async Task SkippedTasksComeBack()
    {
        var id = await host.NewProfile();
        var task = (await host.Command(id, "open-task", new { mode = "daily", itemId = "cohesion.contrast.1" })).Body.GetProperty("taskId").GetString();
        // Skipping records revision 0 and five active seconds, and moves the task to the skipped
        // state.
        Assert.Equal(HttpStatusCode.OK, (await host.Command(id, "skip-task", new { taskId = task, revision = 0, activeSeconds = 5 })).Status);
        Assert.Equal("skipped", (await host.Get($"/ielts/api/profiles/{id}/tasks/{task}")).Body.GetProperty("state").GetString());
        Assert.Equal(HttpStatusCode.OK, (await host.Command(id, "resume-task", new { taskId = task })).Status);
        Assert.Equal("attempt", (await host.Get($"/ielts/api/profiles/{id}/tasks/{task}")).Body.GetProperty("state").GetString());
        // A second resume is refused with 400 because the task is already back in the attempt
        // state.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Command(id, "resume-task", new { taskId = task })).Status);
    }

    [Fact]
    public async Task SettingsAndRecordsAreSaved()
    {
        var id = await host.NewProfile();
        // allowCloudAssistance is saved with the time zone and session length.
        var settings = await host.Command(id, "settings", new { timeZone = "UTC", sessionMinutes = 25, allowCloudAssistance = true });
        Assert.Equal(HttpStatusCode.OK, settings.Status);
        // The undo record holds the previous settings, which are an empty object on a new profile.
        Assert.Equal("{}", settings.Body.GetProperty("undo").GetString());
        // settingsJson is a JSON string inside the JSON body, so it is parsed a second time to
        // reach the saved flag.
        Assert.True(JsonDocument.Parse((await host.Get($"/ielts/api/profiles/{id}")).Body.GetProperty("profile").GetProperty("settingsJson").GetString()!).RootElement.GetProperty("allowCloudAssistance").GetBoolean());
        // An unknown IANA time zone name is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Command(id, "settings", new { timeZone = "Nowhere/City" })).Status);

        // Setting the balance to 12 returns an undo record that holds the earlier balance of 10.
        var wallet = await host.Command(id, "wallet", new { balance = 12, reason = "gift" });
        Assert.Contains("\"balance\":10", wallet.Body.GetProperty("undo").GetString());
        Assert.Equal(12, (await host.Get($"/ielts/api/profiles/{id}")).Body.GetProperty("hintBalance").GetInt32());
        // Each pair is one record action with its payload; tutorials-reset takes a null payload,
        // and the action name becomes the failure message.
        foreach (var (action, payload) in new (string, object?)[] {
            ("note", "Agreement: the number of + is"),
            ("estimate", new { targetId = "core.rule.subject-verb-agreement", scopeVersion = 1, value = 60, reason = "teacher", effect = "display-only" }),
            ("read-guide", "core.rule.subject-verb-agreement"),
            ("tutorial", new { id = "today", version = 1, state = "hidden" }),
            ("tutorials-reset", null),
            ("checkpoint", "Plan A") })
            Assert.True((await host.Command(id, action, payload)).Status == HttpStatusCode.OK, action);

        // The checkpoint list includes the "Plan A" checkpoint saved by the loop above.
        var checkpoints = (await host.Get($"/ielts/api/profiles/{id}")).Body.GetProperty("checkpoints");
        // restore-plan takes the bare checkpoint id string as its payload.
        var restored = await host.Command(id, "restore-plan", checkpoints[0].GetProperty("id").GetString());
        Assert.Equal(HttpStatusCode.OK, restored.Status);
        // Restoring first saves the current plan as another checkpoint.
        Assert.Equal(checkpoints.GetArrayLength() + 1, (await host.Get($"/ielts/api/profiles/{id}")).Body.GetProperty("checkpoints").GetArrayLength());
    }

    [Fact]
    public async Task SelfCheckCorrectionAndUndo()
    {
        var id = await host.NewProfile();
        // passive.report.1 gives an assessment with several units, including unit u2 for the
        // free-text part p2.
        var task = (await host.Command(id, "open-task", new { mode = "daily", itemId = "passive.report.1" })).Body.GetProperty("taskId").GetString();
        await host.Command(id, "submit", new { taskId = task, answers = new { p1 = "was opened", p2 = "The report was written by the team." }, activeSeconds = 40 });
        var view = (await host.Get($"/ielts/api/profiles/{id}/tasks/{task}")).Body;
        var attempt = view.GetProperty("attempts")[0].GetProperty("id").GetString();
        // The first assessment supplies both the unit list to rebuild and the revision that the
        // correction must match.
        var assessment = view.GetProperty("assessments")[0];
        // The learner marks u2 as met before any correction is made.
        Assert.Equal(HttpStatusCode.OK, (await host.Command(id, "self-check", new { attemptId = attempt, units = new[] { new { unitId = "u2", mark = "met" } } })).Status);

        // Every unit except u2 is sent back exactly as the server returned it; u2 becomes an
        // accepted unit whose evidence span covers characters 0 to 22, which is the whole of "The
        // report was written" (3+1+6+1+3+1+7 = 22).
        var units = assessment.GetProperty("units").EnumerateArray().Select(u => u.GetProperty("unitId").GetString() == "u2"
            ? (object)new { unitId = "u2", quality = 1, observable = true, evidence = "The report was written", mistakes = Array.Empty<string>(), explanation = "A correct past passive.", state = "accepted", partId = "p2", evidenceStart = 0, evidenceLength = 22 }
            : JsonSerializer.Deserialize<object>(u.GetRawText())!).ToArray();
        // expectedRevision must equal the assessment's current revision, or the correction does
        // not apply to the assessment the test read.
        var corrected = await host.Command(id, "correct", new { attemptId = attempt, expectedRevision = assessment.GetProperty("revision").GetInt32(), units, reason = "teacher check", excluded = false });
        Assert.Equal(HttpStatusCode.OK, corrected.Status);
        // Accepting u2 raises the expected earned score to 5.
        Assert.Equal(5, (await host.Get($"/ielts/api/profiles/{id}/tasks/{task}")).Body.GetProperty("score").GetProperty("earned").GetDouble());

        // The undo string from the correction is sent as the payload of undo-assessment, together
        // with the profile's current revision.
        var undo = await host.Post($"/ielts/api/profiles/{id}/commands", new { operationId = Guid.NewGuid(), expectedRevision = await host.Revision(id), action = "undo-assessment", payload = corrected.Body.GetProperty("undo").GetString() });
        Assert.Equal(HttpStatusCode.OK, undo.Status);
        var after = (await host.Get($"/ielts/api/profiles/{id}/tasks/{task}")).Body;
        // Undo appends a new assessment instead of removing the corrected one, so the last
        // assessment is the one read, and its u2 is back to pending.
        Assert.Equal("pending", after.GetProperty("assessments").EnumerateArray().Last().GetProperty("units").EnumerateArray().Single(u => u.GetProperty("unitId").GetString() == "u2").GetProperty("state").GetString());
    }

    [Fact]
    public async Task AuthoringPreviewImportAndPackages()
    {
        var id = await host.NewProfile();
        // author-preview is checked only for its status, with a null payload.
        Assert.Equal(HttpStatusCode.OK, (await host.Command(id, "author-preview", null)).Status);
        // The export is read as a map of raw JsonElements, so records, forms and hashes can be
        // sent back unchanged.
        var bundle = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>((await host.Get("/ielts/api/content/export")).Body.GetRawText())!;
        // The copy of grammar.agreement.1 becomes the base for the authored items below.
        var item = JsonSerializer.Deserialize<Dictionary<string, object>>(bundle["items"].EnumerateArray().First(i => i.GetProperty("id").GetString() == "grammar.agreement.1").GetRawText())!;
        item["id"] = "grammar.agreement.2"; item["version"] = 1; item["title"] = "The number of, again";
        var items = bundle["items"].EnumerateArray().Select(i => (object)i).Append(item).ToArray();
        // baseHash ties the batch to the content state it was exported from.
        var valid = new Dictionary<string, object> { ["schemaVersion"] = bundle["schemaVersion"], ["id"] = "author-batch", ["version"] = 1, ["baseHash"] = bundle["baseHash"], ["records"] = bundle["records"], ["items"] = items, ["forms"] = bundle["forms"] };
        // The batch holds every existing item plus the new one.
        Assert.Equal(HttpStatusCode.OK, (await host.Command(id, "import-content", valid)).Status);
        // The new item's content history holds exactly one version after the import.
        Assert.Single((await host.Get("/ielts/api/content/history/grammar.agreement.2")).Body.EnumerateArray());
        // A new version replaces the old one in practice; a draft item opens only as study.
        valid["id"] = "author-batch-2"; valid["baseHash"] = (await host.Get("/ielts/api/content/export")).Body.GetProperty("baseHash");
        // Each new Dictionary copies item, so overriding version, id or status here leaves item
        // itself unchanged for later batches.
        valid["items"] = new object[] { new Dictionary<string, object>(item) { ["version"] = 2 }, new Dictionary<string, object>(item) { ["id"] = "grammar.agreement.4", ["status"] = "Draft" } };
        Assert.Equal(HttpStatusCode.OK, (await host.Command(id, "import-content", valid)).Status);
        var upgraded = (await host.Command(id, "open-task", new { mode = "focused", itemId = "grammar.agreement.2" })).Body.GetProperty("taskId").GetString();
        Assert.Equal(2, (await host.Get($"/ielts/api/profiles/{id}/tasks/{upgraded}")).Body.GetProperty("item").GetProperty("version").GetInt32());
        // The draft item is refused outside study mode with the review-required code.
        Assert.Equal("review-required", (await host.Command(id, "open-task", new { mode = "focused", itemId = "grammar.agreement.4" })).Body.GetProperty("code").GetString());
        Assert.Equal(HttpStatusCode.OK, (await host.Command(id, "open-task", new { mode = "study", itemId = "grammar.agreement.4" })).Status);
        // An item with no parts makes the whole batch fail with the invalid-content code.
        valid["items"] = new object[] { new Dictionary<string, object>(item) { ["id"] = "grammar.agreement.3", ["parts"] = Array.Empty<object>() } };
        Assert.Equal("invalid-content", (await host.Command(id, "import-content", valid)).Body.GetProperty("code").GetString());

        // A configuration package names this profile and its current revision, and it carries new
        // settings.
        var configuration = await host.Post($"/ielts/api/profiles/{id}/package", new { type = "configuration", schemaVersion = 1, operationId = Guid.NewGuid(), profileId = id, expectedRevision = await host.Revision(id), settings = new { timeZone = "UTC", sessionMinutes = 30 } });
        Assert.Equal(HttpStatusCode.OK, configuration.Status);
        // A package naming another profile id is refused with 400, even though it is posted to
        // this profile's URL.
        var other = await host.Post($"/ielts/api/profiles/{id}/package", new { type = "configuration", schemaVersion = 1, operationId = Guid.NewGuid(), profileId = Guid.NewGuid(), expectedRevision = 0, settings = new { } });
        Assert.Equal(HttpStatusCode.BadRequest, other.Status);

        var task = (await host.Command(id, "open-task", new { mode = "daily", itemId = "grammar.agreement.1" })).Body.GetProperty("taskId").GetString();
        // The answer "are" is submitted so that the correction below has a unit to accept.
        await host.Command(id, "submit", new { taskId = task, answers = new { p1 = "are" }, activeSeconds = 10 });
        var attempt = (await host.Get($"/ielts/api/profiles/{id}/tasks/{task}")).Body.GetProperty("attempts")[0].GetProperty("id").GetString();
        // expectedRevision is fixed at 1 for the assessment of this fresh attempt; the single
        // corrected unit spans all three characters of "are".
        var correction = new { attemptId = attempt, expectedRevision = 1, units = new[] { new { unitId = "u1", quality = 1, observable = true, evidence = "are", mistakes = Array.Empty<string>(), explanation = "Accepted on review by the teacher.", state = "accepted", partId = "p1", evidenceStart = 0, evidenceLength = 3 } }, reason = "regional usage", excluded = false };
        // The correction travels inside a personal-correction package instead of through the
        // correct command.
        var personal = await host.Post($"/ielts/api/profiles/{id}/package", new { type = "personal-correction", schemaVersion = 1, operationId = Guid.NewGuid(), profileId = id, expectedRevision = await host.Revision(id), correction });
        Assert.Equal(HttpStatusCode.OK, personal.Status);
    }

    [Fact]
    public async Task StaleRevisionsAndUnknownActionsAreRefused()
    {
        var id = await host.NewProfile();
        // This note moves the profile revision past 0, so a command that still expects 0 is stale.
        await host.Command(id, "note", "first");
        // The payload here is JSON text, a quoted string, because the envelope is built by hand.
        var stale = await host.Post($"/ielts/api/profiles/{id}/commands", new { operationId = Guid.NewGuid(), expectedRevision = 0, action = "note", payload = "\"late\"" });
        // A stale expectedRevision is answered with 409 Conflict, not 400.
        Assert.Equal(HttpStatusCode.Conflict, stale.Status);
        var unknown = await host.Command(id, "fly", new { });
        // An unknown action name gives 400 with the "Unsupported operation." error.
        Assert.Equal((HttpStatusCode.BadRequest, "Unsupported operation."), (unknown.Status, Msg(unknown.Body)));
    }
}
