/*
 * Adapts the Microsoft.Extensions.AI chat client interface to the Gemini generateContent REST
 * endpoints, both as a single response and as a server-sent-event stream. Each call resolves a
 * model name and turns the chat history, options and tool declarations into a private request
 * record. Tool schemas are expanded and pruned to a supported field set before the request is
 * posted with a fixed retry schedule for transient failures. Responses are mapped back into text,
 * optional reasoning, function calls carrying the provider's call id and thought signature, usage
 * counts and finish reasons. When a reply reports a malformed function call, or a stream ends
 * without visible text or a tool call, one extra non-streaming request may be sent before the call
 * gives up with an IOException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dramenex.Wire;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Holds only configuration set in the constructor and never changed afterwards; all per-call state
/// lives in locals of the two public methods.
/// </summary>
public sealed class GeminiChatClient : IChatClient
{
    /// <summary>
    /// Output token cap used when options give none or a non-positive value; BuildThinkingConfig
    /// also reuses it as the medium thinking budget.
    /// </summary>
    private const int DefaultMaxOutputTokens = 8192;
    /// <summary>
    /// Limits enforced by SanitizeFunctionSchema and the reference expander: the raw schema text
    /// size in UTF-8 bytes, and the size after every $ref has been inlined.
    /// </summary>
    private const int MaxFunctionSchemaInputBytes = 128 * 1024;
    private const int MaxExpandedFunctionSchemaBytes = 256 * 1024;
    /// <summary>
    /// Further expansion limits: total nodes visited across one schema, nesting depth of the walk,
    /// and how many references may be open on one path at once.
    /// </summary>
    private const int MaxExpandedFunctionSchemaNodes = 4096;
    private const int MaxFunctionSchemaDepth = 64;
    private const int MaxFunctionSchemaReferenceDepth = 16;
    /// <summary>
    /// Delays before the second, third and fourth attempts; the array length of three also sets the
    /// retry count, so each send makes at most four attempts.
    /// </summary>
    private static readonly int[] RetryDelaysMs = [400, 1_200, 3_000];

    /// <summary>
    /// Allowlist applied by SanitizeSchemaNode: any key not in it is deleted from every schema
    /// object it visits, including $ref, $defs, additionalProperties and const.
    /// </summary>
    private static readonly HashSet<string> SupportedSchemaFields = new(StringComparer.Ordinal)
    {
        "type", "format", "title", "description", "nullable", "enum", "maxItems", "minItems",
        "properties", "required", "minProperties", "maxProperties", "minLength", "maxLength",
        "pattern", "anyOf", "example", "propertyOrdering", "default", "items", "minimum", "maximum"
    };

    /// <summary>
    /// Shared by request serialization, response parsing and schema handling; camelCase turns
    /// record properties such as MaxOutputTokens into maxOutputTokens, and null optional fields are
    /// left out of the request body.
    /// </summary>
    internal static readonly JsonSerializerOptions GeminiJson = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Keys under which Gemini's thought signature and native call id are stored in
    /// FunctionCallContent.AdditionalProperties, so they stay in the chat history and are sent back
    /// with the next request.
    /// </summary>
    internal const string ThoughtSignatureKey = "gemini.thought_signature";
    internal const string NativeCallIdKey = "gemini.native_call_id";

    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly bool _isOAuth;
    private readonly string? _googleCloudProjectId;
    private readonly string _defaultModel;
    private readonly ILogger _logger;

    /// <summary>
    /// In OAuth mode apiKey is sent as a bearer token and a project id is mandatory; otherwise it
    /// is sent as an API key header.
    /// </summary>
    public GeminiChatClient(
        HttpClient http,
        string apiKey,
        bool isOAuth,
        string defaultModel,
        ILogger? logger = null,
        string? googleCloudProjectId = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentException.ThrowIfNullOrEmpty(apiKey);
        ArgumentException.ThrowIfNullOrEmpty(defaultModel);
        _http = http;
        _apiKey = apiKey;
        _isOAuth = isOAuth;
        // Normalizing before the OAuth check means a whitespace-only project id counts as missing
        // instead of being sent as a blank header value.
        _googleCloudProjectId = string.IsNullOrWhiteSpace(googleCloudProjectId) ? null : googleCloudProjectId.Trim();
        if (_isOAuth && _googleCloudProjectId is null)
        {
            throw new ArgumentException("Gemini OAuth requires a Google Cloud project ID.", nameof(googleCloudProjectId));
        }
        _defaultModel = defaultModel;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Sends one non-streaming request. Only a response whose first candidate finishes with
    /// MALFORMED_FUNCTION_CALL gets a retry, and only one; any other response is returned as is,
    /// even if it has no visible content.
    /// </summary>
    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var messageList = messages.ToList();
        var model = ResolveModel(options);
        var request = BuildRequest(messageList, options);
        // Thought parts are surfaced only when the request itself asked for thoughts, which
        // BuildThinkingConfig does only for its two recognised model names.
        var exposeThoughtSummaries = request.GenerationConfig?.ThinkingConfig?.IncludeThoughts == true;
        var raw = await SendWithRetryAsync(model, request, stream: false, cancellationToken)
            .ConfigureAwait(false);
        if (IsMalformedFunctionCall(raw))
        {
            // The retry forces function-calling mode ANY when tools exist; its own finish reason
            // is not checked for another malformed call.
            raw = await SendWithRetryAsync(
                    model,
                    BuildMalformedFunctionCallRetryRequest(request),
                    stream: false,
                    cancellationToken)
                .ConfigureAwait(false);
            var retryResponse = BuildChatResponse(raw, exposeThoughtSummaries);
            // A retry that still yields no text or function call throws, unless its finish reason
            // is SAFETY or RECITATION, in which case the empty response is returned.
            if (!HasVisibleAnswer(retryResponse) && !IsContentFilterFinishReason(GetFinishReason(raw)))
            {
                throw NoVisibleAnswerException("MALFORMED_FUNCTION_CALL");
            }
            return retryResponse;
        }
        return BuildChatResponse(raw, exposeThoughtSummaries);
    }

    /// <summary>
    /// Yields one update for each SSE event that carries content, then a final update holding usage
    /// and the overall finish reason. The HTTP response stays open for the whole enumeration and is
    /// disposed when the enumerator finishes or is disposed.
    /// </summary>
    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var messageList = messages.ToList();
        var model = ResolveModel(options);
        var request = BuildRequest(messageList, options);
        var exposeThoughtSummaries = request.GenerationConfig?.ThinkingConfig?.IncludeThoughts == true;
        using var response = await SendStreamingWithRetryAsync(model, request, cancellationToken).ConfigureAwait(false);
        // Provider status is read from the response headers before the body is consumed and is
        // attached only to the final update.
        ProviderUsageLimitStatus? providerStatus = ProviderUsageLimitTelemetry.FromGemini(response, null);
        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(responseStream);

        var sawNativeToolCall = false;
        var sawVisibleAnswer = false;
        var dataEvents = 0;
        var parsedEvents = 0;
        string? finishReason = null;
        ChatFinishReason? terminalFinishReason = null;
        UsageDetails? cumulativeUsage = null;
        // True only for the first read; it is cleared once any line arrives, so
        // ProviderStreamReader gets a different flag for the rest of the stream.
        var blockUnfinishedReadException = true;

        while (true)
        {
            var line = await ProviderStreamReader.ReadLineAsync(
                    reader,
                    blockUnfinishedReadException,
                    cancellationToken)
                .ConfigureAwait(false);
            if (line is null)
            {
                break;
            }

            blockUnfinishedReadException = false;
            // Blank separator lines and SSE fields other than data are skipped.
            if (line.Length == 0 || !line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }
            // Drops the five-character "data:" prefix and surrounding spaces, so "data: {...}"
            // becomes "{...}".
            var payload = line.AsSpan(5).Trim().ToString();
            if (payload.Length == 0)
            {
                continue;
            }

            // dataEvents counts every non-empty payload and parsedEvents only those that
            // deserialize, so the warning below shows how many events were unreadable.
            dataEvents++;

            GeminiResponse? raw;
            try
            {
                raw = JsonSerializer.Deserialize<GeminiResponse>(payload, GeminiJson);
            }
            catch (JsonException)
            {
                // A payload that is not valid JSON is skipped rather than ending the stream.
                continue;
            }

            if (raw is null)
            {
                continue;
            }
            parsedEvents++;

            if (raw.UsageMetadata is not null)
            {
                // Each usage block replaces the previous one instead of being added to it, so only
                // the last reported totals reach the final update.
                cumulativeUsage = MapUsage(raw.UsageMetadata);
            }
            // The last non-blank finish reason wins, and it is recorded even from events that
            // carry no parts.
            if (raw.Candidates?.FirstOrDefault() is { } terminalCandidate
                && !string.IsNullOrWhiteSpace(terminalCandidate.FinishReason))
            {
                finishReason = terminalCandidate.FinishReason;
            }
            if (raw.Candidates?.FirstOrDefault() is not { Content.Parts.Count: > 0 } candidate)
            {
                continue;
            }

            var contents = new List<AIContent>();
            foreach (var part in candidate.Content!.Parts)
            {
                if (!string.IsNullOrEmpty(part.Text))
                {
                    // Thought text becomes reasoning content only when thoughts were requested;
                    // otherwise it is dropped and never counts as an answer.
                    if (part.Thought == true)
                    {
                        if (exposeThoughtSummaries)
                            contents.Add(new TextReasoningContent(part.Text));
                    }
                    else
                    {
                        contents.Add(new TextContent(part.Text));
                    }
                }

                if (part.FunctionCall is not null)
                {
                    // Remembered so the final finish reason can be promoted from Stop to
                    // ToolCalls.
                    sawNativeToolCall = true;
                    contents.Add(ToFunctionCallContent(part));
                }
            }

            // contents is empty when every part was an unrequested thought; no update is yielded
            // then.
            if (contents.Count > 0)
            {
                // Only a function call or non-whitespace text sets the flag, and once set it stays
                // set for the rest of the stream.
                sawVisibleAnswer |= contents.Any(content => content is FunctionCallContent
                    || content is TextContent text && !string.IsNullOrWhiteSpace(text.Text));
                // MapFinishReason turns a missing finish reason into Stop, so intermediate updates
                // carry Stop as well.
                yield return new ChatResponseUpdate
                {
                    Role = ChatRole.Assistant,
                    ModelId = model,
                    Contents = contents,
                    FinishReason = MapFinishReason(candidate.FinishReason)
                };
            }
        }

        // A stream that closes without any finish reason fails, even if content was already
        // yielded.
        if (finishReason is null)
        {
            throw new IOException("Gemini stream ended before a candidate finishReason was received.");
        }

        // Only text or a function call counts as an answer, so this path runs when the stream
        // yielded reasoning alone or no content at all.
        if (!sawVisibleAnswer)
        {
            _logger.LogWarning(
                "Gemini stream returned no visible content: model={Model} finishReason={FinishReason} dataEvents={DataEvents} parsedEvents={ParsedEvents} candidateTokens={CandidateTokens} thoughtTokens={ThoughtTokens}.",
                model, finishReason, dataEvents, parsedEvents,
                cumulativeUsage?.OutputTokenCount, cumulativeUsage?.ReasoningTokenCount);

            // A candidate may stream only reasoning and still end with STOP (or MALFORMED_FUNCTION_CALL
            // after dropping the native tool call). Mirror non-streaming: retry once before surfacing an
            // empty visible answer.
            if (string.Equals(finishReason, "STOP", StringComparison.OrdinalIgnoreCase)
                || string.Equals(finishReason, "MALFORMED_FUNCTION_CALL", StringComparison.OrdinalIgnoreCase))
            {
                // Only a MALFORMED_FUNCTION_CALL finish switches to the forced-tool request; a
                // STOP finish repeats the original request unchanged.
                var retryRequest = string.Equals(
                        finishReason,
                        "MALFORMED_FUNCTION_CALL",
                        StringComparison.OrdinalIgnoreCase)
                    ? BuildMalformedFunctionCallRetryRequest(request)
                    : request;
                // The retry is non-streaming, so its whole answer arrives as one update after any
                // reasoning already yielded from the stream.
                var retryRaw = await SendWithRetryAsync(model, retryRequest, stream: false, cancellationToken)
                    .ConfigureAwait(false);
                var retryResponse = BuildChatResponse(retryRaw, exposeThoughtSummaries);
                var retryUpdate = retryResponse.Messages
                    .SelectMany(message => message.Contents)
                    .ToArray();
                // If the retry produced no contents at all, nothing is yielded and the streamed
                // state is kept, so the check below still sees no visible answer.
                if (retryUpdate.Length > 0)
                {
                    yield return new ChatResponseUpdate
                    {
                        Role = ChatRole.Assistant,
                        ModelId = model,
                        Contents = retryUpdate,
                        FinishReason = retryResponse.FinishReason
                    };

                    // The retry's usage, tool-call flag and finish reason replace the streamed
                    // values so the final update describes the retry; usage falls back to the
                    // streamed totals when the retry reports none.
                    cumulativeUsage = retryResponse.Usage ?? cumulativeUsage;
                    sawNativeToolCall = retryResponse.Messages.SelectMany(message => message.Contents)
                        .OfType<FunctionCallContent>()
                        .Any();
                    terminalFinishReason = retryResponse.FinishReason;
                    sawVisibleAnswer = HasVisibleAnswer(retryResponse);
                }
            }

            // Content-filter finishes (SAFETY, RECITATION) end quietly with only the final update;
            // any other finish without a visible answer throws, including a STOP whose retry was
            // also empty.
            if (!sawVisibleAnswer && !IsContentFilterFinishReason(finishReason))
            {
                throw NoVisibleAnswerException(finishReason);
            }
        }

        // The retry's finish reason takes precedence. Example: a streamed "STOP" with a function
        // call seen maps to Stop and is then promoted to ToolCalls, while "MAX_TOKENS" stays
        // Length.
        var terminalFinishReasonMapped = terminalFinishReason
            ?? MapFinishReason(finishReason);
        if (sawNativeToolCall && terminalFinishReasonMapped == ChatFinishReason.Stop)
            terminalFinishReasonMapped = ChatFinishReason.ToolCalls;
        // The final update carries no text, only a UsageContent when any usage was reported, so
        // token totals appear once across all updates.
        var terminalUpdate = new ChatResponseUpdate
        {
            Role = ChatRole.Assistant,
            ModelId = model,
            Contents = cumulativeUsage is null
                ? []
                : [new UsageContent(cumulativeUsage)],
            FinishReason = terminalFinishReasonMapped
        };
        ProviderUsageLimitTelemetry.Attach(terminalUpdate, providerStatus);
        yield return terminalUpdate;
    }

    /// <summary>
    /// Returns this client for any type it is an instance of, such as IChatClient or
    /// GeminiChatClient; serviceKey is ignored and every other type gives null.
    /// </summary>
    public object? GetService(Type serviceType, object? serviceKey = null)
    {
        if (serviceType is null || !serviceType.IsInstanceOfType(this))
            return null;
        return this;
    }

    /// <summary>
    /// Nothing to release here; the HttpClient was supplied by the caller and is not disposed.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Prefers a non-blank options.ModelId over the default and strips every leading "models/"
    /// prefix case-insensitively, so "models/models/x" becomes "x"; BuildUri adds the prefix back
    /// once.
    /// </summary>
    private string ResolveModel(ChatOptions? options)
    {
        var raw = options?.ModelId?.Trim();
        var model = string.IsNullOrEmpty(raw) ? _defaultModel : raw;
        while (model.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
            model = model["models/".Length..];
        return model;
    }

    /// <summary>
    /// Converts the chat history into Gemini contents. System messages are pulled out into one
    /// systemInstruction, assistant messages become role "model", and every other role, tool
    /// results included, becomes "user".
    /// </summary>
    private GeminiRequest BuildRequest(IReadOnlyList<ChatMessage> messages, ChatOptions? options)
    {
        var systemTexts = new List<string>();
        var contents = new List<GeminiContent>();
        // Maps each call id to its function name, the last one winning for duplicate ids, so a
        // function result, which carries only the call id, is sent under the function's name; an
        // unknown id falls back to the id itself.
        var callNames = messages
            .SelectMany(message => message.Contents.OfType<FunctionCallContent>())
            .Where(call => !string.IsNullOrWhiteSpace(call.CallId) && !string.IsNullOrWhiteSpace(call.Name))
            .GroupBy(call => call.CallId!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last().Name, StringComparer.Ordinal);
        // Maps each call id to the native Gemini id kept by ToFunctionCallContent, or null when
        // none was kept, so the function response can echo it.
        var nativeCallIds = messages
            .SelectMany(message => message.Contents.OfType<FunctionCallContent>())
            .Where(call => !string.IsNullOrWhiteSpace(call.CallId))
            .GroupBy(call => call.CallId!, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => ReadNativeCallId(group.Last()),
                StringComparer.Ordinal);

        foreach (var message in messages)
        {
            if (message.Role == ChatRole.System)
            {
                // A system message with only whitespace text contributes nothing.
                if (!string.IsNullOrWhiteSpace(message.Text))
                    systemTexts.Add(message.Text);
                continue;
            }

            var role = message.Role == ChatRole.Assistant ? "model" : "user";
            var parts = new List<GeminiPart>();

            var functionResults = message.Contents.OfType<FunctionResultContent>().ToList();
            // When a message holds function results they come first, followed by its images; the
            // image case in the switch below is disabled for such messages so images are not added
            // twice.
            if (functionResults.Count > 0)
            {
                foreach (var result in functionResults)
                {
                    // The result is wrapped in an object with a single result property, whatever
                    // its own type.
                    parts.Add(new GeminiPart(FunctionResponse: new GeminiFunctionResponse(
                        callNames.GetValueOrDefault(result.CallId) ?? result.CallId,
                        new { result = result.Result },
                        nativeCallIds.GetValueOrDefault(result.CallId))));
                }
                parts.AddRange(message.Contents.OfType<DataContent>()
                    .Where(data => data.MediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true)
                    .Select(data => new GeminiPart(InlineData: new GeminiInlineData(data.MediaType!, Convert.ToBase64String(data.Data.ToArray())))));
            }

            foreach (var part in message.Contents)
            {
                switch (part)
                {
                    // Non-empty text is kept in order; reasoning and other content kinds match no
                    // case and are not sent.
                    case TextContent text when !string.IsNullOrEmpty(text.Text):
                        parts.Add(new GeminiPart(Text: text.Text));
                        break;
                    case DataContent data when functionResults.Count == 0 && data.MediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true:
                        parts.Add(new GeminiPart(InlineData: new GeminiInlineData(data.MediaType!, Convert.ToBase64String(data.Data.ToArray()))));
                        break;
                    case FunctionCallContent call:
                        // Arguments are serialized and parsed back into JsonElement values so any
                        // argument objects go out as plain JSON; missing or empty arguments become
                        // {}.
                        var json = SerializeArguments(call.Arguments);
                        // The native id and thought signature captured from the earlier response
                        // are sent back with the call.
                        parts.Add(new GeminiPart(FunctionCall: new GeminiFunctionCall(
                                call.Name,
                                ParseToolArguments(json),
                                ReadNativeCallId(call)),
                            ThoughtSignature: ReadThoughtSignature(call)));
                        break;
                }
            }

            // Fallback for a message whose contents produced no part; a message that still has
            // none is left out of the request.
            if (parts.Count == 0 && !string.IsNullOrEmpty(message.Text))
                parts.Add(new GeminiPart(Text: message.Text));

            if (parts.Count > 0)
                contents.Add(new GeminiContent(role, parts));
        }

        GeminiContent? systemInstruction = null;
        if (systemTexts.Count > 0)
        {
            // Several system messages are joined with a blank line into a single instruction part.
            systemInstruction = new GeminiContent("user", [new GeminiPart(Text: string.Join("\n\n", systemTexts))]);
        }

        // Zero, negative or absent MaxOutputTokens falls back to 8192.
        var maxTokens = options?.MaxOutputTokens is > 0 ? options.MaxOutputTokens.Value : DefaultMaxOutputTokens;
        var thinkingConfig = BuildThinkingConfig(ResolveModel(options), options);
        var requestMaxTokens = maxTokens;
        // A positive thinking budget is added on top of the visible-output cap, computed as long
        // and clamped to int.MaxValue. Example: the default 8192 with effort "high" on the
        // budgeted model (16,384) requests 24,576 tokens.
        if (thinkingConfig?.ThinkingBudget is > 0)
            requestMaxTokens = (int)Math.Min(int.MaxValue, Math.Max(maxTokens, (long)maxTokens + thinkingConfig.ThinkingBudget.Value));

        // Mode ANY is requested only when ChatToolChoice.RequiresToolCall returns true for these
        // options.
        return new GeminiRequest(
            systemInstruction,
            contents,
            BuildTools(options?.Tools),
            ChatToolChoice.RequiresToolCall(options) ? new GeminiToolConfig(new GeminiFunctionCallingConfig("ANY")) : null,
            new GeminiGenerationConfig(requestMaxTokens, thinkingConfig));
    }

    /// <summary>
    /// Returns thinking settings for two exact model names only, compared after trimming and
    /// lowercasing; every other model gets null, which leaves thinking unset and turns off thought
    /// summaries. Both recognised models always ask for thoughts, even when the effort is missing
    /// or unknown.
    /// </summary>
    private static GeminiThinkingConfig? BuildThinkingConfig(string model, ChatOptions? options)
    {
        var normalized = model.Trim().ToLowerInvariant();
        var reasoningEffort = ReadReasoningEffort(options);
        if (normalized == "gemini-3.8-flash")
        {
            // This model takes a level rather than a token budget; "xhigh" and "max" collapse to
            // "high", and an unknown effort leaves the level unset.
            var thinkingLevel = reasoningEffort switch
            {
                "low" => "low",
                "medium" => "medium",
                "high" or "xhigh" or "max" => "high",
                _ => null
            };
            return new GeminiThinkingConfig(IncludeThoughts: true, ThinkingLevel: thinkingLevel);
        }

        if (normalized != "gemini-2.5-pro")
            return null;

        // Budgets for the other model: low 1024, medium reuses the 8192 default cap, high 16,384,
        // xhigh and max 32,768; an unknown effort leaves the budget unset, so BuildRequest adds
        // nothing to the output cap.
        var budget = reasoningEffort switch
        {
            "low" => (int?)1024,
            "medium" => DefaultMaxOutputTokens,
            "high" => 16_384,
            "xhigh" or "max" => 32_768,
            _ => null
        };
        return new GeminiThinkingConfig(IncludeThoughts: true, ThinkingBudget: budget);
    }

    /// <summary>
    /// Reads "reasoning_effort" as either a string or a JSON string element, trimmed and
    /// lowercased; any other value type gives null.
    /// </summary>
    private static string? ReadReasoningEffort(ChatOptions? options)
    {
        var raw = options?.AdditionalProperties?.TryGetValue("reasoning_effort", out var value) == true ? value : null;
        return raw is string text
            ? text.Trim().ToLowerInvariant()
            : raw is JsonElement { ValueKind: JsonValueKind.String } element
                ? element.GetString()?.Trim().ToLowerInvariant()
                : null;
    }

    /// <summary>
    /// Only AIFunctionDeclaration tools become declarations; other tool kinds are skipped, and if
    /// none remain no tools field is sent. All declarations go into a single tool entry.
    /// </summary>
    private static IReadOnlyList<GeminiTool>? BuildTools(IList<AITool>? tools)
    {
        if (tools is not { Count: > 0 })
        {
            return null;
        }

        var declarations = new List<GeminiFunctionDeclaration>(tools.Count);
        foreach (var declarationTool in tools.OfType<AIFunctionDeclaration>())
        {
            // A schema stored under "dramenex.parametersSchema" takes precedence over the
            // declaration's own JsonSchema.
            declarations.Add(new GeminiFunctionDeclaration(
                declarationTool.Name,
                declarationTool.Description ?? string.Empty,
                SanitizeFunctionSchema(
                    TryGetDramenexParametersSchema(declarationTool) ?? declarationTool.JsonSchema)));
        }

        if (declarations.Count == 0)
        {
            return null;
        }

        return [new GeminiTool(declarations)];
    }

    /// <summary>
    /// Checks the raw text size, parses it, collects root definitions, inlines every $ref, checks
    /// the expanded size, strips unsupported keys and collapses nullable type unions, then
    /// re-serializes. Any violation throws InvalidOperationException, which fails the whole
    /// request.
    /// </summary>
    internal static JsonElement SanitizeFunctionSchema(JsonElement schema)
    {
        var inputJson = schema.GetRawText();
        var schemaInputBytes = Encoding.UTF8.GetByteCount(inputJson);
        // Measured in UTF-8 bytes, so the 128 KiB limit applies to the encoded size, not the
        // character count.
        if (schemaInputBytes > MaxFunctionSchemaInputBytes)
            throw new InvalidOperationException("Gemini function schemas exceed the bounded input size.");

        // A JSON null literal parses to a null node and is rejected here.
        var node = JsonNode.Parse(inputJson)
            ?? throw new InvalidOperationException("Gemini function schema is empty.");
        var definitions = ReadFunctionSchemaDefinitions(node);
        var visited = 0;
        node = ExpandFunctionSchemaReferences(
            node,
            definitions,
            new HashSet<string>(StringComparer.Ordinal),
            depth: 0,
            ref visited);
        // Expansion copies a definition into each place that uses it, so the result gets its own
        // 256 KiB bound.
        var expandedJson = node.ToJsonString(GeminiJson);
        if (Encoding.UTF8.GetByteCount(expandedJson) > MaxExpandedFunctionSchemaBytes)
            throw new InvalidOperationException("Gemini function schemas exceed the bounded expanded size.");
        // Sanitizing runs after expansion because it deletes $ref and $defs, which expansion still
        // needs.
        SanitizeSchemaNode(node);
        return JsonSerializer.SerializeToElement(node, GeminiJson);
    }

    /// <summary>
    /// Collects definitions only from the root object's $defs, definitions and defs containers,
    /// keyed as "container/name", e.g. "$defs/Point"; all three are read and kept apart by the
    /// prefix. A non-object root has no definitions.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonNode> ReadFunctionSchemaDefinitions(JsonNode root)
    {
        var definitions = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        if (root is not JsonObject rootObject)
        {
            return definitions;
        }

        foreach (var container in new[] { "$defs", "definitions", "defs" })
        {
            if (!rootObject.TryGetPropertyValue(container, out var definitionsNode))
            {
                continue;
            }

            // A container that is present but not an object, or a null definition, makes the
            // schema invalid instead of being ignored.
            if (definitionsNode is not JsonObject definitionObject)
            {
                throw new InvalidOperationException("Gemini function schema definition containers must be objects.");
            }

            foreach (var (name, definition) in definitionObject)
            {
                if (definition is null)
                {
                    throw new InvalidOperationException("Gemini function schema definitions cannot be null.");
                }

                definitions.Add($"{container}/{name}", definition);
            }
        }

        return definitions;
    }

    /// <summary>
    /// Returns an expanded copy of node with every $ref replaced by its definition, leaving the
    /// input tree as it was. visitedNodes is shared by reference across the whole walk, so the node
    /// limit covers the total expansion, not one branch.
    /// </summary>
    private static JsonNode ExpandFunctionSchemaReferences(
        JsonNode node,
        IReadOnlyDictionary<string, JsonNode> definitions,
        HashSet<string> activeReferences,
        int depth,
        ref int visitedNodes)
    {
        if (depth > MaxFunctionSchemaDepth)
            throw new InvalidOperationException("Gemini function schemas exceed the bounded nesting depth.");
        // The counter is incremented before the check, so the 4097th visit throws.
        if (++visitedNodes > MaxExpandedFunctionSchemaNodes)
            throw new InvalidOperationException("Gemini function schemas exceed the bounded node count.");

        // An object holding a $ref is replaced by the resolved definition, with its other keys
        // merged in.
        if (node is JsonObject reference
            && reference.TryGetPropertyValue("$ref", out var referenceNode))
        {
            if (referenceNode is not JsonValue referenceValue
                || !referenceValue.TryGetValue<string>(out var referenceText)
                || !TryGetLocalFunctionSchemaDefinitionKey(referenceText, out var definitionKey))
            {
                throw new InvalidOperationException(
                    "Gemini function schemas only support references to a root local definition.");
            }

            if (!definitions.TryGetValue(definitionKey, out var definition))
            {
                throw new InvalidOperationException(
                    "Gemini function schema reference does not resolve to a root definition.");
            }

            // activeReferences holds the definitions being expanded on the current path; entering
            // one again (a cycle such as A, B, A) or opening more than 16 at once throws.
            if (activeReferences.Count >= MaxFunctionSchemaReferenceDepth
                || !activeReferences.Add(definitionKey))
            {
                throw new InvalidOperationException(
                    "Gemini function schema references are cyclic or exceed the bounded expansion depth.");
            }
            try
            {
                // The definition is cloned first because a JsonNode that already has a parent
                // cannot be attached to another tree, and one definition may be used in many
                // places.
                var expandedReference = ExpandFunctionSchemaReferences(
                    definition.DeepClone(),
                    definitions,
                    activeReferences,
                    depth + 1,
                    ref visitedNodes);
                return MergeFunctionSchemaReferenceSiblings(
                    expandedReference,
                    reference,
                    definitions,
                    activeReferences,
                    depth + 1,
                    ref visitedNodes);
            }
            finally
            {
                // Removed in finally so the same definition can be reused in sibling branches;
                // only a path that contains it twice counts as a cycle.
                activeReferences.Remove(definitionKey);
            }
        }

        if (node is JsonObject objectNode)
        {
            // Cloning the whole object keeps definition containers as they are; only the other
            // properties are replaced by expanded forms, and SanitizeSchemaNode later drops the
            // containers.
            var expanded = (JsonObject)objectNode.DeepClone();
            foreach (var (name, value) in objectNode)
            {
                if (value is null || IsFunctionSchemaDefinitionContainer(name))
                {
                    continue;
                }

                expanded[name] = ExpandFunctionSchemaReferences(
                    value.DeepClone(),
                    definitions,
                    activeReferences,
                    depth + 1,
                    ref visitedNodes);
            }
            return expanded;
        }

        if (node is JsonArray arrayNode)
        {
            var expanded = new JsonArray();
            foreach (var item in arrayNode)
            {
                expanded.Add(item is null
                    ? null
                    : ExpandFunctionSchemaReferences(
                        item.DeepClone(),
                        definitions,
                        activeReferences,
                        depth + 1,
                        ref visitedNodes));
            }
            return expanded;
        }

        // Scalars such as strings, numbers and booleans are returned as clones.
        return node.DeepClone();
    }

    /// <summary>
    /// Merges keys written next to a $ref into the expanded definition. Keys missing or null in the
    /// definition come from the use site, description and title from the use site win, nullable is
    /// true only if both say true, properties and required lists are unioned, and any other shared
    /// key must match exactly.
    /// </summary>
    private static JsonNode MergeFunctionSchemaReferenceSiblings(
        JsonNode definition,
        JsonObject referenceUse,
        IReadOnlyDictionary<string, JsonNode> definitions,
        HashSet<string> activeReferences,
        int depth,
        ref int visitedNodes)
    {
        var siblings = referenceUse
            .Where(pair => pair.Key != "$ref" && !IsFunctionSchemaDefinitionContainer(pair.Key))
            .ToArray();
        if (siblings.Length == 0)
        {
            return definition;
        }
        // Siblings can only be merged into an object, so a reference resolving to an array or
        // scalar schema with siblings is rejected.
        if (definition is not JsonObject definitionObject)
        {
            throw new InvalidOperationException(
                "Gemini function schema reference siblings require an object definition.");
        }

        foreach (var sibling in siblings)
        {
            var siblingNode = sibling.Value?.DeepClone();
            if (siblingNode is null)
            {
                continue;
            }
            if (!definitionObject.TryGetPropertyValue(sibling.Key, out var existingNode)
                || existingNode is null)
            {
                definitionObject[sibling.Key] = ExpandFunctionSchemaReferences(
                    siblingNode,
                    definitions,
                    activeReferences,
                    depth + 1,
                    ref visitedNodes);
                continue;
            }

            if (sibling.Key is "description" or "title")
            {
                definitionObject[sibling.Key] = siblingNode;
                continue;
            }

            if (sibling.Key == "nullable"
                && existingNode is JsonValue existingValue
                && siblingNode is JsonValue siblingValue
                && existingValue.TryGetValue<bool>(out var existingBool)
                && siblingValue.TryGetValue<bool>(out var siblingBool))
            {
                // Example: definition nullable true and use site nullable false gives false.
                definitionObject[sibling.Key] = existingBool && siblingBool;
                continue;
            }

            if (sibling.Key == "properties"
                && existingNode is JsonObject existingProperties
                && siblingNode is JsonObject siblingProperties)
            {
                foreach (var property in siblingProperties)
                {
                    if (property.Value is null)
                    {
                        continue;
                    }
                    var expandedProperty = ExpandFunctionSchemaReferences(
                        property.Value.DeepClone(),
                        definitions,
                        activeReferences,
                        depth + 1,
                        ref visitedNodes);
                    // A property named on both sides must be structurally identical after
                    // expansion, or the schema is rejected.
                    if (existingProperties.TryGetPropertyValue(property.Key, out var existingProperty))
                    {
                        if (!JsonNode.DeepEquals(existingProperty, expandedProperty))
                        {
                            throw new InvalidOperationException(
                                "Gemini function schema reference has conflicting property definitions.");
                        }
                    }
                    else
                    {
                        existingProperties[property.Key] = expandedProperty;
                    }
                }
                continue;
            }

            if (sibling.Key == "required"
                && existingNode is JsonArray existingRequired
                && siblingNode is JsonArray siblingRequired)
            {
                // Example: ["a","b"] and ["b","c"] become ["a","b","c"]; a non-string entry on
                // either side throws.
                var required = existingRequired.Concat(siblingRequired).ToArray();
                if (required.Any(item => item is not JsonValue value || !value.TryGetValue<string>(out _)))
                {
                    throw new InvalidOperationException(
                        "Gemini function schema required lists must contain strings.");
                }
                var requiredValues = required
                    .Select(item => item!.GetValue<string>())
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                definitionObject[sibling.Key] = JsonSerializer.SerializeToNode(requiredValues, GeminiJson);
                continue;
            }

            // Any other shared key, such as type or enum, must be deep-equal on both sides.
            if (!JsonNode.DeepEquals(existingNode, siblingNode))
            {
                throw new InvalidOperationException(
                    "Gemini function schema reference has conflicting sibling constraints.");
            }
        }

        return definitionObject;
    }

    /// <summary>
    /// Accepts only "#/&lt;container&gt;/&lt;name&gt;" pointing at a root definition, e.g.
    /// "#/$defs/Point" gives "$defs/Point". Deeper pointers such as "#/$defs/A/properties/b",
    /// remote URLs and a bare "#" are rejected.
    /// </summary>
    private static bool TryGetLocalFunctionSchemaDefinitionKey(string reference, out string key)
    {
        // Function schemas are emitted by Dramenex and Microsoft.Extensions.AI; external refs are intentionally unsupported.
        key = string.Empty;
        if (!reference.StartsWith("#/", StringComparison.Ordinal))
        {
            return false;
        }

        var parts = reference[2..].Split('/');
        if (parts.Length != 2)
        {
            return false;
        }

        var container = parts[0];
        if (!IsFunctionSchemaDefinitionContainer(container))
        {
            return false;
        }

        // The name is unescaped per JSON Pointer after splitting, ~1 before ~0, so "#/$defs/a~1b"
        // resolves to the definition named "a/b" instead of being split into three segments.
        var name = parts[1]
            .Replace("~1", "/", StringComparison.Ordinal)
            .Replace("~0", "~", StringComparison.Ordinal);
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        key = $"{container}/{name}";
        return true;
    }

    /// <summary>
    /// The same three names are used when reading definitions and when skipping containers during
    /// expansion and merging.
    /// </summary>
    private static bool IsFunctionSchemaDefinitionContainer(string name)
    {
        return name is "$defs" or "definitions" or "defs";
    }

    /// <summary>
    /// Mutates the node in place. Type arrays collapse: ["string","null"] becomes type "string"
    /// with nullable true, while ["string","integer"], ["null"], duplicates or non-string entries
    /// throw. Unsupported keys are then removed, and recursion follows only properties values,
    /// items and anyOf entries.
    /// </summary>
    private static void SanitizeSchemaNode(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            if (obj["type"] is JsonArray typeArray)
            {
                var types = typeArray.Select(item => item is JsonValue value && value.TryGetValue<string>(out var type)
                    ? type
                    : null).ToArray();
                var nonNullTypes = types.Where(type => !string.Equals(type, "null", StringComparison.Ordinal)).ToArray();
                var distinctTypes = types.Distinct(StringComparer.Ordinal).ToArray();
                var hasNull = types.Contains("null", StringComparer.Ordinal);
                // Every entry must be a string with no duplicates, exactly one non-null type, and
                // null at most once.
                if (types.Any(type => type is null)
                    || distinctTypes.Length != types.Length
                    || nonNullTypes.Length != 1
                    || distinctTypes.Length != (hasNull ? 2 : 1))
                {
                    throw new InvalidOperationException(
                        "Gemini function schemas must use one type; nullable unions must contain one non-null type and null.");
                }

                obj["type"] = nonNullTypes[0];
                if (hasNull)
                {
                    obj["nullable"] = true;
                }
            }

            // Keys are copied into an array before any removal, so the loop never enumerates the
            // object it is changing.
            foreach (var key in obj.Select(property => property.Key).ToArray())
            {
                if (!SupportedSchemaFields.Contains(key))
                {
                    obj.Remove(key);
                }
            }

            // Only the schemas under properties are visited; the properties map itself is not
            // filtered, so property names that match no supported field are kept.
            if (obj["properties"] is JsonObject props)
            {
                foreach (var kv in props.Select(property => property.Value).Where(value => value is not null).ToArray())
                {
                    SanitizeSchemaNode(kv!);
                }
            }

            // items may be one schema object or an array of them; an array goes through the
            // JsonArray branch.
            if (obj["items"] is { } items)
            {
                SanitizeSchemaNode(items);
            }

            if (obj["anyOf"] is JsonArray anyOf)
            {
                foreach (var item in anyOf.Where(value => value is not null).ToArray())
                {
                    SanitizeSchemaNode(item!);
                }
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var item in arr.Where(value => value is not null).ToArray())
            {
                SanitizeSchemaNode(item!);
            }
        }
    }

    /// <summary>
    /// Accepts the stored schema as a JsonElement or a JsonDocument; the document's root is cloned
    /// so it stays valid after the document is disposed. Any other value type is ignored.
    /// </summary>
    private static JsonElement? TryGetDramenexParametersSchema(AITool tool)
    {
        if (tool.AdditionalProperties is null ||
            !tool.AdditionalProperties.TryGetValue("dramenex.parametersSchema", out var value))
        {
            return null;
        }

        return value switch
        {
            JsonElement element => element,
            JsonDocument document => document.RootElement.Clone(),
            _ => null
        };
    }

    /// <summary>
    /// Null or empty arguments serialize as "{}".
    /// </summary>
    private static string SerializeArguments(IDictionary<string, object?>? arguments)
    {
        return arguments is not { Count: > 0 }
            ? "{}"
            : JsonSerializer.Serialize(arguments, GeminiJson);
    }

    /// <summary>
    /// Each call gets a fresh local id, "gemini_call_" plus a 32-digit hex GUID, whether or not the
    /// provider sent one. The provider's own id and the thought signature, when non-blank, go into
    /// AdditionalProperties for BuildRequest to send back.
    /// </summary>
    private static FunctionCallContent ToFunctionCallContent(GeminiPart part)
    {
        var call = part.FunctionCall!;
        var json = call.Args is not null ? JsonSerializer.Serialize(call.Args, GeminiJson) : "{}";
        var content = FunctionCallContent.CreateFromParsedArguments(
            json,
            $"gemini_call_{Guid.NewGuid():N}",
            call.Name,
            ParseToolArguments);
        // properties stays null when there is nothing to keep.
        AdditionalPropertiesDictionary? properties = null;
        if (!string.IsNullOrWhiteSpace(part.ThoughtSignature))
        {
            properties = new AdditionalPropertiesDictionary
            {
                [ThoughtSignatureKey] = part.ThoughtSignature
            };
        }
        if (!string.IsNullOrWhiteSpace(call.Id))
        {
            properties ??= new AdditionalPropertiesDictionary();
            properties[NativeCallIdKey] = call.Id;
        }
        content.AdditionalProperties = properties;
        return content;
    }

    /// <summary>
    /// Accepts a string or a JSON string element; blank values count as absent.
    /// </summary>
    private static string? ReadNativeCallId(FunctionCallContent call)
    {
        if (call.AdditionalProperties is null
            || !call.AdditionalProperties.TryGetValue(NativeCallIdKey, out var value))
        {
            return null;
        }

        return value switch
        {
            string text when !string.IsNullOrWhiteSpace(text) => text,
            JsonElement { ValueKind: JsonValueKind.String } element
                when !string.IsNullOrWhiteSpace(element.GetString()) => element.GetString(),
            _ => null
        };
    }

    /// <summary>
    /// Same lookup for the thought signature stored by ToFunctionCallContent.
    /// </summary>
    private static string? ReadThoughtSignature(FunctionCallContent call)
    {
        if (call.AdditionalProperties is null
            || !call.AdditionalProperties.TryGetValue(ThoughtSignatureKey, out var value))
        {
            return null;
        }

        return value switch
        {
            string text when !string.IsNullOrWhiteSpace(text) => text,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            _ => null
        };
    }

    /// <summary>
    /// Values are cloned because the document is disposed on return. Blank input counts as "{}", a
    /// non-object root such as [1,2] gives an empty dictionary, and malformed JSON throws
    /// JsonException.
    /// </summary>
    private static IDictionary<string, object?> ParseToolArguments(string? argumentsJson)
    {
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            return new Dictionary<string, object?>(StringComparer.Ordinal);

        var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var prop in doc.RootElement.EnumerateObject())
            dict[prop.Name] = prop.Value.Clone();
        return dict;
    }

    /// <summary>
    /// OAuth uses the v1 path and API keys use v1beta; streaming adds alt=sse so the body arrives
    /// as server-sent events. Example: model "x", key auth, streaming gives
    /// .../v1beta/models/x:streamGenerateContent?alt=sse.
    /// </summary>
    private Uri BuildUri(string model, bool stream)
    {
        var action = stream ? "streamGenerateContent?alt=sse" : "generateContent";
        var version = _isOAuth ? "v1" : "v1beta";
        return new Uri($"https://generativelanguage.googleapis.com/{version}/models/{model}:{action}");
    }

    /// <summary>
    /// Must run on each new request message. In OAuth mode the stored key is the bearer token, and
    /// the project id, never null here because of the constructor check, goes in
    /// x-goog-user-project.
    /// </summary>
    private void AddAuthHeaders(HttpRequestMessage request)
    {
        if (_isOAuth)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            request.Headers.Add("x-goog-user-project", _googleCloudProjectId);
        }
        else
        {
            request.Headers.Add("x-goog-api-key", _apiKey);
        }
    }

    /// <summary>
    /// Up to four attempts: 502, 503, 504 and 429 responses, HttpRequestException, and
    /// TaskCanceledException not caused by the caller's token, such as an HttpClient timeout, are
    /// retried after 400, 1200 and 3000 ms. On the last attempt these fall through: the status
    /// becomes a ProviderHttpRequestException and the exceptions propagate.
    /// </summary>
    private async Task<GeminiResponse> SendWithRetryAsync(
        string model,
        GeminiRequest request,
        bool stream,
        CancellationToken cancellationToken)
    {
        var uri = BuildUri(model, stream);
        Exception? lastError = null;

        for (var attempt = 0; attempt <= RetryDelaysMs.Length; attempt++)
        {
            HttpResponseMessage? response = null;
            try
            {
                // A fresh HttpRequestMessage is built on each attempt because a request message
                // cannot be sent twice.
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, uri);
                AddAuthHeaders(httpRequest);
                httpRequest.Content = JsonContent.Create(request, options: GeminiJson);

                response = await _http.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

                if (IsTransientStatus(response.StatusCode) && attempt < RetryDelaysMs.Length)
                {
                    response.Dispose();
                    await Task.Delay(RetryDelaysMs[attempt], cancellationToken).ConfigureAwait(false);
                    continue;
                }

                var providerStatus = ProviderUsageLimitTelemetry.FromGemini(response, null);
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // The message holds the status code and at most the first 400 characters of
                    // the body.
                    throw new ProviderHttpRequestException(
                        $"Gemini HTTP {(int)response.StatusCode}: {(body.Length > 400 ? body[..400] : body)}",
                        response.StatusCode,
                        providerStatus);
                }

                var parsed = JsonSerializer.Deserialize<GeminiResponse>(body, GeminiJson);
                // A body that deserializes to null becomes a response with no candidates; provider
                // status from the headers is attached for BuildChatResponse.
                return (parsed ?? new GeminiResponse(null, null)) with { ProviderStatus = providerStatus };
            }
            catch (HttpRequestException ex) when (attempt < RetryDelaysMs.Length)
            {
                lastError = ex;
            }
            catch (TaskCanceledException ex) when (attempt < RetryDelaysMs.Length && !cancellationToken.IsCancellationRequested)
            {
                lastError = ex;
            }
            finally
            {
                response?.Dispose();
            }

            if (attempt < RetryDelaysMs.Length)
            {
                await Task.Delay(RetryDelaysMs[attempt], cancellationToken).ConfigureAwait(false);
            }
        }

        throw lastError ?? new HttpRequestException("Gemini request failed after retries.");
    }

    /// <summary>
    /// Same retry rules as SendWithRetryAsync, but returns the open response with its body unread;
    /// the caller owns it and must dispose it. Failed responses are disposed here before retrying.
    /// </summary>
    private async Task<HttpResponseMessage> SendStreamingWithRetryAsync(
        string model,
        GeminiRequest request,
        CancellationToken cancellationToken)
    {
        var uri = BuildUri(model, stream: true);
        Exception? lastError = null;

        for (var attempt = 0; attempt <= RetryDelaysMs.Length; attempt++)
        {
            HttpResponseMessage? response = null;
            try
            {
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, uri);
                AddAuthHeaders(httpRequest);
                httpRequest.Content = JsonContent.Create(request, options: GeminiJson);

                // ResponseHeadersRead returns as soon as headers arrive, so events can be read as
                // they come in.
                response = await _http.SendAsync(
                        httpRequest,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (IsTransientStatus(response.StatusCode) && attempt < RetryDelaysMs.Length)
                {
                    response.Dispose();
                    await Task.Delay(RetryDelaysMs[attempt], cancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    // Only error bodies are read here; a successful body is left for the caller.
                    var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    var providerStatus = ProviderUsageLimitTelemetry.FromGemini(response, null);
                    throw new ProviderHttpRequestException(
                        $"Gemini HTTP {(int)response.StatusCode}: {(body.Length > 400 ? body[..400] : body)}",
                        response.StatusCode,
                        providerStatus);
                }

                return response;
            }
            catch (HttpRequestException ex) when (attempt < RetryDelaysMs.Length)
            {
                response?.Dispose();
                lastError = ex;
            }
            catch (TaskCanceledException ex) when (attempt < RetryDelaysMs.Length && !cancellationToken.IsCancellationRequested)
            {
                response?.Dispose();
                lastError = ex;
            }

            if (attempt < RetryDelaysMs.Length)
            {
                await Task.Delay(RetryDelaysMs[attempt], cancellationToken).ConfigureAwait(false);
            }
        }

        throw lastError ?? new HttpRequestException("Gemini streaming request failed after retries.");
    }

    /// <summary>
    /// Every other failure code fails at once without a retry.
    /// </summary>
    private static bool IsTransientStatus(HttpStatusCode code) =>
        code == HttpStatusCode.BadGateway ||
        code == HttpStatusCode.ServiceUnavailable ||
        code == HttpStatusCode.GatewayTimeout ||
        code == HttpStatusCode.TooManyRequests;

    /// <summary>
    /// Maps the first candidate into one assistant message. Function calls are dropped when the
    /// finish reason is MALFORMED_FUNCTION_CALL; with function calls present, STOP becomes
    /// ToolCalls and a missing reason becomes "other" instead of MapFinishReason's default Stop.
    /// </summary>
    private static ChatResponse BuildChatResponse(GeminiResponse raw, bool exposeThoughtSummaries)
    {
        var contents = new List<AIContent>();
        var candidate = raw.Candidates?.FirstOrDefault();
        var malformed = string.Equals(
            candidate?.FinishReason,
            "MALFORMED_FUNCTION_CALL",
            StringComparison.OrdinalIgnoreCase);
        var parts = candidate?.Content?.Parts;
        if (parts is { Count: > 0 })
        {
            foreach (var part in parts)
            {
                if (!string.IsNullOrEmpty(part.Text))
                {
                    if (part.Thought == true)
                    {
                        if (exposeThoughtSummaries)
                            contents.Add(new TextReasoningContent(part.Text));
                    }
                    else
                    {
                        contents.Add(new TextContent(part.Text));
                    }
                }

                if (part.FunctionCall is not null && !malformed)
                    contents.Add(ToFunctionCallContent(part));
            }
        }

        var finishReason = candidate?.FinishReason;
        var mappedFinishReason = MapFinishReason(finishReason);
        if (contents.Any(content => content is FunctionCallContent)
            && string.Equals(finishReason, "STOP", StringComparison.OrdinalIgnoreCase))
        {
            mappedFinishReason = ChatFinishReason.ToolCalls;
        }
        else if (contents.Any(content => content is FunctionCallContent) && string.IsNullOrWhiteSpace(finishReason))
        {
            mappedFinishReason = new ChatFinishReason("other");
        }
        var response = new ChatResponse(new ChatMessage(ChatRole.Assistant, contents))
        {
            FinishReason = mappedFinishReason,
            Usage = MapUsage(raw.UsageMetadata)
        };
        ProviderUsageLimitTelemetry.Attach(response, raw.ProviderStatus);
        return response;
    }

    private static bool IsMalformedFunctionCall(GeminiResponse raw) =>
        string.Equals(GetFinishReason(raw), "MALFORMED_FUNCTION_CALL", StringComparison.OrdinalIgnoreCase);

    private static string? GetFinishReason(GeminiResponse raw) =>
        raw.Candidates?.FirstOrDefault()?.FinishReason;

    /// <summary>
    /// SAFETY and RECITATION are the only finishes allowed to end with no visible answer and no
    /// exception.
    /// </summary>
    private static bool IsContentFilterFinishReason(string? reason) =>
        string.Equals(reason, "SAFETY", StringComparison.OrdinalIgnoreCase)
        || string.Equals(reason, "RECITATION", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reasoning never counts; a function call or text with at least one non-whitespace character
    /// does.
    /// </summary>
    private static bool HasVisibleAnswer(ChatResponse response) =>
        response.Messages
            .SelectMany(message => message.Contents)
            .Any(content => content is FunctionCallContent
                || content is TextContent { Text.Length: > 0 } text
                    && !string.IsNullOrWhiteSpace(text.Text));

    /// <summary>
    /// With tools declared the retry forces mode ANY; with none the request is resent unchanged.
    /// </summary>
    private static GeminiRequest BuildMalformedFunctionCallRetryRequest(GeminiRequest request) =>
        request.Tools is { Count: > 0 }
            ? request with
            {
                ToolConfig = new GeminiToolConfig(new GeminiFunctionCallingConfig("ANY"))
            }
            : request;

    /// <summary>
    /// Thrown as IOException, the same type raised for a stream that ends without a finish reason.
    /// </summary>
    private static IOException NoVisibleAnswerException(string? finishReason) =>
        new(
            $"Gemini returned no visible answer (finish reason: {finishReason}). "
            + "Try another model or reduce the reasoning level.");

    /// <summary>
    /// Matching here is case-sensitive; SAFETY and RECITATION both map to "content_filter", a
    /// missing reason maps to Stop, and unknown values pass through as custom reasons.
    /// </summary>
    private static ChatFinishReason MapFinishReason(string? reason) => reason switch
    {
        "STOP" => ChatFinishReason.Stop,
        "MAX_TOKENS" => ChatFinishReason.Length,
        "SAFETY" => new ChatFinishReason("content_filter"),
        "RECITATION" => new ChatFinishReason("content_filter"),
        null or "" => ChatFinishReason.Stop,
        _ => new ChatFinishReason(reason)
    };

    /// <summary>
    /// Input adds prompt and tool-use prompt tokens, output adds candidate and thought tokens, each
    /// clamped at zero. Example: prompt 100, tool 20, candidates 50, thoughts 30 give input 120,
    /// output 80, and total 200 unless the provider reported a total, which is used as is.
    /// </summary>
    private static UsageDetails? MapUsage(GeminiUsageMetadata? usage)
    {
        if (usage is null)
            return null;
        var inputTokens = Math.Max(0, usage.PromptTokenCount ?? 0)
            + Math.Max(0, usage.ToolUsePromptTokenCount ?? 0);
        var outputTokens = Math.Max(0, usage.CandidatesTokenCount ?? 0)
            + Math.Max(0, usage.ThoughtsTokenCount ?? 0);
        return new UsageDetails
        {
            InputTokenCount = inputTokens,
            OutputTokenCount = outputTokens,
            TotalTokenCount = usage.TotalTokenCount ?? inputTokens + outputTokens,
            ReasoningTokenCount = usage.ThoughtsTokenCount is { } reasoning
                ? Math.Max(0, reasoning)
                : null,
            CachedInputTokenCount = usage.CachedContentTokenCount
        };
    }

    /// <summary>
    /// With GeminiJson this serializes as systemInstruction, contents, tools, toolConfig and
    /// generationConfig, with null members omitted.
    /// </summary>
    private sealed record GeminiRequest(
        GeminiContent? SystemInstruction,
        IReadOnlyList<GeminiContent> Contents,
        IReadOnlyList<GeminiTool>? Tools,
        GeminiToolConfig? ToolConfig,
        GeminiGenerationConfig GenerationConfig);

    private sealed record GeminiContent(string Role, IReadOnlyList<GeminiPart> Parts);

    /// <summary>
    /// Thought marks thought-summary text in responses; the other fields carry text, a function
    /// call or result, inline image data or a signature.
    /// </summary>
    private sealed record GeminiPart(
        string? Text = null,
        GeminiFunctionCall? FunctionCall = null,
        GeminiFunctionResponse? FunctionResponse = null,
        string? ThoughtSignature = null,
        GeminiInlineData? InlineData = null,
        bool? Thought = null);

    private sealed record GeminiInlineData(string MimeType, string Data);

    private sealed record GeminiFunctionCall(
        string Name,
        IDictionary<string, object?>? Args,
        string? Id = null);

    private sealed record GeminiFunctionResponse(
        string Name,
        object Response,
        string? Id = null);

    private sealed record GeminiTool(IReadOnlyList<GeminiFunctionDeclaration> FunctionDeclarations);

    private sealed record GeminiToolConfig(GeminiFunctionCallingConfig FunctionCallingConfig);

    private sealed record GeminiFunctionCallingConfig(string Mode);

    private sealed record GeminiFunctionDeclaration(string Name, string Description, JsonElement Parameters);

    private sealed record GeminiGenerationConfig(
        int MaxOutputTokens,
        GeminiThinkingConfig? ThinkingConfig = null);

    private sealed record GeminiThinkingConfig(
        bool IncludeThoughts,
        int? ThinkingBudget = null,
        string? ThinkingLevel = null);

    /// <summary>
    /// ProviderStatus is excluded from JSON and set after parsing with a with expression.
    /// </summary>
    private sealed record GeminiResponse(
        IReadOnlyList<GeminiCandidate>? Candidates,
        GeminiUsageMetadata? UsageMetadata)
    {
        [JsonIgnore]
        public ProviderUsageLimitStatus? ProviderStatus { get; init; }
    }

    /// <summary>
    /// Only the first candidate of a response is ever read.
    /// </summary>
    private sealed record GeminiCandidate(GeminiContent? Content, string? FinishReason);

    /// <summary>
    /// Any count may be absent; MapUsage treats a missing count as zero.
    /// </summary>
    private sealed record GeminiUsageMetadata(
        int? PromptTokenCount,
        int? CandidatesTokenCount,
        int? TotalTokenCount,
        int? ThoughtsTokenCount,
        int? CachedContentTokenCount,
        int? ToolUsePromptTokenCount);
}
