namespace Dramenex.HostSupervisor;

/// <summary>
/// Explicit values. The default, 0, is Simple.
/// </summary>
public enum CoreRuntimeProfile
{
    Simple = 0,
    Remote = 1,
}
