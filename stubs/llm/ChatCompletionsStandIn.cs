// Stand-in for an OpenAI-compatible LLM provider (POST {base}/chat/completions, plain and SSE
// streaming). It is no model: the answer is computed from the request. When tools are offered and
// the last message is the user's, it calls the first tool, filling each string parameter of its
// schema with the first of its enum values or else the last word of the user's message; after a tool
// result it answers "Tool result: <content>"; otherwise it answers "You said: <text>". Asked for a
// json_schema response_format, it answers a value of that schema whose strings hold that answer
// (cut to their maxLength), arrays empty, numbers at their minimum. Usage counts words.
// For a subscription account's status it also serves GET /api/oauth/usage (the share of a
// five-hour and a seven-day word budget that the caller's bearer key has used on it, each window
// resetting one length after its first request) and GET /api/oauth/profile (an organization id
// derived from that key).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Stubs.Llm;

public sealed class ChatCompletionsStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly List<JsonObject> _requests = [];
    private readonly List<(string Key, DateTimeOffset At, int Tokens)> _served = [];
    private static readonly (string Name, TimeSpan Length, int Budget)[] UsageWindows =
        [("five_hour", TimeSpan.FromHours(5), 1_000), ("seven_day", TimeSpan.FromDays(7), 10_000)];

    public ChatCompletionsStandIn() : this(0)
    {
    }

    /// <summary>Listens on the given loopback port; 0 takes a free one.</summary>
    public ChatCompletionsStandIn(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}/v1/";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The provider base URL to put in the settings.</summary>
    public string BaseUrl { get; }

    /// <summary>Request bodies received so far.</summary>
    public IReadOnlyList<JsonObject> Requests { get { lock (_requests) return [.. _requests]; } }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (_stop.IsCancellationRequested || !_listener.IsListening) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        var key = context.Request.Headers["Authorization"] is { } authorization && authorization.StartsWith("Bearer ", StringComparison.Ordinal)
            ? authorization["Bearer ".Length..]
            : "";
        try
        {
            if (context.Request.HttpMethod == "GET" && context.Request.Url!.AbsolutePath is "/api/oauth/usage" or "/api/oauth/profile")
            {
                response.StatusCode = key.Length == 0 ? 401 : 200;
                if (key.Length == 0) return;
                response.ContentType = "application/json";
                var account = context.Request.Url.AbsolutePath.EndsWith("usage", StringComparison.Ordinal) ? Usage(key) : Profile(key);
                await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(account.ToJsonString())).ConfigureAwait(false);
                return;
            }
            if (context.Request.HttpMethod != "POST" || !context.Request.Url!.AbsolutePath.EndsWith("/chat/completions", StringComparison.Ordinal))
            {
                response.StatusCode = 404;
                return;
            }
            // A chat request is answered with or without a bearer key, whereas the OpenAI API
            // refuses a missing key with 401.
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = JsonNode.Parse(await reader.ReadToEndAsync().ConfigureAwait(false))!.AsObject();
            lock (_requests) _requests.Add(body);
            var model = (string?)body["model"] ?? "stand-in";
            var (text, toolCall) = Answer(body);
            var promptTokens = CountWords(body["messages"]!.ToJsonString());
            var completionTokens = CountWords(text ?? toolCall?.ToJsonString() ?? "");
            var usage = new JsonObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens, ["total_tokens"] = promptTokens + completionTokens };
            lock (_served) _served.Add((key, DateTimeOffset.UtcNow, promptTokens + completionTokens));
            var finish = toolCall is null ? "stop" : "tool_calls";
            if ((bool?)body["stream"] == true)
            {
                response.ContentType = "text/event-stream";
                await using var output = new StreamWriter(response.OutputStream, new UTF8Encoding(false));
                async Task Send(JsonObject chunk) => await output.WriteAsync($"data: {chunk.ToJsonString()}\n\n").ConfigureAwait(false);
                JsonObject Chunk(JsonObject delta, string? reason) => new()
                {
                    ["model"] = model,
                    ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = reason })
                };
                if (toolCall is not null)
                {
                    var function = toolCall["function"]!.AsObject();
                    await Send(Chunk(new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject { ["index"] = 0, ["id"] = (string?)toolCall["id"], ["function"] = new JsonObject { ["name"] = (string?)function["name"], ["arguments"] = "" } }) }, null));
                    await Send(Chunk(new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject { ["index"] = 0, ["function"] = new JsonObject { ["arguments"] = (string?)function["arguments"] } }) }, null));
                }
                else
                {
                    foreach (var piece in SplitKeepingSpaces(text!))
                        await Send(Chunk(new JsonObject { ["content"] = piece }, null));
                }
                await Send(Chunk(new JsonObject(), finish));
                // The usage chunk is always sent when streaming; the OpenAI API sends it only when
                // stream_options.include_usage is true.
                await Send(new JsonObject { ["model"] = model, ["choices"] = new JsonArray(), ["usage"] = usage });
                await output.WriteAsync("data: [DONE]\n\n").ConfigureAwait(false);
            }
            else
            {
                var message = new JsonObject { ["role"] = "assistant", ["content"] = text };
                if (toolCall is not null) message["tool_calls"] = new JsonArray(toolCall);
                // The reply has no id, object or created field, all of which OpenAI chat
                // completion responses carry.
                var json = new JsonObject
                {
                    ["model"] = model,
                    ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
                    ["usage"] = usage
                };
                response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
                await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // Any failure, a malformed body included, ends as a bare 500; the OpenAI API answers a
            // bad request with 400 and a JSON error object.
            response.StatusCode = 500;
        }
        finally
        {
            response.Close();
        }
    }

    private JsonObject Usage(string key)
    {
        var now = DateTimeOffset.UtcNow;
        var usage = new JsonObject();
        foreach (var (name, length, budget) in UsageWindows)
        {
            List<(string Key, DateTimeOffset At, int Tokens)> inWindow;
            lock (_served) inWindow = _served.Where(served => served.Key == key && served.At > now - length).ToList();
            usage[name] = new JsonObject
            {
                ["utilization"] = Math.Min(100, Math.Round(inWindow.Sum(served => served.Tokens) * 100.0 / budget, 1)),
                ["resets_at"] = inWindow.Count == 0 ? null : (inWindow.Min(served => served.At) + length).ToString("O"),
            };
        }
        return usage;
    }

    private static JsonObject Profile(string key) => new()
    {
        ["organization"] = new JsonObject { ["uuid"] = new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(key))).ToString() },
    };

    private static (string? Text, JsonObject? ToolCall) Answer(JsonObject body)
    {
        var messages = body["messages"]!.AsArray();
        var last = messages[^1]!.AsObject();
        var responseSchema = (string?)body["response_format"]?["type"] == "json_schema" ? body["response_format"]!["json_schema"]?["schema"] : null;
        if ((string?)last["role"] == "tool")
            return (Shaped(responseSchema, $"Tool result: {ContentText(last["content"])}"), null);
        var userText = ContentText(last["content"]);
        if (body["tools"] is JsonArray { Count: > 0 } tools)
        {
            var function = tools[0]!["function"]!.AsObject();
            var lastWord = userText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            var arguments = new JsonObject();
            if (function["parameters"]?["properties"] is JsonObject properties)
                foreach (var (name, schema) in properties)
                    if ((string?)schema?["type"] == "string") arguments[name] = schema!["enum"] is JsonArray { Count: > 0 } values ? values[0]!.DeepClone() : lastWord;
            return (null, new JsonObject
            {
                ["id"] = $"call_{messages.Count}",
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = (string?)function["name"], ["arguments"] = arguments.ToJsonString() }
            });
        }
        return (Shaped(responseSchema, $"You said: {userText}"), null);
    }

    private static string Shaped(JsonNode? schema, string text) => schema is null ? text : Instance(schema, text)?.ToJsonString() ?? "null";

    private static JsonNode? Instance(JsonNode? schema, string text) => (string?)schema?["type"] switch
    {
        "object" => new JsonObject((schema!["properties"] as JsonObject ?? []).Select(property => KeyValuePair.Create(property.Key, Instance(property.Value, text)))),
        "array" => new JsonArray(),
        "integer" or "number" => schema!["minimum"]?.DeepClone() ?? 0,
        "boolean" => false,
        "string" when schema!["enum"] is JsonArray { Count: > 0 } values => values[0]!.DeepClone(),
        "string" => text[..Math.Min(text.Length, (int?)schema!["maxLength"] ?? text.Length)],
        _ => null
    };

    private static string ContentText(JsonNode? content) => content switch
    {
        JsonValue value => value.ToString(),
        JsonArray parts => string.Join(" ", parts.Select(part => (string?)part?["text"]).Where(text => text is not null)),
        _ => ""
    };

    private static IEnumerable<string> SplitKeepingSpaces(string text)
    {
        var start = 0;
        for (var i = 1; i < text.Length; i++)
            if (text[i] == ' ') { yield return text[start..i]; start = i; }
        yield return text[start..];
    }

    private static int CountWords(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Close();
    }
}
