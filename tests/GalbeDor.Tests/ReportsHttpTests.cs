/*
 * Reads reports, the notebook, the coach and spending, enhancement prompts, backup and restore,
 * content endpoints and reviewer sharing from a running signed-in host, shared through the
 * SignedInHost fixture. Practised sets up a profile with three practised items, one of them with
 * hint h1, and both the report fact and the backup fact start from it. The other facts use a fresh
 * profile, or no profile at all, so each has its own starting state.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace GalbeDor.Tests;

/// <summary>Reports, notebook, backup and content from the running host, after some practice.</summary>
public class ReportsHttpTests(SignedInHost fixture) : IClassFixture<SignedInHost>
{
    readonly HostProcess host = fixture.Host;

    /// <summary>
    /// Returns the new profile id after three practised items, which gives three attempts and three
    /// selection decisions to report on.
    /// </summary>
    async Task<string> Practised()
    {
        var id = await host.NewProfile("Reporter");
        await host.Practise(id, "grammar.agreement.1", "is", help: "h1");
        await host.Practise(id, "lexical.participate.1", "joined");
        await host.Practise(id, "cohesion.contrast.1", "However");
        return id;
    }

    [Fact]
    public async Task EveryReportIsComputedFromPractice()
    {
        var id = await Practised();
        var p = $"/ielts/api/profiles/{id}";
        var report = await host.Get(p + "/report");
        // The practised agreement item is expected to show up under the target
        // core.rule.subject-verb-agreement.
        Assert.Contains(report.Body.GetProperty("targets").EnumerateArray(), t => t.GetProperty("targetId").GetString() == "core.rule.subject-verb-agreement");
        Assert.Equal(HttpStatusCode.OK, (await host.Get(p + "/report?target=lex.participate.activity")).Status);
        Assert.True((await host.Get(p + "/comparison")).Body.TryGetProperty("finding", out _));
        // The learner report is stamped with its protocol name.
        Assert.Equal("ielts.learner-report.v1", (await host.Get(p + "/learner-report")).Body.GetProperty("stamp").GetProperty("protocol").GetString());
        // The markdown form is read as plain text through the raw HTTP client, and it is expected
        // to begin with a level-one heading.
        Assert.StartsWith("# ", await host.Http.GetStringAsync(p + "/learner-report?format=md"));
        Assert.NotEmpty((await host.Get(p + "/readiness")).Body.GetProperty("levels").EnumerateArray());
        Assert.Equal(HttpStatusCode.OK, (await host.Get(p + "/analytics")).Status);
        // The policy hash is checked only by its 64-character length.
        Assert.Equal(64, (await host.Get(p + "/review-report")).Body.GetProperty("policyHash").GetString()!.Length);
        // The participate item practised above is expected to appear among the weaknesses.
        Assert.Contains("lex.participate.activity", (await host.Get(p + "/weaknesses")).Body.GetProperty("weaknesses").GetRawText());
        // Nothing has been learnt for comfort practice, so the comfort task count is 0.
        Assert.Equal(0, (await host.Get(p + "/comfort")).Body.GetProperty("tasks").GetInt32());
        Assert.Equal(HttpStatusCode.OK, (await host.Get(p + "/assessment-sessions")).Status);
        var log = (await host.Get(p + "/selection-review")).Body.GetProperty("items");
        // Three log entries are expected, one for each task in Practised.
        Assert.Equal(3, log.GetArrayLength());
        var task = log[0].GetProperty("taskId").GetString();
        // The per-task read returns the same task id under decision.
        Assert.Equal(task, (await host.Get(p + $"/selection-review/{task}")).Body.GetProperty("decision").GetProperty("taskId").GetString());
        Assert.NotEmpty((await host.Get("/ielts/api/taxonomy")).Body.GetProperty("terms").EnumerateArray());
        // The local owner may correct, so the code lets it see the overview across learners.
        Assert.Contains(id, (await host.Get("/ielts/api/weaknesses/overview")).Body.GetRawText());
    }

    [Fact]
    public async Task NotebookKeepsEveryVersion()
    {
        var id = await host.NewProfile();
        var p = $"/ielts/api/profiles/{id}/notebook";
        // A null id creates a new note at expectedRevision 0; the response carries the note's new
        // id.
        var first = await host.Post(p, new { operationId = Guid.NewGuid(), id = (string?)null, expectedRevision = 0, text = "the number of + singular" });
        var note = first.Body.GetProperty("id").GetString();
        // Editing the note with expectedRevision 1 adds a second version to it.
        Assert.Equal(HttpStatusCode.OK, (await host.Post(p, new { operationId = Guid.NewGuid(), id = note, expectedRevision = 1, text = "the number of + singular verb" })).Status);
        // The list shows one note, not one entry per version.
        Assert.Single((await host.Get(p)).Body.EnumerateArray());
        Assert.Equal(2, (await host.Get($"{p}/{note}/history")).Body.GetArrayLength());
        // Whitespace-only text is refused with the general validation error.
        var blank = await host.Post(p, new { operationId = Guid.NewGuid(), id = (string?)null, expectedRevision = 0, text = "  " });
        Assert.Equal("Use a valid operation, note and status.", blank.Body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task CoachAndSpendingWithoutAi()
    {
        var id = await host.NewProfile();
        // A new profile starts with an empty conversation and no AI calls counted.
        Assert.Equal(0, (await host.Get($"/ielts/api/profiles/{id}/conversation")).Body.GetProperty("items").GetArrayLength());
        Assert.Equal(0, (await host.Get($"/ielts/api/profiles/{id}/ai-spending")).Body.GetProperty("calls").GetInt32());
        Assert.Equal("offline", (await host.Get("/ielts/api/coach/status")).Body.GetProperty("state").GetString());
        // Guid.Empty as the task id asks without a task; the host answers with aiUsed false while
        // the coach is offline.
        var answer = await host.Post($"/ielts/api/profiles/{id}/assistant", new { taskId = Guid.Empty, text = "How is my progress?", operationId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.OK, answer.Status);
        Assert.False(answer.Body.GetProperty("aiUsed").GetBoolean());
    }

    [Fact]
    public async Task EnhancementPromptsAreBounded()
    {
        var id = await host.NewProfile();
        var p = $"/ielts/api/profiles/{id}/enhancement-prompt";
        // The markdown prompt is expected to include the stated goal.
        Assert.Contains("More agreement practice", (await host.Post(p, new { kind = "content", goal = "More agreement practice" })).Body.GetProperty("markdown").GetString());
        Assert.Equal("architecture", (await host.Post(p, new { kind = "architecture", goal = "Faster reports" })).Body.GetProperty("kind").GetString());
        // A goal of 8001 characters is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Post(p, new { kind = "content", goal = new string('x', 8001) })).Status);
    }

    [Fact]
    public async Task BackupRestoresAndRefusesTampering()
    {
        var id = await Practised();
        // The backup is posted back as a JSON element, exactly as it was read.
        var backup = (await host.Get($"/ielts/api/profiles/{id}/backup")).Body;
        var restored = await host.Post("/ielts/api/restore-backup", new { name = "Reporter copy", backup, operationId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.OK, restored.Status);
        var copy = restored.Body.GetProperty("id").GetString();
        // The restored copy gets a new profile id and holds the same three attempts.
        Assert.Equal(3, (await host.Get($"/ielts/api/profiles/{copy}/history")).Body.GetProperty("attempts").GetArrayLength());

        var tampered = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(backup.GetRawText())!;
        var versions = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(tampered["contentVersions"].GetRawText())!;
        // One trailing space added to the first content version's JSON is enough to get the
        // restore refused.
        versions[0]["json"] = versions[0]["json"] + " ";
        // Every other backup field is copied unchanged, so the content version is the only
        // difference.
        var forged = new Dictionary<string, object>(tampered.ToDictionary(kv => kv.Key, kv => (object)kv.Value)) { ["contentVersions"] = versions };
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Post("/ielts/api/restore-backup", new { name = "Forged", backup = forged, operationId = Guid.NewGuid() })).Status);
    }

    [Fact]
    public async Task ContentEndpointsAndPreviewDifference()
    {
        var export = (await host.Get("/ielts/api/content/export")).Body;
        Assert.Equal(HttpStatusCode.OK, (await host.Get("/ielts/api/content/builtin")).Status);
        Assert.Equal(JsonValueKind.Object, (await host.Get("/ielts/api/content/schema")).Body.ValueKind);
        // A built-in item has exactly one version in its history.
        Assert.Single((await host.Get("/ielts/api/content/history/grammar.agreement.1")).Body.EnumerateArray());

        var bundle = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(export.GetRawText())!;
        var item = JsonSerializer.Deserialize<Dictionary<string, object>>(bundle["items"][0].GetRawText())!;
        item["version"] = 2; item["title"] = "Revised title";
        var changed = bundle.ToDictionary(kv => kv.Key, kv => (object)kv.Value);
        // The first item is replaced by its version-2 copy, and every other item is sent
        // unchanged.
        changed["items"] = bundle["items"].EnumerateArray().Skip(1).Select(i => (object)i).Prepend(item).ToArray();
        var preview = (await host.Post("/ielts/api/content/preview", changed)).Body;
        // The preview names each update as id@version, so the changed item shows as its id
        // followed by @2.
        Assert.Equal($"{item["id"]}@2", preview.GetProperty("updates")[0].GetString());
        Assert.True(preview.GetProperty("canApply").GetBoolean());
    }

    [Fact]
    public async Task ReviewerSharingIsUnavailableHere()
    {
        var id = await host.NewProfile();
        var p = $"/ielts/api/profiles/{id}/reviewers";
        // Reviewer sharing reports itself as unavailable on this host.
        Assert.False((await host.Get(p)).Body.GetProperty("available").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Post(p, new { userName = "teacher" })).Status);
        // Removing a reviewer who was never added gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Send(HttpMethod.Delete, p + "/teacher")).Status);
    }
}
