using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.NativeProcessIsolation;

public static partial class NativeMxcLinuxSupervisor
{
    /// <summary>
    /// True only when all four namespace inodes are nonzero and the workload differs from the
    /// supervisor in both the PID and the mount namespace. A zero inode makes the result false, as
    /// does sharing either namespace. For example, a workload PID namespace of 5 against a
    /// supervisor PID namespace of 5 gives false even if the mount namespaces differ.
    /// </summary>
    internal static bool AreWorkloadPidAndMountNamespacesDistinct(
        ulong workloadPidNamespace,
        ulong workloadMountNamespace,
        ulong supervisorPidNamespace,
        ulong supervisorMountNamespace) =>
        workloadPidNamespace != 0 && workloadMountNamespace != 0 &&
        supervisorPidNamespace != 0 && supervisorMountNamespace != 0 &&
        workloadPidNamespace != supervisorPidNamespace &&
        workloadMountNamespace != supervisorMountNamespace;

    /// <summary>
    /// Delegates to IsWithinAnyPath with the SystemReadOnlyRoots set, so the exact matching rule is
    /// whatever that helper applies.
    /// </summary>
    internal static bool IsSystemReadOnlyPath(string path) => IsWithinAnyPath(path, SystemReadOnlyRoots);

    /// <summary>
    /// Exact ordinal string match with no normalization, so "/bin/" or "/usr//lib" do not count as
    /// baseline mounts.
    /// </summary>
    private static bool IsRequiredSystemBaselineMount(string path) => path is "/bin" or "/lib" or "/sbin" or "/lib64" or "/usr/bin" or
        "/usr/lib" or "/usr/sbin" or "/usr/libexec" or "/usr/share";

    /// <summary>
    /// Returns an owned directory descriptor for the supervisor's own "/", which serves as the host
    /// side of the host-versus-workload identity comparisons. A failed open throws with the errno
    /// appended. A non-directory result is disposed before throwing, so the caller only ever
    /// receives a handle that it must dispose.
    /// </summary>
    private static DirectoryDescriptorHandle OpenHostRoot()
    {
        // These fixed open flags are combined with the platform directory flag. The same value is
        // used for the other path-only opens in this file.
        const ulong flags = 0x280000;
        var descriptor = OpenPath("/", flags | NativeLinuxInterop.GetDirectoryFlag());
        if (descriptor < 0)
        {
            var error = Marshal.GetLastPInvokeError();
            throw new IOException($"mxc_host_root_open_failed:{error}");
        }
        // The raw descriptor is wrapped right away so that the not-a-directory path below can
        // release it through Dispose.
        var owned = new DirectoryDescriptorHandle(descriptor);
        var identity = NativeLinuxInterop.Statx(descriptor, 0x1100, CancellationToken.None);
        if ((identity.Mode & NativeLinuxInterop.FileTypeMask) != NativeLinuxInterop.DirectoryMode)
        {
            owned.Dispose();
            throw new IOException("mxc_host_root_not_directory");
        }
        return owned;
    }

    /// <summary>
    /// Opens the workload's root through /proc/{pid}/root, with the open placed between two
    /// liveness and start-time checks. A PID can be reused by another process, so the checks before
    /// and after the open tie the descriptor to the process identified by pidfd and
    /// expectedStartTicks. Any mismatch disposes the descriptor and throws.
    /// </summary>
    private static DirectoryDescriptorHandle OpenWorkloadRoot(
        int pid,
        SafeFileHandle pidfd,
        ulong expectedStartTicks)
    {
        const ulong flags = 0x280000;
        RequirePidfdAlive(pidfd);
        if (GetProcessStartTicks(pid) != expectedStartTicks)
        {
            throw new InvalidOperationException("mxc_workload_process_identity_changed");
        }
        var descriptor = OpenPath($"/proc/{pid}/root", flags | NativeLinuxInterop.GetDirectoryFlag());
        if (descriptor < 0)
        {
            var error = Marshal.GetLastPInvokeError();
            throw new IOException($"mxc_workload_root_open_failed:{error}");
        }
        var owned = new DirectoryDescriptorHandle(descriptor);
        var identity = NativeLinuxInterop.Statx(descriptor, 0x1100, CancellationToken.None);
        if ((identity.Mode & NativeLinuxInterop.FileTypeMask) != NativeLinuxInterop.DirectoryMode)
        {
            owned.Dispose();
            throw new IOException("mxc_workload_root_not_directory");
        }
        // This second check catches the process exiting, and its PID being reused, while
        // /proc/{pid}/root was being opened and stat'ed.
        RequirePidfdAlive(pidfd);
        if (GetProcessStartTicks(pid) != expectedStartTicks)
        {
            owned.Dispose();
            throw new InvalidOperationException("mxc_workload_process_identity_changed");
        }
        return owned;
    }

