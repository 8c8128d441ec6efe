/*
 * Release channels, where the zero default value is Stable.
 */
namespace Dramenex.ControlPlane;

public enum UpdateChannel
{
    Stable,
    Beta,
    Canary,
    Dev
}
