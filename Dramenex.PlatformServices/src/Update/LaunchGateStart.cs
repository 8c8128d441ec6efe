/*
 * An immutable record holding a disposition and a VersionLedger record; its AttemptId is optional
 * and may be null.
 */
namespace Dramenex.PlatformServices.Update;

public sealed record LaunchGateStart
{
    public required LaunchGateDisposition Disposition { get; init; }

    public required VersionLedger Record { get; init; }

    public string? AttemptId { get; init; }
}
