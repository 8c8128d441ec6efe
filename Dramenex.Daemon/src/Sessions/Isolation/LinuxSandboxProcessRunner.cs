/*
 * Runs one external process to completion under a time limit and collects all of its standard
 * output and error into a LinuxSandboxProcessResult. Both streams are read at the same time as the
 * runner waits for exit. On timeout the process tree is killed and the output captured so far is
 * still returned, flagged as timed out. Cancellation by the caller is instead rethrown.
 */
using System.Diagnostics;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>Captured result from a non-interactive local process.</summary>
internal sealed record LinuxSandboxProcessResult(
    int ExitCode,
    bool TimedOut,
    string StandardOutput,
    string StandardError)
{
    /// <summary>
    /// A timed-out run never counts as success, even though the timeout result carries exit code
    /// -1.
    /// </summary>
    public bool Succeeded => !TimedOut && ExitCode == 0;

    public string FailureDetail
    {
        get
        {
            if (TimedOut)
            {
                return "The command timed out.";
            }

            // Prefers standard error, and falls back to standard output when error is empty or
            // only whitespace.
            var detail = string.IsNullOrWhiteSpace(StandardError)
                ? StandardOutput
                : StandardError;
            // Splitting with null separators splits on any whitespace, so newlines and runs of
            // spaces collapse to single spaces, e.g. "a\n  b" becomes "a b".
            detail = string.Join(' ', detail.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // Caps the message at 500 characters plus an ellipsis, so the text is at most 503
            // characters long.
            if (detail.Length > 500)
            {
                detail = detail[..500] + "...";
            }

            // When both streams were blank, reports the exit code instead, e.g. "The command
            // exited 2.".
            return string.IsNullOrEmpty(detail) ? $"The command exited {ExitCode}." : detail;
        }
    }
}

internal sealed class LinuxSandboxProcessRunner : ILinuxSandboxProcessRunner
{
    public async Task<LinuxSandboxProcessResult> RunAsync(
        ProcessStartInfo startInfo,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // The caller's start info is changed in place so that both streams can be read below.
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Could not start {startInfo.FileName}.");
        // Both reads start before the wait so that neither pipe fills up and stalls the child
        // while the other is being drained.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);

        // Linked so that either caller cancellation or the timeout ends the wait.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Any failure to kill is ignored so that the timeout result can still be built.
            try { process.Kill(entireProcessTree: true); } catch { }
            // Caller cancellation is rethrown; only an expired timeout is returned as a result.
            if (cancellationToken.IsCancellationRequested)
            {
                throw;
            }

            // Awaits the reads already started, which return whatever was written before the kill.
            var capturedOutput = await output.ConfigureAwait(false);
            var capturedError = await error.ConfigureAwait(false);
            return new LinuxSandboxProcessResult(-1, true, capturedOutput, capturedError);
        }

        // ExitCode is read only after the wait has completed normally.
        var exitCode = process.ExitCode;
        var stdout = await output.ConfigureAwait(false);
        var stderr = await error.ConfigureAwait(false);
        return new LinuxSandboxProcessResult(exitCode, false, stdout, stderr);
    }
}
