/*
 * Sends images from a caller-supplied capture delegate to a WebSocket endpoint as binary messages,
 * one at a time, with a fixed pause after each send. StartAsync connects the socket and starts the
 * loop in the background. DisposeAsync cancels the shared lifetime token, waits for the loop, then
 * aborts and disposes the socket. A capture error, size error or send error ends the loop, which
 * then tries a normal close in its finally block.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Browser;

/// <summary>
/// Captures browser-runtime viewport snapshots at a bounded cadence and
/// forwards them as binary WebSocket frames to an ingest endpoint.
///
/// Capture errors are logged and end the stream.
/// </summary>
internal sealed class BrowserFrameStream : IAsyncDisposable
{
    /// <summary>Upper bound on the size of a single frame.</summary>
    private const int MaxFrameBytes = 8 * 1024 * 1024;

    /// <summary>
    /// The loop waits 250 ms after each send, so it sends at most about four frames per second,
    /// plus capture and send time.
    /// </summary>
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(250);

    private readonly Uri _ingestUri;
    private readonly Func<CancellationToken, Task<byte[]>> _capture;
    private readonly ILogger _logger;
    private ClientWebSocket? _socket;
    private Task? _runTask;
    private readonly CancellationTokenSource _lifetime = new();

    public BrowserFrameStream(
        Uri ingestUri,
        Func<CancellationToken, Task<byte[]>> capture,
        ILogger logger)
    {
        if (ingestUri.Scheme is not ("ws" or "wss"))
        {
            throw new ArgumentException("Browser frame ingest must use ws or wss.", nameof(ingestUri));
        }
        _ingestUri = ingestUri;
        _capture = capture;
        _logger = logger;
    }

    public async Task StartAsync()
    {
        _socket = new ClientWebSocket();
        await _socket.ConnectAsync(_ingestUri, _lifetime.Token).ConfigureAwait(false);
        // This call is not awaited, so the loop runs in the background. Its task is kept so
        // DisposeAsync can wait for it.
        _runTask = RunAsync(_socket);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the loop's pending capture, send or delay before the socket is
        // torn down.
        _lifetime.Cancel();
        if (_runTask is not null)
        {
            try { await _runTask.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        if (_socket is not null)
        {
            try { _socket.Abort(); } catch { }
            _socket.Dispose();
        }
        _lifetime.Dispose();
    }

    private async Task RunAsync(ClientWebSocket socket)
    {
        try
        {
            while (!_lifetime.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var image = await _capture(_lifetime.Token).ConfigureAwait(false);
                // Empty captures are rejected as well as ones over 8,388,608 bytes. The exception
                // reaches the general catch and ends the stream with a warning.
                if (image.Length <= 0 || image.Length > MaxFrameBytes)
                {
                    throw new InvalidOperationException("Browser frame exceeded the bounded image size.");
                }

                await socket.SendAsync(
                    image,
                    WebSocketMessageType.Binary,
                    endOfMessage: true,
                    _lifetime.Token).ConfigureAwait(false);

                await Task.Delay(FrameInterval, _lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Normal shutdown.
        }
        catch (WebSocketException ex)
        {
            _logger.LogDebug(ex, "Browser frame relay disconnected from ingest endpoint.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Browser frame capture stream stopped.");
        }
        finally
        {
            try
            {
                // CloseAsync gets CancellationToken.None because the lifetime token is already
                // cancelled on normal shutdown. Errors from closing are swallowed.
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    await socket.CloseAsync(
                        WebSocketCloseStatus.NormalClosure,
                        "stream-closed",
                        CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch { }
        }
    }
}
