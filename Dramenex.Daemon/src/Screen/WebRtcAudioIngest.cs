using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using Dramenex.Daemon.Configuration;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Screen;

/// <summary>
/// Receives WebM audio chunks pushed over the <c>audio-ingest</c> WebSocket and
/// writes them to disk under
/// <c>{home}/screen/audio-ingest/meeting-&lt;utc-start-timestamp&gt;.webm</c>.
/// No decoding, no resampling: the binary frames are appended to the file as-is.
///
/// Lifecycle: EOF flushes and closes the file. Each connection gets its own file
/// (timestamped at connection open).
/// </summary>
internal sealed class WebRtcAudioIngest
{
    private readonly DramenexPaths _paths;
    private readonly ILogger _logger;

    public WebRtcAudioIngest(DramenexPaths paths, ILogger logger)
    {
        _paths = paths;
        _logger = logger;
    }

    /// <summary>Handles one inbound WebSocket connection. Returns when the socket closes.</summary>
    public async Task RunAsync(WebSocket socket, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(socket);

        var ingestDir = Path.Combine(_paths.HomeDir, "screen", "audio-ingest");
        try { Directory.CreateDirectory(ingestDir); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WebRTC audio ingest: unable to create {Dir}; chunks will be dropped.", ingestDir);
            await DrainAndCloseAsync(socket, ct).ConfigureAwait(false);
            return;
        }

        // Hyphens replace the colons of ISO time, which Windows file names reject. Two connections
        // opened in the same millisecond get the same path, and the second open fails against
        // FileShare.Read.
        var stamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss-fffZ");
        var path = Path.Combine(ingestDir, $"meeting-{stamp}.webm");
        FileStream? fs = null;
        try
        {
            // Append creates the file if it is missing. FileShare.Read lets other processes read
            // the recording while it is being written.
            fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WebRTC audio ingest: unable to open {File}; chunks will be dropped.", path);
            await DrainAndCloseAsync(socket, ct).ConfigureAwait(false);
            return;
        }

        // Messages over 64 KiB arrive as several fragments, each appended in order, so the file
        // holds the concatenated payload with no message boundaries.
        var buffer = new byte[64 * 1024];
        Exception? pendingError = null;
        try
        {
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                ValueWebSocketReceiveResult result;
                try
                {
                    result = await socket.ReceiveAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                }
                catch (WebSocketException)
                {
                    // Peer dropped the socket without a close frame. Treat as EOF:
                    // flush the file and exit cleanly.
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Uses None so the close handshake is still sent when ct is already cancelled.
                    try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false); }
                    catch { /* peer may already be gone */ }
                    break;
                }

                // `&&` binds tighter than `||`: this skips any non-binary frame, or an empty final
                // fragment. An empty non-final binary fragment falls through and writes nothing.
                if (result.MessageType != WebSocketMessageType.Binary || result.Count == 0 && result.EndOfMessage)
                {
                    // Text frames and empty messages carry no audio; ignore them.
                    continue;
                }

                if (result.Count > 0)
                {
                    try
                    {
                        await fs.WriteAsync(buffer.AsMemory(0, result.Count), ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "WebRTC audio ingest: write to {File} failed.", path);
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            pendingError = ex;
        }
        finally
        {
            // Flush and dispose ignore ct so buffered audio reaches disk after cancellation. Their
            // errors are swallowed so they cannot replace pendingError.
            try { await fs.FlushAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
            try { await fs.DisposeAsync().ConfigureAwait(false); } catch { }
            _logger.LogDebug("WebRTC audio ingest: closed {File}.", path);
            // Rethrown only after the file is closed, keeping the original stack trace.
            if (pendingError is not null) ExceptionDispatchInfo.Capture(pendingError).Throw();
        }
    }

    /// <summary>Drains pending frames and closes the socket with InternalServerError. Used
    /// when the ingest dir or file can't be opened.</summary>
    private static async Task DrainAndCloseAsync(WebSocket socket, CancellationToken ct)
    {
        try
        {
            var sink = new byte[1024];
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var rr = await socket.ReceiveAsync(sink.AsMemory(), ct).ConfigureAwait(false);
                if (rr.MessageType == WebSocketMessageType.Close || (rr.EndOfMessage && rr.Count == 0))
                    break;
            }
        }
        catch { /* swallow — peer is going away */ }

        try
        {
            // InternalServerError with "ingest-disabled" tells the peer nothing it sent was
            // stored.
            await socket.CloseAsync(WebSocketCloseStatus.InternalServerError,
                "ingest-disabled", CancellationToken.None).ConfigureAwait(false);
        }
        catch { /* peer may already be gone */ }
    }
}
