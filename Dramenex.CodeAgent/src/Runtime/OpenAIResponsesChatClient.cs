using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// OpenAI Responses API (<c>POST {endpoint}</c>, default api.openai.com/v1/responses) through
/// Microsoft.Extensions.AI. System text goes to instructions; function calls and results travel
/// as function_call and function_call_output input items; streaming reads the SSE events. Requests
/// are not stored server-side. When an acceptance wire trace is configured, each dispatch and its
/// response are recorded.
/// </summary>
public sealed class OpenAIResponsesChatClient : IChatClient
{
    /// <summary>
    /// Used when the constructor gets no endpoint.
    /// </summary>
    private static readonly Uri DefaultEndpoint = new("https://api.openai.com/v1/responses");

    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly string _defaultModel;
    private readonly string? _integrationAccountId;
    private readonly AcceptanceProviderWireTraceObserver? _wireTrace;
    private readonly Uri _endpoint;
    private readonly string? _chatGptAccountId;

    internal OpenAIResponsesChatClient(
        HttpClient http,
        string apiKey,
        string defaultModel,
        string? integrationAccountId,
        AcceptanceProviderWireTraceObserver? wireTrace,
        Uri? endpoint = null,
        string? chatGptAccountId = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        // An empty key or model fails at construction, not on the first request.
        ArgumentException.ThrowIfNullOrEmpty(apiKey);
        ArgumentException.ThrowIfNullOrEmpty(defaultModel);
        _http = http;
        _apiKey = apiKey;
        _defaultModel = defaultModel;
        _integrationAccountId = integrationAccountId;
        _wireTrace = wireTrace;
        _endpoint = endpoint ?? DefaultEndpoint;
        _chatGptAccountId = chatGptAccountId;
    }

