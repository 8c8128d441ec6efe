/*
 * Immutable records reporting sandbox readiness: a snapshot holds a list of individual checks,
 * each with its own ready flag and repair text.
 */
namespace Dramenex.Daemon.Sessions.Isolation;

public sealed record SandboxPrerequisiteCheck(
    string Id,
    string Label,
    bool Ready,
    string Detail,
    string Repair);

/// <summary>
/// Ready is stored separately here, not computed from the Ready flags in Checks.
/// </summary>
public sealed record SandboxPrerequisiteSnapshot(
    string Os,
    string Backend,
    bool Ready,
    bool SetupAvailable,
    IReadOnlyList<SandboxPrerequisiteCheck> Checks);
