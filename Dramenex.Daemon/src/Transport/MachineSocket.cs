/*
 * Connects a machine to the server over two channels: a SignalR control hub for incoming events,
 * and HTTP POSTs for outgoing PTY and filesystem events. Each incoming "controlEvent" is checked
 * by type and payload, then handed to a MachineControlEventBus; the bus is also told when the hub
 * connects or disconnects. ConnectAsync must be called to build and start the hub. It retries with
 * jittered exponential backoff, and once connected it marks the bus connected and reconciles. PTY
 * posts are chained so each starts only after the previous one finishes, which keeps them in
 * order; filesystem posts run independently. DisposeAsync marks the bus disconnected and disposes
 * the hub connection.
 */
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Rpc;
using Dramenex.Daemon.Sessions;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Transport;

/// <summary>
/// The machine's realtime plane. JSON control events arrive on one SignalR control hub;
/// PTY and filesystem events are posted over HTTP.
/// </summary>
public sealed class MachineSocket : IAsyncDisposable, IRpcSocket
{
    /// <summary>
    /// Web defaults use camelCase property names, and null properties are left out of the posted
    /// bodies.
    /// </summary>
    private static readonly JsonSerializerOptions PostJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly Credentials _credentials;
    private readonly string _machineId;
    private readonly string _serverUrl;
    private readonly HttpClient _http;
    private readonly ILogger<MachineSocket> _logger;
    private readonly MachineControlEventBus _controlEvents;
    private HubConnection? _controlConnection;

    public Rpc.RpcHandlerManager Rpc { get; }

    public MachineSocket(
        Credentials credentials, MachineRegistration registration, IOptions<DramenexOptions> options,
        IHttpClientFactory httpFactory, ILogger<MachineSocket> logger, MachineControlEventBus controlEvents)
    {
        _credentials = credentials;
        _machineId = registration.Id;
        // Trailing slashes are trimmed so that appended paths such as "/hubs/control" never
        // produce a double slash.
        _serverUrl = options.Value.EffectiveServerUrl.TrimEnd('/');
        _http = httpFactory.CreateClient("MachineSocket");
        _logger = logger;
        _controlEvents = controlEvents;
        Rpc = new Rpc.RpcHandlerManager(registration.Id, registration.EncryptionKey, logger);
    }

    void Rpc.IRpcSocket.RegisterRpcMethod(string method)
    {
    }

    void Rpc.IRpcSocket.UnregisterRpcMethod(string method)
    {
    }

    private HubConnection BuildControlConnection()
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(_serverUrl + "/hubs/control", options => options.AccessTokenProvider = GetRealtimeTokenAsync)
            .WithAutomaticReconnect(new InfiniteSignalRRetryPolicy())
            .Build();