    public async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        var body = BuildBody(messages, options, stream: false);
        var requestId = Guid.NewGuid().ToString("N");
        // The attempt is recorded before sending, so a request that fails still leaves a dispatch
        // entry.
        _wireTrace?.RecordDispatchAttempt(body, requestId, null, null, _integrationAccountId);
        using var request = BuildRequest(body, stream: false);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read in full before the status check so that an error message can include
        // it.
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfFailed(response, text);
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        // A successful response is traced only after it parses as JSON.
        Trace(body, requestId, response, root);
        return new ChatResponse(new ChatMessage(ChatRole.Assistant, ReadOutput(root)))
        {
            // If the response has no model, the model that was requested is reported.
            ModelId = root.TryGetProperty("model", out var model) ? model.GetString() : ResolveModel(options),
            FinishReason = MapFinish(root),
            Usage = MapUsage(root)
        };
    }

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var body = BuildBody(messages, options, stream: true);
        var requestId = Guid.NewGuid().ToString("N");
        _wireTrace?.RecordDispatchAttempt(body, requestId, null, null, _integrationAccountId);
        using var request = BuildRequest(body, stream: true);
        // ResponseHeadersRead lets the events be read as they arrive; the body is read whole only
        // on a failure status.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            ThrowIfFailed(response, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        var calls = new List<AIContent>();
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            // Only SSE data lines carry payloads. Event names, comments and blank lines are
            // skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var payload = line[5..].Trim();
            // [DONE] ends the stream without a final update.
            if (payload is "[DONE]") break;
            JsonDocument document;
            try { document = JsonDocument.Parse(payload); }
            catch (JsonException) { continue; }
            using (document)
            {
                var data = document.RootElement;
                switch (data.TryGetProperty("type", out var type) ? type.GetString() : null)
                {
                    case "response.output_text.delta":
                        yield return new ChatResponseUpdate(ChatRole.Assistant, data.GetProperty("delta").GetString());
                        break;
                    case "response.reasoning_summary_text.delta":
                        yield return new ChatResponseUpdate(ChatRole.Assistant, [new TextReasoningContent(data.GetProperty("delta").GetString())]);
                        break;
                    case "response.output_item.done" when data.GetProperty("item") is { } item &&
                                                          item.TryGetProperty("type", out var itemType) && itemType.GetString() == "function_call":
                        calls.Add(ReadFunctionCall(item));
                        break;
                    // An incomplete response also ends the stream. Any collected call makes the
                    // finish reason ToolCalls.
                    case "response.completed" or "response.incomplete":
                        var completed = data.GetProperty("response");
                        Trace(body, requestId, response, completed);
                        var contents = new List<AIContent>(calls);
                        if (MapUsage(completed) is { } usage) contents.Add(new UsageContent(usage));
                        yield return new ChatResponseUpdate(ChatRole.Assistant, contents)
                        {
                            ModelId = completed.TryGetProperty("model", out var model) ? model.GetString() : ResolveModel(options),
                            FinishReason = calls.Count > 0 ? ChatFinishReason.ToolCalls : MapFinish(completed)
                        };
                        yield break;
                    // The raw event payload goes into the exception message.
                    case "response.failed" or "error":
                        throw new HttpRequestException($"OpenAI Responses stream failed: {payload}");
                }
            }
        }
    }

    /// <summary>
    /// Returns this client only for unkeyed requests of a type it implements.
    /// </summary>
    public object? GetService(Type serviceType, object? serviceKey = null) =>
        serviceKey is null && serviceType.IsInstanceOfType(this) ? this : null;

    /// <summary>
    /// The HttpClient is not disposed here, so its lifetime is left to whoever passed it in.
    /// </summary>
    public void Dispose()
    {
    }

    private string BuildBody(IEnumerable<ChatMessage> messages, ChatOptions? options, bool stream)
    {
        var instructions = new StringBuilder();
        var input = new JsonArray();
        foreach (var message in messages)
        {
            // System messages are left out of input and joined into instructions with a blank line
            // between them.
            if (message.Role == ChatRole.System)
            {
                if (instructions.Length > 0) instructions.Append("\n\n");
                instructions.Append(message.Text);
                continue;
            }
            var assistant = message.Role == ChatRole.Assistant;
            var parts = new JsonArray();
            foreach (var content in message.Contents)
            {
                switch (content)
                {
                    // Empty text is dropped. Assistant text is sent as output_text and all other
                    // text as input_text.
                    case TextContent { Text.Length: > 0 } text:
                        parts.Add(new JsonObject { ["type"] = assistant ? "output_text" : "input_text", ["text"] = text.Text });
                        break;
                    // Images are sent only from non-assistant messages, inlined as base64 data
                    // URLs. Other data content is dropped.
                    case DataContent { MediaType: { } mediaType } data when !assistant && mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase):
                        parts.Add(new JsonObject { ["type"] = "input_image", ["image_url"] = $"data:{mediaType};base64,{Convert.ToBase64String(data.Data.Span)}" });
                        break;
                    // Calls and results become top-level input items. They are added while the
                    // parts are scanned, so they come before this message's own text item.
                    case FunctionCallContent call:
                        input.Add(new JsonObject
                        {
                            ["type"] = "function_call",
                            ["call_id"] = call.CallId,
                            ["name"] = call.Name,
                            ["arguments"] = JsonSerializer.Serialize(call.Arguments ?? new Dictionary<string, object?>())
                        });
                        break;
                    case FunctionResultContent result:
                        input.Add(new JsonObject
                        {
                            ["type"] = "function_call_output",
                            ["call_id"] = result.CallId,
                            ["output"] = result.Result switch
                            {
                                null => "",
                                string s => s,
                                JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
                                var other => JsonSerializer.Serialize(other)
                            }
                        });
                        break;
                }
            }
            // A message that has only calls, results or dropped content adds no message item.
            if (parts.Count > 0)
                input.Add(new JsonObject { ["role"] = assistant ? "assistant" : "user", ["content"] = parts });
        }

        var body = new JsonObject
        {
            ["model"] = ResolveModel(options),
            ["input"] = input,
            ["stream"] = stream,
            ["store"] = false
        };
        if (instructions.Length > 0) body["instructions"] = instructions.ToString();
        // A zero or unset MaxOutputTokens leaves the field out, so the service default applies.
        if (options?.MaxOutputTokens is > 0) body["max_output_tokens"] = options.MaxOutputTokens;
        // The reasoning block is sent only when an effort value is set; summary "auto" asks for
        // the reasoning summaries the response and stream readers pick up.
        if (options?.AdditionalProperties?.TryGetValue(CliProxyChatClient.ReasoningEffortKey, out var effort) == true && effort?.ToString() is { Length: > 0 } effortText)
            body["reasoning"] = new JsonObject { ["effort"] = effortText, ["summary"] = "auto" };
        // Only function declarations are sent; other tool kinds are ignored.
        var tools = options?.Tools?.OfType<AIFunctionDeclaration>().ToList();
        if (tools is { Count: > 0 })
        {
            body["tools"] = new JsonArray([.. tools.Select(tool => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["name"] = tool.Name,
                ["description"] = tool.Description,
                ["parameters"] = JsonNode.Parse(tool.JsonSchema.GetRawText())
            })]);
            // A named required function takes precedence over a general "required".
            var required = ChatToolChoice.RequiredFunctionName(options);
            if (required is not null)
                body["tool_choice"] = new JsonObject { ["type"] = "function", ["name"] = required };
            else if (ChatToolChoice.RequiresToolCall(options))
                body["tool_choice"] = "required";
        }
        return body.ToJsonString();
    }

    private HttpRequestMessage BuildRequest(string body, bool stream)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(stream ? "text/event-stream" : "application/json"));
        // The header is sent only when the account id is not blank.
        if (!string.IsNullOrWhiteSpace(_chatGptAccountId)) request.Headers.Add("chatgpt-account-id", _chatGptAccountId);
        return request;
    }

    private void Trace(string body, string requestId, HttpResponseMessage response, JsonElement completed)
    {
        if (_wireTrace is null) return;
        var counts = AcceptanceProviderWireTraceObserver.CountReasoningSummary(
            completed.TryGetProperty("output", out var output) ? output : null);
        _wireTrace.Record(
            body, requestId, null, null, _integrationAccountId, (int)response.StatusCode,
            completed.TryGetProperty("model", out var model) ? model.GetString() : null,
            completed.TryGetProperty("service_tier", out var tier) ? tier.GetString() : null,
            counts[0], counts[1]);
    }

    private static List<AIContent> ReadOutput(JsonElement root)
    {
        var contents = new List<AIContent>();
        if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array) return contents;
        foreach (var item in output.EnumerateArray())
        {
            switch (item.TryGetProperty("type", out var type) ? type.GetString() : null)
            {
                case "message":
                    foreach (var part in item.GetProperty("content").EnumerateArray())
                        if (part.TryGetProperty("text", out var text)) contents.Add(new TextContent(text.GetString()));
                    break;
                case "reasoning" when item.TryGetProperty("summary", out var summary) && summary.ValueKind == JsonValueKind.Array:
                    foreach (var part in summary.EnumerateArray())
                        if (part.TryGetProperty("text", out var text)) contents.Add(new TextReasoningContent(text.GetString()));
                    break;
                case "function_call":
                    contents.Add(ReadFunctionCall(item));
                    break;
            }
        }
        return contents;
    }

    private static FunctionCallContent ReadFunctionCall(JsonElement item)
    {
        var arguments = new Dictionary<string, object?>(StringComparer.Ordinal);
        // The service returns arguments as a JSON string, which has to be parsed a second time. A
        // non-object value gives no arguments; malformed JSON throws JsonException.
        var raw = item.TryGetProperty("arguments", out var args) ? args.GetString() : null;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            using var parsed = JsonDocument.Parse(raw);
            if (parsed.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var property in parsed.RootElement.EnumerateObject())
                    arguments[property.Name] = property.Value.Clone();
        }
        // GetProperty throws when call_id or name is missing.
        return new FunctionCallContent(item.GetProperty("call_id").GetString()!, item.GetProperty("name").GetString()!, arguments);
    }

    private static ChatFinishReason? MapFinish(JsonElement response)
    {
        // A function call anywhere in the output gives ToolCalls whatever the status says.
        if (response.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Array &&
            output.EnumerateArray().Any(item => item.TryGetProperty("type", out var type) && type.GetString() == "function_call"))
            return ChatFinishReason.ToolCalls;
        var status = response.TryGetProperty("status", out var value) ? value.GetString() : null;
        return status switch
        {
            "completed" => ChatFinishReason.Stop,
            "incomplete" when response.TryGetProperty("incomplete_details", out var details) &&
                             details.TryGetProperty("reason", out var reason) && reason.GetString() == "content_filter" => ChatFinishReason.ContentFilter,
            "incomplete" => ChatFinishReason.Length,
            null => null,
            _ => new ChatFinishReason(status)
        };
    }

    private static UsageDetails? MapUsage(JsonElement response)
    {
        if (!response.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object) return null;
        // Missing or non-number fields give null instead of throwing.
        static long? Read(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : null;
        return new UsageDetails
        {
            InputTokenCount = Read(usage, "input_tokens"),
            OutputTokenCount = Read(usage, "output_tokens"),
            TotalTokenCount = Read(usage, "total_tokens"),
            CachedInputTokenCount = usage.TryGetProperty("input_tokens_details", out var input) ? Read(input, "cached_tokens") : null,
            ReasoningTokenCount = usage.TryGetProperty("output_tokens_details", out var output) ? Read(output, "reasoning_tokens") : null
        };
    }

    private string ResolveModel(ChatOptions? options) =>
        string.IsNullOrWhiteSpace(options?.ModelId) ? _defaultModel : options.ModelId;

    private static void ThrowIfFailed(HttpResponseMessage response, string body)
    {
        if (response.IsSuccessStatusCode) return;
        throw new HttpRequestException(
            $"OpenAI HTTP {(int)response.StatusCode}: {(body.Length > 400 ? body[..400] : body)}",
            inner: null,
            statusCode: response.StatusCode);
    }
}