    /// <summary>
    /// Looks up SyntheticMounts by mount point. Each tuple holds the mount point, filesystem,
    /// source and root, in that item order. The mount must match all four fields exactly and must
    /// be writable.
    /// </summary>
    internal static bool IsExpectedSyntheticMount(ParsedMount mount)
    {
        // When no entry matches, FirstOrDefault returns the default tuple, whose Item1 is null,
        // and the null check below turns that case into false.
        var expected = SyntheticMounts.FirstOrDefault(item => item.Item1 == mount.MountPoint);
        return expected.Item1 is not null &&
            string.Equals(mount.Root, expected.Item4, StringComparison.Ordinal) &&
            string.Equals(mount.FileSystem, expected.Item2, StringComparison.Ordinal) &&
            string.Equals(mount.Source, expected.Item3, StringComparison.Ordinal) &&
            !mount.ReadOnly;
    }

    /// <summary>
    /// Accepts the "/" mount only when it is the expected synthetic mount and the statx of the
    /// process root is a directory on that same mount id and device. This ties the parsed mountinfo
    /// line to the directory the process actually sees as its root.
    /// </summary>
    internal static bool IsRootMountBackedByProcessRoot(ParsedMount mount, StatxBuffer processRootIdentity) =>
        mount.MountPoint == "/" &&
        IsExpectedSyntheticMount(mount) &&
        (processRootIdentity.Mode & NativeLinuxInterop.FileTypeMask) == NativeLinuxInterop.DirectoryMode &&
        processRootIdentity.MountId == mount.Id &&
        processRootIdentity.DevMajor == mount.DeviceMajor &&
        processRootIdentity.DevMinor == mount.DeviceMinor;

    /// <summary>
    /// DeviceNodeMounts tuples give the path, the expected mount root, and the expected rdev major
    /// and minor. Both the host and the workload views must be that character device. The workload
    /// view must sit on this devtmpfs mount, and both views must share the device numbers and
    /// inode, which shows the workload sees the same host node and not a lookalike.
    /// </summary>
    internal static bool IsExactDeviceNodeMountIdentity(
        ParsedMount mount,
        string path,
        StatxBuffer hostIdentity,
        StatxBuffer processIdentity)
    {
        var expected = DeviceNodeMounts.FirstOrDefault(item => item.Item1 == path);
        return expected.Item1 is not null && string.Equals(mount.MountPoint, expected.Item1, StringComparison.Ordinal) &&
            string.Equals(mount.Root, expected.Item2, StringComparison.Ordinal) &&
            string.Equals(mount.FileSystem, "devtmpfs", StringComparison.Ordinal) &&
            string.Equals(mount.Source, "none", StringComparison.Ordinal) &&
            !mount.ReadOnly &&
            IsCharacterDevice(hostIdentity, expected.Item3, expected.Item4) &&
            IsCharacterDevice(processIdentity, expected.Item3, expected.Item4) &&
            processIdentity.MountId == mount.Id &&
            processIdentity.DevMajor == mount.DeviceMajor && processIdentity.DevMinor == mount.DeviceMinor &&
            hostIdentity.DevMajor == mount.DeviceMajor && hostIdentity.DevMinor == mount.DeviceMinor &&
            hostIdentity.DevMajor == processIdentity.DevMajor && hostIdentity.DevMinor == processIdentity.DevMinor &&
            hostIdentity.Ino == processIdentity.Ino;
    }

    /// <summary>
    /// Requires a read-only tmpfs mount rooted at "/resolv.conf" at one of the
    /// ResolverReadOnlyRoots paths. The host and workload statx results must both be regular files
    /// with the same device and inode, and the workload's must lie on this mount.
    /// </summary>
    internal static bool IsExactResolverFileMountIdentity(
        ParsedMount mount,
        string path,
        StatxBuffer hostIdentity,
        StatxBuffer processIdentity) =>
        ResolverReadOnlyRoots.Contains(path, StringComparer.Ordinal) &&
        string.Equals(mount.MountPoint, path, StringComparison.Ordinal) &&
        string.Equals(mount.Root, "/resolv.conf", StringComparison.Ordinal) &&
        string.Equals(mount.FileSystem, "tmpfs", StringComparison.Ordinal) &&
        string.Equals(mount.Source, "none", StringComparison.Ordinal) &&
        mount.ReadOnly &&
        (hostIdentity.Mode & NativeLinuxInterop.FileTypeMask) == NativeLinuxInterop.RegularFileMode &&
        (processIdentity.Mode & NativeLinuxInterop.FileTypeMask) == NativeLinuxInterop.RegularFileMode &&
        processIdentity.MountId == mount.Id && processIdentity.DevMajor == mount.DeviceMajor &&
        processIdentity.DevMinor == mount.DeviceMinor && hostIdentity.DevMajor == mount.DeviceMajor &&
        hostIdentity.DevMinor == mount.DeviceMinor && hostIdentity.DevMajor == processIdentity.DevMajor &&
        hostIdentity.DevMinor == processIdentity.DevMinor && hostIdentity.Ino == processIdentity.Ino;

