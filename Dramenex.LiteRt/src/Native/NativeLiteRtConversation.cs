/*
 * Wraps one native LiteRT-LM conversation. Create checks the request and turns it into JSON
 * payloads: system message, tools, history and the current message. It builds the native
 * conversation from the first three and keeps the current message JSON for later calls.
 * GenerateAsync first renders and counts the prompt on a cloned conversation to check that it fits
 * the context window. It then starts a streaming send whose static native callback pushes parsed
 * updates into a per-call channel that the async iterator drains. Cancel and Dispose share
 * _activeGate and _activePointer with GenerateAsync, so native cancellation only reaches a
 * conversation while a stream is registered.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Dramenex.CodeAgent.Providers;

namespace Dramenex.LiteRt.Native;

internal sealed class NativeLiteRtConversation : IDisposable
{
    /// <summary>
    /// Cap on declared tools; CreatePayload throws as soon as the 33rd tool is added.
    /// </summary>
    private const int MaximumTools = 32;
    /// <summary>
    /// Held in a static field so the delegate handed to native code stays rooted. One delegate
    /// serves all conversations, and per-call state travels through the GCHandle pointer passed as
    /// callback data.
    /// </summary>
    private static readonly NativeLiteRtStreamCallback Callback = OnStreamChunk;

    private readonly INativeLiteRtApi _api;
    private readonly SafeConversationHandle _handle;
    private readonly int _contextTokenLimit;
    private readonly int _maxOutputTokens;
    private readonly bool _isGpuBackend;
    /// <summary>
    /// Serialized current message; it is rendered for token counting and sent as the message of
    /// each GenerateAsync call.
    /// </summary>
    private readonly string _currentMessageJson;
    /// <summary>
    /// Invoked once, from Dispose, after the conversation handle has been disposed.
    /// </summary>
    private readonly Action _onDisposed;
    /// <summary>
    /// Guards _activePointer. The pointer is nonzero from the start of a streaming send until
    /// GenerateAsync's finally clears it, and Cancel reads it under the same lock.
    /// </summary>
    private readonly object _activeGate = new();
    private nint _activePointer;
    /// <summary>
    /// 0 while live, 1 after Dispose; written with Interlocked.Exchange and read with
    /// Volatile.Read.
    /// </summary>
    private int _disposed;

    private NativeLiteRtConversation(
        INativeLiteRtApi api,
        SafeConversationHandle handle,
        int contextTokenLimit,
        int maxOutputTokens,
        bool isGpuBackend,
        string currentMessageJson,
        Action onDisposed)
    {
        _api = api;
        _handle = handle;
        _contextTokenLimit = contextTokenLimit;
        _maxOutputTokens = maxOutputTokens;
        _isGpuBackend = isGpuBackend;
        _currentMessageJson = currentMessageJson;
        _onDisposed = onDisposed;
    }

    /// <summary>
    /// Builds the payload first, so invalid requests throw before any native object exists. It then
    /// creates a session config with the output cap, wraps it in a conversation config with system
    /// message, tools and history, and creates the native conversation on the engine. On failure
    /// the partially created native conversation is deleted, and the engine reference taken here is
    /// released.
    /// </summary>
    public static NativeLiteRtConversation Create(
        INativeLiteRtApi api,
        SafeEngineHandle engine,
        int contextTokenLimit,
        bool isGpuBackend,
        LocalLiteRtConversationRequest request,
        Action onDisposed)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(onDisposed);

        var payload = CreatePayload(request);
        var ownsEngineReference = false;
        nint rawConversation = 0;
        try
        {
            // Keeps the engine handle from being released while native calls use its raw pointer;
            // ownsEngineReference records whether finally must undo it.
            engine.DangerousAddRef(ref ownsEngineReference);
            var rawConfig = api.SessionConfigCreate();
            if (rawConfig == 0)
                throw new NativeLiteRtException("LiteRT-LM could not create a conversation session configuration.", api.LibraryPath);
            // The session and conversation config handles and the UTF-8 buffers are scoped to this
            // method by using, so they are disposed when Create returns or throws.
            using var session = new SafeSessionConfigHandle(api, rawConfig);
            api.SessionConfigSetMaxOutputTokens(session.DangerousGetHandle(), request.MaxOutputTokens);
            var rawConfiguration = api.ConversationConfigCreate();
            if (rawConfiguration == 0)
                throw new NativeLiteRtException("LiteRT-LM could not create a conversation configuration.", api.LibraryPath);
            using var configuration = new SafeConversationConfigHandle(api, rawConfiguration);
            api.ConversationConfigSetSessionConfig(configuration.DangerousGetHandle(), session.DangerousGetHandle());
            // No system message means no buffer, and 0 is passed to the native setter below.
            using var system = payload.SystemMessageJson is null ? null : NativeUtf8Buffer.FromString(payload.SystemMessageJson);
            using var tools = NativeUtf8Buffer.FromString(payload.ToolsJson);
            using var messages = NativeUtf8Buffer.FromString(payload.MessagesJson);
            api.ConversationConfigSetSystemMessage(configuration.DangerousGetHandle(), system?.DangerousGetHandle() ?? 0);
            api.ConversationConfigSetTools(configuration.DangerousGetHandle(), tools.DangerousGetHandle());
            api.ConversationConfigSetMessages(configuration.DangerousGetHandle(), messages.DangerousGetHandle());
            rawConversation = api.ConversationCreate(engine.DangerousGetHandle(), configuration.DangerousGetHandle());
            if (rawConversation == 0)
                throw new NativeLiteRtException("LiteRT-LM could not create a model-native conversation.", api.LibraryPath);
            // The safe handle now owns the raw pointer. Zeroing rawConversation keeps the catch
            // block from deleting it again. Clearing ownsEngineReference leaves the engine
            // reference held after Create returns, alongside the new handle.
            var handle = new SafeConversationHandle(api, rawConversation, engine);
            rawConversation = 0;
            ownsEngineReference = false;
            return new NativeLiteRtConversation(
                api, handle, contextTokenLimit, request.MaxOutputTokens, isGpuBackend, payload.CurrentMessageJson, onDisposed);
        }
        catch
        {
            // Only reached when creation succeeded but wrapping did not, or a later step threw
            // before ownership moved.
            if (rawConversation != 0) api.ConversationDelete(rawConversation);
            throw;
        }
        finally
        {
            if (ownsEngineReference) engine.DangerousRelease();
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed ValueTask. It renders the current message on a
    /// clone, counts its tokens through the engine, and the checked cast throws OverflowException
    /// if the count exceeds int.MaxValue.
    /// </summary>
    public ValueTask<int> CountRequestTokensAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        var ownsHandleReference = false;
        try
        {
            // Holds the conversation handle open across rendering and counting so a concurrent
            // Dispose cannot release it mid-call.
            _handle.DangerousAddRef(ref ownsHandleReference);
            var rendered = RenderForCounting();
            cancellationToken.ThrowIfCancellationRequested();
            var tokenCount = NativeLiteRtEngine.CountPromptTokens(_api, _handle.Engine, rendered);
            cancellationToken.ThrowIfCancellationRequested();
            return ValueTask.FromResult(checked((int)tokenCount));
        }
        finally
        {
            if (ownsHandleReference) _handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Streams one model turn. It checks the prompt fits, creates per-turn options carrying the
    /// output cap, then starts a native streaming send whose callback feeds a channel that is
    /// yielded here. The finally block cancels and waits for the native stream if it did not end on
    /// its own, and only then frees the GCHandle and other native resources.
    /// </summary>
    public async IAsyncEnumerable<LocalLiteRtConversationUpdate> GenerateAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        // A fresh state per call, so each generation has its own channel and completion signal.
        var state = new NativeConversationStreamState(_api.LibraryPath, _api, _isGpuBackend);
        var stateHandle = default(GCHandle);
        nint optionalArguments = 0;
        SafeConversationOptionalArgsHandle? optionalHandle = null;
        var ownsHandleReference = false;
        var nativeRequested = false;
        try
        {
            _handle.DangerousAddRef(ref ownsHandleReference);
            // Checked again after AddRef to catch a Dispose that ran between the first check and
            // taking the reference.
            ThrowIfDisposed();
            // Counting happens before anything is sent; EnsurePromptFits throws when prompt plus
            // requested output would exceed the context limit.
            EnsurePromptFits(NativeLiteRtEngine.CountPromptTokens(
                _api, _handle.Engine, RenderForCounting()));
            cancellationToken.ThrowIfCancellationRequested();
            optionalArguments = _api.ConversationOptionalArgsCreate();
            if (optionalArguments == 0)
                throw new NativeLiteRtException("LiteRT-LM could not create per-turn conversation options.", _api.LibraryPath);
            optionalHandle = new SafeConversationOptionalArgsHandle(_api, optionalArguments);
            optionalArguments = 0;
            _api.ConversationOptionalArgsSetMaxOutputTokens(optionalHandle.DangerousGetHandle(), _maxOutputTokens);
            using var message = NativeUtf8Buffer.FromString(_currentMessageJson);
            // A Normal handle keeps the state reachable and yields the pointer passed as callback
            // data. It is freed in finally only after the stream has ended or never started,
            // because the callback dereferences it.
            stateHandle = GCHandle.Alloc(state, GCHandleType.Normal);
            var nativeConversation = _handle.DangerousGetHandle();
            int status;
            // Setting the active pointer and starting the send under the lock means a Dispose or
            // Cancel either happens before (and the disposed check throws) or sees the pointer and
            // cancels the running stream.
            lock (_activeGate)
            {
                ThrowIfDisposed();
                cancellationToken.ThrowIfCancellationRequested();
                _activePointer = nativeConversation;
                status = _api.ConversationSendMessageStream(
                    nativeConversation, message.DangerousGetHandle(), 0, optionalHandle.DangerousGetHandle(), Callback, GCHandle.ToIntPtr(stateHandle));
            }
            // A nonzero status means no stream started. Fail with streamEnded true faults the
            // channel and completes StreamCompletion, and nativeRequested stays false so finally
            // does not wait.
            if (status != 0)
            {
                var startException = new NativeLiteRtException(
                    $"LiteRT-LM could not start conversation generation (C API status {status}).",
                    _api.LibraryPath);
                state.Fail(startException, true);
                throw startException;
            }
            nativeRequested = true;
            // Cancelling the token cancels native processing; the registration is disposed when
            // iteration ends.
            using var cancellationRegistration = cancellationToken.Register(static value => ((NativeLiteRtConversation)value!).Cancel(), this);
            // Ends when Finish or FinishTruncated completes the channel, or rethrows the exception
            // given to Fail; the token also stops the read.
            await foreach (var update in state.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return update;
        }
        finally
        {
            // Reached with a still-running stream when the consumer stops early, the token fires,
            // or the channel faulted on a non-terminal chunk. The native side is cancelled and
            // awaited until a final chunk calls EndStream, so the callback never sees a freed
            // GCHandle.
            if (nativeRequested && !state.StreamEnded)
            {
                Cancel();
                await state.StreamCompletion.ConfigureAwait(false);
            }
            if (stateHandle.IsAllocated) stateHandle.Free();
            // Cleared so later Cancel calls are no-ops.
            lock (_activeGate) _activePointer = 0;
            optionalHandle?.Dispose();
            if (optionalArguments != 0) _api.ConversationOptionalArgsDelete(optionalArguments);
            if (ownsHandleReference) _handle.DangerousRelease();
        }
    }

    /// <summary>
    /// No-op unless a stream is registered. Holding the lock keeps GenerateAsync from clearing the
    /// pointer during the native call, and native cancel errors are swallowed.
    /// </summary>
    public void Cancel()
    {
        lock (_activeGate)
        {
            if (_activePointer == 0) return;
            try
            {
                _api.ConversationCancelProcess(_activePointer);
            }
            catch { }
        }
    }

    /// <summary>
    /// Interlocked.Exchange makes repeat calls return immediately. An active stream is cancelled
    /// before the handle is disposed; a GenerateAsync that still holds a reference keeps the native
    /// handle alive until it releases.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Cancel();
        _handle.Dispose();
        _onDisposed();
    }

    /// <summary>
    /// Renders the current message through a temporary clone that is disposed on return, so the
    /// live conversation handle is not passed to the render call.
    /// </summary>
    private string RenderForCounting()
    {
        using var countingHandle = CloneForRendering();
        var ownsHandleReference = false;
        try
        {
            countingHandle.DangerousAddRef(ref ownsHandleReference);
            var nativeConversation = countingHandle.DangerousGetHandle();
            using var message = NativeUtf8Buffer.FromString(_currentMessageJson);
            var rendered = _api.ConversationRenderMessageToString(nativeConversation, message.DangerousGetHandle());
            // A zero pointer from the native render maps to null and is turned into a
            // NativeLiteRtException.
            return Marshal.PtrToStringUTF8(rendered) ??
                throw new NativeLiteRtException("LiteRT-LM could not render the current conversation message.", _api.LibraryPath);
        }
        finally
        {
            if (ownsHandleReference) countingHandle.DangerousRelease();
        }
    }

    /// <summary>
    /// Clones the live conversation into a new safe handle tied to the same engine. The pattern is
    /// the same as Create: references are taken on source and engine, and on success the engine
    /// reference stays held with the clone while the source reference is released.
    /// </summary>
    private SafeConversationHandle CloneForRendering()
    {
        var ownsSourceReference = false;
        var ownsEngineReference = false;
        nint rawClone = 0;
        try
        {
            _handle.DangerousAddRef(ref ownsSourceReference);
            var engine = _handle.Engine;
            engine.DangerousAddRef(ref ownsEngineReference);
            rawClone = _api.ConversationClone(_handle.DangerousGetHandle());
            if (rawClone == 0)
                throw new NativeLiteRtException(
                    "LiteRT-LM could not clone the conversation for exact prompt counting.", _api.LibraryPath);
            var clone = new SafeConversationHandle(_api, rawClone, engine);
            rawClone = 0;
            ownsEngineReference = false;
            return clone;
        }
        catch
        {
            if (rawClone != 0) _api.ConversationDelete(rawClone);
            throw;
        }
        finally
        {
            // Only released when the clone was not created; on success the flag was cleared above.
            if (ownsEngineReference) _handle.Engine.DangerousRelease();
            if (ownsSourceReference) _handle.DangerousRelease();
        }
    }

    /// <summary>
    /// Input may use the context minus the reserved output. Example: a 4096-token context with 1024
    /// output tokens allows at most 3072 prompt tokens, so 3073 throws.
    /// </summary>
    private void EnsurePromptFits(nuint inputTokenCount)
    {
        var inputLimit = _contextTokenLimit - _maxOutputTokens;
        if (inputTokenCount > unchecked((nuint)inputLimit))
            throw new NativeLiteRtException(
                $"The rendered conversation contains {inputTokenCount} tokens and leaves no room for the requested {_maxOutputTokens} output tokens within the {_contextTokenLimit}-token context. Shorten the conversation or reduce its requested output length.",
                _api.LibraryPath);
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

    /// <summary>
    /// Validates the request and produces the four JSON strings. History and current message are
    /// converted in order, sharing call-id state so a tool result must follow its call. Tools are
    /// checked for NUL-free text, unique non-blank names and an object or true schema. A required
    /// tool call narrows the tool list and appends an instruction to the system message.
    /// </summary>
    private static ConversationPayload CreatePayload(
        LocalLiteRtConversationRequest request)
    {
        if (request.MaxOutputTokens <= 0)
            throw new ArgumentOutOfRangeException(nameof(request.MaxOutputTokens));
        if (request.CurrentMessage.Role is not (LocalLiteRtMessageRole.User or LocalLiteRtMessageRole.Tool))
            throw new ArgumentException(
                "The current LiteRT conversation message must be a user message or a correlated tool-result batch.",
                nameof(request));

        // callsById maps each assistant call id to its function name so later results can be
        // named. receivedResults allows at most one result per id across history and current
        // message.
        var callsById = new Dictionary<string, string>(StringComparer.Ordinal);
        var receivedResults = new HashSet<string>(StringComparer.Ordinal);
        var messages = new List<Dictionary<string, object?>>();
        foreach (var message in request.History)
            messages.Add(ConvertMessage(message, callsById, receivedResults));
        // The current user message may hold only text; function calls and results are rejected
        // there.
        if (request.CurrentMessage.Role == LocalLiteRtMessageRole.User &&
            request.CurrentMessage.Contents.Any(content => content is not LocalLiteRtTextContent))
            throw new ArgumentException("The current user message must contain only text parts.", nameof(request));
        if (request.CurrentMessage.Role == LocalLiteRtMessageRole.Tool &&
            (request.CurrentMessage.Contents.Count == 0 ||
             request.CurrentMessage.Contents.Any(content => content is not LocalLiteRtFunctionResult)))
            throw new ArgumentException("The current tool message must contain one or more function results only.", nameof(request));
        var currentMessage = ConvertMessage(request.CurrentMessage, callsById, receivedResults);

        var tools = new List<Dictionary<string, object?>>();
        var toolNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tool in request.Tools)
        {
            ValidateNativeString(tool.Name, "Tool name");
            ValidateNativeString(tool.Description, "Tool description");
            ValidateNativeString(tool.ParametersJson, "Tool parameter schema");
            // Names compare ordinally, so "Read" and "read" count as different tools.
            if (string.IsNullOrWhiteSpace(tool.Name) || !toolNames.Add(tool.Name))
                throw new ArgumentException("LiteRT conversation tools must have unique non-empty names.", nameof(request));
            // The literal true is accepted as a schema alongside objects. The root element is
            // cloned because the document is disposed at the end of each loop pass.
            using var schema = ParseJsonWithoutNul(tool.ParametersJson, "Tool parameter schema");
            if (schema.RootElement.ValueKind is not (JsonValueKind.Object or JsonValueKind.True))
                throw new ArgumentException($"Tool '{tool.Name}' has an invalid JSON parameter schema.", nameof(request));
            tools.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["type"] = "function",
                ["function"] = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description,
                    ["parameters"] = schema.RootElement.Clone()
                }
            });
            // Checked after adding, so exactly 32 tools pass and the 33rd throws.
            if (tools.Count > MaximumTools)
                throw new ArgumentException($"LiteRT conversations support at most {MaximumTools} tools.", nameof(request));
        }

        // A required function name must match a declared tool exactly (ordinal), and the tool list
        // sent to native code is reduced to that single tool.
        var requiredFunctionName = request.RequiredFunctionName;
        if (requiredFunctionName is not null)
        {
            ValidateNativeString(requiredFunctionName, "Required function name");
            var requiredTool = tools.FirstOrDefault(tool => string.Equals(
                (string?)((Dictionary<string, object?>)tool["function"]!)["name"], requiredFunctionName, StringComparison.Ordinal));
            if (requiredTool is null)
                throw new ArgumentException($"Required tool '{requiredFunctionName}' was not declared.", nameof(request));
            tools = [requiredTool];
        }
        if ((request.RequireToolCall || requiredFunctionName is not null) && tools.Count == 0)
            throw new ArgumentException("A tool call was required, but no tools were declared.", nameof(request));

        var systemMessage = request.SystemMessage;
        // The name is JSON-serialized so it appears quoted, e.g. read_file becomes "read_file". A
        // non-blank system message gets the instruction after a blank line, otherwise the
        // instruction stands alone.
        if (request.RequireToolCall || requiredFunctionName is not null)
        {
            var instruction = requiredFunctionName is null
                ? "Use one of the declared tools for this response. Return a tool call instead of a plain-text answer."
                : $"Call only the tool named {JsonSerializer.Serialize(requiredFunctionName)} for this response. Return a tool call instead of a plain-text answer.";
            systemMessage = string.IsNullOrWhiteSpace(systemMessage)
                ? instruction
                : $"{systemMessage}\n\n{instruction}";
        }
        // Validated after the instruction is appended, covering the final text.
        if (systemMessage is not null)
            ValidateNativeString(systemMessage, "System message");

        // The system message is sent as a JSON string value, not as a message object.
        return new(
            systemMessage is null ? null : JsonSerializer.Serialize(systemMessage),
            JsonSerializer.Serialize(tools),
            JsonSerializer.Serialize(messages),
            JsonSerializer.Serialize(currentMessage));
    }

    /// <summary>
    /// Maps one message to a dictionary with role, optional content and optional tool_calls.
    /// Guarded cases accept content valid for the role, and the unguarded cases after them reject
    /// the same content types in the wrong role.
    /// </summary>
    private static Dictionary<string, object?> ConvertMessage(
        LocalLiteRtMessage message,
        IDictionary<string, string> callsById,
        ISet<string> receivedResults)
    {
        var role = message.Role switch
        {
            LocalLiteRtMessageRole.User => "user",
            LocalLiteRtMessageRole.Assistant => "assistant",
            LocalLiteRtMessageRole.Tool => "tool",
            _ => throw new ArgumentOutOfRangeException(nameof(message.Role))
        };
        var textParts = new List<Dictionary<string, object?>>();
        var toolCalls = new List<Dictionary<string, object?>>();
        var toolResponses = new List<Dictionary<string, object?>>();
        foreach (var content in message.Contents)
        {
            switch (content)
            {
                case LocalLiteRtTextContent text when message.Role != LocalLiteRtMessageRole.Tool:
                    ValidateNativeString(text.Text, "Conversation text");
                    textParts.Add(new Dictionary<string, object?>(StringComparer.Ordinal) { ["type"] = "text", ["text"] = text.Text });
                    break;
                case LocalLiteRtTextContent:
                    throw new ArgumentException("Tool messages may contain function results only.");
                case LocalLiteRtFunctionCall call when message.Role == LocalLiteRtMessageRole.Assistant:
                    ValidateNativeString(call.Name, "Function name");
                    if (string.IsNullOrWhiteSpace(call.Name))
                        throw new ArgumentException("Function-call names must not be empty.");
                    using (var arguments = ParseJsonWithoutNul(call.ArgumentsJson, "Function arguments"))
                    {
                        if (arguments.RootElement.ValueKind != JsonValueKind.Object)
                            throw new ArgumentException("Function-call arguments must be a JSON object.");
                        // Calls without an id are not recorded, so no later tool result can refer
                        // to them.
                        if (call.CallId is { } callId)
                        {
                            ValidateNativeString(callId, "Function-call id");
                            // Ids are unique across the whole request, history and current message
                            // included.
                            if (string.IsNullOrWhiteSpace(callId) || !callsById.TryAdd(callId, call.Name))
                                throw new ArgumentException("History contains an empty or duplicate function-call id.");
                        }
                        toolCalls.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["id"] = call.CallId,
                            ["type"] = "function",
                            ["function"] = new Dictionary<string, object?>(StringComparer.Ordinal)
                            {
                                ["name"] = call.Name,
                                ["arguments"] = arguments.RootElement.Clone()
                            }
                        });
                    }
                    break;
                case LocalLiteRtFunctionResult result when message.Role == LocalLiteRtMessageRole.Tool:
                    ValidateNativeString(result.CallId, "Function result call id");
                    // A result carries only an id, so the function name comes from the matching
                    // earlier call; an unknown id throws.
                    if (!callsById.TryGetValue(result.CallId, out var resultName))
                        throw new ArgumentException($"Tool result '{result.CallId}' has no matching earlier function call.");
                    if (!receivedResults.Add(result.CallId))
                        throw new ArgumentException($"Tool call '{result.CallId}' has more than one result.");
                    // Unlike call arguments, a result may be any JSON value, not only an object.
                    using (var response = ParseJsonWithoutNul(result.ResultJson, "Function result"))
                        toolResponses.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["type"] = "tool_response",
                            ["name"] = resultName,
                            ["response"] = response.RootElement.Clone()
                        });
                    break;
                case LocalLiteRtFunctionCall:
                    throw new ArgumentException("Function calls are only valid in assistant history messages.");
                case LocalLiteRtFunctionResult:
                    throw new ArgumentException("Function results are only valid in tool history messages.");
                default:
                    throw new ArgumentException($"Unsupported local conversation content type '{content?.GetType().Name ?? "null"}'.");
            }
        }
        // User or assistant messages without text get no content key; an assistant message with
        // only calls carries just role and tool_calls.
        var converted = new Dictionary<string, object?>(StringComparer.Ordinal) { ["role"] = role };
        if (message.Role == LocalLiteRtMessageRole.Tool)
        {
            if (toolResponses.Count == 0)
                throw new ArgumentException("Tool messages must contain at least one correlated function result.");
            converted["content"] = toolResponses;
        }
        else if (textParts.Count > 0)
        {
            converted["content"] = textParts;
        }
        if (toolCalls.Count > 0) converted["tool_calls"] = toolCalls;
        return converted;
    }

    /// <summary>
    /// The returned document belongs to the caller, who must dispose it. If the string check fails
    /// it is disposed here before the exception propagates. Nesting deeper than 48 makes Parse
    /// throw.
    /// </summary>
    private static JsonDocument ParseJsonWithoutNul(string json, string label)
    {
        ValidateNativeString(json, label);
        var document = JsonDocument.Parse(json, new() { MaxDepth = 48 });
        try
        {
            ValidateJsonStrings(document.RootElement, label);
            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Recursively checks every string value and property name; numbers, booleans and null need no
    /// check.
    /// </summary>
    private static void ValidateJsonStrings(JsonElement element, string label)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                ValidateNativeString(element.GetString() ?? string.Empty, label);
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    ValidateJsonStrings(item, label);
                break;
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    ValidateNativeString(property.Name, label);
                    ValidateJsonStrings(property.Value, label);
                }
                break;
        }
    }

    /// <summary>
    /// Throws ArgumentNullException for null and ArgumentException for any embedded NUL character.
    /// </summary>
    private static void ValidateNativeString(string value, string label)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Contains('\0')) throw new ArgumentException($"{label} cannot contain a NUL character.");
    }

    /// <summary>
    /// Runs on whatever thread native code uses. It recovers the per-call state from the GCHandle
    /// and classifies the chunk. An error marked final with the token-limit text becomes a
    /// truncated finish, and any other error fails the stream. Text is parsed into an update, and a
    /// final chunk finishes the channel. All exceptions are caught so none escape into native code.
    /// </summary>
    private static void OnStreamChunk(nint callbackData, nint chunk)
    {
        NativeConversationStreamState? state = null;
        var terminal = false;
        try
        {
            state = GCHandle.FromIntPtr(callbackData).Target as NativeConversationStreamState;
            // A handle whose target is not stream state is ignored.
            if (state is null) return;
            if (chunk == 0)
            {
                // A null chunk faults the channel but leaves StreamCompletion pending until a
                // final chunk arrives.
                state.Fail(new NativeLiteRtException("LiteRT-LM returned an empty conversation stream chunk.", null), false);
                return;
            }
            terminal = state.Api.StreamChunkIsFinal(chunk);
            var error = state.Api.StreamChunkGetError(chunk);
            var text = state.Api.StreamChunkGetText(chunk);
            // Errors are checked before text, so text in a chunk that also carries an error is
            // dropped.
            if (!string.IsNullOrWhiteSpace(error))
            {
                if (terminal && error.Contains("Max number of tokens reached", StringComparison.OrdinalIgnoreCase))
                {
                    state.FinishTruncated();
                }
                else
                {
                    state.Fail(CreateGenerationException(error, state.LibraryPath, state.IsGpuBackend), terminal);
                }
                return;
            }
            if (!string.IsNullOrWhiteSpace(text))
            {
                var update = ParseUpdate(text, state.LibraryPath!);
                state.Write(update);
            }
            if (terminal)
            {
                state.Finish();
            }
        }
        catch (Exception exception)
        {
            // terminal stays false if the failure came before or during reading the final flag, so
            // the stream is not marked ended here.
            state?.Fail(new NativeLiteRtException("LiteRT-LM's conversation callback could not decode a response chunk.", state.LibraryPath, null, exception), terminal);
        }
        finally
        {
            // Every final chunk signals the end of the stream, even when decoding failed, so
            // GenerateAsync's wait in finally can complete.
            if (terminal) state?.EndStream();
        }
    }

    /// <summary>
    /// A GPU backend error containing the device-lost text becomes LocalLiteRtBackendFaultException
    /// wrapping the native exception with the same message. Every other error, and any error on a
    /// non-GPU backend, stays a NativeLiteRtException.
    /// </summary>
    private static Exception CreateGenerationException(string error, string libraryPath, bool isGpuBackend)
    {
        var nativeException = new NativeLiteRtException($"LiteRT-LM conversation generation failed: {error}", libraryPath);
        if (!isGpuBackend || !error.Contains("[Device] is lost.", StringComparison.Ordinal))
            return nativeException;
        return new LocalLiteRtBackendFaultException(nativeException.Message, nativeException);
    }

    /// <summary>
    /// Accepts an assistant message whose role may be absent. Content may be a string, an array of
    /// text parts, null or absent. tool_calls, when present, must be an array of calls each holding
    /// a function object with a string name and object arguments; the id is optional. Anything else
    /// throws, and the callback turns that into a stream failure.
    /// </summary>
    private static LocalLiteRtConversationUpdate ParseUpdate(string json, string libraryPath)
    {
        using var document = JsonDocument.Parse(json, new() { MaxDepth = 48 });
        ValidateJsonStrings(document.RootElement, "Model response");
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new NativeLiteRtException("LiteRT-LM returned a non-object conversation message.", libraryPath);
        if (root.TryGetProperty("role", out var role) &&
            role.ValueKind == JsonValueKind.String &&
            !string.Equals(role.GetString(), "assistant", StringComparison.Ordinal))
            throw new NativeLiteRtException("LiteRT-LM returned a conversation message with a non-assistant role.", libraryPath);

        var text = new System.Text.StringBuilder();
        if (root.TryGetProperty("content", out var content))
        {
            if (content.ValueKind == JsonValueKind.String)
            {
                text.Append(content.GetString());
            }
            else if (content.ValueKind == JsonValueKind.Array)
            {
                foreach (var part in content.EnumerateArray())
                {
                    if (part.ValueKind != JsonValueKind.Object ||
                        !part.TryGetProperty("type", out var kind) ||
                        kind.ValueKind != JsonValueKind.String ||
                        !string.Equals(kind.GetString(), "text", StringComparison.Ordinal) ||
                        !part.TryGetProperty("text", out var value) ||
                        value.ValueKind != JsonValueKind.String)
                        throw new NativeLiteRtException("LiteRT-LM returned unsupported non-text conversation content.", libraryPath);
                    text.Append(value.GetString());
                }
            }
            else if (content.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
            {
                throw new NativeLiteRtException("LiteRT-LM returned unsupported conversation content.", libraryPath);
            }
        }

        List<LocalLiteRtFunctionCall> functionCalls = [];
        if (root.TryGetProperty("tool_calls", out var calls))
        {
            if (calls.ValueKind != JsonValueKind.Array)
                throw new NativeLiteRtException("LiteRT-LM returned malformed function-call data.", libraryPath);
            foreach (var call in calls.EnumerateArray())
            {
                if (!call.TryGetProperty("function", out var function) ||
                    function.ValueKind != JsonValueKind.Object ||
                    !function.TryGetProperty("name", out var name) ||
                    name.ValueKind != JsonValueKind.String ||
                    !function.TryGetProperty("arguments", out var arguments) ||
                    arguments.ValueKind != JsonValueKind.Object)
                    throw new NativeLiteRtException("LiteRT-LM returned an incomplete or invalid function call.", libraryPath);
                var callId = call.TryGetProperty("id", out var idValue) && idValue.ValueKind == JsonValueKind.String
                    ? idValue.GetString()
                    : null;
                // Arguments are kept as raw JSON text, not re-serialized.
                functionCalls.Add(new(callId, name.GetString()!, arguments.GetRawText()));
            }
        }
        // A chunk with neither text nor calls yields an empty update that Write drops.
        return text.Length == 0 && functionCalls.Count == 0
            ? new((string?)null, null, false, false)
            : new(text.ToString(), functionCalls, false, false);
    }

    /// <summary>
    /// The four serialized parts produced by CreatePayload; SystemMessageJson is null when no
    /// system message is set.
    /// </summary>
    private sealed record ConversationPayload(
        string? SystemMessageJson,
        string ToolsJson,
        string MessagesJson,
        string CurrentMessageJson);

    /// <summary>
    /// Bridges the native callback and the async iterator. _terminal decides channel completion:
    /// the first of Finish, FinishTruncated or Fail wins and later ones leave the channel alone.
    /// _streamEnded tracks whether native code has signalled the end of the stream, which
    /// GenerateAsync awaits before freeing the GCHandle.
    /// </summary>
    private sealed class NativeConversationStreamState
    {
        private readonly Channel<LocalLiteRtConversationUpdate> _channel = Channel.CreateUnbounded<LocalLiteRtConversationUpdate>(new()
        {
            SingleReader = true, SingleWriter = false
        });
        /// <summary>
        /// Continuations run asynchronously so GenerateAsync's finally does not resume inline on
        /// the thread that called EndStream.
        /// </summary>
        private readonly TaskCompletionSource _streamCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _terminal;
        private int _streamEnded;

        public NativeConversationStreamState(string libraryPath, INativeLiteRtApi api, bool isGpuBackend)
        {
            LibraryPath = libraryPath;
            Api = api;
            IsGpuBackend = isGpuBackend;
        }

        public string LibraryPath { get; }
        public INativeLiteRtApi Api { get; }
        public bool IsGpuBackend { get; }
        public ChannelReader<LocalLiteRtConversationUpdate> Reader => _channel.Reader;
        public bool StreamEnded => Volatile.Read(ref _streamEnded) != 0;
        public Task StreamCompletion => _streamCompletion.Task;

        public void Write(LocalLiteRtConversationUpdate update)
        {
            // Ignored after the channel is terminal, and when the update has neither text nor any
            // function calls.
            if (Volatile.Read(ref _terminal) != 0 || update is not { Text: not null } and not { FunctionCalls.Count: > 0 }) return;
            _channel.Writer.TryWrite(update);
        }

        /// <summary>
        /// Writes a closing update with no text or calls, then completes the channel.
        /// FinishTruncated below differs only in setting the last flag to true.
        /// </summary>
        public void Finish()
        {
            if (Interlocked.CompareExchange(ref _terminal, 1, 0) == 0)
            {
                _channel.Writer.TryWrite(new((string?)null, null, true, false));
                _channel.Writer.TryComplete();
            }
            EndStream();
        }

        public void FinishTruncated()
        {
            if (Interlocked.CompareExchange(ref _terminal, 1, 0) == 0)
            {
                _channel.Writer.TryWrite(new((string?)null, null, true, true));
                _channel.Writer.TryComplete();
            }
            EndStream();
        }

        /// <summary>
        /// Faults the channel so the reader rethrows the exception. streamEnded says whether native
        /// code will send no more chunks.
        /// </summary>
        public void Fail(Exception exception, bool streamEnded)
        {
            if (Interlocked.CompareExchange(ref _terminal, 1, 0) == 0) _channel.Writer.TryComplete(exception);
            if (streamEnded) EndStream();
        }

        public void EndStream()
        {
            // Exchange makes the completion fire once even if several paths end the stream.
            if (Interlocked.Exchange(ref _streamEnded, 1) == 0) _streamCompletion.TrySetResult();
        }
    }
}
