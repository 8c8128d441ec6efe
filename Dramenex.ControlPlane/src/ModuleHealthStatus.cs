/*
 * Health states where Online equals Healthy and Degraded equals Warning.
 */
namespace Dramenex.ControlPlane;

public enum ModuleHealthStatus
{
    Unknown,
    Healthy,
    Warning,
    Unhealthy,
    NotInstalled,
    Online = Healthy,
    Degraded = Warning
}
