namespace Dramenex.HostSupervisor;

/// <summary>
/// Explicit values. The default, 0, is Simple. Auto lets the installer choose; SimpleLocal is a
/// one-machine install; CoreMinimal is the core runtime alone (the CLI install verb).
/// </summary>
public enum CoreRuntimeProfile
{
    Simple = 0,
    Remote = 1,
    Auto = 2,
    SimpleLocal = 3,
    CoreMinimal = 4,
}
