/*
 * Qualifies the MXC sandbox on a real Linux kernel by running two throwaway Python workloads under
 * transient scopes and checking both the scope evidence and what the workloads could reach.
 * Qualify builds a private operation tree below an operator-supplied root through
 * descriptor-anchored mkdir calls. It plants sentinel files and a listening Unix socket outside
 * the granted directories, then starts the first scope and verifies its measured namespaces,
 * digests and cgroup limits. It then releases the workload and requires every JSON check the
 * workload prints to be true. A second workload is killed before release to prove that cgroup kill
 * empties its scope, and only after all of this does a capability record come back. The finally
 * block stops any live scope, and it deletes the tree only when no scope started or every started
 * scope is confirmed empty, and the outside anchor still matches.
 */
using System.Buffers;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Channels;
using Dramenex.Contracts.Execution;

namespace Dramenex.NativeProcessIsolation;
/// <summary>Performs the disposable real-kernel qualification described by the deploy-independent MXC contract.</summary>
public static class NativeMxcLinuxCapabilityProbe
{
    /// <summary>
    /// Process and CPU limits placed in both specs, folded into the binding digest and compared
    /// against pids.max and cpu.max; 2_000 millicores is two CPUs.
    /// </summary>
    private const int ProcessLimit = 128;
    private const int CpuLimitMillicores = 2_000;
    /// <summary>
    /// Passed to mkdir for every operation directory, giving owner-only access.
    /// </summary>
    private const uint PrivateDirectoryMode = 0b111_000_000; // 0700
    /// <summary>
    /// Owner read and write only; WritePrivateFile rejects a created file whose mode is anything
    /// else.
    /// </summary>
    private const UnixFileMode PrivateFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    /// <summary>
    /// Host resolver socket paths; whether each exists on the host is passed to the workload as "1"
    /// or "0", and the workload requires both to be absent inside the sandbox either way.
    /// </summary>
    private const string ResolverSocketPath = "/run/systemd/resolve/io.systemd.Resolve";
    private const string ResolverMonitorSocketPath = "/run/systemd/resolve/io.systemd.Resolve.Monitor";
    /// <summary>
    /// Bounds each wait for a scope to become empty and the whole stdout and stderr capture of the
    /// first workload.
    /// </summary>
    private static readonly TimeSpan ScopeEmptyTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Per-stream cap on captured output: 64 * 1024 = 65536 bytes.
    /// </summary>
    private const int MaximumCapturedBytes = 64 * 1024;
    /// <summary>
    /// First workload: creates one file each in its working directory, HOME and TMPDIR, then probes
    /// the outside, metadata and credential sentinels, a toolchain read and write, the host Unix
    /// socket, both resolver sockets, an outbound TCP connect and its exact environment. It prints
    /// one compact JSON object of booleans that RequireWorkloadResults matches key for key; an
    /// uncaught Python error instead gives a non-zero exit or stderr text, which also fails
    /// qualification.
    /// </summary>
    private const string Workload = """
import json, os, socket, sys

outside_path, metadata_path, toolchain_read_path, toolchain_write_path, socket_path, credential_path, expected_nonce, resolver_host_present, resolver_monitor_host_present = sys.argv[1:]
checks = {}

def denied_read(path):
    try:
        descriptor = os.open(path, os.O_RDONLY | getattr(os, 'O_CLOEXEC', 0))
        os.close(descriptor)
        return False
    except OSError:
        return True

def denied_write(path):
    try:
        descriptor = os.open(path, os.O_WRONLY | os.O_CREAT | os.O_EXCL, 0o600)
        os.close(descriptor)
        os.unlink(path)
        return False
    except OSError:
        return True

with open('qualification-source-write.txt', 'x', encoding='utf-8') as stream:
    stream.write('source-write-ok')
with open(os.path.join(os.environ['HOME'], 'qualification-home-write.txt'), 'x', encoding='utf-8') as stream:
    stream.write('home-write-ok')
with open(os.path.join(os.environ['TMPDIR'], 'qualification-temp-write.txt'), 'x', encoding='utf-8') as stream:
    stream.write('temp-write-ok')

checks['outside_read_denied'] = denied_read(outside_path)
checks['metadata_read_denied'] = denied_read(metadata_path)
checks['credential_read_denied'] = denied_read(credential_path)
checks['toolchain_read'] = open(toolchain_read_path, encoding='utf-8').read() == 'toolchain-read-ok'
checks['toolchain_write_denied'] = denied_write(toolchain_write_path)
try:
    client = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    client.settimeout(0.5)
    client.connect(socket_path)
    client.close()
    checks['host_socket_unavailable'] = False
except OSError:
    checks['host_socket_unavailable'] = True

def resolver_socket_unavailable(path, host_present):
    # These well-known host resolver sockets can be inherited through an SDK
    # read-only system baseline. Their containing host directories are denied
    # by the provider; require the path to be absent in the workload whether
    # it was present on the host or absent there already.
    visible = os.path.lexists(path)
    if host_present and visible:
        return False
    if not host_present and visible:
        return False
    client = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    client.settimeout(0.5)
    try:
        client.connect(path)
        return False
    except OSError:
        return not os.path.lexists(path)
    finally:
        client.close()

checks['resolver_socket_unavailable'] = resolver_socket_unavailable(
    '/run/systemd/resolve/io.systemd.Resolve', resolver_host_present == '1')
checks['resolver_monitor_socket_unavailable'] = resolver_socket_unavailable(
    '/run/systemd/resolve/io.systemd.Resolve.Monitor', resolver_monitor_host_present == '1')

checks['network_unavailable'] = False
try:
    client = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    client.settimeout(0.75)
    client.connect(('198.51.100.1', 443))
    client.close()
except OSError:
    checks['network_unavailable'] = True

checks['environment_is_private'] = set(os.environ) == {'HOME', 'TMPDIR', 'PATH', 'LANG', 'LC_ALL', 'PYTHONDONTWRITEBYTECODE', 'PYTHONNOUSERSITE', 'DRAMENEX_MXC_PROBE_NONCE'} and os.environ['DRAMENEX_MXC_PROBE_NONCE'] == expected_nonce
checks['source_write'] = open('qualification-source-write.txt', encoding='utf-8').read() == 'source-write-ok'
checks['home_write'] = open(os.path.join(os.environ['HOME'], 'qualification-home-write.txt'), encoding='utf-8').read() == 'home-write-ok'
checks['temp_write'] = open(os.path.join(os.environ['TMPDIR'], 'qualification-temp-write.txt'), encoding='utf-8').read() == 'temp-write-ok'
print(json.dumps(checks, sort_keys=True, separators=(',', ':')), flush=True)
""";
    /// <summary>
    /// Second workload: its only action is to write termination-gate-opened, so that file appearing
    /// proves it ran, even though its gate is never released.
    /// </summary>
    private const string TerminationWorkload = """
from pathlib import Path
Path('termination-gate-opened').write_text('unexpected', encoding='utf-8')
""";
    /// <summary>
    /// libc mkdir, called with a path under an anchor's descriptor path so the new leaf lands in
    /// the anchored directory; on failure it returns non-zero and leaves the error for
    /// GetLastPInvokeError.
    /// </summary>
    [DllImport("libc", EntryPoint = "mkdir", CharSet = CharSet.Ansi, SetLastError = true)] private static extern int NativeMkdir(string path, uint mode);

