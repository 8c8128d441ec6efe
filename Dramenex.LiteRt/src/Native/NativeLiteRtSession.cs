using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;
using Dramenex.CodeAgent.Providers;

namespace Dramenex.LiteRt.Native;

/// <summary>
/// One raw-prompt LiteRT-LM session: the prompt is sent as given (no prompt template) and the
/// streamed text chunks are returned in order. Holds a reference on the engine until disposed.
/// </summary>
public sealed class NativeLiteRtSession : IDisposable
{
    private const int TextInputType = 0;
    /// <summary>
    /// The delegate is held in a static field so it stays reachable for as long as native code may
    /// call it.
    /// </summary>
    private static readonly NativeLiteRtStreamCallback Callback = OnStreamChunk;

    private readonly INativeLiteRtApi _api;
    private readonly SafeSessionHandle _handle;
    private readonly int _contextTokenLimit;
    private readonly int _maxOutputTokens;
    private readonly bool _isGpuBackend;
    private readonly Action _onDisposed;
    private int _disposed;
    private int _generating;

    internal NativeLiteRtSession(
        INativeLiteRtApi api,
        SafeEngineHandle engine,
        int contextTokenLimit,
        int maxOutputTokens,
        bool isGpuBackend,
        Action onDisposed)
    {
        _api = api;
        _contextTokenLimit = contextTokenLimit;
        _maxOutputTokens = maxOutputTokens;
        _isGpuBackend = isGpuBackend;
        _onDisposed = onDisposed;
        // Tracks the engine reference taken below until the session handle exists.
        var ownsEngineReference = false;
        nint rawSession = 0;
        try
        {
            engine.DangerousAddRef(ref ownsEngineReference);
            var rawConfig = api.SessionConfigCreate();
            if (rawConfig == 0)
                throw new NativeLiteRtException("LiteRT-LM could not create a session configuration.", api.LibraryPath);
            // The config is disposed at the end of the try, after the session has been created
            // from it.
            using var config = new SafeSessionConfigHandle(api, rawConfig);
            api.SessionConfigSetMaxOutputTokens(config.DangerousGetHandle(), maxOutputTokens);
            api.SessionConfigSetApplyPromptTemplate(config.DangerousGetHandle(), false);
            rawSession = api.EngineCreateSession(engine.DangerousGetHandle(), config.DangerousGetHandle());
            if (rawSession == 0)
                throw new NativeLiteRtException("LiteRT-LM could not create a session.", api.LibraryPath);
            _handle = new SafeSessionHandle(api, rawSession, engine);
            // Zeroing prevents the catch from deleting the session, which _handle now owns.
            rawSession = 0;
            // The engine reference is left held for _handle instead of being released in the
            // finally.
            ownsEngineReference = false;
        }
        catch
        {
            if (rawSession != 0) api.SessionDelete(rawSession);
            throw;
        }
        finally
        {
            if (ownsEngineReference) engine.DangerousRelease();
        }
    }

    /// <summary>True when the last generation stopped at the output token limit.</summary>
    public bool WasTruncated { get; private set; }

    /// <summary>Streams the text the model produces for <paramref name="rawPrompt"/>.</summary>
    public async IAsyncEnumerable<string> GenerateAsync(
        string rawPrompt,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rawPrompt);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // The exchange admits one generation per session; a second concurrent call throws without
        // touching the first.
        if (Interlocked.Exchange(ref _generating, 1) != 0)
            throw new InvalidOperationException("A LiteRT-LM session runs one generation at a time.");
        var state = new SessionStreamState(_api);
        var stateHandle = default(GCHandle);
        var ownsHandleReference = false;
        var nativeRequested = false;
        try
        {
            _handle.DangerousAddRef(ref ownsHandleReference);
            var inputTokens = NativeLiteRtEngine.CountPromptTokens(_api, _handle.Engine, rawPrompt);
            // Room is context minus output budget, e.g. a 4096-token context with 1024 output
            // tokens allows prompts of up to 3072 tokens.
            if (inputTokens > unchecked((nuint)(_contextTokenLimit - _maxOutputTokens)))
                throw new NativeLiteRtException(
                    $"The prompt contains {inputTokens} tokens and leaves no room for the requested {_maxOutputTokens} output tokens within the {_contextTokenLimit}-token context.",
                    _api.LibraryPath);
            using var prompt = NativeUtf8Buffer.FromString(rawPrompt);
            // Length in UTF-8 bytes, not characters.
            var rawInput = _api.InputDataCreate(TextInputType, prompt.DangerousGetHandle(), (nuint)Encoding.UTF8.GetByteCount(rawPrompt));
            if (rawInput == 0)
                throw new NativeLiteRtException("LiteRT-LM could not create the prompt input.", _api.LibraryPath);
            using var input = new SafeInputDataHandle(_api, rawInput);
            // Keeps the state alive and addressable while native code holds the pointer passed as
            // callback data.
            stateHandle = GCHandle.Alloc(state, GCHandleType.Normal);
            // Last cancellation check before native work starts; later cancellation goes through
            // Cancel.
            cancellationToken.ThrowIfCancellationRequested();
            var status = _api.SessionGenerateContentStream(
                _handle.DangerousGetHandle(), input.DangerousGetHandle(), 1, Callback, GCHandle.ToIntPtr(stateHandle));
            // A start failure means no callbacks will arrive, so the stream is marked ended and
            // the finally does not wait.
            if (status != 0)
            {
                var startException = new NativeLiteRtException(
                    $"LiteRT-LM could not start generation (C API status {status}).", _api.LibraryPath);
                state.Fail(startException, true);
                throw startException;
            }
            // Set only after a successful start; the finally waits for the final chunk only in
            // that case.
            nativeRequested = true;
            // Cancelling the token stops native generation, not just this enumeration.
            using var registration = cancellationToken.Register(static value => ((NativeLiteRtSession)value!).Cancel(), this);
            await foreach (var text in state.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return text;
            // Read only after the channel has drained, when the final chunk has set these.
            WasTruncated = state.Truncated;
            // Text already yielded stays with the caller; the error surfaces after it.
            if (state.Error is { } error)
                throw CreateGenerationException(error, _api.LibraryPath, _isGpuBackend);
        }
        finally
        {
            // The callback dereferences the state until its final chunk, so the handle stays
            // allocated until then.
            if (nativeRequested && !state.StreamEnded)
            {
                // Waits for the final chunk before the handle is freed, even when the caller
                // stopped enumerating early.
                Cancel();
                await state.StreamCompletion.ConfigureAwait(false);
            }
            if (stateHandle.IsAllocated) stateHandle.Free();
            if (ownsHandleReference) _handle.DangerousRelease();
            // Cleared last, so a new generation cannot start before this one's native callbacks
            // have finished.
            Volatile.Write(ref _generating, 0);
        }
    }