    /// <summary>
    /// Checks the file type bits and the device number the node refers to (rdev), not the device
    /// that holds the node.
    /// </summary>
    private static bool IsCharacterDevice(StatxBuffer identity, uint expectedMajor, uint expectedMinor) =>
        (identity.Mode & NativeLinuxInterop.FileTypeMask) == NativeLinuxInterop.CharacterDeviceMode &&
        identity.RdevMajor == expectedMajor && identity.RdevMinor == expectedMinor;

    /// <summary>
    /// Reads the path twice without following symlinks and requires both reads to agree. The second
    /// read is returned, so a swap between the two lookups throws instead of yielding a mixed
    /// identity.
    /// </summary>
    private static StatxBuffer ReadStablePathIdentityAtRoot(int rootFd, string absolutePath)
    {
        var before = ReadPathIdentityAtRoot(rootFd, absolutePath, noSymlinks: true);
        var after = ReadPathIdentityAtRoot(rootFd, absolutePath, noSymlinks: true);
        if (!AreStablePathIdentities(before, after)) throw new InvalidOperationException("mxc_mount_source_identity_changed: " + absolutePath);
        return after;
    }

    /// <summary>
    /// Compares only identity fields: device, inode, mount id, full mode and rdev. Size and
    /// timestamps are left out, so writes to the file do not count as a change.
    /// </summary>
    private static bool AreStablePathIdentities(StatxBuffer before, StatxBuffer after) =>
        before.DevMajor == after.DevMajor && before.DevMinor == after.DevMinor &&
        before.Ino == after.Ino && before.MountId == after.MountId && before.Mode == after.Mode
        && before.RdevMajor == after.RdevMajor && before.RdevMinor == after.RdevMinor;

    /// <summary>
    /// This overload follows symlinks. TryReadPathIdentityAtRoot and the mount-backing checks use
    /// it.
    /// </summary>
    private static StatxBuffer ReadPathIdentityAtRoot(int rootFd, string absolutePath) =>
        ReadPathIdentityAtRoot(rootFd, absolutePath, noSymlinks: false);

    /// <summary>
    /// Resolves absolutePath beneath the root descriptor rootFd, not against the caller's
    /// filesystem view, and returns the statx of the opened object. The temporary descriptor is
    /// closed before returning.
    /// </summary>
    private static StatxBuffer ReadPathIdentityAtRoot(int rootFd, string absolutePath, bool noSymlinks)
    {
        // On Linux a fully qualified path begins with '/'. Backslashes are also rejected, so only
        // plain absolute forward-slash paths reach openat2.
        if (!Path.IsPathFullyQualified(absolutePath) || absolutePath.Contains("\\", StringComparison.Ordinal)) throw new InvalidOperationException("mxc_mount_path_not_canonical");
        // openat2 resolves relative to rootFd, so the leading '/' is removed. For example,
        // "/etc/hosts" becomes "etc/hosts", and "/" becomes "." to name the root itself.
        var relative = absolutePath == "/" ? "." : absolutePath[1..];
        var how = new OpenHow
        {
            Flags = 0x280000,
            Resolve = noSymlinks ? 0x16UL : 0x12UL
        };
        var descriptor = NativeLinuxInterop.OpenAt2(rootFd, NativeLinuxInterop.GetNullTerminatedUtf8(relative), ref how, CancellationToken.None);
        var owned = new DirectoryDescriptorHandle(descriptor);
        try { return NativeLinuxInterop.Statx(descriptor, 0x1100, CancellationToken.None); }
        finally { owned.Dispose(); }
    }

    /// <summary>
    /// Turns only FileNotFoundException from the lookup into false with a default identity. Any
    /// other failure, such as a rejected path, still propagates.
    /// </summary>
    private static bool TryReadPathIdentityAtRoot(int rootFd, string absolutePath, out StatxBuffer identity)
    {
        try { identity = ReadPathIdentityAtRoot(rootFd, absolutePath); return true; }
        catch (FileNotFoundException) { identity = default; return false; }
    }

