/*
 * Helpers for checking a sandboxed workload before it is released, and for tying it to a host
 * process. An embedded Python bootstrap measures its own namespaces, privileges, mounts and
 * network, prints one JSON line and waits for a gate frame. ReadBootstrapObservationLineAsync
 * reads that line back. CorrelateHostProcessId then matches the in-namespace report to exactly one
 * host process in the cgroup by its NSpid, namespace inodes and start ticks, using the /proc
 * parsers here. ValidateCgroupLimits checks the cgroup's memory, pids and CPU files against the
 * spec, and the libc imports supply readlink, sysconf, syscall and rename primitives.
 */
#pragma warning disable CS1591, CA1068

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Dramenex.NativeProcessIsolation;

public static partial class NativeMxcLinuxSupervisor
{
    /// <summary>
    /// Passed to sysconf to get the clock-tick rate in which the start time in
    /// /proc/&lt;pid&gt;/stat is counted.
    /// </summary>
    private const int _SC_CLK_TCK = 2;

    /// <summary>
    /// Quotes for a POSIX shell by wrapping the whole value in single quotes. Each embedded quote
    /// becomes '\'' (close the quote, add an escaped quote, reopen), so it's becomes 'it'\''s'. An
    /// empty string becomes '' and still counts as one argument.
    /// </summary>
    private static string EscapeShellArgument(string arg)
    {
        return "'" + arg.Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Reads exactly one newline-terminated JSON line. It reads one byte at a time, so nothing past
    /// the newline is taken from the stream and later reads on the same stream start cleanly.
    /// </summary>
    private static async Task<BootstrapObservation> ReadBootstrapObservationLineAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var lineBuffer = new MemoryStream();
        var singleByte = new byte[1];
        while (true)
        {
            var readCount = await stream.ReadAsync(singleByte.AsMemory(0, 1), cancellationToken);
            // End of stream before any newline means the bootstrap exited or closed stdout without
            // finishing its report.
            if (readCount == 0)
            {
                throw new InvalidOperationException("mxc_bootstrap_observation_line_unterminated");
            }

            if (singleByte[0] == (byte)'\n')
            {
                break;
            }

            // Caps the line at 65536 bytes, not counting the newline, so a runaway writer cannot
            // grow the buffer without limit.
            if (lineBuffer.Length >= 65536)
            {
                throw new InvalidOperationException("mxc_bootstrap_observation_line_too_large");
            }

            lineBuffer.WriteByte(singleByte[0]);
        }

        var jsonStr = NativeLinuxInterop.StrictUtf8.GetString(lineBuffer.ToArray());
        // A blank or whitespace-only line is rejected here, so the deserializer never sees empty
        // input.
        if (string.IsNullOrWhiteSpace(jsonStr))
        {
            throw new InvalidOperationException("mxc_bootstrap_empty_observation_line");
        }

        // A literal JSON null deserializes to null and is turned into the same kind of failure as
        // a malformed line.
        return JsonSerializer.Deserialize<BootstrapObservation>(jsonStr, NativeMxcLinuxProtocol.JsonOptions) ?? throw new InvalidOperationException("mxc_bootstrap_observation_deserialization_failed");
    }

