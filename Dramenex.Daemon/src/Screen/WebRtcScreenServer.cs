using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Daemon.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Screen;

/// <summary>
/// The WebRTC screen-share server: serves the landing, publisher and viewer pages and relays
/// their signaling messages over /webrtc-signal (one publisher, any number of viewers, each
/// viewer known by the id it gets on join). Audio sent by the publisher on /webrtc-audio goes to
/// <see cref="WebRtcAudioIngest"/>.
/// </summary>
public sealed class WebRtcScreenServer : IAsyncDisposable
{
    /// <summary>
    /// Options are read once in StartAsync, so a change after start is not seen by the routes.
    /// </summary>
    private readonly IOptions<DramenexOptions> _options;
    private readonly DramenexPaths _paths;
    private readonly ILogger<WebRtcScreenServer> _logger;
    /// <summary>
    /// Viewers are keyed by the id minted on their join. A connection that never joins is never
    /// listed.
    /// </summary>
    private readonly ConcurrentDictionary<string, WebSocket> _viewers = new(StringComparer.Ordinal);
    /// <summary>
    /// Only one publisher is held. A later publisher join replaces it.
    /// </summary>
    private WebSocket? _publisher;
    private WebApplication? _app;

    public WebRtcScreenServer(IOptions<DramenexOptions> options, DramenexPaths paths, ILogger<WebRtcScreenServer> logger)
    {
        _options = options;
        _paths = paths;
        _logger = logger;
    }

    public int Port { get; private set; }

    /// <summary>The address other devices on the LAN reach this machine at.</summary>
    public string LanIp { get; private set; } = "127.0.0.1";