    /// <summary>
    /// Confirms that absolutePath inside the workload root is an empty directory lying on the given
    /// mask mount. It opens the path without following symlinks, checks the directory's mount id
    /// and device, reads every entry, and stats again at the end. It returns the identity from the
    /// first stat.
    /// </summary>
    private static StatxBuffer RequireEmptyResolverMask(DirectoryDescriptorHandle processRoot, string absolutePath, ParsedMount mask)
    {
        if (!Path.IsPathFullyQualified(absolutePath) || absolutePath == "/" || absolutePath.Contains("\\", StringComparison.Ordinal)) throw new InvalidOperationException("mxc_denied_runtime_mask_path_invalid");
        var how = new OpenHow { Flags = NativeLinuxInterop.O_RDONLY | NativeLinuxInterop.GetDirectoryFlag() | NativeLinuxInterop.O_CLOEXEC,
            Resolve = 0x16 };
        // The checked cast throws on a handle value that does not fit in an int, rather than
        // truncating it.
        var descriptor = NativeLinuxInterop.OpenAt2(checked((int)processRoot.DangerousGetHandle()), NativeLinuxInterop.GetNullTerminatedUtf8(absolutePath[1..]), ref how, CancellationToken.None);
        var owned = new DirectoryDescriptorHandle(descriptor);
        try
        {
            var identity = NativeLinuxInterop.Statx(descriptor, 0x1100, CancellationToken.None);
            if ((identity.Mode & NativeLinuxInterop.FileTypeMask) != NativeLinuxInterop.DirectoryMode ||
                identity.MountId != mask.Id || identity.DevMajor != mask.DeviceMajor || identity.DevMinor != mask.DeviceMinor)
                throw new InvalidOperationException("mxc_denied_runtime_mask_identity_mismatch: " + absolutePath);
            // One 4096-byte buffer is reused for each getdents64 call. An empty directory's "."
            // and ".." records easily fit in one call.
            var bytes = new byte[4096];
            var sawDot = false; var sawDotDot = false; var completed = false; var entries = 0;
            // Stop before consuming a third non-nil directory page. An exact
            // empty mask consumes {".",".."} plus one zero-length page.
            for (var page = 0; page < 4; page++)
            {
                var read = NativeLinuxInterop.Getdents64(descriptor, bytes, CancellationToken.None);
                // A zero-byte read means the directory has been fully listed. Only this path sets
                // completed, which the final check requires.
                if (read == 0) { completed = true; break; }
                var offset = 0;
                while (offset < read)
                {
                    // Validate d_reclen before any variable-length field is read.
                    if (offset + 19 > read) throw new InvalidOperationException("mxc_denied_runtime_mask_dirent_malformed: " + absolutePath);
                    var recordLength = BitConverter.ToUInt16(bytes, offset + 16);
                    // The smallest valid record holds the 19-byte header plus at least a
                    // terminator. A record running past the bytes read would make the next offset
                    // wrong. The kernel rounds lengths up to 8 bytes, so "." has a 24-byte record:
                    // 19 + 2 = 21, rounded to 24.
                    if (recordLength < 20 || offset + recordLength > read) throw new InvalidOperationException("mxc_denied_runtime_mask_dirent_malformed: " + absolutePath);
                    var nameStart = offset + 19;
                    // The name's NUL terminator is searched for only inside this record, so a name
                    // can never be read from the next record.
                    var terminator = Array.IndexOf(bytes, (byte)0, nameStart, offset + recordLength - nameStart);
                    if (terminator < 0) throw new InvalidOperationException("mxc_denied_runtime_mask_dirent_malformed: " + absolutePath);
                    string name;
                    // Strict UTF-8 decoding throws on invalid bytes, and that is reported as an
                    // invalid entry rather than allowing a lossy name comparison.
                    try { name = NativeLinuxInterop.StrictUtf8.GetString(bytes, nameStart, terminator - nameStart); }
                    catch (DecoderFallbackException exception) { throw new InvalidOperationException("mxc_denied_runtime_mask_dirent_invalid: " + absolutePath, exception); }
                    entries++;
                    // Only "." and ".." are allowed, each at most once. Any other name, or a
                    // repeat of either, proves the directory is not empty.
                    if (name == ".") { if (sawDot) throw new InvalidOperationException("mxc_denied_runtime_mask_not_empty: " + absolutePath); sawDot = true; }
                    else if (name == "..") { if (sawDotDot) throw new InvalidOperationException("mxc_denied_runtime_mask_not_empty: " + absolutePath); sawDotDot = true; }
                    else throw new InvalidOperationException("mxc_denied_runtime_mask_not_empty: " + absolutePath);
                    if (entries > 2) throw new InvalidOperationException("mxc_denied_runtime_mask_not_empty: " + absolutePath);
                    offset += recordLength;
                }
            }
            // A second statx on the same descriptor checks that the mount id, device and inode did
            // not change while the entries were being read.
            var after = NativeLinuxInterop.Statx(descriptor, 0x1100, CancellationToken.None);
            // Passing requires the listing to have ended with a zero read, exactly two entries
            // that are "." and "..", and an unchanged identity. If four pages pass without a zero
            // read, completed stays false.
            if (!completed || entries != 2 || !sawDot || !sawDotDot || after.MountId != identity.MountId || after.DevMajor != identity.DevMajor || after.DevMinor != identity.DevMinor || after.Ino != identity.Ino) throw new InvalidOperationException("mxc_denied_runtime_mask_not_empty_or_changed: " + absolutePath);
            return identity;
        }
        finally { owned.Dispose(); }
    }

    /// <summary>
    /// Checks that path, resolved inside the workload root with symlinks followed, is the same
    /// device and inode as a previously recorded identity. Mount id is not compared. A mismatch
    /// throws the caller's own denial code.
    /// </summary>
    private static void RequireSameBackingObject(
        int processRootFd,
        string path,
        NativeLinuxFileIdentity expected,
        string denialCode)
    {
        var processIdentity = ReadPathIdentityAtRoot(processRootFd, path);
        if (processIdentity.DevMajor != expected.DeviceMajor ||
            processIdentity.DevMinor != expected.DeviceMinor ||
            processIdentity.Ino != expected.Inode)
        {
            throw new InvalidOperationException(denialCode);
        }
    }

