/*
 * Captures a point-in-time view of a worker's platform, measured toolchains, health and admission
 * state, and turns it into the worker report. The constructor copies each incoming list into a
 * read-only array. ToWorkerReport then builds a fresh report from those copies and passes it
 * through ExecutionWorkerReport.RequireValid before returning it.
 */
using Dramenex.Contracts.Execution;

namespace Dramenex.Daemon.Sessions.Isolation;

public sealed class ExecutionMeasuredToolchainInventorySnapshot
{
    /// <summary>
    /// Isolation capabilities are copied as a list, but the entries themselves are kept as given;
    /// each entry is cloned only later, in ToWorkerReport. A null capability list becomes empty,
    /// while a null for any other list argument throws from ToArray.
    /// </summary>
    internal ExecutionMeasuredToolchainInventorySnapshot(
        string operatingSystem,
        string architecture,
        string toolchainDigest,
        IReadOnlyList<string> toolchainDirectories,
        IReadOnlyList<ExecutionMeasuredToolchainMeasurement> toolchains,
        IReadOnlyList<string> capabilities,
        string healthStatus,
        bool enabled,
        bool draining,
        bool admissionEnforced,
        int workerSlotCapacity,
        DateTimeOffset measuredAt,
        IReadOnlyList<ExecutionWorkerIsolationCapability>? isolationCapabilities = null,
        string? containerImageDigest = null,
        string? containerRuntimeId = null,
        int? processLimit = null,
        int? cpuLimitMillicores = null)
    {
        OperatingSystem = operatingSystem;
        Architecture = architecture;
        ToolchainDigest = toolchainDigest;
        ToolchainDirectories = Array.AsReadOnly(toolchainDirectories.ToArray());
        Toolchains = Array.AsReadOnly(toolchains.ToArray());
        Capabilities = Array.AsReadOnly(capabilities.ToArray());
        HealthStatus = healthStatus;
        Enabled = enabled;
        Draining = draining;
        AdmissionEnforced = admissionEnforced;
        WorkerSlotCapacity = workerSlotCapacity;
        MeasuredAt = measuredAt;
        IsolationCapabilities = Array.AsReadOnly((isolationCapabilities ?? [])
            .ToArray());
        ContainerImageDigest = containerImageDigest;
        ContainerRuntimeId = containerRuntimeId;
        ProcessLimit = processLimit;
        CpuLimitMillicores = cpuLimitMillicores;
    }

    public string OperatingSystem { get; }

    public string Architecture { get; }

    public string ToolchainDigest { get; }

    public IReadOnlyList<string> ToolchainDirectories { get; }

    public IReadOnlyList<ExecutionMeasuredToolchainMeasurement> Toolchains { get; }

    public IReadOnlyList<string> Capabilities { get; }

    public string HealthStatus { get; }

    public bool Enabled { get; }

    public bool Draining { get; }

    public bool AdmissionEnforced { get; }

    public int WorkerSlotCapacity { get; }

    public DateTimeOffset MeasuredAt { get; }

    public IReadOnlyList<ExecutionWorkerIsolationCapability> IsolationCapabilities { get; }

    public string? ContainerImageDigest { get; }

    public string? ContainerRuntimeId { get; }

    public int? ProcessLimit { get; }

    public int? CpuLimitMillicores { get; }

    /// <summary>
    /// The report carries only the platform, digest, capabilities, health, enablement, slot and
    /// isolation fields; toolchains, directories, container details, limits and MeasuredAt stay on
    /// the snapshot. Capabilities go into a new array and each isolation capability is
    /// shallow-cloned, so the report shares no arrays or capability instances with the snapshot.
    /// Slot capacity is the measured value only when the worker is enabled, not draining and
    /// enforcing admission. For example, Enabled true, Draining true and a capacity of 4 report 0
    /// slots.
    /// </summary>
    public ExecutionWorkerReport ToWorkerReport() =>
        ExecutionWorkerReport.RequireValid(new ExecutionWorkerReport
        {
            OperatingSystem = OperatingSystem,
            Architecture = Architecture,
            ToolchainDigest = ToolchainDigest,
            Capabilities = Array.AsReadOnly(Capabilities.ToArray()),
            HealthStatus = HealthStatus,
            Enabled = Enabled,
            Draining = Draining,
            WorkerSlotCapacity = Enabled && !Draining && AdmissionEnforced
                ? WorkerSlotCapacity
                : 0,
            IsolationCapabilities = Array.AsReadOnly(IsolationCapabilities
                .Select(item => item with { })
                .ToArray()),
        });
}
