/*
 * Lists six machine evidence states, from ready to capabilities unavailable.
 */
namespace Dramenex.Daemon.Diagnostics;

public enum MachineEvidenceStatus
{
    Ready,
    DaemonOffline,
    Unauthenticated,
    ServerUnreachable,
    NotRegistered,
    CapabilitiesUnavailable
}