    /// <summary>
    /// Finds the host PID of the workload that wrote obs. It walks every member of the cgroup,
    /// keeps those whose innermost NSpid equals obs.WorkloadPid and whose mnt, pid, user and net
    /// namespace inodes all equal the reported ones, and requires exactly one such process. The
    /// result carries the start ticks, so a later check can tell whether the PID now belongs to
    /// another process.
    /// </summary>
    private static HostProcessIdentity CorrelateHostProcessId(NativeLinuxDirectoryAnchor cgroupAnchor, string expectedCgroupPath, BootstrapObservation obs)
    {
        var currentPids = ReadPseudoFile(cgroupAnchor, "cgroup.procs", 16 * 1024)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

        var selfPid = Environment.ProcessId;
        var matches = new List<HostProcessIdentity>();
        var seenPids = new HashSet<int>();

        foreach (var pidStr in currentPids)
        {
            // Each entry must be plain digits, positive and not repeated; anything else fails the
            // whole correlation rather than being skipped.
            if (!int.TryParse(pidStr.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var hostPid) || hostPid <= 0 || !seenPids.Add(hostPid))
            {
                throw new InvalidOperationException("mxc_cgroup_process_membership_malformed");
            }

            // The supervisor itself may be listed in the cgroup; it is never a candidate.
            if (hostPid == selfPid)
            {
                continue;
            }

            // Every other member must still report the expected cgroup path. A process that moved
            // out while the list was being read aborts the run.
            if (!string.Equals(ReadProcessCgroupPath(hostPid), expectedCgroupPath, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("mxc_workload_process_cgroup_changed_during_correlation");
            }

            ulong startTicks;
            try
            {
                startTicks = GetProcessStartTicks(hostPid);
            }
            catch (FileNotFoundException)
            {
                // A process that exited between listing and reading simply drops out of the
                // candidates.
                continue;
            }

            string statusRaw;
            try
            {
                statusRaw = ReadPseudoFile($"/proc/{hostPid}/status", 16 * 1024);
            }
            catch (FileNotFoundException)
            {
                continue;
            }

            int? innerPid = null;
            foreach (var line in statusRaw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // The NSpid line lists the PID once per nested PID namespace, outermost first. The
                // last value is the PID as seen inside the workload's own namespace, which is what
                // the bootstrap reported. For "NSpid:\t4321\t1" the inner PID is 1.
                if (line.StartsWith("NSpid:", StringComparison.Ordinal))
                {
                    var parts = line.Substring(6).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0)
                    {
                        var innerStr = parts[parts.Length - 1];
                        if (int.TryParse(innerStr, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsedInner))
                        {
                            innerPid = parsedInner;
                        }
                    }
                    // Only the first NSpid line is looked at. If it is absent or unparsable,
                    // innerPid stays null and the process cannot match.
                    break;
                }
            }

            if (innerPid != obs.WorkloadPid)
            {
                continue;
            }

            var procMntNs = ReadNamespaceInode(hostPid, "mnt");
            var procPidNs = ReadNamespaceInode(hostPid, "pid");
            var procUserNs = ReadNamespaceInode(hostPid, "user");
            var procNetNs = ReadNamespaceInode(hostPid, "net");

            if (procMntNs == obs.MountNs && procPidNs == obs.PidNs && procUserNs == obs.UserNs && procNetNs == obs.NetNs)
            {
                try
                {
                    // Start ticks are read again after the namespace checks. A different value
                    // means the PID was reused during correlation, so that candidate is not added.
                    if (GetProcessStartTicks(hostPid) == startTicks)
                    {
                        matches.Add(new HostProcessIdentity(hostPid, startTicks));
                    }
                }
                catch (FileNotFoundException)
                {
                    continue;
                }
            }
        }

        // Both zero and several matches are errors, so an ambiguous namespace layout never yields
        // a guessed PID.
        if (matches.Count != 1)
        {
            throw new InvalidOperationException("mxc_workload_host_pid_correlation_ambiguous_or_missing");
        }

        return matches[0];
    }

    /// <summary>
    /// Returns the inode number of one of four allowed namespace links of a process. The allowlist
    /// keeps nsName from forming any other /proc path.
    /// </summary>
    private static ulong ReadNamespaceInode(int pid, string nsName)
    {
        if (pid <= 0 || nsName is not ("mnt" or "pid" or "user" or "net"))
        {
            throw new ArgumentException("mxc_namespace_path_not_allowlisted");
        }
        var nsPath = $"/proc/{pid}/ns/{nsName}";

        var buffer = new byte[256];
        // readlink adds no terminator and returns the byte count. A result that fills the whole
        // 256-byte buffer may be truncated, so it is rejected along with errors and empty results.
        var length = Readlink(nsPath, buffer, (nuint)buffer.Length);
        if (length <= 0 || length >= buffer.Length)
        {
            throw new InvalidOperationException($"mxc_namespace_{nsName}_readlink_failed:{Marshal.GetLastPInvokeError()}");
        }

        var target = Encoding.UTF8.GetString(buffer, 0, (int)length);
        return ParseNamespaceInodeFromTarget(target);
    }

