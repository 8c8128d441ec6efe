/*
 * Starts git directly with an argument list and no shell, reads stdout and stderr at the same time
 * as it waits for exit, and turns a non-zero exit into an exception whose message is git's stderr,
 * or stdout when stderr is blank.
 */
using System.Diagnostics;

namespace Dramenex.ServiceCatalog;

public sealed class ProcessGitCommandRunner : IGitCommandRunner
{
    /// <summary>
    /// Runs git with the given arguments. On cancellation the process tree is killed and the
    /// cancellation is rethrown; a non-zero exit code becomes an InvalidOperationException.
    /// </summary>
    public async Task RunAsync(IReadOnlyList<string> args, CancellationToken ct = default)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "git",
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each element as one argument, so paths and URLs containing spaces
        // need no quoting.
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start git.");
        try
        {
            // Both streams start draining before the wait, so git cannot block on a full output
            // pipe.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = process.StandardError.ReadToEndAsync(ct);

            try
            {
                await process.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                KillProcessTreeSafely(process);
                throw;
            }

            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);

            if (process.ExitCode != 0)
            {
                // Some git failures write only to stdout, so that is the fallback message.
                var message = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                throw new InvalidOperationException($"git {string.Join(' ', args)} failed: {message.Trim()}");
            }
        }
        finally
        {
            // Disposal runs on success, on failure and on cancellation alike.
            process.Dispose();
        }
    }

    private static void KillProcessTreeSafely(Process process)
    {
        try
        {
            // The process may exit between this check and Kill, which is why the exception below
            // is also caught.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // already gone
        }
    }
}