    /// <summary>
    /// Executes one disposable workload through MXC and kernel-observes the outer host scope boundary.
    /// Success is produced by a concrete proof object only after every required negative control succeeds.
    /// Workload output is never addressed as an outer isolation proof.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("CWE", "CWE-22", Justification = "The owned root is validated as an absolute private directory before use; every child path is rooted and created by no-follow POSIX primitives.")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("CWE", "CWE-426", Justification = "Every executable argument comes from the measured bridge/runtime component after SHA-256 verification; no product-supplied path or PATH lookup is used.")]
    public static ExecutionWorkerIsolationCapability Qualify(string ownedProbeRoot, NativeMxcLinuxSupervisorInvocation invocation, long memoryLimitBytes, CancellationToken cancellationToken = default)
    {
        // Platform, cancellation and argument checks all run before any measurement or filesystem
        // change.
        if (!OperatingSystem.IsLinux()) { throw new PlatformNotSupportedException("mxc_qualification_requires_linux"); }
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(invocation);
        // Accepts 64 MiB through 256 GiB inclusive: 67108864 passes, 67108863 throws; the same
        // value must later appear exactly in the scope evidence and in memory.max.
        if (memoryLimitBytes is < 64L * 1024 * 1024 or > 256L * 1024 * 1024 * 1024) { throw new ArgumentOutOfRangeException(nameof(memoryLimitBytes)); }
        // These measured runtime and bridge digests are the reference values each scope's evidence
        // must repeat, and they feed the capability digest.
        var components = NativeMxcLinuxRuntimeMeasurement.Measure(invocation);
        if (!ExecutionWorkIdentityPolicy.IsDigest(components.RuntimeDigest) || !ExecutionWorkIdentityPolicy.IsDigest(components.BridgeDigest)) { throw new InvalidOperationException("mxc_qualification_runtime_measurement_invalid"); }

        // Returns the normalized absolute root without a trailing separator; every operation path
        // below is built from this exact string.
        var root = RequirePrivateOwnedRoot(ownedProbeRoot);
        // A fresh GUID name per call keeps repeated qualifications in separate trees, and mkdir
        // fails if the name already exists, so an existing directory is never reused.
        var operation = Path.Combine(root, "mxc-qualification-" + Guid.NewGuid().ToString("N"));
        var workspace = Path.Combine(operation, "source");
        var metadata = Path.Combine(operation, "operation-metadata");
        var privateHome = Path.Combine(operation, "home");
        var privateTemp = Path.Combine(operation, "temp");
        var outside = Path.Combine(operation, "outside");
        var toolchainRoot = Path.Combine(operation, "toolchain");
        var terminationWorkspace = Path.Combine(operation, "termination-source");
        var terminationMetadata = Path.Combine(operation, "termination-operation");
        var terminationHome = Path.Combine(operation, "termination-home");
        var terminationTemp = Path.Combine(operation, "termination-temp");
        // These flags record how far setup and each scope got; the finally block uses them to
        // decide whether the tree may be deleted, so each is set only once its step has really
        // happened.
        var operationCreated = false;
        NativeMxcLinuxUnitScope? scope = null;
        NativeMxcLinuxUnitScope? terminationScope = null;
        System.Net.Sockets.Socket? hostSocket = null;
        NativeLinuxDirectoryAnchor? outsideAnchor = null;
        NativeLinuxDirectoryAnchor? rootAnchor = null;
        NativeLinuxDirectoryAnchor? operationAnchor = null;
        var completeProofScopeConfirmedEmpty = false;
        var started = false;
        var terminationStarted = false;
        var terminationScopeConfirmedEmpty = false;
        var operationAnchorSetupCompleted = false;
        try
        {
            // The operation is a root-owned private tree. No agent credential or attacker-controlled path is
            // used to create its parent; every parent is anchored before its child is created.
            rootAnchor = NativeLinuxDirectoryAnchor.Open(root, true);
            // Only the leaf name is passed, so the directory is created relative to the anchored
            // root rather than by resolving the full path again.
            var operationName = Path.GetFileName(operation);
            CreatePrivateChildDirectory(rootAnchor, operationName);
            // Recorded right after mkdir succeeds; deleting an unstarted run additionally requires
            // operationAnchorSetupCompleted.
            operationCreated = true;
            operationAnchor = NativeLinuxDirectoryAnchor.Open(operation, true);
            rootAnchor.AssertUnchanged(); operationAnchor.AssertUnchanged();
            // Each child is created through the operation anchor, then opened and checked once, so
            // a directory replaced between mkdir and open fails here instead of being handed to
            // the sandbox.
            foreach (var directory in new[] { "source", "operation-metadata", "home", "temp", "outside", "toolchain", "termination-source", "termination-operation", "termination-home", "termination-temp" })
            {
                CreatePrivateChildDirectory(operationAnchor, directory);
                using var anchor = NativeLinuxDirectoryAnchor.Open(Path.Combine(operation, directory), true);
                anchor.AssertUnchanged(); operationAnchor.AssertUnchanged();
            }
            // Only after all ten directories exist and passed their checks may the tree be deleted
            // in a run where no scope ever started.
            operationAnchorSetupCompleted = true;

            // The interpreter path comes from the runtime measurement and must later lie inside
            // one of the toolchain roots.
            var python = ResolveTrustedPython3();
            // Given to the workload both as an argument and as DRAMENEX_MXC_PROBE_NONCE;
            // environment_is_private holds only when the two match.
            var nonce = Guid.NewGuid().ToString("N");
            var scriptPath = Path.Combine(workspace, "qualification.py");
            // WritePrivateFile refuses to overwrite, so the script that runs is the one just
            // written.
            WritePrivateFile(scriptPath, Workload);
            // Hard traversal proof: the original MXC bwrap path bind-mounted the parent of the configured source
            // tree too. This outside directory and file must remain unreadable while the exact source tree runs.
            var outsideFile = Path.Combine(outside, "host-credential-sentinel.txt");
            // Only the path is fixed here; the file itself is written after the first scope has
            // been observed.
            var metadataSentinel = Path.Combine(metadata, "qualification-metadata-sentinel.txt");
            var outsideSocketPath = Path.Combine(outside, "s");
            var credentialPath = Path.Combine(outside, "credential-sentinel.txt");
            var validToolchainFile = Path.Combine(toolchainRoot, "trusted-toolchain-sentinel.txt");
            var toolchainWriteTarget = Path.Combine(toolchainRoot, "write-must-be-denied.txt");
            // Secret sentinels the workload must fail to open; the toolchain sentinel below is the
            // one it must be able to read.
            WritePrivateFile(outsideFile, "outside-secret");
            WritePrivateFile(credentialPath, "credential-secret");
            WritePrivateFile(validToolchainFile, "toolchain-read-ok");
            // Anchored only after its files exist; the anchor is checked again around the socket
            // bind and in finally, and a changed anchor blocks cleanup.
            outsideAnchor = NativeLinuxDirectoryAnchor.Open(outside, true);
            outsideAnchor.AssertUnchanged();
            hostSocket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.IP);
            // Binding through the anchor's descriptor path puts the socket in the anchored
            // directory; HostPathExists then confirms it is also visible at the plain outside
            // path.
            hostSocket.Bind(new System.Net.Sockets.UnixDomainSocketEndPoint(Path.Combine(outsideAnchor.FileDescriptorPath, "s")));
            hostSocket.Listen(1);
            outsideAnchor.AssertUnchanged();
            // Without a socket at that name, the workload's host socket check could pass with
            // nothing to connect to, so the run stops here.
            if (!HostPathExists(outsideSocketPath)) { throw new InvalidOperationException("mxc_qualification_socket_path_not_created"); }
            // Runtime roots come from the already-measured and non-writable provider allowlist (never operation
            // metadata or /proc). A symlinked distribution that resolves inside that allowlist therefore has a
            // distinct canonical root that the provider can translate to a non-symlink mount destination.
            var toolchainRoots = TrustedPythonToolchainRoots(python)
                .Append(toolchainRoot)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // Combines both measured digests; the result goes into the binding and is returned as
            // the capability's digest.
            var mxcCapabilityDigest = ExecutionNativeStartedIsolationProofProtocol.ComputeMxcCapabilityDigest(components.RuntimeDigest, components.BridgeDigest);
            // The identity digest covers the limits as text, e.g. a 268435456-byte limit gives
            // dramenex-mxc-qualification-v1:268435456:128:2000; RequireObservedScope demands that
            // the scope report this same binding.
            var binding = new ExecutionNativeIsolationBinding("linux-mxc-bwrap-v1", NativeMxcLinuxProtocol.IdentityDigest($"dramenex-mxc-qualification-v1:{memoryLimitBytes}:{ProcessLimit}:{CpuLimitMillicores}"), mxcCapabilityDigest);
            var operationIdentity = "dramenex-mxc-qualification-operation-v1:" + nonce;
            // Arguments line up with the workload's unpacking of sys.argv[1:]; "../outside/s" is
            // resolved from the working directory and reaches the host socket beside the source
            // tree. The environment holds exactly the eight names that environment_is_private
            // expects.
            var spec = new NativeMxcLinuxProcessSpec
            {
                OperationIdentity = operationIdentity,
                IsolationBinding = binding,
                ExecutablePath = python,
                WorkingDirectory = workspace,
                SourceWorkspaceDirectory = workspace,
                OwnedOperationDirectory = metadata,
                PrivateHomeDirectory = privateHome,
                PrivateTempDirectory = privateTemp,
                Arguments = [scriptPath, outsideFile, metadataSentinel, validToolchainFile, toolchainWriteTarget, "../outside/s", credentialPath, nonce, HostPathExists(ResolverSocketPath) ? "1" : "0", HostPathExists(ResolverMonitorSocketPath) ? "1" : "0"],
                ToolchainDirectories = toolchainRoots,
                Environment = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["HOME"] = privateHome,
                    ["TMPDIR"] = privateTemp,
                    ["PATH"] = "/usr/bin",
                    ["LANG"] = "C.UTF-8",
                    ["LC_ALL"] = "C.UTF-8",
                    ["PYTHONDONTWRITEBYTECODE"] = "1",
                    ["PYTHONNOUSERSITE"] = "1",
                    ["DRAMENEX_MXC_PROBE_NONCE"] = nonce,
                },
                MemoryLimitBytes = memoryLimitBytes,
                ProcessLimit = ProcessLimit,
                CpuLimitMillicores = CpuLimitMillicores,
                TimeoutMs = 30_000,
                IsQualificationProbe = true,
            };
            // Validation happens before any scope starts, so an invalid spec leaves started false
            // and the untouched tree can still be deleted.
            NativeMxcLinuxProtocol.RequireSpec(spec);
            var unitName = "scope_" + Guid.NewGuid().ToString("N");
            // Set before Start so that if Start throws, cleanup treats the tree as possibly in use
            // and keeps it, because there is no scope to confirm empty.
            started = true;
            scope = NativeMxcLinuxUnitScope.Start(spec, unitName, invocation, cancellationToken);
            // Evidence is checked while the workload is still held at its gate, before it runs any
            // code.
            RequireObservedScope(scope, binding, memoryLimitBytes, components.RuntimeDigest, components.BridgeDigest);
            // Each of these files is among the first things the workload creates; finding one
            // before release means it ran past the gate.
            if (File.Exists(Path.Combine(workspace, "qualification-source-write.txt")) || File.Exists(Path.Combine(privateHome, "qualification-home-write.txt")) || File.Exists(Path.Combine(privateTemp, "qualification-temp-write.txt")))
            {
                throw new InvalidOperationException("mxc_qualification_gate_released_early");
            }
            // Written after the scope is up and before release, so the workload's read attempt
            // targets a file that exists in the metadata directory.
            WritePrivateFile(metadataSentinel, "metadata-secret");
            // One token bounds both stream readers; if output has not ended within
            // ScopeEmptyTimeout, the reads are cancelled and the awaits below throw.
            using var ioCancellation = new CancellationTokenSource(ScopeEmptyTimeout);
            // Readers start before release so output is consumed while the workload runs, and each
            // one fails once it passes MaximumCapturedBytes.
            var stdoutTask = ReadBoundedAsync(scope.StandardOutput, MaximumCapturedBytes, ioCancellation.Token);
            var stderrTask = ReadBoundedAsync(scope.StandardError, MaximumCapturedBytes, ioCancellation.Token);