    [DllImport("libc", EntryPoint = "fsync", SetLastError = true)]
    private static extern int Fsync(int fd);

    [DllImport("libc", EntryPoint = "getuid", SetLastError = true)]
    private static extern uint Getuid();

    [DllImport("libc", EntryPoint = "getgid", SetLastError = true)]
    private static extern uint Getgid();

    [DllImport("libc", EntryPoint = "sysconf", SetLastError = true)]
    private static extern long Sysconf(int name);

    /// <summary>
    /// Returns the number of bytes written into buf, or -1 with errno set.
    /// </summary>
    [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
    private static extern nint Readlink(string pathname, [Out] byte[] buf, nuint bufsiz);

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int OpenPath(string pathname, ulong flags);

    /// <summary>
    /// These flag values match the Linux open(2) flags for read-only, write-only, create and
    /// exclusive.
    /// </summary>
    private const ulong OpenReadOnly = 0x0000000000000000UL;
    private const ulong OpenWriteOnly = 0x0000000000000001UL;
    private const ulong OpenCreate = 0x0000000000000040UL;
    private const ulong OpenExclusive = 0x0000000000000080UL;
    private const ulong ResolveInRoot = 0x10UL;
    /// <summary>
    /// 384 is octal 0600, read and write for the owner only.
    /// </summary>
    private const int StatusFileMode = 384;

    /// <summary>
    /// The same variadic libc syscall entry is declared twice, once per argument shape, so each
    /// call marshals the right number and types of arguments.
    /// </summary>
    [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
    private static extern int SyscallPidfdOpen(nint number, int pid, uint flags);

    [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
    private static extern nint SyscallPidfdSendSignal(nint number, int pidfd, int signal, nint info, uint flags);

    /// <summary>
    /// Sends signal 0 through the pidfd. No signal is delivered, but the call fails if the process
    /// behind the descriptor is gone. The checked cast throws if the handle value does not fit in
    /// an int.
    /// </summary>
    private static void RequirePidfdAlive(Microsoft.Win32.SafeHandles.SafeFileHandle pidfd)
    {
        var pidfdFd = checked((int)pidfd.DangerousGetHandle());
        if (SyscallPidfdSendSignal(424, pidfdFd, 0, IntPtr.Zero, 0) != 0)
        {
            throw new InvalidOperationException($"mxc_workload_pidfd_not_live:{Marshal.GetLastPInvokeError()}");
        }
    }

    /// <summary>
    /// The paths are passed as raw byte arrays, not marshalled strings, so callers supply the
    /// encoding and the terminating zero byte themselves.
    /// </summary>
    [DllImport("libc", EntryPoint = "renameat2", SetLastError = true)]
    private static extern int RenameAt2(
        int oldDirectoryDescriptor,
        [In] byte[] oldPath,
        int newDirectoryDescriptor,
        [In] byte[] newPath,
        uint flags);

    /// <summary>
    /// Parses a namespace link target of the form type:[number], such as "net:[12345]" giving
    /// 12345. The last brackets are used, only plain digits are accepted, and zero is rejected.
    /// </summary>
    private static ulong ParseNamespaceInodeFromTarget(string target)
    {
        var start = target.LastIndexOf('[');
        var end = target.LastIndexOf(']');
        if (start >= 0 && end > start &&
            ulong.TryParse(target.AsSpan(start + 1, end - start - 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var nsIno) &&
            nsIno > 0)
        {
            return nsIno;
        }
        throw new InvalidOperationException("mxc_namespace_target_invalid: " + target);
    }

    /// <summary>
    /// Reads field 22 of /proc/&lt;pid&gt;/stat, the start time in clock ticks since boot.
    /// </summary>
    private static ulong GetProcessStartTicks(int pid)
    {
        var statRaw = ReadPseudoFile($"/proc/{pid}/stat", 4 * 1024);
        // The command name in parentheses may itself contain spaces or ')', so parsing starts
        // after the last ')'.
        var closeParen = statRaw.LastIndexOf(')');
        if (closeParen < 0)
        {
            throw new InvalidOperationException("mxc_proc_stat_malformed");
        }

        var parts = statRaw
            .Substring(closeParen + 1)
            .TrimStart()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // After the ')' the fields start at field 3 (state), so index 19 is field 22. Fewer
        // fields, or a value that is not plain digits, throws.
        if (parts.Length <= 19 || !ulong.TryParse(
            parts[19],
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var startTicks))
        {
            throw new InvalidOperationException("mxc_process_start_ticks_unavailable");
        }

        return startTicks;
    }

    /// <summary>
    /// Converts start ticks to Unix milliseconds as boot time in seconds times 1000 plus ticks
    /// times 1000 divided by ticks per second. For example, btime 1000000, 250 ticks and a rate of
    /// 100 give 1000000000 + 2500 = 1000000002500 ms.
    /// </summary>
    private static long GetProcessStartTimeUtcMs(ulong startTicks)
    {
        var clockTicksPerSecond = Sysconf(_SC_CLK_TCK);
        if (clockTicksPerSecond <= 0)
        {
            throw new InvalidOperationException("mxc_clk_tck_unavailable");
        }

        var bootTimeSeconds = GetSystemBootTimeSeconds();
        if (bootTimeSeconds <= 0)
        {
            throw new InvalidOperationException("mxc_boot_time_unavailable");
        }

        // Both the ulong and long arithmetic and the cast sit inside checked, so overflow throws
        // OverflowException instead of wrapping.
        var startTimeUtcMs = checked(bootTimeSeconds * 1000 + (long)(startTicks * 1000UL / (ulong)clockTicksPerSecond));
        // A start time more than five minutes ahead of the current clock is rejected as
        // inconsistent.
        if (startTimeUtcMs <= 0 || startTimeUtcMs > DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds())
        {
            throw new InvalidOperationException("mxc_process_start_timestamp_invalid");
        }

        return startTimeUtcMs;
    }

    private static long GetSystemBootTimeSeconds()
    {
        // Takes the first "btime " line in /proc/stat with a positive plain-digit value, which is
        // the boot time in Unix seconds.
        foreach (var line in ReadPseudoFile("/proc/stat", 16384).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.StartsWith("btime ", StringComparison.Ordinal) &&
                long.TryParse(line.Substring(6).Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var bootTimeSeconds) &&
                bootTimeSeconds > 0)
            {
                return bootTimeSeconds;
            }
        }

        throw new InvalidOperationException("mxc_system_btime_not_found");
    }

    private static string ReadSelfCgroupPath()
    {
        return ReadProcessCgroupPath(Environment.ProcessId);
    }

    /// <summary>
    /// Reads the process's cgroup v2 path from its unified-hierarchy entry, which is the line
    /// starting with "0::".
    /// </summary>
    private static string ReadProcessCgroupPath(int pid)
    {
        if (pid <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pid));
        }

        var unified = ReadPseudoFile($"/proc/{pid}/cgroup", 16384)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(line => line.StartsWith("0::", StringComparison.Ordinal))
            .ToArray();
        // Zero or several unified entries both fail, so hybrid or missing cgroup v2 layouts are
        // not guessed at.
        if (unified.Length != 1)
        {
            throw new InvalidOperationException("mxc_cgroup_v2_not_unique");
        }

        var path = unified[0].Substring(3).Trim();
        // The path must be absolute, with no empty segments from "//" and no "." or ".." segments.
        // The root path "/" still passes.
        if (string.IsNullOrEmpty(path) || path[0] != '/' || path.Contains("//", StringComparison.Ordinal) ||
            path.Split('/', StringSplitOptions.None).Any(part => part == "." || part == ".."))
        {
            throw new InvalidOperationException("mxc_cgroup_process_path_invalid");
        }

        return path;
    }

    /// <summary>
    /// Re-reads the cgroup's limit files and requires each to equal the spec exactly. An unlimited
    /// value such as "max" is not plain digits, so it fails to parse and counts as a mismatch.
    /// </summary>
    private static void ValidateCgroupLimits(NativeLinuxDirectoryAnchor cgroupAnchor, NativeMxcLinuxProcessSpec spec)
    {
        var memoryRaw = ReadPseudoFile(cgroupAnchor, "memory.max", 128).Trim();
        if (!long.TryParse(memoryRaw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var memoryBytes) ||
            memoryBytes != spec.MemoryLimitBytes)
        {
            throw new InvalidOperationException("mxc_cgroup_memory_limit_mismatch");
        }

        var pidsRaw = ReadPseudoFile(cgroupAnchor, "pids.max", 128).Trim();
        if (!int.TryParse(pidsRaw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var processLimit) ||
            processLimit != spec.ProcessLimit)
        {
            throw new InvalidOperationException("mxc_cgroup_pids_limit_mismatch");
        }

        var cpuFields = ReadPseudoFile(cgroupAnchor, "cpu.max", 128).Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // cpu.max holds "quota period". The check is quota × 1000 = period × millicores, done in
        // decimal so large values cannot overflow. For example, "50000 100000" with 500 millicores
        // gives 50000000 on both sides.
        if (cpuFields.Length != 2 ||
            !long.TryParse(cpuFields[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var cpuQuota) ||
            cpuQuota <= 0 ||
            !long.TryParse(cpuFields[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var cpuPeriod) ||
            cpuPeriod <= 0 ||
            (decimal)cpuQuota * 1000 != (decimal)cpuPeriod * spec.CpuLimitMillicores)
        {
            throw new InvalidOperationException("mxc_cgroup_cpu_limit_mismatch");
        }
    }

    /// <summary>
    /// Python run inside the sandbox. Its arguments are the source, home and temp dirs, a count N
    /// &gt; 0, N distinct denied dirs, then toolchain dirs. It records namespace inodes,
    /// NoNewPrivs, whether CapEff and CapBnd are all zero, and whether only lo is in /proc/net/dev.
    /// It also walks mountinfo and clears filesystem_grants_verified on any mount outside the fixed
    /// synthetic, device, resolver, allowed read-write and read-only sets. It prints one JSON line
    /// with a random nonce, then reads one gate line of at most 131072 bytes. Stdin must then be at
    /// end, and the frame's nonce must match. It then replaces the environment and execs the
    /// admitted executable.
    /// </summary>
    private const string PythonBootstrapScript = @"import os, sys, json, secrets, stat
MAX_GATE_FRAME_BYTES = 131072

def run_bootstrap():
    source_dir = sys.argv[1]
    home_dir = sys.argv[2]
    temp_dir = sys.argv[3]
    denied_runtime_count = int(sys.argv[4])
    denied_runtime_dirs = tuple(sys.argv[5:5 + denied_runtime_count])
    toolchain_dirs = set(sys.argv[5 + denied_runtime_count:])
    if denied_runtime_count <= 0 or len(set(denied_runtime_dirs)) != denied_runtime_count:
        raise SystemExit(1)
    gate_nonce = secrets.token_hex(32)

    mnt_ns = os.stat('/proc/self/ns/mnt').st_ino
    pid_ns = os.stat('/proc/self/ns/pid').st_ino
    user_ns = os.stat('/proc/self/ns/user').st_ino
    net_ns = os.stat('/proc/self/ns/net').st_ino

    # Check status: NoNewPrivs == 1 and all capabilities dropped
    status_map = {}
    try:
        with open('/proc/self/status', 'r') as f:
            for line in f:
                idx = line.find(':')
                if idx >= 0:
                    status_map[line[:idx].strip()] = line[idx+1:].strip()
    except:
        pass

    no_new_privs = status_map.get('NoNewPrivs') == '1'
    cap_eff = status_map.get('CapEff', '1')
    cap_bnd = status_map.get('CapBnd', '1')
    all_caps_dropped = cap_eff.replace('0', '') == '' and cap_bnd.replace('0', '') == ''

    # Check the closed MXC mount profile. Only the named scratch mounts and
    # exact empty resolver masks may be synthetic/RW outside explicit binds.
    ro_baseline = False
    fs_grants_ok = True
    allowed_rw_paths = {source_dir, home_dir, temp_dir}
    synthetic_mounts = {
        '/': ('tmpfs', 'tmpfs'),
        '/dev': ('tmpfs', 'tmpfs'),
        '/dev/pts': ('devpts', 'devpts'),
        '/proc': ('proc', 'proc'),
        '/tmp': ('tmpfs', 'tmpfs'),
    }
    device_mounts = {
        '/dev/null': (1, 3),
        '/dev/zero': (1, 5),
        '/dev/full': (1, 7),
        '/dev/random': (1, 8),
        '/dev/urandom': (1, 9),
        '/dev/tty': (5, 0),
    }
    baseline_ro = ('/bin', '/sbin', '/lib', '/lib64', '/usr/bin', '/usr/sbin', '/usr/lib', '/usr/lib64', '/usr/libexec', '/usr/share', '/etc')
    dns_ro = ('/mnt/wsl/resolv.conf',)

    def decode_mount_field(value):
        return value.replace('\\040', ' ').replace('\\011', '\t').replace('\\012', '\n').replace('\\134', '\\')

    def within(path, root):
        return path == root or path.startswith(root.rstrip('/') + '/')

    def system_ro_path(path):
        if any(within(path, root) for root in baseline_ro + dns_ro):
            return True
        return False

    try:
        with open('/proc/self/mountinfo', 'r') as f:
            seen_rw = set()
            seen_resolver_masks = set()
            seen_resolver_underlays = set()
            seen_devices = set()
            seen_synthetic = set()
            seen_mountpoints = set()
            for line in f:
                parts = line.split()
                sep_idx = parts.index('-') if '-' in parts else -1
                if sep_idx < 6 or sep_idx + 3 >= len(parts):
                    fs_grants_ok = False
                    break
                mount_point = decode_mount_field(parts[4])
                mount_root = decode_mount_field(parts[3])
                mount_opts = set(parts[5].split(','))
                fs_type = parts[sep_idx + 1]
                source = decode_mount_field(parts[sep_idx + 2])
                is_rw = 'rw' in mount_opts
                is_ro = 'ro' in mount_opts

                denied_root = next((root for root in denied_runtime_dirs if within(mount_point, root)), None)
                if mount_point in seen_mountpoints and mount_point not in denied_runtime_dirs:
                    fs_grants_ok = False
                seen_mountpoints.add(mount_point)
                if denied_root is not None:
                    if mount_point != denied_root:
                        fs_grants_ok = False
                        continue
                    if fs_type == 'tmpfs' and source == 'tmpfs' and mount_root == '/' and is_rw and not is_ro:
                        if denied_root in seen_resolver_masks or os.path.islink(denied_root) or not os.path.isdir(denied_root):
                            fs_grants_ok = False
                        else:
                            try:
                                with os.scandir(denied_root) as entries:
                                    if next(entries, None) is not None:
                                        fs_grants_ok = False
                            except:
                                fs_grants_ok = False
                            seen_resolver_masks.add(denied_root)
                        continue
                    if is_ro and not is_rw and denied_root not in seen_resolver_underlays:
                        seen_resolver_underlays.add(denied_root)
                        continue
                    fs_grants_ok = False
                    continue

                if mount_point in synthetic_mounts:
                    expected_type, expected_source = synthetic_mounts[mount_point]
                    expected_root = '/newroot' if mount_point == '/' else '/'
                    if not is_rw or is_ro or fs_type != expected_type or source != expected_source or mount_root != expected_root:
                        fs_grants_ok = False
                    seen_synthetic.add(mount_point)
                    continue

                if mount_point in device_mounts:
                    device = os.lstat(mount_point)
                    if (not is_rw or is_ro or fs_type != 'devtmpfs' or source != 'none'
                            or mount_root != '/' + mount_point.rsplit('/', 1)[1]
                            or not stat.S_ISCHR(device.st_mode)
                            or (os.major(device.st_rdev), os.minor(device.st_rdev)) != device_mounts[mount_point]
                            or parts[2] != str(os.major(device.st_dev)) + ':' + str(os.minor(device.st_dev))):
                        fs_grants_ok = False
                    seen_devices.add(mount_point)
                    continue

                if mount_point in dns_ro:
                    resolver = os.lstat(mount_point)
                    if not is_ro or is_rw or not stat.S_ISREG(resolver.st_mode):
                        fs_grants_ok = False
                    continue

                if fs_type in ('proc', 'devtmpfs', 'devpts', 'tmpfs', 'sysfs', 'mqueue'):
                    fs_grants_ok = False
                    continue

                if any(within(mount_point, root) for root in allowed_rw_paths):
                    if mount_point not in allowed_rw_paths or not is_rw or is_ro:
                        fs_grants_ok = False
                    else:
                        seen_rw.add(next(root for root in allowed_rw_paths if within(mount_point, root)))
                    continue

                in_toolchain = any(within(mount_point, root) for root in toolchain_dirs)
                if is_ro and (system_ro_path(mount_point) or in_toolchain):
                    if system_ro_path(mount_point):
                        ro_baseline = True
                    continue

                fs_grants_ok = False
            if not allowed_rw_paths.issubset(seen_rw):
                fs_grants_ok = False
            if seen_devices != set(device_mounts) or seen_synthetic != set(synthetic_mounts):
                fs_grants_ok = False
            for denied_root in denied_runtime_dirs:
                if os.path.lexists(denied_root):
                    if (os.path.islink(denied_root) or not os.path.isdir(denied_root)
                            or denied_root not in seen_resolver_masks):
                        fs_grants_ok = False
                elif denied_root in seen_resolver_masks:
                    fs_grants_ok = False
    except:
        ro_baseline = False
        fs_grants_ok = False

    # Check network isolation: only loopback exists in /proc/net/dev
    net_isolated = False
    try:
        with open('/proc/net/dev', 'r') as f:
            lines = f.readlines()
            devs = []
            for line in lines[2:]:
                cidx = line.find(':')
                if cidx > 0:
                    devs.append(line[:cidx].strip())
            if devs == ['lo']:
                net_isolated = True
    except:
        net_isolated = False

    # Stat source workspace
    source_st = os.stat(source_dir)
    home_st = os.stat(home_dir)
    temp_st = os.stat(temp_dir)
    source_dev_major = os.major(source_st.st_dev)
    source_dev_minor = os.minor(source_st.st_dev)
    source_ino = source_st.st_ino

    user_ns_verified = user_ns > 0

    obs = {
        'workload_pid': os.getpid(),
        'mount_ns': mnt_ns,
        'pid_ns': pid_ns,
        'user_ns': user_ns,
        'net_ns': net_ns,
        'user_ns_verified': user_ns_verified,
        'readonly_host_baseline': ro_baseline,
        'filesystem_grants_verified': fs_grants_ok,
        'no_new_privs': no_new_privs,
        'all_caps_dropped': all_caps_dropped,
        'network_isolated': net_isolated,
        'source_dev_major': source_dev_major,
        'source_dev_minor': source_dev_minor,
        'source_ino': source_ino,
        'home_dev_major': os.major(home_st.st_dev),
        'home_dev_minor': os.minor(home_st.st_dev),
        'home_ino': home_st.st_ino,
        'temp_dev_major': os.major(temp_st.st_dev),
        'temp_dev_minor': os.minor(temp_st.st_dev),
        'temp_ino': temp_st.st_ino,
        'uid': os.getuid(),
        'gid': os.getgid(),
        'gate_nonce': gate_nonce
    }

    # Print ONE bounded JSON measurement line
    sys.stdout.write(json.dumps(obs) + '\n')
    sys.stdout.flush()

    # Block on release frame via stdin
    gate_frame_bytes = sys.stdin.buffer.readline(MAX_GATE_FRAME_BYTES + 1)
    if not gate_frame_bytes or not gate_frame_bytes.endswith(b'\n') or len(gate_frame_bytes) > MAX_GATE_FRAME_BYTES:
        sys.exit(1)
    if sys.stdin.buffer.read(1) != b'':
        sys.exit(1)

    try:
        frame = json.loads(gate_frame_bytes)
        if frame.get('nonce') != gate_nonce:
            sys.exit(1)
        admitted_exec = frame['executable']
        admitted_args = frame['args']
        admitted_env = frame['env']
    except:
        sys.exit(1)

    # Exec admitted workload with requested environment
    os.environ.clear()
    os.environ.update(admitted_env)
    exec_argv = admitted_args if (len(admitted_args) > 0 and admitted_args[0] == admitted_exec) else [admitted_exec] + list(admitted_args)
    os.execve(admitted_exec, exec_argv, os.environ)

run_bootstrap()";
}
