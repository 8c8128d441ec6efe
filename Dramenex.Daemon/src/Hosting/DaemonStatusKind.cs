/*
 * Lists four daemon states: running, unresponsive, stale, not running.
 */
namespace Dramenex.Daemon.Hosting;

public enum DaemonStatusKind
{
    Running,
    Unresponsive,
    Stale,
    NotRunning
}
