/*
 * Wraps one native LiteRT-LM engine handle. Open reads the model file's metadata and checks that
 * it is an LLM whose maximum context covers the requested limit. It then builds settings and
 * creates the engine, disposing the native API if any step fails. Token counting, plain generation
 * and structured conversation calls all hold a single-slot gate for their whole run, so only one
 * of them uses the native engine at a time. Each call creates a short-lived session or
 * conversation, registered in a concurrent map that it removes itself from when disposed. Dispose
 * runs once: it disposes every registered session and conversation, then releases the engine
 * handle.
 */
using System.Collections.Concurrent;
using Dramenex.CodeAgent.Providers;

namespace Dramenex.LiteRt.Native;

/// <summary>Owns one serialized LiteRT-LM engine for the lifetime of its configuration.</summary>
public sealed class NativeLiteRtEngine : ILocalLiteRtEngine, ILocalLiteRtStructuredConversationEngine
{
    /// <summary>
    /// Model type value that Open accepts as a language model; any other value from the loaded file
    /// is rejected.
    /// </summary>
    private const int LlmModelType = 1;

    private readonly INativeLiteRtApi _api;
    private readonly SafeEngineHandle _handle;
    private readonly NativeLiteRtBackend _backend;
    private readonly int _contextTokenLimit;
    /// <summary>
    /// Live sessions keyed by id, so Dispose can reach any still open; each session removes its own
    /// entry through the callback given to it at creation.
    /// </summary>
    private readonly ConcurrentDictionary<long, NativeLiteRtSession> _sessions = new();
    /// <summary>
    /// Live conversations keyed by id, kept and removed the same way as sessions.
    /// </summary>
    private readonly ConcurrentDictionary<long, NativeLiteRtConversation> _conversations = new();
    /// <summary>
    /// Held by the counting and generation methods for their full duration, including while an
    /// iterator is suspended at a yield; CreateSession does not take it.
    /// </summary>
    private readonly SemaphoreSlim _generationGate = new(1, 1);
    /// <summary>
    /// Advanced with Interlocked.Increment, so ids start at 1 and are unique within this engine.
    /// </summary>
    private long _nextSessionId;
    private long _nextConversationId;
    /// <summary>
    /// 0 while alive and 1 after Dispose; it is set with Interlocked.Exchange and read with
    /// Volatile.Read.
    /// </summary>
    private int _disposed;

    private NativeLiteRtEngine(
        INativeLiteRtApi api,
        SafeEngineHandle handle,
        NativeLiteRtBackend backend,
        int contextTokenLimit,
        NativeLiteRtModelMetadata modelMetadata)
    {
        _api = api;
        _handle = handle;
        _backend = backend;
        _contextTokenLimit = contextTokenLimit;
        ModelMetadata = modelMetadata;
    }

    /// <summary>Gets the selected execution backend.</summary>
    public NativeLiteRtBackend Backend => _backend;

    /// <summary>Gets the validated context token limit.</summary>
    public int ContextTokenLimit => _contextTokenLimit;

    /// <summary>Gets model capabilities parsed from the installed LiteRT file.</summary>
    public NativeLiteRtModelMetadata ModelMetadata { get; }

    /// <summary>Gets the absolute native library path.</summary>
    public string NativeLibraryPath => _api.LibraryPath;

    /// <summary>Counts tokens using the engine's actual model tokenizer.</summary>
    /// <param name="rawPrompt">Exact prompt text to count.</param>
    /// <param name="cancellationToken">Token used to cancel waiting for exclusive native-engine use.</param>
    public async ValueTask<int> CountTokensAsync(
        string rawPrompt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rawPrompt);
        // Cancellation is checked up front and again after the wait, because the gate can be held
        // for a whole generation.
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();

