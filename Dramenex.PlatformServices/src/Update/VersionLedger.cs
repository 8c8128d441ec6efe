/*
 * Immutable snapshot of one version's launch counters and guardian state; Empty gives zero
 * counters and the enum's default state when no entry exists.
 */
namespace Dramenex.PlatformServices.Update;

/// <summary>Persistent fitness record for one product version.</summary>
public sealed record VersionLedger
{
    public required string Version { get; init; }
    public int TotalLaunches { get; init; }
    public int HealthyLaunches { get; init; }
    public int ConsecutiveHealthy { get; init; }
    public int ConsecutiveUnhealthy { get; init; }
    public GuardianState State { get; init; }

    public static VersionLedger Empty(string version) => new() { Version = version };
}
