/*
 * Runs on Linux as a watcher that ties a payload process and its descendants to the life of an
 * owner process and a control connection. Run validates the arguments, pins the owner with a pidfd
 * and its start time, and resolves its own cgroup v2 directory by a descriptor-relative walk. It
 * then checks memory.max and pids.max and opens cgroup.kill before starting anything. It connects
 * to the owner's socket, starts the payload and sends a handshake frame. It then loops: watching
 * the pidfd, reading one-byte owner commands and reporting the payload's exit. It exits with the
 * payload's code only after the owner sends 'A' and this watcher is the last process left in the
 * cgroup; otherwise it writes to cgroup.kill.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.NativeProcessIsolation.OwnerWatch;

/// <summary>
/// Holds all logic as static members; methods share no mutable state and pass descriptors and
/// handles created in Run.
/// </summary>
internal static class Program
{
    /// <summary>
    /// args[0] must equal this exactly, or Run returns 72 before opening anything.
    /// </summary>
    private const string Prefix = "--dramenex-owner-watch-v1";
    /// <summary>
    /// Upper bound for cgroup pseudo-file text; ReadPseudoFile reads one byte past it so that
    /// larger content can be detected.
    /// </summary>
    private const int MaximumCgroupTextBytes = 4096;
    /// <summary>
    /// Used both as the pidfd wait and as the sleep after it, so an idle loop pass takes roughly
    /// twice this long.
    /// </summary>
    private const int PollIntervalMilliseconds = 50;
    /// <summary>
    /// RequireCgroup2 compares this against the first four bytes that fstatfs writes, read
    /// little-endian.
    /// </summary>
    private const int Cgroup2SuperMagic = unchecked((int)0x63677270);
    /// <summary>
    /// open(2) flag values combined by the callers; every open and openat call here includes
    /// OpenNoFollow, so a symbolic link ends a walk with an error.
    /// </summary>
    private const int OpenReadOnly = 0;
    private const int OpenWriteOnly = 1;
    private const int OpenDirectory = 0x10000;
    private const int OpenNoFollow = 0x20000;
    private const int OpenCloseOnExec = 0x80000;
    private const int OpenNonBlock = 0x800;
    /// <summary>
    /// Event bits for poll; WaitForSignal treats readable, error and hangup on the pidfd alike as
    /// the owner being gone.
    /// </summary>
    private const short PollInput = 0x0001;
    private const short PollError = 0x0008;
    private const short PollHangup = 0x0010;
    /// <summary>
    /// EINTR, the only poll error that WaitForSignal retries.
    /// </summary>
    private const int InterruptedErrno = 4;
    private const long PidfdOpenSyscall = 434;
    /// <summary>
    /// Four-byte tags that open each frame written to the control socket: handshake 40 bytes,
    /// payload exit 12, failure 12.
    /// </summary>
    private static readonly byte[] HandshakeMagic = "GBW1"u8.ToArray();
    private static readonly byte[] PayloadExitMagic = "GBE1"u8.ToArray();
    private static readonly byte[] FailureMagic = "GBF1"u8.ToArray();

    /// <summary>
    /// Declared with the argument shape of pidfd_open (pid, flags); SetLastError lets OpenPidFd
    /// read errno afterwards.
    /// </summary>
    [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
    private static extern long Syscall(long number, int pid, uint flags);

    [DllImport("libc", EntryPoint = "poll", SetLastError = true)]
    private static extern int Poll(ref PollFd descriptors, nuint count, int timeoutMilliseconds);

    [DllImport("libc", EntryPoint = "open", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern int Open(string path, int flags, uint mode);
    /// <summary>
    /// Resolves one name relative to a directory descriptor; OpenAt is the only caller.
    /// </summary>
    [DllImport("libc", EntryPoint = "openat", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern int OpenAtNative(int directory, string path, int flags, uint mode);
    [DllImport("libc", EntryPoint = "close", SetLastError = true)]
    private static extern int CloseNative(int descriptor);
    /// <summary>
    /// Fills the caller's 256-byte buffer with a struct statfs for RequireCgroup2.
    /// </summary>
    [DllImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
    private static extern int FStatFs(int descriptor, [Out] byte[] buffer);
    [DllImport("libc", EntryPoint = "write", SetLastError = true)]
    private static extern long Write(int descriptor, byte[] buffer, nuint count);

    /// <summary>
    /// Returns 70 off Linux and 71 for any non-fatal exception that escapes Run, including the
    /// AggregateException from a failed cleanup.
    /// </summary>
    private static int Main(string[] args)
    {
        if (!OperatingSystem.IsLinux())
        {
            return 70;
        }
        try
        {
            return Run(args);
        }
        catch (Exception error) when (error is not (OutOfMemoryException or StackOverflowException or AccessViolationException))
        {
            return 71;
        }
    }

    /// <summary>
    /// Expects args as: prefix, owner pid, owner start ticks, unit name, socket name, token, memory
    /// bytes, task limit, "--", payload executable, then payload arguments from index 10 on.
    /// </summary>
    private static int Run(string[] args)
    {
        if (args.Length < 10 || args[0] != Prefix || args[8] != "--")
        {
            return 72;
        }
        // NumberStyles.None rejects signs, whitespace and separators, so "+5" or " 5" fail; every
        // number must also be positive.
        if (!int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid) ||
            pid <= 0 ||
            !ulong.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out var startTicks) ||
            startTicks == 0 ||
            !TryRequireUnitName(args[3], out var unitName) ||
            !TryRequireSocketName(args[4], out var socketName) ||
            !TryRequireToken(args[5], out var token) ||
            !long.TryParse(args[6], NumberStyles.None, CultureInfo.InvariantCulture, out var expectedMemoryBytes) ||
            expectedMemoryBytes <= 0 ||
            !int.TryParse(args[7], NumberStyles.None, CultureInfo.InvariantCulture, out var expectedTasks) ||
            expectedTasks <= 0 ||
            !Path.IsPathFullyQualified(args[9]) ||
            args[9].Contains('\0'))
        {
            return 73;
        }

        // The pidfd is opened before the start time is compared. If the pid was reused before
        // pidfd_open, the comparison fails; once the pidfd is open, it stays bound to that one
        // process.
        var pidfdValue = OpenPidFd(pid);
        if (pidfdValue < 0)
        {
            return 74;
        }
        using var pidfd = new SafeFileHandle((IntPtr)pidfdValue, ownsHandle: true);
        // A mismatch such as 123456 expected against 123999 read from proc returns 75.
        if (!TryReadProcessStartTicks(pid, out var observedStartTicks) || observedStartTicks != startTicks)
        {
            return 75;
        }

        // Throws IOException on any identity or filesystem mismatch, which Main turns into 71
        // without a kill, since nothing has been started yet.
        using var cgroup = OpenCurrentCgroup(unitName);
        // A limit of "max" does not parse as a number, so an unlimited cgroup returns 76.
        if (!VerifyCgroupLimits(cgroup.Descriptor, expectedMemoryBytes, expectedTasks))
        {
            return 76;
        }
        // Opened before the payload exists, so a later kill needs only a write and no path lookup.
        using var cgroupKill = OpenCgroupKill(cgroup.Descriptor);
        Socket? control = null;
        Process? payload = null;
        // Gates the failure frame, so the owner never receives one before it has the handshake.
        var handshakeSent = false;
        // Set by TryReceiveOwnerCommand on the first 'A' byte; a second 'A' ends the watch.
        var ownerAdopted = false;
        // Every checked operation has a stable ordinal that is reported in
        // the failure frame.
        var phase = 1;
        try
        {
            phase = 1;
            control = ConnectControl(socketName);
            phase = 2;
            // As a child process, the payload starts in the watcher's cgroup, so cgroup.kill
            // covers it and its descendants.
            payload = StartPayload(args[9], args.AsSpan(10).ToArray());
            phase = 3;
            // The handshake carries the token and the payload pid, so the owner can match the
            // payload-exit frame that follows.
            SendHandshake(control, token, payload.Id);
            handshakeSent = true;

            int? payloadExitCode = null;
            while (true)
            {
                phase = 4;
                // Parent process death is checked before any owner-control read.
                if (IsSignaled(pidfd))
                {
                    // The watcher lives in this same cgroup, so the kill write targets it as well
                    // and the return code may not be observed.
                    KillWholeCgroup(cgroupKill);
                    return 77;
                }
                phase = 5;
                // True means end the watch: peer closed, a receive failed, or an unknown or
                // repeated command arrived; all of these return 78.
                if (TryReceiveOwnerCommand(control, ref ownerAdopted))
                {
                    KillWholeCgroup(cgroupKill);
                    return 78;
                }
                if (payloadExitCode is null)
                {
                    phase = 6;
                    // payloadExitCode latches, so the exit frame is sent only once.
                    if (payload.HasExited)
                    {
                        payloadExitCode = payload.ExitCode;
                        phase = 7;
                        SendPayloadExit(control, payload.Id, payloadExitCode.Value);
                    }
                }
                // After the payload exits, the loop keeps waiting while any of its descendants
                // remain in the cgroup or the owner has not adopted. Exit codes outside 0..255 are
                // clamped, e.g. 300 gives 255 and -1 gives 0.
                if (payloadExitCode is not null)
                {
                    phase = 8;
                    if (ownerAdopted && ContainsOnlyThisProcess(cgroup.Descriptor))
                    {
                        // Successful only once the owner adopted the operation and
                        // this watcher is the last process in the exact cgroup.
                        return Math.Clamp(payloadExitCode.Value, 0, 255);
                    }
                }
                // The pidfd wait reuses phase 4, so a failure there reports the same ordinal as
                // the earlier check.
                phase = 4;
                // Blocks up to PollIntervalMilliseconds for owner death and returns 79 if it
                // occurs.
                if (WaitForSignal(pidfd, PollIntervalMilliseconds))
                {
                    KillWholeCgroup(cgroupKill);
                    return 79;
                }
                Thread.Sleep(PollIntervalMilliseconds);
            }
        }
        catch (Exception error)
        {
            // The failure frame is attempted before the kill, because the kill write also targets
            // this watcher.
            try
            {
                // Only a non-fatal exception is reduced to an enumerated
                // category.  OutOfMemory, StackOverflow and AccessViolation
                // retain their original failure.
                if (handshakeSent && control is not null &&
                    error is not (OutOfMemoryException or StackOverflowException or AccessViolationException))
                {
                    TrySendFailure(control, phase, ClassifyFailure(error));
                }
            }
            finally
            {
                // Runs whether or not the frame was sent.
                try
                {
                    KillWholeCgroup(cgroupKill);
                }
                catch (Exception cleanupError)
                    when (cleanupError is not (OutOfMemoryException or StackOverflowException or AccessViolationException))
                {
                    // A fatal original error is rethrown with its stack intact; otherwise both
                    // errors travel together to Main, which returns 71.
                    if (error is OutOfMemoryException or StackOverflowException or AccessViolationException)
                    {
                        ExceptionDispatchInfo.Capture(error).Throw();
                    }
                    throw new AggregateException(
                        "owner_watch_failure_and_exact_cgroup_kill_failed",
                        error,
                        cleanupError);
                }
            }
            // Reached only when the kill succeeded; the original error goes on to Main.
            throw;
        }
        finally
        {
            // Disposal runs on every exit path, including the successful return.
            payload?.Dispose();
            control?.Dispose();
        }
    }

    /// <summary>
    /// Derived types come before their bases: UnauthorizedAccessException is not an IOException,
    /// ObjectDisposedException falls under InvalidOperationException as 5, and
    /// ArgumentOutOfRangeException as 6.
    /// </summary>
    private static int ClassifyFailure(Exception error) =>
        error switch
        {
            TimeoutException => 1,
            SocketException => 2,
            UnauthorizedAccessException => 4,
            IOException => 3,
            InvalidOperationException => 5,
            ArgumentException => 6,
            _ => 255,
        };

    /// <summary>
    /// Frame layout is magic at bytes 0-3, phase at 4-7 and category at 8-11, little-endian; a
    /// zero-byte send ends quietly with a partial frame.
    /// </summary>
    private static void TrySendFailure(Socket control, int phase, int category)
    {
        try
        {
            var frame = new byte[12];
            FailureMagic.CopyTo(frame, 0);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), phase);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(8), category);
            var offset = 0;
            while (offset < frame.Length)
            {
                var sent = control.Send(frame, offset, frame.Length - offset, SocketFlags.None);
                if (sent <= 0)
                {
                    return;
                }
                offset += sent;
            }
        }
        catch (Exception error)
            when (error is not (OutOfMemoryException or StackOverflowException or AccessViolationException))
        {
            // Connection loss is tolerated; the caller still kills the
            // exact cgroup.
        }
    }

    /// <summary>
    /// Accepts exactly prefix, 32 lowercase hex digits, then ".service"; the required length is 23
    /// + 32 + 8 = 63.
    /// </summary>
    private static bool TryRequireUnitName(string value, out string unitName)
    {
        unitName = null!;
        if (value.Length != "dramenex-bounded-stdio-".Length + 32 + ".service".Length ||
            !value.StartsWith("dramenex-bounded-stdio-", StringComparison.Ordinal) ||
            !value.EndsWith(".service", StringComparison.Ordinal))
        {
            return false;
        }
        var digest = value["dramenex-bounded-stdio-".Length..^".service".Length];
        var hexLower = "0123456789abcdef";
        // Uppercase hex fails here, so only one spelling of a digest is accepted.
        if (digest.Length != 32 ||
            digest.AsSpan().ContainsAnyExcept(hexLower.AsSpan()))
        {
            return false;
        }
        unitName = value;
        return true;
    }

    /// <summary>
    /// Same rule as the unit name but without the suffix, so the length is 23 + 32 = 55.
    /// </summary>
    private static bool TryRequireSocketName(string value, out string socketName)
    {
        socketName = null!;
        if (value.Length != "dramenex-bounded-stdio-".Length + 32 ||
            !value.StartsWith("dramenex-bounded-stdio-", StringComparison.Ordinal))
        {
            return false;
        }
        var digest = value["dramenex-bounded-stdio-".Length..];
        var hexLower = "0123456789abcdef";
        if (digest.Length != 32 ||
            digest.AsSpan().ContainsAnyExcept(hexLower.AsSpan()))
        {
            return false;
        }
        socketName = value;
        return true;
    }

    /// <summary>
    /// Accepts only 64 uppercase hex characters, which decode to the 32 bytes placed at offset 4 of
    /// the handshake.
    /// </summary>
    private static bool TryRequireToken(string value, out byte[] token)
    {
        token = null!;
        var hexUpper = "0123456789ABCDEF";
        if (value.Length != 64 ||
            value.AsSpan().ContainsAnyExcept(hexUpper.AsSpan()))
        {
            return false;
        }
        try
        {
            token = Convert.FromHexString(value);
            return token.Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns a descriptor, or -1 for any error other than ENOSYS, such as a pid that no longer
    /// exists; Run maps -1 to 74.
    /// </summary>
    private static int OpenPidFd(int pid)
    {
        var result = Syscall(PidfdOpenSyscall, pid, 0);
        if (result < 0)
        {
            // A kernel without pidfd_open must not fall back to pid polling.
            return Marshal.GetLastPInvokeError() == 38 // ENOSYS on Linux.
                ? throw new PlatformNotSupportedException("owner_watch_pidfd_unavailable")
                : -1;
        }
        return checked((int)result);
    }

    /// <summary>
    /// Returns false for a missing, zombie, oversized or malformed record. It returns true only for
    /// a nonzero start time.
    /// </summary>
    private static bool TryReadProcessStartTicks(int pid, out ulong startTicks)
    {
        startTicks = 0;
        try
        {
            using var stream = new FileStream(
                $"/proc/{pid.ToString(CultureInfo.InvariantCulture)}/stat",
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 512,
                FileOptions.None);
            // A proc stat record is one bounded line; an oversized, unreadable
            // or vanished record is treated as absent.
            var buffer = new byte[4097];
            var total = 0;
            // Reads until end of file or until the 4097-byte buffer is full.
            while (total < buffer.Length)
            {
                var read = stream.Read(buffer, total, buffer.Length - total);
                if (read == 0)
                {
                    break;
                }
                total += read;
            }
            // A full buffer means the record is at least 4097 bytes, so it is rejected rather than
            // cut short.
            if (total == buffer.Length)
            {
                return false;
            }
            // Invalid UTF-8 throws instead of returning false, since only IO and access exceptions
            // are caught here.
            var text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(buffer, 0, total).TrimEnd('\n');
            // The command name can hold spaces and ')', so the last ')' marks its end; in "42 (a)
            // b) S 1 ..." the rest begins at "S".
            var commandEnd = text.LastIndexOf(')');
            if (commandEnd < 0 || commandEnd + 2 >= text.Length)
            {
                return false;
            }
            var fields = text[(commandEnd + 2)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // fields[0] is the one-letter state; at least 20 fields are needed so that index 19
            // exists.
            if (fields.Length <= 19 || fields[0].Length != 1 || fields[0][0] == 'Z')
            {
                return false;
            }
            // proc stat field start=field 22; relative index is 19.
            return ulong.TryParse(fields[19], NumberStyles.None, CultureInfo.InvariantCulture, out startTicks) && startTicks != 0;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns a descriptor for this process's own cgroup v2 directory. It is reached by opening
    /// each path component relative to the last, never by a path string.
    /// </summary>
    private static AnchoredCgroup OpenCurrentCgroup(string expectedUnitName)
    {
        var lines = File.ReadAllLines("/proc/self/cgroup");
        string? unified = null;
        foreach (var line in lines)
        {
            // Only the unified "0::/" line counts; v1 hierarchy lines are ignored.
            if (line.StartsWith("0::/", StringComparison.Ordinal))
            {
                // Two unified hierarchy claims would make kill authority depend
                // on line order.  Reject the process instead of choosing one.
                if (unified is not null)
                {
                    throw new IOException("owner_watch_cgroup_identity_ambiguous");
                }
                // Drops "0::/", leaving a relative path such as "a.slice/<unit>", which is walked
                // under /sys/fs/cgroup.
                unified = line[4..];
            }
        }
        // Requiring "/" before the unit name means the unit must sit below at least one parent
        // cgroup; empty parts reject "//" and a trailing slash.
        if (string.IsNullOrWhiteSpace(unified) ||
            !unified.EndsWith("/" + expectedUnitName, StringComparison.Ordinal) ||
            unified.Split('/').Any(part => part.Length == 0 || part is "." or ".."))
        {
            throw new IOException("owner_watch_cgroup_identity_mismatch");
        }
        var root = OpenAbsoluteDirectory("/sys/fs/cgroup");
        try
        {
            RequireCgroup2(root);
            var current = root;
            var openedComponent = false;
            // Every level is opened with OpenNoFollow and checked again as cgroup2, so no link or
            // other mount can be crossed.
            foreach (var part in unified.Split('/'))
            {
                var next = OpenAt(current, part, OpenDirectory | OpenNoFollow | OpenCloseOnExec);
                if (next < 0)
                {
                    throw new IOException("owner_watch_cgroup_component_open_failed");
                }
                // The root is skipped here because the finally closes it; openedComponent keeps it
                // from being closed twice.
                if (openedComponent)
                {
                    Close(current);
                }
                current = next;
                openedComponent = true;
                RequireCgroup2(current);
            }
            // The returned wrapper owns the final descriptor and closes it on Dispose.
            return new AnchoredCgroup(current, ownsDescriptor: true);
        }
        finally
        {
            Close(root);
        }
    }

    /// <summary>
    /// Walks from "/" one component at a time, closing each directory after the next is opened; on
    /// failure the current descriptor is closed and the error rethrown.
    /// </summary>
    private static int OpenAbsoluteDirectory(string path)
    {
        var descriptor = Open("/", OpenDirectory | OpenNoFollow | OpenCloseOnExec, 0);
        if (descriptor < 0)
        {
            throw new IOException("owner_watch_root_open_failed");
        }
        try
        {
            foreach (var component in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var next = OpenAt(descriptor, component, OpenDirectory | OpenNoFollow | OpenCloseOnExec);
                if (next < 0)
                {
                    throw new IOException("owner_watch_path_open_failed");
                }
                Close(descriptor);
                descriptor = next;
            }
            return descriptor;
        }
        catch
        {
            Close(descriptor);
            throw;
        }
    }

    /// <summary>
    /// Reads the filesystem type from the first four bytes of the statfs buffer and throws if the
    /// call fails or the type differs.
    /// </summary>
    private static void RequireCgroup2(int descriptor)
    {
        var buffer = new byte[256];
        var result = FStatFs(descriptor, buffer);
        if (result != 0 || BinaryPrimitives.ReadInt32LittleEndian(buffer) != Cgroup2SuperMagic)
        {
            throw new IOException("owner_watch_cgroup_filesystem_mismatch");
        }
    }

    /// <summary>
    /// Both files are read before comparing; an open failure throws IOException instead of
    /// returning false.
    /// </summary>
    private static bool VerifyCgroupLimits(int descriptor, long expectedMemoryBytes, int expectedTasks)
    {
        var memory = ReadPseudoFile(descriptor, "memory.max");
        var pids = ReadPseudoFile(descriptor, "pids.max");
        return long.TryParse(memory, NumberStyles.None, CultureInfo.InvariantCulture, out var actualMemory) &&
            actualMemory == expectedMemoryBytes &&
            int.TryParse(pids, NumberStyles.None, CultureInfo.InvariantCulture, out var actualTasks) &&
            actualTasks == expectedTasks;
    }

    /// <summary>
    /// Opened write-only and non-blocking; the SafeFileHandle owns the descriptor until Run
    /// disposes it.
    /// </summary>
    private static SafeFileHandle OpenCgroupKill(int cgroupDescriptor)
    {
        var descriptor = OpenAt(cgroupDescriptor, "cgroup.kill", OpenWriteOnly | OpenNoFollow | OpenCloseOnExec | OpenNonBlock);
        if (descriptor < 0)
        {
            throw new IOException("owner_watch_cgroup_kill_open_failed");
        }
        return new SafeFileHandle((IntPtr)descriptor, ownsHandle: true);
    }

    /// <summary>
    /// A bufferSize of 1 turns off FileStream buffering. Content longer than 4096 bytes throws, and
    /// surrounding whitespace, including the trailing newline, is trimmed.
    /// </summary>
    private static string ReadPseudoFile(int directory, string name)
    {
        var descriptor = OpenAt(directory, name, OpenReadOnly | OpenNoFollow | OpenCloseOnExec | OpenNonBlock);
        if (descriptor < 0)
        {
            throw new IOException("owner_watch_cgroup_file_open_failed");
        }
        using var handle = new SafeFileHandle((IntPtr)descriptor, ownsHandle: true);
        using var stream = new FileStream(handle, FileAccess.Read, bufferSize: 1, isAsync: false);
        var buffer = new byte[MaximumCgroupTextBytes + 1];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0)
            {
                break;
            }
            total += read;
        }
        if (total > MaximumCgroupTextBytes)
        {
            throw new IOException("owner_watch_cgroup_file_too_large");
        }
        return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(buffer, 0, total).Trim();
    }

    /// <summary>
    /// With a watcher pid of 1234, "1234" gives true, while "1234\n1300" gives false. A non-numeric
    /// line throws.
    /// </summary>
    private static bool ContainsOnlyThisProcess(int cgroupDescriptor)
    {
        var content = ReadPseudoFile(cgroupDescriptor, "cgroup.procs");
        // An empty list gives false, so an unreadable or empty procs file never counts as success.
        if (content.Length == 0)
        {
            return false;
        }
        foreach (var line in content.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!int.TryParse(line, NumberStyles.None, CultureInfo.InvariantCulture, out var observed))
            {
                throw new IOException("owner_watch_cgroup_process_list_invalid");
            }
            if (observed != Environment.ProcessId)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A leading NUL selects the Linux abstract socket namespace. The 1 ms receive timeout bounds
    /// the single-byte read, and the 5 s send timeout bounds frame writes.
    /// </summary>
    private static Socket ConnectControl(string socketName)
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)
        {
            SendTimeout = 5000,
            ReceiveTimeout = 1,
        };
        try
        {
            socket.Connect(new UnixDomainSocketEndPoint('\0' + socketName));
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// No stream is redirected, so the payload inherits the watcher's stdio. An argument containing
    /// NUL throws before the handshake, so no failure frame is sent, but the cgroup is still
    /// killed.
    /// </summary>
    private static Process StartPayload(string executable, string[] arguments)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardInput = false,
            RedirectStandardOutput = false,
            RedirectStandardError = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            if (argument.Contains('\0'))
            {
                throw new ArgumentException("owner_watch_payload_argument_invalid");
            }
            info.ArgumentList.Add(argument);
        }
        return Process.Start(info) ?? throw new InvalidOperationException("owner_watch_payload_start_failed");
    }

    /// <summary>
    /// Layout is magic at 0-3, token at 4-35 and pid at 36-39, little-endian.
    /// </summary>
    private static void SendHandshake(Socket control, byte[] token, int processId)
    {
        var frame = new byte[40];
        HandshakeMagic.CopyTo(frame, 0);
        token.CopyTo(frame, 4);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(36), processId);
        SendAll(control, frame, "owner_watch_control_write_failed");
    }

    /// <summary>
    /// Layout is magic at 0-3, payload pid at 4-7 and exit code at 8-11, little-endian.
    /// </summary>
    private static void SendPayloadExit(Socket control, int processId, int exitCode)
    {
        var frame = new byte[12];
        PayloadExitMagic.CopyTo(frame, 0);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), processId);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(8), exitCode);
        SendAll(control, frame, "owner_watch_payload_exit_write_failed");
    }

    /// <summary>
    /// Loops over partial sends; a zero-byte send throws IOException with the given message, which
    /// classifies as category 3.
    /// </summary>
    private static void SendAll(Socket socket, byte[] bytes, string failureMessage)
    {
        var offset = 0;
        while (offset < bytes.Length)
        {
            var sent = socket.Send(bytes, offset, bytes.Length - offset, SocketFlags.None);
            if (sent <= 0)
            {
                throw new IOException(failureMessage);
            }
            offset += sent;
        }
    }

    /// <summary>
    /// Returns true when the watch must end. The socket becomes readable with nothing available
    /// once the peer closes its side.
    /// </summary>
    private static bool TryReceiveOwnerCommand(Socket control, ref bool ownerAdopted)
    {
        if (!control.Poll(0, SelectMode.SelectRead))
        {
            return false;
        }
        if (control.Available == 0)
        {
            return true; // Peer closed without an adoption command.
        }
        // One byte is read per pass, so any later byte stays queued and ends the watch on the next
        // pass.
        var command = new byte[1];
        if (control.Receive(command, SocketFlags.None) != 1)
        {
            return true;
        }
        if (command[0] == (byte)'A' && !ownerAdopted)
        {
            ownerAdopted = true;
            return false;
        }
        return true; // Unexpected ordering or a repeated claim is fail-closed.
    }

    private static bool IsSignaled(SafeFileHandle pidfd) => WaitForSignal(pidfd, 0);

    /// <summary>
    /// Returns true when the pidfd reports readable, error or hangup, and false on timeout; EINTR
    /// is retried against a fixed deadline.
    /// </summary>
    private static bool WaitForSignal(SafeFileHandle pidfd, int timeoutMilliseconds)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(timeoutMilliseconds);
        // DangerousGetHandle is retained without AddRef; the enclosing
        // using block keeps the owning handle alive for the poll syscall.
        var request = new PollFd
        {
            Descriptor = checked((int)pidfd.DangerousGetHandle()),
            Events = PollInput,
        };
        // For 50 ms at a frequency of 1,000,000,000, the deadline is now plus 50,000,000 ticks.
        var deadline = Stopwatch.GetTimestamp() +
            (long)Math.Ceiling(timeoutMilliseconds * (double)Stopwatch.Frequency / 1000.0);
        var remainingMilliseconds = timeoutMilliseconds;
        var consumedNonBlockingPoll = false;
        var consumedFinalDeadlinePoll = false;
        while (true)
        {
            request.ReturnEvents = 0;
            var result = Poll(ref request, 1, remainingMilliseconds);
            if (result >= 0)
            {
                return result > 0 && (request.ReturnEvents & (PollInput | PollError | PollHangup)) != 0;
            }
            var error = Marshal.GetLastWin32Error();
            if (error != InterruptedErrno)
            {
                throw new IOException("owner_watch_pidfd_poll_failed", new Win32Exception(error));
            }
            // A zero-timeout wait allows one retry after EINTR; a second interruption throws.
            if (timeoutMilliseconds == 0)
            {
                if (consumedNonBlockingPoll)
                {
                    throw new IOException("owner_watch_pidfd_poll_failed", new Win32Exception(error));
                }
                consumedNonBlockingPoll = true;
                continue;
            }
            // Once the deadline has passed, one last zero-timeout poll is made; a further EINTR
            // throws.
            var remainingTicks = deadline - Stopwatch.GetTimestamp();
            if (remainingTicks <= 0)
            {
                if (consumedFinalDeadlinePoll)
                {
                    throw new IOException("owner_watch_pidfd_poll_failed", new Win32Exception(error));
                }
                consumedFinalDeadlinePoll = true;
                remainingMilliseconds = 0;
                continue;
            }
            // Interrupted 20 ms into a 50 ms wait, 30,000,000 ticks remain, so the next poll waits
            // 30 ms; any positive remainder waits at least 1 ms.
            remainingMilliseconds = (int)Math.Min(
                int.MaxValue,
                Math.Max(1.0, Math.Ceiling(remainingTicks * 1000.0 / Stopwatch.Frequency)));
        }
    }

    /// <summary>
    /// Writes "1\n" to cgroup.kill; a short or failed write throws IOException.
    /// </summary>
    private static void KillWholeCgroup(SafeFileHandle cgroupKill)
    {
        var signal = "1\n"u8.ToArray();
        if (Write(checked((int)cgroupKill.DangerousGetHandle()), signal, (nuint)signal.Length) != signal.Length)
        {
            throw new IOException("owner_watch_cgroup_kill_write_failed");
        }
    }

    private static int OpenAt(int directory, string name, int flags) => OpenAtNative(directory, name, flags, 0);
    /// <summary>
    /// Negative values are skipped, so an unopened descriptor can be passed safely.
    /// </summary>
    private static void Close(int descriptor)
    {
        if (descriptor >= 0)
        {
            // close(2) has no retryable descriptor outcome in this one-shot
            // helper.  Its result remains intentionally unchecked.
            _ = CloseNative(descriptor);
        }
    }

    /// <summary>
    /// Wraps a raw cgroup directory descriptor and closes it on Dispose only when it owns it.
    /// </summary>
    private sealed class AnchoredCgroup : IDisposable
    {
        private readonly bool _ownsDescriptor;

        public AnchoredCgroup(int descriptor, bool ownsDescriptor)
        {
            Descriptor = descriptor;
            _ownsDescriptor = ownsDescriptor;
        }

        public int Descriptor { get; }
        
        public void Dispose()
        {
            if (_ownsDescriptor)
            {
                Close(Descriptor);
            }
        }
    }

    /// <summary>
    /// Field order and sizes follow struct pollfd (int fd, short events, short revents) for the
    /// poll call.
    /// </summary>
    private struct PollFd
    {
        public int Descriptor;
        public short Events;
        public short ReturnEvents;
    }
}
