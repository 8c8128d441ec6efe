/*
 * Lifecycle states in which Degraded and Error share NeedsAttention's value, so code cannot
 * distinguish them.
 */
namespace Dramenex.ControlPlane;

public enum ModuleLifecycle
{
    Unknown,
    NotInstalled,
    Installed,
    NeedsSetup,
    ReadyToStart,
    Running,
    Disabled,
    NeedsAttention,
    Active = Running,
    Stopped = ReadyToStart,
    Degraded = NeedsAttention,
    Error = NeedsAttention
}
