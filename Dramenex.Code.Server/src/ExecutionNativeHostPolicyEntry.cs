/*
 * Immutable record describing one native-host execution policy, with identity, container,
 * resource, allow-list, timing and output settings set at initialization.
 */
using System.Collections.Generic;

namespace Dramenex.Code.Server;

internal sealed record ExecutionNativeHostPolicyEntry
{
    public bool ExplicitEnabled { get; init; }

    public string AccountId { get; init; } = string.Empty;

    public string MachineId { get; init; } = string.Empty;

    public string TargetId { get; init; } = string.Empty;

    public string TargetOperatingSystem { get; init; } = string.Empty;

    public string IsolationProfile { get; init; } = string.Empty;

    public string ExpectedToolchainDigest { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the string properties above, this has no initializer, so it stays null when not set,
    /// as does ContainerRuntimeId.
    /// </summary>
    public string ContainerImageDigest { get; init; }

    public string ContainerRuntimeId { get; init; }

    /// <summary>
    /// Nullable, so an unset limit is null and distinct from zero.
    /// </summary>
    public int? ProcessLimit { get; init; }

    public int? CpuLimitMillicores { get; init; }

    public long ProcessMemoryLimitBytes { get; init; }

    /// <summary>
    /// Defaults to empty; record equality compares these lists by reference, not by contents.
    /// </summary>
    public IReadOnlyList<string> AllowedCanonicalDirectories { get; init; } =
        [];

    public IReadOnlyList<string> AllowedEnvironmentNames { get; init; } =
        [];

    public int ClaimLeaseMilliseconds { get; init; }

    public int HeartbeatIntervalMilliseconds { get; init; }

    public int MaximumOutputBytesPerStream { get; init; }

    public bool AllowsHostProcess { get; init; }
}
