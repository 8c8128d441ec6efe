/*
 * Keeps one child daemon running for each membership home found under the root's
 * machine-memberships directory. TryRunAsync polls DiscoverMembershipHomes on a fixed interval. On
 * each pass it stops children whose home has disappeared, marks clean exits as stopped, schedules
 * nonzero exits for a delayed restart, and launches every home that has no child, is not stopped
 * and is not waiting out a backoff. Each child is this same executable run as "daemon start", with
 * CreateStartInfo pointing DRAMENEX_HOME_DIR at that child's own home and passing the accountId
 * read from its membership.json. All tracking collections are locals of one call, and any child
 * still tracked when the loop ends is killed along with its process tree.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Dramenex.Cmd.Commands;

/// <summary>
/// Starts one fully isolated Auth V3 worker generation per materialized local membership while retaining
/// no process-wide <c>DRAMENEX_HOME_DIR</c> registry or shared daemon lifecycle.
/// </summary>
internal static class MachineMembershipDaemonSupervisor
{
    /// <summary>
    /// Set to "1" in every child's environment by CreateStartInfo.
    /// </summary>
    internal const string ChildRuntimeEnvironment = "DRAMENEX_MACHINE_MEMBERSHIP_RUNTIME";

    /// <summary>
    /// Holds a started process and the id used in log lines; the home path is the dictionary key
    /// and is not stored here.
    /// </summary>
    private sealed record ChildProcess(string MachineId, Process Process);

    private static readonly TimeSpan ReconcileInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Restarts are only checked on a poll, so a child that failed at 12:00:00 gets restartAt
    /// 12:00:10 and is started on the first poll at or after that time.
    /// </summary>
    private static readonly TimeSpan RestartBackoff = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Runs foreground Auth V3 worker processes, restarting failed workers after a backoff,
    /// until cancellation is requested or every worker was stopped on request.
    /// </summary>
    public static async Task<bool> TryRunAsync(string rootHome, CancellationToken cancellationToken)
    {
        // Returns false without starting anything when no home qualifies; true is returned once
        // the loop has run, however it ended.
        if (DiscoverMembershipHomes(rootHome).Count == 0)
        {
            return false;
        }

        // Maps each home path to its live child, while restartAfter holds the earliest retry time
        // for homes whose start or last run failed.
        var processes = new Dictionary<string, ChildProcess>(StringComparer.Ordinal);
        var restartAfter = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        // A child that exits 0 was stopped on request (daemon stop, the stop-daemon RPC); a child
        // that could not run exits 1.
        var stopped = new HashSet<string>(PathComparer);
        try
        {
            Console.WriteLine("Starting isolated Auth V3 machine-membership runtimes.");
            while (!cancellationToken.IsCancellationRequested)
            {
                // Discovery is repeated on every pass, so homes that are added, removed, or given
                // the repair-required marker are picked up within one interval.
                var homes = DiscoverMembershipHomes(rootHome).ToHashSet(PathComparer);

                // The keys are snapshotted with ToArray because entries are removed from processes
                // inside the loop.
                foreach (var stale in processes.Keys.Where(home => !homes.Contains(home)).ToArray())
                {
                    await StopAsync(processes[stale]).ConfigureAwait(false);
                    processes.Remove(stale);
                    restartAfter.Remove(stale);
                }

                foreach (var key in processes.Where(item => item.Value.Process.HasExited).Select(item => item.Key).ToArray())
                {
                    var child = processes[key];
                    processes.Remove(key);
                    if (child.Process.ExitCode == 0)
                    {
                        Console.WriteLine($"Machine membership {child.MachineId} stopped.");
                        // Nothing ever removes entries from stopped, so a home whose child exited
                        // 0 is not relaunched again during this call even though it stays present.
                        stopped.Add(key);
                        child.Process.Dispose();
                        continue;
                    }
                    Console.Error.WriteLine($"Machine membership {child.MachineId} exited with code {child.Process.ExitCode}; retrying after backoff.");
                    child.Process.Dispose();
                    restartAfter[key] = DateTimeOffset.UtcNow.Add(RestartBackoff);
                }

                foreach (var home in homes)
                {
                    if (processes.ContainsKey(home) || stopped.Contains(home))
                    {
                        continue;
                    }

                    // A home still inside its backoff window is skipped until a later poll.
                    if (restartAfter.TryGetValue(home, out var restartAt) && restartAt > DateTimeOffset.UtcNow)
                    {
                        continue;
                    }

                    // The id is read before the start attempt so both the success and the failure
                    // messages can name it; it falls back to the directory name.
                    var machineId = ReadMachineId(home);
                    try
                    {
                        // CreateStartInfo throws InvalidOperationException when the executable
                        // path, the entry assembly or the accountId is missing, and that case goes
                        // through the same backoff-and-retry path as a process that fails to
                        // start.
                        var process = Process.Start(CreateStartInfo(home)) ?? throw new InvalidOperationException("Child daemon process did not start.");
                        processes[home] = new ChildProcess(machineId, process);
                        restartAfter.Remove(home);
                        Console.WriteLine($"Started machine membership {machineId}.");
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                    {
                        restartAfter[home] = DateTimeOffset.UtcNow.Add(RestartBackoff);
                        Console.Error.WriteLine($"Could not start machine membership {machineId}: {ex.Message}");
                    }
                }

                // The loop ends on its own only when at least one home exists, every home has
                // stopped cleanly and no child is running; with zero homes it keeps polling.
                if (processes.Count == 0 && homes.Count > 0 && homes.All(stopped.Contains))
                {
                    break;
                }

                // A cancellation during the delay throws OperationCanceledException, which the
                // filtered catch below swallows.
                await Task.Delay(ReconcileInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs after cancellation, after the all-stopped break, or after an unexpected
            // exception, so no tracked child outlives this call.
            foreach (var child in processes.Values.ToArray())
            {
                await StopAsync(child).ConfigureAwait(false);
            }
        }

        return true;
    }

    /// <summary>
    /// Discovers immediate store descendants only. They must not be symlinks or Windows reparse points
    /// because membership homes and PGLite data must stay within the canonical store root.
    /// </summary>
    internal static IReadOnlyList<string> DiscoverMembershipHomes(string rootHome)
    {
        // The store is always the fixed machine-memberships subdirectory of the fully qualified
        // root.
        var store = Path.Combine(Path.GetFullPath(rootHome), "machine-memberships");
        if (!Directory.Exists(store))
        {
            return Array.Empty<string>();
        }

        // EnumerateDirectories is not recursive, so only direct children are considered; sorting
        // gives a stable start order.
        return Directory.EnumerateDirectories(store)
            .Where(IsMembershipHome)
            .Select(Path.GetFullPath)
            .OrderBy(home => home, PathComparer)
            .ToArray();
    }

    private static bool IsMembershipHome(string home)
    {
        try
        {
            // A home qualifies only if it is not a reparse point, has both membership.json and
            // access.key, and lacks the repair-required marker.
            return (File.GetAttributes(home) & FileAttributes.ReparsePoint) == 0 &&
                File.Exists(Path.Combine(home, "membership.json")) &&
                File.Exists(Path.Combine(home, "access.key")) &&
                !File.Exists(Path.Combine(home, "machine-membership-repair-required"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An entry that cannot be inspected is skipped instead of failing the whole discovery.
            return false;
        }
    }

    private static string ReadMachineId(string home) => ReadMembershipValue(home, "machineId") ?? Path.GetFileName(home);

    private static string? ReadMembershipValue(string home, string property)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(home, "membership.json")));
            // Only a non-blank string is returned; a missing file, invalid JSON, an absent
            // property or a non-string value all yield null.
            if (document.RootElement.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
            {
                return value.GetString()!;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }

        return null;
    }

    internal static ProcessStartInfo CreateStartInfo(string membershipHome)
    {
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("The current Dramenex executable path is unavailable.");
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        // When the host is the dotnet launcher, ProcessPath names dotnet itself, so the entry
        // assembly's .dll from the base directory must come first, giving "dotnet <name>.dll
        // daemon start".
        if (string.Equals(Path.GetFileNameWithoutExtension(executable), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var assemblyName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name;
            var assembly = string.IsNullOrWhiteSpace(assemblyName) ? null : Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll");
            if (string.IsNullOrWhiteSpace(assembly) || !File.Exists(assembly))
            {
                throw new InvalidOperationException("The Dramenex entry assembly path is unavailable.");
            }

            startInfo.ArgumentList.Add(assembly);
        }
        startInfo.ArgumentList.Add("daemon");
        startInfo.ArgumentList.Add("start");
        // Each child gets its own home directory through its own environment, so children share no
        // home state.
        startInfo.Environment["DRAMENEX_HOME_DIR"] = membershipHome;
        startInfo.Environment[ChildRuntimeEnvironment] = "1";
        // The account membership.json names is the child's trusted account binding.
        startInfo.Environment["Dramenex__MachineMembershipAccountId"] = ReadMembershipValue(membershipHome, "accountId")
            ?? throw new InvalidOperationException("membership.json names no account.");
        startInfo.Environment["Dramenex__DaemonLoopbackApiPort"] = "0";
        startInfo.Environment["Dramenex__ScreenServerEnabled"] = "false";
        return startInfo;
    }

    private static async Task StopAsync(ChildProcess child)
    {
        try
        {
            // An InvalidOperationException from these Process calls is ignored, and the finally
            // block still disposes the handle.
            if (!child.Process.HasExited)
            {
                // Killing the entire tree keeps processes the child spawned from outliving it.
                child.Process.Kill(entireProcessTree: true);
                await child.Process.WaitForExitAsync().ConfigureAwait(false);
            }
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            child.Process.Dispose();
        }
    }

    /// <summary>
    /// Paths are compared case-insensitively on Windows so the same home cannot be tracked twice
    /// under different casing.
    /// </summary>
    private static StringComparer PathComparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
}
