// Stand-in for an OpenAI-compatible model endpoint (Chat Completions). Start it on loopback with
// the one API key it accepts:
//   dotnet run --project stubs/ModelEndpointStub -- --urls http://127.0.0.1:5199 --key KEY [--models a,b]
// (the key may come from MODEL_STUB_KEY instead). GET /v1/models lists --models; POST
// /v1/chat/completions answers in the Chat Completions shape with usage counts (about four UTF-8
// bytes per token). Any other bearer key gets 401. The reply is computed from the request; which
// caller asks is told by the response_format schema name or the system prompt's role:
//   role=Grader -> a JSON array with one judgment per rubric unit, quoting the learner's answer;
//   role=Helper -> an authoring draft: a curriculum bundle holding a draft copy of the item the
//                  request names (targetId) or carries first, titled after the request's prompt;
//   otherwise   -> the tutor's JSON object {text, notes} built from the question, answers and
//                  evidence ids it was sent.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var key = app.Configuration["key"] ?? Environment.GetEnvironmentVariable("MODEL_STUB_KEY")
          ?? throw new ArgumentException("--key KEY or MODEL_STUB_KEY is required.");
var models = (app.Configuration["models"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != "Bearer " + key)
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsJsonAsync(new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error", code = "invalid_api_key" } });
        return;
    }
    await next();
});

app.MapGet("/v1/models", () => new { @object = "list", data = models.Select(id => new { id, @object = "model", created = 0, owned_by = "stub" }) });

app.MapPost("/v1/chat/completions", async (HttpRequest http) =>
{
    var request = await JsonNode.ParseAsync(http.Body) ?? new JsonObject();
    var messages = request["messages"]?.AsArray().Select(m => (Role: (string?)m?["role"], Content: (string?)m?["content"] ?? "")).ToArray() ?? [];
    var system = string.Join("\n", messages.Where(m => m.Role == "system").Select(m => m.Content));
    var user = messages.LastOrDefault(m => m.Role == "user").Content ?? "";
    var schema = (string?)request["response_format"]?["json_schema"]?["name"] ?? "";
    var input = Parse(user);
    var content = schema.Contains("judg") || schema.Contains("grade") || system.Contains("role=Grader") ? Grade(input)
        : schema.Contains("draft") || schema.Contains("author") || system.Contains("role=Helper") ? Draft(input, user)
        : Tutor(input, user);

    var limit = (int?)request["max_completion_tokens"] ?? (int?)request["max_tokens"] ?? int.MaxValue;
    var promptTokens = messages.Sum(m => Tokens(m.Content));
    var completionTokens = Tokens(content);
    var finish = "stop";
    if (completionTokens > limit) { content = content[..Math.Min(content.Length, limit * 4)]; completionTokens = limit; finish = "length"; }
    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = (string?)request["model"] ?? "stub",
        choices = new[] { new { index = 0, message = new { role = "assistant", content, refusal = (string?)null }, finish_reason = finish } },
        usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens },
    });
});

app.Run();

static int Tokens(string text) => (Encoding.UTF8.GetByteCount(text) + 3) / 4;

static JsonNode? Parse(string text)
{
    try { return JsonNode.Parse(text); } catch (JsonException) { return null; }
}

// One judgment per unit, quoting the answer: an accepted answer found in it scores 1, a miss 0, a
// free-text unit by length (40 words for full credit); an empty answer stays pending.
static string Grade(JsonNode? input)
{
    var answer = input?["answers"]?[0];
    var text = (string?)answer?["text"] ?? "";
    var partId = (string?)answer?["partId"];
    var judgments = new JsonArray();
    foreach (var unit in input?["units"]?.AsArray() ?? [])
    {
        var unitId = (string?)unit?["id"] ?? "";
        var accepted = unit?["acceptedAnswers"]?.AsArray().Select(a => (string?)a).Where(a => !string.IsNullOrWhiteSpace(a)).ToArray() ?? [];
        var start = text.Length - text.TrimStart().Length;
        var length = text.Trim().Length;
        if (length == 0)
        {
            judgments.Add(new JsonObject { ["unitId"] = unitId, ["quality"] = null, ["observable"] = false, ["evidence"] = "", ["mistakes"] = new JsonArray(),
                ["explanation"] = "The answer is empty, so this unit cannot be observed.", ["state"] = "pending", ["partId"] = partId });
            continue;
        }
        double quality;
        string explanation;
        var hit = accepted.Select(a => (Answer: a!, At: text.IndexOf(a!.Trim(), StringComparison.OrdinalIgnoreCase))).FirstOrDefault(x => x.At >= 0);
        if (hit.Answer is not null) { (start, length, quality) = (hit.At, hit.Answer.Trim().Length, 1); explanation = $"The answer contains the accepted form \"{hit.Answer.Trim()}\"."; }
        else if (accepted.Length > 0) { quality = 0; explanation = $"None of the accepted forms ({string.Join(", ", accepted)}) appears in the answer."; }
        else
        {
            var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            quality = Math.Round(Math.Min(1, words / 40.0), 2);
            explanation = $"A free-text answer of {words} words, judged against: {(string?)unit?["success"]}";
            length = Math.Min(length, 120);
        }
        judgments.Add(new JsonObject { ["unitId"] = unitId, ["quality"] = quality, ["observable"] = true, ["evidence"] = text.Substring(start, length),
            ["mistakes"] = new JsonArray(), ["explanation"] = explanation, ["state"] = "accepted", ["partId"] = partId,
            ["evidenceStart"] = start, ["evidenceLength"] = length });
    }
    return judgments.ToJsonString();
}

