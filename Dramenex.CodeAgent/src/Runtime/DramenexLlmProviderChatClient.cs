/*
 * Wraps a streaming LLM provider as a Microsoft.Extensions.AI chat client and request-budget
 * measurer. Each request is snapshot, converted to a middleware conversation whose ids m{message}
 * and p{part} let rewritten text be patched back onto the original messages, and serialized with a
 * validated options side channel. Provider events become ChatResponseUpdate values through a
 * per-call ProviderUpdateMapper, either live or, when middleware transforms responses, after the
 * full response is buffered and patched. A budget probe caches its middleware result under a
 * conversation fingerprint for the matching request to consume. The outcome callback fires only
 * when a stream ends or fails.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Adapts an IDramenexLlmProvider to IChatClient. Each call snapshots the messages, lets optional
/// middleware rewrite the request text, streams provider events as ChatResponseUpdate values, and
/// reports success or failure through the outcome callback.
/// </summary>
public sealed class DramenexLlmProviderChatClient : IChatClient, IDisposable, IChatRequestBudgetProvider
{
    /// <summary>
    /// Only these AdditionalProperties keys are copied into the extensions-json side channel;
    /// SerializeSafeOptions validates each one on its own and skips any other key or a null value.
    /// </summary>
    private static readonly HashSet<string> SafeOptionKeys = new(StringComparer.Ordinal)
    {
        "reasoning_effort",
        "dramenex.fast_mode",
        "dramenex.tool_choice.require",
        "dramenex.tool_choice.require_function"
    };

    private readonly IDramenexLlmProvider _provider;
    private readonly string _defaultModel;
    /// <summary>
    /// Receives true when a stream ran to its end and false when it failed with a non-cancellation
    /// exception; it is not called for cancellation or for a consumer that stops enumerating early.
    /// </summary>
    private readonly Action<bool>? _reportOutcome;
    private readonly IMessageMiddlewarePipeline? _middleware;
    /// <summary>
    /// Unknown provider parts whose name starts with this prefix carry JSON metadata for the
    /// function call whose id follows the prefix.
    /// </summary>
    private const string FunctionCallMetadataPrefix = "dramenex.function-call-metadata:";
    /// <summary>
    /// Caps how many call ids may hold pending metadata at once; IsValidResponseSchemaName also
    /// uses it as the schema name length limit.
    /// </summary>
    private const int MaxPendingFunctionCallMetadataEntries = 128;
    /// <summary>
    /// Unknown-part payloads longer than this many characters are not parsed as call metadata.
    /// </summary>
    private const int MaxFunctionCallMetadataPayloadCharacters = 16 * 1024;
    private const int MaxOutputTokenLimit = 1_000_000;
    private const int MaxResponseSchemaBytes = 64 * 1024;
    private const string MaxOutputTokensOptionKey = "dramenex.max_output_tokens";
    private const string ResponseFormatOptionKey = "dramenex.response_format";
    /// <summary>
    /// Limit on total response bytes while the whole response is held for the assistant-response
    /// hook.
    /// </summary>
    private const int MaximumBufferedResponseBytes = 8 * 1024 * 1024;
    /// <summary>
    /// A conversation whose serialized original form is larger than this is still transformed for a
    /// budget probe but is not cached.
    /// </summary>
    private const int MaximumPreparedConversationBytes = 256 * 1024;
    /// <summary>
    /// Serializes the cache check, the middleware refresh and the request hook across concurrent
    /// calls on this client.
    /// </summary>
    private readonly SemaphoreSlim _requestPreparationGate = new(1, 1);
    /// <summary>
    /// Holds at most one prepared conversation: written by a budget probe, read and cleared by the
    /// matching streaming request, and cleared by any request whose fingerprint differs.
    /// </summary>
    private PreparedConversation? _preparedBudgetConversation;

    public DramenexLlmProviderChatClient(
        IDramenexLlmProvider provider,
        string defaultModel,
        Action<bool>? reportOutcome = null,
        IMessageMiddlewarePipeline? messageMiddlewarePipeline = null)
    {
        _provider = provider;
        _defaultModel = defaultModel;
        _reportOutcome = reportOutcome;
        _middleware = messageMiddlewarePipeline;
        // Metadata names the default model; a ModelId in per-call ChatOptions still decides the
        // model stamped on updates.
        Metadata = new ChatClientMetadata(nameof(DramenexLlmProviderChatClient), defaultModelId: _defaultModel);
    }

    public ChatClientMetadata Metadata { get; }

    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Drains the streaming path, so a non-streaming call gets the same middleware, limits and
        // outcome reporting.
        return await GetStreamingResponseAsync(messages, options, cancellationToken).ToChatResponseAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the provider cannot measure budgets or declines these options. Otherwise
    /// it runs request middleware, writes the same JSON StreamAsync would send, parses it back
    /// through the canonical codec and reads messages and options from the parsed form, so the
    /// provider measures what it will actually receive rather than the caller's raw messages.
    /// </summary>
    public async ValueTask<ChatRequestBudget?> GetRequestBudgetAsync(
        IReadOnlyList<ChatMessage> messages,
        ChatOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(options);

        if (_provider is not IChatRequestBudgetProvider budgetCapable
            || !await budgetCapable.CanMeasureRequestAsync(options, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // Taking a snapshot also protects against adapters that mutate a list
        // after returning it while the request is being produced.
        var snapshot = messages.ToArray();
        // saveForBudgetedRequest stores the transform for a following StreamAsync call with the
        // same messages; consumePreparedRequest: false leaves it in place for that call.
        var original = await PrepareRequestConversationAsync(snapshot, saveForBudgetedRequest: true, consumePreparedRequest: false, cancellationToken).ConfigureAwait(false);
        // A request the canonical codec cannot parse ends the probe with
        // InvalidOperationException; the mapping error text is not included in it.
        if (!LlmRequestCodec.TryParse(BuildRequestJson(snapshot, original, options, _defaultModel), out var canonical, out var mappingError))
        {
            throw new InvalidOperationException("The provider request could not be mapped through the canonical LLM contract.");
        }

        var mappedMessages = LlmChatRequestMapper.ReadMessages(canonical);
        var mappedOptions = LlmChatRequestMapper.ReadOptions(canonical, canonical.Model);
        return await budgetCapable.GetRequestBudgetAsync(mappedMessages, mappedOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Pass-through: true only when the wrapped provider implements budget measurement and itself
    /// accepts these options.
    /// </summary>
    public ValueTask<bool> CanMeasureRequestAsync(
        ChatOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        return _provider is IChatRequestBudgetProvider budgetCapable
            ? budgetCapable.CanMeasureRequestAsync(options, cancellationToken)
            : ValueTask.FromResult(false);
    }

    /// <summary>
    /// Wraps StreamAsync to report the outcome. Enumeration is driven by hand because C# forbids
    /// yield return inside a try block that has a catch clause; calling MoveNextAsync inside its
    /// own try lets a failure be tagged while updates are still yielded from outside it.
    /// Cancellation is rethrown without setting an outcome.
    /// </summary>
    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var enumerator = StreamAsync(messages, options, cancellationToken).GetAsyncEnumerator(cancellationToken);
        // Stays Pending if the caller stops enumerating early or the stream is cancelled, which
        // suppresses the callback in the finally block.
        var outcome = StreamOutcome.Pending;
        try
        {
            while (true)
            {
                bool hasNext;
                try
                {
                    hasNext = await enumerator.MoveNextAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    outcome = StreamOutcome.Failed;
                    throw;
                }

                if (!hasNext)
                {
                    outcome = StreamOutcome.Succeeded;
                    yield break;
                }

                yield return enumerator.Current;
            }
        }
        finally
        {
            // Runs on success, failure, cancellation and early disposal alike; only the first two
            // report, and the inner enumerator is disposed after the report.
            if (outcome != StreamOutcome.Pending)
            {
                _reportOutcome?.Invoke(outcome == StreamOutcome.Succeeded);
            }
            await enumerator.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Snapshots the messages once so middleware, request building and the completion report all
    /// see the same list. Counters gathered while streaming feed the ProviderCompleted report, and
    /// provider errors arrive as events rather than exceptions and are converted here.
    /// </summary>
    private async IAsyncEnumerable<ChatResponseUpdate> StreamAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var snapshot = messages.ToArray();
        // The untransformed conversation is kept for the completion report; the transformed one is
        // only used to build the request.
        var originalConversation = ToMiddlewareConversation(snapshot);
        // consumePreparedRequest: true takes and clears a transform saved by a preceding budget
        // probe for identical messages.
        var transformedConversation = await PrepareRequestConversationAsync(snapshot, saveForBudgetedRequest: false, consumePreparedRequest: true, cancellationToken).ConfigureAwait(false);
        var requestJson = BuildRequestJson(snapshot, transformedConversation, options, _defaultModel);
        // The model id stamped on updates is the requested one, not a value echoed by the
        // provider.
        var mapper = new ProviderUpdateMapper(options?.ModelId ?? _defaultModel);
        var stopwatch = Stopwatch.StartNew();
        // bufferedProviderEvents holds every event for the response hook; forwardedProviderEvents
        // keeps the first 128 KiB of live output so the ProviderCompleted report can include the
        // response when no hook buffers it.
        var bufferedProviderEvents = new List<ProviderEvent>();
        var forwardedProviderEvents = new List<ProviderEvent>();
        Usage? completionUsage = null;
        // When a TransformAssistantResponse hook exists, nothing is yielded until the provider
        // stream has ended.
        var buffersResponses = _middleware?.HasHook(MessageMiddlewareOperation.TransformAssistantResponse) == true;
        var responseBytes = 0;
        var forwardedResponseBytes = 0;
        var bufferedResponseTooLarge = false;
        var estimatedOutputCharacters = 0L;
        var responseToolCallIds = new HashSet<string>(StringComparer.Ordinal);
        // Starts from the tool results already in the input messages; ToolResult parts in the
        // response are added below.
        var toolResultCount = snapshot.Sum(message => message.Contents.OfType<FunctionResultContent>().Count());
        await foreach (var current in _provider.StartAsync(requestJson, cancellationToken).ConfigureAwait(false))
        {
            // Checked per event so cancellation stops the loop even if the provider ignores the
            // token.
            cancellationToken.ThrowIfCancellationRequested();
            if (current.Error is not null)
            {
                // The first error event ends the stream; events after it are not read.
                throw ToProviderException(current.Error);
            }

            if (current.Usage is not null)
            {
                // The last usage event seen wins.
                completionUsage = current.Usage;
            }
            if (current.Part is ContentPart.Text text)
            {
                // Counts UTF-16 characters of text parts only; reasoning and tool data are not
                // included.
                estimatedOutputCharacters += text.Value.Length;
            }
            else if (current.Part is ContentPart.ToolCallDetails details)
            {
                // A set, so repeated ToolCallDetails fragments for one id count as one call; for
                // ToolCall parts the part's Value serves as the id.
                responseToolCallIds.Add(details.Id);
            }
            else if (current.Part is ContentPart.ToolCall call)
            {
                responseToolCallIds.Add(call.Value);
            }
            else if (current.Part is ContentPart.ToolResult)
            {
                toolResultCount++;
            }

            var partSize = PartSizeBytes(current.Part);
            // checked makes an int overflow throw OverflowException instead of wrapping past the
            // limits.
            responseBytes = checked(responseBytes + partSize);
            if (!bufferedResponseTooLarge)
            {
                forwardedResponseBytes = checked(forwardedResponseBytes + partSize);
                // Example: parts of 100 KiB then 40 KiB bring the total to 140 KiB, so the second
                // part clears the list and latches bufferedResponseTooLarge; later parts are no
                // longer counted here and no response is attached to the completion report.
                if (forwardedResponseBytes <= 128 * 1024)
                {
                    forwardedProviderEvents.Add(current);
                }
                else
                {
                    forwardedProviderEvents.Clear();
                    bufferedResponseTooLarge = true;
                }
            }

            if (buffersResponses)
            {
                // Throws once the total passes 8 MiB or 100,000 events are already held;
                // responseBytes counts every event, including those past the 128 KiB forward
                // limit.
                if (responseBytes > MaximumBufferedResponseBytes || bufferedProviderEvents.Count >= 100_000)
                {
                    throw new InvalidOperationException("middleware_response_buffer_limit_exceeded");
                }
                bufferedProviderEvents.Add(current);
                // Skips live mapping; buffered events are mapped after the hook runs.
                continue;
            }

            var update = mapper.Map(current);
            if (update is not null)
            {
                yield return update;
            }
        }

        stopwatch.Stop();
        // With buffering the full response is offered; without it the forwarded copy is used
        // unless it outgrew 128 KiB, which gives null.
        var assistantConversation = buffersResponses
            ? ToAssistantConversation(bufferedProviderEvents)
            : bufferedResponseTooLarge ? null : ToAssistantConversation(forwardedProviderEvents);
        if (buffersResponses && _middleware is not null && assistantConversation is not null)
        {
            var transformed = await _middleware.TransformAssistantResponseAsync(
                assistantConversation, cancellationToken).ConfigureAwait(false);
            // Only text part values change; event order and non-text events are kept, then mapped
            // the same way as live events.
            bufferedProviderEvents = ApplyResponseTextPatches(bufferedProviderEvents, transformed.Transformed);
            foreach (var bufferedEvent in bufferedProviderEvents)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var update = mapper.Map(bufferedEvent);
                if (update is not null)
                {
                    yield return update;
                }
            }
        }

        // Throws if a tool call's arguments never completed or the tool metadata tracker's
        // EnsureConsumed check fails; this runs before ProviderCompleted, so such a stream is
        // reported to the outcome callback as a failure and not to middleware.
        mapper.EnsureComplete();
        if (_middleware?.HasHook(MessageMiddlewareOperation.ProviderCompleted) == true)
        {
            // Latency is wall time from before the provider call to the end of the stream, clamped
            // into int range.
            var completion = BuildCompletion(
                snapshot, originalConversation, assistantConversation, completionUsage,
                (int)Math.Clamp(stopwatch.ElapsedMilliseconds, 0, int.MaxValue),
                estimatedOutputCharacters, responseToolCallIds.Count, toolResultCount);
            await _middleware.ProviderCompletedAsync(
                completion, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Converts messages to the middleware form and, when middleware is present, returns its
    /// BeforeProviderRequest result. The SHA-256 fingerprint of the serialized original
    /// conversation keys the single cache slot: a hit returns the saved transform without
    /// refreshing middleware or calling the hook again. A miss clears the slot, refreshes
    /// middleware and runs the hook if registered. saveForBudgetedRequest stores the result and
    /// consumePreparedRequest removes it on a hit, so one probe serves at most one streaming
    /// request.
    /// </summary>
    private async Task<MessageMiddlewareConversation> PrepareRequestConversationAsync(
        IReadOnlyList<ChatMessage> messages,
        bool saveForBudgetedRequest,
        bool consumePreparedRequest,
        CancellationToken cancellationToken)
    {
        var original = ToMiddlewareConversation(messages);
        if (_middleware is null)
        {
            return original;
        }

        // Serialization and hashing happen outside the gate; only the cache check and middleware
        // calls are serialized.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(original);
        var fingerprint = Convert.ToHexString(SHA256.HashData(serialized));
        await _requestPreparationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_preparedBudgetConversation is { } prepared
                && string.Equals(prepared.Fingerprint, fingerprint, StringComparison.Ordinal))
            {
                if (consumePreparedRequest)
                {
                    _preparedBudgetConversation = null;
                }
                return prepared.Transformed;
            }

            _preparedBudgetConversation = null;
            await _middleware.RefreshAsync(cancellationToken).ConfigureAwait(false);
            if (!_middleware.HasHook(MessageMiddlewareOperation.BeforeProviderRequest))
            {
                // Returns without caching, so a later matching request refreshes middleware again.
                return original;
            }
            var transformed = await _middleware.BeforeProviderRequestAsync(
                original, cancellationToken).ConfigureAwait(false);
            if (saveForBudgetedRequest && serialized.Length <= MaximumPreparedConversationBytes)
            {
                // Keeping an unbounded middleware snapshot in memory would turn
                // a diagnostic budget probe into an amplification primitive for
                // very large conversations.
                _preparedBudgetConversation = new PreparedConversation(fingerprint, transformed.Transformed);
            }
            return transformed.Transformed;
        }
        finally
        {
            _requestPreparationGate.Release();
        }
    }

    /// <summary>
    /// Fingerprint is the uppercase hex SHA-256 of the original conversation's JSON; Transformed is
    /// the middleware result to reuse.
    /// </summary>
    private sealed record PreparedConversation(
        string Fingerprint,
        MessageMiddlewareConversation Transformed);

    /// <summary>
    /// Applies middleware text edits back onto the original ChatMessage objects and serializes
    /// them. Transformed message m{i} is matched to messages[i]; a missing id leaves that message
    /// unchanged, and duplicate ids make ToDictionary throw ArgumentException. Example: if
    /// middleware sets part p1 of m2 to "hi", the third message's second content becomes
    /// TextContent("hi") only if it was a TextContent, while an image at p0 or a function call at
    /// p2 passes through.
    /// </summary>
    private static string BuildRequestJson(
        IReadOnlyList<ChatMessage> messages,
        MessageMiddlewareConversation transformed,
        ChatOptions? options,
        string defaultModel)
    {
        var canonicalMessages = transformed.Messages.ToDictionary(
            message => message.Id,
            StringComparer.Ordinal);
        var providerMessages = messages.Select((message, messageIndex) =>
        {
            if (!canonicalMessages.TryGetValue($"m{messageIndex}", out var canonicalMessage))
            {
                return message;
            }

            // The canonical middleware contract identifies text by message and
            // part id. The Microsoft wire format has no such identifier, so we
            // only patch text parts and keep every non-text part untouched.
            var patches = canonicalMessage.Parts
                .Where(part => part.Kind == "text")
                .ToDictionary(part => part.Id, part => part.Text ?? string.Empty, StringComparer.Ordinal);
            // Only role, the patched contents, author name, message id and additional properties
            // carry over to the rebuilt message.
            return new ChatMessage(
                message.Role,
                message.Contents
                    .Select((content, partIndex) => content is TextContent && patches.TryGetValue($"p{partIndex}", out var text)
                        ? new TextContent(text)
                        : content)
                    .ToList()) {
                AuthorName = message.AuthorName,
                MessageId = message.MessageId,
                AdditionalProperties = message.AdditionalProperties
            };
        });
        if (JsonNode.Parse(LlmChatRequestMapper.Write(providerMessages, options, defaultModel)) is not JsonObject request)
        {
            throw new InvalidOperationException("The canonical LLM mapper returned an invalid request object.");
        }

        // The side channel is stored as a JSON string value under extensions-json, not as a nested
        // object.
        var trustedOptions = SerializeSafeOptions(options);
        if (trustedOptions is not null)
        {
            // Only allow-listed keys reach this side channel; everything else
            // is dropped by the serializer itself.
            request["extensions-json"] = trustedOptions;
        }
        return request.ToJsonString();
    }

    /// <summary>
    /// Produces the JSON side channel of validated options, or null when none apply. Tool choice
    /// derived from ChatOptions is written first and may then be overwritten by explicit
    /// AdditionalProperties entries of the same name. Invalid values throw ArgumentException, and
    /// MaxOutputTokens outside its range throws ArgumentOutOfRangeException.
    /// </summary>
    private static string? SerializeSafeOptions(ChatOptions? options)
    {
        var safe = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (ChatToolChoice.RequiresToolCall(options))
        {
            safe["dramenex.tool_choice.require"] = true;
        }
        if (ChatToolChoice.RequiredFunctionName(options) is { } requiredFunction)
        {
            safe["dramenex.tool_choice.require_function"] = requiredFunction;
        }
        if (options?.AdditionalProperties is { } properties)
        {
            foreach (var (key, value) in properties)
            {
                if (value is null || !SafeOptionKeys.Contains(key))
                {
                    continue;
                }
                if (key == "reasoning_effort")
                {
                    // The reasoning effort vocabulary is shared by every
                    // supported provider bridge, so the MEAI boundary validates
                    // one canonical representation instead of each model alias.
                    var effort = ReadStringOption(value)
                        ?.Trim().ToLowerInvariant();
                    if (!IsSupportedReasoningEffort(effort))
                    {
                        throw new ArgumentException("Reasoning effort option is invalid.", nameof(options));
                    }
                    safe[key] = effort;
                }
                else if (key == "dramenex.fast_mode")
                {
                    // Accepts a bool, a string parsed by bool.TryParse, or a JSON boolean or JSON
                    // string.
                    if (!TryReadBooleanOption(value, out var fastMode))
                    {
                        throw new ArgumentException("Fast mode option must be a boolean.", nameof(options));
                    }
                    safe[key] = fastMode;
                }
                else if (key == "dramenex.tool_choice.require_function")
                {
                    // The stored value is not read directly; the name comes from ChatToolChoice,
                    // so an entry it cannot turn into a name throws.
                    var functionName = ChatToolChoice.RequiredFunctionName(options);
                    if (functionName is null)
                    {
                        throw new ArgumentException("Required tool name must be a string.", nameof(options));
                    }
                    safe[key] = functionName;
                }
                else
                {
                    if (!TryReadBooleanOption(value, out var required))
                    {
                        throw new ArgumentException("Tool choice option must be a boolean.", nameof(options));
                    }
                    // Preserve the portable required-mode semantics surfaced by
                    // MEAI while still allowing the explicit bridge-private field
                    // above to add provider-specific enforcement.
                    safe[key] = required || options?.ToolMode is RequiredChatToolMode;
                }
            }
        }
        if (options?.MaxOutputTokens is { } maxOutputTokens)
        {
            // Bounding here keeps an arbitrary integer from becoming an
            // effectively unlimited descriptor or continuous-decoding budget.
            if (maxOutputTokens is < 1 or > MaxOutputTokenLimit)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(options),
                    "MaxOutputTokens is outside the supported provider bridge range.");
            }
            safe[MaxOutputTokensOptionKey] = maxOutputTokens;
        }
        if (options?.ResponseFormat is { } responseFormat)
        {
            safe[ResponseFormatOptionKey] = SerializeTrustedResponseFormat(responseFormat);
        }
        return safe.Count == 0 ? null : JsonSerializer.Serialize(safe);
    }

    /// <summary>
    /// Only plain strings and JSON string elements yield text; numbers, booleans and other objects
    /// give null.
    /// </summary>
    private static string? ReadStringOption(object? value)
    {
        return value switch
        {
            string text => text,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            _ => null
        };
    }

    /// <summary>
    /// bool.TryParse ignores case and surrounding whitespace, so "TRUE" and " false " are accepted,
    /// while numbers such as 1 are rejected.
    /// </summary>
    private static bool TryReadBooleanOption(object? value, out bool result)
    {
        switch (value)
        {
            case bool boolean:
                result = boolean;
                return true;
            case string text:
                return bool.TryParse(text, out result);
            case JsonElement { ValueKind: JsonValueKind.True }:
                result = true;
                return true;
            case JsonElement { ValueKind: JsonValueKind.False }:
                result = false;
                return true;
            case JsonElement { ValueKind: JsonValueKind.String } element
                when bool.TryParse(element.GetString(), out result):
                return true;
            default:
                result = false;
                return false;
        }
    }

    /// <summary>
    /// Exact, case-sensitive match, so callers trim and lower-case first; the accepted spelling is
    /// passed on unchanged.
    /// </summary>
    private static bool IsSupportedReasoningEffort(string? effort) => effort is "minimal"
        or "low" or "max" or "medium" or "high" or "auto" or "xhigh" or "extra_high"
        or "extra-high" or "extrahigh";

    /// <summary>
    /// Turns a response format into a small descriptor with a type field. Plain JSON and text are
    /// recognized only as the shared static instances; any other ChatResponseFormatJson must carry
    /// an object schema of at most 64 KiB in UTF-8, so a separately created schema-less JSON format
    /// is rejected. A blank schema name becomes structured_response, and any other format type
    /// throws.
    /// </summary>
    private static JsonElement SerializeTrustedResponseFormat(ChatResponseFormat format)
    {
        object descriptor;
        if (ReferenceEquals(format, ChatResponseFormat.Json))
        {
            descriptor = new { type = "json" };
        }
        else if (ReferenceEquals(format, ChatResponseFormat.Text))
        {
            descriptor = new { type = "text" };
        }
        else if (format is ChatResponseFormatJson json)
        {
            if (json.Schema is not { ValueKind: JsonValueKind.Object } schema
                || Encoding.UTF8.GetByteCount(schema.GetRawText()) > MaxResponseSchemaBytes)
            {
                throw new ArgumentException(
                    "Response format JSON schema is invalid or exceeds the provider bridge limit.",
                    nameof(format));
            }
            var name = string.IsNullOrWhiteSpace(json.SchemaName) ? "structured_response" : json.SchemaName;
            if (!IsValidResponseSchemaName(name))
            {
                throw new ArgumentException("Response format schema name is invalid.", nameof(format));
            }
            var description = json.SchemaDescription;
            if (description is { Length: > 512 } || description?.Any(char.IsControl) == true)
            {
                throw new ArgumentException("Response format schema description is invalid.", nameof(format));
            }
            descriptor = new
            {
                type = "json_schema",
                name,
                description,
                schema
            };
        }
        else
        {
            throw new ArgumentException(
                "Response format type is not supported by the provider bridge.",
                nameof(format));
        }
        return JsonSerializer.SerializeToElement(descriptor);
    }

    /// <summary>
    /// Allows 1 to 128 ASCII letters, digits, hyphens or underscores. Example: "my-schema_2"
    /// passes, while "my schema" fails on the space.
    /// </summary>
    private static bool IsValidResponseSchemaName(string? name)
    {
        return !string.IsNullOrWhiteSpace(name)
            && name.Length <= MaxPendingFunctionCallMetadataEntries
            && name.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
    }

    /// <summary>
    /// Gives message i the id m{i} and its j-th content the id p{j}, counting every content item
    /// including opaque ones, so ids line up with the positions BuildRequestJson patches. Only text
    /// parts carry their text; tool calls expose ids and names, attachments their media type and
    /// size, and other content is reduced to a kind. Messages with role system or developer are
    /// flagged as system, and each message lists the call ids of its function results.
    /// </summary>
    private static MessageMiddlewareConversation ToMiddlewareConversation(IReadOnlyList<ChatMessage> messages)
    {
        var result = new List<MessageMiddlewareMessage>(messages.Count);
        for (var index = 0; index < messages.Count; index++)
        {
            var message = messages[index];
            var role = message.Role.Value;
            var parts = new List<MessageMiddlewarePart>();
            var partIndex = 0;
            foreach (var content in message.Contents)
            {
                var partId = $"p{partIndex++}";
                switch (content)
                {
                    case TextContent text:
                        parts.Add(new MessageMiddlewarePart(partId, "text", text.Text));
                        break;
                    case FunctionCallContent call:
                        parts.Add(new MessageMiddlewarePart(partId, "tool-call", ToolCallId: call.CallId, ToolName: call.Name));
                        break;
                    case FunctionResultContent functionResult:
                        parts.Add(new MessageMiddlewarePart(partId, "tool-result", ToolCallId: functionResult.CallId));
                        break;
                    case DataContent data:
                        parts.Add(new MessageMiddlewarePart(
                            partId,
                            "attachment",
                            MediaType: data.MediaType,
                            ApproximateBytes: data.Data.Length));
                        break;
                    case TextReasoningContent:
                        parts.Add(new MessageMiddlewarePart(partId, "reasoning"));
                        break;
                    default:
                        parts.Add(new MessageMiddlewarePart(partId, "opaque"));
                        break;
                }
            }
            // A message without structured content still exposes its text as
            // a single part so it remains a useful transform target.
            if (parts.Count == 0 && !string.IsNullOrEmpty(message.Text))
            {
                parts.Add(new MessageMiddlewarePart("p0", "text", message.Text));
            }
            var isSystem = string.Equals(role, "system", StringComparison.Ordinal)
                || string.Equals(role, "developer", StringComparison.Ordinal);
            result.Add(new MessageMiddlewareMessage($"m{index}", role, parts, isSystem,
                message.Contents.OfType<FunctionResultContent>()
                    .Select(functionResult => functionResult.CallId)
                    .ToArray()));
        }
        return new MessageMiddlewareConversation(result, null);
    }

    /// <summary>
    /// Builds a single assistant message m0 from provider events, one part per event that has a
    /// part, numbered p0, p1 and so on in arrival order. A reply split across three text events
    /// therefore yields three separate text parts, and each ToolCallDetails fragment becomes its
    /// own tool-call part.
    /// </summary>
    private static MessageMiddlewareConversation ToAssistantConversation(
        IReadOnlyList<ProviderEvent> events)
    {
        var parts = new List<MessageMiddlewarePart>();
        foreach (var providerEvent in events)
        {
            switch (providerEvent.Part)
            {
                case null:
                    break;
                case ContentPart.Text text:
                    parts.Add(new MessageMiddlewarePart($"p{parts.Count}", "text", text.Value));
                    break;
                case ContentPart.ToolCallDetails details:
                    parts.Add(new MessageMiddlewarePart($"p{parts.Count}", "tool-call",
                        ToolCallId: details.Id, ToolName: details.Name));
                    break;
                case ContentPart.ToolCall call:
                    parts.Add(new MessageMiddlewarePart($"p{parts.Count}", "tool-call", ToolName: call.Value));
                    break;
                case ContentPart.ToolResult:
                    parts.Add(new MessageMiddlewarePart($"p{parts.Count}", "tool-result"));
                    break;
                case ContentPart.MediaRef media:
                    parts.Add(new MessageMiddlewarePart($"p{parts.Count}", "attachment", MediaType: media.Value));
                    break;
                case ContentPart.Reasoning:
                    parts.Add(new MessageMiddlewarePart($"p{parts.Count}", "reasoning"));
                    break;
                case ContentPart.StructuredOutput structured:
                    parts.Add(new MessageMiddlewarePart($"p{parts.Count}", "structured-output", SchemaId: structured.SchemaId));
                    break;
                case ContentPart.Citation:
                    parts.Add(new MessageMiddlewarePart($"p{parts.Count}", "citation"));
                    break;
                case ContentPart.Annotation:
                    parts.Add(new MessageMiddlewarePart($"p{parts.Count}", "annotation"));
                    break;
                case ContentPart.Unknown:
                    parts.Add(new MessageMiddlewarePart($"p{parts.Count}", "opaque"));
                    break;
                default:
                    parts.Add(new MessageMiddlewarePart($"p{parts.Count}", "opaque"));
                    break;
            }
        }
        return new MessageMiddlewareConversation([
            new MessageMiddlewareMessage("m0", "assistant", parts, false, null)], null);
    }

    /// <summary>
    /// Mirrors ToAssistantConversation's numbering: the index advances for every event with a part
    /// and skips part-less events, so each text event gets the id it had in the hook input.
    /// Example: events text "a", usage only, tool call, text "b" give "a" p0, the call p1 and "b"
    /// p2. Text events with a patch get the new text; parts the hook deleted leave the original
    /// event, and ids that match no text event are ignored.
    /// </summary>
    private static List<ProviderEvent> ApplyResponseTextPatches(
        IReadOnlyList<ProviderEvent> events, MessageMiddlewareConversation transformed)
    {
        // The hook must keep exactly one message with id m0; none or several throw
        // InvalidOperationException.
        var assistant = transformed.Messages.SingleOrDefault(message => message.Id == "m0")
            ?? throw new InvalidOperationException("middleware_response_message_identity_changed");
        var patches = assistant.Parts.Where(part => part.Kind == "text" && part.Text is not null)
            .ToDictionary(part => part.Id, part => part.Text!, StringComparer.Ordinal);
        var result = new List<ProviderEvent>(events.Count);
        var index = 0;
        foreach (var providerEvent in events)
        {
            if (providerEvent.Part is ContentPart.Text)
            {
                var id = $"p{index++}";
                result.Add(patches.TryGetValue(id, out var value)
                    ? providerEvent with { Part = new ContentPart.Text(value) }
                    : providerEvent);
            }
            else
            {
                if (providerEvent.Part is not null)
                {
                    index++;
                }
                result.Add(providerEvent);
            }
        }
        return result;
    }

    /// <summary>
    /// Maps a provider error code to an exception callers can react to: known codes and retryable
    /// errors become HttpRequestException with a status, anything else InvalidOperationException.
    /// Example: rate_limit gives 429; retry with Retryable false fails its guard, reaches the
    /// default arm and becomes InvalidOperationException; an unknown retryable code gives 503. The
    /// message is the code followed by the provider message.
    /// </summary>
    private static Exception ToProviderException(TypedError error)
    {
        var status = error.Code switch
        {
            "auth" => HttpStatusCode.Unauthorized,
            "rate_limit" => HttpStatusCode.TooManyRequests,
            "retry" when error.Retryable => HttpStatusCode.ServiceUnavailable,
            "model_unavailable" or "model_not_found" or "not_found" => HttpStatusCode.NotFound,
            _ => error.Retryable ? HttpStatusCode.ServiceUnavailable : (HttpStatusCode?)null
        };
        var message = $"{error.Code}: {error.Message}";
        return status is null
            ? new InvalidOperationException(message)
            : new HttpRequestException(message, null, status.Value);
    }

    /// <summary>
    /// UTF-8 byte count of a part's payload strings, used for the 128 KiB and 8 MiB limits.
    /// Example: text "héllo" counts 6 bytes because é takes two. A null part or unlisted kind
    /// counts 0, and unknown parts count their payload, or their name when the payload is null.
    /// </summary>
    private static int PartSizeBytes(ContentPart part) => part switch
    {
        ContentPart.Text text => Encoding.UTF8.GetByteCount(text.Value),
        ContentPart.Reasoning reasoning => Encoding.UTF8.GetByteCount(reasoning.Value),
        ContentPart.ToolCall call => Encoding.UTF8.GetByteCount(call.Value),
        ContentPart.ToolCallDetails details => Encoding.UTF8.GetByteCount(details.Id)
            + Encoding.UTF8.GetByteCount(details.Name)
            + Encoding.UTF8.GetByteCount(details.ArgumentsFragment ?? string.Empty),
        ContentPart.ToolResult result => Encoding.UTF8.GetByteCount(result.Value),
        ContentPart.StructuredOutput data => Encoding.UTF8.GetByteCount(data.Json),
        ContentPart.MediaRef data => Encoding.UTF8.GetByteCount(data.Value),
        ContentPart.Citation data => Encoding.UTF8.GetByteCount(data.Value),
        ContentPart.Annotation data => Encoding.UTF8.GetByteCount(data.Value),
        ContentPart.Unknown unknown => Encoding.UTF8.GetByteCount(unknown.PayloadJson ?? unknown.Name),
        _ => 0
    };

    /// <summary>
    /// Assembles the ProviderCompleted report. Input counts come from the original, untransformed
    /// conversation, and the input character estimate sums each message's Text length in UTF-16
    /// characters. When the provider sent no total, it is input plus output tokens. The response
    /// argument is null when the live response passed 128 KiB.
    /// </summary>
    private static MessageMiddlewareProviderCompletion BuildCompletion(
        IReadOnlyList<ChatMessage> messages,
        MessageMiddlewareConversation input,
        MessageMiddlewareConversation? response,
        Usage? usage,
        int latencyMilliseconds,
        long estimatedOutputCharacters,
        int responseToolCallCount,
        int toolResultCount)
    {
        var toolCallCount = input.Messages.Count(message => message.Role == "user");
        var toolResultEnvelopeCount = input.Messages.Count(message => message.Role == "assistant");
        var attachmentCount = input.Messages.Sum(message => message.Parts.Count(part => part.Kind == "attachment"));
        var estimatedInputCharacters = messages.Sum(message => (long)(message.Text?.Length ?? 0));
        var middlewareUsage = usage is null
            ? null
            : new MessageMiddlewareUsage(
                usage.InputTokens,
                usage.OutputTokens,
                usage.CachedTokens,
                usage.ReasoningTokens,
                usage.TotalTokens ?? usage.InputTokens + usage.OutputTokens,
                "provider");
        return new MessageMiddlewareProviderCompletion(
            latencyMilliseconds,
            middlewareUsage,
            toolCallCount,
            toolResultEnvelopeCount,
            responseToolCallCount,
            toolResultCount,
            attachmentCount,
            estimatedInputCharacters,
            estimatedOutputCharacters,
            true,
            response);
    }

    /// <summary>
    /// Matches exact types only: metadata, the wrapped provider, or this client as the budget
    /// provider; serviceKey is not consulted and other types give null.
    /// </summary>
    public object? GetService(Type serviceType, object? serviceKey = null)
    {
        if (serviceType == typeof(ChatClientMetadata))
        {
            return Metadata;
        }
        if (serviceType == typeof(IDramenexLlmProvider))
        {
            return _provider;
        }
        if (serviceType == typeof(IChatRequestBudgetProvider))
        {
            return this;
        }
        return null;
    }

    /// <summary>
    /// Drops the cached prepared conversation; a later call simply prepares again.
    /// </summary>
    public void Dispose()
    {
        _preparedBudgetConversation = null;
    }

    /// <summary>
    /// Turns accumulated tool arguments into a dictionary of JsonElement values. Empty or
    /// whitespace input gives null, so a call with no argument text has no arguments; a non-object
    /// root such as [1] throws JsonException, as does malformed JSON.
    /// </summary>
    private static IDictionary<string, object?>? ParseArgs(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Provider tool arguments must be an object.");
        }
        var result = new Dictionary<string, object?>();
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // The element outlives the JsonDocument, so clone it rather than
            // returning a pointer to already-disposed parser state.
            result[property.Name] = property.Value.Clone();
        }
        return result;
    }

/// <summary>
/// Holds per-stream state for turning provider events into updates, so each streaming call makes
/// its own instance. Tool call arguments accumulate per call id until a Complete fragment, metadata
/// sent as unknown parts waits in a bounded store until its call completes, and the last usage is
/// emitted with the finish event.
/// </summary>
private sealed class ProviderUpdateMapper(string model) {
        private readonly Dictionary<string, StringBuilder> _toolArguments = new(StringComparer.Ordinal);
        private readonly ToolCallMetadata _toolMetadata = new();
        private readonly PendingFunctionCallMetadata _pendingFunctionCallMetadata = new(
            MaxPendingFunctionCallMetadataEntries, MaxFunctionCallMetadataPayloadCharacters);
        /// <summary>
        /// Kept across events so usage that arrived earlier can be reported on a later finish
        /// event.
        /// </summary>
        private Usage? _lastUsage;
        public ChatResponseUpdate? Map(ProviderEvent ev) {
            if (ev.Usage is not null) {
                _lastUsage = ev.Usage;
            }
            List<AIContent> contents = [];
            AdditionalPropertiesDictionary auxiliary = [];
            // An annotation the tool metadata tracker reads is consumed and produces no content or
            // annotation entry; other annotations and all other parts go through the switch.
            if (ev.Part is not ContentPart.Annotation { } mappedMetadata || !_toolMetadata.Read(mappedMetadata)) {
                switch (ev.Part) {
                    case ContentPart.Text text:
                        contents.Add(new TextContent(text.Value));
                        break;
                    case ContentPart.Reasoning reasoning:
                        contents.Add(new TextReasoningContent(reasoning.Value));
                        break;
                    case ContentPart.ToolCallDetails details: {
                            // Fragments for different ids may interleave; each id keeps its own
                            // buffer. Example: fragments {"a": then 1} for id c1, the second
                            // marked Complete, produce one FunctionCallContent with a = 1.
                            if (!_toolArguments.TryGetValue(details.Id, out var buffer)) {
                                _toolArguments[details.Id] = buffer = new StringBuilder();
                            }
                            buffer.Append(details.ArgumentsFragment);
                            if (details.Complete) {
                                _toolArguments.Remove(details.Id);
                                var call = new FunctionCallContent(details.Id, details.Name, ParseArgs(buffer.ToString()));
                                _toolMetadata.Apply(call);
                                // Metadata is attached only if it arrived before the call
                                // completed; metadata arriving afterwards is not attached to this
                                // call.
                                if (_pendingFunctionCallMetadata.TryTake(details.Id, out var functionCallMetadata)
                                    && functionCallMetadata.ValueKind == JsonValueKind.Object) {
                                    call.AdditionalProperties ??= new AdditionalPropertiesDictionary();
                                    foreach (var property in functionCallMetadata.EnumerateObject()) {
                                        call.AdditionalProperties[property.Name] = property.Value.Clone();
                                    }
                                }
                                contents.Add(call);
                            }
                            break;
                        }
                    // Parts with no ChatMessage content equivalent travel in the update's
                    // AdditionalProperties under dramenex keys.
                    case ContentPart.StructuredOutput structured:
                        auxiliary["dramenex.structuredOutput"] = structured.Json;
                        auxiliary["dramenex.structuredOutputSchemaId"] = structured.SchemaId;
                        break;
                    case ContentPart.ToolCall call:
                        auxiliary["dramenex.toolCallName"] = call.Value;
                        break;
                    case ContentPart.ToolResult result:
                        auxiliary["dramenex.toolResult"] = result.Value;
                        break;
                    case ContentPart.MediaRef media:
                        auxiliary["dramenex.mediaRef"] = media.Value;
                        break;
                    case ContentPart.Citation citation:
                        auxiliary["dramenex.citation"] = citation.Value;
                        break;
                    case ContentPart.Annotation annotation:
                        auxiliary["dramenex.annotation"] = annotation.Value;
                        break;
                    case ContentPart.Unknown unknown:
                        // Example: an unknown part named with the prefix followed by call_1 and an
                        // object payload is remembered for call_1; an array payload or malformed
                        // JSON is skipped, and in every case the raw payload is still exposed
                        // under dramenex.unknown. plus the name.
                        if (unknown.Name.StartsWith(FunctionCallMetadataPrefix, StringComparison.Ordinal)
                            && !string.IsNullOrWhiteSpace(unknown.PayloadJson)
                            && unknown.PayloadJson.Length <= MaxFunctionCallMetadataPayloadCharacters) {
                            var callId = unknown.Name[FunctionCallMetadataPrefix.Length..];
                            try {
                                using var metadataDocument = JsonDocument.Parse(unknown.PayloadJson);
                                if (metadataDocument.RootElement.ValueKind == JsonValueKind.Object) {
                                    _pendingFunctionCallMetadata.Remember(callId, metadataDocument.RootElement, unknown.PayloadJson.Length);
                                }
                            } catch (JsonException) {
                                // The enclosed part remains visible below; only the transient call
                                // helper is omitted when the optional provider metadata is malformed.
                            }
                        }
                        auxiliary["dramenex.unknown." + unknown.Name] = unknown.PayloadJson;
                        break;
                }
            }
            // Usage content is emitted only on a finish event and only if some usage was seen,
            // using the latest one.
            if (ev.Finish is not null) {
                if (_lastUsage is { } usage) {
                    contents.Add(new UsageContent(new UsageDetails {
                        InputTokenCount = usage.InputTokens,
                        OutputTokenCount = usage.OutputTokens,
                        TotalTokenCount = usage.TotalTokens ?? (usage.InputTokens + usage.OutputTokens),
                        CachedInputTokenCount = usage.CachedTokens,
                        ReasoningTokenCount = usage.ReasoningTokens,
                        AdditionalCounts = usage.CacheWriteTokens is { } cacheWriteTokens
                            ? new AdditionalPropertiesDictionary<long> { ["cache_creation_input_tokens"] = cacheWriteTokens }
                            : null
                    }));
                }
            }
            if (!string.IsNullOrWhiteSpace(ev.Warning)) {
                auxiliary["warning"] = ev.Warning;
            }
            if (!string.IsNullOrWhiteSpace(ev.ProviderRequestId)) {
                auxiliary["providerRequestId"] = ev.ProviderRequestId;
            }
            if (!string.IsNullOrWhiteSpace(ev.ProviderResponseId)) {
                auxiliary["providerResponseId"] = ev.ProviderResponseId;
            }
            // Finish reasons with no ChatFinishReason equivalent are reported by name here, while
            // the update's FinishReason stays null.
            if (ev.Finish is FinishReason.Unknown unknownFinish) {
                auxiliary["dramenex.finishReason"] = unknownFinish.Name;
            }
            else if (ev.Finish is FinishReason.Cancelled) {
                auxiliary["dramenex.finishReason"] = "cancelled";
            }
            else if (ev.Finish is FinishReason.Error) {
                auxiliary["dramenex.finishReason"] = "error";
            }
            // Events with nothing to report return null and are dropped by the caller; any finish
            // event produces an update even when empty.
            if (contents.Count is 0 && auxiliary.Count is 0 && ev.Finish is null) {
                return null;
            }
            return new ChatResponseUpdate {
                Role = ChatRole.Assistant,
                ResponseId = ev.ProviderResponseId ?? ev.ProviderRequestId,
                ModelId = model,
                FinishReason = ev.Finish switch {
                    FinishReason.Stop => ChatFinishReason.Stop,
                    FinishReason.Tool => ChatFinishReason.ToolCalls,
                    FinishReason.Length => ChatFinishReason.Length,
                    FinishReason.ContentFilter => ChatFinishReason.ContentFilter,
                    _ => null
                },
                Contents = contents,
                AdditionalProperties = auxiliary
            };
        }

        /// <summary>
        /// Called after the provider stream ends; a leftover argument buffer means a tool call
        /// never got its Complete fragment, which throws InvalidDataException.
        /// </summary>
        public void EnsureComplete() {
            if (_toolArguments.Count > 0) {
                throw new InvalidDataException("Provider ended with incomplete tool arguments.");
            }
            _toolMetadata.EnsureConsumed();
        }
    }

    /// <summary>
    /// Bounded store of call metadata keyed by call id with oldest-first eviction; the linked list
    /// records insertion order and each entry keeps its node so removal needs no search. Example
    /// with maxEntries 128: remembering a 129th distinct id evicts the oldest, and remembering an
    /// existing id replaces its value and moves it to the newest position.
    /// </summary>
    private sealed class PendingFunctionCallMetadata(int maxEntries, int maxPayloadCharacters) {
        private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
        private readonly LinkedList<string> _order = [];
        public void Remember(string callId, JsonElement metadata, int payloadCharacters) {
            // Blank ids and oversized payloads are dropped without error.
            if (string.IsNullOrWhiteSpace(callId) || payloadCharacters > maxPayloadCharacters) {
                return;
            }
            if (_entries.TryGetValue(callId, out var existing)) {
                _order.Remove(existing.Node);
                var replacedNode = _order.AddLast(callId);
                // Cloned because the caller disposes the JsonDocument behind the element right
                // after this call.
                _entries[callId] = new Entry(metadata.Clone(), replacedNode);
                return;
            }
            if (_entries.Count >= maxEntries && _order.First is { } oldestNode) {
                _entries.Remove(oldestNode.Value);
                _order.RemoveFirst();
            }
            var node = _order.AddLast(callId);
            _entries.Add(callId, new Entry(metadata.Clone(), node));
        }
        /// <summary>
        /// Removes the entry on success, so each remembered value is handed out at most once.
        /// </summary>
        public bool TryTake(string callId, out JsonElement metadata) {
            if (!_entries.Remove(callId, out var entry)) {
                metadata = default;
                return false;
            }
            _order.Remove(entry.Node);
            metadata = entry.Value;
            return true;
        }
        private sealed record Entry(JsonElement Value, LinkedListNode<string> Node);
    }

    /// <summary>
    /// Tracks whether GetStreamingResponseAsync should report; Pending means no report is made.
    /// </summary>
    private enum StreamOutcome
    {
        Pending,
        Succeeded,
        Failed
    }
}
