/*
 * Describes a loopback HTTP server whose Get and Post calls register JSON handlers and return the
 * server for chaining, plus surfaces that install a profile's routes onto it.
 */
using System.Text.Json;

namespace Dramenex.Hosting.Abstractions;

public interface ILoopbackHttpServer : IAsyncDisposable
{
    int Port { get; }
    ILoopbackHttpServer Get(string path, Func<JsonElement, CancellationToken, Task<object?>> handler);
    ILoopbackHttpServer Post(string path, Func<JsonElement, CancellationToken, Task<object?>> handler);
    Task StartAsync(int port, CancellationToken ct);
}

public interface IDaemonLoopbackApiSurface
{
    DaemonLoopbackApiProfile Profile { get; }
    void InstallRoutes(ILoopbackHttpServer server);
}
