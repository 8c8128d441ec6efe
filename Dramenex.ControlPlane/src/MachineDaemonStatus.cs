/*
 * Daemon states where Running aliases Online, so both compare equal.
 */
namespace Dramenex.ControlPlane;

public enum MachineDaemonStatus
{
    Unknown,
    Offline,
    Starting,
    Online,
    Stale,
    Unresponsive,
    Running = Online
}
