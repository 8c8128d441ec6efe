/*
 * Describes the rules a target runs under: identity, operating system, toolchain digest, isolation
 * and container settings, resource caps, claim and heartbeat timing, output size, allowed
 * environment names and toolchain directories. Required members must be supplied when the record
 * is created. The three isolation strings default to empty, and the container, process and CPU
 * fields stay null unless given.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionNativeMachineTargetPolicy
{
    public required string ContractVersion { get; init; }

    public required string TargetId { get; init; }

    public required string TargetKind { get; init; }

    public required string ExecutionEnvironmentId { get; init; }

    public required string TargetOperatingSystem { get; init; }

    public required bool AllowsHostProcess { get; init; }

    public required bool AdmissionEnforced { get; init; }

    public required string ExpectedToolchainDigest { get; init; }

    public string IsolationProfile { get; init; } = string.Empty;

    public string IsolationPolicyRevision { get; init; } = string.Empty;

    public string IsolationCapabilityDigest { get; init; } = string.Empty;

    public string? ContainerImageDigest { get; init; }

    public string? ContainerRuntimeId { get; init; }

    /// <summary>
    /// Nullable, so leaving the value unset (null) is distinct from setting zero.
    /// </summary>
    public int? ProcessLimit { get; init; }

    public int? CpuLimitMillicores { get; init; }

    public required long ProcessMemoryLimitBytes { get; init; }

    public required int ClaimLeaseMilliseconds { get; init; }

    public required int HeartbeatIntervalMilliseconds { get; init; }

    public required int MaximumOutputBytesPerStream { get; init; }

    public required IReadOnlyList<string> AllowedEnvironmentNames { get; init; }

    public required IReadOnlyList<string> ToolchainDirectories { get; init; }
}