        // Each branch discards the publish task, so the hub handler does not wait for subscribers.
        // Events of unknown type, or with payloads that fail the checks, are dropped without
        // logging.
        connection.On<ControlEventEnvelope>("controlEvent", envelope =>
        {
            // A "state.invalidate" event whose topic is not "project-intelligence" matches none of
            // the later branches and is ignored.
            if (string.Equals(envelope.Type, "state.invalidate", StringComparison.Ordinal)
                && TryReadProjectIntelligenceInvalidation(envelope.Payload, out var invalidation))
            {
                _ = _controlEvents.PublishProjectIntelligenceAsync(invalidation);
            }
            else if (string.Equals(envelope.Type, "session.changed", StringComparison.Ordinal))
            {
                // The payload must be an object with a non-blank string "sessionId"; anything else
                // is dropped.
                if (envelope.Payload.ValueKind != JsonValueKind.Object
                    || !envelope.Payload.TryGetProperty("sessionId", out var sessionId)
                    || sessionId.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(sessionId.GetString()))
                {
                    return;
                }

                _ = _controlEvents.PublishAsync(sessionId.GetString()!);
            }
            else if (string.Equals(envelope.Type, "session.abort", StringComparison.Ordinal))
            {
                // The cell's abort of a session: its host stops the running turn (registered under the session id).
                if (envelope.Payload.ValueKind == JsonValueKind.Object
                    && envelope.Payload.TryGetProperty("sessionId", out var abortedSessionId)
                    && abortedSessionId.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(abortedSessionId.GetString()))
                {
                    // The key joins the type and the id, so session "abc" is published as
                    // "session.abort:abc".
                    _ = _controlEvents.PublishHandlerAsync("session.abort:" + abortedSessionId.GetString());
                }
            }
            else if (string.Equals(envelope.Type, "execution-environment.changed", StringComparison.Ordinal)
                     || string.Equals(envelope.Type, "daemon-control.requested", StringComparison.Ordinal))
            {
                // These two event types carry no payload checks and are forwarded under their type
                // name alone.
                _ = _controlEvents.PublishHandlerAsync(envelope.Type);
            }
            return;
        });
        connection.Reconnecting += _ =>
        {
            _controlEvents.SetConnected(false);
            return Task.CompletedTask;
        };
        // The returned reconcile task becomes the Reconnected handler's task, so reconciliation
        // runs on every automatic reconnect, just as after the first connect.
        connection.Reconnected += _ =>
        {
            _controlEvents.SetConnected(true);
            return _controlEvents.ReconcileAllAsync();
        };
        // The error is null when the connection closes without a fault, so only faulted closes are
        // logged.
        connection.Closed += error =>
        {
            _controlEvents.SetConnected(false);
            if (error is not null)
            {
                _logger.LogWarning(error, "Machine control hub closed for {MachineId}.", _machineId);
            }
            return Task.CompletedTask;
        };

