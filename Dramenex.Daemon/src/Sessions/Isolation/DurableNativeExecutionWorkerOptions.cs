/*
 * Holds the settings for a durable native execution worker: spool root, allowed environment names,
 * output caps, process, memory and CPU limits, and isolation and container identity; unset lease
 * and heartbeat values are resolved through the Effective properties.
 */
using Dramenex.Contracts.Execution;

namespace Dramenex.Daemon.Sessions.Isolation;

public sealed record DurableNativeExecutionWorkerOptions(
    string SpoolRoot,
    IReadOnlySet<string> AllowedEnvironmentNames,
    TimeSpan? ClaimLease = null,
    TimeSpan? HeartbeatInterval = null,
    int MaxOutputBytesPerStream = 256 * 1024,
    IReadOnlyList<string>? ToolchainDirectories = null,
    long? ProcessMemoryLimitBytes = null,
    bool RequireArtifactCollection = false,
    bool RequireAtStartCleanupPin = false,
    string? MachineBindingGeneration = null,
    ExecutionNativeIsolationBinding? IsolationBinding = null,
    string? ContainerImageDigest = null,
    string ContainerRuntimeId = "mxc-bwrap",
    int ProcessLimit = 128,
    int CpuLimitMillicores = 2_000,
    string LinuxIsolationProfile = "linux-mxc-bwrap-v1")
{
    /// <summary>
    /// An unset ClaimLease resolves to one minute, so with both defaults the 15-second heartbeat
    /// fits four times into one lease.
    /// </summary>
    public TimeSpan EffectiveClaimLease => ClaimLease ?? TimeSpan.FromMinutes(1);
    public TimeSpan EffectiveHeartbeatInterval => HeartbeatInterval ?? TimeSpan.FromSeconds(15);
}
