/*
 * Runs external commands either through the platform shell or as an executable with an explicit
 * argument list, and returns the exit code and captured stdout and stderr as a ShellCommandResult.
 * Every public entry point goes through ExecuteAsync, which applies the caller's configuration and
 * then either hands off to ExecuteOwnedWindowsShellAsync or starts a Process with line-based
 * asynchronous reads. Both paths wait for exit against a linked token that combines the caller's
 * token with a timeout: a timeout yields a result with TimedOut set, while caller cancellation is
 * rethrown after the child is killed. Captured text is capped per stream, but streaming callbacks
 * still receive all of it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Dramenex.Wire;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Dramenex.CodeAgent;

public interface IShellCommandExecutor
{
    Task<ShellCommandResult> ExecuteShellCommandAsync(string command, string workingDirectory, TimeSpan timeout, CancellationToken cancellationToken, Action<ProcessStartInfo>? configureProcess = null);
    Task<ShellCommandResult> ExecuteCommandAsync(string executable, IReadOnlyList<string> arguments, string workingDirectory, TimeSpan timeout, CancellationToken cancellationToken, Action<ProcessStartInfo>? configureProcess = null);
    /// <summary>
    /// The default body runs the command to completion and then reports all of stdout, then all of
    /// stderr, so an implementer that does not override it gives no live output.
    /// </summary>
    async Task<ShellCommandResult> ExecuteShellCommandStreamingAsync(string command, string workingDirectory, TimeSpan timeout, CancellationToken cancellationToken, Action<string, bool> output, Action<ProcessStartInfo>? configureProcess = null) { var result = await ExecuteShellCommandAsync(command, workingDirectory, timeout, cancellationToken, configureProcess).ConfigureAwait(false); output(result.Stdout, false); output(result.Stderr, true); return result; }
}
public sealed record ShellCommandResult(int ExitCode, string Stdout, string Stderr, bool TimedOut = false, bool Cancelled = false);

/// <summary>
/// Runs host shell commands with a timeout, cancellation and bounded output capture.
/// On timeout or cancellation the child and its descendants are killed.
/// </summary>
public sealed class HostShellCommandExecutor : IShellCommandExecutor
{
    /// <summary>
    /// Limits count characters, not bytes: 33,554,432 here, 524,288 on Android.
    /// </summary>
    private const int MaxDesktopCapturedCharactersPerStream = 32 * 1024 * 1024;
    private const int MaxAndroidCapturedCharactersPerStream = 512 * 1024;
    /// <summary>
    /// These libc imports are called only on the Android cancellation path, to test for and signal
    /// the child's process group.
    /// </summary>
    [DllImport("libc", SetLastError = true)] private static extern int getpgid(int pid);
    [DllImport("libc", SetLastError = true)] private static extern int kill(int pid, int signal);
    /// <summary>
    /// The private constructor and static Instance give one shared object; it holds no state, so
    /// concurrent calls do not interfere.
    /// </summary>
    private HostShellCommandExecutor() { }
    public static HostShellCommandExecutor Instance { get; } = new();

    public Task<ShellCommandResult> ExecuteShellCommandAsync(string command, string workingDirectory, TimeSpan timeout, CancellationToken cancellationToken, Action<ProcessStartInfo>? configureProcess = null)
        => ExecuteAsync(BuildStartInfo(command, workingDirectory), timeout, cancellationToken, configureProcess);
    /// <summary>
    /// Each argument goes into ArgumentList as its own entry, so no shell parses it, and Arguments
    /// stays empty.
    /// </summary>
    public Task<ShellCommandResult> ExecuteCommandAsync(string executable, IReadOnlyList<string> arguments, string workingDirectory, TimeSpan timeout, CancellationToken cancellationToken, Action<ProcessStartInfo>? configureProcess = null)
    { var startInfo = NewRedirectedStartInfo(executable, workingDirectory); foreach (var argument in arguments) startInfo.ArgumentList.Add(argument); return ExecuteAsync(startInfo, timeout, cancellationToken, configureProcess); }
    /// <summary>
    /// Overrides the interface default so that output reaches the callback while the process runs.
    /// </summary>
    public Task<ShellCommandResult> ExecuteShellCommandStreamingAsync(string command, string workingDirectory, TimeSpan timeout, CancellationToken cancellationToken, Action<string, bool> output, Action<ProcessStartInfo>? configureProcess = null)
        => ExecuteAsync(BuildStartInfo(command, workingDirectory), timeout, cancellationToken, configureProcess, output);

    /// <summary>
    /// Takes the same lock as the writers, so a snapshot never observes a half-finished append.
    /// </summary>
    static string Snapshot(StringBuilder buffer) { lock (buffer) return buffer.ToString(); }

    private static async Task<ShellCommandResult> ExecuteOwnedWindowsShellAsync(ProcessStartInfo startInfo, TimeSpan timeout, CancellationToken cancellationToken, Action<string, bool>? output)
    {
        using var process = NativeProcessIsolation.NativeWindowsBoundedStdioProcess.StartOwnedShell(startInfo, cancellationToken);
        // Closing stdin means a child that reads input sees end of stream instead of waiting
        // forever.
        process.StandardInput.Close();
        var stdout = new StringBuilder(); var stderr = new StringBuilder();
        async Task Read(Stream stream, StringBuilder buffer, bool isStderr)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var chunk = new char[4096]; int read;
            // Reads ignore cancellation and end only when the pipe closes, which the kills below
            // bring about.
            while ((read = await reader.ReadAsync(chunk.AsMemory(), CancellationToken.None).ConfigureAwait(false)) > 0)
            {
                var value = new string(chunk, 0, read);
                // Example: with 33,554,000 characters held, remaining is 432, so only 432 of a
                // 4096-character chunk are kept; later chunks are dropped without any truncation
                // marker.
                lock (buffer) { var remaining = MaxDesktopCapturedCharactersPerStream - buffer.Length; if (remaining > 0) buffer.Append(value.AsSpan(0, Math.Min(remaining, read))); }
                // The callback receives the whole raw chunk even after capture has stopped.
                output?.Invoke(value, isStderr);
            }
        }
        // Both pipes are drained concurrently, so a child blocked writing to one pipe cannot stall
        // reading of the other.
        var readers = Task.WhenAll(Task.Run(() => Read(process.StandardOutput, stdout, false)), Task.Run(() => Read(process.StandardError, stderr, true)));
        // A separate timeout source lets the result tell a timeout apart from caller cancellation.
        using var hardTimeout = new CancellationTokenSource(timeout);
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, hardTimeout.Token);
        int exitCode;
        try
        {
            exitCode = await process.WaitForExitAsync(combined.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill();
            // The wait after the kill is limited to 5 seconds; if the process is still running,
            // WaitAsync throws TimeoutException.
            exitCode = await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }

        // Kill is called on every path, including after a normal exit, before the readers get at
        // most 5 seconds to finish.
        process.Kill();
        await readers.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        // Caller cancellation surfaces as an exception, whereas a pure timeout falls through to a
        // result.
        cancellationToken.ThrowIfCancellationRequested();
        return new ShellCommandResult(exitCode, Snapshot(stdout), Snapshot(stderr), hardTimeout.IsCancellationRequested, false);
    }

    private static async Task<ShellCommandResult> ExecuteAsync(ProcessStartInfo startInfo, TimeSpan timeout, CancellationToken cancellationToken, Action<ProcessStartInfo>? configureProcess, Action<string, bool>? output = null)
    {
        // Configuration runs first, so it can set Arguments and thereby choose the Windows
        // owned-shell path; on Android it sees the original FileName before the setsid rewrite.
        configureProcess?.Invoke(startInfo);
        cancellationToken.ThrowIfCancellationRequested();
        // Arguments is non-empty only for the cmd string built by BuildStartInfo or one set by
        // configureProcess, so ExecuteCommandAsync normally takes the Process path.
        if (OperatingSystem.IsWindows() && startInfo.Arguments.Length > 0)
            return await ExecuteOwnedWindowsShellAsync(startInfo, timeout, cancellationToken, output).ConfigureAwait(false);
        var androidTarget = AndroidTarget;
        if (androidTarget)
        {
            // Launch through setsid so the child can lead its own process group; whether it
            // actually does is checked after Start before the group is signalled.
            var command = startInfo.FileName; var args = startInfo.ArgumentList.ToArray(); startInfo.FileName = "/system/bin/setsid"; startInfo.ArgumentList.Clear(); startInfo.ArgumentList.Add(command); foreach (var arg in args) startInfo.ArgumentList.Add(arg);
            // On Android the timeout is never unbounded: zero or negative becomes 15 minutes, 20
            // minutes is cut to 15, and 2 minutes stays 2.
            timeout = timeout <= TimeSpan.Zero ? TimeSpan.FromMinutes(15) : TimeSpan.FromMilliseconds(Math.Min(timeout.TotalMilliseconds, TimeSpan.FromMinutes(15).TotalMilliseconds));
        }
        var stdout = new StringBuilder(); var stderr = new StringBuilder();
        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var outputLimit = androidTarget ? MaxAndroidCapturedCharactersPerStream : MaxDesktopCapturedCharactersPerStream;
        // Line reads strip terminators, so "\n" is added back for the callback; null Data marks
        // end of stream and is not forwarded.
        process.OutputDataReceived += (_, e) => { AppendBounded(stdout, e.Data, outputLimit); if (e.Data is not null) output?.Invoke(e.Data + "\n", false); };
        process.ErrorDataReceived += (_, e) => { AppendBounded(stderr, e.Data, outputLimit); if (e.Data is not null) output?.Invoke(e.Data + "\n", true); };
        // Handlers are attached before Start and reading begins right after it, so no early line
        // is lost.
        process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
        using var timeoutSource = new CancellationTokenSource(timeout);
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
        // The exception is captured so that it can be rethrown with its original stack after
        // cleanup has finished.
        ExceptionDispatchInfo? cancellation = null;
        try { await process.WaitForExitAsync(combined.Token).ConfigureAwait(false); }
        catch (OperationCanceledException exception) { cancellation = ExceptionDispatchInfo.Capture(exception); }
        if (cancellation is not null)
        {
            // The group is signalled only when the child's pid equals its group id, so a group
            // this process does not lead is never killed.
            if (androidTarget && getpgid(process.Id) == process.Id) kill(-process.Id, 9); // May fail for an Android setsid child; the parent kill still applies.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            // Reap processes that ignored the kill before reporting back.
            try { await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }
            // A timeout alone yields a result; only caller cancellation is propagated.
            if (cancellationToken.IsCancellationRequested) cancellation.Throw();
        }
        // A final one-second wait bounds the method; a process still alive here becomes an
        // InvalidOperationException instead of a hang.
        if (!process.WaitForExit(1000)) throw new InvalidOperationException("Shell process did not exit after termination.");
        return new ShellCommandResult(process.ExitCode, Snapshot(stdout), Snapshot(stderr), timeoutSource.IsCancellationRequested);
    }

    /// <summary>
    /// Example: with limit 524,288 and 524,000 held, a 1000-character line is cut to 288 characters
    /// plus a newline, which reaches the limit, so "[output truncated at 0.5 MiB]" is appended and
    /// every later line returns early.
    /// </summary>
    private static void AppendBounded(StringBuilder buffer, string? line, int limit)
    {
        // A null line is the end-of-stream signal from the Process events.
        if (line is null) return;
        lock (buffer)
        {
            if (buffer.Length >= limit) return;
            var remaining = limit - buffer.Length;
            buffer.AppendLine(line.Length <= remaining ? line : line[..remaining]);
            if (buffer.Length >= limit) buffer.AppendLine($"\n[output truncated at {limit / 1_048_576.0:0.##} MiB]");
        }
    }

    private static bool AndroidTarget => RuntimeHostPlatform.IsNativeAndroid;
    private static ProcessStartInfo BuildStartInfo(string command, string workingDirectory)
    {
        if (OperatingSystem.IsWindows())
            return new ProcessStartInfo { FileName = Environment.GetEnvironmentVariable("COMSPEC") ?? "cmd.exe", Arguments = "/c \"chcp 65001>nul & " + command + "\"", WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false), UseShellExecute = false, CreateNoWindow = true };
        var startInfo = NewRedirectedStartInfo(RuntimeHostPlatform.IsNativeAndroid ? "/system/bin/sh" : "/bin/sh", workingDirectory);
        // The command string is passed as the single argument after -c, so the shell does the
        // parsing.
        startInfo.ArgumentList.Add("-c"); startInfo.ArgumentList.Add(command);
        return startInfo;
    }
    /// <summary>
    /// Shared settings for both paths: redirected pipes, UTF-8 decoding without a BOM, no shell
    /// execute and no window.
    /// </summary>
    private static ProcessStartInfo NewRedirectedStartInfo(string executable, string workingDirectory) => new()
    { FileName = executable, WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false), UseShellExecute = false, CreateNoWindow = true };
}

/// <summary>
/// A plain data record with no logic; ExitCode is nullable, so readers must handle the case where
/// none is recorded.
/// </summary>
public sealed record BackgroundCommandSnapshot(string TaskId, string State, int? ExitCode, string Stdout, string Stderr);
