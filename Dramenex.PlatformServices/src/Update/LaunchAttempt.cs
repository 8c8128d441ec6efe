/*
 * An immutable record pairing a version and attempt id with its VersionLedger record; all three
 * are required.
 */
namespace Dramenex.PlatformServices.Update;

public sealed record LaunchAttempt
{
    public required string Version { get; init; }

    public required string AttemptId { get; init; }

    public required VersionLedger Record { get; init; }
}