    public async Task StartAsync(CancellationToken ct)
    {
        var options = _options.Value;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            if (options.ScreenServerLoopbackOnly)
                kestrel.Listen(IPAddress.Loopback, options.ScreenServerPort);
            else
                kestrel.Listen(IPAddress.Any, options.ScreenServerPort);
        });
        var app = builder.Build();
        app.UseWebSockets();
        // Port is read when each request arrives, after StartAsync has set it, not when the route
        // is mapped.
        app.MapGet("/", () => Results.Content(ScreenHtmlTemplates.Landing(Port), "text/html"));
        app.MapGet("/webrtc/publish", () => Results.Content(
            ScreenHtmlTemplates.Publisher(options.ScreenServerCaptureAudio, options.ScreenServerAudioIngest), "text/html"));
        app.MapGet("/webrtc/view", () => Results.Content(ScreenHtmlTemplates.Viewer(), "text/html"));
        app.MapGet("/stream", () => Results.Content(ScreenHtmlTemplates.Stream(), "text/html"));
        app.Map("/webrtc-signal", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
            await RelayAsync(socket, context.RequestAborted).ConfigureAwait(false);
        });
        app.Map("/webrtc-audio", async context =>
        {
            // With audio ingest off, the route refuses even a valid WebSocket upgrade.
            if (!context.WebSockets.IsWebSocketRequest || !options.ScreenServerAudioIngest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
            await new WebRtcAudioIngest(_paths, _logger).RunAsync(socket, context.RequestAborted).ConfigureAwait(false);
        });
        await app.StartAsync(ct).ConfigureAwait(false);
        _app = app;
        // This is read back after start, so it is the port Kestrel actually bound rather than the
        // configured value.
        Port = new Uri(app.Urls.First()).Port;
        // In loopback-only mode no other device can connect, so resolving a LAN address would
        // advertise one that does not answer.
        LanIp = options.ScreenServerLoopbackOnly ? "127.0.0.1" : LanIpResolver.Resolve();
    }

    private async Task RelayAsync(WebSocket socket, CancellationToken ct)
    {
        // This stays null for the publisher and for a viewer that has not joined yet. The finally
        // block uses it to tell a departing viewer apart.
        string? viewerId = null;
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var message = await ReceiveAsync(socket, ct).ConfigureAwait(false);
                // Null means the peer sent a close frame.
                if (message is null) break;
                var type = message["type"]?.GetValue<string>();
                if (type == "join")
                {
                    if (message["role"]?.GetValue<string>() == "publisher")
                    {
                        _publisher = socket;
                        await SendAsync(socket, new { type = "joined", role = "publisher" }, ct).ConfigureAwait(false);
                        // Viewers that joined before the publisher are announced to it now, so
                        // each of them still gets an offer.
                        foreach (var known in _viewers.Keys)
                            await SendAsync(socket, new { type = "viewer-joined", viewerId = known }, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        viewerId = Guid.NewGuid().ToString("N");
                        _viewers[viewerId] = socket;
                        await SendAsync(socket, new { type = "joined", role = "viewer", viewerId }, ct).ConfigureAwait(false);
                        if (_publisher is { State: WebSocketState.Open } publisher)
                            await SendAsync(publisher, new { type = "viewer-joined", viewerId }, ct).ConfigureAwait(false);
                        else
                            await SendAsync(socket, new { type = "status", message = "Waiting for publisher..." }, ct).ConfigureAwait(false);
                    }
                    // Join messages are answered here and never relayed.
                    continue;
                }
                // Offers and candidates from the publisher go to the viewer they name; answers and
                // candidates from a viewer go to the publisher.
                if (ReferenceEquals(socket, _publisher))
                {
                    // A publisher message with no viewerId, or with an id no longer connected, is
                    // dropped.
                    var target = message["viewerId"]?.GetValue<string>();
                    if (target is not null && _viewers.TryGetValue(target, out var viewer))
                        await SendAsync(viewer, message, ct).ConfigureAwait(false);
                }
                else if (_publisher is { State: WebSocketState.Open } publisher)
                {
                    // Any viewerId the viewer sent is overwritten with its own, so the publisher
                    // always learns the real sender. Before join this is null.
                    message["viewerId"] = viewerId;
                    await SendAsync(publisher, message, ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException)
        {
            // Only these end the connection quietly; any other exception escapes the route
            // handler.
            _logger.LogDebug(ex, "Screen signaling connection closed.");
        }
        finally
        {
            // TryRemove succeeds once per id, so viewer-left is sent only once.
            // CancellationToken.None is used because the request token may already be cancelled
            // here.
            if (viewerId is not null && _viewers.TryRemove(viewerId, out _)
                && _publisher is { State: WebSocketState.Open } publisher)
            {
                try { await SendAsync(publisher, new { type = "viewer-left", viewerId }, CancellationToken.None).ConfigureAwait(false); }
                catch (WebSocketException) { }
            }
            // The field is cleared only while it still holds this socket, so a newer publisher is
            // not dropped.
            if (ReferenceEquals(socket, _publisher)) _publisher = null;
        }
    }

    private static async Task<JsonObject?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        // Frames are read in 8 KiB pieces and joined until EndOfMessage. A 20 KiB message takes
        // three reads.
        var chunk = new byte[8192];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(chunk, ct).ConfigureAwait(false);
            // Part of a message already buffered is discarded on close.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            buffer.Write(chunk, 0, result.Count);
        } while (!result.EndOfMessage);
        // JSON that is not an object, such as an array or null, becomes an empty object. Malformed
        // JSON throws JsonException, which RelayAsync catches.
        return JsonNode.Parse(buffer.ToArray()) as JsonObject ?? new JsonObject();
    }

    /// <summary>
    /// Each message goes out as one complete text frame.
    /// </summary>
    private static Task SendAsync(WebSocket socket, object message, CancellationToken ct) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message)), WebSocketMessageType.Text, true, ct);

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            // The app is stopped before it is disposed, so open connections wind down first.
            await _app.StopAsync().ConfigureAwait(false);
            await _app.DisposeAsync().ConfigureAwait(false);
            _app = null;
        }
    }
}
