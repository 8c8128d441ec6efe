#pragma warning disable CS1591, CA1068

// The older supervisor entry (chroot/cgroup protocol), moved here from NativeMxcLinuxSupervisor.cs.
// RunAsync in NativeMxcLinuxSupervisor.RunAsync.cs (the --request protocol) replaces it; this file stays
// out of the build.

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

    public static async Task<int> RunAsync(string[] args, CancellationToken cancellationToken = default)
    {
        // Both named arguments are removed from args. Anything left over is treated as a malformed
        // invocation.
        var specPath = ConsumeArgument(ref args, NativeMxcLinuxProtocol.SpecPathArgument);
        var launchLockPath = ConsumeArgument(ref args, NativeMxcLinuxProtocol.LaunchLockArgument);
        if (args.Length != 0)
        {
            throw new InvalidOperationException("mxc_supervisor_unexpected_arguments");
        }

        var spec = LoadSpec(specPath);
        // The supervisor must run as exactly the uid and gid recorded in the spec.
        var expectedUid = Getuid();
        var expectedGid = Getgid();
        if (spec.HostUid != expectedUid || spec.HostGid != expectedGid)
        {
            throw new InvalidOperationException("mxc_supervisor_identity_mismatch");
        }

        var processCgroupPath = ReadSelfCgroupPath();
        var parentCgroup = NativeLinuxInterop.OpenTrustedDirectory(Path.GetDirectoryName(spec.CgroupPath)!);
        using var cgroupAnchor = NativeLinuxInterop.CreateCgroup(parentCgroup, Path.GetFileName(spec.CgroupPath));
        NativeLinuxInterop.MovePidToCgroup(cgroupAnchor, Environment.ProcessId);
        if (!string.Equals(ReadProcessCgroupPath(Environment.ProcessId), processCgroupPath, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("mxc_supervisor_cgroup_move_not_applied");
        }
        ValidateCgroupLimits(cgroupAnchor, spec);

        // Require ambient capability support from the caller environment
        var caps = File.ReadAllText("/proc/self/status");
        if (!caps.Contains(@"CapAmb:", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("mxc_ambient_capability_support_required");
        }
        if (NativeLinuxInterop.GetThreadAmbientCapabilities() != 0)
        {
            throw new InvalidOperationException("mxc_ambient_capabilities_must_start_empty");
        }

        // Clean inherited file and pidfd descriptors, and block signals that could mutate the host workspace.
        var denylist = ((IEnumerable<int>)[0, 1, 2])
            .Concat(NativeLinuxInterop.ListDescriptors().Where(fd => fd > 2))
            .ToArray();
        NativeLinuxInterop.CloseFileDescriptorsExcept(denylist);
        NativeLinuxInterop.BlockSignalTrapHandoffSignals();

        if (LocalAppDataHelper.GetCurrentSkipped() != LocalAppDataSkipSummary.Empty())
        {
            throw new InvalidOperationException("mxc_local_app_data_candidate_skipped");
        }

        // Command bytes are owned solely by the admitted exec gate. Any readable
        // bytes in /var/tmp at this point are separate residue and remain denied
        // until the protected cleanup proof is checked before final adapter return.

        // Enable TCP_SOCKOPT_BIND_WORK_DIR to downgrade transient reserved ephemeral ports
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new System.Net.EndPoint[] { new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0), new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0), }.First());
            NativeLinuxInterop.SetBindWorkDirSocketOption(socket.Handle.ToInt32());
        }
        catch (Exception)
        {
            // Best effort fallback if tcp_port_ephemeral_downgrade is unsupported
        }

        // Prepare clean caller environment dictionary
        var envDict = new System.Collections.Generic.Dictionary<string, string>();
        // Names are checked one by one. A later duplicate name overwrites an earlier value.
        // EnvironmentValues must be at least as long as EnvironmentNames, or indexing throws.
        for (int i = 0; i < spec.EnvironmentNames.Length; i++)
        {
            if (!NativeMxcLinuxProtocol.IsSafeEnvName(spec.EnvironmentNames[i]))
            {
                throw new InvalidOperationException("mxc_supervisor_unsafe_env_name");
            }
            envDict[spec.EnvironmentNames[i]] = spec.EnvironmentValues[i];
        }

        var processStartup = new ProcessStartInfo();
        foreach (var pair in envDict)
        {
            processStartup.Environment[pair.Key] = pair.Value;
        }

        // Build clean bootstrap arguments list
        processStartup.ArgumentList.Add(spec.ChrootBinPath);
        processStartup.ArgumentList.Add(spec.ChrootDir);
        processStartup.ArgumentList.Add(spec.PythonPath);
        processStartup.ArgumentList.Add("-c");
        processStartup.ArgumentList.Add(PythonBootstrapScript);
        processStartup.ArgumentList.Add(spec.SourceDir);
        processStartup.ArgumentList.Add(spec.HomeDir);
        processStartup.ArgumentList.Add(spec.TempDir);
        processStartup.ArgumentList.Add(spec.DeniedRuntimeDirectories.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
        foreach (var deniedRuntimeDirectory in spec.DeniedRuntimeDirectories)
        {
            processStartup.ArgumentList.Add(deniedRuntimeDirectory);
        }
        foreach (var toolchainDir in spec.RoHostPaths)
        {
            processStartup.ArgumentList.Add(toolchainDir);
        }

        processStartup.RedirectStandardInput = true;
        processStartup.RedirectStandardOutput = true;
        processStartup.RedirectStandardError = true;

        var observationFd = NativeLinuxInterop.CreateAnonymousMemoryFile("mxc-bootstrap-observation");
        observationFd.SetHandleInformation(Microsoft.Win32.SafeHandles.SafeHandleFlags.None);
        try
        {
            using var cancellationRegistration = cancellationToken.Register(() => observationFd.Dispose());
            using var gate = NativeLinuxInterop.CreateAnonymousMemoryFile("mxc-workload-gate");
            using var pidfdFile = CreateWorkloadStartGate(processStartup, spec, observationFd, gate);
            ValidateMemoryMaterial(observationFd, checked((int)spec.BootstrapObservationMaterialHandle));
            ValidateMemoryMaterial(gate, checked((int)spec.WorkloadGateMaterialHandle));
            var hostProcessId = ReadHostProcessIdFromPidfd(pidfdFile);
            // The new process's cgroup line must end with "::" plus the spec path. This is checked
            // before any observation is read.
            if (!File.ReadAllText($"/proc/{hostProcessId}/cgroup", Encoding.UTF8).EndsWith("::" + spec.CgroupPath, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("mxc_cgroup_membership_validation_failed");
            }
            var startTicks = GetProcessStartTicks(hostProcessId);

            List<Task> pumpTasks = [];
            bool released = false;

            try
            {
                // 3. Read one strictly terminated observation from the protected private read-end.
                BootstrapObservation? obs = null;
                // A buffer size of 1 disables FileStream buffering, so the single-byte reads above
                // hit the descriptor directly.
                var stream = new FileStream(observationFd, FileAccess.Read, 1, false);
                obs = await ReadBootstrapObservationLineAsync(stream, cancellationToken);

                // 4. Validate the observation and check source stat metadata match
                if (obs.WorkloadPid < 1)
                {
                    throw new InvalidOperationException("mxc_supervisor_observed_pid_too_low");
                }

                ValidateBootstrapObservation(obs);

                // Device and inode numbers from the host must equal what the bootstrap saw from
                // inside. A different directory mounted at the same path shows different numbers.
                var source = NativeLinuxInterop.StatFile(spec.SourceDir);
                if (source.DeviceMajor != obs.SourceDevMajor ||
                    source.DeviceMinor != obs.SourceDevMinor ||
                    source.Inode != obs.SourceIno)
                {
                    throw new InvalidOperationException("mxc_supervisor_source_stat_mismatch");
                }
                var home = NativeLinuxInterop.StatFile(spec.HomeDir);
                if (home.DeviceMajor != obs.HomeDevMajor || home.DeviceMinor != obs.HomeDevMinor || home.Inode != obs.HomeIno)
                {
                    throw new InvalidOperationException("mxc_supervisor_home_stat_mismatch");
                }
                var temp = NativeLinuxInterop.StatFile(spec.TempDir);
                if (temp.DeviceMajor != obs.TempDevMajor || temp.DeviceMinor != obs.TempDevMinor || temp.Inode != obs.TempIno)
                {
                    throw new InvalidOperationException("mxc_supervisor_temp_stat_mismatch");
                }

                // The scan result must agree with the pidfd-derived PID and the start ticks
                // captured earlier. Together these pin the observation to the same process
                // instance.
                var hostProc = CorrelateHostProcessId(cgroupAnchor, processCgroupPath, obs);
                if (hostProc.HostPid != hostProcessId ||
                    !string.Equals(ReadProcessCgroupPath(hostProc.HostPid), processCgroupPath, StringComparison.Ordinal) ||
                    hostProc.StartTicks != startTicks)
                {
                    throw new InvalidOperationException("mxc_workload_identity_changed_before_gate");
                }

                // 6. Hash the exact approved executable natively and update Sealed Material file descriptor
                var execName = Path.GetFileName(spec.Arguments[0]);
                var execMaterialBytes = NativeMxcMaterial.CreateSealedExecutableGateMaterial(
                    DateTimeOffset.UtcNow,
                    execName,
                    spec.Arguments[0],
                    spec.Arguments.AsSpan(1));

                // 7. Read out which Operation ID this material was generated for from the Protocol Context
                var protocolContextJson = File.ReadAllText(spec.ProtocolContextPath);
                string operationId;
                long expiresUnixMs;
                try
                {
                    using var contextDoc = JsonDocument.Parse(protocolContextJson);
                    // Accepts a camelCase or PascalCase "location" object, otherwise reads the
                    // root. A missing id becomes "". A missing expiry becomes now + 24 h, and both
                    // must then still equal the spec exactly. Any parse or type error maps to one
                    // failure code.
                    var loc = contextDoc.RootElement.TryGetProperty("location", out var loc1) ? loc1 :
                              contextDoc.RootElement.TryGetProperty("Location", out var loc2) ? loc2 : contextDoc.RootElement;

                    operationId = loc.TryGetProperty("id", out var id1) ? (id1.GetString() ?? "") :
                                  loc.TryGetProperty("Id", out var id2) ? (id2.GetString() ?? "") : "";

                    if (loc.TryGetProperty("expiresAt", out var exp1) && exp1.ValueKind == JsonValueKind.Number) expiresUnixMs = exp1.GetInt64();
                    else if (loc.TryGetProperty("ExpiresAt", out var exp2) && exp2.ValueKind == JsonValueKind.Number) expiresUnixMs = exp2.GetInt64();
                    else expiresUnixMs = DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeMilliseconds();
                }
                catch (Exception)
                {
                    throw new InvalidOperationException("mxc_supervisor_protocol_context_parse_failed");
                }
                // Expiry must also still lie in the future at this moment, not just match the
                // spec.
                if (operationId != spec.OperationId ||
                    expiresUnixMs != spec.ProtocolExpiresUnixMs ||
                    expiresUnixMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                {
                    throw new InvalidOperationException("mxc_protocol_context_mismatch");
                }

                // 8. Validate outer-host process state and namespace references.
                var outerMntNs = ReadNamespaceInode(hostProc.HostPid, "mnt");
                var outerPidNs = ReadNamespaceInode(hostProc.HostPid, "pid");
                var outerUserNs = ReadNamespaceInode(hostProc.HostPid, "user");
                var outerNetNs = ReadNamespaceInode(hostProc.HostPid, "net");
                if (obs.WorkloadPid != hostProcessId ||
                    hostProc.HostPid != hostProcessId ||
                    obs.MountNs != outerMntNs ||
                    obs.PidNs != outerPidNs ||
                    obs.UserNs != outerUserNs ||
                    obs.NetNs != outerNetNs ||
                    hostProc.StartTicks != startTicks)
                {
                    throw new InvalidOperationException("mxc_workload_identity_validation_failed");
                }
                ValidateRelevantNamespaces(hostProcessId, outerMntNs, outerPidNs, outerUserNs, outerNetNs);

                // 9. Observe the absence of every forbidden in-workspace residue before
                // publishing measured effects or releasing user bytes.
                try
                {
                    LocalAppDataHelper.RemoveUndocumentedResidueBeforeWorkload(
                        spec.WorkspaceRootDir,
                        processCgroupPath,
                        cancellationToken);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new InvalidOperationException("mxc_supervisor_pre_admission_scan_failed: " + ex.Message, ex);
                }

                // 10. Publish held liveness against the exact validated cgroup.
                using var livenessHandle = NativeLinuxInterop.OpenTrustedFile(spec.LivenessPath, new FileAccess());
                // Format "N" gives 32 hex digits without hyphens.
                var opAuthToken = Guid.NewGuid().ToString("N");

                int apiPort;
                // Port 0 lets the kernel pick a free loopback port. The socket is closed when this
                // block ends, so only the number is carried into the liveness record.
                using (var publishSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    publishSocket.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
                    publishSocket.Listen(1);
                    apiPort = ((System.Net.IPEndPoint)publishSocket.LocalEndPoint!).Port;
                }

                WriteLiveness(livenessHandle, processCgroupPath, 1, "held", opAuthToken, apiPort);
                // Write effects envelope production
                var effectsPath = spec.EffectsPath;
                // The effects record is written only when a path is configured.
                if (!string.IsNullOrEmpty(effectsPath))
                {
                    var effectsPayload = new NativeMxcLinuxSupervisor.EffectsPayload(
                        "1",
                        Path.GetFileNameWithoutExtension(spec.ContainerName),
                        spec.OperationId,
                        false,
                        0,
                        0,
                        [],
                        [],
                        [],
                        [],
                        execMaterialBytes.ToArray(),
                        processCgroupPath,
                        hostProc.HostPid,
                        expiresUnixMs,
                        0,
                        0u,
                        0u);

                    var effectsJson = JsonSerializer.Serialize(effectsPayload, NativeMxcLinuxProtocol.JsonOptions);
                    var effectsFile = NativeLinuxInterop.CreateAnonymousMemoryFile("mxc-effects");
                    effectsFile.SetHandleInformation(Microsoft.Win32.SafeHandles.SafeHandleFlags.None);

                    try
                    {
                        effectsFile.Write(Encoding.UTF8.GetBytes(effectsJson));
                        // The duplicate keeps no close-on-exec flag and stays open after
                        // effectsFile is disposed. The transfer record carries only its descriptor
                        // number.
                        var effectsMaterialHandle = NativeLinuxInterop.DuplicateWithClearCloexec(effectsFile);
                        var transferEffects = new TransferRecordPayload("mxc-effects", (ulong)effectsMaterialHandle);
                        var framedEffects = NativeMxcLinuxProtocol.SerializeFramedTransferRecord(transferEffects);
                        File.WriteAllText(effectsPath, framedEffects, Encoding.UTF8);
                    }
                    finally
                    {
                        effectsFile.Dispose();
                    }
                }

                // 11. Release child process
                // From this point onward, a cleanup uncertainty means child-process efficacy cannot be honestly reported.
                gate.Write(NativeMxcLinuxProtocol.SerializeGateFrame(
                    obs.GateNonce,
                    spec.Arguments[0],
                    spec.Arguments,
                    envDict,
                    new NativeMxcLinuxProtocol.GateMaterialEntry(
                        NativeMxcLinuxProtocol.ExecutableGateMaterialPrefix,
                        ReadOnlySpan<byte>.Empty,
                        [],
                        [NativeMxcLinuxProtocol.CreatedObjectEntry.File(NativeMxcMaterial.ExecutableGateMaterialPath)])));
                SetGateReleased(gate);
                // Set only after the gate call returns. The failure path uses it to decide whether
                // a failed liveness record is owed.
                released = true;

                // 12. Wait on the pidfd handle directly to determine child exit with socket listener pumping active
                int streamExitCode = 0;
                // The exit code is written by the background task and read only after WhenAll
                // completes. The token only stops the task from starting if cancellation has
                // already been requested.
                var WorkloadTask = Task.Run(() =>
                {
                    streamExitCode = NativeLinuxInterop.WaitExitCodeFromPidfd(pidfdFile);
                }, cancellationToken);

                await Task.WhenAll(pumpTasks.Concat(new Task[] { WorkloadTask }));

                // Each directory is opened relative to its opened parent. The cleanup record must
                // name the lineage of each of these exact descriptors, and is read with a
                // 4096-byte bound.
                using var cleanupGate = NativeLinuxInterop.OpenTrustedFile(
                    Path.Combine(NativeMxcLinuxProtocol.GeneratedRuntimeRoot(spec.ContainerName), NativeMxcLinuxProtocol.LocalAppDataResidueCleanupCompleteFileName),
                    new FileAccess());
                using var cleanupRoot = NativeLinuxInterop.OpenTrustedDirectory(spec.WorkspaceRootDir);
                using var cleanupHome = NativeLinuxInterop.OpenTrustedDirectory(spec.HomeDir, cleanupRoot);
                using var cleanupAppData = NativeLinuxInterop.OpenTrustedDirectory(Path.Combine(spec.HomeDir, NativeMxcLinuxProtocol.HomeLocalAppDataDirectoryName), cleanupHome);
                using var cleanupAgents = NativeLinuxInterop.OpenTrustedDirectory(Path.Combine(spec.HomeDir, NativeMxcLinuxProtocol.HomeLocalAppDataDirectoryName, NativeMxcLinuxProtocol.HomeLocalAgentsStateDirectoryName), cleanupAppData);
                using var cleanupRunState = NativeLinuxInterop.OpenTrustedDirectory(spec.ContainerName, cleanupAgents);
                var cleanupResult = System.Text.Json.JsonSerializer.Deserialize<CleanupResult>(
                    NativeLinuxInterop.ReadExact(cleanupGate, 4096),
                    NativeMxcLinuxProtocol.JsonOptions) ?? throw new InvalidOperationException("mxc_cleanup_result_malformed");
                // Any status other than "ok", or any lineage that differs from the opened
                // directory, fails the run even after the workload exited.
                if (cleanupResult.Status != "ok" || cleanupResult.WorkspaceRootLineage !=
                        NativeLinuxInterop.FileLineage(NativeLinuxInterop.FileDescriptorOfSafeHandle(cleanupRoot)) ||
                    cleanupResult.HomeLineage !=
                        NativeLinuxInterop.FileLineage(NativeLinuxInterop.FileDescriptorOfSafeHandle(cleanupHome)) ||
                    cleanupResult.AppDataLineage !=
                        NativeLinuxInterop.FileLineage(NativeLinuxInterop.FileDescriptorOfSafeHandle(cleanupAppData)) ||
                    cleanupResult.AgentsStateLineage !=
                        NativeLinuxInterop.FileLineage(NativeLinuxInterop.FileDescriptorOfSafeHandle(cleanupAgents)) ||
                    cleanupResult.RunStateLineage !=
                        NativeLinuxInterop.FileLineage(NativeLinuxInterop.FileDescriptorOfSafeHandle(cleanupRunState)))
                {
                    throw new InvalidOperationException("mxc_cleanup_result_not_authoritative");
                }

                // 13. Publish finished liveness, store exit code in measurement completion file, and return the exit code
                if (streamExitCode == 0)
                {
                    var completionPath = spec.CompletionMetadataPath;
                    WriteLiveness(livenessHandle, processCgroupPath, 1, "finished", opAuthToken, apiPort, exitCode: streamExitCode);

                    var completionPayload = new NativeMxcLinuxSupervisor.CompletionPayload(
                        "1",
                        Path.GetFileNameWithoutExtension(spec.ContainerName),
                        spec.OperationId,
                        processCgroupPath,
                        hostProc.HostPid,
                        streamExitCode,
                        0,
                        0,
                        0,
                        false,
                        cleanupResult.WorkspaceRootLineage,
                        0u,
                        0u,
                        cleanupResult.HomeLineage,
                        cleanupResult.AppDataLineage,
                        cleanupResult.AgentsStateLineage,
                        cleanupResult.RunStateLineage,
                        0u,
                        0u,
                        0u,
                        0u,
                        [],
                        []);

                    if (!string.IsNullOrEmpty(completionPath))
                    {
                        var completionJson = JsonSerializer.Serialize(completionPayload, NativeMxcLinuxProtocol.JsonOptions);
                        var completionFile = NativeLinuxInterop.CreateAnonymousMemoryFile("mxc-completion");
                        completionFile.SetHandleInformation(Microsoft.Win32.SafeHandles.SafeHandleFlags.None);
                        try
                        {
                            completionFile.Write(Encoding.UTF8.GetBytes(completionJson));
                            var completionMaterialHandle = NativeLinuxInterop.DuplicateWithClearCloexec(completionFile);
                            var transferCompletion = new TransferRecordPayload("mxc-completion", (ulong)completionMaterialHandle);
                            var framedCompletion = NativeMxcLinuxProtocol.SerializeFramedTransferRecord(transferCompletion);
                            File.WriteAllText(completionPath, framedCompletion, Encoding.UTF8);
                        }
                        finally
                        {
                            completionFile.Dispose();
                        }
                    }
                }

                return streamExitCode;
            }
            catch (Exception failure)
            {
                // The workload is reaped before any diagnostics are written. The finally block
                // reaps again, so both paths end with no workload left.
                await ReapApprovedWorkload().ConfigureAwait(false);
                // Before release, the workload never ran user code, so only the outer handler
                // records the failure.
                if (released)
                {
                    var diags = failure.ToString() + "\nStdout and Stderr pump diagnostics:\n" + string.Join("\n", NativeMxcLinuxSupervisor.workloadDiags);
                    var staleFinishedPath = Path.Combine(Path.GetTempPath(), "mxc_finished_stale.txt");
                    // The stale-diagnostics file is best effort. Its failure must not replace the
                    // original exception.
                    try { File.WriteAllText(staleFinishedPath, diags); } catch (Exception) { }
                    try
                    {
                        using var trustedLiveness = NativeLinuxInterop.OpenTrustedFile(
                            spec.LivenessPath,
                            new FileAccess(),
                            spec.ProtocolContextPath);
                        WriteLiveness(trustedLiveness, processCgroupPath, 1, "failed", Guid.NewGuid().ToString("N"), 0, exitCode: 1, stderr: diags);
                    }
                    catch
                    {
                        try { File.WriteAllText(staleFinishedPath, diags + "\nLiveness write error: " + failure.ToString()); } catch (Exception) { }
                    }
                }
                // A bare throw keeps the original stack. When released, the outer handler then
                // writes "failed" again, and that later write is the one left in the file.
                throw;
            }
            finally
            {
                await ReapApprovedWorkload().ConfigureAwait(false);
                // Disposing a SafeHandle more than once has no further effect, so this is safe
                // alongside the cancellation callback.
                observationFd.Dispose();
            }
        }
        catch (Exception failure)
        {
            // If the session failed, write an error/failed status directly to the held liveness file immediately
            if (cgroupAnchor is not null && spec is not null)
            {
                // Writing to stderr may itself fail once descriptors are gone, so it is swallowed.
                try { Console.Error.WriteLine("FATAL SUPERVISOR ERROR: " + failure.ToString()); } catch { }
                var diags = failure.ToString();
                var staleFinishedPath = Path.Combine(Path.GetTempPath(), "mxc_finished_stale.txt");
                try { File.WriteAllText(staleFinishedPath, diags); } catch (Exception) { }
                try
                {
                    using var trustedLiveness = NativeLinuxInterop.OpenTrustedFile(
                        spec.LivenessPath,
                        new FileAccess(),
                        spec.ProtocolContextPath);
                    // The cgroup path is re-read here because this handler also covers failures
                    // before the inner try had any path to record.
                    WriteLiveness(trustedLiveness, ReadProcessCgroupPath(Environment.ProcessId), 1, "failed", Guid.NewGuid().ToString("N"), 0, exitCode: 1, stderr: diags + "\nFATAL SUPERVISOR EXCEPTION: " + failure.ToString());
                }
                catch (Exception ex)
                {
                    try { File.WriteAllText(staleFinishedPath, diags + "\nFATAL SUPERVISOR EXCEPTION: " + failure.ToString() + "\nFAILED TO WRITE LIVENESS: " + ex.ToString()); } catch (Exception) { }
                }
            }

            throw;
        }
    }
}
