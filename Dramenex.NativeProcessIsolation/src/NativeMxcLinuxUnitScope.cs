using System.Diagnostics;
using System.Globalization;
using Dramenex.Contracts.Execution;

namespace Dramenex.NativeProcessIsolation;

/// <summary>
/// The host side of one MXC-isolated workload. Start creates the operation lease, starts the
/// transient systemd user unit that runs `dramenex native-mxc-supervisor --request
/// &lt;dir&gt;/mxc-request.json` with the spec's limits, binds the unit's invocation and cgroup into
/// the lease, and waits until the supervisor publishes its gated readiness with the measurement,
/// which the lease then accepts. The workload runs only after ReleaseExecutionAsync. Output is
/// read from the supervisor's output files, the exit from its status, and the unit's cgroup is
/// the process scope.
/// </summary>
public sealed class NativeMxcLinuxUnitScope : IDisposable
{
    /// <summary>The systemd-run that starts the unit: DRAMENEX_SYSTEMD_RUN when it names an absolute path, else /usr/bin/systemd-run.</summary>
    private static string SystemdRunPath => Environment.GetEnvironmentVariable("DRAMENEX_SYSTEMD_RUN") is { } configured
        && Path.IsPathFullyQualified(configured) ? configured : "/usr/bin/systemd-run";
    private const string SystemctlPath = "/usr/bin/systemctl";
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(25);
    private static readonly TimeSpan ReadinessTimeout = TimeSpan.FromSeconds(60);
    private readonly NativeMxcLinuxOperationLease _lease;
    private readonly Stream _standardOutput;
    private readonly Stream _standardError;
    private bool _emptyRecorded;
    private bool _disposed;

    private NativeMxcLinuxUnitScope(NativeMxcLinuxOperationLease lease, NativeMxcLinuxSupervisorStatus status)
    {
        _lease = lease;
        Measurement = status.Measurement;
        StartedAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(status.ProcessStartedAtUnixMilliseconds);
        _standardOutput = lease.OpenOutputReader("mxc-stdout.bin", lease.Document.StandardOutputIdentity);
        try
        {
            _standardError = lease.OpenOutputReader("mxc-stderr.bin", lease.Document.StandardErrorIdentity);
        }
        catch
        {
            _standardOutput.Dispose();
            throw;
        }
    }

    public string ProcessScopeId => _lease.Document.ProcessScopeId;
    public ExecutionNativeStartedMxcScopeEvidence? Measurement { get; }
    public int ProcessId => Measurement?.WorkloadHostProcessId ?? 0;
    public DateTimeOffset StartedAtUtc { get; }

    /// <summary>The unit's cgroup is known and bound into the lease, so it proves the scope.</summary>
    public bool KernelScopeProofAvailable => _lease.Document.CgroupIdentity is not null && Measurement is not null;

    /// <summary>The lease accepted exactly this measurement.</summary>
    public bool IsolationProvenanceVerified => Measurement is not null
        && string.Equals(_lease.Document.MeasurementConfigurationDigest, Measurement.ConfigurationDigest, StringComparison.Ordinal);

    public ExecutionNativeIsolationBinding VerifiedIsolationBinding => _lease.Request.Spec.IsolationBinding;
    public bool CgroupKillIssued { get; private set; }
    public bool IsVerifiedEmptyScope { get; private set; }

    /// <summary>The workload's input is the supervisor's release gate; the host sends it nothing.</summary>
    public Stream StdInput => Stream.Null;
    public Stream StdOut => StandardOutput;
    public Stream StdErr => StandardError;
    public Stream StandardOutput { get { ThrowIfDisposed(); return _standardOutput; } }
    public Stream StandardError { get { ThrowIfDisposed(); return _standardError; } }

