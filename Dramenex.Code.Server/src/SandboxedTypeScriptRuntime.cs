/*
 * Runs one TypeScript expression in a separate helper process and turns every outcome into a
 * Result with an ok flag and a code such as "timeout", "cancelled" or "runtime_error".
 * ExecuteAsync scans the code and builds a JSON request, then starts the helper while holding a
 * slot of a static launch gate. It waits for a one-line readiness marker on stdout, writes the
 * request to stdin, and drains stdout and stderr under byte caps until the process exits;
 * ParseResult then reads stdout. On the failure paths shown, KillAndReapAsync kills the process
 * tree and waits briefly for outstanding I/O. EvaluateFilterAsync sends "custom" filters through
 * the same path.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Dramenex.Contracts.Workflow.SandboxedTypeScript;

namespace Dramenex.Code.Server;

/// <summary>
/// Host adapter for one-shot execution of TypeScript expressions in a separate isolate process against an
/// already-assembled workflow context.
/// </summary>
internal sealed class SandboxedTypeScriptRuntime
{
    /// <summary>
    /// The gate is static, so the limit is shared by every instance in the process. A slot is held
    /// from the gate wait until readiness, or until ReapLateStartAsync settles a late start.
    /// </summary>
    private const int MaxConcurrentProcessLaunches = 4;
    // Upper bound for the isolate's readiness record, including LF.
    private const int MaxReadinessSignalBytes = 128;
    /// <summary>
    /// Caps on captured stdout and stderr bytes. A read that would go past its cap ends with
    /// Exceeded set instead of text.
    /// </summary>
    private const int MaxProcessOutputBytes = 69_632;
    private const int MaxProcessErrorBytes = 65_536;
    /// <summary>
    /// One shared budget for KillAndReapAsync: both its exit wait and its wait on pending tasks
    /// draw on this same deadline.
    /// </summary>
    private static readonly TimeSpan ProcessCleanupTimeout = TimeSpan.FromSeconds(1);
    // Covers helper creation and the isolate's own setup until it signals readiness and has received the request.
    private static readonly TimeSpan ProcessStartupBudget = TimeSpan.FromSeconds(5);
    // Released once the helper has signalled readiness.
    private static readonly SemaphoreSlim ProcessLaunchGate = new(MaxConcurrentProcessLaunches, MaxConcurrentProcessLaunches);
    /// <summary>
    /// Stamped on every Result built here. ParseResult also falls back to these when the helper's
    /// JSON omits runtime or runtimeVersion.
    /// </summary>
    public const string RuntimeId = "dramenex-workflow-ts";
    public const string RuntimeVersion = "1.0.0";
    /// <summary>
    /// Called once per ExecuteAsync. A null return throws InvalidOperationException rather than
    /// producing a Result.
    /// </summary>
    private readonly Func<IsolateLaunch?> _isolateLocator;

    /// <summary>Uses the isolate helper located beside the host.</summary>
    public SandboxedTypeScriptRuntime() : this(LocateIsolate) { }

    /// <summary>
    /// Lets a different launch lookup be supplied in place of LocateIsolate; null is rejected.
    /// </summary>
    internal SandboxedTypeScriptRuntime(Func<IsolateLaunch?> isolateLocator)
    {
        _isolateLocator = isolateLocator ?? throw new ArgumentNullException(nameof(isolateLocator));
    }

    /// <summary>Executes one bounded expression. Parent cancellation is propagated.</summary>
    public async Task<Result> ExecuteAsync(Request request, CancellationToken cancellationToken = default)
    {
        // These early exits happen before any process starts or the gate is touched. A timeout of
        // zero or less is reported as "timeout".
        if (cancellationToken.IsCancellationRequested) return new Result(false, "cancelled", null, RuntimeId, RuntimeVersion);
        if (request.TimeoutMs <= 0) return new Result(false, "timeout", null, RuntimeId, RuntimeVersion);
        // combinedTimeout follows the caller and is cancelled by this method to stop the exit wait
        // and the stdout and stderr reads when it abandons the process. cancel adds the startup
        // budget and governs the gate wait, the start race, the readiness read and the stdin
        // write. The startup timer begins here, so scanning and serialization also count against
        // it.
        using var combinedTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var startupTimeout = new CancellationTokenSource(ProcessStartupBudget);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(combinedTimeout.Token, startupTimeout.Token);

        // A failed scan is returned unchanged, so its code reaches the caller and no process is
        // started.
        var scan = Dramenex.Contracts.Workflow.SandboxedTypeScript.Scan(request.Code);
        if (!scan.Ok) return scan;

        // This is outside the try block, so a missing helper surfaces as an exception rather than
        // as a Result.
        var launch = _isolateLocator() ?? throw new InvalidOperationException("dramenex-workflow-isolate is not available beside the host.");

        var inputText = request.Input.GetRawText();
        // Checked before parsing, so oversized input is never copied into a JsonNode. The full
        // payload is checked again below, once code and the other fields have been added.
        if (System.Text.Encoding.UTF8.GetByteCount(inputText) > 262_144) return new Result(false, "payload_too_large", null, RuntimeId, RuntimeVersion);
        var requestObject = new JsonObject
        {
            ["code"] = request.Code,
            ["input"] = JsonNode.Parse(inputText),
            ["preview"] = request.Preview,
            ["timeoutMs"] = request.TimeoutMs,
            ["expectedType"] = request.ExpectedType,
            ["expectedCardinality"] = request.ExpectedCardinality
        };
        var payload = requestObject.ToJsonString();
        if (System.Text.Encoding.UTF8.GetByteCount(payload) > 262_144) return new Result(false, "payload_too_large", null, RuntimeId, RuntimeVersion);
        // If the startup budget ran out during serialization, this reports "timeout"; caller
        // cancellation takes precedence and reports "cancelled".
        if (cancel.IsCancellationRequested) return new Result(false, cancellationToken.IsCancellationRequested ? "cancelled" : "timeout", null, RuntimeId, RuntimeVersion);

        var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = launch.FileName,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in launch.Arguments) process.StartInfo.ArgumentList.Add(argument);

        // Completes, as cancelled, when cancel fires. It is only used as a signal in WhenAny and
        // IsCompleted checks.
        var timeout = Task.Delay(Timeout.InfiniteTimeSpan, cancel.Token);
        // Process.Start may block, so it runs on a dedicated thread. If the timeout wins, a helper that
        // starts late is killed and reaped in the background.
        Task<bool> startTask = Task.FromResult(false);
        // Every task starts out completed, so HasFaulted, WaitForPendingAsync and KillAndReapAsync
        // can receive all of them at any stage.
        var started = false;
        Task standardInput = Task.CompletedTask;
        Task<bool> readinessTask = Task.FromResult(true);
        Task processExit = Task.CompletedTask;
        Task<BoundedRead> standardOutput = Task.FromResult(new BoundedRead(string.Empty, false));
        Task<BoundedRead> standardError = Task.FromResult(new BoundedRead(string.Empty, false));
        CancellationTokenSource? graceTimeout = null;
        CancellationTokenSource? graceCancel = null;
        var gateHeld = false;
        try
        {
            // Reserve a launch slot; waiting for it counts against the startup budget.
            await ProcessLaunchGate.WaitAsync(cancel.Token).ConfigureAwait(false);
            // gateHeld records ownership of the slot. The finally block releases it only while
            // this is true, so it is cleared wherever ownership moves elsewhere.
            gateHeld = true;
            // Process.Start returns false when no new process was started; that case is handled
            // below.
            startTask = Task.Factory.StartNew(process.Start, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            if (await Task.WhenAny(startTask, timeout).ConfigureAwait(false) != startTask)
            {
                // The background reaper now owns both the process and the gate slot. Setting
                // process to null keeps the finally block from disposing it.
                _ = ReapLateStartAsync(process, startTask);
                gateHeld = false;
                process = null;
                // timedOut is true unless the caller cancelled, so the startup deadline maps to
                // "timeout".
                return FailureFor(cancellationToken, !cancellationToken.IsCancellationRequested);
            }

            if (!await startTask.ConfigureAwait(false))
                return new Result(false, "isolate_start_failed", null, RuntimeId, RuntimeVersion);
            // From here on, Win32Exception and InvalidOperationException no longer map to
            // "isolate_start_failed".
            started = true;

            // Read the complete trusted readiness record before starting request I/O.
            // Read one byte at a time so no byte belonging to the result output is over-consumed.
            standardError = ReadCappedAsync(process.StandardError.BaseStream, MaxProcessErrorBytes, combinedTimeout.Token);
            // The exit wait uses combinedTimeout, so the startup deadline alone does not abandon
            // it. Stderr is read from this point so the helper cannot block on a full stderr pipe
            // during setup.
            processExit = process.WaitForExitAsync(combinedTimeout.Token);
            // This read uses cancel, so the startup deadline also stops it. If the helper exits
            // early, the read hits EOF and returns false.
            readinessTask = ReadReadinessSignalAsync(process.StandardOutput.BaseStream, cancel.Token);
            // Each pass checks, in order, the deadline, faults and the stderr cap, then sleeps
            // until something changes.
            while (!readinessTask.IsCompleted)
            {
                if (timeout.IsCompleted)
                {
                    // Cancelling first lets the stderr read and exit wait finish, so
                    // KillAndReapAsync can collect them.
                    combinedTimeout.Cancel();
                    await KillAndReapAsync(process, readinessTask, processExit, standardError).ConfigureAwait(false);
                    return FailureFor(cancellationToken, !cancellationToken.IsCancellationRequested);
                }
                // Only a faulted exit wait or stderr read is caught here. A normal exit before
                // readiness shows up as a false readiness result instead.
                if (HasFaulted(processExit, standardError))
                {
                    combinedTimeout.Cancel();
                    await KillAndReapAsync(process, readinessTask, processExit, standardError).ConfigureAwait(false);
                    return new Result(false, "runtime_error", null, RuntimeId, RuntimeVersion);
                }
                if (IsOversized(standardError))
                {
                    combinedTimeout.Cancel();
                    await KillAndReapAsync(process, readinessTask, processExit, standardError).ConfigureAwait(false);
                    return new Result(false, "stderr_too_large", null, RuntimeId, RuntimeVersion);
                }
                // Wait without touching a pipe until readiness, exit, stderr or the deadline moves.
                await WaitForPendingAsync(readinessTask, processExit, standardError, timeout).ConfigureAwait(false);
            }
            // False means EOF, a line that is not the marker, or no LF within
            // MaxReadinessSignalBytes.
            if (!await readinessTask.ConfigureAwait(false))
            {
                combinedTimeout.Cancel();
                await KillAndReapAsync(process, readinessTask, processExit, standardError).ConfigureAwait(false);
                return new Result(false, "runtime_error", null, RuntimeId, RuntimeVersion);
            }
            // The slot covers only launch and setup, so expressions that are already running do
            // not count toward the gate limit.
            ProcessLaunchGate.Release();
            gateHeld = false;

            // Stdout is read only now because the readiness read consumed exactly the marker line.
            // It starts before the write so that helper output cannot stall while input is still
            // being written.
            standardOutput = ReadCappedAsync(process.StandardOutput.BaseStream, MaxProcessOutputBytes, combinedTimeout.Token);
            // Writes the payload, then closes stdin so the helper sees end of input.
            standardInput = WriteRequestAsync(process.StandardInput, payload, cancel.Token);
            while (!standardInput.IsCompleted)
            {
                if (timeout.IsCompleted)
                {
                    combinedTimeout.Cancel();
                    await KillAndReapAsync(process, readinessTask, standardInput, standardOutput, standardError).ConfigureAwait(false);
                    return FailureFor(cancellationToken, !cancellationToken.IsCancellationRequested);
                }
                // standardInput is included so that a failed write, such as a broken pipe, aborts
                // the run.
                if (HasFaulted(processExit, standardOutput, standardError, standardInput))
                {
                    combinedTimeout.Cancel();
                    await KillAndReapAsync(process, readinessTask, standardInput, standardOutput, standardError).ConfigureAwait(false);
                    return new Result(false, "runtime_error", null, RuntimeId, RuntimeVersion);
                }
                if (IsOversized(standardOutput))
                {
                    combinedTimeout.Cancel();
                    await KillAndReapAsync(process, readinessTask, standardInput, standardOutput, standardError).ConfigureAwait(false);
                    return new Result(false, "output_too_large", null, RuntimeId, RuntimeVersion);
                }
                if (IsOversized(standardError))
                {
                    combinedTimeout.Cancel();
                    await KillAndReapAsync(process, readinessTask, standardInput, standardOutput, standardError).ConfigureAwait(false);
                    return new Result(false, "stderr_too_large", null, RuntimeId, RuntimeVersion);
                }
                await WaitForPendingAsync(standardInput, processExit, standardOutput, standardError, timeout).ConfigureAwait(false);
            }
            // Rethrows any cancellation or error from the write into the catch blocks below.
            await standardInput.ConfigureAwait(false);
            // Delivery is done, so the startup timer is stopped. This also cancels cancel.Token,
            // whose users have all completed by now.
            startupTimeout.Cancel();
            // The grace period for running the expression is request.TimeoutMs, clamped to at most
            // int.MaxValue - 1; for example, EvaluateFilterAsync passes 500 ms.
            graceTimeout = new CancellationTokenSource(Math.Min(request.TimeoutMs, int.MaxValue - 1));
            graceCancel = CancellationTokenSource.CreateLinkedTokenSource(combinedTimeout.Token, graceTimeout.Token);
            // Completes when the grace period expires or when combinedTimeout is cancelled.
            var graceTimeoutTask = Task.Delay(Timeout.InfiniteTimeSpan, graceCancel.Token);
            // After delivery, keep enforcing the output and stderr caps until exit.
            while (true)
            {
                // Caller cancellation is checked first, and FailureFor reports "cancelled"
                // whenever the caller's token is set.
                if (cancellationToken.IsCancellationRequested)
                {
                    combinedTimeout.Cancel();
                    await KillAndReapAsync(process, readinessTask, standardInput, standardOutput, standardError).ConfigureAwait(false);
                    return FailureFor(cancellationToken, false);
                }
                // Checks the timer's own state, since the delay task below may not have completed
                // yet.
                if (graceTimeout.IsCancellationRequested)
                {
                    combinedTimeout.Cancel();
                    await KillAndReapAsync(process, readinessTask, standardInput, standardOutput, standardError).ConfigureAwait(false);
                    return FailureFor(cancellationToken, true);
                }

                if (HasFaulted(processExit, standardOutput, standardError))
                {
                    combinedTimeout.Cancel();
                    await KillAndReapAsync(process, readinessTask, standardInput, standardOutput, standardError).ConfigureAwait(false);
                    return new Result(false, "runtime_error", null, RuntimeId, RuntimeVersion);
                }
                if (IsOversized(standardOutput))
                {
                    combinedTimeout.Cancel();
                    await KillAndReapAsync(process, readinessTask, standardInput, standardOutput, standardError).ConfigureAwait(false);
                    return new Result(false, "output_too_large", null, RuntimeId, RuntimeVersion);
                }
                if (IsOversized(standardError))
                {
                    combinedTimeout.Cancel();
                    await KillAndReapAsync(process, readinessTask, standardInput, standardOutput, standardError).ConfigureAwait(false);
                    return new Result(false, "stderr_too_large", null, RuntimeId, RuntimeVersion);
                }
                // The loop exits normally only once the process has exited and both streams have
                // reached EOF, so stdout is parsed only when complete.
                if (processExit.IsCompleted && standardOutput.IsCompleted && standardError.IsCompleted) break;
                if (graceTimeoutTask.IsCompleted)
                {
                    combinedTimeout.Cancel();
                    await KillAndReapAsync(process, readinessTask, standardInput, standardOutput, standardError).ConfigureAwait(false);
                    return FailureFor(cancellationToken, true);
                }
                await WaitForPendingAsync(processExit, standardOutput, standardError, graceTimeoutTask).ConfigureAwait(false);
            }
            await processExit.ConfigureAwait(false);

            var output = await standardOutput.ConfigureAwait(false);
            await standardError.ConfigureAwait(false);
            // A read that went over its cap carries empty text, so Exceeded is checked before the
            // text is used.
            if (output.Exceeded) return new Result(false, "output_too_large", null, RuntimeId, RuntimeVersion);
            // Empty or whitespace-only stdout, for example from a helper that exits without
            // writing, is reported as "runtime_error".
            if (string.IsNullOrWhiteSpace(output.Text)) return new Result(false, "runtime_error", null, RuntimeId, RuntimeVersion);
            return ParseResult(output.Text);
        }
        catch (OperationCanceledException)
        {
            combinedTimeout.Cancel();
            await KillAndReapAsync(process, readinessTask, standardInput, standardOutput, standardError).ConfigureAwait(false);
            // Reports "timeout" if the startup or grace timer fired; FailureFor still puts caller
            // cancellation first.
            return FailureFor(cancellationToken, startupTimeout.IsCancellationRequested || (graceTimeout?.IsCancellationRequested ?? false));
        }
        catch (Win32Exception) when (!started)
        {
            // The start itself threw, so no process is running and nothing needs to be reaped.
            return new Result(false, "isolate_start_failed", null, RuntimeId, RuntimeVersion);
        }
        catch (InvalidOperationException) when (!started)
        {
            return new Result(false, "isolate_start_failed", null, RuntimeId, RuntimeVersion);
        }
        catch (Exception)
        {
            // Any other exception after start, including one thrown from ParseResult, kills the
            // helper and reports "runtime_error".
            combinedTimeout.Cancel();
            await KillAndReapAsync(process, readinessTask, standardInput, standardOutput, standardError).ConfigureAwait(false);
            return new Result(false, "runtime_error", null, RuntimeId, RuntimeVersion);
        }
        finally
        {
            // Releases the slot only if this call still owns it. process is null here when it was
            // handed to the reaper.
            if (gateHeld) ProcessLaunchGate.Release();
            graceCancel?.Dispose();
            graceTimeout?.Dispose();
            process?.Dispose();
        }
    }

    internal sealed record IsolateLaunch(string FileName, IReadOnlyList<string> Arguments);

    /// <summary>
    /// Looks beside the host for a native executable first (with .exe on Windows), then for a dll
    /// to run through "dotnet". Returns null when neither exists.
    /// </summary>
    internal static IsolateLaunch? LocateIsolate()
    {
        var directory = AppContext.BaseDirectory;
        var executable = Path.Combine(directory, OperatingSystem.IsWindows() ? "dramenex-workflow-isolate.exe" : "dramenex-workflow-isolate");
        if (File.Exists(executable)) return new IsolateLaunch(executable, Array.Empty<string>());
        var dll = Path.Combine(directory, "dramenex-workflow-isolate.dll");
        return File.Exists(dll) ? new IsolateLaunch("dotnet", new[] { dll }) : null;
    }

    /// <summary>
    /// Filters other than "custom" go to the shared operator evaluator, and a missing or null op
    /// defaults to "eq". A custom filter without string code evaluates to false.
    /// </summary>
    public async Task<bool> EvaluateFilterAsync(JsonElement filter, JsonElement payload,
        CancellationToken cancellationToken = default)
    {
        var op = filter.TryGetProperty("op", out var opEl) ? opEl.GetString() ?? "eq" : "eq";
        if (op != "custom") return Dramenex.Contracts.Workflow.WorkflowOperators.EvaluateFilter(filter, payload);
        if (!filter.TryGetProperty("code", out var code) || code.ValueKind != JsonValueKind.String) return false;

        // The helper gets the custom-filter context: the selected field (or the whole payload) as item.
        var selected = payload;
        // If field is absent or its path resolves to nothing, item is the whole payload.
        if (filter.TryGetProperty("field", out var fieldEl) && fieldEl.GetString() is { } field
            && Dramenex.Contracts.Workflow.WorkflowValues.ReadPath(payload, field) is { } fieldValue)
            selected = fieldValue;
        // item and items each get their own parse, because a JsonNode can belong to only one
        // parent.
        var input = new JsonObject
        {
            ["item"] = JsonNode.Parse(selected.GetRawText()),
            ["items"] = new JsonArray(JsonNode.Parse(selected.GetRawText())),
            ["trigger"] = JsonNode.Parse(payload.GetRawText()),
            ["vars"] = new JsonObject(),
            ["steps"] = new JsonObject()
        };
        // Turns the node back into a JsonElement for Request. The document stays alive until
        // ExecuteAsync, which reads the input text early on, has finished.
        using var document = JsonDocument.Parse(input.ToJsonString());
        // A fixed 500 ms budget with preview off and no expected type or cardinality.
        var result = await this.ExecuteAsync(new Request(code.GetString()!, document.RootElement, false, 500, null, null),
            cancellationToken);
        // Only a literal JSON true passes. False, other truthy values and every failure code all
        // yield false.
        return result.Ok && result.Value is { ValueKind: JsonValueKind.True };
    }

    private sealed record BoundedRead(string Text, bool Exceeded);

    private static async Task WriteRequestAsync(StreamWriter input, string payload, CancellationToken cancellationToken)
    {
        await input.WriteAsync(payload.AsMemory(), cancellationToken).ConfigureAwait(false);
        await input.FlushAsync(cancellationToken).ConfigureAwait(false);
        input.Close();
    }


    /// <summary>
    /// Reads to EOF, keeping at most limit bytes. Each read asks for one byte more than the room
    /// left, so an overflow is noticed without buffering it. Example: with limit 65_536 and 65_530
    /// bytes stored, remaining is 6 and up to 7 bytes are requested; if 7 arrive, the result is
    /// Exceeded with empty text.
    /// </summary>
    private static async Task<BoundedRead> ReadCappedAsync(Stream stream, int limit, CancellationToken cancellationToken)
    {
        // The buffer never needs more than limit + 1 bytes.
        var buffer = new byte[Math.Min(8192, limit + 1)];
        using var output = new MemoryStream(Math.Min(limit, 16_384));
        while (true)
        {
            var remaining = limit - (int)output.Length;
            var read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining + 1)), cancellationToken).ConfigureAwait(false);
            // Bytes are decoded only at EOF, so UTF-8 sequences split across reads still decode
            // correctly.
            if (read == 0) return new BoundedRead(System.Text.Encoding.UTF8.GetString(output.ToArray()), false);
            if (read > remaining) return new BoundedRead(string.Empty, true);
            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Reads one byte at a time until LF, then compares the line, minus one trailing CR, ordinally
    /// with IsolateReadyMarker. At most 127 content bytes plus the LF fit; a 128th non-LF byte ends
    /// the loop with false.
    /// </summary>
    private static async Task<bool> ReadReadinessSignalAsync(Stream stream, CancellationToken cancellationToken)
    {
        var line = new byte[MaxReadinessSignalBytes];
        var singleByte = new byte[1];
        var count = 0;
        while (count < line.Length)
        {
            var read = await stream.ReadAsync(singleByte.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read == 0) return false;
            if (singleByte[0] == (byte)'\n')
            {
                var text = System.Text.Encoding.UTF8.GetString(line, 0, count).TrimEnd('\r');
                return string.Equals(text, IsolateReadyMarker, StringComparison.Ordinal);
            }
            line[count++] = singleByte[0];
        }

        return false;
    }

    /// <summary>
    /// Non-JSON output maps to "runtime_error" here. A missing or non-boolean "ok", or a non-string
    /// "code", throws out to ExecuteAsync's general catch, which also yields "runtime_error".
    /// </summary>
    private static Result ParseResult(string stdout)
    {
        try
        {
            using var document = JsonDocument.Parse(stdout);
            var root = document.RootElement;
            // Cloned because the document is disposed on return. JSON null is treated the same as
            // an absent value.
            JsonElement? value = root.TryGetProperty("value", out var element)
                && element.ValueKind != JsonValueKind.Null && element.ValueKind != JsonValueKind.Undefined
                ? element.Clone()
                : null;
            var ok = root.GetProperty("ok").GetBoolean();
            var code = root.TryGetProperty("code", out var codeElement) ? codeElement.GetString() : null;
            var runtime = root.TryGetProperty("runtime", out var runtimeElement) ? runtimeElement.GetString() ?? RuntimeId : RuntimeId;
            var runtimeVersion = root.TryGetProperty("runtimeVersion", out var versionElement) ? versionElement.GetString() ?? RuntimeVersion : RuntimeVersion;
            return new Result(ok, code, value, runtime, runtimeVersion);
        }
        catch (JsonException)
        {
            return new Result(false, "runtime_error", null, RuntimeId, RuntimeVersion);
        }
    }

    /// <summary>
    /// Nobody awaits this task, so it catches all errors and always disposes the process and
    /// releases the gate slot it was handed.
    /// </summary>
    private static async Task ReapLateStartAsync(Process process, Task<bool> startTask)
    {
        try
        {
            // Wait for the pending Process.Start to settle, then reap any helper created after a
            // startup timeout.
            var started = await startTask.ConfigureAwait(false);
            if (started) await KillAndReapAsync(process).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        finally
        {
            process.Dispose();
            ProcessLaunchGate.Release();
        }
    }

    /// <summary>
    /// Closes stdin, kills the whole process tree if it is still running, then waits for exit and
    /// for the pending tasks. Both waits share one ProcessCleanupTimeout deadline, and all errors
    /// are ignored.
    /// </summary>
    private static async Task KillAndReapAsync(Process process, params Task[] pendingTasks)
    {
        try { process.StandardInput.BaseStream.Close(); } catch (Exception ex) { }
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (Exception ex) { }

        using var cleanup = new CancellationTokenSource(ProcessCleanupTimeout);

        try
        {
            await process.WaitForExitAsync(cleanup.Token).ConfigureAwait(false);
        }
        catch (Exception ex) { }

        try { await Task.WhenAll(pendingTasks).WaitAsync(cleanup.Token).ConfigureAwait(false); } catch (Exception ex) { }
    }
    
    /// <summary>
    /// Precedence: caller cancellation gives "cancelled", otherwise timedOut gives "timeout",
    /// otherwise "runtime_error".
    /// </summary>
    private static Result FailureFor(CancellationToken callerToken, bool timedOut)
    {
        return new Result(false, callerToken.IsCancellationRequested ? "cancelled" : timedOut ? "timeout" : "runtime_error", null, RuntimeId, RuntimeVersion);
    }

    /// <summary>
    /// Only a read that completed successfully can count as oversized; faulted reads are caught by
    /// HasFaulted.
    /// </summary>
    private static bool IsOversized(Task<BoundedRead> task)
    {
        return task.Status == TaskStatus.RanToCompletion && task.Result.Exceeded;
    }

    private static bool HasFaulted(params Task[] tasks)
    {
        foreach (var task in tasks) if (task.IsFaulted) return true;
        return false;
    }

    /// <summary>
    /// Returns when any still-pending task completes. WhenAny does not rethrow their exceptions, so
    /// faults are seen by the caller's next HasFaulted check.
    /// </summary>
    private static async Task WaitForPendingAsync(params Task[] tasks)
    {
        var pending = new List<Task>(tasks.Length);
        foreach (var task in tasks) if (!task.IsCompleted) pending.Add(task);
        if (pending.Count == 0)
        {
            // Everything already completed; yield once so the caller's loop can re-check its branches.
            await Task.Yield();
            return;
        }
        await Task.WhenAny(pending).ConfigureAwait(false);
    }
}