// A curriculum bundle with the records it was sent and one draft item: a copy of the item the
// request targets (or the first one it carries) under a new id derived from the prompt, titled
// after the prompt, unreviewed.
static string Draft(JsonNode? input, string user)
{
    // The authoring request: an object with a prompt that is not a question part (parts have units).
    var ask = Find(input, n => n is JsonObject o && o["prompt"] is JsonValue && o["units"] is null);
    var prompt = (string?)ask?["prompt"] ?? user;
    var targetId = (string?)ask?["targetId"];
    var route = (string?)ask?["route"] ?? "one-prompt";
    var bundle = Find(input, n => n is JsonObject o && o["items"] is JsonArray && o["baseHash"] is JsonValue);
    bool IsItem(JsonNode? n) => n is JsonObject o && o["parts"] is JsonArray && o["family"] is JsonValue;
    var source = Find(input, n => IsItem(n) && (targetId is null || (string?)n!["id"] == targetId || (string?)n["targetId"] == targetId)) ?? Find(input, IsItem);
    var stamp = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(prompt)))[..8].ToLowerInvariant();
    var items = new JsonArray();
    if (source?.DeepClone() is JsonObject item)
    {
        item["id"] = $"{item["id"]}-draft-{stamp}";
        item["version"] = 1;
        item["title"] = prompt.Length > 80 ? prompt[..80] : prompt;
        item["status"] = "draft";
        item["review"] = new JsonObject();
        items.Add(item);
    }
    return new JsonObject
    {
        ["schemaVersion"] = (int?)bundle?["schemaVersion"] ?? 1, ["id"] = "draft-" + stamp, ["version"] = 1,
        ["baseHash"] = (string?)bundle?["baseHash"] ?? "", ["records"] = bundle?["records"]?.DeepClone() ?? new JsonArray(), ["items"] = items,
        ["forms"] = new JsonArray(), ["type"] = "curriculum-batch", ["route"] = route,
    }.ToJsonString();
}

// The tutor's {text, notes}: restates the question and the answers it was sent and points at the
// first evidence group of the supplied report, citing its id.
static string Tutor(JsonNode? input, string user)
{
    var said = new StringBuilder();
    said.Append($"You asked: \"{(string?)input?["text"] ?? user}\".");
    if ((string?)input?["question"]?["title"] is { } title) said.Append($" Task: {title}.");
    foreach (var answer in input?["answers"]?.AsArray() ?? [])
        said.Append($" Your answer to part {(string?)answer?["partId"]} was \"{(string?)answer?["text"]}\".");
    var evidence = (input?["context"]?["report"] ?? input?["report"])?["evidence"]?.AsArray() ?? [];
    var notes = new JsonArray();
    if (evidence.FirstOrDefault() is { } first)
    {
        said.Append($" The report holds {evidence.Count} evidence groups; the first is {(string?)first["id"]} for {(string?)first["targetId"]}.");
        notes.Add(new JsonObject { ["text"] = $"Look again at {(string?)first["targetId"]}.", ["targetId"] = (string?)first["targetId"], ["evidenceIds"] = new JsonArray((string?)first["id"]) });
    }
    else said.Append(" The report holds no evidence yet, so there is not enough evidence for numbers.");
    return new JsonObject { ["text"] = said.ToString(), ["notes"] = notes }.ToJsonString();
}

static JsonNode? Find(JsonNode? node, Func<JsonNode?, bool> match)
{
    if (match(node)) return node;
    IEnumerable<JsonNode?> children = node switch { JsonObject o => o.Select(p => p.Value), JsonArray a => a, _ => [] };
    return children.Select(c => Find(c, match)).FirstOrDefault(found => found is not null);
}
