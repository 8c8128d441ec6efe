/*
 * Adapts a local LiteRT engine to the Microsoft.Extensions.AI chat client interface and runs at
 * most one token count or generation at a time behind a single-slot semaphore. Each call first
 * shapes the request. For the Gemma model id, the messages become a structured conversation with
 * history, a current message and tool declarations. For any other id, they are rendered into one
 * Qwen-format prompt whose streamed tokens pass through a response parser. The engine is opened
 * lazily while the gate is held and then reused; a backend fault drops it so the next call opens a
 * fresh one. Dispose cancels a shared lifetime token, and the engine is then disposed either by
 * Dispose itself, when the gate is idle, or by the operation holding the gate.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Dramenex.CodeAgent.Providers;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime;

// Serializes access to one exclusive LiteRT engine lease and translates the public
// chat protocol into bounded Qwen native prompts or native Gemma structured
// conversations.
internal sealed class LocalLiteRtChatClient : IChatClient, IChatRequestBudgetProvider
{
    /// <summary>
    /// Context window passed to OpenAsync for every model id other than the Gemma id;
    /// BuildRequestShape picks between this and the 8,192 value below, and GetRequestBudgetAsync
    /// reports the chosen one.
    /// </summary>
    internal const int ContextTokenLimit = 4_096;
    internal const int Gemma4E2BContextTokenLimit = 8_192;
    /// <summary>
    /// Exact, case-sensitive model id that switches BuildRequestShape to the structured
    /// conversation path and the larger context window.
    /// </summary>
    internal const string Gemma4E2BModelId = "gemma-4-e2b-it";
    /// <summary>
    /// Used when options give no positive MaxOutputTokens; a positive request is clamped to
    /// MaximumOutputTokens, so 1,000 becomes 768 and 300 stays 300.
    /// </summary>
    internal const int DefaultMaxOutputTokens = 512;
    internal const int MaximumOutputTokens = 768;
    /// <summary>
    /// Input bound checked in BuildRequestShape before any engine work. It applies to the rendered
    /// Qwen prompt, or to the summed text fields of a Gemma conversation.
    /// </summary>
    private const int MaximumPromptUtf8Bytes = 256 * 1024;
    /// <summary>
    /// Cap on the total UTF-8 bytes of streamed text in one response, enforced in both generation
    /// paths; exceeding it throws mid-stream.
    /// </summary>
    private const int MaximumOutputUtf8Bytes = 128 * 1024;

    private readonly ILocalLiteRtRuntime _runtime;
    /// <summary>
    /// Single-slot gate serializing token counting, generation and engine disposal; a streaming
    /// call holds it until its enumerator finishes or is disposed.
    /// </summary>
    private readonly SemaphoreSlim _generationGate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into every call's token, so in-flight native work is asked
    /// to stop once the client is disposed.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly string _modelId;
    /// <summary>
    /// Lazily opened engine lease, changed only while the gate is held. It is null before the first
    /// call, after a backend fault and after disposal.
    /// </summary>
    private ILocalLiteRtEngine? _engine;
    /// <summary>
    /// 0 while live and 1 once Dispose has run; Interlocked.Exchange lets only the first Dispose
    /// proceed, and other code reads it with Volatile.Read.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Only validates arguments; the runtime is not asked to open anything until the first request.
    /// </summary>
    internal LocalLiteRtChatClient(ILocalLiteRtRuntime runtime, string modelId)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _modelId = string.IsNullOrWhiteSpace(modelId)
            ? throw new ArgumentException("A local LiteRT model id is required.", nameof(modelId))
            : modelId;
    }

    /// <summary>
    /// Collects the bounded streaming response into a single chat response.
    /// </summary>
    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Buffers every update, including the final one carrying tool calls and the finish reason,
        // then merges them with ToChatResponse; the gate stays held until the whole stream is
        // consumed.
        var updates = new List<ChatResponseUpdate>();
        // Enumerate the local asynchronous stream inline.
        await foreach (var update in GenerateUpdatesAsync(messages.ToArray(), options, cancellationToken)
            .ConfigureAwait(false))
            updates.Add(update);
        return updates.ToChatResponse();
    }

    /// <summary>
    /// As an async iterator, nothing runs here, not even ToArray or request validation, until the
    /// caller starts enumerating; ToArray then takes a snapshot of the message sequence.
    /// </summary>
    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var update in GenerateUpdatesAsync(messages.ToArray(), options, cancellationToken)
            .ConfigureAwait(false))
            yield return update;
    }

    /// <summary>
    /// Returns this client for any type it is an instance of, such as IChatRequestBudgetProvider,
    /// and null otherwise; serviceKey is not consulted.
    /// </summary>
    public object? GetService(Type serviceType, object? serviceKey = null)
        => serviceType.IsInstanceOfType(this) ? this : null;

    /// <summary>Counts exact rendered prompt tokens for preflight compaction; the caller keeps any reserve.</summary>
    public async ValueTask<ChatRequestBudget?> GetRequestBudgetAsync(
        IReadOnlyList<ChatMessage> messages,
        ChatOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(options);
        ThrowIfDisposed();
        // Shaping runs before the gate is awaited, so oversized or malformed requests fail without
        // queuing behind a running generation and without opening the engine.
        var request = BuildRequestShape(messages, options);
        await _generationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        CancellationTokenSource? linkedCancellation = null;
        var succeeded = false;
        try
        {
            // Checked again because Dispose may have run while this call was waiting on the gate.
            ThrowIfDisposed();
            // Linking the lifetime token lets Dispose cancel the open and the count as well as the
            // caller's own token.
            linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _lifetime.Token);
            // Opens the engine only when none is held. The context limit depends only on the fixed
            // model id, so every call would ask for the same value.
            _engine ??= await _runtime
                .OpenAsync(_modelId, request.ContextTokenLimit, linkedCancellation.Token)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("The local LiteRT runtime returned no model engine.");
            // Dispose may have run during the open; the finally block then disposes the freshly
            // opened engine.
            ThrowIfDisposed();
            // Account the exact structured renderer, not merely its system
            // text: structured messages, history, and native tool metadata.
            var tokenCount = request.Conversation is { } conversation
                ? await GetStructuredEngine()
                    .CountRequestTokensAsync(conversation, linkedCancellation.Token)
                    .ConfigureAwait(false)
                : await _engine.CountTokensAsync(request.Prompt, linkedCancellation.Token).ConfigureAwait(false);
            linkedCancellation.Token.ThrowIfCancellationRequested();
            // A negative count is rejected instead of being reported as a budget.
            if (tokenCount < 0)
                throw new InvalidOperationException("The local LiteRT tokenizer returned a negative token count.");
            succeeded = true;
            // Reports prompt tokens, the context limit and the clamped output cap, with 0 as the
            // last value; for example, 3,000 prompt tokens against a 4,096 window with a 512-token
            // cap.
            return new ChatRequestBudget(
                tokenCount,
                request.ContextTokenLimit,
                request.MaximumOutputTokens,
                0);
        }
        catch (LocalLiteRtBackendFaultException)
        {
            // Clearing the faulted lease makes the next call open a new engine instead of reusing
            // the retired one.
            DropEngineLeaseAfterBackendFault();
            throw;
        }
        finally
        {
            // The already-opened engine lease is intentionally retained for
            // generation.
            try
            {
                // On failure, cancelling the linked source signals any native work still tied to
                // it before the source is disposed.
                if (!succeeded)
                    linkedCancellation?.Cancel();
            }
            finally
            {
                try
                {
                    linkedCancellation?.Dispose();
                    // If Dispose ran while this call held the gate, Dispose skipped the engine, so
                    // the engine is disposed here before the gate is released.
                    if (Volatile.Read(ref _disposed) != 0)
                    {
                        DisposeEngine();
                    }
                }
                finally
                {
                    // Released last, so no waiting call can reach the engine between its disposal
                    // and the release.
                    _generationGate.Release();
                }
            }
        }
    }

    public void Dispose()
    {
        // Only the first call proceeds; repeat calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Cancelling first makes an operation that holds the gate unwind, so its finally block can
        // dispose the engine.
        _lifetime.Cancel();
        // Generation or bootstrap holds the gate while native calls may be
        // running. The cancellation above makes that operation release it
        // promptly. Dispose the engine only if the gate is currently idle;
        // otherwise the owning operation disposes it in its finally block.
        if (!_generationGate.Wait(millisecondsTimeout: 0))
            return;

        try
        {
            // The gate is held here, so no counting or generation can be touching the engine.
            DisposeEngine();
        }
        finally
        {
            _generationGate.Release();
        }
    }

    /// <summary>
    /// Shared body of both public methods. It shapes the request, takes the gate, opens the engine,
    /// and then either relays the structured Gemma stream or feeds raw Qwen tokens through the
    /// protocol parser.
    /// </summary>
    private async IAsyncEnumerable<ChatResponseUpdate> GenerateUpdatesAsync(
        IReadOnlyList<ChatMessage> messages,
        ChatOptions? options,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Holding the gate for the entire stream prevents interleaving; it is
        // released when the consumer completes, cancels, or abandons iteration.
        ThrowIfDisposed();
        // Validation happens before waiting on the gate, as in GetRequestBudgetAsync.
        var request = BuildRequestShape(messages, options);
        await _generationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        CancellationTokenSource? linkedCancellation = null;
        var completed = false;
        try
        {
            ThrowIfDisposed();
            // The linked token stops native work when either the caller cancels or Dispose runs.
            linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            _engine ??= await _runtime
                .OpenAsync(_modelId, request.ContextTokenLimit, linkedCancellation.Token)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("The local LiteRT runtime returned no model engine.");
            // Dispose may have run during the open; the finally block disposes the engine in that
            // case.
            ThrowIfDisposed();

            // On the Gemma path the structured stream is relayed as is; its final update with tool
            // calls is built inside GenerateStructuredUpdatesAsync.
            if (request.Conversation is { } structuredRequest)
            {
                // The generator factory is invoked inside ClearLeaseOnBackendFaultAsync, so a
                // backend fault thrown while starting the stream also drops the lease.
                await foreach (var update in ClearLeaseOnBackendFaultAsync(
                        () => GenerateStructuredUpdatesAsync(
                            GetStructuredEngine(),
                            structuredRequest,
                            _modelId,
                            linkedCancellation.Token),
                        linkedCancellation.Token)
                    .WithCancellation(linkedCancellation.Token)
                    .ConfigureAwait(false))
                    yield return update;
                // Set only after the whole stream was consumed, so the finally block does not
                // cancel work that already finished.
                completed = true;
                yield break;
            }

            // The parser is given the declared tools and tool-choice settings; strings returned
            // from Append are streamed as text, and Complete supplies the tool calls.
            var parser = new LocalLiteRtQwenProtocol.ResponseStreamParser(
                request.Tools,
                request.RequireToolCall,
                request.RequiredFunctionName);
            // A non-null local gives the lambda a fixed engine reference instead of re-reading the
            // field.
            var engine = _engine ?? throw new InvalidOperationException("The local LiteRT runtime returned no model engine.");
            // Running total of streamed UTF-8 bytes, checked against MaximumOutputUtf8Bytes.
            var emittedUtf8Bytes = 0;
            var hasTruncatedToken = false;
            await foreach (var token in ClearLeaseOnBackendFaultAsync(
                    () => engine.GenerateAsync(
                        request.Prompt,
                        request.MaximumOutputTokens,
                        linkedCancellation.Token),
                    linkedCancellation.Token)
                .WithCancellation(linkedCancellation.Token)
                .ConfigureAwait(false))
            {
                // Stops the loop promptly once the caller cancels or Dispose runs, even if the
                // engine keeps producing tokens.
                linkedCancellation.Token.ThrowIfCancellationRequested();
                // A truncated token makes a text-only answer finish by length.
                hasTruncatedToken |= token.IsTruncated;
                if (!string.IsNullOrEmpty(token.Text))
                {
                    var bytes = Encoding.UTF8.GetByteCount(token.Text);
                    // Compared against the remaining budget so the sum never has to exceed the
                    // cap. For example, with 131,000 bytes already emitted, only 72 more fit under
                    // the 131,072-byte cap.
                    if (bytes > MaximumOutputUtf8Bytes - emittedUtf8Bytes)
                        throw new InvalidOperationException("The local model exceeded its bounded response size.");
                    emittedUtf8Bytes += bytes;
                    // Bytes are charged on the raw token before parsing, so text the parser holds
                    // back still counts against the cap.
                    foreach (var text in parser.Append(token.Text))
                        yield return new ChatResponseUpdate(ChatRole.Assistant, text) { ModelId = _modelId };
                }
            }

            linkedCancellation.Token.ThrowIfCancellationRequested();
            // Complete runs only after the token stream ends, so tool calls become known at the
            // end and arrive in one final update.
            var parsed = parser.Complete();
            var content = parsed.ToolCalls
                .Select(LocalLiteRtQwenProtocol.ToFunctionCallContent)
                .Cast<AIContent>()
                .ToList();
            // This update carries an empty content list when no calls were parsed, but it still
            // carries the finish reason. For example, no calls plus a truncated token gives
            // Length, and one call gives ToolCalls.
            yield return new ChatResponseUpdate(ChatRole.Assistant, content)
            {
                ModelId = _modelId,
                // A tool-call turn always takes priority.
                FinishReason = parsed.ToolCalls.Count > 0
                    ? ChatFinishReason.ToolCalls
                    : hasTruncatedToken ? ChatFinishReason.Length : ChatFinishReason.Stop,
            };
            completed = true;
        }
        finally
        {
            // An unfinished stream cancels its native work before the gate
            // is released.
            try
            {
                // An early stop by the consumer or an exception leaves completed false, so native
                // generation is cancelled before the source is disposed and the gate released.
                if (!completed)
                    linkedCancellation?.Cancel();
            }
            finally
            {
                try
                {
                    linkedCancellation?.Dispose();
                    // Same handoff as in GetRequestBudgetAsync: a Dispose that found the gate busy
                    // relies on this block to dispose the engine.
                    if (Volatile.Read(ref _disposed) != 0)
                    {
                        DisposeEngine();
                    }
                }
                finally
                {
                    _generationGate.Release();
                }
            }
        }
    }

    /// <summary>
    /// Missing, zero or negative requests fall back to 512, and positive requests are capped at
    /// 768; for example, 100 stays 100 and 4,000 becomes 768.
    /// </summary>
    private static int ResolveMaximumOutputTokens(ChatOptions? options)
    {
        var requested = options?.MaxOutputTokens ?? 0;
        return requested <= 0
            ? DefaultMaxOutputTokens
            : Math.Min(requested, MaximumOutputTokens);
    }

    private RequestShape BuildRequestShape(IReadOnlyList<ChatMessage> messages, ChatOptions? options)
    {
        var maximumOutputTokens = ResolveMaximumOutputTokens(options);
        // The model id decides both the context window and which request form is built. Matching
        // is ordinal, so an id with different casing takes the Qwen path with 4,096 tokens.
        var contextTokenLimit = string.Equals(_modelId, Gemma4E2BModelId, StringComparison.Ordinal)
            ? Gemma4E2BContextTokenLimit
            : ContextTokenLimit;
        if (string.Equals(_modelId, Gemma4E2BModelId, StringComparison.Ordinal))
        {
            // With no prompt string on this path, the byte bound is measured over the structured
            // fields instead.
            var conversation = BuildConversationRequest(messages, options, maximumOutputTokens);
            if (GetConversationUtf8ByteCount(conversation) > MaximumPromptUtf8Bytes)
                throw new InvalidOperationException("The local Gemma request exceeds its 256 KiB text-only input bound. Shorten the conversation and try again.");
            // Prompt is null here; later code picks the path by testing Conversation, and the
            // tool-choice fields are taken from the validated conversation.
            return new RequestShape(
                Prompt: null,
                options?.Tools,
                conversation.RequireToolCall,
                conversation.RequiredFunctionName,
                maximumOutputTokens,
                contextTokenLimit,
                conversation);
        }

        var tools = options?.Tools;
        // These settings go both to FormatPrompt and, through RequestShape, to the response
        // parser.
        var requireToolCall = ChatToolChoice.RequiresToolCall(options);
        var requiredFunctionName = ChatToolChoice.RequiredFunctionName(options);
        var prompt = LocalLiteRtQwenProtocol.FormatPrompt(messages, tools, requireToolCall, requiredFunctionName);
        // For example, a rendered prompt of 262,145 UTF-8 bytes is one over the 262,144-byte bound
        // and is rejected.
        if (Encoding.UTF8.GetByteCount(prompt) > MaximumPromptUtf8Bytes)
            throw new InvalidOperationException("The local Qwen prompt exceeds its 256 KiB input limit. Shorten the conversation and try again.");
        return new RequestShape(
            prompt,
            tools,
            requireToolCall,
            requiredFunctionName,
            maximumOutputTokens,
            contextTokenLimit,
            Conversation: null);
    }

    /// <summary>
    /// Holds one of two forms: Prompt set with Conversation null for Qwen, or Conversation set with
    /// Prompt null for Gemma.
    /// </summary>
    private sealed record RequestShape(
        string? Prompt,
        IList<AITool>? Tools,
        bool RequireToolCall,
        string? RequiredFunctionName,
        int MaximumOutputTokens,
        int ContextTokenLimit,
        LocalLiteRtConversationRequest? Conversation);

    /// <summary>
    /// Gemma requests need an engine that also implements the structured interface; an engine
    /// without it fails here, after it has already been opened and stored.
    /// </summary>
    private ILocalLiteRtStructuredConversationEngine GetStructuredEngine()
        => _engine as ILocalLiteRtStructuredConversationEngine
           ?? throw new InvalidOperationException(
               $"The installed LiteRT runtime does not support native structured conversations for model '{_modelId}'.");

    /// <summary>
    /// Relays a native stream item by item and drops the engine lease whenever a backend fault
    /// escapes from starting the stream or from any MoveNextAsync.
    /// </summary>
    private async IAsyncEnumerable<T> ClearLeaseOnBackendFaultAsync<T>(
        Func<IAsyncEnumerable<T>> sourceFactory,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // An engine-loss fault may occur while creating the native stream, not
        // only while reading it. Wrap acquisition too.
        IAsyncEnumerator<T> chunks;
        try
        {
            // Eager work done by the factory happens inside this try; work deferred to the first
            // MoveNextAsync is covered by the loop below.
            chunks = sourceFactory().GetAsyncEnumerator(cancellationToken);
        }
        catch (LocalLiteRtBackendFaultException)
        {
            DropEngineLeaseAfterBackendFault();
            throw;
        }

        // await using disposes the native enumerator on normal end, on a fault, and when the
        // consumer abandons this iterator.
        await using (chunks)
        {
            while (true)
            {
                bool moved;
                // C# does not allow yield return inside a try that has a catch clause, so the item
                // is captured here and yielded after the try.
                T current = default!;
                try
                {
                    moved = await chunks.MoveNextAsync().ConfigureAwait(false);
                    if (moved)
                        current = chunks.Current;
                }
                catch (LocalLiteRtBackendFaultException)
                {
                    DropEngineLeaseAfterBackendFault();
                    throw;
                }

                if (!moved)
                    break;
                yield return current;
            }
        }
    }

    private void DropEngineLeaseAfterBackendFault()
    {
        // The backend has already retired this engine. Drop the stale wrapper
        // without unloading the runtime's shared replacement model.
        var engine = _engine;
        // Cleared before disposal, so the field never points at a retired engine even if Dispose
        // throws.
        _engine = null;
        // Errors from disposing the retired wrapper are swallowed so that the original backend
        // fault is what propagates.
        try { engine?.Dispose(); }
        catch { }
    }

    /// <summary>
    /// Streams Gemma text as it arrives while validating and collecting function calls, then
    /// enforces the tool-choice rules and emits one final update with the adopted calls.
    /// </summary>
    private static async IAsyncEnumerable<ChatResponseUpdate> GenerateStructuredUpdatesAsync(
        ILocalLiteRtStructuredConversationEngine engine,
        LocalLiteRtConversationRequest request,
        string modelId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Ordinal set of declared tool names; a call to any other name is rejected.
        var toolsByName = request.Tools.Select(tool => tool.Name).ToHashSet(StringComparer.Ordinal);
        var adoptedCalls = new List<LocalLiteRtFunctionCall>();
        // Call ids seen so far in this response, including generated ones; a repeat throws.
        var callIds = new HashSet<string>(StringComparer.Ordinal);
        var emittedUtf8Bytes = 0;
        var hasTruncatedToken = false;
        // Set from each update's IsFinal flag; the engine must finish with a final update and send
        // nothing after it.
        var receivedFinal = false;
        await foreach (var update in engine
            .GenerateRequestAsync(request, cancellationToken)
            .WithCancellation(cancellationToken)
            .ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (receivedFinal)
                throw new InvalidOperationException("The local Gemma conversation returned updates after its final marker.");
            // Any truncated update turns a text-only answer into a Length finish.
            hasTruncatedToken |= update.IsTruncated;
            if (!string.IsNullOrEmpty(update.Text))
            {
                var bytes = Encoding.UTF8.GetByteCount(update.Text);
                // Same remaining-budget check as on the Qwen path, applied to the text of each
                // structured update.
                if (bytes > MaximumOutputUtf8Bytes - emittedUtf8Bytes)
                    throw new InvalidOperationException("The local model exceeded its bounded response size.");
                emittedUtf8Bytes += bytes;
                yield return new ChatResponseUpdate(ChatRole.Assistant, update.Text)
                {
                    ModelId = modelId,
                };
            }

            // Each call is checked in order: the count limit, a known name, the required name, the
            // argument shape, and then id uniqueness.
            foreach (var call in update.FunctionCalls)
            {
                // Checked before adding, so at most eight calls are adopted and a ninth throws.
                if (adoptedCalls.Count >= 8)
                    throw new InvalidOperationException("The local Gemma response exceeded its maximum of eight tool calls.");
                if (string.IsNullOrWhiteSpace(call.Name) || !toolsByName.Contains(call.Name))
                    throw new InvalidOperationException($"The local model requested an unavailable tool: {call.Name}");
                if (request.RequiredFunctionName is { } requiredName
                    && !string.Equals(call.Name, requiredName, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        $"The local model called '{call.Name}', but required tool '{requiredName}' was selected.");

                // Preserve "no arguments" as an empty JSON object.
                using var callArguments = ParseArgumentsObject(call.ArgumentsJson);
                // A blank id is replaced with a 32-hex-digit GUID, so every adopted call has a
                // non-empty id.
                var id = string.IsNullOrWhiteSpace(call.CallId)
                    ? Guid.NewGuid().ToString("N")
                    : call.CallId;
                if (!callIds.Add(id))
                    throw new InvalidOperationException("The local model returned duplicate function-call ids.");
                // Arguments are stored as the raw text of the validated object, so blank input is
                // stored as {}.
                adoptedCalls.Add(call with { CallId = id, ArgumentsJson = callArguments.RootElement.GetRawText() });
            }
            // Overwritten on every update, so a non-final update after a final one clears the
            // flag, and any update after it trips the check above.
            receivedFinal = update.IsFinal;
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (!receivedFinal)
            throw new InvalidOperationException("The local Gemma conversation ended without a final marker.");
        if (request.RequireToolCall && adoptedCalls.Count == 0)
            throw new InvalidOperationException("The local model did not return the required tool call.");

        var required = request.RequiredFunctionName;
        // Every adopted call already matched the required name, so this fails only when no call
        // was adopted.
        if (required != null && !adoptedCalls.Any(call => call.Name == required))
            throw new InvalidOperationException($"The local model did not call required tool '{required}'.");

        // CreateFromParsedArguments is given the stored JSON and ParseFunctionArguments, which
        // turns each property into a cloned JsonElement in an ordinal dictionary.
        var content = adoptedCalls
            .Select(call => FunctionCallContent.CreateFromParsedArguments(
                call.ArgumentsJson,
                call.CallId,
                call.Name,
                ParseFunctionArguments))
            .Cast<AIContent>()
            .ToList();
        yield return new ChatResponseUpdate(ChatRole.Assistant, content)
        {
            ModelId = modelId,
            FinishReason = adoptedCalls.Count > 0
                ? ChatFinishReason.ToolCalls
                : hasTruncatedToken ? ChatFinishReason.Length : ChatFinishReason.Stop,
        };
    }

    /// <summary>
    /// Splits the messages into joined system text, history and a final current message, converts
    /// tool declarations, and checks the tool-choice settings against them.
    /// </summary>
    private static LocalLiteRtConversationRequest BuildConversationRequest(
        IReadOnlyList<ChatMessage> messages,
        ChatOptions? options,
        int maximumOutputTokens)
    {
        if (messages.Count == 0)
            throw new InvalidOperationException("A local LiteRT conversation requires at least one chat message.");

        var systemParts = new List<string>();
        var conversation = new List<LocalLiteRtMessage>();
        bool previousWasToolResult = false;

        foreach (var message in messages)
        {
            // System and developer messages may appear anywhere; their text is gathered into one
            // system message, and they also end a run of tool messages.
            if (message.Role == ChatRole.System || IsDeveloperRole(message.Role))
            {
                var systemText = ReadSystemText(message);
                if (systemText.Length > 0)
                    systemParts.Add(systemText);
                previousWasToolResult = false;
                continue;
            }

            // Only user, assistant and tool roles pass into the conversation; any other role
            // throws.
            var role = message.Role == ChatRole.User ? LocalLiteRtMessageRole.User
                : message.Role == ChatRole.Assistant ? LocalLiteRtMessageRole.Assistant
                : message.Role == ChatRole.Tool ? LocalLiteRtMessageRole.Tool
                : throw new InvalidOperationException($"The local Gemma conversation does not support chat role '{message.Role.Value}'.");
            var localMessage = new LocalLiteRtMessage(role, ReadMessageContents(message));
            if (role == LocalLiteRtMessageRole.Tool)
            {
                // A tool message must hold only function results, and at least one.
                if (localMessage.Contents.Count == 0
                    || localMessage.Contents.Any(content => content is not LocalLiteRtFunctionResult))
                    throw new InvalidOperationException("Local Gemma tool-role messages must contain one or more function results.");
                // For example, two adjacent tool messages holding results A and B become one tool
                // message with A followed by B.
                if (previousWasToolResult)
                {
                    // A tool-call continuation batch may arrive in adjacent
                    // role messages. Preserve it as one native tool turn.
                    var previous = conversation[^1];
                    conversation[^1] = new LocalLiteRtMessage(
                        LocalLiteRtMessageRole.Tool,
                        previous.Contents.Concat(localMessage.Contents));
                }
                else
                {
                    conversation.Add(localMessage);
                }
            }
            else
            {
                conversation.Add(localMessage);
            }

            previousWasToolResult = role == LocalLiteRtMessageRole.Tool;
        }

        // The last kept message becomes CurrentMessage, so a trailing assistant message, or input
        // made only of system messages, is rejected.
        if (conversation.Count == 0 ||
            conversation[^1].Role is not (LocalLiteRtMessageRole.User or LocalLiteRtMessageRole.Tool))
            throw new InvalidOperationException("The final message for a local Gemma response must be a user message or a completed tool-result batch.");

        var tools = ReadConversationTools(options?.Tools);
        var requireToolCall = ChatToolChoice.RequiresToolCall(options);
        var requiredFunctionName = ChatToolChoice.RequiredFunctionName(options);
        // A required call with no usable declarations, including when every supplied tool is
        // skipped as a non-declaration, is rejected before generation.
        if (requireToolCall && tools.Count == 0)
            throw new InvalidOperationException("A local tool call was required, but no tools were supplied.");
        if (requiredFunctionName is not null
            && !tools.Any(tool => string.Equals(tool.Name, requiredFunctionName, StringComparison.Ordinal)))
            throw new InvalidOperationException($"The required local function '{requiredFunctionName}' was not supplied.");

        // System parts are joined with a blank line; for example, system texts A and B give A, a
        // blank line, then B. History is every kept message except the last.
        return new LocalLiteRtConversationRequest(
            systemParts.Count == 0 ? null : string.Join("\n\n", systemParts),
            conversation.Take(conversation.Count - 1).ToArray(),
            conversation[^1],
            tools,
            requireToolCall,
            requiredFunctionName,
            maximumOutputTokens);
    }

    /// <summary>
    /// Concatenates text parts with no separator and throws on any non-text part; the caller skips
    /// an empty result.
    /// </summary>
    private static string ReadSystemText(ChatMessage message)
    {
        var builder = new StringBuilder();
        foreach (AIContent content in message.Contents)
        {
            if (content is not TextContent text)
                throw new InvalidOperationException("The local Gemma model accepts text-only system and developer messages.");
            AppendText(builder, text.Text);
        }

        return builder.ToString();
    }

    private static IReadOnlyList<LocalLiteRtMessageContent> ReadMessageContents(ChatMessage message)
    {
        var contents = new List<LocalLiteRtMessageContent>();
        foreach (AIContent content in message.Contents)
        {
            switch (content)
            {
                case TextContent text:
                    ValidateText(text.Text);
                    contents.Add(new LocalLiteRtTextContent(text.Text));
                    break;
                // Arguments of a prior assistant call are round-tripped into a JSON object, with
                // null arguments becoming {}.
                case FunctionCallContent functionCall:
                    contents.Add(new LocalLiteRtFunctionCall(
                        functionCall.CallId,
                        functionCall.Name,
                        SerializeFunctionArguments(functionCall.Arguments)));
                    break;
                case FunctionResultContent functionResult:
                    // Results are stored as JSON text for the native tool turn.
                    contents.Add(new LocalLiteRtFunctionResult(
                        functionResult.CallId,
                        SerializeFunctionResult(functionResult.Result)));
                    break;
                default:
                    throw new InvalidOperationException(
                        $"The local Gemma model does not support '{content.GetType().Name}' content; text-only messages are required.");
            }
        }

        return contents;
    }

    /// <summary>
    /// Only AIFunctionDeclaration entries are converted; other AITool kinds are skipped and do not
    /// count toward the 32-tool limit.
    /// </summary>
    private static IReadOnlyList<LocalLiteRtTool> ReadConversationTools(IList<AITool>? tools)
    {
        if (tools is null || tools.Count <= 0)
            return [];

        var declarations = new List<LocalLiteRtTool>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tool in tools.OfType<AIFunctionDeclaration>())
        {
            if (declarations.Count >= 32)
                throw new InvalidOperationException("The local model supports at most 32 tools per request.");
            if (string.IsNullOrWhiteSpace(tool.Name) || !names.Add(tool.Name))
                throw new InvalidOperationException("The local model received an empty or duplicate tool name.");
            // A schema stored under the additional property takes precedence over the
            // declaration's own JsonSchema.
            var schema = TryGetParametersSchema(tool) ?? tool.JsonSchema;
            // Schemas must be a JSON object or the boolean true; for example, false or an array
            // throws.
            if (schema.ValueKind is not (JsonValueKind.Object or JsonValueKind.True))
                throw new InvalidOperationException($"Tool '{tool.Name}' has an invalid JSON parameter schema.");
            declarations.Add(new LocalLiteRtTool(tool.Name, tool.Description ?? string.Empty, schema.GetRawText()));
        }

        return declarations;
    }

    /// <summary>
    /// Cloning keeps the returned element valid independent of the source document's lifetime; any
    /// other stored value type yields null.
    /// </summary>
    private static JsonElement? TryGetParametersSchema(AITool tool)
    {
        if (tool.AdditionalProperties is null
            || !tool.AdditionalProperties.TryGetValue("dramenex.parametersSchema", out var value))
            return null;

        return value switch
        {
            JsonElement element => element.Clone(),
            JsonDocument document => document.RootElement.Clone(),
            _ => null,
        };
    }

    /// <summary>
    /// Adds up the UTF-8 bytes of every text field sent to the engine: system text, history and
    /// current contents, and each tool's name, description and schema. Null values count as zero.
    /// </summary>
    private static int GetConversationUtf8ByteCount(LocalLiteRtConversationRequest request)
    {
        long byteCount = 0;
        // Count only the transmitted request text.
        AddUtf8(request.SystemMessage);
        foreach (var message in request.History)
            AddMessageUtf8(message);
        AddMessageUtf8(request.CurrentMessage);
        foreach (var tool in request.Tools)
        {
            AddUtf8(tool.Name);
            AddUtf8(tool.Description);
            AddUtf8(tool.ParametersJson);
        }

        // The sum is kept as a long and clamped to int.MaxValue, so a very large conversation
        // still compares as over the limit instead of wrapping.
        return byteCount > int.MaxValue ? int.MaxValue : (int)byteCount;

        void AddMessageUtf8(LocalLiteRtMessage message)
        {
            foreach (var content in message.Contents)
            {
                switch (content)
                {
                    case LocalLiteRtTextContent { Text: var text }:
                        AddUtf8(text);
                        break;
                    case LocalLiteRtFunctionCall call:
                        AddUtf8(call.CallId);
                        AddUtf8(call.Name);
                        AddUtf8(call.ArgumentsJson);
                        break;
                    case LocalLiteRtFunctionResult result:
                        AddUtf8(result.CallId);
                        AddUtf8(result.ResultJson);
                        break;
                }
            }
        }

        void AddUtf8(string? value)
            => byteCount += Encoding.UTF8.GetByteCount(value ?? string.Empty);
    }

    /// <summary>
    /// Round-tripping through ParseArgumentsObject means the result is always a JSON object within
    /// the depth limit.
    /// </summary>
    private static string SerializeFunctionArguments(IDictionary<string, object?>? arguments)
    {
        using var json = ParseArgumentsObject(
            JsonSerializer.Serialize(arguments ?? new Dictionary<string, object?>()));
        return json.RootElement.GetRawText();
    }

    /// <summary>
    /// JSON values pass through as raw text; anything else, including null, goes through
    /// JsonSerializer, so null becomes the literal null.
    /// </summary>
    private static string SerializeFunctionResult(object? result)
        => result switch
        {
            JsonElement element => element.GetRawText(),
            JsonDocument document => document.RootElement.GetRawText(),
            _ => JsonSerializer.Serialize(result),
        };

    /// <summary>
    /// Blank input parses as {}, and strict options reject comments and trailing commas and cap
    /// depth at 32. A non-object root disposes the document and throws; otherwise the caller owns
    /// and disposes the returned document.
    /// </summary>
    private static JsonDocument ParseArgumentsObject(string argumentsJson)
    {
        var json = JsonDocument.Parse(
            string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson,
            new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 32,
            });
        if (json.RootElement.ValueKind != JsonValueKind.Object)
        {
            json.Dispose();
            throw new InvalidOperationException("Local function-call arguments must be a JSON object.");
        }

        return json;
    }

    private static IDictionary<string, object?> ParseFunctionArguments(string argumentsJson)
    {
        using var json = ParseArgumentsObject(argumentsJson);
        // Values are cloned because the document is disposed when this method returns.
        return json.RootElement.EnumerateObject()
            .ToDictionary(
                property => property.Name,
                property => (object?)property.Value.Clone(),
                StringComparer.Ordinal);
    }

    private static void AppendText(StringBuilder builder, string text)
    {
        ValidateText(text);
        builder.Append(text);
    }

    private static void ValidateText(string text)
    {
        // Applied to all user, assistant and system text, so any embedded NUL character rejects
        // the whole request.
        if (text.Contains('\0'))
            throw new InvalidOperationException("The local Gemma model does not accept NUL characters in text input.");
    }

    /// <summary>
    /// Matches the role value developer in any casing, such as Developer.
    /// </summary>
    private static bool IsDeveloperRole(ChatRole role)
        => string.Equals(role.Value, "developer", StringComparison.OrdinalIgnoreCase);

    private void DisposeEngine()
    {
        var engine = _engine;
        // Cleared before disposal so later calls open a new engine instead of using the disposed
        // one; callers either hold the gate or took it while it was idle.
        _engine = null;
        engine?.Dispose();
    }

    private void ThrowIfDisposed()
    {
        // Called both before and after waiting on the gate, because Dispose can run at any time.
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(LocalLiteRtChatClient));
    }
}
