/*
 * Holds the resource limits for one sandbox as init-only values, starting from the Default
 * constants. A shared Defaults instance uses those defaults, and a SafeCeilings instance uses
 * every ceiling. ClampToCeilings makes a new copy in which each value is forced between a fixed
 * floor and its ceiling, so whatever a caller asked for can be bounded before it is applied.
 */
namespace Dramenex.Extensions.Broker;

/// <summary>
/// Resource ceilings for one sandbox profile. These are requests clamped by
/// host policy, never instructions from a package.
/// </summary>
public sealed class SandboxBudgets
{
    public const long DefaultMemoryBytes = 64L * 1024 * 1024;
    public const long CeilingMemoryBytes = 256L * 1024 * 1024;
    public const int DefaultWallTimeMs = 30_000;
    public const int CeilingWallTimeMs = 120_000;
    public const int DefaultHttpResponseBytes = 1_000_000;
    public const int CeilingHttpResponseBytes = 4_000_000;
    public const int DefaultStateValueBytes = 64 * 1024;
    public const int CeilingStateValueBytes = 256 * 1024;
    public const int DefaultStateKeys = 256;
    public const int CeilingStateKeys = 1_024;
    public const int DefaultConcurrentInvocations = 8;
    public const int CeilingConcurrentInvocations = 32;
    public const int DefaultEventPayloadBytes = 16_000;
    /// <summary>
    /// The default and the ceiling are both 16,000, so clamping can lower this value but can never
    /// raise it above the default.
    /// </summary>
    public const int CeilingEventPayloadBytes = 16_000;

    public static SandboxBudgets Defaults { get; } = new();

    /// <summary>
    /// EpochTicks is not set here, so it keeps its default of 1.
    /// </summary>
    public static SandboxBudgets SafeCeilings { get; } = new()
    {
        MemoryBytes = CeilingMemoryBytes,
        WallTimeMs = CeilingWallTimeMs,
        MaxHttpResponseBytes = CeilingHttpResponseBytes,
        MaxStateValueBytes = CeilingStateValueBytes,
        MaxStateKeys = CeilingStateKeys,
        MaxConcurrentInvocations = CeilingConcurrentInvocations,
        MaxEventPayloadBytes = CeilingEventPayloadBytes,
    };

    public long MemoryBytes { get; init; } = DefaultMemoryBytes;
    /// <summary>
    /// This value has no Default or Ceiling constant; clamping only raises it to at least 1 and
    /// leaves any larger value unchanged.
    /// </summary>
    public long EpochTicks { get; init; } = 1;
    public int WallTimeMs { get; init; } = DefaultWallTimeMs;
    public int MaxHttpResponseBytes { get; init; } = DefaultHttpResponseBytes;
    public int MaxStateValueBytes { get; init; } = DefaultStateValueBytes;
    public int MaxStateKeys { get; init; } = DefaultStateKeys;
    public int MaxConcurrentInvocations { get; init; } = DefaultConcurrentInvocations;
    public int MaxEventPayloadBytes { get; init; } = DefaultEventPayloadBytes;

    /// <summary>
    /// Returns a new instance and leaves this one unchanged. Each property is clamped between a
    /// floor and its ceiling. For example, a MemoryBytes of 1 GiB becomes 256 MiB and 0 becomes 64
    /// KiB. A MaxHttpResponseBytes of 5 becomes 16, and a MaxConcurrentInvocations of 0 becomes 1.
    /// </summary>
    public SandboxBudgets ClampToCeilings() => new()
    {
        MemoryBytes = Math.Clamp(MemoryBytes, 64L * 1024, CeilingMemoryBytes),
        EpochTicks = Math.Max(1, EpochTicks),
        WallTimeMs = Math.Clamp(WallTimeMs, 1, CeilingWallTimeMs),
        MaxHttpResponseBytes = Math.Clamp(MaxHttpResponseBytes, 16, CeilingHttpResponseBytes),
        MaxStateValueBytes = Math.Clamp(MaxStateValueBytes, 1, CeilingStateValueBytes),
        MaxStateKeys = Math.Clamp(MaxStateKeys, 1, CeilingStateKeys),
        MaxConcurrentInvocations = Math.Clamp(MaxConcurrentInvocations, 1, CeilingConcurrentInvocations),
        MaxEventPayloadBytes = Math.Clamp(MaxEventPayloadBytes, 2, CeilingEventPayloadBytes),
    };
}