    public static NativeMxcLinuxUnitScope Start(
        NativeMxcLinuxProcessSpec spec,
        string processScopeId,
        NativeMxcLinuxSupervisorInvocation invocation,
        CancellationToken cancellationToken)
    {
        var lease = NativeMxcLinuxOperationLease.Create(spec, processScopeId, invocation);
        try
        {
            var unit = lease.Document.UnitName;
            var arguments = new List<string>
            {
                "--user", "--quiet", "--collect", "--slice=app.slice", $"--unit={unit}",
                "-p", $"MemoryMax={spec.MemoryLimitBytes}",
                "-p", "MemorySwapMax=0",
                "-p", $"TasksMax={spec.ProcessLimit}",
                "-p", $"CPUQuota={(spec.CpuLimitMillicores / 10).ToString(CultureInfo.InvariantCulture)}%",
                "--", invocation.ExecutablePath,
            };
            arguments.AddRange(invocation.ArgumentsPrefix);
            arguments.Add("--request");
            arguments.Add(lease.RequestPath);
            RunTool(SystemdRunPath, arguments, "mxc_systemd_unit_start_failed", cancellationToken);

            var properties = RunTool(SystemctlPath, ["--user", "show", "--property=InvocationID", "--property=ControlGroup", unit],
                "mxc_systemd_unit_show_failed", cancellationToken);
            string? invocationId = null, controlGroup = null;
            foreach (var line in properties.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (line.StartsWith("InvocationID=", StringComparison.Ordinal)) invocationId = line["InvocationID=".Length..];
                else if (line.StartsWith("ControlGroup=", StringComparison.Ordinal)) controlGroup = line["ControlGroup=".Length..];
            }
            if (string.IsNullOrEmpty(invocationId) || string.IsNullOrEmpty(controlGroup))
                throw new InvalidOperationException("mxc_systemd_unit_identity_missing");
            using (var cgroup = NativeLinuxDirectoryAnchor.Open("/sys/fs/cgroup" + controlGroup))
                lease.BindSystemdInvocation(invocationId, controlGroup, cgroup.Identity);

            var status = WaitForReadiness(lease, cancellationToken);
            var measurement = status.Measurement ?? throw new InvalidOperationException("mxc_measurement_missing");
            if (measurement.UnitName != unit || measurement.UnitInvocationId != invocationId || measurement.ControlGroupPath != controlGroup)
                throw new InvalidOperationException("mxc_measurement_unit_mismatch");
            lease.AcceptMeasurement(measurement);
            return new NativeMxcLinuxUnitScope(lease, status);
        }
        catch
        {
            // The unit, if it started, keeps its gate closed: the supervisor never sees a release
            // signal and fails at its own timeout. The lease only releases the directory lock.
            lease.Dispose();
            throw;
        }
    }

