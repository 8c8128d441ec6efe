/*
 * Keeps an in-process list of method-and-path routes and calls the matching handler directly when
 * DispatchAsync is invoked, with no socket or HTTP parsing. Get and Post append routes and return
 * the server so calls can be chained. StartAsync only records the port and logs, and routes can be
 * dispatched whether or not it was called.
 */
using System.Text.Json;
using Dramenex.Hosting.Abstractions;
using Microsoft.Extensions.Logging;

namespace Dramenex.Hosting.Http;

/// <summary>
/// Minimal in-process route table for the daemon loopback API; requests are dispatched in memory.
/// </summary>
public sealed class InMemoryLoopbackHttpServer : ILoopbackHttpServer, IAsyncDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Routes stay in registration order and duplicates are not rejected, so lookup uses the first
    /// one registered.
    /// </summary>
    private readonly List<RouteEntry> _routes = new();

    public InMemoryLoopbackHttpServer(ILogger logger)
    {
        _logger = logger;
    }

    public int Port { get; private set; }

    public ILoopbackHttpServer Get(string path, Func<JsonElement, CancellationToken, Task<object>> handler)
    {
        _routes.Add(new RouteEntry("GET", path, handler));
        return this;
    }

    public ILoopbackHttpServer Post(string path, Func<JsonElement, CancellationToken, Task<object>> handler)
    {
        _routes.Add(new RouteEntry("POST", path, handler));
        return this;
    }

    public Task StartAsync(int port, CancellationToken ct)
    {
        // A port of 0 becomes 6090 instead of an OS-assigned port.
        Port = port == 0 ? 6090 : port;
        _logger.LogInformation("In-memory loopback HTTP server ready on port {Port}.", Port);
        return Task.CompletedTask;
    }

    public async Task<object?> DispatchAsync(string method, string path, JsonElement body, CancellationToken ct)
    {
        // Method and path are compared whole and without regard to case: "/Health" matches
        // "/health", but "/health/" does not.
        var route = _routes.FirstOrDefault(r =>
            string.Equals(r.Method, method, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        if (route == null)
        {
            // An unknown route throws instead of returning a not-found result.
            throw new InvalidOperationException("No route " + method + " " + path);
        }

        return await route.Handler(body, ct).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private sealed record RouteEntry(string Method, string Path, Func<JsonElement, CancellationToken, Task<object>> Handler);
}