        return connection;
    }

    private static bool TryReadProjectIntelligenceInvalidation(
        JsonElement payload,
        out ProjectIntelligenceControlInvalidation invalidation)
    {
        // An out parameter must be assigned on every path, including the false return.
        invalidation = null!;
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("topic", out var topic)
            || topic.ValueKind != JsonValueKind.String
            || !string.Equals(topic.GetString(), "project-intelligence", StringComparison.Ordinal))
        {
            return false;
        }

        // Missing or non-string fields become null instead of failing the whole invalidation.
        invalidation = new ProjectIntelligenceControlInvalidation(
            ReadString(payload, "projectId"),
            ReadString(payload, "recordKind"),
            ReadString(payload, "recordId"),
            ReadString(payload, "sessionId"));
        return true;
    }

    private static string? ReadString(JsonElement payload, string property)
        => payload.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static TimeSpan RetryDelay(int attempt)
    {
        // The base doubles from 1000 ms and stops growing from attempt 6 on. For example, attempt
        // 1 gives 1000, attempt 3 gives 4000, and attempt 6 gives 32000, which is capped to 30000.
        var cap = Math.Min(30000, 1000 * Math.Pow(2, Math.Min(attempt - 1, 5)));
        // Jitter scales the base by 0.75 to 1.25, then caps it again. Attempt 1 yields 750–1250
        // ms; attempt 6 yields 22500–30000 ms.
        return TimeSpan.FromMilliseconds(Math.Min(30000, cap * (0.75 + Random.Shared.NextDouble() * 0.5)));
    }

    private async Task<string> GetRealtimeTokenAsync()
    {
        // A new token is requested whenever the SignalR client calls the access-token provider. A
        // non-success status throws, which fails that connection attempt.
        using var request = new HttpRequestMessage(HttpMethod.Post, _serverUrl + "/v1/realtime/token");
        request.AddDramenexAuthorization(_credentials);
        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var token = await response.Content.ReadFromJsonAsync<RealtimeTokenResponse>().ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Realtime token response was empty.");
        // Only the token is used; the expiry and hub path in the response are ignored.
        return token.Token;
    }

    /// <summary>
    /// The task is discarded. EmitFileSystemChangeAsync catches its own failures, and concurrent
    /// posts are not ordered with respect to each other.
    /// </summary>
    public void EmitFileSystemChange(FileSystemChangeEvent change) => _ = EmitFileSystemChangeAsync(change);

    private async Task EmitFileSystemChangeAsync(FileSystemChangeEvent change)
    {
        try
        {
            // The machine id is escaped because it becomes a single path segment.
            var url = _serverUrl + "/v3/machines/" + Uri.EscapeDataString(_machineId) + "/filesystem-events";
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(change, options: PostJson)
            };
            request.AddDramenexAuthorization(_credentials);
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Filesystem event post failed for {MachineId} with HTTP {StatusCode}.",
                    _machineId, (int)response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            // A failed post is logged and the event is not retried.
            _logger.LogDebug(ex, "Filesystem event post failed for {MachineId}.", _machineId);
        }
    }

    private readonly object _ptyEventWriteLock = new();
    /// <summary>
    /// This is the last link in the PTY post chain. Every new event awaits it before posting.
    /// </summary>
    private Task _ptyEventWriteTail = Task.CompletedTask;

    public void EmitPtyEvent(PtyEvent ptyEvent)
    {
        ArgumentNullException.ThrowIfNull(ptyEvent);
        // The "with" expression builds a copy: a missing MachineId falls back to this machine's
        // id, and a T of zero or less is replaced by the current Unix time in milliseconds.
        var normalized = ptyEvent with
        {
            MachineId = ptyEvent.MachineId ?? _machineId,
            T = ptyEvent.T > 0 ? ptyEvent.T : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        // Reading and replacing the tail under one lock means two concurrent callers cannot both
        // chain onto the same predecessor, which could send their events out of order.
        lock (_ptyEventWriteLock)
        {
            _ptyEventWriteTail = EmitPtyEventAfterAsync(_ptyEventWriteTail, normalized);
        }
    }

    private async Task EmitPtyEventAfterAsync(Task previous, PtyEvent ptyEvent)
    {
        try
        {
            // A faulted predecessor is swallowed so that later events still post.
            await previous.ConfigureAwait(false);
        }
        catch
        {
        }

        await EmitPtyEventAsync(ptyEvent).ConfigureAwait(false);
    }

    private async Task EmitPtyEventAsync(PtyEvent ptyEvent)
    {
        try
        {
            var url = _serverUrl + "/v3/machines/" + Uri.EscapeDataString(_machineId) + "/pty-events";
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(ptyEvent, options: PostJson)
            };
            request.AddDramenexAuthorization(_credentials);
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("PTY event post failed for {MachineId} with HTTP {StatusCode}.",
                    _machineId, (int)response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "PTY event post failed for {MachineId}.", _machineId);
        }
    }

    /// <summary>
    /// Opens the machine control hub, retrying with <see cref="RetryDelay"/> until it connects or
    /// the token fires, and then holds it until the token fires. Returns normally on cancellation.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        // The connection is stored so DisposeAsync can reach it.
        var connection = BuildControlConnection();
        _controlConnection = connection;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await connection.StartAsync(ct).ConfigureAwait(false);
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation during start returns without marking the bus connected.
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Machine control hub connect failed for {MachineId} (attempt {Attempt}).", _machineId, attempt);
                // The retry wait also honours the token, and a cancel there ends ConnectAsync.
                try { await Task.Delay(RetryDelay(attempt), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }

        // The bus is marked connected and reconciled only after a successful start, matching what
        // the Reconnected handler does.
        _controlEvents.SetConnected(true);
        await _controlEvents.ReconcileAllAsync().ConfigureAwait(false);
        // The hub stays open after this returns on cancellation; only DisposeAsync disposes it.
        try { await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        _controlEvents.SetConnected(false);
        // Exchange takes the connection exactly once, so repeated or concurrent DisposeAsync calls
        // dispose it at most once.
        if (Interlocked.Exchange(ref _controlConnection, null) is { } connection)
        {
            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    private sealed record RealtimeTokenResponse(string Token, long ExpiresAtUnixMillis, string HubPath);

    private sealed record ControlEventEnvelope(string Type, long Sequence, long OccurredAt, JsonElement Payload);

    private sealed class InfiniteSignalRRetryPolicy : IRetryPolicy
    {
        /// <summary>
        /// PreviousRetryCount starts at 0, so the first reconnect uses attempt 1. The long addition
        /// and clamp avoid int overflow. Because a delay is always returned, automatic reconnect
        /// never gives up.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
            => MachineSocket.RetryDelay((int)Math.Min(int.MaxValue, retryContext.PreviousRetryCount + 1L));
    }
}
