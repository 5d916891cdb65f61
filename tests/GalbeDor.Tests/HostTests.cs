using System.Net;
using System.Text.Json;
using Xunit;

namespace GalbeDor.Tests;

/// <summary>The host as a user runs it: start, sign in, the page, a second launch, shut down.</summary>
public class HostTests
{
    [Fact]
    public async Task StartsOnLoopbackAndRefusesStrangers()
    {
        using var host = new HostProcess();
        Assert.StartsWith("http://127.0.0.1:", host.Address);
        Assert.Equal(host.Process.Id, host.Ready.GetProperty("pid").GetInt32());
        var anonymous = await host.Http.GetAsync("/ielts/api/bootstrap");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Contains("Open GalbeDor", await anonymous.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SignInLinkWorksOnceAndShowsThePage()
    {
        using var host = new HostProcess();
        var first = await host.SignIn();
        Assert.Equal(HttpStatusCode.Redirect, first.StatusCode);
        Assert.Equal("/ielts", first.Headers.Location!.OriginalString);
        Assert.NotEmpty(host.Token);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Http.GetAsync(host.Ready.GetProperty("url").GetString())).StatusCode);

        var bootstrap = await host.Get("/ielts/api/bootstrap");
        Assert.Equal(HttpStatusCode.OK, bootstrap.Status);
        Assert.NotEmpty(bootstrap.Body.GetProperty("content").GetProperty("items").EnumerateArray());
        Assert.Contains("open-task", bootstrap.Body.GetProperty("capabilities").GetRawText());
        Assert.Equal(JsonValueKind.Array, bootstrap.Body.GetProperty("profiles").ValueKind);
    }

    [Fact]
    public async Task ASecondLaunchPrintsAFreshSignInLink()
    {
        using var host = new HostProcess();
        using var second = HostProcess.Run(HostProcess.Program("GalbeDor", "GalbeDor"), ["--data-dir", host.DataDir, "--no-browser", "true", "--print-bootstrap", "true"]);
        var output = await second.StandardOutput.ReadToEndAsync();
        await second.WaitForExitAsync();
        Assert.Equal(0, second.ExitCode);
        var line = output.Split('\n').Single(l => l.StartsWith("IELTS_TEST_BOOTSTRAP:"));
        var link = JsonDocument.Parse(line["IELTS_TEST_BOOTSTRAP:".Length..]).RootElement.GetProperty("bootstrap").GetString();
        Assert.Equal(HttpStatusCode.Redirect, (await host.SignIn(link)).StatusCode);
    }

    [Fact]
    public async Task ShutDownNeedsTheTokenThenExitsCleanly()
    {
        using var host = new HostProcess();
        await host.SignIn();
        var withoutToken = await host.Http.PostAsync("/local/shutdown", null);
        Assert.False(withoutToken.IsSuccessStatusCode);
        Assert.False(host.Process.HasExited);

        var shutdown = await host.Post("/local/shutdown", new { });
        Assert.Equal(HttpStatusCode.OK, shutdown.Status);
        Assert.Contains("saved", shutdown.Body.GetProperty("message").GetString());
        Assert.True(host.Process.WaitForExit(20_000));
        Assert.Equal(0, host.Process.ExitCode);
        Assert.False(File.Exists(Path.Combine(host.DataDir, "ready.json")));
    }
}
