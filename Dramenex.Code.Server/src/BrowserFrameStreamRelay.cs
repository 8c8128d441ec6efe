/*
 * Relays binary frames, such as browser screenshots, from one ingest WebSocket to any number of
 * viewer WebSockets, keyed by a random stream id. CreateStartPlan registers a session and returns
 * its URLs and tokens. RunIngestAsync and RunViewerAsync then check a token and pump frames until
 * the socket closes, the caller cancels or the ticket expires. The two dictionaries are shared
 * state: _sessions maps stream id to session, and _activeByTab keeps at most one current stream
 * per tab. When ingest ends, the whole session stops, which completes every viewer channel.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace Dramenex.Code.Server;

internal sealed class BrowserFrameStreamRelay : IAsyncDisposable
{
    /// <summary>
    /// Used when the constructor gets null; it sets both the expiry returned in the start plan and
    /// the cutoff for the ingest and viewer loops.
    /// </summary>
    private static readonly TimeSpan DefaultTicketLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Cap on one reassembled ingest message. Fragments are summed across receives, so the check is
    /// on the running total, not on each receive.
    /// </summary>
    private const int MaxFrameBytes = 8 * 1024 * 1024;

    private readonly TimeSpan _ticketLifetime;
    private readonly ConcurrentDictionary<string, BrowserFrameRelaySession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// The key leaves out sessionId and clientId. One tab under one account, machine and browser
    /// session therefore has one current stream, whatever client asked for it.
    /// </summary>
    private readonly ConcurrentDictionary<(string AccountId, string MachineId, string BrowserSessionId, string TabId), string> _activeByTab = new();

    public BrowserFrameStreamRelay(TimeSpan? ticketLifetime = null)
    {
        // A zero or negative lifetime is rejected, because every session would be born expired and
        // IsActive would never be true.
        _ticketLifetime = ticketLifetime ?? DefaultTicketLifetime;
        if (_ticketLifetime <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(ticketLifetime));
        }
    }

    public BrowserFrameRelayStartPlan CreateStartPlan(
        string accountId,
        string machineId,
        string sessionId,
        string browserSessionId,
        string tabId,
        string clientId,
        string viewBaseUrl,
        string ingestBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(accountId))
        {
            throw new ArgumentException("accountId is required.", nameof(accountId));
        }
        if (string.IsNullOrWhiteSpace(machineId))
        {
            throw new ArgumentException("machineId is required.", nameof(machineId));
        }
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new ArgumentException("sessionId is required.", nameof(sessionId));
        }
        if (string.IsNullOrWhiteSpace(browserSessionId))
        {
            throw new ArgumentException("browserSessionId is required.", nameof(browserSessionId));
        }
        if (string.IsNullOrWhiteSpace(tabId))
        {
            throw new ArgumentException("tabId is required.", nameof(tabId));
        }
        if (string.IsNullOrWhiteSpace(clientId))
        {
            throw new ArgumentException("clientId is required.", nameof(clientId));
        }

        // Only one client may hold a live stream for a tab. A different client gets a conflict
        // carrying the existing stream id, while the same client has its old stream stopped and
        // replaced.
        var tabKey = (accountId, machineId, browserSessionId, tabId);
        if (_activeByTab.TryGetValue(tabKey, out var existingStreamId))
        {
            // Sessions that are still mapped but have expired or been stopped take the else
            // branch, so a stale stream never blocks a new request.
            if (_sessions.TryGetValue(existingStreamId, out var existing) && existing.IsActive)
            {
                if (!string.Equals(existing.ClientId, clientId, StringComparison.Ordinal))
                {
                    return BrowserFrameRelayStartPlan.ForConflict(existing.StreamId);
                }

                Stop(accountId, existing.StreamId);
            }
            else
            {
                // Stop may return false here if the session is already gone. The conditional
                // TryRemove clears the mapping only while it still points at this stale id.
                Stop(accountId, existingStreamId);
                _activeByTab.TryRemove(new KeyValuePair<(string AccountId, string MachineId, string BrowserSessionId, string TabId), string>(tabKey, existingStreamId));
            }
        }

        // The id is "browser-frame-" followed by 32 hex digits. Guid format "N" has no dashes or
        // braces.
        var streamId = "browser-frame-" + Guid.NewGuid().ToString("N");
        var session = BrowserFrameRelaySession.Create(
            accountId,
            machineId,
            sessionId,
            browserSessionId,
            tabId,
            streamId,
            clientId,
            DateTimeOffset.UtcNow + _ticketLifetime);
        // The session is stored before the tab mapping. A reader that finds the tab entry can then
        // always look up the session, unless it is stopped in between.
        _sessions[streamId] = session;
        _activeByTab[tabKey] = streamId;
        return session.ToStartPlan(viewBaseUrl, ingestBaseUrl);
    }

    public bool Stop(string accountId, string streamId)
    {
        // Ownership is checked before removal, so another account cannot stop the stream. When two
        // Stop calls race, only the one whose TryRemove succeeds goes on, and session.Stop runs
        // once.
        if (!_sessions.TryGetValue(streamId, out var session) ||
            !session.IsOwnedBy(accountId) ||
            !_sessions.TryRemove(streamId, out session))
        {
            return false;
        }

        // The pair form removes the tab entry only if it still names this stream. A newer stream
        // already mapped to the same tab stays in place.
        _activeByTab.TryRemove(new KeyValuePair<(string AccountId, string MachineId, string BrowserSessionId, string TabId), string>(
            (session.AccountId, session.MachineId, session.BrowserSessionId, session.TabId),
            streamId));
        session.Stop();
        return true;
    }

    public BrowserFrameRelayBinding? GetExecutionBinding(string accountId, string streamId)
    {
        // Missing, foreign-owned and expired streams all give the same null, so the caller cannot
        // tell them apart.
        if (!_sessions.TryGetValue(streamId, out var session) ||
            !session.IsOwnedBy(accountId) ||
            !session.IsActive)
        {
            return null;
        }

        return new BrowserFrameRelayBinding(
            session.MachineId,
            session.SessionId,
            session.BrowserSessionId,
            session.TabId);
    }

    public async Task<bool> RunIngestAsync(string streamId, string token, WebSocket socket, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(socket);
        // The token is checked against the session's ingest token and its expiry. Any failure
        // closes the socket with PolicyViolation before any data is read.
        if (!_sessions.TryGetValue(streamId, out var session) || !session.AcceptIngestToken(token))
        {
            await CloseAsync(socket, WebSocketCloseStatus.PolicyViolation, "invalid-stream", ct).ConfigureAwait(false);
            return false;
        }

        try
        {
            await session.RunIngestAsync(socket, ct).ConfigureAwait(false);
            return true;
        }
        finally
        {
            // Ending ingest for any reason tears down the whole session, so viewers stop and the
            // ticket can't be reused for a second ingest.
            Stop(session.AccountId, streamId);
        }
    }

    public async Task<bool> RunViewerAsync(string streamId, string token, WebSocket socket, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(socket);
        if (!_sessions.TryGetValue(streamId, out var session) || !session.AcceptViewToken(token))
        {
            await CloseAsync(socket, WebSocketCloseStatus.PolicyViolation, "invalid-stream", ct).ConfigureAwait(false);
            return false;
        }

        // A viewer ending only unregisters that viewer; the session and the other viewers keep
        // running.
        await session.RunViewerAsync(socket, ct).ConfigureAwait(false);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        // ToArray takes a snapshot, because Stop removes entries from the dictionary being walked.
        foreach (var session in _sessions.Values.ToArray())
        {
            Stop(session.AccountId, session.StreamId);
        }
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private static async Task CloseAsync(WebSocket socket, WebSocketCloseStatus status, string description, CancellationToken ct)
    {
        try
        {
            // Close is sent only while a close handshake is still possible. Any exception is
            // swallowed so that cleanup paths never throw.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await socket.CloseAsync(status, description, ct).ConfigureAwait(false);
            }
        }
        catch
        {
        }
    }

    private sealed class BrowserFrameRelaySession
    {
        private readonly DateTimeOffset _expiresAt;
        /// <summary>
        /// Each token is 32 random bytes, handed out as Base64. That text may contain '+', '/' and
        /// '=', which is why the URLs escape it.
        /// </summary>
        private readonly byte[] _ingestToken = RandomNumberGenerator.GetBytes(32);
        private readonly byte[] _viewToken = RandomNumberGenerator.GetBytes(32);
        private readonly ConcurrentDictionary<Guid, ViewerChannel> _viewers = new();
        /// <summary>
        /// volatile, since Stop may be called from another thread while the ingest and viewer loops
        /// read IsActive.
        /// </summary>
        private volatile bool _active = true;
        /// <summary>
        /// The most recent complete frame, kept so that a viewer joining mid-stream sees an image
        /// at once instead of waiting for the next one.
        /// </summary>
        private byte[]? _lastFrame;
        private string _clientId;

        private BrowserFrameRelaySession(
            string accountId,
            string machineId,
            string sessionId,
            string browserSessionId,
            string tabId,
            string streamId,
            string clientId,
            DateTimeOffset expiresAt)
        {
            AccountId = accountId;
            MachineId = machineId;
            SessionId = sessionId;
            BrowserSessionId = browserSessionId;
            TabId = tabId;
            StreamId = streamId;
            _clientId = clientId;
            _expiresAt = expiresAt;
        }

        public string AccountId { get; }
        public string MachineId { get; }
        public string SessionId { get; }
        public string BrowserSessionId { get; }
        public string TabId { get; }
        public string StreamId { get; }
        public string ClientId => _clientId;
        /// <summary>
        /// Stopping and expiry both count. A session past _expiresAt is inactive even though
        /// nothing has flipped _active.
        /// </summary>
        public bool IsActive => _active && DateTimeOffset.UtcNow < _expiresAt;

        public static BrowserFrameRelaySession Create(
            string accountId,
            string machineId,
            string sessionId,
            string browserSessionId,
            string tabId,
            string streamId,
            string clientId,
            DateTimeOffset expiresAt) =>
            new(accountId, machineId, sessionId, browserSessionId, tabId, streamId, clientId, expiresAt);

        public bool IsOwnedBy(string accountId) =>
            string.Equals(AccountId, accountId, StringComparison.Ordinal);

        /// <summary>
        /// The view token appears only inside ViewUrl. The ingest token is returned both in
        /// IngestUrl and on its own.
        /// </summary>
        public BrowserFrameRelayStartPlan ToStartPlan(string viewBaseUrl, string ingestBaseUrl) => new(
            Conflict: false,
            StreamId: StreamId,
            ViewUrl: BuildViewUrl(viewBaseUrl),
            IngestUrl: BuildIngestUrl(ingestBaseUrl),
            IngestToken: Convert.ToBase64String(_ingestToken),
            ExpiresAt: _expiresAt);

        private string BuildViewUrl(string baseUrl) =>
            $"{baseUrl.TrimEnd('/')}/v1/browser/streams/{Uri.EscapeDataString(StreamId)}/view?token={Uri.EscapeDataString(Convert.ToBase64String(_viewToken))}";

        private string BuildIngestUrl(string baseUrl) =>
            $"{baseUrl.TrimEnd('/')}/v1/browser/streams/{Uri.EscapeDataString(StreamId)}/ingest?token={Uri.EscapeDataString(Convert.ToBase64String(_ingestToken))}";

        public bool AcceptIngestToken(string token) => IsActive && FixedTokenEquals(token, _ingestToken);
        public bool AcceptViewToken(string token) => IsActive && FixedTokenEquals(token, _viewToken);

        /// <summary>
        /// Completing each viewer's channel makes its pending or next NextAsync end with
        /// ChannelClosedException once the queued frames are drained, and that ends the viewer
        /// loop.
        /// </summary>
        public void Stop()
        {
            _active = false;
            foreach (var viewer in _viewers.Values)
            {
                viewer.Dispose();
            }
            _viewers.Clear();
        }

        public async Task RunIngestAsync(WebSocket socket, CancellationToken ct)
        {
            var buffer = new byte[64 * 1024];
            using var expiry = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The ingest loop is bounded by the ticket's remaining life as well as by the caller.
            // ExpiryDelay is clamped at zero, so an already-expired session cancels at once.
            expiry.CancelAfter(ExpiryDelay());
            using var frame = new MemoryStream(64 * 1024);
            try
            {
                while (IsActive && !expiry.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer.AsMemory(), expiry.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    // Text messages and their fragments are skipped and never appended to the
                    // frame buffer.
                    if (result.MessageType != WebSocketMessageType.Binary)
                    {
                        continue;
                    }
                    // Example: with 8 MiB minus 10 bytes buffered, a 64 KiB fragment goes past the
                    // cap. The socket is closed with MessageTooBig and the loop ends, which stops
                    // the session through the outer finally.
                    if (frame.Length + result.Count > MaxFrameBytes)
                    {
                        await BrowserFrameStreamRelay.CloseAsync(socket, WebSocketCloseStatus.MessageTooBig, "frame-too-large", expiry.Token).ConfigureAwait(false);
                        break;
                    }

                    await frame.WriteAsync(buffer.AsMemory(0, result.Count), expiry.Token).ConfigureAwait(false);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }

                    // A fresh array is made for each frame, so the buffer can be reset and reused
                    // while viewers still hold the previous frame.
                    var complete = frame.ToArray();
                    frame.SetLength(0);
                    _lastFrame = complete;
                    foreach (var viewer in _viewers.Values)
                    {
                        viewer.TryEnqueue(complete);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                // CancellationToken.None is used here because the expiry token may already be
                // cancelled, and that would abort the close.
                await BrowserFrameStreamRelay.CloseAsync(socket, WebSocketCloseStatus.NormalClosure, "ingest-closed", CancellationToken.None).ConfigureAwait(false);
            }
        }

        public async Task RunViewerAsync(WebSocket socket, CancellationToken ct)
        {
            var viewerId = Guid.NewGuid();
            var viewer = new ViewerChannel();
            // Registration comes before the last frame is read, so a frame published in between is
            // queued too rather than lost.
            _viewers[viewerId] = viewer;
            var last = _lastFrame;
            if (last is { Length: > 0 })
            {
                viewer.TryEnqueue(last);
            }

            using var expiry = CancellationTokenSource.CreateLinkedTokenSource(ct);
            expiry.CancelAfter(ExpiryDelay());
            try
            {
                while (IsActive && !expiry.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    var frame = await viewer.NextAsync(expiry.Token).ConfigureAwait(false);
                    // Each frame goes out as one complete binary message, whatever fragmentation
                    // the ingest side used.
                    await socket.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, expiry.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (ChannelClosedException)
            {
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                // The viewer is unregistered first, so ingest stops enqueuing into a channel that
                // is about to complete.
                _viewers.TryRemove(viewerId, out _);
                viewer.Dispose();
                await BrowserFrameStreamRelay.CloseAsync(socket, WebSocketCloseStatus.NormalClosure, "viewer-closed", CancellationToken.None).ConfigureAwait(false);
            }
        }

        private static bool FixedTokenEquals(string? supplied, byte[] expected)
        {
            if (string.IsNullOrWhiteSpace(supplied))
            {
                return false;
            }

            byte[] candidate;
            try
            {
                // Text that is not valid Base64 counts as a mismatch instead of an error.
                candidate = Convert.FromBase64String(supplied);
            }
            catch (FormatException)
            {
                return false;
            }
            // FixedTimeEquals returns false when the lengths differ. A decoded candidate that is
            // not 32 bytes can therefore never match.
            return CryptographicOperations.FixedTimeEquals(candidate, expected);
        }

        private TimeSpan ExpiryDelay()
        {
            var delay = _expiresAt - DateTimeOffset.UtcNow;
            return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
        }
    }

    private sealed class ViewerChannel : IDisposable
    {
        /// <summary>
        /// Capacity 2 with DropOldest keeps a slow viewer at most two frames behind and never
        /// blocks ingest. Example: if A, B and C arrive before a read, A is dropped and the viewer
        /// gets B then C.
        /// </summary>
        private readonly Channel<byte[]> _frames = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(capacity: 2)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });

        public void TryEnqueue(byte[] frame)
        {
            // Empty frames are ignored, so a zero-length ingest message is never sent to viewers.
            if (frame.Length == 0)
            {
                return;
            }
            _frames.Writer.TryWrite(frame);
        }

        public Task<byte[]> NextAsync(CancellationToken ct) => _frames.Reader.ReadAsync(ct).AsTask();
        /// <summary>
        /// Completing the writer is what the session's Stop relies on to end viewer loops; later
        /// TryEnqueue calls simply fail.
        /// </summary>
        public void Dispose() => _frames.Writer.TryComplete();
    }
}

internal sealed record BrowserFrameRelayStartPlan(
    bool Conflict,
    string? StreamId,
    string? ViewUrl,
    string? IngestUrl,
    string? IngestToken,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// A conflict plan carries only the existing stream's id. The URLs and token are null, and
    /// ExpiresAt is MinValue because no ticket was issued.
    /// </summary>
    public static BrowserFrameRelayStartPlan ForConflict(string streamId) =>
        new(true, streamId, null, null, null, DateTimeOffset.MinValue);
}

/// <summary>
/// Identifiers returned by GetExecutionBinding for an active, owned stream.
/// </summary>
internal sealed record BrowserFrameRelayBinding(
    string MachineId,
    string SessionId,
    string BrowserSessionId,
    string TabId);
