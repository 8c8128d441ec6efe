namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Prepares execution sources for native work on this machine, handed to the loopback API. No
/// member of it is called yet.
/// </summary>
public sealed class ExecutionNativeSourcePreparationHost
{
    public ExecutionNativeSourcePreparationHost(ExecutionNativeSourcePreparationHttpClient client) => Client = client;

    internal ExecutionNativeSourcePreparationHttpClient Client { get; }
}
