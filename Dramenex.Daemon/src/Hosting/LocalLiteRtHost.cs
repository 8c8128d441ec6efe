/*
 * Exposes a LocalHttpServer through ILoopbackHttpServer by forwarding each call to the wrapped
 * server, so hosting code depends only on the interface.
 */
using Dramenex.Daemon.Http;
using Dramenex.Hosting.Abstractions;

namespace Dramenex.Daemon.Hosting;

internal sealed record LocalLiteRtHostHomeDirectory(string Path);

public sealed class LoopbackHttpServerAdapter : ILoopbackHttpServer
{
    private readonly LocalHttpServer _inner;

    public LoopbackHttpServerAdapter(LocalHttpServer inner) => _inner = inner;

    public int Port => _inner.Port;

    public ILoopbackHttpServer Get(string path, Func<System.Text.Json.JsonElement, CancellationToken, Task<object?>> handler)
    {
        _inner.Get(path, handler);
        // Returns the adapter rather than the inner server's result, so chained registrations stay
        // typed as ILoopbackHttpServer.
        return this;
    }

    public ILoopbackHttpServer Post(string path, Func<System.Text.Json.JsonElement, CancellationToken, Task<object?>> handler)
    {
        _inner.Post(path, handler);
        return this;
    }

    public Task StartAsync(int port, CancellationToken ct) => _inner.StartAsync(port, ct);

    /// <summary>
    /// Disposing the adapter disposes the wrapped server.
    /// </summary>
    public ValueTask DisposeAsync() => _inner.DisposeAsync();
}
