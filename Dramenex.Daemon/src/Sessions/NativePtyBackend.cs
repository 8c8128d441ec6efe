/*
 * Chooses and starts a native pseudo-terminal backend for shell sessions. Windows goes to
 * WindowsConPtyBackend. Linux and macOS wrap the shell in /usr/bin/script, and Android runs a
 * launcher named by DRAMENEX_PTY_EXECUTABLE. Availability is decided by starting the shell through
 * the backend with a command that prints a marker, then checking that the marker appears and the
 * process exits with code 0. The result is cached for three seconds per platform, launcher, shell
 * and working directory. The nested Unix backend owns the launcher process, serializes writes to
 * its stdin, and on Android frames input and resize messages through AndroidPtyProtocol.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

internal static class NativePtyBackend
{
    /// <summary>
    /// Text the probe command prints; ReadUntilMarkerAsync searches the PTY output for it.
    /// </summary>
    private const string ProbeMarker = "DRAMENEX_NATIVE_PTY_PROBE_OK";

    /// <summary>
    /// The cache key is built from the same inputs the probe uses, so a changed SHELL, COMSPEC,
    /// launcher variable or current directory forces a fresh probe instead of reusing an answer for
    /// different settings.
    /// </summary>
    internal static bool IsAvailable()
    {
        var platform = ResolveTarget();
        var launcher = platform == "android" ? Environment.GetEnvironmentVariable("DRAMENEX_PTY_EXECUTABLE") : null;
        var shell = platform == "windows"
            ? Environment.GetEnvironmentVariable("COMSPEC") ?? "cmd.exe"
            : platform == "android"
                ? Environment.GetEnvironmentVariable("SHELL") ?? "/system/bin/sh"
                : Environment.GetEnvironmentVariable("SHELL") ?? "/bin/sh";
        var cwd = Environment.CurrentDirectory;
        var key = new ProbeKey(platform, launcher, shell, cwd);
        // The probe runs inside the lock, so concurrent callers run at most one probe at a time
        // and the others wait up to the probe timeout.
        lock (AvailabilityCacheLock)
        {
            var now = Environment.TickCount64;
            // TickCount64 counts monotonic milliseconds, so wall-clock changes do not affect
            // expiry; a result stored with ExpiresAtTick 13000 is reused by a call at tick 12999
            // but not at 13000.
            if (CachedProbeKey == key && CachedProbeResult.ExpiresAtTick > now)
            {
                return CachedProbeResult.Available;
            }

            var available = IsAvailable(platform, launcher, (selectedPlatform, selectedLauncher) =>
                TryOperationalProbe(selectedPlatform, selectedLauncher, shell, cwd));
            CachedProbeKey = key;
            // Expiry is taken from a fresh tick after the probe, so the 3-second lifetime starts
            // when the probe finishes; negative results are cached the same way as positive ones.
            CachedProbeResult = new ProbeResult(
                available,
                Environment.TickCount64 + (long)AvailabilityCacheTtl.TotalMilliseconds);
            return available;
        }
    }

    /// <summary>
    /// Android needs a non-blank launcher, which is passed to the probe; Windows probes with a null
    /// launcher; Linux and macOS pass /usr/bin/script. Any other platform returns false without
    /// calling the probe.
    /// </summary>
    internal static bool IsAvailable(
        string platform,
        string? packagedLauncher,
        Func<string, string?, bool> operationalProbe)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(operationalProbe);

        if (platform == "android")
        {
            return !string.IsNullOrWhiteSpace(packagedLauncher) &&
                   operationalProbe(platform, packagedLauncher);
        }

        return platform is "windows" or "linux" or "macos" &&
               operationalProbe(platform, platform is "linux" or "macos" ? "/usr/bin/script" : null);
    }

    /// <summary>
    /// Unlike IsAvailable, this does not probe first; problems surface as exceptions, such as
    /// FileNotFoundException for a missing launcher or PlatformNotSupportedException when the
    /// target is "unknown".
    /// </summary>
    public static IPtyBackend Start(
        string shell,
        IReadOnlyList<string> args,
        string cwd,
        int cols,
        int rows,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(cwd);
        ArgumentNullException.ThrowIfNull(logger);

        var target = ResolveTarget();
        if (target == "windows")
        {
            return WindowsConPtyBackend.Start(shell, args, cwd, cols, rows, logger);
        }

        if (target is "android" or "linux" or "macos")
        {
            return UnixPtyBackend.Start(target, shell, args, cwd, cols, rows, logger);
        }

        throw new PlatformNotSupportedException(
            "Native PTY sessions require Windows ConPTY or a supported Unix PTY launcher.");
    }

    /// <summary>
    /// Maps the runtime OS to "windows", "macos", "linux" or "unknown" and then lets the native
    /// Android flag override that name.
    /// </summary>
    private static string ResolveTarget()
    {
        return SelectBackendTarget(
            OperatingSystem.IsWindows()
                ? "windows"
                : OperatingSystem.IsMacOS()
                    ? "macos"
                    : OperatingSystem.IsLinux()
                        ? "linux"
                        : "unknown",
            Dramenex.Wire.RuntimeHostPlatform.IsNativeAndroid);
    }

    internal static string SelectBackendTarget(string operatingSystem, bool isNativeAndroid)
    {
        // The Android flag takes precedence over whatever OS name was passed; otherwise the name
        // is returned unchanged.
        if (isNativeAndroid)
        {
            return "android";
        }

        return operatingSystem;
    }

    private static bool TryOperationalProbe(string platform, string? packagedLauncher, string shell, string cwd)
    {
        IPtyBackend? process = null;
        try
        {
            // The Unix command exits with 71 unless both stdin and stdout are terminals, so a
            // launcher that only wires up pipes fails the probe even if the shell itself runs.
            var probeArgs = new[]
            {
                platform == "windows"
                    ? new[] { "/d", "/s", "/c", "mode con && echo " + ProbeMarker }
                    : new[] { "-c", "if test -t 0 && test -t 1; then printf " + QuotePosix(ProbeMarker) + "; else exit 71; fi" }
            }[0];
            // The probe uses a fixed 80x24 size and a null logger; Android with a blank launcher,
            // or any unknown platform, yields null and therefore false.
            process = platform switch
            {
                "windows" => WindowsConPtyBackend.Start(shell, probeArgs, cwd, 80, 24, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance),
                "android" when !string.IsNullOrWhiteSpace(packagedLauncher) => UnixPtyBackend.Start(platform, shell, probeArgs, cwd, 80, 24, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance, packagedLauncher),
                "linux" or "macos" => UnixPtyBackend.Start(platform, shell, probeArgs, cwd, 80, 24, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance),
                _ => null
            };
            if (process is null)
            {
                return false;
            }

            // One 2-second window bounds both the output read and the exit wait; reading starts
            // first so the output pipe is drained while the process runs.
            using var probeWindow = new CancellationTokenSource(ProbeTimeout);
            var markerTask = ReadUntilMarkerAsync(process.Output, ProbeMarker, probeWindow.Token);
            process.WaitForExitAsync(probeWindow.Token).GetAwaiter().GetResult();
            // Both conditions are required: the marker must have been seen and the exit code must
            // be 0.
            return markerTask.GetAwaiter().GetResult() && process.ExitCode == 0;
        }
        catch
        {
            // Any exception, including the cancellation raised when the window lapses, leads to a
            // best-effort kill before reporting unavailable; errors from the kill itself are
            // swallowed.
            try { process?.KillAsync("probe-timeout", CancellationToken.None).GetAwaiter().GetResult(); } catch { }
            return false;
        }
        finally
        {
            // Disposal runs on every path and also kills a process that is still running.
            try { process?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Captures up to 4096 bytes and re-decodes everything captured after each read, so a marker
    /// split across reads is still found. For example, reads "DRAMENEX_NAT" then "IVE_PTY_PROBE_OK"
    /// match on the second read. End of stream or a full 4096-byte capture returns false, and
    /// cancellation throws.
    /// </summary>
    private static async Task<bool> ReadUntilMarkerAsync(
        Stream output,
        string marker,
        CancellationToken ct)
    {
        var bytes = new byte[1024];
        using var captured = new MemoryStream();
        while (captured.Length < 4096)
        {
            var read = await output.ReadAsync(bytes, ct).ConfigureAwait(false);
            if (read <= 0)
            {
                return false;
            }

            // With 4000 bytes already captured and a 1024-byte read, only 96 bytes are kept, which
            // fills the cap and ends the loop after this check.
            var retained = (int)Math.Min(read, 4096 - captured.Length);
            captured.Write(bytes, 0, retained);
            // GetBuffer avoids a copy, but its array can be longer than the written data, so the
            // decode is limited to captured.Length.
            if (Encoding.UTF8.GetString(captured.GetBuffer(), 0, (int)captured.Length).Contains(marker, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '"'"' (close,
    /// double-quoted quote, reopen); for example, it's becomes 'it'"'"'s'.
    /// </summary>
    private static string QuotePosix(string value) => "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";

    internal static ProcessStartInfo CreateUnixScriptStartInfo(
        string script,
        string shell,
        IReadOnlyList<string> args,
        string cwd,
        int cols,
        int rows,
        bool isMacOS)
    {
        var startInfo = new ProcessStartInfo(script)
        {
            WorkingDirectory = cwd,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = false,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // On macOS, script takes the command as trailing arguments after -q and the /dev/null
        // typescript file, and cols and rows are not applied on this path.
        if (isMacOS)
        {
            startInfo.ArgumentList.Add("-q");
            startInfo.ArgumentList.Add("/dev/null");
            startInfo.ArgumentList.Add(shell);
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            return startInfo;
        }

        // This string is run by a shell, so the shell and each argument are POSIX-quoted. Sizes
        // are clamped to at least 1: cols 0, rows 40 and shell /bin/bash give "stty cols 1 rows 40
        // 2>/dev/null || true; exec '/bin/bash'". A failing stty is ignored, and exec replaces the
        // wrapper shell with the target.
        var command = new StringBuilder()
            .Append("stty cols ")
            .Append(Math.Max(1, cols).ToString(CultureInfo.InvariantCulture))
            .Append(" rows ")
            .Append(Math.Max(1, rows).ToString(CultureInfo.InvariantCulture))
            .Append(" 2>/dev/null || true; exec ")
            .Append(QuotePosix(shell));
        foreach (var arg in args)
        {
            command.Append(' ').Append(QuotePosix(arg));
        }

        startInfo.ArgumentList.Add("--quiet");
        // --return makes script exit with the child's status, which the probe's exit-code check
        // depends on; --flush pushes output out after each write, and /dev/null discards the
        // typescript copy.
        startInfo.ArgumentList.Add("--return");
        startInfo.ArgumentList.Add("--flush");
        startInfo.ArgumentList.Add("--command");
        startInfo.ArgumentList.Add(command.ToString());
        startInfo.ArgumentList.Add("/dev/null");
        return startInfo;
    }

    /// <summary>
    /// Arguments to the Android launcher are "--stdio-v1", the clamped cols and rows as
    /// invariant-culture integers, then the shell and its arguments unquoted; for example, cols 120
    /// and rows 0 give "--stdio-v1", "120", "1".
    /// </summary>
    internal static ProcessStartInfo CreateAndroidPtyStartInfo(
        string launcher,
        string shell,
        IReadOnlyList<string> args,
        string cwd,
        int cols,
        int rows)
    {
        var startInfo = new ProcessStartInfo(launcher)
        {
            WorkingDirectory = cwd,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = false,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        startInfo.ArgumentList.Add("--stdio-v1");
        startInfo.ArgumentList.Add(Math.Max(1, cols).ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add(Math.Max(1, rows).ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add(shell);
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        return startInfo;
    }

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan AvailabilityCacheTtl = TimeSpan.FromSeconds(3);
    private static readonly object AvailabilityCacheLock = new();
    /// <summary>
    /// CachedProbeKey is null until the first probe, so the first comparison always misses; both
    /// cache fields are only touched under AvailabilityCacheLock.
    /// </summary>
    private static ProbeKey? CachedProbeKey;
    private static ProbeResult CachedProbeResult;

    /// <summary>
    /// Record-struct value equality over all four fields is what the == comparison in IsAvailable
    /// relies on.
    /// </summary>
    private readonly record struct ProbeKey(
        string Platform,
        string? Launcher,
        string Shell,
        string WorkingDirectory);

    private readonly record struct ProbeResult(bool Available, long ExpiresAtTick);

    /// <summary>
    /// Wraps a launcher process whose stdin and stdout carry terminal traffic; _framedInput is true
    /// only for Android, where input and resize go through AndroidPtyProtocol frames.
    /// </summary>
    private sealed class UnixPtyBackend : IPtyBackend, IDisposable
    {
        private readonly bool _framedInput;
        private readonly Process _process;
        /// <summary>
        /// The Lazy starts the process wait once and shares that task, while each caller applies
        /// its own token through WaitAsync.
        /// </summary>
        private readonly Lazy<Task> _waitTask;
        /// <summary>
        /// Serializes stdin writes so input chunks and resize frames never interleave; it is shared
        /// by the async WriteAsync and the blocking Resize.
        /// </summary>
        private readonly SemaphoreSlim _stdinGate = new(1, 1);
        private bool _disposed;

        private UnixPtyBackend(Process process, bool framedInput)
        {
            _framedInput = framedInput;
            _process = process;
            _waitTask = new Lazy<Task>(
                () => _process.WaitForExitAsync(default),
                LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public int? Pid
        {
            get
            {
                // Any exception from reading the process id becomes null.
                try { return _process.Id; } catch { return null; }
            }
        }

        public int? ExitCode
        {
            get
            {
                // Null while the process is running or when the state cannot be read.
                try { return _process.HasExited ? _process.ExitCode : null; } catch { return null; }
            }
        }

        public Stream Output => _process.StandardOutput.BaseStream;

        public static UnixPtyBackend Start(
            string platform,
            string shell,
            IReadOnlyList<string> args,
            string cwd,
            int cols,
            int rows,
            ILogger logger,
            string? launcherOverride = null)
        {
            var isAndroid = platform == "android";
            // On Android an explicit override, which the probe supplies, wins over the environment
            // variable; the other Unix platforms always use /usr/bin/script.
            var script = isAndroid
                ? launcherOverride ?? Environment.GetEnvironmentVariable("DRAMENEX_PTY_EXECUTABLE")
                : "/usr/bin/script";
            if (string.IsNullOrWhiteSpace(script) || !File.Exists(script))
            {
                throw new FileNotFoundException(
                    isAndroid
                        ? "Interactive terminals require the bundled Android PTY launcher."
                        : "Interactive terminals require the operating system 'script' utility.",
                    script);
            }

            var startInfo = isAndroid
                ? NativePtyBackend.CreateAndroidPtyStartInfo(script, shell, args, cwd, cols, rows)
                : NativePtyBackend.CreateUnixScriptStartInfo(
                    script,
                    shell,
                    args,
                    cwd,
                    cols,
                    rows,
                    platform == "macos");

            // If Start throws or returns false, the Process is disposed before the exception
            // propagates; on success the returned backend owns it.
            var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            try
            {
                if (!process.Start())
                {
                    throw new InvalidOperationException("PTY launcher failed to start");
                }
            }
            catch
            {
                process.Dispose();
                throw;
            }

            logger.LogDebug("PTY launcher started pid {Pid} for shell {Shell}.", process.Id, shell);
            return new UnixPtyBackend(process, isAndroid);
        }

        public async Task WriteAsync(string data, CancellationToken ct)
        {
            // Android wraps the text in a protocol frame, and elsewhere raw UTF-8 bytes go
            // straight to the terminal; the flush after every write makes keystrokes reach the PTY
            // at once.
            var bytes = _framedInput ? AndroidPtyProtocol.Input(data) : Encoding.UTF8.GetBytes(data);
            await _stdinGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _process.StandardInput.BaseStream.WriteAsync(bytes, ct).ConfigureAwait(false);
                await _process.StandardInput.BaseStream.FlushAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _stdinGate.Release();
            }
        }

        public void Resize(int cols, int rows)
        {
            // Only the Android launcher receives resize frames; the script path has no channel for
            // size changes after start, so the call does nothing there.
            if (!_framedInput)
            {
                return;
            }

            var bytes = AndroidPtyProtocol.Resize(cols, rows);
            _stdinGate.Wait();
            try
            {
                _process.StandardInput.BaseStream.Write(bytes);
                _process.StandardInput.BaseStream.Flush();
            }
            finally
            {
                _stdinGate.Release();
            }
        }

        public Task WaitForExitAsync(CancellationToken ct) => _waitTask.Value.WaitAsync(ct);
        /// <summary>
        /// SIGINT is sent as a Ctrl-C byte (0x03) on terminal input, as a terminal would. A 700 ms
        /// timeout falls through to a hard kill, while an IOException on stdin returns at once.
        /// Every other signal name kills the whole process tree and then waits up to 2 seconds,
        /// ignoring errors.
        /// </summary>
        public async Task KillAsync(string signal, CancellationToken ct)
        {
            if (string.Equals(signal, "SIGINT", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    await WriteAsync("\u0003", ct).ConfigureAwait(false);
                    // The underlying wait uses CancellationToken.None, so only the 700 ms timeout
                    // or ct ends it; cancellation through ct propagates to the caller.
                    await WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromMilliseconds(700), ct).ConfigureAwait(false);
                    return;
                }
                catch (TimeoutException)
                {
                }
                catch (IOException)
                {
                    return;
                }
            }

            try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch { }
            try { await WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); } catch { }
        }

        public void Dispose()
        {
            // Repeated calls return early; the first call kills a still-running process tree and
            // then releases the Process, ignoring errors from either step.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch { }
            try { _process.Dispose(); } catch { }
        }
    }
}
