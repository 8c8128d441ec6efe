using System.Diagnostics;

namespace Dramenex.NativeProcessIsolation;

/// <summary>
/// Linux launcher: runs the command inside a transient systemd user scope (systemd-run --scope),
/// which holds the memory and process fan-out limits, with piped stdin, stdout and stderr.
/// systemd-run execs the command in place, so the started pid is the command's pid.
/// </summary>
public sealed class NativeLinuxBoundedStdioProcess : INativeBoundedStdioProcess
{
    private static readonly TimeSpan ScopeEmptyPollInterval = TimeSpan.FromMilliseconds(50);
    private readonly Process _process;
    private readonly string _unitName;
    private readonly object _sync = new();
    private string? _cgroupDirectory;
    private bool _disposed;

    private NativeLinuxBoundedStdioProcess(Process process, string unitName)
    {
        _process = process;
        _unitName = unitName;
        ProcessId = process.Id;
    }

    public Stream StandardInput => Live().StandardInput.BaseStream;
    public Stream StandardOutput => Live().StandardOutput.BaseStream;
    public Stream StandardError => Live().StandardError.BaseStream;
    public int ProcessId { get; }

    internal static NativeLinuxBoundedStdioProcess Start(
        string executablePath,
        string[] arguments,
        string workingDirectory,
        Dictionary<string, string> environment,
        long memoryLimitBytes,
        int processLimit,
        CancellationToken cancellationToken)
    {
        var systemdRun = FindSystemdRun()
            ?? throw new PlatformNotSupportedException("native_bounded_stdio_systemd_run_unavailable");
        var unitName = $"dramenex-bounded-{Guid.NewGuid():N}";
        var startInfo = new ProcessStartInfo(systemdRun)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workingDirectory,
        };
        foreach (var argument in new[]
                 {
                     "--user", "--scope", "--quiet", "--collect", $"--unit={unitName}",
                     "-p", $"MemoryMax={memoryLimitBytes}", "-p", "MemorySwapMax=0",
                     "-p", $"TasksMax={processLimit}", "--", executablePath,
                 })
        {
            startInfo.ArgumentList.Add(argument);
        }
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);

        // The child sees only the caller's environment; systemd-run also needs the way to the
        // user manager, which is passed on unless the caller set it.
        startInfo.Environment.Clear();
        foreach (var item in environment)
            startInfo.Environment[item.Key] = item.Value;
        foreach (var name in new[] { "XDG_RUNTIME_DIR", "DBUS_SESSION_BUS_ADDRESS" })
        {
            if (!environment.ContainsKey(name) && Environment.GetEnvironmentVariable(name) is { } value)
                startInfo.Environment[name] = value;
        }

        cancellationToken.ThrowIfCancellationRequested();
        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("native_bounded_stdio_start_failed");
        return new NativeLinuxBoundedStdioProcess(process, unitName);
    }

    /// <summary>
    /// What the readiness of this host depends on: the systemd-run found, the user manager it
    /// reaches, and the effective user.
    /// </summary>
    internal static string CaptureLaunchReadinessContextFingerprint() => string.Join(
        '\n',
        FindSystemdRun() ?? "",
        Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? "",
        Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS") ?? "",
        NativeLinuxInterop.Geteuid().ToString(System.Globalization.CultureInfo.InvariantCulture));

    private static string? FindSystemdRun()
    {
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':'))
        {
            if (!Path.IsPathFullyQualified(directory))
                continue;
            var candidate = Path.Combine(directory, "systemd-run");
            if (File.Exists(candidate))
                return candidate;
        }
        return null;
    }

    public async Task<int> WaitForExitAsync(CancellationToken cancellationToken = default)
    {
        var process = Live();
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return process.ExitCode;
    }

    /// <summary>
    /// Counts the processes of the unit's cgroup once it is known (found through the command's
    /// own cgroup while it runs); until then the command and its descendants.
    /// </summary>
    public int GetActiveScopeProcessCount()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _cgroupDirectory ??= FindUnitCgroup();
            if (_cgroupDirectory is not null && File.Exists(Path.Combine(_cgroupDirectory, "cgroup.procs")))
                return File.ReadAllLines(Path.Combine(_cgroupDirectory, "cgroup.procs"))
                    .Count(line => line.Length > 0);
            return CountProcessTree();
        }
    }

    public async Task<bool> WaitForScopeEmptyAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        if (timeout < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout), "Scope-empty wait must be bounded by a non-negative timeout.");
        var elapsed = Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (GetActiveScopeProcessCount() == 0)
                return true;
            var remaining = timeout - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero)
                return false;
            await Task.Delay(remaining < ScopeEmptyPollInterval ? remaining : ScopeEmptyPollInterval, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public void Kill()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _cgroupDirectory ??= FindUnitCgroup();
            var cgroupKill = _cgroupDirectory is null ? null : Path.Combine(_cgroupDirectory, "cgroup.kill");
            if (cgroupKill is not null && File.Exists(cgroupKill))
                File.WriteAllText(cgroupKill, "1");
            try
            {
                _process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // The command has already exited.
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
        }
        _process.Dispose();
    }

    private Process Live()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _process;
        }
    }

    private string? FindUnitCgroup()
    {
        try
        {
            foreach (var line in File.ReadAllLines($"/proc/{ProcessId}/cgroup"))
            {
                if (line.StartsWith("0::", StringComparison.Ordinal) && line.EndsWith($"/{_unitName}.scope", StringComparison.Ordinal))
                    return "/sys/fs/cgroup" + line[3..];
            }
        }
        catch (IOException)
        {
        }
        return null;
    }

    /// <summary>Counts the command, while it is not yet reaped, and every live descendant.</summary>
    private int CountProcessTree()
    {
        var parents = new Dictionary<int, int>();
        foreach (var directory in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(directory), out var pid))
                continue;
            string stat;
            try
            {
                stat = File.ReadAllText(Path.Combine(directory, "stat"));
            }
            catch (IOException)
            {
                continue;
            }
            // Fields after the command name: state, ppid, ...; a zombie no longer runs.
            var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            if (fields[0] != "Z" && int.TryParse(fields[1], out var parent))
                parents[pid] = parent;
        }

        var count = 0;
        foreach (var pid in parents.Keys)
        {
            for (var current = pid; current > 1 && parents.TryGetValue(current, out var parent); current = parent)
            {
                if (current == ProcessId)
                {
                    count++;
                    break;
                }
            }
        }
        return count;
    }
}
