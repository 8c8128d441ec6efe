using System.Net;
using System.Text;
using System.Text.Json;
using Dramenex.Hosting.Daemon;
using Dramenex.Hosting.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dramenex.Hosting.Tests;

/// <summary>
/// The stub daemon host's in-memory route table answered through DaemonLoopbackApiClient. The
/// in-memory server binds no socket, so the client's HttpClient hands each request to its
/// DispatchAsync.
/// </summary>
public sealed class StubDaemonLoopbackTests
{
    [Fact]
    public async Task Routes_installed_by_the_running_stub_host_answer_through_the_loopback_client()
    {
        var host = new StubDaemonHost(NullLogger<StubDaemonHost>.Instance, NullLogger<InMemoryLoopbackHttpServer>.Instance);
        using var stop = new CancellationTokenSource();
        // RunAsync is not awaited here. It keeps serving until stop is cancelled, and the port is
        // read while it runs.
        var run = host.RunAsync(stop.Token);
        Assert.Equal(6090, host.State.DaemonLoopbackApiPort);

        using var http = new HttpClient(new DispatchHandler(host.Server));
        var client = new DaemonLoopbackApiClient(http, host.Server.Port);
        Assert.True(await client.HealthOkAsync());
        var spawned = await client.PostAsync("/spawn-dramenex-session");
        Assert.Equal("demo-session-1", spawned!.Value.GetProperty("sessionId").GetString());
        // The route answers POST only. A GET makes the server throw, the handler turns that into a
        // 404, and the client returns null.
        Assert.Null(await client.GetAsync("/spawn-dramenex-session"));

        // Cancel, then await, so the host stops before the test ends; RunAsync must finish without
        // throwing on cancellation.
        stop.Cancel();
        await run;
    }

    /// <summary>Hands a request for 127.0.0.1:port to the in-memory server; an unknown route is a 404.</summary>
    private sealed class DispatchHandler(InMemoryLoopbackHttpServer server) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Assert.Equal($"127.0.0.1:{server.Port}", request.RequestUri!.Authority);
            // A request with no body is dispatched with an empty JSON object.
            var text = request.Content is null ? "{}" : await request.Content.ReadAsStringAsync(ct);
            using var body = JsonDocument.Parse(text);
            try
            {
                var reply = await server.DispatchAsync(request.Method.Method, request.RequestUri.AbsolutePath, body.RootElement, ct);
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(JsonSerializer.Serialize(reply), Encoding.UTF8, "application/json"),
                };
            }
            catch (InvalidOperationException)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
        }
    }
}
