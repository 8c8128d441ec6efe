namespace Dramenex.Code.Server;

/// <summary>How a worker resource is held: one holder at a time, or up to its capacity.</summary>
internal enum ExecutionResourceCapacityMode
{
    Exclusive,
    Counting,
}

internal enum ExecutionWorkerConnectivity
{
    NotConnected,
    Connected,
}

internal enum ExecutionWorkerHealth
{
    Unknown,
    Healthy,
    Degraded,
    Unhealthy,
}
