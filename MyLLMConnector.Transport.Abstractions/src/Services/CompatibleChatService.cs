/*
 * Sends one non-streaming Chat Completions request and turns the reply into a
 * CompatibleChatCompletion. CompleteAsync lets the authorize callback rewrite or refuse the
 * request, starts a time limit linked to the caller's token, resolves the credential, posts the
 * JSON built by Body and passes the response to ReadCapped and then Parse. The time limit covers
 * credential resolution, sending and reading the body, but not the authorize call, which sees only
 * the caller's token. Parse maps JSON errors and element-kind errors to InvalidDataException, so
 * callers see one exception type for unreadable replies.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using MyLLMConnector.Transport.Abstractions;

namespace MyLLMConnector.Transport.Services;

/// <summary>
/// Non-streaming OpenAI-compatible Chat Completions over HTTP. Each request first passes the
/// authorize callback (which may refuse it or return the request to send), then the credential is
/// resolved and the request is posted to <c>{BaseUrl}/chat/completions</c> with a bearer token.
/// A non-success status throws <see cref="HttpRequestException"/> carrying the status; the
/// request's own time limit throws <see cref="TaskCanceledException"/> with an inner
/// <see cref="TimeoutException"/> while the caller's token stays uncancelled; a reply that is too
/// large or unreadable throws <see cref="InvalidDataException"/>.
/// </summary>
public sealed class CompatibleChatService(
    HttpClient http,
    Func<string, CancellationToken, Task<string>> resolveCredential,
    Func<CompatibleChatConnection, CompatibleChatRequest, CancellationToken, Task<CompatibleChatRequest>> authorize)
    : ICompatibleChatCompletionService
{
    /// <summary>Used when a request sets no TimeoutSeconds.</summary>
    const int DefaultTimeoutSeconds = 100;

    /// <summary>
    /// The shared client. It has no time limit of its own: each request carries its own.
    /// </summary>
    public static HttpClient CreateHttpClient() => new() { Timeout = Timeout.InfiniteTimeSpan };

    public async Task<CompatibleChatCompletion> CompleteAsync(
        CompatibleChatConnection connection,
        CompatibleChatRequest request,
        CancellationToken cancellationToken = default)
    {
        // The returned request replaces the original, so the timeout, size cap, model and body
        // fields all come from what the callback gave back.
        request = await authorize(connection, request, cancellationToken);
        var seconds = request.TimeoutSeconds ?? DefaultTimeoutSeconds;
        // Linked to the caller's token, so either a caller cancel or the time limit stops the
        // call. For example, a TimeoutSeconds of 30 cancels limit.Token 30 seconds after this
        // point.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(TimeSpan.FromSeconds(seconds));
        try
        {
            var credential = await resolveCredential(connection.CredentialReference, limit.Token);
            using var message = new HttpRequestMessage(HttpMethod.Post, connection.BaseUrl.TrimEnd('/') + "/chat/completions")
            {
                Content = new ByteArrayContent(Body(request)) { Headers = { ContentType = new("application/json") } },
            };
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
            // ResponseHeadersRead returns as soon as the headers arrive and leaves the body
            // unbuffered, so ReadCapped can enforce the size cap while it streams.
            using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, limit.Token);
            // An error body is never read; only the numeric status reaches the caller, through the
            // exception.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"The chat endpoint answered HTTP {(int)response.StatusCode}.", null, response.StatusCode);
            // The requested model is passed on as the fallback name for when the reply carries
            // none.
            return Parse(await ReadCapped(response, request.MaxResponseBytes, limit.Token), request.Model);
        }
        catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested && limit.IsCancellationRequested)
        {
            // Reached only when the time limit fired and the caller's token did not. A caller
            // cancel propagates unchanged, while a timeout becomes a TaskCanceledException that
            // wraps a TimeoutException, which in turn holds the original cancellation.
            throw new TaskCanceledException($"The chat request did not finish within {seconds} seconds.",
                new TimeoutException($"The chat request did not finish within {seconds} seconds.", e));
        }
    }

    /// <summary>
    /// Writes the request as UTF-8 JSON: the model, the messages, an optional token limit, the
    /// sampling values and the response format. It always ends with stream set to false, because
    /// only a whole reply is parsed.
    /// </summary>
    static byte[] Body(CompatibleChatRequest request)
    {
        using var buffer = new MemoryStream();
        // The writer is disposed before ToArray so that its buffered bytes are flushed into the
        // stream; reading the buffer inside this block could return a partial body.
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            json.WriteString("model", request.Model);
            json.WriteStartArray("messages");
            foreach (var m in request.Messages)
            {
                json.WriteStartObject();
                json.WriteString("role", m.Role);
                json.WriteString("content", m.Content);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            // With OmitMaxOutputTokens set, no limit is sent. Otherwise TokenField picks the
            // property name: MaxCompletionTokens writes max_completion_tokens, and any other value
            // writes max_tokens.
            if (!request.OmitMaxOutputTokens)
                json.WriteNumber(request.TokenField == CompatibleChatTokenField.MaxCompletionTokens ? "max_completion_tokens" : "max_tokens", request.MaxOutputTokens);
            // A null temperature or top_p is left out rather than written as null.
            if (request.Temperature is { } temperature) json.WriteNumber("temperature", temperature);
            if (request.TopP is { } topP) json.WriteNumber("top_p", topP);
            if (request.ResponseFormat is { } format)
            {
                json.WritePropertyName("response_format");
                // The response format is written as its own JSON value under response_format.
                format.WriteTo(json);
            }
            json.WriteBoolean("stream", false);
            json.WriteEndObject();
        }
        return buffer.ToArray();
    }

    /// <summary>Reads at most <paramref name="cap"/> bytes; a longer body is refused, not cut.</summary>
    static async Task<byte[]> ReadCapped(HttpResponseMessage response, int cap, CancellationToken ct)
    {
        // A missing Content-Length makes this lifted comparison false, so a body of unknown length
        // is checked only while it streams below.
        if (response.Content.Headers.ContentLength > cap)
            throw new InvalidDataException($"The chat reply is larger than {cap} bytes.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var body = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct)) > 0)
        {
            // The check runs before each write. With a cap of 20000, a first 16384-byte chunk is
            // kept; a second chunk of 4000 bytes would make 20384, so it throws instead of
            // truncating.
            if (body.Length + read > cap) throw new InvalidDataException($"The chat reply is larger than {cap} bytes.");
            body.Write(chunk, 0, read);
        }
        return body.ToArray();
    }

    /// <summary>
    /// Only the first choice is used. A non-empty refusal wins over content and leaves the text
    /// empty, and a missing or non-object message also gives empty text.
    /// </summary>
    static CompatibleChatCompletion Parse(byte[] body, string requestedModel)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // choices must be a non-empty array. This InvalidDataException is not in the catch
            // filter, so it leaves Parse with its own message.
            if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                throw new InvalidDataException("The chat reply has no choices.");
            var choice = choices[0];
            var message = choice.TryGetProperty("message", out var m) ? m : default;
            var refusal = message.ValueKind == JsonValueKind.Object && message.TryGetProperty("refusal", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
            var text = refusal is { Length: > 0 } ? "" : message.ValueKind == JsonValueKind.Object && message.TryGetProperty("content", out var c) ? Text(c) : "";
            var finish = choice.TryGetProperty("finish_reason", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
            // Falls back to the requested model when the reply has no string model.
            var model = root.TryGetProperty("model", out var rm) && rm.ValueKind == JsonValueKind.String ? rm.GetString()! : requestedModel;
            var usage = root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object ? u : default;
            // HasUsage is true when any one of the three counts is a number. A usage object
            // holding only total_tokens still counts; an empty usage object does not.
            var completion = new CompatibleChatCompletion(text, [], model, finish,
                Count(usage, "prompt_tokens"), Count(usage, "completion_tokens"), true)
            {
                TotalTokens = Count(usage, "total_tokens"),
                HasUsage = usage.ValueKind == JsonValueKind.Object && (Count(usage, "prompt_tokens") ?? Count(usage, "completion_tokens") ?? Count(usage, "total_tokens")) is not null,
                HasContent = text.Length > 0,
                Refused = refusal is { Length: > 0 },
            };
            // A cut-off reply (length, content filter, ...) is not a completed one.
            return completion with { Completed = !completion.IsKnownIncompleteText };
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            // A choice that is not an object, or a usage count that is not a number, makes the
            // JsonElement accessors throw InvalidOperationException, which lands here together
            // with malformed JSON.
            throw new InvalidDataException("The chat reply could not be read.", e);
        }
    }

    /// <summary>Content is a string, or an array of parts whose text pieces are joined.</summary>
    static string Text(JsonElement content) => content.ValueKind switch
    {
        JsonValueKind.String => content.GetString()!,
        JsonValueKind.Array => string.Concat(content.EnumerateArray()
            .Where(p => p.ValueKind == JsonValueKind.Object && p.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
            .Select(p => p.GetProperty("text").GetString())),
        _ => "",
    };

    /// <summary>
    /// Yields null when usage is absent or the property is missing. A number outside the long range
    /// also gives null, because TryGetInt64 then returns false.
    /// </summary>
    static long? Count(JsonElement usage, string name) =>
        usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : null;
}
