/*
 * Two one-shot schedule probes for the watch loop, each reporting Running on every poll until its
 * due time passes. The command probe then runs its shell command once and awaits it within the
 * clamped timeout. It turns the exit code or timeout into a Succeeded or Failed poll with a capped
 * text summary. The reminder probe simply succeeds with its summary.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Dramenex.CodeAgent.Tools;

namespace Dramenex.CodeAgent.Watch;

public sealed class ScheduledCommandProbe : IWatchProbe
{
    private const int SummaryLimit = 2_000;
    /// <summary>
    /// Stays 0 until a due poll claims the run; it is set atomically to 1 and this class never
    /// resets it.
    /// </summary>
    private int _started;

    public ScheduledCommandProbe(DateTimeOffset dueAt, string workingDirectory, string command, int timeoutMs = 60_000)
    {
        DueAt = dueAt;
        WorkingDirectory = workingDirectory;
        Command = command.Trim();
        // The timeout is clamped to 1 to 1,800 seconds: 500 becomes 1,000 and 3,600,000 becomes
        // 1,800,000.
        TimeoutMs = Math.Clamp(timeoutMs, 1_000, 1_800_000);
    }

    public DateTimeOffset DueAt { get; }
    public string WorkingDirectory { get; }
    public string Command { get; }
    public int TimeoutMs { get; }
    public string Kind => "scheduled-command";
    public string Title => "Dramenex /schedule job";

    public async Task<WatchPoll> PollAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (DateTimeOffset.UtcNow < DueAt)
        {
            return new WatchPoll(WatchState.Running, $"Scheduled for {DueAt:O}.");
        }

        // Only the poll that flips the flag from 0 to 1 starts the process; every other poll that
        // reaches here, concurrent or later, reports Running.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
        {
            return new WatchPoll(WatchState.Running, "Scheduled command is already running.");
        }

        var run = await ProcessExec
            .RunAsync(BuildShell(Command, WorkingDirectory), TimeoutMs, ct, maxCapturedCharactersPerStream: 4 * 1024 * 1024)
            .ConfigureAwait(false);
        var summary = BuildSummary(run);
        // A timeout fails the job whatever the exit code field holds.
        if (run.TimedOut)
        {
            return new WatchPoll(WatchState.Failed, summary);
        }

        return new WatchPoll(run.ExitCode == 0 ? WatchState.Succeeded : WatchState.Failed, summary);
    }

    private string BuildSummary(ProcessRunResult run)
    {
        var status = run.TimedOut
            ? $"Timed out after {TimeoutMs}ms"
            : $"Exit code: {run.ExitCode}";
        var sb = new StringBuilder();
        sb.AppendLine(status);
        sb.AppendLine($"Command: {Command}");
        AppendSection(sb, "stdout", run.Stdout);
        AppendSection(sb, "stderr", run.Stderr);
        var text = sb.ToString().TrimEnd();
        // For example, a 2,500-character summary keeps its first 2,000 characters, with trailing
        // whitespace trimmed, followed by "[truncated 500 chars]".
        return text.Length <= SummaryLimit
            ? text
            : string.Concat(
                text[..SummaryLimit].TrimEnd(),
                $"\n[truncated {text.Length - SummaryLimit} chars]");
    }

    private static void AppendSection(StringBuilder sb, string name, string value)
    {
        // A blank stream adds no section header.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        sb.AppendLine($"--- {name} ---");
        sb.AppendLine(value.TrimEnd());
    }

    private static ProcessStartInfo BuildShell(string command, string workingDirectory)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Switching the console code page to 65001, which is UTF-8, makes the output match the
            // UTF-8 decoders set below. The command text is passed inside the /c quotes as one
            // string.
            var comspec = Environment.GetEnvironmentVariable("COMSPEC") ?? "cmd.exe";
            return new ProcessStartInfo
            {
                FileName = comspec,
                Arguments = "/c \"chcp 65001>nul & " + command + "\"",
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false),
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }

        // ArgumentList passes the command to sh -c as a single argument, with no extra quoting.
        return new ProcessStartInfo
        {
            FileName = "/bin/sh",
            ArgumentList = { "-c", command },
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
            UseShellExecute = false,
            CreateNoWindow = true
        };
    }
}

public sealed class ScheduledReminderProbe : IWatchProbe
{
    public ScheduledReminderProbe(DateTimeOffset dueAt, string title, string summary)
    {
        DueAt = dueAt;
        // A blank title or summary falls back to default text; otherwise the value is trimmed.
        Title = string.IsNullOrWhiteSpace(title) ? "Dramenex /schedule" : title.Trim();
        Summary = string.IsNullOrWhiteSpace(summary) ? "Scheduled reminder is due." : summary.Trim();
    }

    public DateTimeOffset DueAt { get; }
    public string Kind => "scheduled-reminder";
    public string Title { get; }
    public string Summary { get; }

    public Task<WatchPoll> PollAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Returns Succeeded on every poll at or after the due time, since there is no run-once
        // flag here.
        if (DateTimeOffset.UtcNow >= DueAt)
        {
            return Task.FromResult(new WatchPoll(WatchState.Succeeded, Summary));
        }

        return Task.FromResult(new WatchPoll(WatchState.Running, $"Scheduled for {DueAt:O}."));
    }
}