    /// <summary>Takes a started workload back after a host restart from its operation directory.</summary>
    public static NativeMxcLinuxUnitScope Recover(
        string ownedOperationDirectory,
        string operationIdentity,
        string processScopeId,
        NativeMxcLinuxSupervisorInvocation invocation,
        CancellationToken cancellationToken)
    {
        var lease = NativeMxcLinuxOperationLease.Recover(ownedOperationDirectory, operationIdentity, processScopeId, invocation);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var status = lease.ReadStatus(cancellationToken);
            if (status.Measurement is null || status.State is not ("ready-gated" or "released" or "completed" or "failed"))
                throw new InvalidOperationException("mxc_recovered_status_invalid");
            lease.AcceptMeasurement(status.Measurement);
            return new NativeMxcLinuxUnitScope(lease, status);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Recovers an operation whose unit must already be gone: the lease must have accepted exactly
    /// the expected measurement, and the unit's cgroup must hold no process. The empty marker is
    /// then recorded (or the recorded one verified).
    /// </summary>
    public static NativeMxcLinuxUnitScope RecoverEmpty(
        string ownedOperationDirectory,
        string operationIdentity,
        string processScopeId,
        NativeMxcLinuxSupervisorInvocation invocation,
        ExecutionNativeStartedMxcScopeEvidence expectedEvidence,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expectedEvidence);
        var scope = Recover(ownedOperationDirectory, operationIdentity, processScopeId, invocation, cancellationToken);
        try
        {
            if (scope.Measurement != expectedEvidence || !scope.IsolationProvenanceVerified)
                throw new InvalidOperationException("mxc_recovered_measurement_mismatch");
            if (scope.GetActiveScopeProcessCount() != 0)
                throw new InvalidOperationException("mxc_recovered_scope_not_empty");
            scope.MarkEmpty();
            return scope;
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    public ValueTask ReleaseExecutionAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        _lease.AssertRetainedRequestUnchanged();
        _lease.WriteReleaseSignal(cancellationToken);
        return ValueTask.CompletedTask;
    }

    /// <summary>Waits for the supervisor's final status and returns the workload's exit code.</summary>
    public async Task<int> WaitForExitAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            ThrowIfDisposed();
            if (_lease.TryReadStatus(out var status) && status!.State is "completed" or "failed")
                return status.ExitCode ?? -1;
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Processes in the unit's cgroup and its children; a removed cgroup holds none.</summary>
    public int GetActiveScopeProcessCount()
    {
        ThrowIfDisposed();
        var directory = CgroupDirectory();
        if (directory is null || !Directory.Exists(directory))
            return 0;
        var count = 0;
        try
        {
            foreach (var procs in Directory.EnumerateFiles(directory, "cgroup.procs", SearchOption.AllDirectories))
                count += File.ReadAllLines(procs).Count(line => line.Length > 0);
        }
        catch (Exception exception) when (exception is DirectoryNotFoundException or FileNotFoundException)
        {
            // The cgroup was removed while it was read; what remains is counted again below.
            return Directory.Exists(directory) ? GetActiveScopeProcessCount() : 0;
        }
        return count;
    }

    public async Task<bool> WaitForScopeEmptyAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        if (timeout < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout), "Scope-empty wait must be bounded by a non-negative timeout.");
        var elapsed = Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (GetActiveScopeProcessCount() == 0)
            {
                MarkEmpty();
                return true;
            }
            var remaining = timeout - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero)
                return false;
            await Task.Delay(remaining < PollInterval ? remaining : PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Kills every process of the unit at once through cgroup.kill.</summary>
    public void Terminate()
    {
        ThrowIfDisposed();
        var directory = CgroupDirectory();
        if (directory is null || !File.Exists(Path.Combine(directory, "cgroup.kill")))
            return;
        try
        {
            File.WriteAllText(Path.Combine(directory, "cgroup.kill"), "1");
            CgroupKillIssued = true;
        }
        catch (Exception exception) when (exception is DirectoryNotFoundException or FileNotFoundException)
        {
            // The unit is already gone.
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _standardOutput.Dispose();
        _standardError.Dispose();
        _lease.Dispose();
    }

    private string? CgroupDirectory() =>
        _lease.Document.ControlGroupPath is { } path ? "/sys/fs/cgroup" + path : null;

    private void MarkEmpty()
    {
        IsVerifiedEmptyScope = true;
        if (_emptyRecorded || _lease.Document.UnitInvocationId is null)
            return;
        if (_lease.TryReadEmptyDocument() is null)
            _lease.RecordEmpty();
        _emptyRecorded = true;
    }

    private static NativeMxcLinuxSupervisorStatus WaitForReadiness(NativeMxcLinuxOperationLease lease, CancellationToken cancellationToken)
    {
        var elapsed = Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (lease.TryReadStatus(out var status))
            {
                if (status!.State == "ready-gated")
                    return status;
                if (status.State is "completed" or "failed" && status.DenialCode != "bootstrap_pending")
                    throw new InvalidOperationException("mxc_supervisor_failed: " + status.DenialCode);
            }
            if (elapsed.Elapsed > ReadinessTimeout)
                throw new TimeoutException("mxc_supervisor_readiness_timeout");
            Thread.Sleep(PollInterval);
        }
    }

    private static string RunTool(string path, IReadOnlyList<string> arguments, string failureCode, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(path) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException(failureCode);
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errors = process.StandardError.ReadToEndAsync(cancellationToken);
        process.WaitForExitAsync(cancellationToken).GetAwaiter().GetResult();
        if (process.ExitCode != 0)
            throw new InvalidOperationException(failureCode + ": " + errors.GetAwaiter().GetResult().Trim());
        return output.GetAwaiter().GetResult();
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
