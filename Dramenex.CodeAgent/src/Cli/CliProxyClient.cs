/*
 * Talks to an OpenAI-style chat endpoint through a caller-supplied HttpClient, building every
 * request against one base URI with an optional bearer header. The non-streaming call posts a
 * serialized request and maps the first choice into a ChatCompletionResult, retrying transient
 * status codes and dropped responses on a fixed delay schedule. The streaming call reads
 * server-sent event lines and yields typed deltas as they arrive. It also accumulates text,
 * reasoning, tool-call fragments and usage so it can yield one final result after the stream ends.
 * All JSON passes through the shared ChatJson options and the private wire records; model listing
 * is a single GET.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Cli;

/// <summary>
/// Minimal OpenAI-compatible HTTP client for the CLI proxy. Supports
/// non-streaming and streaming chat completions plus the proxy's
/// <c>GET /v1/models</c> catalogue. Vendor-neutral: the implementation is
/// plain OpenAI wire and nothing else.
/// </summary>
public sealed class CliProxyClient {

    /// <summary>
    /// Shape of the models catalogue reply; only the id of each entry in the data array is read.
    /// </summary>
    private sealed record ModelsResponse(
        [property: JsonPropertyName("data")] IReadOnlyList<ModelEntry> Data);

    private sealed record ModelEntry(
        [property: JsonPropertyName("id")] string Id);

    /// <summary>
    /// Supplied by the caller and not disposed by this class.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Always ends with a slash, so relative paths such as "models" are appended to the last
    /// segment rather than replacing it.
    /// </summary>
    private readonly Uri _baseUri;
    private readonly string? _apiKey;

    public CliProxyClient(HttpClient http, string baseUrl, string? apiKey = null) {
        // A null or empty base URL throws here, before any request is built.
        ArgumentException.ThrowIfNullOrEmpty(baseUrl);
        _http = http;
        _baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
        _apiKey = apiKey;
    }

    /// <summary>
    /// List the models the proxy is serving via
    /// <c>GET /v1/models</c>. The catalogue is environment-driven on the
    /// proxy side, so the returned ids match what the upstream providers
    /// expose today.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct = default) {
        using HttpRequestMessage req = NewRequest(HttpMethod.Get, "models");
        // The default completion option buffers the whole body before returning.
        HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // Any non-success status throws here with no retry, unlike the chat completion path.
        resp.EnsureSuccessStatusCode();
        ModelsResponse? body = await resp.Content
            .ReadFromJsonAsync<ModelsResponse>(ChatJson, ct)
            .ConfigureAwait(false);
        // A null body or an absent data array yields an empty list rather than an exception.
        return (body?.Data ?? [])
            .Select(m => m.Id)
            .ToList();
    }

    /// <summary>
    /// Delay before retrying after attempt n (0-based), and its length caps the retries. A 503 on
    /// attempts 0, 1 and 2 waits 400, 1200 and 3000 ms in turn, and a fourth failure on attempt 3
    /// is thrown.
    /// </summary>
    private static readonly int[] RetryDelaysMs = [400, 1200, 3_000];

    // -- Non-streaming chat completion --------------------------------------

    internal async Task<ChatCompletionResult> ChatCompletionAsync(ChatCompletionRequest request, CancellationToken ct = default) {
        // Each pass either returns, throws, or continues after a delay; attempt indexes
        // RetryDelaysMs.
        for (int attempt = 0; ; attempt++) {
            using HttpRequestMessage req = NewRequest(HttpMethod.Post, "chat/completions");
            // A fresh message and content are built on every pass because an HttpRequestMessage
            // that has been sent cannot be sent again.
            req.Content = CreateJsonContent(request);
            try {
                using HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) {
                    int statusCode = (int)resp.StatusCode;
                    // The error body is read so the proxy's explanation appears in the exception
                    // message.
                    string errBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    // Built before the retry decision but thrown only for non-transient codes or
                    // once all delays are used up.
                    HttpRequestException ex = new(
                        $"CLI proxy returned {(int)resp.StatusCode} {resp.ReasonPhrase}: {errBody}",
                        inner: null,
                        statusCode: (System.Net.HttpStatusCode)statusCode);
                    // Retry on transient status codes seen with smaller models.
                    if (IsTransientStatus(resp.StatusCode) && attempt < RetryDelaysMs.Length) {
                        // Cancelling ct during the wait ends the loop with an exception instead of
                        // another attempt.
                        await Task.Delay(RetryDelaysMs[attempt], ct).ConfigureAwait(false);
                        continue;
                    }
                    throw ex;
                }

                // A JSON null body is turned into an HttpRequestException, which the catch below
                // does not retry.
                ChatCompletionRaw? raw = await resp.Content
                    .ReadFromJsonAsync<ChatCompletionRaw>(ChatJson, ct)
                    .ConfigureAwait(false)
                    ?? throw new HttpRequestException("CLI proxy returned an empty response body");
            // Only the first choice is read. With no choices, content, reasoning and tool calls
            // fall back to null or empty and the finish reason to Unknown. Tool calls without an
            // id get positional ids "call_0", "call_1", and so on; a missing name or arguments
            // becomes "unknown" or "{}".
            return new ChatCompletionResult {
                Content = raw.Choices.Count > 0 ? raw.Choices[0].Message.Content : null,
                ReasoningContent = raw.Choices.Count > 0 ? raw.Choices[0].Message.ReasoningContent : null,
                ToolCalls = raw.Choices.Count > 0
                    ? raw.Choices[0].Message.ToolCalls?.Select((tc, idx) => new ChatToolCall(
                        tc.Id ?? $"call_{idx}",
                        tc.Function?.Name ?? "unknown",
                        tc.Function?.Arguments ?? "{}"))
                      .ToList() ?? []
                    : [],
                FinishReason = raw.Choices.Count > 0 ? MapFinishReason(raw.Choices[0].FinishReason) : FinishReason.Unknown,
                Usage = MapUsage(raw.Usage),
                Model = raw.Model
            };
            } catch (TaskCanceledException) when (!ct.IsCancellationRequested) {
                // Some gateways close HTTP/2 streams early for huge reasoning bodies.
                // Retry dropped responses because the CLI proxy usually has a valid result
                // ready by the time the stream is canceled.
                if (attempt >= RetryDelaysMs.Length) throw;
                // Reached only when the cancellation did not come from ct, such as an HttpClient
                // timeout or a dropped connection; caller cancellation bypasses the catch and
                // propagates. The same delay schedule and attempt cap apply as for transient
                // status codes.
                await Task.Delay(RetryDelaysMs[attempt], ct).ConfigureAwait(false);
                continue;
            }
        }
    }

    // -- Streaming chat completion (SSE -> typed event stream) ---------------

    internal async IAsyncEnumerable<ChatStreamEvent> ChatCompletionStreamAsync(ChatCompletionRequest request, [EnumeratorCancellation] CancellationToken ct = default) {
        using HttpRequestMessage? req = NewRequest(HttpMethod.Post, "chat/completions");
        // The with expression copies the caller's record with Stream and StreamOptions set,
        // leaving the original request unchanged.
        req.Content = CreateJsonContent(request with { Stream = true, StreamOptions = new ChatStreamOptions(true) });

        using HttpResponseMessage resp = await _http
            .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        // ResponseHeadersRead returns once headers arrive, so the body can be read line by line as
        // it streams; error statuses are not retried on this path.
        if (!resp.IsSuccessStatusCode) {
            string errBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new HttpRequestException(
                $"CLI proxy returned {(int)resp.StatusCode} {resp.ReasonPhrase}: {errBody}",
                inner: null,
                statusCode: resp.StatusCode);
        }
        {
            // The response's content stream, read through the StreamReader below for the rest of
            // the method.
            Stream stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using StreamReader? reader = new(stream);

            // Text and reasoning are yielded as deltas and also buffered here to build the final
            // result.
            StringBuilder textBuffer = new();
            StringBuilder reasoningBuffer = new();
            // Keyed by the provider's tool-call index; the sorted order fixes the order of the
            // final tool-call list whatever the arrival order.
            SortedDictionary<int, ToolCallAccum> toolCalls = new();
            UsageRaw? usage = null;
            string? modelId = null;
            // These two flags, together with the buffers, decide whether an early end of stream
            // still counts as a usable response.
            bool receivedDone = false;
            bool receivedAnyEvent = false;

            while (true) {
                string? line;
                try {
                    // A null return means the server closed the stream, which ends the loop like
                    // [DONE] but without setting receivedDone.
                    line = await reader.ReadLineAsync().ConfigureAwait(false);
                } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
                    // Some providers close the stream after a final usage chunk without a
                    // [DONE] sentinel. If we have already seen content or usage, treat that
                    // as a completed response instead of failing the turn.
                    if (receivedAnyEvent || textBuffer.Length > 0 || reasoningBuffer.Length > 0 || usage is not null)
                        break;
                    // Nothing usable arrived before the stream was cut, so the cancellation
                    // surfaces as a failure.
                    throw;
                }

                if (line is null)
                    break;

                // Only lines beginning with "data: " carry payloads; blank separator lines and any
                // other field lines are skipped. The prefix requires the space after the colon.
                if (!line.StartsWith("data: ", StringComparison.Ordinal))
                    continue;

                string json = line["data: ".Length..];
                // The sentinel ends reading; any lines after it are never consumed.
                if (json is "[DONE]") { receivedDone = true; break; }

                ChatCompletionStreamRaw? chunk;
                try {
                    chunk = JsonSerializer.Deserialize<ChatCompletionStreamRaw>(json, ChatJson);
                } catch {
                    // Malformed chunks are dropped silently and do not set receivedAnyEvent.
                    continue;
                }
                if (chunk is null) continue;
                receivedAnyEvent = true;

                // The last non-empty model value seen wins.
                if (chunk.Model is { Length: > 0 } chunkModel)
                    modelId = chunkModel;

                // Every choice's delta feeds the same buffers, so with several choices their text
                // is merged into one result.
                foreach (var choice in chunk.Choices) {
                    StreamDeltaRaw? delta = choice.Delta;
                    if (delta is null) continue;

                    if (delta.Content is { Length: > 0 } text) {
                        textBuffer.Append(text);
                        yield return new ChatStreamTextDelta(text);
                    }

                    if (delta.ReasoningContent is { Length: > 0 } reasoning) {
                        reasoningBuffer.Append(reasoning);
                        yield return new ChatStreamReasoningDelta(reasoning);
                    }

                    if (delta.ToolCalls is not null) {
                        foreach (var tc in delta.ToolCalls) {
                            // Fragments without an index cannot be matched to a call and are
                            // ignored.
                            if (tc.Index is not { } idx) continue;
                            // The first fragment for an index creates the entry and announces the
                            // call. If the id or name is not known yet, the announcement uses
                            // "call_{idx}" and "unknown"; later fragments only add arguments.
                            if (!toolCalls.TryGetValue(idx, out ToolCallAccum? entry)) {
                                entry = new ToolCallAccum { Id = tc.Id, Name = tc.Function?.Name };
                                yield return new ChatToolCallStart(idx, tc.Id ?? $"call_{idx}", tc.Function?.Name ?? "unknown");
                                toolCalls[idx] = entry;
                            }
                            // Fragments with empty arguments emit no delta. An id or name arriving
                            // on a later fragment still fills a blank entry only if that fragment
                            // also carries arguments.
                            if (tc.Function?.Arguments is "" or null) continue;
                            entry.Id ??= tc.Id;
                            entry.Name ??= tc.Function.Name;
                            entry.Arguments.Append(tc.Function.Arguments);
                            // Uses the entry's id, which can be a real id learned after the start
                            // event was sent with a placeholder.
                            yield return new ChatToolCallArgsDelta(entry.Id ?? $"call_{idx}", tc.Function.Arguments);
                        }
                    }

                    // A finish event is yielded per choice as soon as it arrives; it is not used
                    // for the final result's finish reason.
                    if (choice.FinishReason is { Length: > 0 }) {
                        yield return new ChatFinish(MapFinishReason(choice.FinishReason));
                    }
                }

                // A later usage chunk replaces an earlier one; MapUsage returns non-null for a
                // non-null input.
                if (chunk.Usage is { } u) {
                    usage = u;
                    yield return new ChatUsage(MapUsage(u)!);
                }
            }

            // Build the fallback result from any text accumulated during streaming
            // This ensures we always have something to return even if [DONE] was missing
            List<ChatToolCall> toolCallList = toolCalls.Values
                .Select((acc, i) => new ChatToolCall(
                    string.IsNullOrEmpty(acc.Id) ? $"call_{i}" : acc.Id,
                    string.IsNullOrEmpty(acc.Name) ? "unknown" : acc.Name,
                    acc.Arguments.Length > 0 ? acc.Arguments.ToString() : "{}"))
                .ToList();
            // Fallback ids here use the position in index order, not the provider's index. Indices
            // 0 and 2 without ids become "call_0" and "call_1" here, while the streamed events
            // used "call_0" and "call_2".
            bool hasToolCalls = toolCallList.Count > 0;
            bool hasContent = textBuffer.Length > 0 || reasoningBuffer.Length > 0 || hasToolCalls;

            // Throws only when no [DONE] arrived and not a single chunk parsed; any parsed chunk
            // leads to a final result.
            if (!receivedDone && !receivedAnyEvent && !hasContent) {
                throw new HttpRequestException($"CLI proxy stream ended without [DONE] sentinel. Model: {modelId ?? request.Model}");
            }

            // The final finish reason is ToolCalls if any tool call was collected and Stop
            // otherwise. A streamed "length" or "content_filter" is reported only through
            // ChatFinish events.
            yield return new ChatStreamFinal(new ChatCompletionResult {
                Content = textBuffer.Length > 0 ? textBuffer.ToString() : null,
                ReasoningContent = reasoningBuffer.Length > 0 ? reasoningBuffer.ToString() : null,
                ToolCalls = toolCallList,
                FinishReason = hasToolCalls ? FinishReason.ToolCalls : FinishReason.Stop,
                Usage = MapUsage(usage),
                Model = modelId
            });
        }
    }

    // -- Private helpers -----------------------------------------------------

    private static ChatCompletionUsage? MapUsage(UsageRaw? raw) {
        // Null input gives null, so callers can tell that the reply carried no usage.
        if (raw is null) return null;
        int prompt = raw.PromptTokens ?? 0;
        int completion = raw.CompletionTokens ?? 0;
        // Missing counts become 0 and a missing total is summed; prompt 120 and completion 30 with
        // no total give 150.
        int total = raw.TotalTokens ?? (prompt + completion);
        return new ChatCompletionUsage(
            prompt,
            completion,
            total,
            raw.CompletionTokensDetails?.ReasoningTokens,
            raw.PromptTokensDetails?.CachedTokens);
    }

    private HttpRequestMessage NewRequest(HttpMethod method, string relative) {
        // Resolved against the slash-terminated base URI, so "models" becomes ".../v1/models".
        var req = new HttpRequestMessage(method, new Uri(_baseUri, relative));
        // The header is added only for a non-empty key; otherwise requests go out with no
        // Authorization header.
        if (!string.IsNullOrEmpty(_apiKey))
            req.Headers.Add("Authorization", "Bearer " + _apiKey);
        return req;
    }

    private static ByteArrayContent CreateJsonContent(ChatCompletionRequest request) {
        // Serialized with ChatJson, so snake_case naming and null omission apply to outgoing
        // requests too.
        var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(request, ChatJson));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") {
            CharSet = "utf-8"
        };
        return content;
    }

    private static bool IsTransientStatus(System.Net.HttpStatusCode code) {
        // 502, 503, 504 and 429 are retried; every other failure status, including 500, is thrown
        // at once.
        return code is System.Net.HttpStatusCode.BadGateway
            or System.Net.HttpStatusCode.ServiceUnavailable
            or System.Net.HttpStatusCode.GatewayTimeout
            or System.Net.HttpStatusCode.TooManyRequests;
    }

    /// <summary>
    /// Unrecognized values map to Unknown rather than throwing.
    /// </summary>
    private static FinishReason MapFinishReason(string reason) => reason switch {
        "stop" => FinishReason.Stop,
        "tool_calls" => FinishReason.ToolCalls,
        "length" => FinishReason.Length,
        "content_filter" => FinishReason.ContentFilter,
        _ => FinishReason.Unknown
    };


    /// <summary>
    /// Shared by every request and reply in this class. Properties without JsonPropertyName get
    /// snake_case names, dictionary keys are written as given, and null values are omitted on
    /// write.
    /// </summary>
    internal static readonly JsonSerializerOptions ChatJson = new() {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // -- Wire types -----------------------------------------------------------

    private sealed record ChatCompletionRaw(
        [property: JsonPropertyName("choices")] IReadOnlyList<ChoiceRaw> Choices,
        [property: JsonPropertyName("usage")] UsageRaw? Usage = null,
        [property: JsonPropertyName("model")] string Model = null);

    /// <summary>
    /// All counts are nullable so replies that omit fields still deserialize; MapUsage supplies the
    /// defaults.
    /// </summary>
    private sealed record UsageRaw(
        [property: JsonPropertyName("prompt_tokens")] int? PromptTokens,
        [property: JsonPropertyName("completion_tokens")] int? CompletionTokens,
        [property: JsonPropertyName("total_tokens")] int? TotalTokens,
        [property: JsonPropertyName("prompt_tokens_details")] PromptTokensDetailsRaw? PromptTokensDetails = null,
        [property: JsonPropertyName("completion_tokens_details")] CompletionTokensDetailsRaw? CompletionTokensDetails = null);

    private sealed record PromptTokensDetailsRaw(
        [property: JsonPropertyName("cached_tokens")] int? CachedTokens);

    private sealed record CompletionTokensDetailsRaw(
        [property: JsonPropertyName("reasoning_tokens")] int? ReasoningTokens);

    /// <summary>
    /// Non-streaming choice carrying the complete message rather than deltas.
    /// </summary>
    private sealed record ChoiceRaw(
        [property: JsonPropertyName("message")] MessageRaw Message,
        [property: JsonPropertyName("finish_reason")] string FinishReason);

    private sealed record MessageRaw(
        [property: JsonPropertyName("role")] string Role,
        [property: JsonPropertyName("content")] string Content,
        [property: JsonPropertyName("tool_calls")] IReadOnlyList<ToolCallRaw>? ToolCalls,
        [property: JsonPropertyName("reasoning_content")] string ReasoningContent = null);

    /// <summary>
    /// Id is nullable; ChatCompletionAsync substitutes positional ids when it is absent.
    /// </summary>
    private sealed record ToolCallRaw(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("function")] ToolCallFunctionRaw Function);

    private sealed record ToolCallFunctionRaw(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("arguments")] string Arguments);

    /// <summary>
    /// Mutable per-index state for one streamed tool call. Id and Name keep the first non-null
    /// values seen, and Arguments concatenates fragments in arrival order.
    /// </summary>
    private sealed class ToolCallAccum {
        public string? Id;
        public string? Name;
        public readonly StringBuilder Arguments = new();
    }

    // -- Streaming wire types ---------------------------------------------------

    private sealed record ChatCompletionStreamRaw(
        [property: JsonPropertyName("choices")] IReadOnlyList<StreamChoiceRaw> Choices,
        [property: JsonPropertyName("usage")] UsageRaw? Usage = null,
        [property: JsonPropertyName("model")] string Model = null);

    /// <summary>
    /// Streaming choice carrying a partial delta instead of a whole message.
    /// </summary>
    private sealed record StreamChoiceRaw(
        [property: JsonPropertyName("delta")] StreamDeltaRaw Delta,
        [property: JsonPropertyName("finish_reason")] string FinishReason);

    private sealed record StreamDeltaRaw(
        [property: JsonPropertyName("content")] string? Content,
        [property: JsonPropertyName("reasoning_content")] string? ReasoningContent,
        [property: JsonPropertyName("tool_calls")] IReadOnlyList<StreamToolCallRaw>? ToolCalls);

    /// <summary>
    /// Index ties fragments of one tool call together across chunks; id and name may appear on only
    /// some fragments, which ToolCallAccum fills in.
    /// </summary>
    private sealed record StreamToolCallRaw(
        [property: JsonPropertyName("index")] int? Index,
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("function")] ToolCallFunctionRaw? Function);
}