    /// <summary>Asks the runtime to stop a running generation; errors are swallowed.</summary>
    public void Cancel()
    {
        // No-op when nothing is generating or the handle is closed.
        if (Volatile.Read(ref _generating) == 0 || _handle.IsClosed) return;
        var added = false;
        try
        {
            _handle.DangerousAddRef(ref added);
            _api.SessionCancelProcess(_handle.DangerousGetHandle());
        }
        catch { }
        finally
        {
            if (added) _handle.DangerousRelease();
        }
    }

    public void Dispose()
    {
        // Only the first call disposes and fires the callback.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Cancel();
        _handle.Dispose();
        _onDisposed();
    }

    private static Exception CreateGenerationException(string error, string libraryPath, bool isGpuBackend)
    {
        var exception = new NativeLiteRtException($"LiteRT-LM generation failed: {error}", libraryPath);
        // A lost GPU device on a GPU backend is raised as a backend fault; everything else stays a
        // generation failure.
        return isGpuBackend && error.Contains("[Device] is lost.", StringComparison.Ordinal)
            ? new LocalLiteRtBackendFaultException(exception.Message, exception)
            : exception;
    }

    private static void OnStreamChunk(nint callbackData, nint chunk)
    {
        SessionStreamState? state = null;
        var terminal = false;
        try
        {
            state = GCHandle.FromIntPtr(callbackData).Target as SessionStreamState;
            // A dead state or null chunk is ignored and does not count as terminal.
            if (state is null || chunk == 0) return;
            terminal = state.Api.StreamChunkIsFinal(chunk);
            var error = state.Api.StreamChunkGetError(chunk);
            if (!string.IsNullOrWhiteSpace(error))
            {
                // Hitting the token limit on the final chunk marks truncation instead of an error.
                if (terminal && error.Contains("Max number of tokens reached", StringComparison.OrdinalIgnoreCase))
                    state.Truncated = true;
                else
                    state.Error = error;
            }
            else if (state.Api.StreamChunkGetText(chunk) is { Length: > 0 } text)
            {
                state.Write(text);
            }
        }
        catch (Exception exception)
        {
            // Exceptions must not unwind into native code, so they fail the reader instead.
            state?.Fail(exception, terminal);
        }
        finally
        {
            // Runs even after Fail: completing the writer twice is a no-op and EndStream fires
            // once.
            if (terminal) state?.Finish();
        }
    }

    private sealed class SessionStreamState(INativeLiteRtApi api)
    {
        /// <summary>
        /// Unbounded, so writes from the native callback thread never block.
        /// </summary>
        private readonly Channel<string> _channel = Channel.CreateUnbounded<string>(new() { SingleReader = true });
        /// <summary>
        /// Continuations run asynchronously, so the await in GenerateAsync's finally never resumes
        /// inline on the native callback thread.
        /// </summary>
        private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _ended;

        public INativeLiteRtApi Api { get; } = api;
        public ChannelReader<string> Reader => _channel.Reader;
        public bool Truncated { get; set; }
        public string? Error { get; set; }
        public bool StreamEnded => Volatile.Read(ref _ended) != 0;
        public Task StreamCompletion => _completion.Task;

        public void Write(string text) => _channel.Writer.TryWrite(text);

        public void Fail(Exception exception, bool streamEnded)
        {
            _channel.Writer.TryComplete(exception);
            if (streamEnded) EndStream();
        }

        public void Finish()
        {
            _channel.Writer.TryComplete();
            EndStream();
        }

        private void EndStream()
        {
            // The exchange completes the task exactly once, whether through Fail or Finish.
            if (Interlocked.Exchange(ref _ended, 1) == 0) _completion.TrySetResult();
        }
    }
}