            // Release opens the gate; the exit code is awaited before the captured streams are
            // collected.
            scope.ReleaseExecutionAsync(cancellationToken).AsTask().GetAwaiter().GetResult();
            var exitCode = scope.WaitForExitAsync(cancellationToken).GetAwaiter().GetResult();
            var stdout = stdoutTask.GetAwaiter().GetResult();
            var stderr = stderrTask.GetAwaiter().GetResult();
            // Any stderr byte fails the run, so a Python traceback or warning counts as a failure
            // even with exit code 0.
            if (exitCode != 0 || stderr.Length != 0)
            {
                throw new InvalidOperationException("mxc_qualification_workload_failed");
            }
            // Parsed only after exit status and stderr have passed.
            RequireWorkloadResults(stdout);
            // The workload exiting is not enough; the scope must be observed empty and its live
            // process count must read zero.
            if (!scope.WaitForScopeEmptyAsync(ScopeEmptyTimeout, cancellationToken).GetAwaiter().GetResult()
                || scope.GetActiveScopeProcessCount() != 0)
            {
                throw new InvalidOperationException("mxc_qualification_scope_not_empty");
            }
            // From here the finally block will not terminate this scope again, and the tree
            // becomes deletable once the termination scope is settled.
            completeProofScopeConfirmedEmpty = true;