    /// <summary>
    /// Requires path to resolve, both in the workload root and in the host root, to one file that
    /// lies on the given mount in the workload view. If expectedHostIdentity is given, the host
    /// object must also match that recorded device and inode.
    /// </summary>
    private static void RequireMountBacksExactPath(DirectoryDescriptorHandle processRoot,
        DirectoryDescriptorHandle hostRoot, ParsedMount mount, string path, NativeLinuxFileIdentity? expectedHostIdentity)
    {
        var processIdentity = ReadPathIdentityAtRoot(processRoot.DangerousGetHandle().ToInt32(), path);
        var hostIdentity = ReadPathIdentityAtRoot(hostRoot.DangerousGetHandle().ToInt32(), path);
        if (processIdentity.MountId != mount.Id || processIdentity.DevMajor != mount.DeviceMajor ||
            processIdentity.DevMinor != mount.DeviceMinor || processIdentity.DevMajor != hostIdentity.DevMajor ||
            processIdentity.DevMinor != hostIdentity.DevMinor || processIdentity.Ino != hostIdentity.Ino ||
            expectedHostIdentity is { } expected && (hostIdentity.DevMajor != expected.DeviceMajor ||
                hostIdentity.DevMinor != expected.DeviceMinor || hostIdentity.Ino != expected.Inode))
            throw new InvalidOperationException("mxc_mount_source_identity_mismatch: " + path);
    }

    /// <summary>
    /// Validates the lease file against the request and the live operation directory. The out
    /// identity is assigned from the snapshot before any check, so it is already set if a check
    /// then throws. The lease must be version 1, still unaccepted with no measurement digest or
    /// acceptance time, and bound to this request's bytes and to the current identities of the
    /// request and output files.
    /// </summary>
    private static NativeMxcLinuxOperationLease.LeaseDocument ReadAndValidateLease(
        NativeLinuxDirectoryAnchor operationAnchor,
        NativeMxcLinuxSupervisorRequest request,
        byte[] requestBytes,
        string cgroupPath,
        string invocationId,
        NativeLinuxFileIdentity cgroupIdentity,
        out NativeLinuxFileIdentity leaseFileIdentity)
    {
        var snapshot = ReadCanonicalLeaseSnapshot(operationAnchor);
        leaseFileIdentity = snapshot.FileIdentity;
        var lease = snapshot.Document;
        var requestIdentity = FileIdentity(ReadPrivateRegularPathStat(operationAnchor, "mxc-request.json"));
        var stdoutIdentity = FileIdentity(ReadPrivateRegularPathStat(operationAnchor, "mxc-stdout.bin"));
        var stderrIdentity = FileIdentity(ReadPrivateRegularPathStat(operationAnchor, "mxc-stderr.bin"));
        // The digest is "sha256:" followed by the lowercase hex SHA-256 of the exact request
        // bytes, which is 71 characters in all. It is compared as a string with the lease's
        // RequestDigest.
        var requestDigest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(requestBytes));
        if (lease.Version != 1 || lease.ProcessScopeId != request.ProcessScopeId ||
            lease.OperationIdentityDigest != NativeMxcLinuxProtocol.IdentityDigest(request.Spec.OperationIdentity) ||
            lease.UnitName != request.UnitName || lease.LeaseNonce != request.LeaseNonce ||
            lease.RequestDigest != requestDigest || lease.OperationDirectoryIdentity != operationAnchor.Identity ||
            lease.RequestIdentity != requestIdentity || lease.StandardOutputIdentity != stdoutIdentity ||
            lease.StandardErrorIdentity != stderrIdentity || lease.MeasurementConfigurationDigest is not null ||
            lease.IsolationAcceptedAtUnixMilliseconds is not null)
            throw new InvalidOperationException("mxc_lease_request_or_identity_mismatch");

