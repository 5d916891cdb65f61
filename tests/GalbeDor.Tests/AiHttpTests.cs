/*
 * Runs the host's AI features end to end against local processes. An xUnit class fixture starts
 * one credentials broker holding a single key and two model endpoints on loopback ports; one
 * endpoint accepts that key and the other expects a different one. Each test starts its own
 * signed-in host, pointed at these processes through command-line options. The tests cover coach
 * status, assistant replies and their stored copies, model grading with a revision guard,
 * authoring drafts that pass preview, and refusal once the monthly budget is spent. Dispose kills
 * the three fixture processes and their child trees.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace GalbeDor.Tests;

/// <summary>The stand-ins of stubs/: a credentials broker holding one key and an OpenAI-compatible endpoint accepting it.</summary>
public sealed class AiStandIns : IDisposable
{
    public const string Key = "sk-local-test";
    /// <summary>
    /// The broker serves the name 'openai-key', which is the default reference that Host passes, so
    /// a host given any other reference gets a not-found answer.
    /// </summary>
    public readonly Process Broker = HostProcess.Run(HostProcess.Program(Path.Combine("stubs", "CredsBrokerStub"), "CredsBroker"), ["--name", "openai-key", "--value", Key]);
    /// <summary>
    /// Each endpoint gets its own loopback port from FreePort. The second endpoint expects a
    /// different key, so requests carrying Key are answered with 401.
    /// </summary>
    public readonly string Endpoint = "http://127.0.0.1:" + FreePort();
    public readonly string WrongKeyEndpoint = "http://127.0.0.1:" + FreePort();
    readonly Process model, wrongKeyModel;

    public AiStandIns()
    {
        model = Model(Endpoint, Key);
        wrongKeyModel = Model(WrongKeyEndpoint, "sk-another");
        // Blocks until the broker prints its start-up line, which it writes after reading its
        // arguments and pipe name.
        Broker.StandardOutput.ReadLine();
    }

    static Process Model(string url, string key)
    {
        var process = HostProcess.Run(HostProcess.Program(Path.Combine("stubs", "ModelEndpointStub"), "ModelEndpointStub"), ["--urls", url, "--key", key, "--models", "gpt-6-luna"]);
        // Its request log is drained so that a full pipe never stalls it.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var probe = new HttpClient();
        // Polls up to 100 times, 100 ms apart. The probe sends no key, so a running endpoint
        // answers 401, and GetAsync does not throw on that; only a connection failure, which Wait
        // wraps in AggregateException, leads to another try.
        for (var i = 0; i < 100; i++)
        {
            try { probe.GetAsync(url + "/v1/models").Wait(); break; } catch (AggregateException) { Thread.Sleep(100); }
        }
        return process;
    }

    static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port. The listener is stopped on dispose, so
        // the endpoint process can then bind that port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>A signed-in host with AI on, pointed at these stand-ins.</summary>
    public async Task<HostProcess> Host(string? endpoint = null, string reference = "openai-key", decimal budget = 4m)
    {
        // '/v1' is appended so the chat path the host adds lands on the endpoint's
        // /v1/chat/completions and /v1/models routes. The budget is written with the invariant
        // culture, so 0.006 never becomes '0,006'.
        var host = new HostProcess("--Ielts:Ai:Enabled", "true", "--Ielts:Ai:Provider", "OpenAI", "--Ielts:Ai:BaseUrl", (endpoint ?? Endpoint) + "/v1",
            "--Ielts:Ai:CredentialReference", reference, "--Ielts:Ai:Budget:MonthlyBudgetUsd", budget.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Each host is signed in before it is returned, so tests can call profile routes straight
        // away.
        await host.SignIn();
        return host;
    }

    public void Dispose()
    {
        // Kill(true) ends each whole process tree, because dotnet run starts the program as a
        // child; WaitForExit holds Dispose until every process has exited.
        foreach (var process in new[] { Broker, model, wrongKeyModel }) { process.Kill(true); process.WaitForExit(); }
    }
}

/// <summary>The AI coach, grading and authoring through the broker and the endpoint stand-ins.</summary>
public class AiHttpTests(AiStandIns ai) : IClassFixture<AiStandIns>
{
    /// <summary>
    /// Creates a profile with allowCloudAssistance turned on; every AI test here uses a profile
    /// made this way.
    /// </summary>
    static async Task<string> CloudProfile(HostProcess host)
    {
        var id = await host.NewProfile("Coached");
        await host.Command(id, "settings", new { timeZone = "UTC", allowCloudAssistance = true });
        return id;
    }

    /// <summary>
    /// The operation id is sent with the question, and the retention test later uses it as the key
    /// to look up the stored reply.
    /// </summary>
    static Task<(HttpStatusCode Status, JsonElement Body)> Ask(HostProcess host, string id, string text, Guid operation) =>
        host.Post($"/ielts/api/profiles/{id}/assistant", new { taskId = Guid.Empty, text, operationId = operation });

    [Fact]
    public async Task CoachStatusReportsReadinessCredentialAndRefusal()
    {
        // The three hosts each differ in one setting: a working setup, a reference the broker does
        // not hold, and an endpoint that rejects the key.
        using (var host = await ai.Host())
            Assert.Equal("ready", (await host.Get("/ielts/api/coach/status")).Body.GetProperty("state").GetString());
        using (var host = await ai.Host(reference: "missing-key"))
            Assert.Contains("credential could not be loaded", (await host.Get("/ielts/api/coach/status")).Body.GetProperty("reason").GetString());
        using (var host = await ai.Host(ai.WrongKeyEndpoint))
            Assert.Contains("did not accept", (await host.Get("/ielts/api/coach/status")).Body.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task TheCoachAnswersAndTheReplyIsKept()
    {
        using var host = await ai.Host();
        var id = await CloudProfile(host);
        var operation = Guid.NewGuid();
        // The endpoint's tutor reply restates the question it was sent, so the text must contain
        // 'however'.
        var reply = await Ask(host, id, "How do I use however?", operation);
        Assert.Equal("complete", reply.Body.GetProperty("state").GetString());
        Assert.Contains("however", reply.Body.GetProperty("text").GetString());
        // The stored request under the same operation id must hold the same text as the live
        // reply.
        Assert.Equal(reply.Body.GetProperty("text").GetString(), (await host.Get($"/ielts/api/profiles/{id}/ai-requests/{operation}")).Body.GetProperty("text").GetString());
        // One exchange must leave exactly two conversation items.
        Assert.Equal(2, (await host.Get($"/ielts/api/profiles/{id}/conversation")).Body.GetProperty("items").GetArrayLength());
        var spending = (await host.Get($"/ielts/api/profiles/{id}/ai-spending")).Body;
        // One call is counted, and its estimated cost is above zero.
        Assert.Equal(1, spending.GetProperty("calls").GetInt32());
        Assert.True(spending.GetProperty("estimateUsd").GetDecimal() > 0);
    }

    [Fact]
    public async Task WrittenAnswersAreGradedByTheModel()
    {
        using var host = await ai.Host();
        var id = await CloudProfile(host);
        // Another answered item, whose unit ids are the same as the written one's.
        await host.Practise(id, "grammar.agreement.1", "is");
        var task = (await host.Command(id, "open-task", new { mode = "daily", itemId = "writing.task2.opinion.1" })).Body.GetProperty("taskId").GetString();
        await host.Command(id, "submit", new { taskId = task, answers = new { p1 = "In my opinion public transport should be free, because it cuts traffic. However, taxes would rise. Overall the benefits are greater." }, activeSeconds = 600 });
        var attempt = (await host.Get($"/ielts/api/profiles/{id}/tasks/{task}")).Body.GetProperty("attempts")[0].GetProperty("id").GetString();
        // A grade asked for at an older profile revision is not applied.
        var stale = await host.Post($"/ielts/api/profiles/{id}/grade", new { attemptId = attempt, operationId = Guid.NewGuid(), expectedRevision = await host.Revision(id) - 1 });
        Assert.Equal(HttpStatusCode.Conflict, stale.Status);
        // The same request made at the current revision is applied.
        var graded = await host.Post($"/ielts/api/profiles/{id}/grade", new { attemptId = attempt, operationId = Guid.NewGuid(), expectedRevision = await host.Revision(id) });
        Assert.Equal(HttpStatusCode.OK, graded.Status);
        // The endpoint's grader marks every unit with a non-empty answer as accepted, so all units
        // of the newest assessment must be accepted.
        var units = (await host.Get($"/ielts/api/profiles/{id}/tasks/{task}")).Body.GetProperty("assessments").EnumerateArray().Last().GetProperty("units");
        Assert.All(units.EnumerateArray(), u => Assert.Equal("accepted", u.GetProperty("state").GetString()));
    }

    [Fact]
    public async Task AuthoringDraftsContentThePreviewAccepts()
    {
        using var host = await ai.Host();
        var id = await CloudProfile(host);
        // The endpoint answers authoring with a bundle that holds one copy of the targeted item
        // under a new draft id. The preview must count this as a single addition it can apply.
        var draft = await host.Post($"/ielts/api/profiles/{id}/authoring", new { prompt = "Another agreement item", targetId = "grammar.agreement.1", operationId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.OK, draft.Status);
        var preview = (await host.Post("/ielts/api/content/preview", draft.Body)).Body;
        Assert.Single(preview.GetProperty("additions").EnumerateArray());
        Assert.True(preview.GetProperty("canApply").GetBoolean(), preview.GetRawText());
    }

    [Fact]
    public async Task ASpentBudgetRefusesWithTheBudgetReason()
    {
        // With a budget of 0.006 USD, the first question must complete and the last of the three
        // must be refused with reason 'budget' and a spending-limit message.
        using var host = await ai.Host(budget: 0.006m);
        var id = await CloudProfile(host);
        var replies = new List<JsonElement>();
        for (var i = 0; i < 3; i++) replies.Add((await Ask(host, id, $"Question {i} about however", Guid.NewGuid())).Body);
        Assert.Equal("complete", replies[0].GetProperty("state").GetString());
        Assert.Equal("budget", replies[^1].GetProperty("reason").GetString());
        Assert.Contains("spending limit", replies[^1].GetProperty("text").GetString());
    }
}