        await _generationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Repeated because the engine may have been disposed while this call waited on the
            // gate.
            ThrowIfDisposed();
            var count = CountPromptTokens(_api, _handle, rawPrompt);
            cancellationToken.ThrowIfCancellationRequested();
            // A native count above int.MaxValue throws OverflowException instead of wrapping to a
            // negative number.
            return checked((int)count);
        }
        finally
        {
            _generationGate.Release();
        }
    }

    internal static nuint CountPromptTokens(
        INativeLiteRtApi api,
        SafeEngineHandle engine,
        string rawPrompt)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(rawPrompt);
        // Prompts with an embedded NUL are rejected before being copied into the native UTF-8
        // buffer, as the exception text explains.
        if (rawPrompt.Contains('\0'))
        {
            throw new NativeLiteRtException(
                "The raw prompt contains a NUL character, which the LiteRT-LM C tokenizer cannot count safely. Remove NUL characters before generation.",
                api.LibraryPath);
        }

        using var prompt = NativeUtf8Buffer.FromString(rawPrompt);
        var borrowed = false;
        try
        {
            // The added reference keeps a concurrent Dispose from freeing the engine while its raw
            // pointer is in use; borrowed records whether the finally block must give it back.
            engine.DangerousAddRef(ref borrowed);
            var rawResult = api.EngineTokenize(engine.DangerousGetHandle(), prompt.DangerousGetHandle());
            // A zero pointer is the native signal that tokenization failed.
            if (rawResult == IntPtr.Zero)
            {
                throw new NativeLiteRtException(
                    "LiteRT-LM could not tokenize the raw prompt with the loaded model tokenizer.",
                    api.LibraryPath);
            }

            // The wrapper frees the native result even if reading the count throws; the count is
            // read before the using scope ends.
            using var result = new SafeTokenizeResultHandle(api, rawResult);
            return api.TokenizeResultGetNumTokens(result.DangerousGetHandle());
        }
        finally
        {
            if (borrowed)
            {
                engine.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Loads a model and engine configuration, releasing the native API if startup fails.
    /// </summary>
    /// <param name="modelPath">Path to the single model file to retain.</param>
    /// <param name="backend">Selected execution backend.</param>
    /// <param name="contextTokenLimit">Maximum context tokens retained by the session.</param>
    /// <param name="options">Optional pinned library/acceleration location.</param>
    public static NativeLiteRtEngine Open(
        string modelPath,
        NativeLiteRtBackend backend,
        int contextTokenLimit,
        NativeLiteRtOptions? options = null)
    {
        // Arguments are checked before the native library is loaded, so bad input fails without
        // loading it.
        ValidateOpenArguments(modelPath, backend, contextTokenLimit);
        // The internal overload takes ownership of the loaded API and disposes it if startup
        // fails.
        return Open(NativeLiteRtApi.Load(options), modelPath, backend, contextTokenLimit);
    }

    internal static NativeLiteRtEngine Open(
        INativeLiteRtApi api,
        string modelPath,
        NativeLiteRtBackend backend,
        int contextTokenLimit)
    {
        ArgumentNullException.ThrowIfNull(api);
        // Validated again because this overload can be called directly with an injected API.
        ValidateOpenArguments(modelPath, backend, contextTokenLimit);

        // The absolute path is used for both the metadata load and the engine settings, and it
        // appears in error messages.
        var fullModelPath = Path.GetFullPath(modelPath);
        var backendName = backend switch
        {
            NativeLiteRtBackend.Cpu => "cpu",
            NativeLiteRtBackend.Gpu => "gpu",
            _ => throw new ArgumentOutOfRangeException(nameof(backend)),
        };

        // Any exception in this block, including the validation exceptions thrown below, disposes
        // the API before it is rethrown; on success the API passes to the new engine.
        try
        {
            // This buffer stays alive for the whole block because EngineSettingsCreate reuses it
            // after the metadata read.
            using var nativeModelPath = NativeUtf8Buffer.FromString(fullModelPath);

            var rawLoadedFile = api.LoadedFileCreate(nativeModelPath.DangerousGetHandle());
            if (rawLoadedFile == IntPtr.Zero)
            {
                throw new NativeLiteRtException(
                    $"LiteRT-LM could not read model metadata from '{fullModelPath}'. Verify the installed model file and its pinned checksum.",
                    api.LibraryPath);
            }

            NativeLiteRtModelMetadata modelMetadata;
            // The loaded-file handle is used only to read metadata and is released before the
            // engine is created.
            using (var loadedFile = new SafeLoadedFileHandle(api, rawLoadedFile))
            {
                var modelType = api.LoadedFileModelType(loadedFile.DangerousGetHandle());
                var maximumContextTokens = api.LoadedFileMaxContextTokens(loadedFile.DangerousGetHandle());
                modelMetadata = new NativeLiteRtModelMetadata(
                    IsLanguageModel: modelType == LlmModelType,
                    MaximumContextTokens: maximumContextTokens,
                    IsDynamicContext: api.LoadedFileIsDynamicContext(loadedFile.DangerousGetHandle()),
                    SupportsFunctionCalling: api.LoadedFileSupportsFunctionCalling(loadedFile.DangerousGetHandle()));
            }

            if (!modelMetadata.IsLanguageModel)
            {
                throw new NativeLiteRtException("The installed LiteRT-LM file is not an LLM model.", api.LibraryPath);
            }

            // A maximum of zero means the metadata gave no usable context size.
            if (modelMetadata.MaximumContextTokens == 0)
            {
                throw new NativeLiteRtException(
                    "LiteRT-LM could not determine the model's maximum context from its metadata.",
                    api.LibraryPath);
            }

            // contextTokenLimit is already known to be positive, so the uint cast keeps its value.
            // For example, a request for 8192 against a model maximum of 4096 throws here.
            if ((uint)contextTokenLimit > modelMetadata.MaximumContextTokens)
            {
                throw new NativeLiteRtException(
                    $"The model supports at most {modelMetadata.MaximumContextTokens} context tokens, but the host requested {contextTokenLimit}.",
                    api.LibraryPath);
            }

            using var nativeBackend = NativeUtf8Buffer.FromString(backendName);
            var rawSettings = api.EngineSettingsCreate(
                nativeModelPath.DangerousGetHandle(),
                nativeBackend.DangerousGetHandle(),
                IntPtr.Zero,
                IntPtr.Zero);
            if (rawSettings == IntPtr.Zero)
            {
                throw new NativeLiteRtException(
                    $"LiteRT-LM could not create engine settings for the installed model '{fullModelPath}' on the {backendName} backend.",
                    api.LibraryPath);
            }

            // The settings handle is released when the block exits, after EngineCreate has used
            // it.
            using var settings = new SafeSettingsHandle(api, rawSettings);
            // The engine's token budget is the host's limit, not the model's maximum.
            api.EngineSettingsSetMaxNumTokens(settings.DangerousGetHandle(), contextTokenLimit);

            var rawEngine = api.EngineCreate(settings.DangerousGetHandle());
            if (rawEngine == IntPtr.Zero)
            {
                throw new NativeLiteRtException(
                    $"LiteRT-LM v0.18.0 failed to initialize model '{fullModelPath}' on the {backendName} backend. Verify the model files and matching native runtime dependencies.",
                    api.LibraryPath);
            }

            // The raw engine pointer is wrapped before construction so its lifetime is tied to the
            // safe handle.
            return new NativeLiteRtEngine(api, new SafeEngineHandle(api, rawEngine), backend, contextTokenLimit, modelMetadata);
        }
        catch
        {
            api.Dispose();
            throw;
        }
    }

    /// <inheritdoc />
    public NativeLiteRtSession CreateSession(int maxOutputTokens)
    {
        ThrowIfDisposed();
        // Valid range is 1 to the context limit. With a limit of 4096, both 0 and 4097 throw.
        if (maxOutputTokens <= 0 || maxOutputTokens > _contextTokenLimit)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxOutputTokens),
                maxOutputTokens,
                $"Output tokens must be between 1 and the engine context limit ({_contextTokenLimit}).");
        }

        // The id is captured by the removal callback, so disposing the session removes exactly its
        // own entry.
        var sessionId = Interlocked.Increment(ref _nextSessionId);
        var session = new NativeLiteRtSession(
            _api,
            _handle,
            _contextTokenLimit,
            maxOutputTokens,
            _backend == NativeLiteRtBackend.Gpu,
            () => _sessions.TryRemove(sessionId, out _));
        // TryAdd can fail only on a duplicate id; the unregistered session is disposed rather than
        // leaked.
        if (!_sessions.TryAdd(sessionId, session))
        {
            session.Dispose();
            throw new InvalidOperationException("Could not register the native LiteRT-LM session.");
        }

        // Account for a concurrent engine disposal after optimistic publication.
        if (Volatile.Read(ref _disposed) != 0)
        {
            // Disposing also removes the map entry through the callback, and the flag is already
            // set, so ThrowIfDisposed then throws ObjectDisposedException.
            session.Dispose();
            ThrowIfDisposed();
        }

        // The caller owns the returned session and must dispose it.
        return session;
    }

    /// <summary>Generates tokens while serializing exclusive use of the native engine.</summary>
    /// <param name="rawPrompt">The exact prompt already assembled by the CodeAgent framework.</param>
    /// <param name="maxOutputTokens">Maximum output tokens for this generation.</param>
    /// <param name="cancellationToken">Cancellation observed while waiting and enumerating tokens.</param>
    public async IAsyncEnumerable<LocalLiteRtToken> GenerateAsync(
        string rawPrompt,
        int maxOutputTokens,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rawPrompt);
        ThrowIfDisposed();
        await _generationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            // The session lives for this one generation and is disposed before the gate is
            // released.
            using var session = CreateSession(maxOutputTokens);

            // C# forbids yield return inside a try that has a catch, so a failure is stored, the
            // loop exits, and the failure is rethrown after the enumerator is disposed.
            var exception = default(Exception);
            var enumerator = session.GenerateAsync(rawPrompt, cancellationToken).ConfigureAwait(false).GetAsyncEnumerator();
            try
            {
                while (true)
                {
                    string token;
                    try
                    {
                        if (!await enumerator.MoveNextAsync())
                        {
                            break;
                        }

                        token = enumerator.Current;
                    }
                    catch (Exception failure)
                    {
                        exception = failure;
                        break;
                    }

                    // Streamed tokens are always marked as not truncated; truncation is reported
                    // only by the trailing marker below.
                    yield return new LocalLiteRtToken(token, IsTruncated: false);
                }
            }
            finally
            {
                await enumerator.DisposeAsync();
                if (exception is not null)
                {
                    // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
                }
            }

            // After a normal end of stream, a session that reports truncation gets one empty token
            // with IsTruncated set as a marker.
            if (session.WasTruncated)
            {
                yield return new LocalLiteRtToken(string.Empty, IsTruncated: true);
            }
        }
        finally
        {
            // Runs when enumeration completes, throws, or the consumer disposes early; a consumer
            // that stops iterating without disposing keeps the gate held.
            _generationGate.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask<int> CountRequestTokensAsync(
        LocalLiteRtConversationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ThrowIfDisposed();
        await _generationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            // A throwaway conversation is built only to count the request and is disposed before
            // the gate is released.
            using var conversation = CreateConversation(request);
            return await conversation.CountRequestTokensAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _generationGate.Release();
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<LocalLiteRtConversationUpdate> GenerateRequestAsync(
        LocalLiteRtConversationRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ThrowIfDisposed();
        await _generationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            using var conversation = CreateConversation(request);

            var exception = default(Exception);
            // Cancellation is passed both to the conversation and through WithCancellation, so the
            // token reaches the enumerator either way.
            var enumerator = conversation.GenerateAsync(cancellationToken)
                .WithCancellation(cancellationToken)
                .ConfigureAwait(false)
                .GetAsyncEnumerator();
            try
            {
                while (true)
                {
                    LocalLiteRtConversationUpdate update;
                    try
                    {
                        if (!await enumerator.MoveNextAsync())
                        {
                            break;
                        }

                        update = enumerator.Current;
                    }
                    catch (Exception failure)
                    {
                        exception = failure;
                        break;
                    }

                    yield return update;
                }
            }
            finally
            {
                await enumerator.DisposeAsync();
                if (exception is not null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
                }
            }
        }
        finally
        {
            _generationGate.Release();
        }
    }

    /// <summary>
    /// Validates, creates and registers a conversation the same way CreateSession does for
    /// sessions; every caller holds the gate.
    /// </summary>
    private NativeLiteRtConversation CreateConversation(LocalLiteRtConversationRequest request)
    {
        ThrowIfDisposed();
        // Same range as for sessions, 1 to the context limit, checked on the request's own value.
        if (request.MaxOutputTokens <= 0 || request.MaxOutputTokens > _contextTokenLimit)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                request.MaxOutputTokens,
                $"Output tokens must be between 1 and the engine context limit ({_contextTokenLimit}).");
        }

        var conversationId = Interlocked.Increment(ref _nextConversationId);
        var conversation = NativeLiteRtConversation.Create(
            _api,
            _handle,
            _contextTokenLimit,
            _backend == NativeLiteRtBackend.Gpu,
            request,
            () => _conversations.TryRemove(conversationId, out _));
        if (!_conversations.TryAdd(conversationId, conversation))
        {
            conversation.Dispose();
            throw new InvalidOperationException("Could not register the native LiteRT-LM conversation.");
        }

        // Covers a Dispose that ran after registration: the conversation is disposed and
        // ObjectDisposedException follows.
        if (Volatile.Read(ref _disposed) != 0)
        {
            conversation.Dispose();
            ThrowIfDisposed();
        }

        return conversation;
    }

    /// <summary>Disposes active sessions before releasing the shared engine handle.</summary>
    public void Dispose()
    {
        // Only the first call sees 0, so later calls return without work.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Sessions and conversations share the engine handle, so they are disposed before it;
        // their removal callbacks change the maps during this loop, which ConcurrentDictionary
        // allows.
        foreach (var session in _sessions.Values)
        {
            session.Dispose();
        }

        // Drops any entries whose callbacks did not remove them.
        _sessions.Clear();
        foreach (var conversation in _conversations.Values)
        {
            conversation.Dispose();
        }

        _conversations.Clear();
        // The engine handle is released last, after everything that used it.
        _handle.Dispose();
    }

    private static void ValidateOpenArguments(
        string modelPath,
        NativeLiteRtBackend backend,
        int contextTokenLimit)
    {
        // Rejects null, empty and whitespace-only paths.
        ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
        // Rejects backend values cast from integers that match no declared member.
        if (!Enum.IsDefined(backend))
        {
            throw new ArgumentOutOfRangeException(nameof(backend));
        }
        if (contextTokenLimit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(contextTokenLimit), "The context token limit must be positive.");
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }
}
