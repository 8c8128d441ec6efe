using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Anthropic Messages API (<c>POST v1/messages</c>) through Microsoft.Extensions.AI. System
/// messages go to the top-level system field, function calls and results travel as tool_use and
/// tool_result blocks, and streaming reads the SSE event stream. The endpoint is the named
/// HttpClient's BaseAddress when one is set, else api.anthropic.com.
/// </summary>
public sealed class AnthropicChatClient : IChatClient
{
    private const string ApiVersion = "2023-06-01";
    private const int DefaultMaxTokens = 8192;
    /// <summary>
    /// Shared by MapUsage and ReadCacheCreationTokens. Both must use the same key.
    /// </summary>
    private const string CacheCreationKey = "cache_creation_input_tokens";
    private static readonly Uri DefaultBaseAddress = new("https://api.anthropic.com/");

    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly string _defaultModel;
    private readonly ILogger _logger;
    private readonly Uri _messagesUri;

    public AnthropicChatClient(HttpClient http, string apiKey, string defaultModel, ILogger? logger = null, Uri? baseAddress = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentException.ThrowIfNullOrEmpty(apiKey);
        ArgumentException.ThrowIfNullOrEmpty(defaultModel);
        _http = http;
        _apiKey = apiKey;
        _defaultModel = defaultModel;
        _logger = logger ?? NullLogger.Instance;
        _messagesUri = new Uri(baseAddress ?? http.BaseAddress ?? DefaultBaseAddress, "v1/messages");
    }

    /// <summary>Cache-creation input tokens this adapter records in UsageDetails.AdditionalCounts.</summary>
    public static int? ReadCacheCreationTokens(UsageDetails? usage) =>
        usage?.AdditionalCounts is { } counts && counts.TryGetValue(CacheCreationKey, out var value) ? (int)value : null;

