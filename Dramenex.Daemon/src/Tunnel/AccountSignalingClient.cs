/*
 * Connects to a V3 signaling broker over a WebSocket and exchanges WebRTC offers, answers and ICE
 * candidates with exact peers. ConnectAsync builds a connect URI carrying the ticket and a DPoP
 * proof signed with a key derived from the seed, then starts a background receive loop and sends a
 * hello. It waits until the loop sees a matching welcome frame. The loop reassembles each message,
 * and DispatchFrame parses it and raises the matching event. CloseAsync cancels the loop, closes
 * the socket and raises OnClosed once per connection.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sodium;

namespace Dramenex.Daemon.Tunnel;

/// <summary>
/// Exact-peer-only V3 signaling client. The DPoP proof binds this WebSocket handshake to a
/// per-ticket proof key.
/// </summary>
public sealed class AccountSignalingClient : IExactPeerSignalingClient, IAsyncDisposable
{
    /// <summary>
    /// Passes NormalizeEndpoint because its path is /v3/connect.
    /// </summary>
    public const string DefaultEndpoint = "wss://signal.example/v3/connect";
    /// <summary>
    /// How long ConnectAsync waits for the broker's welcome after sending hello before it gives up
    /// and closes.
    /// </summary>
    private static readonly TimeSpan WelcomeTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Shared by sending and receiving: property names are written in camelCase and matched without
    /// regard to case when read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly Uri _endpoint;
    private readonly string _ticket;
    /// <summary>
    /// Ed25519 seed copied from the caller; DisposeAsync zeroes this copy.
    /// </summary>
    private readonly byte[] _proofSigningSeed;
    private readonly string _deviceId;
    private readonly ILogger<AccountSignalingClient> _logger;
    /// <summary>
    /// Serializes SendFrameAsync calls, because ClientWebSocket allows only one send in progress at
    /// a time and sends may come from several callbacks.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// One-shot result for the handshake. A valid welcome completes it, and a close, a socket
    /// fault, a fatal error or an invalid frame faults it. CloseAsync cancels it. Continuations run
    /// asynchronously so ConnectAsync does not resume inline on the receive loop thread.
    /// </summary>
    private readonly TaskCompletionSource<WelcomeEnvelope> _welcome =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveLoop;
    /// <summary>
    /// Keeps OnClosed to a single raise per connection. Both the receive loop and CloseAsync try to
    /// raise it. ConnectAsync resets it.
    /// </summary>
    private volatile bool _closedRaised;

    public event Action<IReadOnlyList<PeerInfo>>? OnPeers;
    public event Action<string, SessionDescription>? OnOffer;
    public event Action<string, SessionDescription>? OnAnswer;
    public event Action<string, IceCandidate>? OnCandidate;
    public event Action<SignalingError>? OnError;
    public event Action<SignalingClosed>? OnClosed;

    public string DeviceId => _deviceId;
    public bool IsConnected => _socket?.State == WebSocketState.Open;

    public AccountSignalingClient(
        string ticket,
        byte[] proofSigningSeed,
        string deviceId,
        string? endpoint = null,
        ILogger<AccountSignalingClient>? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ticket);
        // Ed25519 key pairs are derived from a 32-byte seed, so any other length is refused here
        // and not later in BuildConnectUri.
        if (proofSigningSeed is null || proofSigningSeed.Length != 32)
            throw new ArgumentException(
                "A V3 signaling proof seed must contain 32 bytes.",
                nameof(proofSigningSeed));
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);

        _ticket = ticket;
        // A private copy, so zeroing it on dispose never touches the caller's array.
        _proofSigningSeed = proofSigningSeed.ToArray();
        _deviceId = deviceId;
        _endpoint = NormalizeEndpoint(endpoint ?? DefaultEndpoint);
        _logger = logger ?? NullLogger<AccountSignalingClient>.Instance;
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Refuses a second connect while a socket is held; CloseAsync clears _socket.
        if (_socket is not null)
            throw new InvalidOperationException("Already connected; create a new client for each exact-peer ticket.");

        _closedRaised = false;
        var connectUri = BuildConnectUri();
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(connectUri, ct).ConfigureAwait(false);
            // Assigned before the loop starts because ReceiveLoopAsync reads _socket on its first
            // line.
            _socket = socket;
            _receiveCts = new CancellationTokenSource();
            // Keep inbound ICE/signaling dispatch decoupled from WebRTC/control-plane callbacks.
            _receiveLoop = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token), CancellationToken.None);

            // Hello goes out only after the loop is running, so a fast welcome is not missed.
            await SendFrameAsync(new HelloFrame(_deviceId), ct).ConfigureAwait(false);
            // The wait ends on caller cancellation, on the 15-second timeout, or when CloseAsync
            // cancels the receive token.
            using var welcomeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct, _receiveCts.Token);
            welcomeTimeout.CancelAfter(WelcomeTimeout);
            await _welcome.Task.WaitAsync(welcomeTimeout.Token).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, whether a timeout, a faulted welcome or a refused handshake, tears the
            // connection down before rethrowing, so _socket is null again.
            await CloseAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    public Task SendOffer(string toDeviceId, SessionDescription sdp, CancellationToken ct = default)
    {
        ValidatePeer(toDeviceId);
        ArgumentNullException.ThrowIfNull(sdp);
        return SendFrameAsync(new OfferFrame(toDeviceId, _deviceId, sdp), ct);
    }

    public Task SendAnswer(string toDeviceId, SessionDescription sdp, CancellationToken ct = default)
    {
        ValidatePeer(toDeviceId);
        ArgumentNullException.ThrowIfNull(sdp);
        return SendFrameAsync(new AnswerFrame(toDeviceId, _deviceId, sdp), ct);
    }

    public Task SendCandidate(string toDeviceId, IceCandidate candidate, CancellationToken ct = default)
    {
        ValidatePeer(toDeviceId);
        ArgumentNullException.ThrowIfNull(candidate);
        return SendFrameAsync(new CandidateFrame(toDeviceId, _deviceId, candidate), ct);
    }

    public Task SendBye(string? toDeviceId = null, CancellationToken ct = default)
    {
        // The target is optional: it is validated only when given, and null is passed into the
        // frame unchanged.
        if (toDeviceId is not null)
            ValidatePeer(toDeviceId);
        return SendFrameAsync(new ByeFrame(_deviceId, toDeviceId), ct);
    }

    public async Task CloseAsync(CancellationToken ct = default)
    {
        var socket = _socket;
        if (socket is null)
            return;

        // Cancelling first makes the loop's pending ReceiveAsync end in an
        // OperationCanceledException, which the loop swallows quietly.
        _receiveCts?.Cancel();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "client closing", ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Ignoring V3 signaling close failure.");
        }

        // Does nothing if the loop already raised OnClosed with the broker's code.
        RaiseClosed(1000, "client closing");
        // Ends a ConnectAsync still waiting for the welcome; has no effect once the welcome has
        // completed.
        _welcome.TrySetCanceled();
        if (_receiveLoop is not null)
        {
            try
            {
                await _receiveLoop.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Signaling receive loop faulted during close.");
            }
        }
        // The socket is disposed only after the loop has finished, so no receive is still using
        // it.
        socket.Dispose();
        _receiveCts?.Dispose();
        _socket = null;
        _receiveCts = null;
        _receiveLoop = null;
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync().ConfigureAwait(false);
        // Runs after CloseAsync, so the seed is wiped only once no connection can need it.
        CryptographicOperations.ZeroMemory(_proofSigningSeed);
        _sendLock.Dispose();
    }

    /// <summary>
    /// The proof covers the method, the http(s) form of the endpoint and the ticket. Ticket and
    /// proof are URL-escaped into a query that replaces any query on the endpoint.
    /// </summary>
    private Uri BuildConnectUri()
    {
        var httpUri = ToHttpUri(_endpoint);
        // DPoP uses an Ed25519 signing key.
        var dpopProofKeyPair = PublicKeyAuth.GenerateKeyPair(_proofSigningSeed);
        try
        {
            var proof = DpopProofService.Create(
                "GET", httpUri, _ticket, dpopProofKeyPair.PublicKey, dpopProofKeyPair.PrivateKey);
            var query = $"{"ticket"}={Uri.EscapeDataString(_ticket)}&{"proof"}={Uri.EscapeDataString(proof)}";
            return new UriBuilder(_endpoint) { Query = query }.Uri;
        }
        finally
        {
            // The derived private key is wiped even if proof creation throws.
            CryptographicOperations.ZeroMemory(dpopProofKeyPair.PrivateKey);
        }
    }

    private async Task SendFrameAsync<T>(T frame, CancellationToken ct)
    {
        var socket = _socket ?? throw new InvalidOperationException("Not connected; call ConnectAsync first.");
        // Serialized before taking the lock, so the lock is held only for the send itself. Each
        // frame goes out as one complete text message.
        var payload = JsonSerializer.SerializeToUtf8Bytes(frame, Json);
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(payload, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var socket = _socket!;
        // Messages longer than 16 KiB arrive in several reads; a 40 KiB message takes three (16 +
        // 16 + 8) before EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                // Clears the previous message so frames never run together.
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // A close frame without a status is reported as 1000.
                        var code = (int?)result.CloseStatus ?? 1000;
                        var description = result.CloseStatusDescription ?? string.Empty;
                        // Has no effect if the welcome already completed, so a later close only
                        // raises OnClosed.
                        _welcome.TrySetException(new InvalidOperationException(
                            $"V3 signaling closed before welcome ({code}): {description}"));
                        RaiseClosed(code, description);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                // Events are raised on this loop's thread, so a slow handler holds up the next
                // receive.
                DispatchFrame(message.ToArray());
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "V3 signaling socket faulted.");
            _welcome.TrySetException(ex);
            // A socket fault, or any exception escaping DispatchFrame, is reported as a fatal
            // error with no code and then as close code 1002.
            OnError?.Invoke(new SignalingError(null, ex.Message, Fatal: true));
            RaiseClosed(1002, ex.Message);
        }
    }

    private void DispatchFrame(byte[] utf8)
    {
        try
        {
            using var document = JsonDocument.Parse(utf8);
            var root = document.RootElement;
            // Frames without a string type are ignored silently, as are unknown types in the
            // switch below.
            if (!root.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
                return;
            var type = typeElement.GetString();
            switch (type)
            {
                case "welcome":
                    var welcome = JsonSerializer.Deserialize<WelcomeEnvelope>(root, Json);
                    // The broker must confirm protocol 3 and echo this client's own device id. A
                    // mismatch throws into the catch below, which faults the pending welcome.
                    if (welcome is null
                        || welcome.ProtocolVersion != 3
                        || !string.Equals(welcome.DeviceId, _deviceId, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            "The signaling broker acknowledged a different device or protocol.");
                    }
                    _welcome.TrySetResult(welcome);
                    break;
                case "peers":
                    // A missing peers list is raised as an empty list, not null.
                    OnPeers?.Invoke(JsonSerializer.Deserialize<PeersEnvelope>(root, Json)?.Peers
                        ?? Array.Empty<PeerInfo>());
                    break;
                case "offer":
                    if (JsonSerializer.Deserialize<OfferFrame>(root, Json) is { } offer)
                        OnOffer?.Invoke(offer.From, offer.Sdp);
                    break;
                case "answer":
                    if (JsonSerializer.Deserialize<AnswerFrame>(root, Json) is { } answer)
                        OnAnswer?.Invoke(answer.From, answer.Sdp);
                    break;
                case "candidate":
                    if (JsonSerializer.Deserialize<CandidateFrame>(root, Json) is { } candidate)
                        OnCandidate?.Invoke(candidate.From, candidate.Candidate);
                    break;
                case "error":
                    if (JsonSerializer.Deserialize<ErrorEnvelope>(root, Json) is { } error)
                    {
                        OnError?.Invoke(new SignalingError(error.Code, error.Message, error.Fatal));
                        // A fatal error that arrives before the welcome makes ConnectAsync fail
                        // with this code and message.
                        if (error.Fatal)
                            _welcome.TrySetException(new InvalidOperationException(
                                "V3 signaling error " + error.Code + ": " + error.Message));
                    }
                    break;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            _logger.LogWarning(ex, "Dropping invalid V3 signaling frame.");
            // After a completed welcome this has no effect, so a bad frame then only raises the
            // fatal OnError.
            _welcome.TrySetException(ex);
            OnError?.Invoke(new SignalingError("invalid_frame", ex.Message, Fatal: true));
        }
    }

    private static Uri NormalizeEndpoint(string endpoint)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("ws" or "wss"))
            throw new ArgumentException("The V3 signaling endpoint must be an absolute ws or wss URI.", nameof(endpoint));
        if (!string.Equals(uri.AbsolutePath.TrimEnd('/'), "/v3/connect", StringComparison.Ordinal))
            throw new ArgumentException("The V3 signaling endpoint must end in /v3/connect.", nameof(endpoint));
        return uri;
    }

    private static Uri ToHttpUri(Uri webSocketUri) => new UriBuilder(webSocketUri)
    {
        Scheme = webSocketUri.Scheme == "wss" ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
        Port = webSocketUri.IsDefaultPort ? -1 : webSocketUri.Port,
        Query = string.Empty,
        Fragment = string.Empty,
    }.Uri;

    private static void ValidatePeer(string deviceId)
    {
        // Only checks that the id is not blank; it does not check the id against the peers list.
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("A target device id is required.", nameof(deviceId));
    }

    private void RaiseClosed(int code, string description)
    {
        // The check and the set are separate steps, so the flag alone does not stop two threads
        // that get here together from both raising.
        if (_closedRaised)
            return;
        _closedRaised = true;
        OnClosed?.Invoke(new SignalingClosed(code, description));
    }

    /// <summary>
    /// Only ProtocolVersion and DeviceId are checked in DispatchFrame; AccountId and Identity are
    /// stored in the completed welcome unchecked.
    /// </summary>
    private sealed record WelcomeEnvelope(
        int ProtocolVersion,
        string DeviceId,
        string? AccountId,
        SignalingPeerIdentity Identity);

    private sealed record PeersEnvelope(IReadOnlyList<PeerInfo> Peers);

    private sealed record ErrorEnvelope(string Code, string Message, bool Fatal);
}

/// <summary>Signaling error reported by the broker or by the client itself.</summary>
public sealed record SignalingError(string? Code, string Message, bool Fatal);
