using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalbeDor.Tests;

/// <summary>
/// The real host, started as a user starts it (the README's start command on the built program) on a
/// fresh data folder, signed in through ready.json's link, with the page's antiforgery token.
/// </summary>
public sealed class HostProcess : IDisposable
{
    public static readonly string Root = FindRoot();
    static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);

    public readonly string DataDir = Directory.CreateTempSubdirectory("ielts-host").FullName;
    public readonly Process Process;
    public readonly JsonElement Ready;
    public readonly HttpClient Http;
    public string Token = "";

    public HostProcess(params string[] settings)
    {
        Process = Run(Program("GalbeDor", "GalbeDor"), ["--data-dir", DataDir, "--no-browser", "true", .. settings]);
        Ready = ReadReady(Path.Combine(DataDir, "ready.json"));
        Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(Address) };
    }

    /// <summary>Waits until the host has written the whole of ready.json.</summary>
    JsonElement ReadReady(string ready)
    {
        for (var i = 0; i < 300; i++)
        {
            if (Process.HasExited) throw new InvalidOperationException("The host exited: " + Process.StandardError.ReadToEnd());
            try { return JsonDocument.Parse(File.ReadAllText(ready)).RootElement.Clone(); }
            catch (Exception e) when (e is IOException or JsonException) { Thread.Sleep(100); }
        }
        Process.Kill(true);
        throw new TimeoutException("The host wrote no ready.json.");
    }

    public string Address => Ready.GetProperty("address").GetString()!;

    /// <summary>Follows a sign-in link and reads the page's request token.</summary>
    public async Task<HttpResponseMessage> SignIn(string? link = null)
    {
        var connect = await Http.GetAsync(link ?? Ready.GetProperty("url").GetString());
        if (connect.StatusCode == HttpStatusCode.Redirect)
            Token = Regex.Match(await Http.GetStringAsync("/ielts"), "csrf-token\" content=\"([^\"]+)\"").Groups[1].Value;
        return connect;
    }

    public async Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-CSRF-TOKEN", Token);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    public Task<(HttpStatusCode Status, JsonElement Body)> Get(string path) => Send(HttpMethod.Get, path);
    public Task<(HttpStatusCode Status, JsonElement Body)> Post(string path, object body) => Send(HttpMethod.Post, path, body);

    public async Task<string> NewProfile(string name = "Ada")
    {
        var created = await Post("/ielts/api/profiles", new { name, operationId = Guid.NewGuid() });
        return created.Body.GetProperty("id").GetString()!;
    }

    public async Task<long> Revision(string profile) => (await Get($"/ielts/api/profiles/{profile}")).Body.GetProperty("profile").GetProperty("revision").GetInt64();

    /// <summary>One command at the profile's current revision.</summary>
    public async Task<(HttpStatusCode Status, JsonElement Body)> Command(string profile, string action, object? payload) =>
        await Post($"/ielts/api/profiles/{profile}/commands",
            new { operationId = Guid.NewGuid(), expectedRevision = await Revision(profile), action, payload = JsonSerializer.Serialize(payload, Wire.Json) });

    /// <summary>Opens an item, optionally opens help, and submits one answer to its first part.</summary>
    public async Task<string> Practise(string profile, string item, string answer, string? help = null)
    {
        var task = (await Command(profile, "open-task", new { mode = "focused", itemId = item })).Body.GetProperty("taskId").GetString()!;
        if (help is not null) await Command(profile, "help", new { taskId = task, partId = "p1", assetId = help });
        await Command(profile, "submit", new { taskId = task, answers = new Dictionary<string, string> { ["p1"] = answer }, activeSeconds = 30 });
        return task;
    }

    public static string Program(string folder, string assembly) => Path.Combine(Root, folder, "bin", Configuration, "net10.0", assembly + ".dll");

    public static Process Run(string dll, IEnumerable<string> args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root };
        start.ArgumentList.Add(dll);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment.Remove("ASPNETCORE_ENVIRONMENT");
        return Process.Start(start)!;
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "GalbeDor.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public void Dispose()
    {
        Http.Dispose();
        if (!Process.HasExited) { Process.Kill(true); Process.WaitForExit(); }
    }
}
