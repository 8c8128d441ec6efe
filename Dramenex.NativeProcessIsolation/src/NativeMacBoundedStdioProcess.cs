/*
 * Starts an executable on macOS through posix_spawn. The child's standard input, output and error
 * are wired to three pipes, and the child is placed in a new process group. StartCore builds the
 * pipes and spawn settings, closes the child's pipe ends in the parent, and hands the parent ends
 * to the instance as FileStreams. Afterwards the instance reaps the child by polling waitpid,
 * counts live group members through proc_listpids, and signals the whole group on Kill. The
 * streams, the cached exit code and the disposed flag are guarded by one lock object.
 */
namespace Dramenex.NativeProcessIsolation;

using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>Native macOS launcher with a fixed standard-I/O contract and process-group termination.</summary>
public sealed class NativeMacBoundedStdioProcess : INativeBoundedStdioProcess
{
    /// <summary>
    /// Buffer size for each parent-side FileStream wrapping a pipe end.
    /// </summary>
    private const int PipeBufferBytes = 64 * 1024;
    private const int SigKill = 9;
    /// <summary>
    /// Type selector passed to proc_listpids, with the process group id as its typeinfo argument.
    /// </summary>
    private const uint ProcPgrpOnly = 2;
    /// <summary>
    /// Options value passed to waitpid; WaitForExit treats a zero result as "still running" and
    /// sleeps before polling again.
    /// </summary>
    private const int WNohang = 1;
    private static readonly TimeSpan ScopeEmptyPollInterval = TimeSpan.FromMilliseconds(50);
    private Stream? _standardInput;
    private Stream? _standardOutput;
    private Stream? _standardError;
    /// <summary>
    /// Holds the first exit code reported by WaitForExitAsync, so later calls return it without
    /// waiting again.
    /// </summary>
    private int? _observedExitCode;
    /// <summary>
    /// Always equal to the child's pid, because the child leads its own group.
    /// </summary>
    private int _processGroupId;
    private bool _disposed;
    private readonly object _sync = new();

    private NativeMacBoundedStdioProcess(
        int processId,
        int processGroupId,
        Stream standardInput,
        Stream standardOutput,
        Stream standardError)
    {
        ProcessId = processId;
        _processGroupId = processGroupId;
        _standardInput = standardInput;
        _standardOutput = standardOutput;
        _standardError = standardError;
    }
    public Stream StandardInput => GetStream(_standardInput);
    public Stream StandardOutput => GetStream(_standardOutput);
    public Stream StandardError => GetStream(_standardError);
    public int ProcessId { get; }
    public int ProcessGroupId => _processGroupId;
    /// <summary>
    /// Checks the range of memoryLimitBytes first, then forwards it to StartCore. StartCore raises
    /// PlatformNotSupportedException for any non-null limit. As a result, an out-of-range limit
    /// surfaces as ArgumentOutOfRangeException and an in-range limit surfaces as
    /// PlatformNotSupportedException.
    /// </summary>
    public static NativeMacBoundedStdioProcess Start(string executablePath,
        IReadOnlyList<string> arguments, string workingDirectory,
        IReadOnlyDictionary<string, string> environment, long memoryLimitBytes,
        CancellationToken cancellationToken = default)
        => StartCore(executablePath, arguments, workingDirectory, environment,
            ValidateMemoryLimit(memoryLimitBytes), cancellationToken);

    /// <summary>
    /// Reuses a ProcessStartInfo's file name, argument list, working directory and environment,
    /// with no memory limit. Entries whose value is null are dropped from the environment. An empty
    /// WorkingDirectory fails the whitespace check in StartCore.
    /// </summary>
    public static NativeMacBoundedStdioProcess StartOwnedShell(
        ProcessStartInfo startInfo, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        return StartCore(startInfo.FileName, startInfo.ArgumentList.ToArray(),
            startInfo.WorkingDirectory,
            startInfo.Environment
                .Where(pair => pair.Value is not null)
                .ToDictionary(pair => pair.Key, pair => pair.Value!),
            null, cancellationToken);
    }

