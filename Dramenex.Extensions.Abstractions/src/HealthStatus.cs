namespace Dramenex.Extensions.Abstractions;

/// <summary>Health of a registered contribution, as reported or observed.</summary>
public enum HealthStatus
{
    Unknown,
    Healthy,
    Available,
    Ready,
    Degraded,
    Unhealthy,
}
