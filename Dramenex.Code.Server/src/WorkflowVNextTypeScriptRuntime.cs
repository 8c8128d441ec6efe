/*
 * Runs a verified compiled component for an account inside one of two reusable host processes,
 * sending one newline-terminated JSON request and reading one JSON reply line over stdio.
 * ExecuteAsync checks limits, resolves the component bytes, claims a free slot without waiting
 * (preferring one already loaded for the same account and digest), and restarts that slot's
 * process when it does not match. It then races the reply read, the request write and the stderr
 * drain, where a finished stderr task counts as process failure. Each slot's Gate semaphore gives
 * one caller at a time ownership of its process, work directory and identity. Listed guest error
 * codes leave the slot reusable, and any other failure resets it.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.NativeProcessIsolation;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextTypeScriptRuntime(
    WorkflowVNextTypeScriptRuntimeOptions options,
    WorkflowVNextCodeArtifactStore artifacts) : IWorkflowVNextTypeScriptRuntime, IDisposable
{
    private WorkflowVNextTypeScriptRuntimeOptions _options = options;
    private WorkflowVNextCodeArtifactStore _artifacts = artifacts;
    /// <summary>
    /// Two slots, each gated by a one-count semaphore, so at most two executions run at once and a
    /// third concurrent caller gets typescript_runtime_busy.
    /// </summary>
    private readonly Slot[] _slots = [new(), new()];
    private bool _disposed;

    public async Task<JsonNode?> ExecuteAsync(
        string accountId,
        string componentDigest,
        JsonObject context,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(WorkflowVNextTypeScriptRuntime));
        if (!_options.Available) throw new InvalidOperationException("workflow_typescript_runtime_unavailable");
        if (timeoutMs is < 1 or > 10_000) throw new InvalidOperationException("typescript_timeout_invalid");
        string input = context.ToJsonString(null);
        // The serialized context may be at most 262144 bytes of UTF-8.
        if (Encoding.UTF8.GetByteCount(input) > 262144)
        {
            throw new InvalidOperationException("typescript_input_too_large");
        }
        // The artifact is resolved before any slot is claimed, so a failure here leaves every slot
        // untouched.
        byte[] bytes = await _artifacts.ResolveVerifiedAsync(accountId, componentDigest, cancellationToken);
        Slot? chosen = null;
        foreach (Slot candidate in OrderSlotsForExecution(_slots, accountId, componentDigest)) 
        {
            // WaitAsync(0) never queues: it claims the slot only if it is free right now.
            if (await candidate.Gate.WaitAsync(0, cancellationToken)) 
            {
                chosen = candidate;
                break;
            }
        }
        if (chosen is null) 
            throw new InvalidOperationException("typescript_runtime_busy");
        Slot session = chosen;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A process is reused only when the slot is ready and was started for exactly this
            // account and digest pair.
            bool restart = !session.Ready || session.Process is null ||
                session.AccountId != accountId || session.Digest != componentDigest;
            // A restart gets 90 s for reset, component write and process start, while a warm call
            // gets the guest timeout plus 5 s, e.g. 2000 ms gives a 7000 ms deadline.
            deadline.CancelAfter(restart
                ? TimeSpan.FromSeconds(90)
                : TimeSpan.FromMilliseconds(timeoutMs + 5000));
            Task<JsonObject>? reply = null;
            Task? write = null;
            Task<byte[]>? errors = null;
            try
            {
                if (restart)
                {
                    // ResetAsync throws if the old process cannot be confirmed gone, which reaches
                    // the general catch below.
                    await session.ResetAsync();
                    session.Work = _artifacts.CreateWorkDirectory();
                    await session.Work.WriteComponentAsync(bytes, deadline.Token);
                    session.Process = NativeBoundedStdioProcess.Start(
                        _options.HostPath,
                        ["--serve"],
                        session.Work.Path,
                        WorkflowVNextTypeScriptProcess.EnvironmentFor(session.Work.Path),
                        1073741824L,
                        deadline.Token);
                    session.AccountId = accountId;
                    session.Digest = componentDigest;
                    // Stderr is drained in the background for the whole process lifetime, capped
                    // at 65536 bytes and not tied to the deadline; the code treats completion of
                    // this task as the process having failed.
                    Task<byte[]> diagnostics = WorkflowVNextTypeScriptProcess.ReadBoundedAsync(
                        session.Process.StandardError,
                        65536,
                        CancellationToken.None);
                    session.Errors = diagnostics;
                    WorkflowVNextTypeScriptProcess.ObserveFault(diagnostics);
                    // Ready is set only after every startup step has succeeded, so a failed start
                    // never leaves a reusable slot.
                    session.Ready = true;
                }
                var process = session.Process!;
                errors = session.Errors!;
                // On a reused process a finished stderr task means it already failed; awaiting it
                // first lets its own exception surface.
                if (errors.IsCompleted) 
                { 
                    await errors; 
                    throw new InvalidOperationException("typescript_process_failed"); 
                }
                CancellationToken token = deadline.Token;
                // When the deadline or the caller's token fires, the process is killed, which
                // unblocks the pending read and write; errors from Kill are ignored.
                using var killOnDeadline = token.Register(() =>
                {
                    try { process.Kill(); } catch { }
                });
                var request = new JsonObject
                {
                    ["componentPath"] = Path.Combine(session.Work!.Path, "component.wasm"),
                    ["componentDigest"] = componentDigest,
                    ["inputJson"] = input,
                    ["timeoutMs"] = timeoutMs
                };
                // Compact JSON serialization escapes newlines inside strings, so the request is a
                // single line ending in the one newline; it may be at most 2097152 bytes.
                byte[] requestBytes = Encoding.UTF8.GetBytes(request.ToJsonString(null) + "\n");
                if (requestBytes.Length > 2097152)
                {
                    throw new InvalidOperationException("typescript_request_too_large");
                }
                // Reply and write run concurrently, and AwaitExchangeAsync waits for both while
                // watching stderr.
                reply = ReadReplyAsync(process.StandardOutput, token);
                write = WriteRequestAsync(process.StandardInput, requestBytes, token);
                await AwaitExchangeAsync(reply, write, errors);
                JsonObject result = await reply;
                await write;
                if (result["ok"]?.GetValue<bool>() != true)
                {
                    string? code = result["code"]?.GetValue<string>();
                    // The code must be ASCII letters, digits or underscores, at most 96
                    // characters, e.g. guest_error becomes custom_code_guest_error.
                    if (code is null || code.Length > 96 || code.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '_'))
                    {
                        throw new InvalidOperationException("typescript_process_output_invalid");
                    }
                    throw new InvalidOperationException("custom_code_" + code);
                }
                // The value key must be present, but an explicit JSON null is accepted and
                // returned as null.
                if (!result.TryGetPropertyValue("value", out JsonNode? value))
                {
                    throw new InvalidOperationException("typescript_process_output_invalid");
                }
                // A null value is counted as the four bytes of "null" against the 65536-byte
                // result limit.
                if (Encoding.UTF8.GetByteCount(value?.ToJsonString(null) ?? "null") > 65536)
                {
                    throw new InvalidOperationException("typescript_output_too_large");
                }
                // DeepClone gives the caller a node with no parent, detached from the parsed reply
                // object.
                return value?.DeepClone();
            }
            catch (InvalidOperationException ex) when (IsGuestExecutionError(ex.Message))
            {
                // Guest-reported failures leave the process healthy, so the slot keeps its process
                // and stays ready; other custom_code_ values fall to the reset path.
                throw;
            }
            catch
            {
                // Any other failure resets the slot, observes the pending tasks, then maps the
                // error: caller cancellation first, since it also cancels the linked deadline,
                // then deadline timeout, then a cleanup failure, else the original exception.
                Exception? cleanupFailure = null;
                try
                {
                    await session.ResetAsync();
                }
                catch (Exception ex)
                {
                    cleanupFailure = ex;
                }
                await WorkflowVNextTypeScriptProcess.ObservePendingAsync(reply, write, errors);
                if (cancellationToken.IsCancellationRequested) throw new OperationCanceledException(cancellationToken);
                if (deadline.IsCancellationRequested) throw new InvalidOperationException("typescript_process_timeout");
                if (cleanupFailure is not null) throw cleanupFailure;
                throw;
            }
        }
        finally
        {
            // Released in finally so the slot is freed on every path, including the early throws
            // before any I/O.
            session.Gate.Release();
        }
    }

    /// <summary>
    /// Only messages whose suffix exactly matches a listed code count; custom_code_other is not a
    /// guest error.
    /// </summary>
    private static bool IsGuestExecutionError(string message) =>
        message.StartsWith("custom_code_", StringComparison.Ordinal) &&
        GuestExecutionErrorCodes.Contains(message["custom_code_".Length..]);

    private static readonly HashSet<string> GuestExecutionErrorCodes = new(StringComparer.Ordinal)
    {
        "code_input_invalid", "code_runtime_error", "code_output_too_large",
        "code_value_limit", "code_result_invalid", "guest_error", "execution_timeout",
        "execution_fuel_exhausted", "execution_failed"
    };

    /// <summary>
    /// Ranks slots: 0 is loaded for this pair, 1 is fully empty, 2 is loaded for another pair, 3 is
    /// anything else such as a slot whose cleanup was not confirmed. OrderBy is stable, so equal
    /// ranks keep array order.
    /// </summary>
    internal static IReadOnlyList<Slot> OrderSlotsForExecution(
        IEnumerable<Slot> slots, string accountId, string componentDigest) =>
        slots.OrderBy(slot =>
            slot.Ready && slot.Process is not null && slot.AccountId == accountId && slot.Digest == componentDigest ? 0
            : slot.Process is null && slot.Work is null && slot.Errors is null ? 1
            : slot.Ready && slot.Process is not null ? 2
            : 3).ToArray();

    /// <summary>
    /// Loops until both reply and write finish; stderr completing at any point fails the exchange,
    /// and awaiting each finished task rethrows its exception.
    /// </summary>
    private static async Task AwaitExchangeAsync(
        Task<JsonObject> reply, Task write, Task<byte[]> errors)
    {
        var pending = new List<Task> { reply, write };
        while (pending.Count > 0)
        {
            Task completed = await Task.WhenAny(pending.Append(errors));
            if (completed == errors) 
            { 
                await errors; 
                throw new InvalidOperationException("typescript_process_failed"); 
            }
            await completed;
            pending.Remove(completed);
        }
    }

    private static async Task WriteRequestAsync(Stream stream, byte[] bytes, CancellationToken cancellationToken)
    {
        await stream.WriteAsync(bytes, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Reads until a chunk contains a newline, which must be that chunk's last byte; bytes after
    /// it, end of stream before it, invalid UTF-8, or a non-object payload are all rejected.
    /// </summary>
    private static async Task<JsonObject> ReadReplyAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        int newline;
        do
        {
            read = await stream.ReadAsync(chunk, cancellationToken);
            if (read == 0) throw new InvalidOperationException("typescript_process_output_invalid");
            // Checked before appending, e.g. 520000 buffered plus 8192 read exceeds 524288 and
            // fails.
            if (buffer.Length + read > 524288L)
            {
                throw new InvalidOperationException("typescript_process_output_too_large");
            }
            newline = Array.IndexOf(chunk, (byte)'\n', 0, read);
            if (newline >= 0 && newline != read - 1)
            {
                throw new InvalidOperationException("typescript_process_output_invalid");
            }
            await buffer.WriteAsync(chunk.AsMemory(0, read), cancellationToken);
        } while (newline < 0);
        var utf8 = new UTF8Encoding(false, true);
        string text = utf8.GetString(buffer.ToArray());
        return JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { MaxDepth = 64 }) as JsonObject
            ?? throw new InvalidOperationException("typescript_process_output_invalid");
    }

    /// <summary>
    /// Marks the runtime disposed, resets idle slots synchronously and kills busy ones without
    /// waiting; the first reset failure is rethrown only after every slot is handled.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Exception? failure = null;
        foreach (Slot slot in _slots)
        {
            if (slot.Gate.Wait(0))
            {
                try
                {
                    slot.ResetAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    failure ??= ex;
                }
                finally
                {
                    slot.Gate.Release();
                }
            }
            else
            {
                // Do not wait for evaluation cancellation or delete host input
                // files during disposal. Killing is the bounded forced-exit path.
                try { slot.Process?.Kill(); } catch { }
            }
        }
        if (failure is not null) throw failure;
    }

    /// <summary>
    /// Per-slot process state, read and changed under Gate in this file and also by the two
    /// retention callbacks.
    /// </summary>
    internal sealed class Slot :
        IWorkflowVNextTypeScriptProcessRetentionOwner
    {
        internal INativeBoundedStdioProcess? Process;
        internal WorkflowVNextCodeArtifactStore.WorkDirectory? Work;
        internal Task<byte[]>? Errors;
        internal string? AccountId;
        internal string? Digest;
        internal bool Ready;
        internal SemaphoreSlim Gate { get; } = new(1, 1);
        private INativeBoundedStdioProcess? _retainedProcess;

        /// <summary>
        /// Ignored unless the process is the slot's current one; clearing Ready stops reuse while
        /// the work directory stays retained.
        /// </summary>
        public void RetainForUnconfirmedProcess(INativeBoundedStdioProcess process)
        {
            if (!ReferenceEquals(Process, process)) return;
            Ready = false;
            _retainedProcess = process;
            Work?.RetainForUnconfirmedProcess();
        }

        /// <summary>
        /// Acts only when the process is both the retained and the current one; Work is cleared
        /// before its release so the slot no longer points at it.
        /// </summary>
        public void OnConfirmedProcessScopeDisposed(INativeBoundedStdioProcess process)
        {
            if (!ReferenceEquals(_retainedProcess, process) ||
                !ReferenceEquals(Process, process))
            {
                return;
            }
            Ready = false;
            Process = null;
            Errors = null;
            AccountId = null;
            Digest = null;
            _retainedProcess = null;
            WorkflowVNextCodeArtifactStore.WorkDirectory? work = Work;
            Work = null;
            work?.ReleaseAfterProcessScopeEmpty();
        }

        /// <summary>
        /// Ready is cleared first so a failure part way leaves the slot unusable; if disposal is
        /// not confirmed within 5 s, it throws with Process still set.
        /// </summary>
        internal async Task ResetAsync()
        {
            Ready = false;
            var process = Process;
            if (process is not null)
            {
                bool confirmed = await WorkflowVNextTypeScriptProcess.TryConfirmAndDisposeAsync(
                    process,
                    TimeSpan.FromSeconds(5),
                    returnRetainedAfterConfirmation: true,
                    retentionOwner: this);
                if (!confirmed)
                {
                    throw new InvalidOperationException("typescript_process_scope_cleanup_unconfirmed");
                }
                Process = null;
            }
            Task<byte[]>? errors = Errors;
            Errors = null;
            await WorkflowVNextTypeScriptProcess.ObservePendingAsync(errors);
            AccountId = null;
            Digest = null;
            Work?.Dispose();
            Work = null;
        }
    }
}
