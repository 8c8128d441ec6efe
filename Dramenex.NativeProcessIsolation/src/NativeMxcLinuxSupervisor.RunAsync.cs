/*
 * Supervises one sandboxed run under a systemd user unit on Linux, driven by a request file whose
 * directory also holds the lease, the status file and the output files. RunAsync checks the
 * request, the unit's invocation id and cgroup, the cgroup limits and the lease, then spawns a
 * Bubblewrap container through the MXC SDK. The container first runs a Python bootstrap that
 * reports its isolation on stdout and then waits. The supervisor checks that report against the
 * host process, publishes a "ready-gated" status and waits for a release signal. It then sends the
 * real command to the bootstrap and records the exit result, rewriting the status file at each
 * stage.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using Dramenex.Contracts.Execution;
using Microsoft.Mxc.Sdk.V1;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.NativeProcessIsolation;

public static partial class NativeMxcLinuxSupervisor
{
    /// <summary>
    /// Returns 2 for malformed arguments, 1 for any failure that is caught, and otherwise the
    /// workload's own exit code. Exceptions from resolving the request path or opening its
    /// directory happen before the try block, so they reach the caller and no status is written.
    /// </summary>
    public static async Task<int> RunAsync(string[]? args, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException("mxc_supervisor_requires_linux");
        }

        // Only the exact form "--request <path>" is accepted, with nothing before or after it.
        if (args is null || args.Length != 2 || args[0] != "--request" || string.IsNullOrWhiteSpace(args[1]))
        {
            return 2;
        }

        var requestPath = Path.GetFullPath(args[1]);
        NativeMxcLinuxProtocol.RequireAbsolutePath(requestPath);
        var operationDirectoryPath = Path.GetDirectoryName(requestPath)
            ?? throw new ArgumentException("mxc_request_directory_invalid");
        var requestFileName = Path.GetFileName(requestPath);
        // The status file and the output files are later written in this same anchored directory,
        // so the outer catch below can still record failures that happen once it is open.
        using var operationDirectory = NativeLinuxDirectoryAnchor.Open(operationDirectoryPath, true);
        byte[]? requestBytes = null;
        NativeMxcLinuxSupervisorRequest? request = null;
        string? invocationId = null;
        NativeMxcLinuxSupervisorStatus? status = null;
        try
        {
            operationDirectory.AssertUnchanged();
            // The request is read through the directory anchor by file name, not by the full path
            // string.
            requestBytes = NativeLinuxFileSecurity.ReadRegularFile(
                operationDirectory,
                requestFileName,
                131_072,
                cancellationToken);
            request = JsonSerializer.Deserialize<NativeMxcLinuxSupervisorRequest>(requestBytes, NativeMxcLinuxProtocol.JsonOptions)
                ?? throw new InvalidOperationException("mxc_request_deserialization_failed");
            if (request.Version != 1)
            {
                throw new ArgumentException("mxc_request_version_unsupported");
            }

            NativeMxcLinuxProtocol.RequireSpec(request.Spec);
            // The name is checked only after parsing, so a request file with a different name is
            // still read before it is rejected.
            if (!string.Equals(requestFileName, "mxc-request.json", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("mxc_request_filename_mismatch");
            }

            var expectedUnitName = NativeMxcLinuxProtocol.UnitNameForScope(request.ProcessScopeId);
            if (!string.Equals(request.UnitName, expectedUnitName, StringComparison.Ordinal))
            {
                throw new ArgumentException("mxc_unit_name_mismatch");
            }

            // Ties the request to the directory it was actually read from, using an ordinal
            // compare against the anchor's full path.
            if (!string.Equals(request.Spec.OwnedOperationDirectory, operationDirectory.FullPath, StringComparison.Ordinal))
            {
                throw new ArgumentException("mxc_operation_directory_mismatch");
            }

            // systemd sets INVOCATION_ID for the unit's process. After lowering the case it must
            // be exactly 32 characters of 0-9 or a-f, so "ABCDEF…" of length 32 passes and a
            // 36-character UUID with dashes fails.
            invocationId = Environment.GetEnvironmentVariable("INVOCATION_ID")?.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(invocationId) || invocationId.Length != 32 || invocationId.Any(static c =>
                    c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            {
                throw new InvalidOperationException("mxc_systemd_invocation_id_invalid");
            }

            // The first status is written in the "failed" state with exit code -1 before any
            // further work. A supervisor that stops without reaching a later write therefore
            // leaves a failed record behind.
            status = new NativeMxcLinuxSupervisorStatus(
                1,
                request.ProcessScopeId,
                NativeMxcLinuxProtocol.IdentityDigest(request.Spec.OperationIdentity),
                request.UnitName,
                invocationId,
                "failed",
                null,
                0,
                -1,
                "bootstrap_pending",
                false,
                false,
                null);
            await WriteStatusAtomicAsync(operationDirectory, status);

            var actualCgroup = ReadSelfCgroupPath();
            var uid = Getuid();
            var expectedCgroup = $"/user.slice/user-{uid}.slice/user@{uid}.service/app.slice/{request.UnitName}";
            if (!string.Equals(actualCgroup, expectedCgroup, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("mxc_cgroup_path_not_correlated");
            }

            // The leading slash is trimmed because Path.Combine returns the second argument alone
            // when it is rooted, which would drop "/sys/fs/cgroup".
            var cgroupPath = Path.Combine("/sys/fs/cgroup", actualCgroup.TrimStart('/'));
            using var systemdCgroup = NativeLinuxDirectoryAnchor.Open(cgroupPath, false);
            systemdCgroup.AssertUnchanged();
            ValidateCgroupLimits(systemdCgroup, request.Spec);
            NativeLinuxFileIdentity requestIdentity;
            // The request identity comes back through the out parameter and is kept with the lease
            // in leaseProgress, which every later lease check receives.
            var lease = ReadAndValidateLease(operationDirectory, request, requestBytes, actualCgroup, invocationId, systemdCgroup.Identity, out requestIdentity);
            var leaseProgress = new SupervisorLeaseProgress(lease, requestIdentity);
            using var source = NativeLinuxDirectoryAnchor.Open(request.Spec.SourceWorkspaceDirectory, false);
            using var privateHome = NativeLinuxDirectoryAnchor.Open(request.Spec.PrivateHomeDirectory, true);
            using var privateTemp = NativeLinuxDirectoryAnchor.Open(request.Spec.PrivateTempDirectory, true);
            using var allowedToolchains = new NativeLinuxDirectoryAnchorSet(request.Spec.ToolchainDirectories);
            // Walks the source tree before any anchor is rechecked, so the rechecks that follow
            // come after the walk.
            NativeLinuxFileSecurity.ValidateRegularTree(source, 100_000, cancellationToken);
            source.AssertUnchanged();
            privateHome.AssertUnchanged();
            privateTemp.AssertUnchanged();
            operationDirectory.AssertUnchanged();
            systemdCgroup.AssertUnchanged();
            var runtime = NativeMxcLinuxRuntimeMeasurement.Measure(request.Invocation);

            var runtimeDigest = ExecutionNativeStartedIsolationProofProtocol.ComputeMxcCapabilityDigest(
                runtime.RuntimeDigest,
                runtime.BridgeDigest);
            // Qualification probes skip this comparison. Every other run must have a runtime and
            // bridge digest that matches the capability digest bound in the spec.
            if (!request.Spec.IsQualificationProbe
                && !string.Equals(runtimeDigest, request.Spec.IsolationBinding.IsolationCapabilityDigest, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("mxc_isolation_capability_digest_mismatch");
            }

            var trustedPython = NativeMxcLinuxRuntimeMeasurement.ResolveTrustedBootstrapPythonExecutable();
            // The script runs under Python with -B, -I and -S, meaning no bytecode files, isolated
            // mode and no site import. Its arguments are the source, home and temp paths, then the
            // count of denied directories, those directories, and finally the toolchain
            // directories. Because the count comes first, the script can tell the denied list
            // apart from the toolchain list.
            var bootstrapCommand =
                $"exec {EscapeShellArgument(trustedPython)} -B -I -S -c {EscapeShellArgument(PythonBootstrapScript)} {EscapeShellArgument(source.FullPath)} {EscapeShellArgument(privateHome.FullPath)} {EscapeShellArgument(privateTemp.FullPath)} " +
                NativeMxcLinuxProtocol.DeniedResolverRuntimeDirectories.Count.ToString(CultureInfo.InvariantCulture) + string.Concat(NativeMxcLinuxProtocol.DeniedResolverRuntimeDirectories.Select(static path => " " + EscapeShellArgument(path))) + string.Concat(request.Spec.ToolchainDirectories.Select(static path => " " + EscapeShellArgument(path)));
            // The container timeout is 150 s longer than the workload timeout. For example,
            // TimeoutMs 60000 gives 210000. In the checked context, a negative or too-large result
            // throws OverflowException, which ends up as the denial code in the outer catch.
            var runtimeProcessTimeoutMs = checked((uint)(request.Spec.TimeoutMs + 120_000 + 30_000));
            // Only the three anchored directories are writable. Toolchain directories become
            // read-only grants unless they are listed in MxcBaselineToolchainRoots. Network access
            // is denied in both directions, loopback included, and the environment holds only
            // HOME, TMPDIR and PATH.
            var mxcRequest = new ContainerRequest(bootstrapCommand)
            {
                WorkingDirectory = request.Spec.WorkingDirectory,
                Containment = new Containment.Bubblewrap(),
                Filesystem = new FilesystemPolicy
                {
                    ReadwritePaths = [source.FullPath, privateHome.FullPath, privateTemp.FullPath],
                    ReadonlyPaths = request.Spec.ToolchainDirectories
                        .Where(path => !MxcBaselineToolchainRoots.Contains(path, StringComparer.Ordinal))
                        .ToList(),
                    DeniedPaths = [.. NativeMxcLinuxProtocol.DeniedResolverRuntimeDirectories],
                },
                Network = new NetworkPolicy
                {
                    Egress = new NetworkEgressPolicy { Default = NetworkAction.Deny },
                    Ingress = new NetworkIngressPolicy
                    {
                        Default = NetworkAction.Deny,
                        HostLoopback = NetworkAction.Deny,
                    },
                },
                Environment = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["HOME"] = privateHome.FullPath,
                    ["TMPDIR"] = privateTemp.FullPath,
                    ["PATH"] = "/usr/bin:/bin",
                },
                InheritDefaultEnvironment = false,
                TimeoutMs = runtimeProcessTimeoutMs,
            };
            var options = new SpawnOptions { Telemetry = new TelemetryConfig { Enabled = false } };
            // Both output files must already exist with the identities recorded in the lease. The
            // path checks that follow confirm the names still refer to those same files.
            using var standardOutput = OpenPrecreatedOutput(
                operationDirectory,
                "mxc-stdout.bin",
                lease.StandardOutputIdentity);
            using var standardError = OpenPrecreatedOutput(
                operationDirectory,
                "mxc-stderr.bin",
                lease.StandardErrorIdentity);
            RequireOutputPathUnchanged(
                operationDirectory,
                "mxc-stdout.bin",
                lease.StandardOutputIdentity);
            RequireOutputPathUnchanged(
                operationDirectory,
                "mxc-stderr.bin",
                lease.StandardErrorIdentity);
            // Despite its name, this source cancels both drains. It is linked to the caller's
            // token and is cancelled on any failure in the catch below.
            using var stdoutDrainCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            MxcProcess? process = null;
            SafeFileHandle? pidfd = null;
            Task<StreamDrainResult>? stdoutDrain = null;
            Task<StreamDrainResult>? stderrDrain = null;
            try
            {
                // The 30 s budget starts here and covers both the spawn and reading the bootstrap
                // line below, not each step separately.
                using var spawnCts = new CancellationTokenSource(30_000);
                using var spawnLinked = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken,
                    spawnCts.Token);
                process = await MxcContainer.SpawnAsync(
                    mxcRequest,
                    options,
                    spawnLinked.Token);
                // fork(2) cannot assign the all-forbidden PPID sentinel. If a
                // provider/native boundary produces it despite that, fail
                // closed instead of turning it into systemd-slice evidence.
                if (process.Id == 0)
                {
                    throw new InvalidOperationException("mxc_spawn_process_id_zero_forbidden");
                }
                var standardErrorStream = process.StandardError
                    ?? throw new InvalidOperationException("mxc_standard_error_unavailable");
                var standardOutputStream = process.StandardOutput
                    ?? throw new InvalidOperationException("mxc_standard_output_unavailable");
                // The child's standard input carries the release command to the bootstrap later
                // on. It stays open until then, while the bootstrap waits.
                var readinessStdout = process.StandardInput
                    ?? throw new InvalidOperationException("mxc_standard_input_unavailable");
                // stderr is drained before the bootstrap line is awaited, so stderr keeps being
                // consumed while stdout is read.
                stderrDrain = DrainStreamToPrecreatedFileAsync(
                    standardErrorStream,
                    standardError,
                    8_388_608,
                    stdoutDrainCancellation.Token);

                // The stdout drain starts only after this line has been read, so the bootstrap's
                // report is read here before any copying of stdout begins.
                var bootstrap = await ReadBootstrapObservationLineAsync(
                    standardOutputStream,
                    spawnLinked.Token);

                stdoutDrain = DrainStreamToPrecreatedFileAsync(
                    standardOutputStream,
                    standardOutput,
                    8_388_608,
                    stdoutDrainCancellation.Token);

                var expectedUid = Getuid();
                var expectedGid = Getgid();
                // Any false flag, a root uid or gid on the host side, a uid or gid different from
                // the host's, or a namespace id of zero rejects the run.
                if (!bootstrap.UserNsVerified
                    || !bootstrap.ReadOnlyHostBaseline
                    || !bootstrap.FilesystemGrantsVerified
                    || !bootstrap.NoNewPrivs
                    || !bootstrap.AllCapsDropped
                    || !bootstrap.NetworkIsolated
                    || expectedUid == 0
                    || expectedGid == 0
                    || bootstrap.UserId != expectedUid
                    || bootstrap.GroupId != expectedGid
                    || bootstrap.MountNs == 0
                    || bootstrap.PidNs == 0
                    || bootstrap.UserNs == 0
                    || bootstrap.NetNs == 0)
                {
                    // Records every failed check, not just the first, joined by commas. For
                    // example "network,user_id" means isolation was not reported and the uid did
                    // not match. The catch below then writes this status.
                    var failedChecks = new List<string>();
                    if (!bootstrap.UserNsVerified) failedChecks.Add("user_namespace");
                    if (!bootstrap.ReadOnlyHostBaseline) failedChecks.Add("readonly_baseline");
                    if (!bootstrap.FilesystemGrantsVerified) failedChecks.Add("filesystem_grants");
                    if (!bootstrap.NoNewPrivs) failedChecks.Add("no_new_privileges");
                    if (!bootstrap.AllCapsDropped) failedChecks.Add("capabilities");
                    if (!bootstrap.NetworkIsolated) failedChecks.Add("network");
                    if (expectedUid == 0 || bootstrap.UserId != expectedUid) failedChecks.Add("user_id");
                    if (expectedGid == 0 || bootstrap.GroupId != expectedGid) failedChecks.Add("group_id");
                    if (bootstrap.MountNs == 0 || bootstrap.PidNs == 0 || bootstrap.UserNs == 0 || bootstrap.NetNs == 0) failedChecks.Add("namespace_identity");
                    status = status! with { BootstrapCheckFailure = string.Join(',', failedChecks) };
                    throw new InvalidOperationException("mxc_bootstrap_security_check_failed");
                }

                if (!IsValidNonce(bootstrap.GateNonce))
                {
                    throw new InvalidOperationException("mxc_bootstrap_gate_nonce_invalid");
                }

                // Finds the host-side process for the workload through the unit's cgroup, and
                // returns its pid and start ticks.
                var hostWorkload = CorrelateHostProcessId(systemdCgroup, actualCgroup, bootstrap);
                var hostProcessId = hostWorkload.ProcessId;
                // A negative result is a failure, and the error number reported is the one read
                // from Marshal.GetLastPInvokeError.
                var pidFdValue = SyscallPidfdOpen(434, hostProcessId, 0);
                if (pidFdValue < 0)
                {
                    throw new InvalidOperationException($"mxc_pidfd_open_failed:{Marshal.GetLastPInvokeError()}");
                }

                // The pidfd refers to this one process even if its pid is later reused. The
                // start-tick comparisons before and after the security check confirm that the pid
                // still names the same process.
                pidfd = new SafeFileHandle(pidFdValue, ownsHandle: true);
                RequirePidfdAlive(pidfd);
                if (GetProcessStartTicks(hostProcessId) != hostWorkload.StartTicks)
                {
                    throw new InvalidOperationException("mxc_workload_process_identity_changed");
                }

                var hostStartTicks = hostWorkload.StartTicks;
                VerifyHostWorkloadSecurity(
                    hostProcessId,
                    pidfd,
                    hostStartTicks,
                    request.Spec,
                    bootstrap,
                    actualCgroup,
                    source,
                    privateHome,
                    privateTemp,
                    allowedToolchains);
                RequirePidfdAlive(pidfd);
                if (GetProcessStartTicks(hostProcessId) != hostStartTicks)
                {
                    throw new InvalidOperationException("mxc_workload_process_identity_changed");
                }

                var startedAt = GetProcessStartTimeUtcMs(hostStartTicks);
                // The evidence is built with an empty ConfigurationDigest, the digest is computed
                // over that form, and then the field is filled in. Anyone checking it must clear
                // the field before recomputing.
                var measurement = new ExecutionNativeStartedMxcScopeEvidence(
                    RuntimeId: "mxc-bwrap",
                    SdkVersion: "1.0.0",
                    RuntimeDigest: runtime.RuntimeDigest,
                    BridgeDigest: runtime.BridgeDigest,
                    UnitName: request.UnitName,
                    UnitInvocationId: invocationId,
                    ControlGroupPath: actualCgroup,
                    CgroupDeviceMajor: systemdCgroup.Identity.DeviceMajor,
                    CgroupDeviceMinor: systemdCgroup.Identity.DeviceMinor,
                    CgroupInode: systemdCgroup.Identity.Inode,
                    WorkloadHostProcessId: hostProcessId,
                    MountNamespaceId: bootstrap.MountNs,
                    PidNamespaceId: bootstrap.PidNs,
                    UserNamespaceId: bootstrap.UserNs,
                    NetworkNamespaceId: bootstrap.NetNs,
                    UserNamespaceVerified: bootstrap.UserNsVerified,
                    ReadOnlyHostBaseline: bootstrap.ReadOnlyHostBaseline,
                    FilesystemGrantsVerified: bootstrap.FilesystemGrantsVerified,
                    NoNewPrivileges: bootstrap.NoNewPrivs,
                    AllCapabilitiesDropped: bootstrap.AllCapsDropped,
                    NetworkIsolated: bootstrap.NetworkIsolated,
                    MemoryLimitBytes: request.Spec.MemoryLimitBytes,
                    ProcessLimit: request.Spec.ProcessLimit,
                    CpuLimitMillicores: request.Spec.CpuLimitMillicores,
                    ConfigurationDigest: string.Empty);
                var configurationDigest = ExecutionNativeStartedIsolationProofProtocol.ComputeMxcConfigurationDigest(measurement);
                measurement = measurement with { ConfigurationDigest = configurationDigest };

                // A fresh "ready-gated" status carries the measurement and the start time. It is
                // written only after the drains, output files, lease and request pass another
                // check.
                status = new NativeMxcLinuxSupervisorStatus(
                    1,
                    request.ProcessScopeId,
                    NativeMxcLinuxProtocol.IdentityDigest(request.Spec.OperationIdentity),
                    request.UnitName,
                    invocationId,
                    "ready-gated",
                    measurement,
                    startedAt,
                    null,
                    null,
                    false,
                    false,
                    null);
                RequireDrainTasksActive(stdoutDrain, stderrDrain);
                RequireOutputPathUnchanged(
                    operationDirectory,
                    "mxc-stdout.bin",
                    lease.StandardOutputIdentity);
                RequireOutputPathUnchanged(
                    operationDirectory,
                    "mxc-stderr.bin",
                    lease.StandardErrorIdentity);
                // The same time is passed twice here. After release, the second value becomes
                // releaseObservedAt.
                var measurementAcceptedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                RequireLeaseAndRequestPathsUnchanged(
                    operationDirectory,
                    leaseProgress,
                    requestBytes,
                    invocationId,
                    actualCgroup,
                    systemdCgroup.Identity,
                    configurationDigest,
                    false,
                    measurementAcceptedAt,
                    measurementAcceptedAt);
                await WriteStatusAtomicAsync(operationDirectory, status);
                // Once the release signal arrives, the lease is checked again with the released
                // flag set. Its IsolationAcceptedAtUnixMilliseconds must be present, and that
                // value is then passed into every later lease check.
                await WaitForReleaseSignalAsync(operationDirectory, request, cancellationToken);
                var releaseObservedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                RequireDrainTasksActive(stdoutDrain, stderrDrain);
                var releasedLease = RequireLeaseAndRequestPathsUnchanged(
                    operationDirectory,
                    leaseProgress,
                    requestBytes,
                    invocationId,
                    actualCgroup,
                    systemdCgroup.Identity,
                    configurationDigest,
                    true,
                    measurementAcceptedAt,
                    releaseObservedAt);
                var isolationAcceptedAt = releasedLease.IsolationAcceptedAtUnixMilliseconds
                    ?? throw new InvalidOperationException("mxc_measurement_admission_missing");

                // The release command is a single JSON line containing the bootstrap's gate nonce
                // and the spec's executable, arguments and environment.
                var releaseCommand = JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["nonce"] = bootstrap.GateNonce,
                    ["executable"] = request.Spec.ExecutablePath,
                    ["args"] = request.Spec.Arguments,
                    ["env"] = request.Spec.Environment,
                }, NativeMxcLinuxProtocol.JsonOptions);
                // The writer uses UTF-8 without a BOM so the first byte the bootstrap reads is
                // JSON. leaveOpen keeps the stream for the explicit Dispose below, which closes
                // the child's standard input after the line is flushed.
                await using (var releaseWriter = new StreamWriter(
                    readinessStdout,
                    new UTF8Encoding(false),
                    bufferSize: 4096,
                    leaveOpen: true))
                {
                    await releaseWriter.WriteLineAsync(releaseCommand);
                    await releaseWriter.FlushAsync();
                }
                readinessStdout.Dispose();
                // Status moves to "released" only after the lease and request are checked once
                // more.
                status = status! with { State = "released" };
                RequireLeaseAndRequestPathsUnchanged(
                    operationDirectory,
                    leaseProgress,
                    requestBytes,
                    invocationId,
                    actualCgroup,
                    systemdCgroup.Identity,
                    configurationDigest,
                    true,
                    measurementAcceptedAt,
                    releaseObservedAt,
                    isolationAcceptedAt);
                await WriteStatusAtomicAsync(operationDirectory, status);

                // Only the spec's TimeoutMs bounds this wait, which is shorter than the container
                // timeout set earlier. If it elapses, OperationCanceledException is thrown and the
                // catch records "cancelled".
                using var timeout = new CancellationTokenSource(request.Spec.TimeoutMs);
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
                var result = await process.WaitAsync(wait.Token);
                // The drains are awaited after the process exits and are bounded by the same
                // token. Their results supply the truncation flags.
                var stdoutCapture = await stdoutDrain.WaitAsync(wait.Token);
                var stderrCapture = await stderrDrain.WaitAsync(wait.Token);
                RequireOutputPathUnchanged(
                    operationDirectory,
                    "mxc-stdout.bin",
                    lease.StandardOutputIdentity);
                RequireOutputPathUnchanged(
                    operationDirectory,
                    "mxc-stderr.bin",
                    lease.StandardErrorIdentity);
                RequireLeaseAndRequestPathsUnchanged(
                    operationDirectory,
                    leaseProgress,
                    requestBytes,
                    invocationId,
                    actualCgroup,
                    systemdCgroup.Identity,
                    configurationDigest,
                    true,
                    measurementAcceptedAt,
                    releaseObservedAt,
                    isolationAcceptedAt);
                var exitCode = result.ExitCode;
                // Exit code 0 gives "completed" with no denial code. Any other code, for example
                // 3, gives "failed" with "nonzero_exit", and the code is still returned as the
                // supervisor's own exit code.
                var state = exitCode == 0 ? "completed" : "failed";
                var deniedCode = exitCode == 0 ? null : "nonzero_exit";
                status = status! with
                {
                    State = state,
                    ExitCode = exitCode,
                    DenialCode = deniedCode,
                    StandardOutputTruncated = stdoutCapture.Truncated,
                    StandardErrorTruncated = stderrCapture.Truncated,
                };
                await WriteStatusAtomicAsync(operationDirectory, status);
                process.Dispose();
                pidfd?.Dispose();
                return exitCode;
            }
            catch (Exception ex)
            {
                // Clean-up runs in a set order: drains are cancelled, the process is ended, the
                // pidfd is closed, and both drains are observed before the final status is
                // written.
                stdoutDrainCancellation.Cancel();
                await TerminateProcessSafelyAsync(process);
                pidfd?.Dispose();
                if (stdoutDrain is not null)
                {
                    await ObserveDrainAfterTerminationAsync(stdoutDrain);
                }
                if (stderrDrain is not null)
                {
                    await ObserveDrainAfterTerminationAsync(stderrDrain);
                }
                // Every OperationCanceledException, including one from the timeout or the spawn
                // budget, maps to "cancelled". Any other exception's message becomes the denial
                // code.
                var denialCode = ex is OperationCanceledException ? "cancelled" : ex.Message ?? "supervisor_error";
                if (status is not null)
                {
                    status = status! with
                    {
                        State = "failed",
                        ExitCode = -1,
                        DenialCode = denialCode,
                    };
                    try
                    {
                        // A failed status write is swallowed, and the method still returns 1.
                        await WriteStatusAtomicAsync(operationDirectory, status);
                    }
                    catch
                    {
                        // Preserve the original failure.
                    }
                }

                return 1;
            }
        }
        catch (Exception ex)
        {
            // Reached for failures before the container phase, and for exceptions the inner catch
            // itself throws. If no status exists yet, a placeholder with "unknown" identifiers is
            // used. In every case the measurement is cleared, the start time is zeroed and the
            // exit code is -1.
            var failed = (status ?? new NativeMxcLinuxSupervisorStatus(
                1,
                "unknown",
                "unknown",
                "unknown",
                "unknown",
                "failed",
                null,
                0,
                -1,
                null,
                false,
                false,
                null)) with
            {
                State = "failed",
                Measurement = null,
                ProcessStartedAtUnixMilliseconds = 0,
                ExitCode = -1,
            };
            failed = failed with
            {
                DenialCode = ex is OperationCanceledException
                    ? "cancelled"
                    : ex.Message ?? "supervisor_preflight_failed",
            };
            status = failed;
            try
            {
                // The status write is best effort, so the return value stays 1 even if the write
                // fails.
                await WriteStatusAtomicAsync(operationDirectory, status);
            }
            catch
            {
                // Preserve stable exit status.
            }

            return 1;
        }
    }
}