    /// <summary>
    /// Creates three pipes and records spawn file actions so the child sees them as descriptors 0,
    /// 1 and 2. It asks for a new process group, spawns the child, then keeps only the parent ends.
    /// On any exception, the outer finally closes every descriptor still marked open (not -1).
    /// </summary>
    private static NativeMacBoundedStdioProcess StartCore(string executablePath,
        IReadOnlyList<string> arguments, string workingDirectory,
        IReadOnlyDictionary<string, string> environment,
        long? memoryLimitBytes, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("Bounded native process launch is available only on macOS.");
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentNullException.ThrowIfNull(environment);
        cancellationToken.ThrowIfCancellationRequested();
        // This check runs after the argument checks but before any file-system check or pipe is
        // created.
        if (memoryLimitBytes is not null)
        {
            throw new PlatformNotSupportedException("native_mac_aggregate_memory_limit_unavailable");
        }
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException("Executable not found.", executablePath);
        }
        if (!Directory.Exists(workingDirectory))
        {
            throw new DirectoryNotFoundException("Working directory does not exist: " + workingDirectory);
        }

        // Each array receives a read end at index 0 and a write end at index 1 from pipe. A value
        // of -1 marks a descriptor that is closed or whose ownership has moved elsewhere.
        var childStdin = new[] { -1, -1 };
        var childStdout = new[] { -1, -1 };
        var childStderr = new[] { -1, -1 };
        Stream? standardInput = null;
        Stream? standardOutput = null;
        Stream? standardError = null;
        var spawnSucceeded = false;
        var pid = 0;
        try
        {
            if (NativeMethods.pipe(childStdin) != 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "Failed to create stdin pipe.");
            }
            if (NativeMethods.pipe(childStdout) != 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "Failed to create stdout pipe.");
            }
            if (NativeMethods.pipe(childStderr) != 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "Failed to create stderr pipe.");
            }
            cancellationToken.ThrowIfCancellationRequested();

            var fileActions = IntPtr.Zero;
            var attrs = IntPtr.Zero;
            try
            {
                ThrowIfPosixSpawnSetupFailed(
                    NativeMethods.posix_spawn_file_actions_init(out fileActions),
                    "Failed to initialize spawn file actions.");
                // The child reads stdin from the pipe's read end. The parent's write end is closed
                // in the child; otherwise the child would keep its own stdin pipe open and never
                // see end of file after the parent closes its end.
                ThrowIfPosixSpawnSetupFailed(
                    NativeMethods.posix_spawn_file_actions_adddup2(fileActions, childStdin[0], 0),
                    "Failed to configure child stdin.");
                ThrowIfPosixSpawnSetupFailed(
                    NativeMethods.posix_spawn_file_actions_addclose(fileActions, childStdin[1]),
                    "Failed to close the parent stdin endpoint in the child.");
                // Stdout and stderr mirror stdin: the child writes to index 1 and closes the
                // parent's read end at index 0.
                ThrowIfPosixSpawnSetupFailed(
                    NativeMethods.posix_spawn_file_actions_adddup2(fileActions, childStdout[1], 1),
                    "Failed to configure child stdout.");
                ThrowIfPosixSpawnSetupFailed(
                    NativeMethods.posix_spawn_file_actions_addclose(fileActions, childStdout[0]),
                    "Failed to close the parent stdout endpoint in the child.");
                ThrowIfPosixSpawnSetupFailed(
                    NativeMethods.posix_spawn_file_actions_adddup2(fileActions, childStderr[1], 2),
                    "Failed to configure child stderr.");
                ThrowIfPosixSpawnSetupFailed(
                    NativeMethods.posix_spawn_file_actions_addclose(fileActions, childStderr[0]),
                    "Failed to close the parent stderr endpoint in the child.");

                ThrowIfPosixSpawnSetupFailed(NativeMethods.posix_spawnattr_init(out attrs), "Failed to initialize spawn attributes.");
                const short posixSpawnSetpgroup = NativeMethods.POSIX_SPAWN_SETPGROUP;
                // Setting the process-group flag together with a group id of 0 puts the child in a
                // new group whose id equals its pid. That is why the constructor receives pid
                // twice, and why Kill can signal the group as a whole.
                ThrowIfPosixSpawnSetupFailed(
                    NativeMethods.posix_spawnattr_setflags(attrs, posixSpawnSetpgroup),
                    "Failed to configure child process-group attributes.");
                ThrowIfPosixSpawnSetupFailed(
                    NativeMethods.posix_spawnattr_setpgroup(attrs, 0),
                    "Failed to configure child process-group identity.");

                // argv starts with the executable path as the program name and must end with a
                // null entry.
                var argvList = new List<string> { executablePath };
                argvList.AddRange(arguments);
                var argv = argvList.Append(null!).ToArray();
                // The child environment is exactly the supplied pairs, formatted as KEY=VALUE and
                // terminated by null; nothing is inherited beyond them.
                var envp = environment.Select(kv => kv.Key + "=" + kv.Value).Append(null!).ToArray();

                cancellationToken.ThrowIfCancellationRequested();
                var spawnResult = NativeMethods.posix_spawn(out pid, executablePath,
                    fileActions, attrs, argv, envp);
                if (spawnResult != 0)
                {
                    // posix_spawn returns its error number directly rather than through errno, so
                    // the result is used as the Win32Exception code.
                    throw new Win32Exception(spawnResult, $"posix_spawn failed with error code {spawnResult}");
                }
                spawnSucceeded = true;
            }
            finally
            {
                if (fileActions != IntPtr.Zero) NativeMethods.posix_spawn_file_actions_destroy(ref fileActions);
                if (attrs != IntPtr.Zero) NativeMethods.posix_spawnattr_destroy(ref attrs);
            }

            // The parent must close the child's ends. If it kept a write end of the stdout or
            // stderr pipe open, reads on StandardOutput and StandardError would never reach end of
            // file after the child exits.
            NativeMethods.close(childStdin[0]);
            childStdin[0] = -1;
            NativeMethods.close(childStdout[1]);
            childStdout[1] = -1;
            NativeMethods.close(childStderr[1]);
            childStderr[1] = -1;

            // After each wrap, the descriptor slot is reset to -1. The SafeFileHandle now owns the
            // descriptor, so the outer finally must not close it a second time.
            standardInput = new FileStream(new SafeFileHandle(childStdin[1], ownsHandle: true), FileAccess.Write, PipeBufferBytes);
            childStdin[1] = -1;
            standardOutput = new FileStream(new SafeFileHandle(childStdout[0], ownsHandle: true), FileAccess.Read, PipeBufferBytes);
            childStdout[0] = -1;
            standardError = new FileStream(new SafeFileHandle(childStderr[0], ownsHandle: true), FileAccess.Read, PipeBufferBytes);
            childStderr[0] = -1;
            return new NativeMacBoundedStdioProcess(pid, pid, standardInput, standardOutput, standardError);
        }
        finally
        {
            // pid holds a value only once posix_spawn has written it. This sends SIGKILL to a
            // child whose pid was recorded while spawnSucceeded is still false.
            if (!spawnSucceeded && pid > 0)
            {
                NativeMethods.kill(pid, SigKill);
            }
            if (childStdin[0] >= 0)
            {
                NativeMethods.close(childStdin[0]);
            }
            if (childStdin[1] >= 0)
            {
                NativeMethods.close(childStdin[1]);
            }
            if (childStdout[0] >= 0)
            {
                NativeMethods.close(childStdout[0]);
            }
            if (childStdout[1] >= 0)
            {
                NativeMethods.close(childStdout[1]);
            }
            if (childStderr[0] >= 0)
            {
                NativeMethods.close(childStderr[0]);
            }
            if (childStderr[1] >= 0)
            {
                NativeMethods.close(childStderr[1]);
            }
            // Streams are disposed only when the spawn did not succeed. After success, the
            // returned instance owns them.
            if (!spawnSucceeded)
            {
                standardInput?.Dispose();
                standardOutput?.Dispose();
                standardError?.Dispose();
            }
        }
    }

    /// <summary>
    /// The first caller polls waitpid on a thread-pool thread while holding no lock, then caches
    /// the result. Cancellation comes only from the token that WaitForExit checks between polls.
    /// Task.Run is given no token, so a cancelled wait surfaces as OperationCanceledException from
    /// inside the delegate.
    /// </summary>
    public async Task<int> WaitForExitAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            if (_observedExitCode is { } observed)
            {
                return observed;
            }
        }

        var exitCode = await Task.Run(() => WaitForExit(ProcessId, cancellationToken),
            CancellationToken.None).ConfigureAwait(false);
        lock (_sync)
        {
            _observedExitCode = exitCode;
            return exitCode;
        }
    }

    /// <summary>
    /// Returns the number of still-active processes in the private process group.
    /// </summary>
    public int GetActiveScopeProcessCount()
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            if (!OperatingSystem.IsMacOS())
            {
                throw new PlatformNotSupportedException("proc_listpids is available only on macOS.");
            }
            var pids = new int[256];
            var byteSize = pids.Length * 4;
            var written = NativeMethods.proc_listpids(
                ProcPgrpOnly, (uint)_processGroupId, pids, byteSize);
            if (written < 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(),
                    "proc_listpids failed to query process group.");
            }
            if (written == 0)
            {
                return 0;
            }
            var count = written / 4;
            var active = 0;
            for (var i = 0; i < count; i++)
            {
                var pid = pids[i];
                if (pid <= 0)
                {
                    continue;
                }
                if (NativeMethods.kill(pid, 0) == 0)
                {
                    active++;
                }
            }
            return active;
        }
    }

    /// <summary>Polls until the private process group is provably empty or the bounded wait times out.</summary>
    public async Task<bool> WaitForScopeEmptyAsync(TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        if (timeout < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout),
                "Scope-empty wait must be bounded by a non-negative timeout.");
        }

        var elapsed = Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The token is checked again after the count because the count call itself ignores
            // cancellation.
            var activeCount = GetActiveScopeProcessCount();
            cancellationToken.ThrowIfCancellationRequested();
            if (activeCount == 0)
            {
                return true;
            }

            var remaining = timeout - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                return false;
            }

            var delay = remaining < ScopeEmptyPollInterval
                ? remaining
                : ScopeEmptyPollInterval;
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A negative pid passed to kill targets every process in that group, so children the process
    /// spawned in the same group are killed too. The single-process branch is used only when no
    /// group id is set.
    /// </summary>
    public void Kill()
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            if (_processGroupId > 0)
            {
                NativeMethods.kill(-_processGroupId, SigKill);
            }
            else if (ProcessId > 0)
            {
                NativeMethods.kill(ProcessId, SigKill);
            }
        }
    }

    /// <summary>
    /// Dispose only releases the three streams. It neither signals nor reaps the child, so killing
    /// and waiting are separate steps. Repeated calls return early.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _standardInput?.Dispose();
            _standardOutput?.Dispose();
            _standardError?.Dispose();
            _standardInput = null;
            _standardOutput = null;
            _standardError = null;
        }
    }

    /// <summary>
    /// Returns the exit status for a normal exit, or 128 plus the signal number when a signal ended
    /// the child; SIGKILL, for example, gives 137. Any other reaped status is returned raw. If
    /// waitpid fails with error 10, the method reports 0; any other failure throws.
    /// </summary>
    private static int WaitForExit(int pid, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var waitResult = NativeMethods.waitpid(pid, out var status, WNohang);
            if (waitResult == pid)
            {
                if (NativeMethods.WIFEXITED(status))
                {
                    return NativeMethods.WEXITSTATUS(status);
                }
                if (NativeMethods.WIFSIGNALED(status))
                {
                    return 128 + NativeMethods.WTERMSIG(status);
                }
                return status;
            }
            if (waitResult < 0)
            {
                var error = Marshal.GetLastPInvokeError();
                if (error == 10)
                {
                    return 0;
                }
                throw new Win32Exception(error, "waitpid failed.");
            }
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Accepts limits from 64 MiB to 256 GiB inclusive. The upper constant uses a long literal so
    /// the multiplication does not overflow int.
    /// </summary>
    private static long ValidateMemoryLimit(long memoryLimitBytes)
    {
        const long minMemoryLimitBytes = 64 * 1024 * 1024;
        const long maxMemoryLimitBytes = 256L * 1024 * 1024 * 1024;
        if (memoryLimitBytes < minMemoryLimitBytes || memoryLimitBytes > maxMemoryLimitBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(memoryLimitBytes),
                $"Memory limit {memoryLimitBytes} bytes is outside allowed range [{minMemoryLimitBytes}, {maxMemoryLimitBytes}].");
        }
        return memoryLimitBytes;
    }

    /// <summary>
    /// The posix_spawn setup calls return an error number rather than setting errno, so that value
    /// is used directly as the exception code.
    /// </summary>
    private static void ThrowIfPosixSpawnSetupFailed(int errorCode, string message)
    {
        if (errorCode != 0)
        {
            throw new Win32Exception(errorCode, message);
        }
    }

    /// <summary>
    /// Each stream property reads its field and passes it here. A disposed instance, or a stream
    /// cleared by Dispose, raises ObjectDisposedException.
    /// </summary>
    private Stream GetStream(Stream? stream)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            return stream ?? throw new ObjectDisposedException(nameof(NativeMacBoundedStdioProcess));
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NativeMacBoundedStdioProcess));
        }
    }

    private static class NativeMethods
    {
        private const string LibSystem = "libc";
        private const string LibProc = "libproc";
        public const short POSIX_SPAWN_SETPGROUP = 0x0002;

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int pipe(int[] fildes);

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int close(int fd);

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int kill(int pid, int sig);

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int waitpid(int pid, out int status, int options);

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int posix_spawn_file_actions_init(out IntPtr file_actions);

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int posix_spawn_file_actions_destroy(ref IntPtr file_actions);

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int posix_spawn_file_actions_adddup2(IntPtr file_actions, int filedes, int newfiledes);

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int posix_spawn_file_actions_addclose(IntPtr file_actions, int filedes);

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int posix_spawnattr_init(out IntPtr attrp);

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int posix_spawnattr_destroy(ref IntPtr attrp);

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int posix_spawnattr_setflags(IntPtr attrp, short flags);

        [DllImport(LibSystem, SetLastError = true)]
        public static extern int posix_spawnattr_setpgroup(IntPtr attrp, int pgroup);

        [DllImport(LibSystem, SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern int posix_spawn(out int pid, string path,
            IntPtr file_actions, IntPtr attrp,
            [In] string[] argv, [In] string[] envp);

        [DllImport(LibProc, SetLastError = true)]
        public static extern int proc_listpids(uint type, uint typeinfo,
            [Out] int[] buffer, int buffersize);

        /// <summary>
        /// These helpers decode a wait status. The low 7 bits hold the terminating signal, or 0 for
        /// a normal exit, and bits 8 to 15 hold the exit code. For example, status 0x0100 means a
        /// normal exit with code 1, and status 9 means the child was ended by signal 9.
        /// </summary>
        public static bool WIFEXITED(int status) => (status & 0x7f) == 0;
        public static int WEXITSTATUS(int status) => (status >> 8) & 0xff;
        public static bool WIFSIGNALED(int status) => ((status & 0x7f) != 0) && (((status & 0x7f) + 1) >> 1) > 0;
        public static int WTERMSIG(int status) => status & 0x7f;
    }
}
