/*
 * Holds the mount tables used to build the sandbox root, plus the bounded, identity-checked I/O
 * helpers the supervisor relies on. Pseudofile reads go through a verified directory anchor, open
 * with openat2 confined beneath it, and compare statx identity before and after reading. Any read
 * over its byte bound is rejected. Status is written to a freshly created temporary file, fsynced,
 * renamed over mxc-status.json, and the directory is fsynced. Child output is drained into a
 * precreated file up to a cap, the release signal is polled for and matched against the request,
 * and process teardown swallows cleanup errors.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;
using Microsoft.Mxc.Sdk.V1;

namespace Dramenex.NativeProcessIsolation;

/// <summary>Supervises a Microsoft MXC Linux continuation in a dedicated watchdog mount namespace.</summary>
public static partial class NativeMxcLinuxSupervisor
{
    /// <summary>
    /// Host directories treated as the baseline toolchain; the entries are the same as
    /// SystemReadOnlyRoots.
    /// </summary>
    private static readonly string[] MxcBaselineToolchainRoots =
    [
        "/bin", "/sbin", "/lib", "/lib64", "/usr/bin", "/usr/sbin", "/usr/lib", "/usr/lib64",
        "/usr/libexec", "/usr/share", "/etc",
    ];
    /// <summary>
    /// Filesystems created fresh inside the new root rather than bound from the host: tmpfs for the
    /// root, /dev and /tmp, plus a devpts instance and a proc instance.
    /// </summary>
    private static readonly (string Destination, string Type, string Source, string Options)[] SyntheticMounts =
    [
        ("/", "tmpfs", "tmpfs", "/newroot"),
        ("/dev", "tmpfs", "tmpfs", "/"),
        ("/dev/pts", "devpts", "devpts", "/"),
        ("/proc", "proc", "proc", "/"),
        ("/tmp", "tmpfs", "tmpfs", "/"),
    ];

    /// <summary>
    /// Character devices exposed under the synthetic /dev, each with its host source path, its path
    /// relative to /dev, and its standard Linux major:minor pair (1:3 is /dev/null, 5:0 is
    /// /dev/tty).
    /// </summary>
    private static readonly (string Source, string Destination, uint Major, uint Minor)[] DeviceNodeMounts =
    [
        ("/dev/null", "/null", 1, 3),
        ("/dev/zero", "/zero", 1, 5),
        ("/dev/full", "/full", 1, 7),
        ("/dev/random", "/random", 1, 8),
        ("/dev/urandom", "/urandom", 1, 9),
        ("/dev/tty", "/tty", 5, 0),
    ];

    /// <summary>
    /// Host system directories intended to appear read-only inside the sandbox.
    /// </summary>
    private static readonly string[] SystemReadOnlyRoots =
    [
        "/bin", "/sbin", "/lib", "/lib64", "/usr/bin", "/usr/sbin", "/usr/lib", "/usr/lib64", "/usr/libexec", "/usr/share", "/etc",
    ];

    /// <summary>
    /// Resolver configuration path as laid out under WSL, listed separately from the system roots.
    /// </summary>
    private static readonly string[] ResolverReadOnlyRoots =
    [
        "/mnt/wsl/resolv.conf",
    ];

    private sealed partial record BootstrapObservation(
        [property: JsonPropertyName("workload_pid")] int WorkloadPid,
        [property: JsonPropertyName("mount_ns")] ulong MountNs,
        [property: JsonPropertyName("pid_ns")] ulong PidNs,
        [property: JsonPropertyName("user_ns")] ulong UserNs,
        [property: JsonPropertyName("net_ns")] ulong NetNs,
        [property: JsonPropertyName("user_ns_verified")] bool UserNsVerified,
        [property: JsonPropertyName("readonly_host_baseline")] bool ReadOnlyHostBaseline,
        [property: JsonPropertyName("filesystem_grants_verified")] bool FilesystemGrantsVerified,
        [property: JsonPropertyName("no_new_privs")] bool NoNewPrivs,
        [property: JsonPropertyName("all_caps_dropped")] bool AllCapsDropped,
        [property: JsonPropertyName("network_isolated")] bool NetworkIsolated,
        [property: JsonPropertyName("source_dev_major")] ulong SourceDevMajor,
        [property: JsonPropertyName("source_dev_minor")] ulong SourceDevMinor,
        [property: JsonPropertyName("source_ino")] ulong SourceInode,
        [property: JsonPropertyName("home_dev_major")] ulong HomeDevMajor,
        [property: JsonPropertyName("home_dev_minor")] ulong HomeDevMinor,
        [property: JsonPropertyName("home_ino")] ulong HomeInode,
        [property: JsonPropertyName("temp_dev_major")] ulong TempDevMajor,
        [property: JsonPropertyName("temp_dev_minor")] ulong TempDevMinor,
        [property: JsonPropertyName("temp_ino")] ulong TempInode,
        [property: JsonPropertyName("uid")] uint UserId,
        [property: JsonPropertyName("gid")] uint GroupId,
        [property: JsonPropertyName("gate_nonce")] string GateNonce);

    /// <summary>
    /// Reads a descriptor until end of file or until the buffer is full, into a buffer one byte
    /// larger than maxBytes so overflow can be detected. With maxBytes 4 the buffer holds 5 bytes,
    /// and a fifth byte read makes length 5 &gt; 4, which throws. The checked addition throws when
    /// maxBytes is int.MaxValue.
    /// </summary>
    private static byte[] ReadBoundedDescriptor(int fd, int maxBytes, string operation)
    {
        var buffer = new byte[checked(maxBytes + 1)];
        var length = 0;
        var interruptions = 0;
        while (length < buffer.Length)
        {
            var bytesRead = NativeLinuxInterop.ReadFromDescriptor(fd, buffer, length, buffer.Length - length);
            if (bytesRead == 0)
                break;
            if (bytesRead < 0)
            {
                var error = Marshal.GetLastPInvokeError();
                // EINTR is retried up to 16 consecutive times, so the 17th interruption in a row
                // throws. The counter is reset after every successful read.
                if (error == NativeLinuxInterop.Eintr && ++interruptions <= 16)
                    continue;
                throw new IOException($"{operation}_read_failed:{error}");
            }

            interruptions = 0;
            length = checked(length + (int)bytesRead);
        }

        if (length > maxBytes)
            throw new IOException(operation + "_exceeds_bound");
        // Copies out only the bytes actually read, so an empty descriptor yields an empty array.
        return buffer.AsSpan(0, length).ToArray();
    }


    /// <summary>Reads an allowlisted /proc or cgroup pseudofile by absolute path.</summary>
    private static string ReadPseudoFile(string path, int maxBytes)
    {
        string rootPath;
        string relative;
        // Splits an absolute path into an allowlisted root and a relative part: "/proc/1/stat"
        // becomes "/proc" plus "1/stat", because the six-character prefix is dropped. Any other
        // root throws.
        if (path.StartsWith("/proc/", StringComparison.Ordinal))
        {
            rootPath = "/proc";
            relative = path[6..];
        }
        else if (path.StartsWith("/sys/fs/cgroup/", StringComparison.Ordinal))
        {
            rootPath = "/sys/fs/cgroup";
            // Drops the 15-character "/sys/fs/cgroup/" prefix, so "/sys/fs/cgroup/a/pids.max"
            // yields "a/pids.max". The anchor overload then rejects that value, because it
            // contains a slash.
            relative = path[15..];
        }
        else
        {
            throw new InvalidOperationException("mxc_pseudofile_root_not_allowlisted");
        }

        // The proc allowlist is checked before any anchor is opened. The anchor overload checks it
        // again.
        if (rootPath == "/proc" && !IsAllowedProcPseudoPath(relative))
            throw new InvalidOperationException("mxc_proc_pseudofile_not_allowlisted");

        // The anchor lives only for this one read and is disposed when the method returns.
        using var anchor = NativeLinuxDirectoryAnchor.Open(rootPath, requirePrivateOwner: false);
        return ReadPseudoFile(anchor, relative, maxBytes);
    }

    /// <summary>Reads a fixed pseudofile beneath an already-verified directory anchor.</summary>
    internal static string ReadPseudoFile(
        NativeLinuxDirectoryAnchor anchor,
        string relative,
        int maxBytes)
    {
        // Rejects a non-positive limit, a blank path, and any empty or dot segment. This covers
        // "1//stat", "/stat", "stat/", "./stat" and "../x".
        if (maxBytes <= 0 || string.IsNullOrWhiteSpace(relative) || relative.Split('/').Any(part => part.Length == 0 || part == "." || part == ".."))
            throw new ArgumentException("mxc_pseudofile_path_or_limit_invalid");

        if (anchor.FullPath == "/proc")
        {
            if (!IsAllowedProcPseudoPath(relative))
                throw new InvalidOperationException("mxc_proc_pseudofile_not_allowlisted");
        }
        else if (anchor.FullPath == "/sys/fs/cgroup" || anchor.FullPath.StartsWith("/sys/fs/cgroup/", StringComparison.Ordinal))
        {
            // The anchor may be the cgroup root or any directory below it. Only a bare file name
            // from this fixed set is accepted, never a nested path.
            if (relative.Contains('/') || relative is not ("memory.max" or "pids.max" or "cpu.max" or "cgroup.procs" or "cgroup.events" or "cgroup.controllers"))
                throw new InvalidOperationException("mxc_cgroup_pseudofile_not_allowlisted");
        }
        else
        {
            throw new InvalidOperationException("mxc_pseudofile_root_not_allowlisted");
        }

        // The anchor is revalidated before the open and again after the read, so a swap of the
        // anchored directory during the operation is detected.
        anchor.AssertUnchanged();
        using var lease = anchor.BorrowDescriptor();
        // RESOLVE_BENEATH keeps the lookup below the anchor descriptor, NO_XDEV forbids crossing a
        // mount, and symlinks and magic links are refused. O_NONBLOCK keeps the open from
        // blocking.
        var how = new OpenHow
        {
            Flags = NativeLinuxInterop.O_RDONLY | NativeLinuxInterop.O_CLOEXEC | NativeLinuxInterop.O_NONBLOCK | NativeLinuxInterop.GetNoFollowFlag(),
            Mode = 0,
            Resolve = NativeLinuxInterop.ResolveNoXDev | NativeLinuxInterop.ResolveNoMagicLinks | NativeLinuxInterop.ResolveNoSymlinks | NativeLinuxInterop.ResolveBeneath,
        };
        var descriptor = NativeLinuxInterop.OpenAt2(lease.Descriptor, NativeLinuxInterop.GetNullTerminatedUtf8(relative), ref how);
        // The handle owns the descriptor and closes it on every exit path, including the identity
        // checks below.
        using var descriptorHandle = new DirectoryDescriptorHandle(descriptor);
        // Uses statx on the open descriptor (AT_EMPTY_PATH) rather than on a path. The opened
        // object must be a regular file on the same device and mount as the anchor.
        var opened = NativeLinuxInterop.Statx(descriptor, NativeLinuxInterop.AtEmptyPath | NativeLinuxInterop.AtSymlinkNoFollow, CancellationToken.None);
        if ((opened.Mode & NativeLinuxInterop.FileTypeMask) != NativeLinuxInterop.RegularFileMode
            || opened.DevMajor != anchor.Identity.DeviceMajor
            || opened.DevMinor != anchor.Identity.DeviceMinor
            || opened.MountId != anchor.Identity.MountId)
        {
            throw new IOException("mxc_pseudofile_identity_invalid");
        }

        // The same bounded read loop as ReadBoundedDescriptor, with pseudofile-specific error
        // names.
        var buffer = new byte[checked(maxBytes + 1)];
        var length = 0;
        var interruptions = 0;
        while (length < buffer.Length)
        {
            var bytesRead = NativeLinuxInterop.ReadFromDescriptor(descriptor, buffer, length, buffer.Length - length);
            if (bytesRead == 0)
                break;
            if (bytesRead < 0)
            {
                var error = Marshal.GetLastPInvokeError();
                if (error == NativeLinuxInterop.Eintr && ++interruptions <= 16)
                    continue;
                throw new IOException($"mxc_pseudofile_read_failed:{error}");
            }

            interruptions = 0;
            length = checked(length + (int)bytesRead);
        }

        if (length > maxBytes)
            throw new IOException("mxc_pseudofile_exceeds_bound");

        // The identity is rechecked after reading. A different inode, mount or device under the
        // same descriptor throws rather than returning the content.
        var after = NativeLinuxInterop.Statx(descriptor, NativeLinuxInterop.AtEmptyPath | NativeLinuxInterop.AtSymlinkNoFollow, CancellationToken.None);
        if (after.Ino != opened.Ino || after.MountId != opened.MountId || after.DevMajor != opened.DevMajor || after.DevMinor != opened.DevMinor)
            throw new IOException("mxc_pseudofile_identity_changed");
        anchor.AssertUnchanged();
        return NativeLinuxInterop.StrictUtf8.GetString(buffer, 0, length);
    }

    private static bool IsAllowedProcPseudoPath(string relative)
    {
        if (relative == "stat") return true;
        if (relative == "sys/kernel/random/boot_id") return true;
        var parts = relative.Split('/');
        return parts.Length == 2 &&
            int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var pid) && pid > 0 &&
            parts[1] is "cgroup" or "status" or "stat" or "uid_map" or "gid_map" or "mountinfo";
    }

    private static async Task WriteStatusAtomicAsync(NativeLinuxDirectoryAnchor operationAnchor, NativeMxcLinuxSupervisorStatus status)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(status, NativeMxcLinuxProtocol.JsonOptions);
        // The serialized status is capped at 131072 bytes (128 KiB). Nothing is created when it is
        // larger.
        if (payload.Length > 131072)
            throw new InvalidOperationException("mxc_status_exceeds_metadata_limit");

        // A GUID-based name combined with O_EXCL means the temporary file is created new, and an
        // existing entry with that name makes the open fail.
        var temporaryName = $".mxc-status-{Guid.NewGuid():N}.tmp";
        var tempFileBytes = NativeLinuxInterop.GetNullTerminatedUtf8(temporaryName);
        var statusFileBytes = NativeLinuxInterop.GetNullTerminatedUtf8("mxc-status.json");
        operationAnchor.AssertUnchanged();
        using var directoryLease = operationAnchor.BorrowDescriptor();
        var how = new OpenHow
        {
            Flags = NativeLinuxInterop.O_WRONLY | NativeLinuxInterop.O_CREAT | NativeLinuxInterop.O_EXCL | NativeLinuxInterop.O_CLOEXEC | NativeLinuxInterop.GetNoFollowFlag(),
            Mode = StatusFileMode,
            Resolve = NativeLinuxInterop.ResolveNoXDev | NativeLinuxInterop.ResolveNoMagicLinks | NativeLinuxInterop.ResolveNoSymlinks | NativeLinuxInterop.ResolveBeneath,
        };
        var descriptor = NativeLinuxInterop.OpenAt2(directoryLease.Descriptor, tempFileBytes, ref how);
        using (var handle = new SafeFileHandle(descriptor, ownsHandle: true))
        {
            var opened = NativeLinuxInterop.Statx(descriptor, NativeLinuxInterop.AtEmptyPath | NativeLinuxInterop.AtSymlinkNoFollow, CancellationToken.None);
            // Confirms the file just created is a regular, empty file with one link, owned by the
            // effective uid, on the anchor's device and mount. The low 12 mode bits must equal
            // StatusFileMode, so a umask that clears any of those bits causes a throw.
            if ((opened.Mode & NativeLinuxInterop.FileTypeMask) != NativeLinuxInterop.RegularFileMode
                || (opened.Mode & 0xFFF) != StatusFileMode
                || opened.NLink != 1
                || opened.Uid != NativeLinuxInterop.Geteuid()
                || opened.DevMajor != operationAnchor.Identity.DeviceMajor
                || opened.DevMinor != operationAnchor.Identity.DeviceMinor
                || opened.MountId != operationAnchor.Identity.MountId
                || opened.Size != 0)
            {
                throw new IOException("mxc_status_temp_identity_invalid");
            }

            // The FileStream wraps the owning handle. The payload is flushed to the OS, flushed to
            // disk, then fsynced explicitly before the handle is closed.
            await using (var stream = new FileStream(handle, FileAccess.Write, bufferSize: 4096))
            {
                await stream.WriteAsync(payload);
                await stream.FlushAsync();
                stream.Flush(flushToDisk: true);
                if (Fsync(descriptor) != 0)
                    throw new IOException($"mxc_status_temp_fsync_failed:{Marshal.GetLastPInvokeError()}");
            }
        }

        // Rename with flags 0 replaces any existing mxc-status.json, so a reader sees either the
        // old file or the complete new one.
        if (RenameAt2(directoryLease.Descriptor, tempFileBytes, directoryLease.Descriptor, statusFileBytes, flags: 0) != 0)
            throw new IOException($"mxc_status_rename_failed:{Marshal.GetLastPInvokeError()}");
        // Fsyncing the directory persists the rename's directory entry.
        if (Fsync(directoryLease.Descriptor) != 0)
            throw new IOException($"mxc_status_directory_fsync_failed:{Marshal.GetLastPInvokeError()}");
        operationAnchor.AssertUnchanged();
    }

    /// <summary>Drains a stream into a pre-created descriptor-bound file.</summary>
    private static async Task<StreamDrainResult> DrainStreamToPrecreatedFileAsync(
        Stream stream,
        FileStream fileStream,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        // Keeps reading to end of stream even after the cap is reached, discarding the excess, and
        // reports whether truncation happened and how many bytes were kept.
        var outputTruncated = false;
        var totalBytesWritten = 0L;

        var buffer = new byte[16 * 1024];

        while (true)
        {
            var bytesRead = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (bytesRead == 0)
                break;

            if (!outputTruncated)
            {
                var remainingCapacity = maximumBytes - totalBytesWritten;
                if (bytesRead <= remainingCapacity)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                    totalBytesWritten += bytesRead;
                }
                else
                {
                    // A partial chunk fills the file exactly to the cap. With maximumBytes 10, 8
                    // bytes already written and 5 read, remainingCapacity is 2, so 2 bytes are
                    // written, the total becomes 10 and truncation is flagged. The cast is bounded
                    // by bytesRead, which is at most 16384.
                    var remainingWrite = (int)remainingCapacity;
                    if (remainingWrite > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, remainingWrite));
                        totalBytesWritten += remainingWrite;
                    }

                    outputTruncated = true;
                }

                // Each accepted chunk is flushed as it arrives. Once truncated, no further writes
                // or flushes happen inside the loop.
                await fileStream.FlushAsync(cancellationToken);
            }
        }

        // The final flush does not pass the token, so durability is still attempted if
        // cancellation becomes requested after the stream ends.
        await fileStream.FlushAsync();
        fileStream.Flush(flushToDisk: true);
        if (Fsync((int)fileStream.SafeFileHandle.DangerousGetHandle()) != 0)
            throw new IOException($"mxc_output_fsync_failed:{Marshal.GetLastPInvokeError()}");
        return new StreamDrainResult(outputTruncated, totalBytesWritten);
    }

    /// <summary>Waits for a schema-bound release signal while watching the absolute continuation deadline.</summary>
    private static async Task WaitForReleaseSignalAsync(
        NativeLinuxDirectoryAnchor operationAnchor,
        NativeMxcLinuxSupervisorRequest request,
        CancellationToken cancellationToken)
    {
        // Polls every 25 ms for mxc-release.json for at most 120000 ms (two minutes) from the time
        // of the call. Cancellation surfaces from ThrowIfCancellationRequested or from Task.Delay.
        var releasePath = Path.Combine(operationAnchor.FullPath, "mxc-release.json");
        var timeoutAt = DateTime.UtcNow.AddMilliseconds(120000);

        while (DateTime.UtcNow < timeoutAt)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (File.Exists(releasePath))
            {
                // Existence is checked by full path, but the content is read through the anchor
                // with a 131072-byte limit. A JSON null throws.
                var release = JsonSerializer.Deserialize<NativeMxcLinuxReleaseSignal>(
                    NativeLinuxFileSecurity.ReadRegularFile(operationAnchor, "mxc-release.json", 131072, cancellationToken),
                    NativeMxcLinuxProtocol.JsonOptions) ?? throw new InvalidOperationException("mxc_release_signal_invalid");

                // The signal must be version 1 and match the request's process scope id and lease
                // nonce by ordinal comparison. A mismatch throws immediately instead of waiting
                // for another file.
                if (release.Version != 1
                    || !string.Equals(release.ProcessScopeId, request.ProcessScopeId, StringComparison.Ordinal)
                    || !string.Equals(release.LeaseNonce, request.LeaseNonce, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("mxc_release_signal_validation_failed");
                }

                return;
            }

            await Task.Delay(25, cancellationToken);
        }

        // Reached only when the deadline passes without the file appearing.
        throw new TimeoutException("mxc_gate_wait_timeout");
    }

    /// <summary>Terminates and disposes a process without allowing cleanup failures to replace the primary outcome.</summary>
    private static async Task TerminateProcessSafelyAsync(MxcProcess? process)
    {
        // A null process is a no-op.
        if (process is null)
            return;

        try
        {
            // Kill is followed by a wait of up to five seconds. Any exception, including the wait
            // timing out, is swallowed so the caller's outcome stands.
            process.Kill();
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await process.WaitAsync(timeoutCts.Token);
        }
        catch
        {
        }
        finally
        {
            // Disposal is attempted whether or not the kill and wait succeeded, and its own
            // failures are swallowed too.
            try
            {
                process.Dispose();
            }
            catch
            {
            }
        }
    }
}
