/*
 * Checks from the host side that a running workload process is confined as expected before it is
 * relied on. The checks cover a stable process identity, no new privileges, empty capability sets,
 * a one-to-one non-root user and group mapping, separate pid, mount, user and network namespaces
 * with only loopback networking, and an exact mount table. VerifyHostWorkloadSecurity reads the
 * workload's /proc files and compares them with the supervisor's own namespace and ID-map view and
 * with the values in obs. VerifyHostMountinfo parses mountinfo through ParseMountinfo and
 * classifies each mount. Each check shown fails by throwing InvalidOperationException with a code
 * string.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.NativeProcessIsolation;

public static partial class NativeMxcLinuxSupervisor
{
    /// <summary>
    /// Runs every host-side check in a fixed order and throws on the first mismatch. The pid,
    /// start-ticks and cgroup triple is compared before anything else and again at the end. A
    /// process that exited and had its pid reused partway through is therefore rejected. Values in
    /// obs are either compared with what the host reads itself or required to differ from the
    /// supervisor's own.
    /// </summary>
    private static void VerifyHostWorkloadSecurity(
        int pid,
        SafeFileHandle pidfd,
        ulong expectedStartTicks,
        NativeMxcLinuxProcessSpec spec,
        BootstrapObservation obs,
        string expectedCgroupPath,
        NativeLinuxDirectoryAnchor sourceAnchor,
        NativeLinuxDirectoryAnchor homeAnchor,
        NativeLinuxDirectoryAnchor tempAnchor,
        NativeLinuxDirectoryAnchorSet toolchainAnchors)
    {
        RequirePidfdAlive(pidfd);
        if (GetProcessStartTicks(pid) != expectedStartTicks ||
            !string.Equals(ReadProcessCgroupPath(pid), expectedCgroupPath, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("mxc_workload_process_identity_changed");
        }

        // Held open for the whole method, because its descriptor is the root that
        // RequireSameBackingObject and the mount checks resolve paths against.
        using var processRoot = OpenWorkloadRoot(pid, pidfd, expectedStartTicks);
        // Status is parsed into a key/value map. A line with no colon, or with the colon first, is
        // skipped. A repeated key is rejected so a later duplicate cannot shadow a value.
        var rawStatus = ReadPseudoFile($"/proc/{pid}/status", 16 * 1024);
        var status = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in rawStatus.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = line.IndexOf(':');
            if (separator <= 0)
                continue;
            var key = line[..separator].Trim();
            if (!status.TryAdd(key, line[(separator + 1)..].Trim()))
            {
                throw new InvalidOperationException("mxc_host_status_duplicate_field");
            }
        }
        // The value must be exactly "1"; a missing field also fails.
        if (!status.TryGetValue("NoNewPrivs", out var noNewPrivs) || noNewPrivs != "1")
        {
            throw new InvalidOperationException("mxc_host_verification_no_new_privs_failed");
        }
        // CapEff and CapBnd must both parse as zero: no effective capabilities, and an empty
        // bounding set so none can be gained later through exec.
        if (!status.TryGetValue("CapEff", out var capEff) || !IsZeroHexCapabilitySet(capEff))
        {
            throw new InvalidOperationException("mxc_host_verification_cap_eff_not_zero");
        }
        if (!status.TryGetValue("CapBnd", out var capBnd) || !IsZeroHexCapabilitySet(capBnd))
        {
            throw new InvalidOperationException("mxc_host_verification_cap_bnd_not_zero");
        }

        // The supervisor's own uid and gid are translated through its uid_map and gid_map to host
        // IDs. These become the expected outside identity of the workload's maps.
        var supervisorPid = Environment.ProcessId;
        var currentUserMapPath = $"/proc/{supervisorPid}/uid_map";
        var currentGroupMapPath = $"/proc/{supervisorPid}/gid_map";
        var currentUserId = TranslateCurrentId(Getuid(), currentUserMapPath, "uid");
        var currentGroupId = TranslateCurrentId(Getgid(), currentGroupMapPath, "gid");
        // Uid and Gid read here are shown in the supervisor's view, so the status fields must
        // equal the supervisor's own raw uid or gid.
        VerifyEffectiveStatusId(status, "Uid", Getuid(), 1, "uid");
        VerifyEffectiveStatusId(status, "Gid", Getgid(), 1, "gid");
        // The workload map must be a single one-ID line whose inside ID matches obs and whose
        // outside ID resolves to the supervisor's host ID.
        VerifyTargetIdMap($"/proc/{pid}/uid_map", obs.UserId, currentUserId, currentUserMapPath, "uid");
        VerifyTargetIdMap($"/proc/{pid}/gid_map", obs.GroupId, currentGroupId, currentGroupMapPath, "gid");

        // The supervisor's namespace inodes come from its own /proc entry; the workload's come
        // from obs.
        var currentPidNs = ReadNamespaceInode(supervisorPid, "pid");
        var currentMountNs = ReadNamespaceInode(supervisorPid, "mnt");
        if (!AreWorkloadPidAndMountNamespacesDistinct(
                obs.PidNs,
                obs.MountNs,
                currentPidNs,
                currentMountNs))
        {
            throw new InvalidOperationException("mxc_host_namespace_identity_mismatch");
        }
        // A workload sharing the supervisor's user namespace would have the supervisor's ID maps,
        // so equal inodes are rejected.
        var currentUserNs = ReadNamespaceInode(Environment.ProcessId, "user");
        if (obs.UserNs == currentUserNs)
        {
            throw new InvalidOperationException("mxc_user_namespace_not_distinct");
        }

        // /proc/net/dev is read through the workload's network namespace. Its first two lines are
        // column headers, which is why the scan starts at index 2. Each remaining line is "name:
        // counters". Any name other than lo throws at once, and lo must appear, so a namespace
        // with no interfaces fails too.
        var netDev = ReadProcNetworkDevices(pid, pidfd, expectedStartTicks, obs.NetNs, 8 * 1024)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var loopbackPresent = false;
        for (var i = 2; i < netDev.Length; i++)
        {
            var line = netDev[i].Trim();
            var separator = line.IndexOf(':');
            if (separator <= 0)
                continue;
            var name = line[..separator].Trim();
            if (name == "lo")
            {
                loopbackPresent = true;
                continue;
            }
            throw new InvalidOperationException("mxc_network_foreign_interface_detected: " + name);
        }
        if (!loopbackPresent)
        {
            throw new InvalidOperationException("mxc_network_loopback_missing");
        }
        // Loopback-only is checked first, then that the namespace is not the supervisor's. A
        // supervisor namespace that happens to list only lo still fails here.
        var currentNetNs = ReadNamespaceInode(Environment.ProcessId, "net");
        if (obs.NetNs == currentNetNs)
            throw new InvalidOperationException("mxc_net_namespace_not_distinct");

        // mountinfo is capped at 256 KiB. The whole table is checked against spec and the anchors
        // before the per-anchor identity checks below.
        VerifyHostMountinfo(
            ReadPseudoFile($"/proc/{pid}/mountinfo", 256 * 1024),
            spec,
            processRoot,
            sourceAnchor,
            homeAnchor,
            tempAnchor,
            toolchainAnchors);

        // The source directory identity in obs must be the same device and inode as the host's
        // source anchor.
        if (obs.SourceDevMajor != sourceAnchor.Identity.DeviceMajor ||
            obs.SourceDevMinor != sourceAnchor.Identity.DeviceMinor ||
            obs.SourceInode != sourceAnchor.Identity.Inode)
        {
            throw new InvalidOperationException("mxc_source_workspace_identity_mismatch");
        }
        // The handle is narrowed to int, and checked makes an out-of-range value throw instead of
        // wrapping.
        var rootFd = checked((int)processRoot.DangerousGetHandle());
        // Each private root (source, home, temp) must resolve under the workload's root to the
        // same backing object as its host anchor.
        RequireSameBackingObject(
            rootFd,
            sourceAnchor.FullPath,
            sourceAnchor.Identity,
            "mxc_source_workspace_root_mount_mismatch");
        RequireSameBackingObject(
            rootFd,
            homeAnchor.FullPath,
            homeAnchor.Identity,
            "mxc_private_home_root_mount_mismatch");
        RequireSameBackingObject(
            rootFd,
            tempAnchor.FullPath,
            tempAnchor.Identity,
            "mxc_private_temp_root_mount_mismatch");

        // The home and temp identities in obs must also match their anchors, field by field.
        if (obs.HomeDevMajor != homeAnchor.Identity.DeviceMajor ||
            obs.HomeDevMinor != homeAnchor.Identity.DeviceMinor ||
            obs.HomeInode != homeAnchor.Identity.Inode ||
            obs.TempDevMajor != tempAnchor.Identity.DeviceMajor ||
            obs.TempDevMinor != tempAnchor.Identity.DeviceMinor ||
            obs.TempInode != tempAnchor.Identity.Inode)
        {
            throw new InvalidOperationException("mxc_private_root_observation_identity_mismatch");
        }
        // The repeated identity check ties all results above to one process. If the process
        // changed meanwhile, this throws.
        RequirePidfdAlive(pidfd);
        if (GetProcessStartTicks(pid) != expectedStartTicks ||
            !string.Equals(ReadProcessCgroupPath(pid), expectedCgroupPath, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("mxc_workload_process_identity_changed");
        }
    }

    /// <summary>
    /// Capability values in status are hex masks of up to 16 digits. "0000000000000000" passes, but
    /// "0000003fffffffff" parses to nonzero and fails. An empty string, more than 16 digits or any
    /// non-hex character also fails.
    /// </summary>
    private static bool IsZeroHexCapabilitySet(string value)
    {
        return value.Length is > 0 and <= 16 &&
            ulong.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var parsed) &&
            parsed == 0UL;
    }

    /// <summary>
    /// Picks the map extents containing currentId and requires exactly one. With the line "0 1000
    /// 1" and currentId 0, translated = 1000 + (0 - 0) = 1000. An ID in no extent, or in two
    /// overlapping ones, throws. currentId &gt;= InsideStart is tested first, so the subtraction
    /// never goes below zero.
    /// </summary>
    private static uint TranslateCurrentId(uint currentId, string mapPath, string idName)
    {
        var extents = ReadIdMap(mapPath, idName)
            .Where(map => currentId >= map.InsideStart && currentId - map.InsideStart < map.Count)
            .ToArray();
        if (extents.Length != 1)
            throw new InvalidOperationException("mxc_current_" + idName + "_not_uniquely_mapped");
        // ReadIdMap keeps each extent ending at or below 2^32, so the sum is below OutsideStart +
        // Count. The explicit check still rejects anything above uint.MaxValue before the cast.
        var translated = checked(extents[0].OutsideStart + (currentId - extents[0].InsideStart));
        if (translated > uint.MaxValue)
        {
            throw new InvalidOperationException("mxc_current_" + idName + "_translation_overflow");
        }
        return (uint)translated;
    }

    /// <summary>
    /// The workload's map is read by the supervisor, so its outside column is relative to the
    /// supervisor's user namespace. Translating it through the supervisor's own map yields the host
    /// ID. For example, take workload line "1000 0 1" with expectedInsideId 1000 and supervisor
    /// line "0 1000 1". Outside 0 translates to 1000, which must equal expectedHostId. A host ID of
    /// 0 is refused even if it matches.
    /// </summary>
    private static void VerifyTargetIdMap(
        string targetPath,
        uint expectedInsideId,
        uint expectedHostId,
        string currentMapPath,
        string idName)
    {
        var extents = ReadIdMap(targetPath, idName);
        if (extents.Count != 1 || extents[0].InsideStart != expectedInsideId || extents[0].Count != 1)
        {
            throw new InvalidOperationException("mxc_" + idName + "_map_not_exact_single_identity");
        }
        var translated = TranslateCurrentId(checked((uint)extents[0].OutsideStart), currentMapPath, idName);
        if (translated == 0 || translated != expectedHostId)
        {
            throw new InvalidOperationException("mxc_" + idName + "_map_does_not_bind_exact_nonroot_host_identity");
        }
    }

    /// <summary>
    /// Parses a uid_map or gid_map of up to 4096 bytes. Each line must be exactly three plain
    /// decimal numbers: inside start, outside start and count. Count must be nonzero, and both
    /// ranges must end at or below 2^32: "0 4294967295 1" is accepted, "0 4294967295 2" is not. A
    /// file with no lines throws.
    /// </summary>
    private static List<IdMapExtent> ReadIdMap(string path, string idName)
    {
        var lines = ReadPseudoFile(path, 4096).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0)
            throw new InvalidOperationException("mxc_" + idName + "_map_empty");
        var extents = new List<IdMapExtent>(lines.Length);
        foreach (var line in lines)
        {
            // A null separator array splits on any whitespace, and RemoveEmptyEntries absorbs the
            // column padding between the numbers.
            var parts = line.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 ||
                !ulong.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var insideStart) ||
                !ulong.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var outsideStart) ||
                !ulong.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var count) ||
                count == 0 ||
                insideStart >= uint.MaxValue + 1UL ||
                outsideStart >= uint.MaxValue + 1UL ||
                count > uint.MaxValue + 1UL - insideStart ||
                count > uint.MaxValue + 1UL - outsideStart)
            {
                throw new InvalidOperationException("mxc_" + idName + "_map_malformed");
            }
            extents.Add(new IdMapExtent(insideStart, outsideStart, count));
        }
        return extents;
    }

    /// <summary>
    /// A status Uid or Gid line holds four IDs: real, effective, saved and filesystem. All four
    /// must parse as plain decimals equal to expectedHostId, so no single ID may differ.
    /// </summary>
    private static void VerifyEffectiveStatusId(
        IReadOnlyDictionary<string, string> status,
        string key,
        uint expectedHostId,
        int effectiveIndex,
        string idName)
    {
        if (!status.TryGetValue(key, out var value))
            throw new InvalidOperationException("mxc_host_" + idName + "_status_missing");
        var parts = value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4 || effectiveIndex is < 0 or >= 4 || parts.Any(part =>
                !uint.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ||
                parsed != expectedHostId))
        {
            throw new InvalidOperationException("mxc_host_" + idName + "_status_identity_mismatch");
        }
    }

    /// <summary>
    /// Classifies each mountinfo entry and throws if it fits no allowed class. First it rejects
    /// ambiguous mount points, exposure of the operation directory and mounts nested under denied
    /// runtime roots. Then it matches denied roots, resolver file mounts, synthetic mounts,
    /// device-node mounts, writable anchor grants, and read-only system or toolchain mounts, in
    /// that order. After the loop it checks that every required mount appeared and that each denied
    /// runtime root is absent or hidden by an empty mask.
    /// </summary>
    private static void VerifyHostMountinfo(
        string mountinfoContent,
        NativeMxcLinuxProcessSpec spec,
        DirectoryDescriptorHandle processRoot,
        NativeLinuxDirectoryAnchor sourceAnchor,
        NativeLinuxDirectoryAnchor homeAnchor,
        NativeLinuxDirectoryAnchor tempAnchor,
        NativeLinuxDirectoryAnchorSet toolchainAnchors)
    {
        var mountRecords = ParseMountinfo(mountinfoContent);
        var mountPoints = new HashSet<string>(StringComparer.Ordinal);
        var exactSyntheticMounts = new HashSet<string>(StringComparer.Ordinal);
        var writableGrantMounts = new HashSet<string>(StringComparer.Ordinal);
        var hostReadOnlyMounts = new HashSet<string>(StringComparer.Ordinal);
        var seenToolchainReadOnly = new HashSet<string>(StringComparer.Ordinal);
        var deniedRuntimeMasks = new HashSet<string>(StringComparer.Ordinal);
        var deniedRuntimeUnderlays = new HashSet<string>(StringComparer.Ordinal);
        var deviceNodeGrants = new HashSet<string>(StringComparer.Ordinal);
        var deniedRuntimeRoots = NativeMxcLinuxProtocol.DeniedResolverRuntimeDirectories;
        // A mount point may appear once, except a denied runtime root, which may appear twice: one
        // tmpfs mask and one read-only underlay. A third copy, or any other repeat, is ambiguous.
        foreach (var duplicateGroup in mountRecords.GroupBy(mount => mount.MountPoint, StringComparer.Ordinal))
        {
            var allowedCopies = deniedRuntimeRoots.Contains(duplicateGroup.Key, StringComparer.Ordinal) ? 2 : 1;
            if (duplicateGroup.Count() > allowedCopies)
            {
                throw new InvalidOperationException("mxc_mountpoint_ambiguous: " + duplicateGroup.Key);
            }
        }
        using var hostRoot = OpenHostRoot();
        var hostRootFd = checked((int)hostRoot.DangerousGetHandle());
        var processRootFd = checked((int)processRoot.DangerousGetHandle());
        // Keys are the three writable roots; the loop grants them and refuses other mounts nested
        // beneath them.
        var observedAnchors = new Dictionary<string, NativeLinuxDirectoryAnchor>(StringComparer.Ordinal)
        {
            [sourceAnchor.FullPath] = sourceAnchor,
            [homeAnchor.FullPath] = homeAnchor,
            [tempAnchor.FullPath] = tempAnchor
        };
        foreach (var mount in mountRecords)
        {
            // Applies the same repeat rule again inside the main loop.
            if (!mountPoints.Add(mount.MountPoint) &&
                !deniedRuntimeRoots.Contains(mount.MountPoint, StringComparer.Ordinal))
            {
                throw new InvalidOperationException("mxc_mountpoint_ambiguous: " + mount.MountPoint);
            }
            // Nothing may be mounted at or beneath the operation directory.
            if (IsWithinPath(mount.MountPoint, spec.OwnedOperationDirectory))
                throw new InvalidOperationException("mxc_mount_operation_metadata_exposed");
            // A denied runtime root may itself be a mount point, but nothing may sit strictly
            // beneath one.
            if (deniedRuntimeRoots.Any(root => mount.MountPoint != root && IsWithinPath(mount.MountPoint, root)))
            {
                throw new InvalidOperationException("mxc_denied_runtime_nested_mount_exposed: " + mount.MountPoint);
            }
            if (deniedRuntimeRoots.Contains(mount.MountPoint, StringComparer.Ordinal))
            {
                // Two forms are accepted at a denied root. One is a writable tmpfs mounted from
                // its own root, the mask. The other is a read-only mount whose device matches the
                // host path's device and which is a directory on the host, the underlay. 0xF000
                // and 0x4000 are the st_mode file-type mask and directory type. Each form may
                // appear once per root; anything else is invalid.
                if (mount.FileSystem == "tmpfs" &&
                    mount.Source == "tmpfs" &&
                    mount.Root == "/" &&
                    !mount.ReadOnly)
                {
                    if (!deniedRuntimeMasks.Add(mount.MountPoint))
                    {
                        throw new InvalidOperationException("mxc_denied_runtime_mask_ambiguous: " + mount.MountPoint);
                    }
                    continue;
                }
                if (mount.ReadOnly &&
                    TryReadPathIdentityAtRoot(hostRootFd, mount.MountPoint, out var underlayStat) &&
                    underlayStat.DevMajor == mount.DeviceMajor &&
                    underlayStat.DevMinor == mount.DeviceMinor &&
                    (underlayStat.Mode & 0xF000) == 0x4000)
                {
                    if (!deniedRuntimeUnderlays.Add(mount.MountPoint))
                    {
                        throw new InvalidOperationException(
                            "mxc_denied_runtime_underlay_ambiguous: " + mount.MountPoint);
                    }
                    continue;
                }
                throw new InvalidOperationException("mxc_denied_runtime_mount_invalid: " + mount.MountPoint);
            }
            // Host and workload identities of the resolver file are checked against the mount
            // entry. Each is then read again and compared, so a path swapped during the check is
            // caught.
            if (ResolverReadOnlyRoots.Contains(mount.MountPoint, StringComparer.Ordinal))
            {
                var hostStat = ReadStablePathIdentityAtRoot(hostRootFd, mount.MountPoint);
                var workloadStat = ReadStablePathIdentityAtRoot(processRootFd, mount.MountPoint);
                if (!IsExactResolverFileMountIdentity(mount, mount.MountPoint, hostStat, workloadStat) ||
                    !AreStablePathIdentities(
                        hostStat,
                        ReadStablePathIdentityAtRoot(hostRootFd, mount.MountPoint)) ||
                    !AreStablePathIdentities(
                        workloadStat,
                        ReadStablePathIdentityAtRoot(processRootFd, mount.MountPoint)))
                {
                    throw new InvalidOperationException("mxc_resolver_file_mount_invalid: " + mount.MountPoint);
                }
                hostReadOnlyMounts.Add(mount.MountPoint);
                continue;
            }
            // The item type is a value type, so no match yields a default whose Destination is
            // null.
            var synthetic = SyntheticMounts.FirstOrDefault(item => item.Destination == mount.MountPoint);
            if (synthetic.Destination is not null)
            {
                // A synthetic mount must match its expected shape and be writable.
                if (!IsExpectedSyntheticMount(mount) || mount.ReadOnly)
                    throw new InvalidOperationException("mxc_synthetic_mount_topology_invalid: " + mount.MountPoint);
                // For the root mount, the workload root is stat'ed twice. It must be stable and
                // must be the object behind the "/" entry.
                if (mount.MountPoint == "/")
                {
                    var rootFd = checked((int)processRoot.DangerousGetHandle());
                    var before = NativeLinuxInterop.Statx(rootFd, 0x1100, CancellationToken.None);
                    var after = NativeLinuxInterop.Statx(rootFd, 0x1100, CancellationToken.None);
                    if (!AreStablePathIdentities(before, after) || !IsRootMountBackedByProcessRoot(mount, after))
                    {
                        throw new InvalidOperationException("mxc_synthetic_mount_topology_invalid: /");
                    }
                }
                exactSyntheticMounts.Add(mount.MountPoint);
                continue;
            }
            // Device nodes get the same double-read identity check as resolver files.
            if (DeviceNodeMounts.Any(item => item.Destination == mount.MountPoint))
            {
                var hostStat = ReadStablePathIdentityAtRoot(hostRootFd, mount.MountPoint);
                var workloadStat = ReadStablePathIdentityAtRoot(processRootFd, mount.MountPoint);
                if (!IsExactDeviceNodeMountIdentity(
                        mount,
                        mount.MountPoint,
                        hostStat,
                        workloadStat) ||
                    !AreStablePathIdentities(
                        hostStat,
                        ReadStablePathIdentityAtRoot(hostRootFd, mount.MountPoint)) ||
                    !AreStablePathIdentities(
                        workloadStat,
                        ReadStablePathIdentityAtRoot(processRootFd, mount.MountPoint)))
                {
                    throw new InvalidOperationException("mxc_device_node_mount_invalid: " + mount.MountPoint);
                }
                deviceNodeGrants.Add(mount.MountPoint);
                continue;
            }

            // Any of these pseudo or memory filesystems that reaches this point was not an
            // expected synthetic, denied-root or device mount, and is rejected.
            if (mount.FileSystem is "proc" or "devtmpfs" or "devpts" or "tmpfs" or "sysfs" or "mqueue")
            {
                throw new InvalidOperationException("mxc_synthetic_mount_unexpected: " + mount.MountPoint);
            }

            // The three writable roots must be mounted read-write and must resolve on both sides
            // to the anchor's identity.
            if (observedAnchors.TryGetValue(mount.MountPoint, out var grantedRootAnchor))
            {
                if (mount.ReadOnly)
                    throw new InvalidOperationException("mxc_mount_grant_not_writable: " + mount.MountPoint);
                RequireMountBacksExactPath(
                    processRoot,
                    hostRoot,
                    mount,
                    mount.MountPoint,
                    grantedRootAnchor.Identity);
                writableGrantMounts.Add(mount.MountPoint);
                continue;
            }

            // A mount beneath a writable root would replace part of it, so it is refused.
            if (observedAnchors.Keys.Any(root => IsWithinPath(mount.MountPoint, root)))
                throw new InvalidOperationException("mxc_nested_mount_beneath_writable_grant: " + mount.MountPoint);

            // Past the writable roots, every remaining mount must be read-only.
            if (!mount.ReadOnly)
                throw new InvalidOperationException("mxc_mount_unauthorized_host_rw: " + mount.MountPoint);
            // A system read-only path must back the same host path. When a toolchain anchor sits
            // exactly at that path, its identity is also required and the anchor counts as seen.
            if (IsSystemReadOnlyPath(mount.MountPoint))
            {
                var systemAnchor = toolchainAnchors.Anchors.FirstOrDefault(anchor =>
                    string.Equals(anchor.FullPath, mount.MountPoint, StringComparison.Ordinal));
                RequireMountBacksExactPath(
                    processRoot,
                    hostRoot,
                    mount,
                    mount.MountPoint,
                    systemAnchor?.Identity);
                hostReadOnlyMounts.Add(mount.MountPoint);
                if (systemAnchor is not null)
                    seenToolchainReadOnly.Add(systemAnchor.FullPath);
                continue;
            }
            // Other read-only mounts must lie at or under a toolchain anchor. Only a mount at the
            // anchor's own path is bound to the anchor's identity and counted as seen.
            var anchor = toolchainAnchors.Anchors.FirstOrDefault(anchor =>
                IsWithinPath(mount.MountPoint, anchor.FullPath));
            if (anchor is not null)
            {
                RequireMountBacksExactPath(
                    processRoot,
                    hostRoot,
                    mount,
                    mount.MountPoint,
                    mount.MountPoint == anchor.FullPath ? anchor.Identity : null);
                if (mount.MountPoint == anchor.FullPath)
                    seenToolchainReadOnly.Add(anchor.FullPath);
                continue;
            }
            throw new InvalidOperationException("mxc_mount_unauthorized_host_ro: " + mount.MountPoint);
        }
        // The sets collect only matched destinations, so a count below the expected length, or an
        // unmatched root or anchor, means a required mount was missing.
        if (exactSyntheticMounts.Count != SyntheticMounts.Length ||
            deviceNodeGrants.Count != DeviceNodeMounts.Length ||
            !observedAnchors.Keys.All(writableGrantMounts.Contains) ||
            !toolchainAnchors.Anchors.All(anchor => seenToolchainReadOnly.Contains(anchor.FullPath)))
        {
            throw new InvalidOperationException("mxc_mount_required_grant_missing");
        }
        // For each denied root, a host path that exists must be a directory and must be masked. A
        // mask must be empty and must not be the host directory itself. With no mask, the path
        // must not exist inside the workload at all.
        foreach (var deniedRoot in deniedRuntimeRoots)
        {
            var hostPathExists = TryReadPathIdentityAtRoot(hostRootFd, deniedRoot, out var hostStat);
            var masked = deniedRuntimeMasks.Contains(deniedRoot);
            if (hostPathExists &&
                (hostStat.Mode & 0xF000) != 0x4000)
            {
                throw new InvalidOperationException(
                    "mxc_denied_runtime_host_path_not_directory: " + deniedRoot);
            }
            if (hostPathExists && !masked)
            {
                throw new InvalidOperationException(
                    "mxc_denied_runtime_host_binding_not_masked: " + deniedRoot);
            }
            if (masked)
            {
                // The earlier loop allowed at most one mask per root, so Single finds exactly one
                // entry.
                var entry = mountRecords.Single(mount =>
                    mount.MountPoint == deniedRoot &&
                    mount.FileSystem == "tmpfs" &&
                    mount.Source == "tmpfs" &&
                    mount.Root == "/" &&
                    !mount.ReadOnly);
                var deniedStat = RequireEmptyResolverMask(processRoot, deniedRoot, entry);
                if (hostPathExists &&
                    deniedStat.DevMajor == hostStat.DevMajor &&
                    deniedStat.DevMinor == hostStat.DevMinor &&
                    deniedStat.Ino == hostStat.Ino)
                {
                    throw new InvalidOperationException(
                        "mxc_denied_runtime_host_binding_visible: " + deniedRoot);
                }
            }
            else if (TryReadPathIdentityAtRoot(processRootFd, deniedRoot, out _))
            {
                throw new InvalidOperationException("mxc_denied_runtime_path_unmasked: " + deniedRoot);
            }
        }
        // /etc and at least one required system baseline mount must be among the verified
        // read-only host mounts.
        if (!hostReadOnlyMounts.Contains("/etc") ||
            !hostReadOnlyMounts.Any(IsRequiredSystemBaselineMount))
        {
            throw new InvalidOperationException("mxc_host_ro_baseline_mount_missing");
        }
    }

    /// <summary>
    /// Field 0 is the mount id, 2 the major:minor device, 3 the root within the filesystem, 4 the
    /// mount point and 5 the per-mount options. After the first "-" come the filesystem type and
    /// the source. A line needs at least 10 fields, six before the "-" and three after it. For
    /// example, "25 1 8:1 / /data rw - ext4 /dev/sda1 rw" gives id 25, device 8:1, root "/", mount
    /// point "/data", writable, type ext4 and source "/dev/sda1".
    /// </summary>
    private static List<ParsedMount> ParseMountinfo(string content)
    {
        var mounts = new List<ParsedMount>();
        foreach (var line in content.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = line.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            var separator = Array.IndexOf(fields, "-");
            if (fields.Length < 10 || separator < 6 || separator + 3 >= fields.Length ||
                !ulong.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var mountId))
            {
                throw new InvalidOperationException("mxc_mountinfo_line_malformed");
            }
            var majorMinor = fields[2].Split(':');
            if (majorMinor.Length != 2 ||
                !uint.TryParse(majorMinor[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major) ||
                !uint.TryParse(majorMinor[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor))
            {
                throw new InvalidOperationException("mxc_mountinfo_device_malformed");
            }
            // Exactly one of "ro" and "rw" must appear in the per-mount options; neither or both
            // throws.
            var mountOptions = fields[5].Split(',');
            var readOnly = mountOptions.Contains("ro", StringComparer.Ordinal);
            var readWrite = mountOptions.Contains("rw", StringComparer.Ordinal);
            if (readOnly == readWrite)
                throw new InvalidOperationException("mxc_mountinfo_access_mode_invalid");
            mounts.Add(new ParsedMount(
                mountId,
                major,
                minor,
                DecodeMountField(fields[3]),
                DecodeMountField(fields[4]),
                readOnly,
                fields[separator + 1],
                DecodeMountField(fields[separator + 2])));
        }
        // An empty table is rejected, since every later check needs at least the root mount.
        if (mounts.Count == 0)
            throw new InvalidOperationException("mxc_mountinfo_empty");
        return mounts;
    }

    /// <summary>
    /// Undoes the octal escapes mountinfo uses for space, tab, newline and backslash; "/mnt/a\040b"
    /// becomes "/mnt/a b". Backslash is replaced last, so "\134040" becomes the literal text "\040"
    /// and not a space.
    /// </summary>
    private static string DecodeMountField(string value)
    {
        return value
            .Replace("\\040", " ", StringComparison.Ordinal)
            .Replace("\\011", "\t", StringComparison.Ordinal)
            .Replace("\\012", "\n", StringComparison.Ordinal)
            .Replace("\\134", "\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches the root itself or anything below it at a "/" boundary. Root "/home/u" matches
    /// "/home/u/x" but not "/home/user". A trailing slash on root is ignored, and root "/" matches
    /// every absolute path.
    /// </summary>
    private static bool IsWithinPath(string path, string root)
    {
        return string.Equals(path, root, StringComparison.Ordinal) ||
            path.StartsWith(root.TrimEnd('/') + "/", StringComparison.Ordinal);
    }

    /// <summary>
    /// True if path is within any of the roots by the same rule; false for an empty sequence.
    /// </summary>
    private static bool IsWithinAnyPath(string path, IEnumerable<string> roots)
    {
        return roots.Any(root => IsWithinPath(path, root));
    }
}