        RequireExactOrUnboundSystemdIdentity(lease, invocationId, cgroupPath, cgroupIdentity);
        return lease;
    }

    /// <summary>
    /// Reads mxc-lease.json, making up to three attempts, and accepts a read only when the file
    /// identity is the same before and after it. The bytes must also be the canonical serialization
    /// of the parsed document. The returned snapshot carries the "after" identity.
    /// </summary>
    private static NativeMxcLinuxSupervisor.LeaseSnapshot ReadCanonicalLeaseSnapshot(
        NativeLinuxDirectoryAnchor operationAnchor)
    {
        const int maxAttempts = 3;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var before = FileIdentity(ReadPrivateRegularPathStat(operationAnchor, "mxc-lease.json"));
            var bytes = NativeLinuxFileSecurity.ReadRegularFile(operationAnchor, "mxc-lease.json",
                131072, CancellationToken.None);
            var after = FileIdentity(ReadPrivateRegularPathStat(operationAnchor, "mxc-lease.json"));
            // A differing identity means the name was replaced during the read. The code waits 1
            // ms and retries, and after three such attempts it throws.
            if (before != after)
            {
                Thread.Sleep(1);
                continue;
            }
            var lease = JsonSerializer.Deserialize<NativeMxcLinuxOperationLease.LeaseDocument>(bytes,
                NativeMxcLinuxProtocol.JsonOptions) ?? throw new InvalidOperationException("mxc_lease_deserialization_failed");
            // Re-serializing with the same options and requiring byte equality rejects any lease
            // text that parses to the same document but differs from its canonical form, such as
            // extra whitespace, reordered fields or unknown members.
            var canonical = JsonSerializer.SerializeToUtf8Bytes(lease, NativeMxcLinuxProtocol.JsonOptions);
            if (!bytes.AsSpan().SequenceEqual(canonical))
                throw new InvalidOperationException("mxc_lease_not_canonical");
            return new NativeMxcLinuxSupervisor.LeaseSnapshot(lease, after);
        }
        throw new InvalidOperationException("mxc_lease_identity_changed_during_read");
    }

    /// <summary>
    /// Compares the lease fields that ReadAndValidateLease binds to the request and operation
    /// files. The systemd binding and acceptance fields are left out.
    /// </summary>
    private static bool SameImmutableLeaseFields(
        NativeMxcLinuxOperationLease.LeaseDocument left,
        NativeMxcLinuxOperationLease.LeaseDocument right) =>
        left.Version == right.Version && left.ProcessScopeId == right.ProcessScopeId &&
        left.OperationIdentityDigest == right.OperationIdentityDigest && left.UnitName == right.UnitName &&
        left.LeaseNonce == right.LeaseNonce && left.RequestDigest == right.RequestDigest &&
        left.OperationDirectoryIdentity == right.OperationDirectoryIdentity &&
        left.RequestIdentity == right.RequestIdentity && left.StandardOutputIdentity == right.StandardOutputIdentity &&
        left.StandardErrorIdentity == right.StandardErrorIdentity;

    /// <summary>
    /// Compares the remaining lease fields: the systemd unit binding, the measurement digest and
    /// the acceptance timestamp.
    /// </summary>
    private static bool SameLeaseMutableState(
        NativeMxcLinuxOperationLease.LeaseDocument left,
        NativeMxcLinuxOperationLease.LeaseDocument right) =>
        left.UnitInvocationId == right.UnitInvocationId && left.ControlGroupPath == right.ControlGroupPath &&
        left.CgroupIdentity == right.CgroupIdentity &&
        left.MeasurementConfigurationDigest == right.MeasurementConfigurationDigest &&
        left.IsolationAcceptedAtUnixMilliseconds == right.IsolationAcceptedAtUnixMilliseconds;

    /// <summary>
    /// The three unit-binding fields must be either all null, which is allowed and returns early,
    /// or all set. When all are set, they must be well-formed and exactly equal to the live
    /// invocation id, cgroup path and cgroup identity.
    /// </summary>
    private static void RequireExactOrUnboundSystemdIdentity(
        NativeMxcLinuxOperationLease.LeaseDocument lease,
        string invocationId,
        string cgroupPath,
        NativeLinuxFileIdentity cgroupIdentity)
    {
        var invocationUnbound = lease.UnitInvocationId is null;
        var cgroupPathUnbound = lease.ControlGroupPath is null;
        var cgroupIdentityUnbound = lease.CgroupIdentity is null;
        if (invocationUnbound || cgroupPathUnbound || cgroupIdentityUnbound)
        {
            // A partial binding, such as an invocation id without a cgroup path, is rejected
            // instead of being treated as unbound.
            if (!invocationUnbound || !cgroupPathUnbound || !cgroupIdentityUnbound)
                throw new InvalidOperationException("mxc_lease_unit_identity_incomplete");
            return;
        }
        NativeMxcLinuxOperationLease.RequireLowerHex32(lease.UnitInvocationId,
            "mxc_lease_invocation_id_invalid");
        NativeMxcLinuxOperationLease.RequireControlGroupPath(lease.ControlGroupPath!, lease.UnitName);
        // Beyond equality, a live cgroup identity with a zero inode or mount id is refused, even
        // when the lease recorded the same zeros.
        if (lease.UnitInvocationId != invocationId || lease.ControlGroupPath != cgroupPath ||
            lease.CgroupIdentity != cgroupIdentity || cgroupIdentity.Inode == 0 ||
            cgroupIdentity.MountId == 0)
            throw new InvalidOperationException("mxc_lease_unit_identity_mismatch");
    }

    /// <summary>
    /// Opens a precreated output file beneath the operation directory, write-only, without
    /// following or crossing into other links or mounts. The file must pass the private-file checks
    /// and be empty. An initial fsync runs before the handle is wrapped in a FileStream that takes
    /// ownership. On any failure the handle is disposed, so ownership passes only on success.
    /// </summary>
    private static FileStream OpenPrecreatedOutput(
        NativeLinuxDirectoryAnchor operationAnchor,
        string fileName,
        NativeLinuxFileIdentity expectedIdentity)
    {
        // The borrowed anchor descriptor is held only while opening and is released on return. The
        // returned stream keeps its own descriptor.
        using var lease = operationAnchor.BorrowDescriptor();
        const ulong flags = NativeLinuxInterop.O_WRONLY | NativeLinuxInterop.O_CLOEXEC;
        var how = new OpenHow
        {
            Flags = flags | NativeLinuxInterop.GetNoFollowFlag(),
            Resolve = NativeLinuxInterop.ResolveBeneath | NativeLinuxInterop.ResolveNoMagicLinks |
                NativeLinuxInterop.ResolveNoSymlinks | NativeLinuxInterop.ResolveNoXdev
        };
        var descriptor = NativeLinuxInterop.OpenAt2(lease.Descriptor,
            NativeLinuxInterop.GetNullTerminatedUtf8(fileName), ref how, CancellationToken.None);
        var safeHandle = new SafeFileHandle(descriptor, ownsHandle: true);
        try
        {
            var statx = NativeLinuxInterop.Statx(descriptor, 0x1100, CancellationToken.None);
            RequirePrivateOutputStat(operationAnchor, statx, expectedIdentity, requireEmpty: true);
            if (Fsync(descriptor) != 0)
            {
                var error = Marshal.GetLastPInvokeError();
                throw new IOException($"mxc_output_initial_fsync_failed:{error}");
            }
            // The FileStream now owns safeHandle and uses a 16 KiB buffer. Disposing the stream
            // closes the descriptor.
            return new FileStream(safeHandle, FileAccess.Write, 16 * 1024);
        }
        catch
        {
            safeHandle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Re-resolves fileName and checks that it still names the expected private file. Unlike at
    /// open time, a nonzero size is allowed because output has been written.
    /// </summary>
    private static void RequireOutputPathUnchanged(
        NativeLinuxDirectoryAnchor operationAnchor,
        string fileName,
        NativeLinuxFileIdentity expectedIdentity)
    {
        var statx = ReadPrivateRegularPathStat(operationAnchor, fileName);
        RequirePrivateOutputStat(operationAnchor, statx, expectedIdentity, requireEmpty: false);
    }

    /// <summary>
    /// Opens fileName beneath the anchor and returns its statx after checking that the anchor
    /// directory is unchanged both before and after. The private-file check is given the file's own
    /// identity, so that comparison always passes and only the type, link count, owner, mode,
    /// device and mount checks can fail.
    /// </summary>
    private static StatxBuffer ReadPrivateRegularPathStat(
        NativeLinuxDirectoryAnchor anchor,
        string fileName)
    {
        anchor.AssertUnchanged();
        using var lease = anchor.BorrowDescriptor();
        const ulong flags = 0x280000;
        var how = new OpenHow
        {
            Flags = flags | NativeLinuxInterop.GetNoFollowFlag(),
            Resolve = NativeLinuxInterop.ResolveBeneath | NativeLinuxInterop.ResolveNoMagicLinks |
                NativeLinuxInterop.ResolveNoSymlinks | NativeLinuxInterop.ResolveNoXdev
        };
        var descriptor = NativeLinuxInterop.OpenAt2(lease.Descriptor,
            NativeLinuxInterop.GetNullTerminatedUtf8(fileName), ref how, CancellationToken.None);
        using var opened = new DirectoryDescriptorHandle(descriptor);
        var statx = NativeLinuxInterop.Statx(descriptor, 0x1100, CancellationToken.None);
        RequirePrivateOutputStat(anchor, statx, FileIdentity(statx), requireEmpty: false);
        anchor.AssertUnchanged();
        return statx;
    }

    private static void RequirePrivateOutputStat(
        NativeLinuxDirectoryAnchor anchor,
        StatxBuffer statx,
        NativeLinuxFileIdentity expectedIdentity,
        bool requireEmpty)
    {
        // The file must be the expected object, a regular file with exactly one link, owned by the
        // effective uid, with permission bits equal to StatusFileMode, and on the anchor's device
        // and mount. A single link means no second name refers to it. When requireEmpty is set the
        // size must also be zero.
        if (FileIdentity(statx) != expectedIdentity ||
            (statx.Mode & NativeLinuxInterop.FileTypeMask) != NativeLinuxInterop.RegularFileMode ||
            statx.NLink != 1 || statx.Uid != NativeLinuxInterop.Geteuid() ||
            (statx.Mode & 0xFFF) != StatusFileMode ||
            statx.DevMajor != anchor.Identity.DeviceMajor || statx.DevMinor != anchor.Identity.DeviceMinor ||
            statx.MountId != anchor.Identity.MountId || requireEmpty && statx.Size != 0)
            throw new IOException("mxc_output_file_identity_or_mode_invalid");
    }

    /// <summary>
    /// Identity is device, inode and mount id. Mode and size are not part of it.
    /// </summary>
    private static NativeLinuxFileIdentity FileIdentity(StatxBuffer statx) =>
        new(statx.DevMajor, statx.DevMinor, statx.Ino, statx.MountId);

    /// <summary>
    /// Accepts exactly 64 lowercase hex digits. For example, an otherwise valid nonce containing
    /// 'A', or one that is 63 characters long, is rejected.
    /// </summary>
    private static bool IsValidNonce(string nonce) =>
        nonce.Length == 64 && nonce.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Waits up to two seconds for a drain task and never throws. On timeout or failure it attaches
    /// a continuation that runs only if the task faults and reads its Exception, so a later fault
    /// is marked as observed.
    /// </summary>
    private static async Task ObserveDrainAfterTerminationAsync(Task<StreamDrainResult> task)
    {
        try { await task.WaitAsync(TimeSpan.FromSeconds(2)); }
        catch
        {
            _ = task.ContinueWith(
                completed => completed.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously |
                    TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.NotOnRanToCompletion,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Before release, both drain tasks must exist and still be running. A faulted task throws with
    /// its exception attached. A task that was canceled or has already finished means its pipe
    /// closed too early.
    /// </summary>
    private static void RequireDrainTasksActive(
        Task<StreamDrainResult>? stdoutDrainTask,
        Task<StreamDrainResult>? stderrDrainTask)
    {
        if (stdoutDrainTask is null || stderrDrainTask is null)
        {
            throw new InvalidOperationException("mxc_output_drain_not_started");
        }

        foreach (var task in new[] { stdoutDrainTask, stderrDrainTask })
        {
            if (task.IsFaulted)
            {
                throw new InvalidOperationException(
                    "mxc_output_drain_failed_before_release",
                    task.Exception);
            }
            if (task.IsCanceled || task.IsCompleted)
            {
                throw new InvalidOperationException("mxc_output_pipe_closed_before_release");
            }
        }
    }

    /// <summary>
    /// Reads /proc/{pid}/net/dev for the workload, checked before and after against the expected
    /// process start ticks and network namespace inode. This ties the text to that process and
    /// namespace. The file must be a regular file on the supervisor's own /proc mount, and it must
    /// keep its identity while the bounded read runs.
    /// </summary>
    private static string ReadProcNetworkDevices(
        int pid,
        SafeFileHandle pidfd,
        ulong expectedStartTicks,
        ulong expectedNetNamespace,
        int maxBytes)
    {
        RequirePidfdAlive(pidfd);
        if (GetProcessStartTicks(pid) != expectedStartTicks ||
            ReadNamespaceInode(pid, "net") != expectedNetNamespace)
        {
            throw new InvalidOperationException("mxc_network_namespace_identity_changed");
        }
        // The supervisor's /proc anchor gives the device and mount id that the opened file must
        // share, so a file from some other mount is refused.
        using var supervisorProc = NativeLinuxDirectoryAnchor.Open("/proc", false);
        var descriptor = OpenPath($"/proc/{pid}/net/dev", 0x80800);
        if (descriptor < 0)
        {
            var error = Marshal.GetLastPInvokeError();
            throw new IOException($"mxc_proc_network_file_open_failed:{error}");
        }
        using var owned = new DirectoryDescriptorHandle(descriptor);
        var before = NativeLinuxInterop.Statx(descriptor, 0x1100, CancellationToken.None);
        if ((before.Mode & NativeLinuxInterop.FileTypeMask) != NativeLinuxInterop.RegularFileMode ||
            before.DevMajor != supervisorProc.Identity.DeviceMajor ||
            before.DevMinor != supervisorProc.Identity.DeviceMinor ||
            before.MountId != supervisorProc.Identity.MountId)
            throw new IOException("mxc_proc_network_file_identity_invalid");
        // The read is bounded by maxBytes. The helper's label names the file in its failures.
        var bytes = ReadBoundedDescriptor(descriptor, maxBytes, "mxc_proc_network_file");
        var after = NativeLinuxInterop.Statx(descriptor, 0x1100, CancellationToken.None);
        if (after.Ino != before.Ino || after.MountId != before.MountId ||
            after.DevMajor != before.DevMajor || after.DevMinor != before.DevMinor)
            throw new IOException("mxc_proc_network_file_identity_changed");
        // Rechecking after the read detects the process exiting, or its namespace changing, while
        // the content was being read.
        RequirePidfdAlive(pidfd);
        if (GetProcessStartTicks(pid) != expectedStartTicks ||
            ReadNamespaceInode(pid, "net") != expectedNetNamespace)
        {
            throw new InvalidOperationException("mxc_network_namespace_identity_changed");
        }
        // Strict UTF-8 decoding throws on invalid bytes instead of returning replacement
        // characters.
        return NativeLinuxInterop.StrictUtf8.GetString(bytes);
    }
}