    public async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        using var request = BuildRequest(messages, options, stream: false);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so the exception message can include it.
        ThrowIfFailed(response, body);
        var root = JsonNode.Parse(body)!.AsObject();
        var contents = new List<AIContent>();
        // A missing content array gives an empty assistant message. Block types not listed below
        // are dropped.
        foreach (var block in root["content"]?.AsArray() ?? [])
        {
            switch ((string?)block?["type"])
            {
                case "text":
                    contents.Add(new TextContent((string?)block!["text"]));
                    break;
                case "thinking":
                    contents.Add(new TextReasoningContent((string?)block!["thinking"]));
                    break;
                case "tool_use":
                    contents.Add(new FunctionCallContent((string)block!["id"]!, (string)block["name"]!, ToArguments(block["input"])));
                    break;
            }
        }
        return new ChatResponse(new ChatMessage(ChatRole.Assistant, contents))
        {
            ModelId = (string?)root["model"] ?? ResolveModel(options),
            FinishReason = MapStopReason((string?)root["stop_reason"]),
            Usage = MapUsage(root["usage"])
        };
    }

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var request = BuildRequest(messages, options, stream: true);
        // ResponseHeadersRead lets events be read as they arrive. The error body is read only on
        // failure.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            ThrowIfFailed(response, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        // Tool-use blocks arrive as a start event and input_json_delta fragments, keyed by index.
        var toolBlocks = new SortedDictionary<int, (string Id, string Name, StringBuilder Input)>();
        string? model = null;
        JsonNode? startUsage = null;
        JsonNode? finalUsage = null;
        string? stopReason = null;
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            // Only "data:" lines matter. "event:" lines and blank separators are skipped, and the
            // type is read from the JSON instead.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            JsonObject data;
            // A data line that is not JSON is skipped rather than ending the stream.
            try { data = JsonNode.Parse(line[5..].Trim())!.AsObject(); }
            catch (JsonException) { continue; }
            switch ((string?)data["type"])
            {
                case "message_start":
                    model = (string?)data["message"]?["model"];
                    startUsage = data["message"]?["usage"];
                    break;
                case "content_block_start":
                    var started = data["content_block"]!;
                    // Text and thinking blocks need no start state, because their deltas carry the
                    // content directly.
                    if (started["type"]?.GetValue<string>() == "tool_use")
                        toolBlocks[data["index"]!.GetValue<int>()] = (started["id"]!.GetValue<string>(), started["name"]!.GetValue<string>(), new StringBuilder());
                    break;
                case "content_block_delta":
                    var delta = data["delta"]!;
                    switch ((string?)delta["type"])
                    {
                        case "text_delta":
                            yield return new ChatResponseUpdate(ChatRole.Assistant, (string?)delta["text"]) { ModelId = model };
                            break;
                        case "thinking_delta":
                            yield return new ChatResponseUpdate(ChatRole.Assistant, [new TextReasoningContent((string?)delta["thinking"])]) { ModelId = model };
                            break;
                        case "input_json_delta":
                            // A fragment for an index with no tool_use start is dropped.
                            if (toolBlocks.TryGetValue(data["index"]!.GetValue<int>(), out var block))
                                block.Input.Append((string?)delta["partial_json"]);
                            break;
                    }
                    break;
                case "message_delta":
                    // Keeps the last non-null value, so a later message_delta without these fields
                    // does not erase them.
                    stopReason = (string?)data["delta"]?["stop_reason"] ?? stopReason;
                    finalUsage = data["usage"] ?? finalUsage;
                    break;
                case "error":
                    // Throws mid-enumeration. Updates already yielded are not taken back.
                    throw new HttpRequestException($"Anthropic stream error: {data["error"]?["message"]}");
            }
        }

        // Tool calls are emitted only once, in the final update, together with usage and the
        // finish reason.
        var finalContents = new List<AIContent>();
        foreach (var (_, block) in toolBlocks)
            finalContents.Add(new FunctionCallContent(block.Id, block.Name, ToArguments(block.Input.Length == 0 ? null : JsonNode.Parse(block.Input.ToString()))));
        // message_start carries the input counts and message_delta the output count.
        var usage = MapUsage(Merge(startUsage, finalUsage));
        if (usage is not null) finalContents.Add(new UsageContent(usage));
        yield return new ChatResponseUpdate(ChatRole.Assistant, finalContents)
        {
            ModelId = model ?? ResolveModel(options),
            FinishReason = MapStopReason(stopReason)
        };
    }

    public object? GetService(Type serviceType, object? serviceKey = null) =>
        serviceKey is null && serviceType.IsInstanceOfType(this) ? this : null;

    /// <summary>
    /// The HttpClient is passed in and is not disposed here.
    /// </summary>
    public void Dispose()
    {
    }

    private HttpRequestMessage BuildRequest(IEnumerable<ChatMessage> messages, ChatOptions? options, bool stream)
    {
        var system = new StringBuilder();
        var wire = new JsonArray();
        foreach (var message in messages)
        {
            if (message.Role == ChatRole.System)
            {
                // Several system messages are joined with a blank line. Only their text is sent.
                if (system.Length > 0) system.Append("\n\n");
                system.Append(message.Text);
                continue;
            }
            var blocks = new JsonArray();
            foreach (var content in message.Contents)
            {
                switch (content)
                {
                    // Empty text parts are skipped. A message left with no blocks is not sent at
                    // all.
                    case TextContent { Text.Length: > 0 } text:
                        blocks.Add(new JsonObject { ["type"] = "text", ["text"] = text.Text });
                        break;
                    case FunctionCallContent call:
                        blocks.Add(new JsonObject
                        {
                            ["type"] = "tool_use",
                            ["id"] = call.CallId,
                            ["name"] = call.Name,
                            ["input"] = JsonSerializer.SerializeToNode(call.Arguments ?? new Dictionary<string, object?>())
                        });
                        break;
                    case FunctionResultContent result:
                        blocks.Add(new JsonObject
                        {
                            ["type"] = "tool_result",
                            ["tool_use_id"] = result.CallId,
                            ["content"] = result.Result switch
                            {
                                null => "",
                                string s => s,
                                JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
                                var other => JsonSerializer.Serialize(other)
                            },
                            ["is_error"] = result.Exception is not null ? true : null
                        });
                        break;
                    // Only image data is sent. Other media types are dropped.
                    case DataContent { MediaType: { } mediaType } data when mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase):
                        blocks.Add(new JsonObject
                        {
                            ["type"] = "image",
                            ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = mediaType, ["data"] = Convert.ToBase64String(data.Data.Span) }
                        });
                        break;
                }
            }
            if (blocks.Count == 0) continue;
            // Tool results are user-turn content in the Messages API.
            var role = message.Role == ChatRole.Assistant ? "assistant" : "user";
            wire.Add(new JsonObject { ["role"] = role, ["content"] = blocks });
        }

        var body = new JsonObject
        {
            ["model"] = ResolveModel(options),
            ["max_tokens"] = options?.MaxOutputTokens is > 0 ? options.MaxOutputTokens : DefaultMaxTokens,
            ["messages"] = wire,
            ["stream"] = stream
        };
        if (system.Length > 0) body["system"] = system.ToString();
        if (options?.Temperature is { } temperature) body["temperature"] = temperature;
        // Only function declarations are sent, and tool_choice is set only when at least one is
        // present.
        var tools = options?.Tools?.OfType<AIFunctionDeclaration>().ToList();
        if (tools is { Count: > 0 })
        {
            body["tools"] = new JsonArray([.. tools.Select(tool => (JsonNode)new JsonObject
            {
                ["name"] = tool.Name,
                ["description"] = tool.Description,
                ["input_schema"] = JsonNode.Parse(tool.JsonSchema.GetRawText())
            })]);
            // A named required function takes precedence over the plain "must call some tool"
            // setting.
            var required = ChatToolChoice.RequiredFunctionName(options);
            if (required is not null)
                body["tool_choice"] = new JsonObject { ["type"] = "tool", ["name"] = required };
            else if (ChatToolChoice.RequiresToolCall(options))
                body["tool_choice"] = new JsonObject { ["type"] = "any" };
        }

        var request = new HttpRequestMessage(HttpMethod.Post, _messagesUri)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.Add("x-api-key", _apiKey);
        request.Headers.Add("anthropic-version", ApiVersion);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(stream ? "text/event-stream" : "application/json"));
        return request;
    }

    private void ThrowIfFailed(HttpResponseMessage response, string body)
    {
        if (response.IsSuccessStatusCode) return;
        _logger.LogWarning("Anthropic returned HTTP {Status}", (int)response.StatusCode);
        // The body is cut to 400 characters. The status code is kept on the exception for callers
        // to inspect.
        throw new HttpRequestException(
            $"Anthropic HTTP {(int)response.StatusCode}: {(body.Length > 400 ? body[..400] : body)}",
            inner: null,
            statusCode: response.StatusCode);
    }

    private string ResolveModel(ChatOptions? options) =>
        string.IsNullOrWhiteSpace(options?.ModelId) ? _defaultModel : options.ModelId;

    private static Dictionary<string, object?> ToArguments(JsonNode? input)
    {
        var arguments = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (input is JsonObject obj)
            foreach (var (name, value) in obj)
                arguments[name] = value is null ? null : JsonSerializer.Deserialize<JsonElement>(value.ToJsonString());
        return arguments;
    }

    /// <summary>
    /// Stop reasons not listed pass through as a custom ChatFinishReason.
    /// </summary>
    private static ChatFinishReason? MapStopReason(string? reason) => reason switch
    {
        null => null,
        "end_turn" or "stop_sequence" => ChatFinishReason.Stop,
        "tool_use" => ChatFinishReason.ToolCalls,
        "max_tokens" => ChatFinishReason.Length,
        "refusal" => ChatFinishReason.ContentFilter,
        _ => new ChatFinishReason(reason)
    };

    private static JsonNode? Merge(JsonNode? start, JsonNode? final)
    {
        if (start is null) return final;
        var merged = start.DeepClone().AsObject();
        if (final is JsonObject finalObject)
            foreach (var (name, value) in finalObject)
                if (value is not null) merged[name] = value.DeepClone();
        return merged;
    }

    private static UsageDetails? MapUsage(JsonNode? usage)
    {
        if (usage is null) return null;
        // Input counts include cache reads and cache creation. For input 100, cacheRead 900,
        // creation 50 and output 20: InputTokenCount is 1050 and TotalTokenCount is 1070.
        var input = (long?)usage["input_tokens"] ?? 0;
        var output = (long?)usage["output_tokens"] ?? 0;
        var cacheRead = (long?)usage["cache_read_input_tokens"];
        var cacheCreation = (long?)usage["cache_creation_input_tokens"];
        var details = new UsageDetails
        {
            InputTokenCount = input + (cacheRead ?? 0) + (cacheCreation ?? 0),
            OutputTokenCount = output,
            TotalTokenCount = input + (cacheRead ?? 0) + (cacheCreation ?? 0) + output,
            CachedInputTokenCount = cacheRead
        };
        // Cache creation has no UsageDetails field of its own, so it goes in AdditionalCounts only
        // when reported.
        if (cacheCreation is { } created)
            details.AdditionalCounts = new AdditionalPropertiesDictionary<long> { [CacheCreationKey] = created };
        return details;
    }
}
