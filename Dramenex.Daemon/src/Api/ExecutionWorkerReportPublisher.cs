using System.Runtime.InteropServices;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Publishes this machine's execution worker report (platform, measured toolchain digest,
/// capabilities, health, slots) to the server for the machine's daemon target.
/// </summary>
public sealed class ExecutionWorkerReportPublisher
{
    private readonly IExecutionMeasuredToolchainInventory _inventory;
    private readonly IOptions<ExecutionMeasuredToolchainInventoryOptions> _options;
    private readonly ServerAuthTokenSource _credentials;
    private readonly SettingsStore _settings;
    private readonly ServerApiClient _server;

    public ExecutionWorkerReportPublisher(
        IExecutionMeasuredToolchainInventory inventory,
        IOptions<ExecutionMeasuredToolchainInventoryOptions> options,
        ServerAuthTokenSource credentials,
        SettingsStore settings,
        ServerApiClient server)
    {
        _inventory = inventory;
        _options = options;
        _credentials = credentials;
        _settings = settings;
        _server = server;
    }

    public async Task<ExecutionWorkerReportPublishStatus> PublishAsync(CancellationToken ct)
    {
        var credentials = await _credentials.GetCredentialsAsync(ct).ConfigureAwait(false);
        var machineId = (await _settings.ReadAsync(ct).ConfigureAwait(false)).MachineId;
        // Without credentials or a machine id nothing is sent, and the caller gets a status rather
        // than an exception.
        if (credentials is null || string.IsNullOrWhiteSpace(machineId))
            return ExecutionWorkerReportPublishStatus.CredentialsUnavailable;
        IReadOnlyList<ExecutionMeasuredToolchainMeasurement> measurements;
        try
        {
            measurements = await _inventory.MeasureAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return ExecutionWorkerReportPublishStatus.InventoryUnavailable;
        }
        var options = _options.Value;
        // A measurement with no expected digest counts as healthy, and an empty list is healthy;
        // one mismatch makes the report "degraded".
        var healthy = measurements.All(m => string.IsNullOrEmpty(m.ExpectedContentDigest)
            || string.Equals(m.ExpectedContentDigest, m.ContentDigest, StringComparison.Ordinal));
        var report = new ExecutionWorkerReport
        {
            OperatingSystem = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
            Architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            ToolchainDigest = ExecutionMeasuredToolchainInventory.Digest(string.Join('\n', measurements.Select(m => m.Id + "\t" + m.ContentDigest).Order(StringComparer.Ordinal))),
            Capabilities = options.Toolchains.SelectMany(t => t.Capabilities).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(),
            HealthStatus = healthy ? "healthy" : "degraded",
            Enabled = options.Enabled,
            Draining = options.Draining,
            WorkerSlotCapacity = options.WorkerSlotCapacity,
            IsolationCapabilities = [],
        };
        // Server errors are not caught here and propagate to the caller.
        await _server.PublishExecutionWorkerReportAsync(credentials, machineId, report, ct).ConfigureAwait(false);
        return ExecutionWorkerReportPublishStatus.Published;
    }
}
