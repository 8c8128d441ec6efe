/*
 * Relays screen frames from one ingesting WebSocket to any number of viewer WebSockets, each
 * session keyed by a random stream id. CreateStartPlan registers a session for an (account,
 * machine, source) triple and returns view and ingest URLs that carry random per-session tokens,
 * and TakeOver lets another client claim a live session by rotating its view token. RunIngestAsync
 * reassembles binary messages into frames and pushes each one into every viewer's bounded queue,
 * while RunViewerAsync drains one queue into its socket. A session ends when Stop is called or
 * when its ingest socket finishes, and it stops accepting work five minutes after creation;
 * stopping completes every viewer queue so the viewer loops exit.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace Dramenex.Code.Server;

internal sealed class ScreenStreamLocalRelay : IAsyncDisposable
{
    /// <summary>
    /// Upper bound on one reassembled frame: 8 * 1024 * 1024 = 8,388,608 bytes, checked before each
    /// received chunk is appended.
    /// </summary>
    private const int MaxFrameBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Fixed lifetime measured from session creation, and not renewed by takeover or traffic; it
    /// drives both IsActive and the cancellation delay of the ingest and viewer loops.
    /// </summary>
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Every registered session by stream id, including expired ones that have not yet been passed
    /// to Stop.
    /// </summary>
    private readonly ConcurrentDictionary<string, ScreenRelaySession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each (account, machine, source) triple to the stream currently registered for it, so
    /// one source has at most one current stream per account and machine.
    /// </summary>
    private readonly ConcurrentDictionary<(string AccountId, string MachineId, string SourceId), string>
    _activeBySource = new();

    public ScreenRelayStartPlan CreateStartPlan(
        string accountId,
        string machineId,
        string sessionId,
        ScreenRelaySource source,
        string clientId,
        string viewBaseUrl,
        string ingestBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(accountId)) throw new ArgumentException("accountId is required.", nameof(accountId));
        if (string.IsNullOrWhiteSpace(machineId)) throw new ArgumentException("machineId is required.", nameof(machineId));
        if (string.IsNullOrWhiteSpace(sessionId)) throw new ArgumentException("sessionId is required.", nameof(sessionId));
        ArgumentNullException.ThrowIfNull(source);
        if (string.IsNullOrWhiteSpace(clientId)) throw new ArgumentException("clientId is required.", nameof(clientId));

        // The key includes accountId, so any session found through it belongs to the caller's
        // account and the Stop calls below pass its ownership check.
        var sourceKey = (accountId, machineId, source.Id);
        if (_activeBySource.TryGetValue(sourceKey, out var existingStreamId) &&
            _sessions.TryGetValue(existingStreamId, out var existing) &&
            existing.IsActive)
        {
            // A different client gets a conflict plan naming the existing stream, with no URLs or
            // token; the same client restarting instead replaces its own stream.
            if (!string.Equals(existing.ClientId, clientId, StringComparison.Ordinal))
                return ScreenRelayStartPlan.ForConflict(existing.StreamId, existing.Source);
            Stop(accountId, existingStreamId);
        }
        else if (existingStreamId is not null)
        {
            // The mapped stream has expired, was stopped or is missing. Stop removes it if it is
            // still present, and the pair-based removal clears the mapping only while it still
            // points at that stream id.
            Stop(accountId, existingStreamId);
            _activeBySource.TryRemove(new KeyValuePair<(string AccountId, string MachineId, string SourceId), string>(sourceKey, existingStreamId));
        }

        // The "N" format gives 32 hex digits with no hyphens, so the id needs no escaping in a URL
        // path.
        var streamId = $"screen-{Guid.NewGuid():N}";
        var session = ScreenRelaySession.Create(accountId, machineId, sessionId, streamId, clientId, source);
        _sessions[streamId] = session;
        _activeBySource[sourceKey] = streamId;
        // The start plan is the only result that exposes the ingest token; TakeOver returns only a
        // view URL.
        return session.ToStartPlan(viewBaseUrl, ingestBaseUrl);
    }

    /// <summary>
    /// Returns null for an unknown, foreign or expired stream. On success the new view URL carries
    /// a freshly generated token, so a view URL handed out earlier no longer connects. Viewers that
    /// are already connected keep streaming, because the token is checked only when a viewer joins.
    /// </summary>
    public ScreenRelayTakeOverResult? TakeOver(string accountId, string streamId, string clientId, string viewBaseUrl)
    {
        if (!_sessions.TryGetValue(streamId, out var session) || !session.IsOwnedBy(accountId) || !session.IsActive)
            return null;

        session.SetClientId(clientId);
        return new ScreenRelayTakeOverResult(session.StreamId, session.Source, session.BuildViewUrl(viewBaseUrl));
    }

    public bool IsOwnedBy(string accountId, string streamId)
        => _sessions.TryGetValue(streamId, out var session) && session.IsOwnedBy(accountId);

    /// <summary>
    /// Gives the machine, session and source ids behind a live stream owned by the caller, or null
    /// under the same conditions under which TakeOver refuses.
    /// </summary>
    public ScreenRelayExecutionBinding? GetExecutionBinding(string accountId, string streamId)
    {
        if (!_sessions.TryGetValue(streamId, out var session) || !session.IsOwnedBy(accountId) || !session.IsActive)
            return null;
        return new ScreenRelayExecutionBinding(session.MachineId, session.SessionId, session.Source.Id);
    }

    public bool Stop(string accountId, string streamId)
    {
        // The ownership check comes first so that one account cannot stop another account's
        // stream.
        if (!_sessions.TryGetValue(streamId, out var session) || !session.IsOwnedBy(accountId))
            return false;
        // If two callers stop the same stream at once, only the one whose TryRemove succeeds goes
        // on, so the session's Stop and the mapping removal run once.
        if (!_sessions.TryRemove(streamId, out var removed))
            return false;
        // Removes the source mapping only if it still points at this stream, so a newer stream
        // already registered for the same source is left in place.
        _activeBySource.TryRemove(new KeyValuePair<(string AccountId, string MachineId, string SourceId), string>((removed.AccountId, removed.MachineId, removed.Source.Id), streamId));
        removed.Stop();
        return true;
    }

    public async Task<bool> RunIngestAsync(string streamId, string token, WebSocket socket, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(socket);
        // A socket with an unknown stream or a wrong token is closed with PolicyViolation and
        // false is returned without touching the session.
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
            // Once the ingest loop ends for any reason, including cancellation or an exception,
            // the whole session is stopped; its viewers are then completed and their loops end.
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

        // Unlike ingest, a viewer leaving does not stop the session.
        await session.RunViewerAsync(socket, ct).ConfigureAwait(false);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        // Copies the keys first so the dictionary can shrink during the loop, and stops each
        // session under its own account id so the ownership check passes.
        foreach (var streamId in _sessions.Keys.ToArray())
            if (_sessions.TryGetValue(streamId, out var session))
                Stop(session.AccountId, streamId);
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private static async Task CloseAsync(WebSocket socket, WebSocketCloseStatus status, string description, CancellationToken ct)
    {
        try
        {
            // Closing is only attempted while the socket can still send a close frame; any
            // exception from CloseAsync is swallowed, so callers in finally blocks never fail
            // here.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(status, description, ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private sealed class ScreenRelaySession
    {
        private readonly string _ingestToken;
        /// <summary>
        /// Not readonly, because SetClientId replaces it on takeover.
        /// </summary>
        private string _viewToken;
        private readonly DateTimeOffset _expiresAt;
        private readonly ConcurrentDictionary<Guid, ViewerChannel> _viewers = new();
        private volatile bool _active = true;
        /// <summary>
        /// The most recent complete frame, sent first to a viewer that joins mid-stream so it does
        /// not wait for the next frame.
        /// </summary>
        private byte[]? _lastFrame;
        private string _clientId;

        private ScreenRelaySession(string accountId, string machineId, string sessionId, string streamId, string clientId, ScreenRelaySource source, string ingestToken, string viewToken, DateTimeOffset expiresAt)
        {
            AccountId = accountId;
            MachineId = machineId;
            SessionId = sessionId;
            StreamId = streamId;
            _clientId = clientId;
            Source = source;
            _ingestToken = ingestToken;
            _viewToken = viewToken;
            _expiresAt = expiresAt;
        }

        public string AccountId { get; }
        public string MachineId { get; }
        public string SessionId { get; }
        public string StreamId { get; }
        public string ClientId => _clientId;
        public ScreenRelaySource Source { get; }
        /// <summary>
        /// True only until Stop is called and before the five-minute expiry, whichever comes first.
        /// </summary>
        public bool IsActive => _active && DateTimeOffset.UtcNow < _expiresAt;

        public static ScreenRelaySession Create(string accountId, string machineId, string sessionId, string streamId, string clientId, ScreenRelaySource source) => new(
            accountId: accountId,
            machineId: machineId,
            sessionId: sessionId,
            streamId: streamId,
            clientId: clientId,
            source: source,
            ingestToken: Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            viewToken: Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            expiresAt: DateTimeOffset.UtcNow + TicketLifetime);

        public bool IsOwnedBy(string accountId) => string.Equals(AccountId, accountId, StringComparison.Ordinal);

        public ScreenRelayStartPlan ToStartPlan(string viewBaseUrl, string ingestBaseUrl) => ScreenRelayStartPlan.Start(
            streamId: StreamId,
            source: Source,
            viewUrl: BuildViewUrl(viewBaseUrl),
            ingestUrl: BuildIngestUrl(ingestBaseUrl),
            ingestToken: _ingestToken);

        public string BuildViewUrl(string viewBaseUrl) => $"{viewBaseUrl.TrimEnd('/')}/v1/screen/streams/{Uri.EscapeDataString(StreamId)}/view?token={Uri.EscapeDataString(_viewToken)}";

        private string BuildIngestUrl(string ingestBaseUrl) => $"{ingestBaseUrl.TrimEnd('/')}/v1/screen/streams/{Uri.EscapeDataString(StreamId)}/ingest?token={Uri.EscapeDataString(_ingestToken)}";

        public void SetClientId(string clientId)
        {
            // A blank client id leaves both the owner and the view token unchanged, so TakeOver
            // then returns a URL with the old token.
            if (string.IsNullOrWhiteSpace(clientId)) return;
            _clientId = clientId;
            _viewToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }

        /// <summary>
        /// These checks look only at the stop flag, not at expiry; an expired session still passes
        /// them, but its loop then exits at once because IsActive is false.
        /// </summary>
        public bool AcceptIngestToken(string token) => _active && string.Equals(token, _ingestToken, StringComparison.Ordinal);
        public bool AcceptViewToken(string token) => _active && string.Equals(token, _viewToken, StringComparison.Ordinal);

        public void Stop()
        {
            _active = false;
            // Completing each viewer queue makes a viewer's pending NextAsync end once the queue
            // is drained, so RunViewerAsync leaves its loop.
            foreach (var (_, viewer) in _viewers)
                viewer.Dispose();
            _viewers.Clear();
        }

        public async Task RunIngestAsync(WebSocket socket, CancellationToken ct)
        {
            var buffer = new byte[64 * 1024];
            using var expiry = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Cancels the receive when the session expires. ExpiryDelay clamps at zero, so an
            // already expired session is cancelled immediately.
            expiry.CancelAfter(ExpiryDelay());

            using var frame = new MemoryStream(64 * 1024);
            try
            {
                while (IsActive && !expiry.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer.AsMemory(), expiry.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    // Text messages are ignored and never reach viewers.
                    if (result.MessageType != WebSocketMessageType.Binary)
                        continue;

                    // Example: with 8,380,000 bytes already buffered, a full 65,536-byte chunk
                    // would make 8,445,536, above the limit, so the socket is closed with
                    // MessageTooBig.
                    if (frame.Length + result.Count > MaxFrameBytes)
                    {
                        await CloseAsync(socket, WebSocketCloseStatus.MessageTooBig, "frame-too-large", expiry.Token).ConfigureAwait(false);
                        return;
                    }

                    await frame.WriteAsync(buffer.AsMemory(0, result.Count), expiry.Token).ConfigureAwait(false);
                    if (!result.EndOfMessage)
                        continue;

                    // The array is copied before the stream is reset, so every viewer gets the
                    // same finished frame while the buffer is reused for the next message.
                    var completeFrame = frame.ToArray();
                    frame.SetLength(0);
                    _lastFrame = completeFrame;
                    foreach (var (_, viewer) in _viewers)
                        viewer.TryEnqueue(completeFrame);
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
                await CloseAsync(socket, WebSocketCloseStatus.NormalClosure, "ingest-closed", CancellationToken.None).ConfigureAwait(false);
            }
        }

        public async Task RunViewerAsync(WebSocket socket, CancellationToken ct)
        {
            var viewer = new ViewerChannel();
            var viewerId = Guid.NewGuid();
            // The viewer is registered before the last frame is queued, so a frame that arrives in
            // between also reaches it.
            _viewers[viewerId] = viewer;
            try
            {
                if (_lastFrame is { Length: > 0 })
                    viewer.TryEnqueue(_lastFrame);

                using var expiry = CancellationTokenSource.CreateLinkedTokenSource(ct);
                expiry.CancelAfter(ExpiryDelay());
                while (IsActive && !expiry.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    byte[] frame;
                    try
                    {
                        frame = await viewer.NextAsync(expiry.Token).ConfigureAwait(false);
                    }
                    catch (ChannelClosedException)
                    {
                        // The queue was completed by Stop or Dispose, so the session is over for
                        // this viewer.
                        break;
                    }

                    await socket.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, expiry.Token).ConfigureAwait(false);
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
                // Removing the viewer stops further frames from being queued for it; completing
                // its queue then releases any frames left in it.
                _viewers.TryRemove(viewerId, out _);
                viewer.Dispose();
                await CloseAsync(socket, WebSocketCloseStatus.NormalClosure, "viewer-closed", CancellationToken.None).ConfigureAwait(false);
            }
        }

        private TimeSpan ExpiryDelay()
        {
            // Example: for a session created four minutes earlier, the delay is one minute; past
            // the lifetime the result is clamped to zero.
            var delay = _expiresAt - DateTimeOffset.UtcNow;
            return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
        }
    }

    private sealed class ViewerChannel : IDisposable
    {
        /// <summary>
        /// Holds four frames at most, so a slow viewer skips stale frames instead of delaying
        /// others. There is a single reader, the viewer loop, and many writers, because each ingest
        /// pass and the join-time last frame can write.
        /// </summary>
        private readonly Channel<byte[]> _frames = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(4)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });

        public void TryEnqueue(byte[] frame)
        {
            // Empty frames are skipped so a viewer is never sent a zero-length message.
            if (frame.Length == 0)
                return;
            _frames.Writer.TryWrite(frame);
        }

        public async Task<byte[]> NextAsync(CancellationToken ct) => await _frames.Reader.ReadAsync(ct).ConfigureAwait(false);

        /// <summary>
        /// Completing the writer rather than discarding the channel lets the reader drain queued
        /// frames before NextAsync throws ChannelClosedException.
        /// </summary>
        public void Dispose() => _frames.Writer.TryComplete();
    }
}

/// <summary>
/// Serialized with lowercase JSON names; Id is part of the key that limits each source to one
/// current stream.
/// </summary>
internal sealed record ScreenRelaySource([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("kind")] string Kind, [property: JsonPropertyName("label")] string Label, [property: JsonPropertyName("detail")] string? Detail = null);

internal sealed record ScreenRelayStartPlan(
    bool Conflict,
    string? StreamId,
    ScreenRelaySource? Source,
    string? ViewUrl,
    string? IngestUrl,
    string? IngestToken)
{
    public static ScreenRelayStartPlan Start(string streamId, ScreenRelaySource source, string viewUrl, string ingestUrl, string ingestToken) => new(
        Conflict: false,
        StreamId: streamId,
        Source: source,
        ViewUrl: viewUrl,
        IngestUrl: ingestUrl,
        IngestToken: ingestToken);

    /// <summary>
    /// Carries only the conflicting stream's id and source; URLs and the ingest token are null so a
    /// competing client receives no credentials.
    /// </summary>
    public static ScreenRelayStartPlan ForConflict(string streamId, ScreenRelaySource source) => new(
        Conflict: true,
        StreamId: streamId,
        Source: source,
        ViewUrl: null,
        IngestUrl: null,
        IngestToken: null);
}

internal sealed record ScreenRelayTakeOverResult(string StreamId, ScreenRelaySource Source, string ViewUrl);
