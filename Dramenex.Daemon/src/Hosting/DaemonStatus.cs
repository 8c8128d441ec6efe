/*
 * Record bundling a status kind, state file path, optional state or read error, control-plane
 * probe and optional sessions.
 */
using System.Net.Sockets;
using Dramenex.ControlPlane;

namespace Dramenex.Daemon.Hosting;

public sealed record DaemonStatus(
    DaemonStatusKind Kind,
    string StateFile,
    DaemonStateRecord? State,
    string? ReadError,
    ControlPlaneProbe ControlPing,
    ControlPlaneSessions? Sessions);