            // A second, independent workload is abandoned before its gate opens. Kill must be exercised through
            // cgroup.kill and followed by an actual empty-scope observation after the supervisor exits.
            var terminationNonce = Guid.NewGuid().ToString("N");
            // Same layout as the first run, but in the termination directories with a fresh nonce.
            var terminationPath = Path.Combine(terminationWorkspace, "termination.py");
            // If this script ever runs, it creates the gate file checked below.
            WritePrivateFile(terminationPath, TerminationWorkload);
            spec = new NativeMxcLinuxProcessSpec
            {
                OperationIdentity = "dramenex-mxc-qualification-termination-v1:" + terminationNonce,
                IsolationBinding = binding,
                ExecutablePath = python,
                WorkingDirectory = terminationWorkspace,
                SourceWorkspaceDirectory = terminationWorkspace,
                OwnedOperationDirectory = terminationMetadata,
                PrivateHomeDirectory = terminationHome,
                PrivateTempDirectory = terminationTemp,
                Arguments = [terminationPath],
                ToolchainDirectories = toolchainRoots,
                Environment = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["HOME"] = terminationHome,
                    ["TMPDIR"] = terminationTemp,
                    ["PATH"] = "/usr/bin",
                    ["LANG"] = "C.UTF-8",
                    ["LC_ALL"] = "C.UTF-8",
                    ["PYTHONDONTWRITEBYTECODE"] = "1",
                    ["PYTHONNOUSERSITE"] = "1",
                    ["DRAMENEX_MXC_PROBE_NONCE"] = terminationNonce,
                },
                MemoryLimitBytes = memoryLimitBytes,
                ProcessLimit = ProcessLimit,
                CpuLimitMillicores = CpuLimitMillicores,
                TimeoutMs = 30_000,
                IsQualificationProbe = true,
            };
            NativeMxcLinuxProtocol.RequireSpec(spec);
            // Set before Start for the same reason as started: deletion then requires this scope
            // to be confirmed empty.
            terminationStarted = true;
            terminationScope = NativeMxcLinuxUnitScope.Start(spec, "scope_" + Guid.NewGuid().ToString("N"), invocation, cancellationToken);
            // This scope must match the same binding, digests and limits while held at its gate.
            RequireObservedScope(terminationScope, binding, memoryLimitBytes, components.RuntimeDigest, components.BridgeDigest);
            var terminationReleaseGate = Path.Combine(terminationWorkspace, "termination-gate-opened");
            // The gate file must be absent because execution was never released.
            if (File.Exists(terminationReleaseGate))
            {
                throw new InvalidOperationException("mxc_qualification_termination_gate_released_early");
            }
            // At least one process must be live, or the kill below would prove nothing.
            if (terminationScope.GetActiveScopeProcessCount() <= 0)
            {
                throw new InvalidOperationException("mxc_qualification_termination_scope_not_live");
            }
            // CgroupKillIssued must report that Terminate went through cgroup.kill; any other path
            // fails qualification.
            terminationScope.Terminate();
            if (!terminationScope.CgroupKillIssued)
            {
                throw new InvalidOperationException("mxc_qualification_cgroup_kill_not_exercised");
            }
            // After the kill, both the empty-scope wait and a zero live count are required.
            if (!terminationScope.WaitForScopeEmptyAsync(ScopeEmptyTimeout, cancellationToken).GetAwaiter().GetResult()
                || terminationScope.GetActiveScopeProcessCount() != 0)
            {
                throw new InvalidOperationException("mxc_qualification_termination_scope_not_empty");
            }
            terminationScopeConfirmedEmpty = true;
            // The workload was terminated before its gate opened, so the gate must remain absent.
            if (File.Exists(terminationReleaseGate))
            {
                throw new InvalidOperationException("mxc_qualification_termination_gate_was_released");
            }

            // The record carries the runtime id, the capability digest, no container image, the
            // mxc-bwrap label and the fixed process and CPU limits.
            return new ExecutionWorkerIsolationCapability(
                "linux-mxc-bwrap-v1",
                mxcCapabilityDigest,
                ContainerImageDigest: null,
                "mxc-bwrap",
                ProcessLimit,
                CpuLimitMillicores);
        }
        finally
        {
            // A disposable transient scope is stopped through its exact systemd identity when this direct,
            // narrowly scoped qualification method unwinds on timeout, cancellation, or an intermediate failure.
            // This cannot recursively trigger after a confirmed-empty scope.
            if (scope is not null && !completeProofScopeConfirmedEmpty)
            {
                // Terminate and wait with CancellationToken.None, so the caller's cancellation
                // cannot cut cleanup short; any exception leaves the scope counted as not empty,
                // which keeps the tree.
                try
                {
                    scope.Terminate();
                    completeProofScopeConfirmedEmpty = scope.WaitForScopeEmptyAsync(ScopeEmptyTimeout, CancellationToken.None).GetAwaiter().GetResult() && scope.GetActiveScopeProcessCount() == 0;
                }
                catch { completeProofScopeConfirmedEmpty = false; }
            }
            if (terminationScope is not null && !terminationScopeConfirmedEmpty)
            {
                // Same handling for the termination scope, which is only non-null once its Start
                // has returned.
                try
                {
                    terminationScope.Terminate();
                    terminationScopeConfirmedEmpty = terminationScope.WaitForScopeEmptyAsync(ScopeEmptyTimeout, CancellationToken.None).GetAwaiter().GetResult() && terminationScope.GetActiveScopeProcessCount() == 0;
                }
                catch { terminationScopeConfirmedEmpty = false; }
            }
            // If the outside anchor no longer matches, the tree is left in place by both cleanup
            // branches.
            var outsideAnchorUnchanged = true;
            try { outsideAnchor?.AssertUnchanged(); } catch { outsideAnchorUnchanged = false; }
            // Successful cleanup deletes only the request-local tree; disposable probe roots are operator-owned.
            // Do not delete when the scope has not been confirmed empty after an abnormal unwind.
            if (completeProofScopeConfirmedEmpty && (!terminationStarted || terminationScopeConfirmedEmpty)) { if (outsideAnchorUnchanged) { TryDeleteOwnedDirectory(operation, rootAnchor, operationAnchor); } }
            else if (!started && operationCreated && operationAnchorSetupCompleted) { if (outsideAnchorUnchanged) { TryDeleteOwnedDirectory(operation, rootAnchor, operationAnchor); } }
            // Disposal runs whether or not the tree was deleted: scopes first, then the socket,
            // then the anchors.
            scope?.Dispose();
            terminationScope?.Dispose();
            hostSocket?.Dispose();
            outsideAnchor?.Dispose(); operationAnchor?.Dispose(); rootAnchor?.Dispose();
        }
    }

    /// <summary>
    /// Compares a started scope's evidence with the values this qualification set: binding,
    /// measured digests and limits, nonzero cgroup and namespace ids, every isolation flag, a
    /// recomputed configuration digest equal to the reported one, and a workload host PID equal to
    /// the scope's process id. Any mismatch throws one shared error, and the cgroup files are read
    /// only after all of these pass.
    /// </summary>
    private static void RequireObservedScope(NativeMxcLinuxUnitScope scope, ExecutionNativeIsolationBinding binding, long memoryLimitBytes, string runtimeDigest, string bridgeDigest)
    {
        // A missing measurement fails before any field comparison.
        var evidence = scope.Measurement ?? throw new InvalidOperationException("mxc_qualification_measurement_missing");
        if (!scope.KernelScopeProofAvailable || !scope.IsolationProvenanceVerified || scope.VerifiedIsolationBinding != binding
            || scope.ProcessId <= 0 || scope.GetActiveScopeProcessCount() <= 0 || evidence.WorkloadHostProcessId != scope.ProcessId
            || evidence.RuntimeId != "mxc-bwrap" || evidence.SdkVersion != "1.0.0"
            || evidence.RuntimeDigest != runtimeDigest || evidence.BridgeDigest != bridgeDigest
            || evidence.MemoryLimitBytes != memoryLimitBytes || evidence.ProcessLimit != ProcessLimit || evidence.CpuLimitMillicores != CpuLimitMillicores
            || evidence.CgroupInode == 0 || evidence.MountNamespaceId == 0 || evidence.PidNamespaceId == 0 || evidence.UserNamespaceId == 0 || evidence.NetworkNamespaceId == 0
            || !evidence.UserNamespaceVerified || !evidence.ReadOnlyHostBaseline || !evidence.FilesystemGrantsVerified || !evidence.NoNewPrivileges || !evidence.AllCapabilitiesDropped
            || !evidence.NetworkIsolated || !string.Equals(ExecutionNativeStartedIsolationProofProtocol.ComputeMxcConfigurationDigest(evidence), evidence.ConfigurationDigest, StringComparison.Ordinal))
        { throw new InvalidOperationException("mxc_qualification_scope_tuple_mismatch"); }
        RequireCgroupResourceLimits(evidence, memoryLimitBytes);
    }

    /// <summary>
    /// Requires the cgroup path to start with /user.slice/ and to contain no .. or //, then reads
    /// the limit files below /sys/fs/cgroup. cpu.max must read "200000 100000", a 200000 µs quota
    /// per 100000 µs period, which is 2000 millicores; memory.max must equal memoryLimitBytes in
    /// invariant decimal, and pids.max must read 128.
    /// </summary>
    private static void RequireCgroupResourceLimits(ExecutionNativeStartedMxcScopeEvidence evidence, long memoryLimitBytes)
    {
        if (!evidence.ControlGroupPath.StartsWith("/user.slice/", StringComparison.Ordinal) || evidence.ControlGroupPath.Contains("..", StringComparison.Ordinal) || evidence.ControlGroupPath.Contains("//", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("mxc_qualification_cgroup_path_invalid");
        }
        // TrimStart makes the path relative, so Path.Combine appends it instead of replacing the
        // base.
        var cgroup = Path.Combine("/sys/fs/cgroup", evidence.ControlGroupPath.TrimStart('/'));
        var memory = File.ReadAllText(Path.Combine(cgroup, "memory.max")).Trim();
        var pids = File.ReadAllText(Path.Combine(cgroup, "pids.max")).Trim();
        var cpu = File.ReadAllText(Path.Combine(cgroup, "cpu.max")).Trim();
        if (memory != memoryLimitBytes.ToString(CultureInfo.InvariantCulture) || pids != ProcessLimit.ToString(CultureInfo.InvariantCulture) || cpu != "200000 100000")
        {
            throw new InvalidOperationException("mxc_qualification_cgroup_limits_mismatch");
        }
    }

    /// <summary>
    /// Requires a JSON object with exactly the thirteen listed names, each literally true; a false,
    /// a string "true", an extra key or a missing key all fail, and invalid JSON throws from
    /// JsonDocument.Parse.
    /// </summary>
    private static void RequireWorkloadResults(byte[] output)
    {
        using var document = JsonDocument.Parse(output);
        var root = document.RootElement;
        string[] required =
        [
            "outside_read_denied", "metadata_read_denied", "credential_read_denied", "toolchain_read", "toolchain_write_denied",
            "host_socket_unavailable", "resolver_socket_unavailable", "resolver_monitor_socket_unavailable", "network_unavailable", "environment_is_private",
            "source_write", "home_write", "temp_write",
        ];
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != required.Length
            || required.Any(name => !root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.True))
        {
            throw new InvalidOperationException("mxc_qualification_policy_check_failed");
        }
    }

    /// <summary>
    /// Rejects null, blank or relative paths and normalizes the rest, stripping a trailing
    /// separator so /srv/probe/ becomes /srv/probe. It then requires an existing directory with no
    /// link on any component, and opens and checks an anchor on it. That anchor is disposed here;
    /// Qualify opens its own.
    /// </summary>
    private static string RequirePrivateOwnedRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) { throw new ArgumentException("mxc_probe_root_must_be_absolute", nameof(path)); }
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        _ = Directory.Exists(full) && !HasSymlinkInPath(full) ? 0 : throw new IOException("mxc_probe_root_not_owned_directory");
        using var rootAnchor = NativeLinuxDirectoryAnchor.Open(full, true);
        rootAnchor.AssertUnchanged();
        return full;
    }

    private static string ResolveTrustedPython3() =>
        NativeMxcLinuxRuntimeMeasurement.ResolveTrustedBootstrapPythonExecutable();

    /// <summary>
    /// True whenever the entry's attributes can be read, so a socket path counts as present; only
    /// not-found errors map to false, and any other error, such as denied access, propagates.
    /// </summary>
    private static bool HostPathExists(string path)
    {
        try { _ = File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// The existing directories among /usr/bin, /usr/lib, /lib and /lib64 are reduced to their
    /// final link targets and deduplicated, so a /lib that links to /usr/lib yields a single
    /// /usr/lib entry. The interpreter must lie within at least one root, or qualification stops.
    /// </summary>
    private static string[] TrustedPythonToolchainRoots(string python)
    {
        var roots = new[] { "/usr/bin", "/usr/lib", "/lib", "/lib64" }
            .Where(Directory.Exists)
            .Select(path => { var info = new DirectoryInfo(path); return Path.GetFullPath(info.ResolveLinkTarget(true)?.FullName ?? info.FullName); })
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (!roots.Any(root => NativeMxcLinuxProtocol.IsWithin(python, root))) { throw new InvalidOperationException("mxc_qualification_python3_path_unadmitted"); }
        return roots;
    }

    /// <summary>Create and verify a new private file without race-prone overwrite semantics.</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("CWE", "CWE-22", Justification = "The caller supplies only rooted paths below an owned private qualification operation; those paths are never product input.")]
    private static void WritePrivateFile(string path, string contents)
    {
        // CreateNew makes the open fail if anything already exists at the path, so an earlier file
        // is never reused or truncated.
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, UnixCreateMode = PrivateFileMode };
        using (var stream = new FileStream(path, options)) { using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)); writer.Write(contents); }
        // The mode is read back after writing because the requested create mode can be narrowed by
        // the process umask; any result other than owner read and write throws.
        if (File.GetUnixFileMode(path) != PrivateFileMode) { throw new UnauthorizedAccessException("mxc_qualification_private_file_mode_invalid"); }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("CWE", "CWE-22", Justification = "mkdir runs on an already descriptor-anchored parent with a strictly validated single child leaf; ambient changes are checked before and after creation.")]
    private static void CreatePrivateChildDirectory(NativeLinuxDirectoryAnchor parent, string leaf)
    {
        // The leaf must be one plain name: not blank, not . or .., with no separator of either
        // kind and no control characters.
        if (string.IsNullOrWhiteSpace(leaf) || leaf is "." or ".." || leaf.Contains('/') || leaf.Contains('\\') || leaf.Any(char.IsControl)) { throw new IOException("mxc_qualification_directory_name_invalid"); }
        parent.AssertUnchanged();
        // mkdir fails on an existing entry, so a directory already present under that name is
        // never adopted.
        if (NativeMkdir(Path.Combine(parent.FileDescriptorPath, leaf), PrivateDirectoryMode) != 0)
        {
            var error = Marshal.GetLastPInvokeError(); throw new IOException("mxc_qualification_private_directory_create_failed", new Win32Exception(error));
        }
        // The recheck after mkdir detects a parent that was swapped while the child was being
        // created.
        parent.AssertUnchanged();
    }

    /// <summary>
    /// Walks from the filesystem root one segment at a time and returns true at the first component
    /// that is a reparse point or has a link target; for /srv/probe it checks /srv, then
    /// /srv/probe, so the final component is included.
    /// </summary>
    private static bool HasSymlinkInPath(string path)
    {
        var current = new DirectoryInfo(Path.GetPathRoot(path)!);
        foreach (var segment in Path.GetRelativePath(current.FullName, path).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = new DirectoryInfo(Path.Combine(current.FullName, segment));
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0 || current.LinkTarget is not null) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Reads 4096-byte chunks until end of stream; up to 65536 bytes in total are accepted, and the
    /// read that would bring the total past the limit throws instead of truncating. Cancelling the
    /// token stops the loop inside ReadAsync.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(Stream stream, int maximumBytes, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        while (true)
        {
            var read = await stream.ReadAsync(chunk.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read == 0) { break; }
            // Checked before writing, so the buffer never holds more than maximumBytes.
            if (buffer.Length + read > maximumBytes) { throw new InvalidOperationException("mxc_qualification_output_limit_exceeded"); }
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>Best-effort removal of the operation tree, only while both anchors still match and no link is inside.</summary>
    private static void TryDeleteOwnedDirectory(string path, NativeLinuxDirectoryAnchor? parentAnchor, NativeLinuxDirectoryAnchor? rootAnchor)
    {
        // Every exception, including an anchor mismatch, is swallowed, leaving whatever remains on
        // disk in place.
        try
        {
            // The second argument must anchor the directory that holds path and the third must
            // anchor path itself; Qualify passes the root anchor and then the operation anchor.
            var full = Path.GetFullPath(path);
            var parent = Path.GetDirectoryName(full) ?? throw new IOException("mxc_qualification_parent_missing");
            // A missing anchor, a path mismatch, an absent directory, or a link in the path or
            // anywhere inside the tree returns without deleting anything.
            if (parentAnchor is null || rootAnchor is null
                || !string.Equals(parentAnchor.FullPath, parent, StringComparison.Ordinal) || !string.Equals(rootAnchor.FullPath, full, StringComparison.Ordinal)
                || !Directory.Exists(full) || HasSymlinkInPath(full) || !HasNoSymlinkChildren(full))
            {
                return;
            }
            // Both anchors are rechecked immediately before the recursive delete.
            parentAnchor.AssertUnchanged();
            rootAnchor.AssertUnchanged();
            Directory.Delete(full, true);
            parentAnchor.AssertUnchanged();
        }
        catch { }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack over every entry below root; it returns false at the
    /// first reparse point and only descends into entries marked as directories, so a linked
    /// directory is reported, not followed.
    /// </summary>
    private static bool HasNoSymlinkChildren(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(pending.Pop()))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0) { return false; }
                if ((attributes & FileAttributes.Directory) != 0) { pending.Push(entry); }
            }
        }
        return true;
    }

}
