using System.Diagnostics;
using System.Text;

namespace Dramenex.CodeAgent.Tools;

/// <summary>Runs a process with stdout/stderr capture, a hard timeout, and cancellation that kills the process tree.</summary>
internal static class ProcessExec
{
    // 4M capped-character budget per stream: ~4 MiB of text is plenty of useful output for an agent and
    // keeps memory use bounded.
    private const int DefaultMaxCapturedCharactersPerStream = 4 * 1024 * 1024;

    /// <summary>
    /// Runs <paramref name="psi"/>, capturing per-stream output bounded per stream, killing the process (and
    /// its children) on timeout. <paramref name="maxCapturedCharactersPerStream"/> bounds stdout and stderr
    /// separately; redirected lines are consumed on background threads and excess content is discarded.
    /// </summary>
    public static async Task<ProcessRunResult> RunAsync(ProcessStartInfo psi, int timeoutMs, CancellationToken ct, int maxCapturedCharactersPerStream = DefaultMaxCapturedCharactersPerStream)
    {
        // A zero or negative limit is rejected before any process is started.
        if (maxCapturedCharactersPerStream <= 0) throw new ArgumentOutOfRangeException(nameof(maxCapturedCharactersPerStream));
        using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        int stdoutTruncated = 0, stderrTruncated = 0;
        // These handlers run on background threads, so the truncation flags are set with
        // Interlocked and read with Volatile.Read.
        process.OutputDataReceived += (_, e) => { if (AppendBounded(stdout, e.Data, maxCapturedCharactersPerStream)) Interlocked.Exchange(ref stdoutTruncated, 1); };
        process.ErrorDataReceived += (_, e) => { if (AppendBounded(stderr, e.Data, maxCapturedCharactersPerStream)) Interlocked.Exchange(ref stderrTruncated, 1); };

        process.Start();
        // Closing a redirected stdin lets a child that reads input see end-of-file instead of
        // blocking until the timeout.
        if (psi.RedirectStandardInput) process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The timeout is counted from after Start, and either it or the caller's token ends the
        // wait.
        using var killCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMs));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, killCts.Token);
        try
        {
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kill throws if the process has already exited, which is harmless here.
            try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
            // Post-kill cleanup is capped at 5 seconds, so a stuck tree cannot hold up the result.
            try { await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch { /* the result is reported as timed out/cancelled without blocking on cleanup */ }
            // Caller cancellation is rethrown. A timeout alone returns TimedOut with exit code -1
            // and whatever output was captured.
            if (ct.IsCancellationRequested) throw; // propagate an explicit cancellation
            return new ProcessRunResult(true, -1, Snapshot(stdout), Snapshot(stderr), Volatile.Read(ref stdoutTruncated) != 0, Volatile.Read(ref stderrTruncated) != 0);
        }

        // Give the async stream readers a brief quiet window to flush trailing lines, so final output isn't lost.
        process.WaitForExit(500);
        return new ProcessRunResult(false, process.ExitCode, Snapshot(stdout), Snapshot(stderr), Volatile.Read(ref stdoutTruncated) != 0, Volatile.Read(ref stderrTruncated) != 0);
    }

    private static bool AppendBounded(StringBuilder buffer, string? line, int limit)
    {
        if (line is null) return false;
        lock (buffer)
        {
            // Once the buffer is at or past the limit, every later line is dropped but still
            // reported as truncation.
            if (buffer.Length >= limit) return true;
            var remaining = limit - buffer.Length;
            var newline = Environment.NewLine.Length;
            // A line is kept whole only if its newline also fits. With 4 characters left, "abc"
            // fits with a 1-character newline but not a 2-character one.
            if (line.Length + newline <= remaining)
            {
                buffer.AppendLine(line);
                return false;
            }
            if (remaining > 0) buffer.Append(line.AsSpan(0, Math.Min(line.Length, remaining)));
            // The marker can push the buffer past the limit, and the check above then drops all
            // further lines. The default limit of 4194304 characters prints as "4 MiB".
            buffer.Append($"\n[output truncated at {limit / 1048576.0:0.##} MiB]\n");
            return true;
        }
    }

    private static string Snapshot(StringBuilder buffer)
    {
        // This takes the same lock as AppendBounded, so a snapshot never sees a half-appended
        // line.
        lock (buffer) return buffer.ToString();
    }
}

internal readonly record struct ProcessRunResult(bool TimedOut, int ExitCode, string Stdout, string Stderr, bool StdoutTruncated = false, bool StderrTruncated = false);
