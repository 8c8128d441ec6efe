using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.NativeProcessIsolation;

namespace Dramenex.Code.Server;

/// <summary>
/// Process plumbing shared by the TypeScript toolchain (one request, one reply, then exit) and the
/// workflow code host (a long-lived process). Processes run through NativeBoundedStdioProcess. A
/// process is only disposed once its process scope is confirmed empty; until then the retention
/// owner keeps its slot and work folder.
/// </summary>
internal static class WorkflowVNextTypeScriptProcess
{
    private const int MaxReplyBytes = 4 * 1024 * 1024;
    private const int MaxDiagnosticBytes = 64 * 1024;
    private static readonly TimeSpan ScopeConfirmationTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RetainedScopePollInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A small fixed environment: the work folder is home and temp folder, so nothing of the
    /// server's own environment reaches the child.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> EnvironmentFor(string workDirectory)
    {
        var environment = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["HOME"] = workDirectory,
            ["TMPDIR"] = workDirectory,
            ["TMP"] = workDirectory,
            ["TEMP"] = workDirectory,
            ["LANG"] = "C.UTF-8",
            ["NODE_OPTIONS"] = "",
        };
        if (OperatingSystem.IsWindows())
        {
            environment["USERPROFILE"] = workDirectory;
            environment["SystemRoot"] = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
        }
        return environment;
    }

    /// <summary>
    /// Runs one toolchain request: the request is written as one JSON line and stdin is closed,
    /// then stdout is read to its end and parsed as the reply object. The whole exchange is bounded
    /// by the timeout; on timeout or cancellation the process is killed. The inspector (wasm-tools)
    /// path is handed to the script in DRAMENEX_WASM_TOOLS_PATH.
    /// </summary>
    internal static async Task<JsonObject> RunAsync(
        string executablePath,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        JsonObject request,
        TimeSpan timeout,
        long memoryLimitBytes,
        string inspectorPath,
        CancellationToken cancellationToken,
        WorkflowVNextCodeArtifactStore.WorkDirectory work,
        IWorkflowVNextTypeScriptProcessRetentionOwner retentionOwner)
    {
        ArgumentNullException.ThrowIfNull(work);
        ArgumentNullException.ThrowIfNull(retentionOwner);
        var environment = new Dictionary<string, string>(EnvironmentFor(workingDirectory), StringComparer.Ordinal)
        {
            ["DRAMENEX_WASM_TOOLS_PATH"] = inspectorPath,
        };
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        deadline.CancelAfter(timeout);
        var process = NativeBoundedStdioProcess.Start(
            executablePath, arguments, workingDirectory, environment, memoryLimitBytes, deadline.Token);
        Task<byte[]>? output = null;
        Task<byte[]>? errors = null;
        Task? write = null;
        try
        {
            using var killOnDeadline = deadline.Token.Register(() =>
            {
                try { process.Kill(); } catch { }
            });
            output = ReadBoundedAsync(process.StandardOutput, MaxReplyBytes, CancellationToken.None);
            errors = ReadBoundedAsync(process.StandardError, MaxDiagnosticBytes, CancellationToken.None);
            ObserveFault(errors);
            write = WriteAndCloseAsync(process.StandardInput, Encoding.UTF8.GetBytes(request.ToJsonString() + "\n"), deadline.Token);
            await write.ConfigureAwait(false);
            var replyBytes = await output.ConfigureAwait(false);
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            if (replyBytes.Length == 0) throw new InvalidOperationException("typescript_compiler_reply_invalid");
            return JsonNode.Parse(replyBytes, documentOptions: new JsonDocumentOptions { MaxDepth = 64 }) as JsonObject
                ?? throw new InvalidOperationException("typescript_compiler_reply_invalid");
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("typescript_compiler_reply_invalid");
        }
        catch (Exception) when (deadline.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new InvalidOperationException("typescript_compiler_timeout");
        }
        finally
        {
            try { process.Kill(); } catch { }
            await ObservePendingAsync(output, errors, write).ConfigureAwait(false);
            await TryConfirmAndDisposeAsync(
                process,
                ScopeConfirmationTimeout,
                returnRetainedAfterConfirmation: false,
                retentionOwner).ConfigureAwait(false);
        }
    }

    /// <summary>Reads a stream to its end; more than maxBytes throws.</summary>
    internal static async Task<byte[]> ReadBoundedAsync(Stream stream, int maxBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maxBytes) throw new InvalidOperationException("typescript_stream_too_large");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>Marks a task's fault as observed, so a failed background read never goes unobserved.</summary>
    internal static void ObserveFault(Task task)
        => _ = task.ContinueWith(
            static completed => _ = completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    /// <summary>Waits for the given tasks (nulls skipped) and swallows what they throw.</summary>
    internal static async Task ObservePendingAsync(params Task?[] tasks)
    {
        foreach (var task in tasks)
        {
            if (task is null) continue;
            try { await task.ConfigureAwait(false); }
            catch { }
        }
    }

    /// <summary>
    /// Kills the process and waits up to the timeout for its scope to be empty. Confirmed: the
    /// process is disposed, and with returnRetainedAfterConfirmation the owner is told so it can
    /// release what it retained. Not confirmed: the owner retains the process, and a background
    /// watch disposes it and tells the owner once the scope is empty.
    /// </summary>
    internal static async Task<bool> TryConfirmAndDisposeAsync(
        INativeBoundedStdioProcess process,
        TimeSpan timeout,
        bool returnRetainedAfterConfirmation,
        IWorkflowVNextTypeScriptProcessRetentionOwner? retentionOwner)
    {
        ArgumentNullException.ThrowIfNull(process);
        try { process.Kill(); } catch { }
        if (await IsScopeEmptyAsync(process, timeout).ConfigureAwait(false))
        {
            process.Dispose();
            if (returnRetainedAfterConfirmation) retentionOwner?.OnConfirmedProcessScopeDisposed(process);
            return true;
        }

        retentionOwner?.RetainForUnconfirmedProcess(process);
        _ = WatchRetainedAsync(process, retentionOwner);
        return false;
    }

    private static async Task WatchRetainedAsync(
        INativeBoundedStdioProcess process,
        IWorkflowVNextTypeScriptProcessRetentionOwner? retentionOwner)
    {
        while (!await IsScopeEmptyAsync(process, RetainedScopePollInterval).ConfigureAwait(false))
        {
            try { process.Kill(); } catch { }
        }
        process.Dispose();
        retentionOwner?.OnConfirmedProcessScopeDisposed(process);
    }

    private static async Task<bool> IsScopeEmptyAsync(INativeBoundedStdioProcess process, TimeSpan timeout)
    {
        try { return await process.WaitForScopeEmptyAsync(timeout).ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    private static async Task WriteAndCloseAsync(Stream stream, byte[] bytes, CancellationToken cancellationToken)
    {
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Close();
    }
}
