/*
 * Maintains an account-authenticated WebSocket signaling session for this machine and relays
 * WebRTC offers, answers, candidates and peer lists between the socket and the caller's events.
 * The constructor derives an Ed25519 account key pair from the account content key and a machine
 * signing key pair from the given seed. ConnectAsync signs a timestamped handshake with the
 * account key, opens the socket with it in the query, sends a hello carrying a doubly signed
 * identity, starts a background receive loop and waits for a matching welcome. DispatchFrame turns
 * each received frame into events, and RaiseClosed ends the session at most once.
 * GetIceServersAsync reuses the same handshake to fetch and validate a TURN-bearing ICE
 * configuration over HTTP.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Crypto;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using Sodium;

namespace Dramenex.Daemon.Tunnel;

public sealed class PairedAccountSignalingClient : IExactPeerSignalingClient, IAsyncDisposable
{
    /// <summary>
    /// Passed as the usage label to the account key derivation in the constructor, so the account
    /// key pair depends on both the content key and this value.
    /// </summary>
    public const string AccountKeyUsage = "dramenex-paired-signaling-key-v1";
    public const string DefaultEndpoint = "wss://signal.dramenex.example/connect";
    public const string IceServersPath = "/ice-servers";

    /// <summary>
    /// Shared by every outgoing frame and by Deserialize, so frames are written in camelCase and
    /// read regardless of property-name case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly Uri _endpoint;
    private readonly byte[] _accountPublicKey;
    private readonly byte[] _accountPrivateKey;
    private readonly string _deviceId;
    private readonly string _keyExchangePublicKey;
    private readonly byte[] _machineSigningPrivateKey;
    private readonly string _machineSigningPublicKey;
    private readonly ILogger<PairedAccountSignalingClient> _logger;

    /// <summary>
    /// These four fields are set by ConnectAsync and cleared together at the end of CloseAsync; a
    /// non-null _socket is what makes ConnectAsync refuse a second call.
    /// </summary>
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveLoop;
    private TaskCompletionSource? _welcome;
    /// <summary>
    /// ClientWebSocket allows only one send in flight at a time, so every frame goes through this
    /// lock.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Volatile because it is written by the receive loop and read by whichever thread calls
    /// CloseAsync; it keeps OnClosed to one raise per connection.
    /// </summary>
    private volatile bool _closedRaised;

    /// <summary>
    /// Except OnClosed when raised from CloseAsync, these are raised on the background receive
    /// loop, not on the thread that called ConnectAsync.
    /// </summary>
    public event Action<IReadOnlyList<PeerInfo>>? OnPeers;
    public event Action<string, SessionDescription>? OnOffer;
    public event Action<string, SessionDescription>? OnAnswer;
    public event Action<string, IceCandidate>? OnCandidate;
    public event Action<SignalingError>? OnError;
    public event Action<SignalingClosed>? OnClosed;

    public string DeviceId => _deviceId;

    public string AccountPublicKeyB64Url => Base64Codec.EncodeUrl(_accountPublicKey);

    /// <summary>
    /// Reflects only the socket state; it can be true before the welcome has been checked.
    /// </summary>
    public bool IsConnected => _socket?.State == WebSocketState.Open;

    public PairedAccountSignalingClient(
        byte[] accountContentKey,
        string deviceId,
        byte[] keyExchangePublicKey,
        byte[] machineSigningSeed,
        string? endpoint = null,
        ILogger<PairedAccountSignalingClient>? logger = null)
    {
        // All inputs are checked before any key material is derived, so a bad argument leaves no
        // keys behind.
        ArgumentNullException.ThrowIfNull(accountContentKey);
        if (accountContentKey.Length == 0)
        {
            throw new ArgumentException("Account content key must not be empty.", nameof(accountContentKey));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        if (keyExchangePublicKey is null || keyExchangePublicKey.Length != 32)
        {
            throw new ArgumentException("Machine X25519 public key must contain 32 bytes.", nameof(keyExchangePublicKey));
        }

        if (machineSigningSeed is null || machineSigningSeed.Length != 32)
        {
            throw new ArgumentException("Machine Ed25519 signing seed must contain 32 bytes.", nameof(machineSigningSeed));
        }

        _endpoint = new Uri(endpoint ?? DefaultEndpoint);
        // Both ws and wss pass, but the path must be exactly "/connect"; a trailing slash or extra
        // segment is rejected.
        if ((_endpoint.Scheme != Uri.UriSchemeWss && _endpoint.Scheme != Uri.UriSchemeWs) ||
            !_endpoint.AbsolutePath.Equals("/connect", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Paired signaling endpoint must be ws(s) and end at /connect.", nameof(endpoint));
        }

        _deviceId = deviceId;
        _keyExchangePublicKey = Base64Codec.EncodeUrl(keyExchangePublicKey);

        // The machine signing key is the Ed25519 pair from the 32-byte seed; only its private half
        // and encoded public half are kept.
        var machineKeys = PublicKeyAuth.GenerateKeyPair(machineSigningSeed);
        _machineSigningPrivateKey = machineKeys.PrivateKey;
        _machineSigningPublicKey = Base64Codec.EncodeUrl(machineKeys.PublicKey);

        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<PairedAccountSignalingClient>.Instance;

        // The derived seed is cleared in the finally block once the account key pair has been
        // generated from it, even if generation throws.
        var keySeed = AgentSecretDerivation.DeriveKey(
            accountContentKey,
            AccountKeyUsage,
            Array.Empty<string>());
        try
        {
            var keys = PublicKeyAuth.GenerateKeyPair(keySeed);
            _accountPublicKey = keys.PublicKey;
            _accountPrivateKey = keys.PrivateKey;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keySeed);
        }
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        if (_socket is not null)
        {
            throw new InvalidOperationException("Already connected; create a new client to reconnect.");
        }

        // Reset so a connection made after CloseAsync can raise OnClosed again.
        _closedRaised = false;

        var handshake = CreateHandshake();
        var ts = handshake.TimestampMs;
        var apk = handshake.AccountPublicKey;
        var sig = handshake.Signature;
        // The identity is built with an empty principal signature first, because the machine-key
        // signature covers the identity text and is only filled in afterwards.
        var identity = new PairedPeerIdentity(
            "machine",
            null,
            _deviceId,
            4,
            ["webrtc-data", "code-server-tunnel", "xchacha20-poly1305-hkdf-sha256-v1"],
            _keyExchangePublicKey,
            _machineSigningPublicKey,
            string.Empty);
        // First signature: the machine signing key signs the principal identity text for this
        // device.
        var principalSignature = Base64Codec.EncodeUrl(PublicKeyAuth.SignDetached(
            Encoding.UTF8.GetBytes(PairedSignalingProtocol.BuildPrincipalIdentityMessage(_deviceId, identity)),
            _machineSigningPrivateKey));
        identity = identity with { PrincipalSignature = principalSignature };
        // Second signature: the account key signs the peer identity text built from the handshake
        // and the identity that now carries the principal signature, binding machine identity to
        // the account.
        var message = PairedSignalingProtocol.BuildPeerIdentityMessage(handshake, _deviceId, identity);
        var identitySignature = Base64Codec.EncodeUrl(
            PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), _accountPrivateKey));
        var uri = BuildConnectUri(apk, ts, sig);

        // The socket is disposed here only if the connect fails; after success it is owned by
        // _socket and disposed in CloseAsync.
        var socket = new ClientWebSocket();
        try
        {
            _logger.LogDebug("Connecting to signaling {Endpoint} as device {DeviceId} (apk={Apk}).", _endpoint, _deviceId, apk);
            await socket.ConnectAsync(uri, ct).ConfigureAwait(false);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        // _socket must be set before SendFrameAsync, which reads it, and _welcome must exist
        // before the receive loop starts so an early welcome frame has something to complete.
        _socket = socket;
        _welcome = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var hello = new PairedHelloFrame(handshake, _deviceId, identity, identitySignature);
        await SendFrameAsync(hello, ct).ConfigureAwait(false);

        // The receive token is not linked to the connect token, so a connect timeout that fires
        // later does not stop the receive loop; CloseAsync stops it.
        _receiveCts = new CancellationTokenSource();
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token), CancellationToken.None);

        // The welcome wait is capped at 15 seconds and also ends on the caller's token; a close,
        // fatal error or mismatched welcome fails it sooner through _welcome.
        using var welcomeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        welcomeTimeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await _welcome.Task.WaitAsync(welcomeTimeout.Token).ConfigureAwait(false);
        }
        catch
        {
            // Any failure while waiting, including timeout, tears down the socket and loop before
            // the exception is rethrown, so the client is left unconnected.
            await CloseAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Each call signs the current Unix time in milliseconds, so the WebSocket connect and every
    /// ICE request carry a fresh signature.
    /// </summary>
    private PairedAccountHandshake CreateHandshake()
    {
        var timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var apk = AccountPublicKeyB64Url;
        var handshakeMessage = PairedSignalingProtocol.BuildHandshakeMessage(apk, timestampMs);
        var signature = PublicKeyAuth.SignDetached(
            Encoding.UTF8.GetBytes(handshakeMessage),
            _accountPrivateKey);
        try
        {
            return new PairedAccountHandshake(apk, timestampMs, Base64Codec.EncodeUrl(signature));
        }
        finally
        {
            // Clears the raw signature bytes once encoded; the returned handshake keeps only the
            // base64url text.
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    /// <summary>
    /// Derives the HTTP address from the signaling endpoint: wss maps to https and ws to http, the
    /// default port is dropped by setting -1, the path is replaced, and the handshake goes in the
    /// query. For example a wss endpoint on its default port with path "/ice-servers" becomes an
    /// https URL with no explicit port.
    /// </summary>
    private Uri BuildAuthenticatedHttpUri(string path, PairedAccountHandshake handshake)
    {
        var builder = new UriBuilder(_endpoint)
        {
            Scheme = _endpoint.Scheme == Uri.UriSchemeWss ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
            Port = _endpoint.IsDefaultPort ? -1 : _endpoint.Port,
            Path = path,
            Query = $"apk={Uri.EscapeDataString(handshake.AccountPublicKey)}&ts={handshake.TimestampMs}&sig={Uri.EscapeDataString(handshake.Signature)}"
        };
        return builder.Uri;
    }

    public async Task<IReadOnlyList<TunnelIceServer>> GetIceServersAsync(
        HttpClient http,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        var handshake = CreateHandshake();
        var uri = BuildAuthenticatedHttpUri(IceServersPath, handshake);
        // The 10-second limit covers sending, headers and the whole body read below, not just the
        // request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"WebRTC ICE configuration is unavailable ({(int)response.StatusCode}).");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        // The body is copied in 8 KB chunks and capped at 64 KB: with 60,000 bytes buffered, a
        // further 8,192-byte read gives 68,192, which exceeds 65,536 and throws before writing.
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            var read = await stream.ReadAsync(chunk, timeout.Token).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            if (buffer.Length + read > 64 * 1024)
            {
                throw new InvalidOperationException("WebRTC ICE configuration is too large.");
            }

            buffer.Write(chunk, 0, read);
        }

        var servers = ParseIceServers(buffer.ToArray());
        // A list that parses but holds only STUN URLs is rejected, so callers always get at least
        // one turn: or turns: relay.
        if (!servers.SelectMany(server => server.Urls)
            .Any(url => url.StartsWith("turn:", StringComparison.OrdinalIgnoreCase) ||
                        url.StartsWith("turns:", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("WebRTC ICE configuration contains no TURN relay.");
        }

        return servers;
    }

    /// <summary>
    /// Accepts a root object whose "iceServers" array has 1 to 16 entries, each with "urls" as a
    /// string or array of 1 to 16 valid URLs. Entries with a turn or turns URL need a non-blank
    /// username and credential of at most 512 characters each; STUN-only entries may omit them.
    /// JSON syntax errors surface as FormatException like every other rejection.
    /// </summary>
    internal static IReadOnlyList<TunnelIceServer> ParseIceServers(byte[] json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("iceServers", out var raw) ||
                raw.ValueKind != JsonValueKind.Array ||
                raw.GetArrayLength() is < 1 or > 16)
            {
                throw new FormatException("WebRTC ICE configuration is invalid.");
            }

            var servers = new List<TunnelIceServer>();
            foreach (var entry in raw.EnumerateArray())
            {
                if (!entry.TryGetProperty("urls", out var urlsElement))
                {
                    throw new FormatException("WebRTC ICE configuration is invalid.");
                }

                // Non-string array items become null and any other kind of "urls" becomes an empty
                // array, so both fail the length or URL check below instead of being skipped.
                var urls = urlsElement.ValueKind switch
                {
                    JsonValueKind.String => [urlsElement.GetString()!],
                    JsonValueKind.Array => urlsElement.EnumerateArray()
                        .Select(value => value.ValueKind == JsonValueKind.String ? value.GetString() : null)
                        .ToArray(),
                    _ => Array.Empty<string>()
                };
                if (urls.Length is < 1 or > 16 || urls.Any(url => !ValidIceUrl(url)))
                {
                    throw new FormatException("WebRTC ICE configuration is invalid.");
                }

                var username = entry.TryGetProperty("username", out var usernameElement) &&
                               usernameElement.ValueKind == JsonValueKind.String
                    ? usernameElement.GetString()
                    : null;
                var credential = entry.TryGetProperty("credential", out var credentialElement) &&
                                 credentialElement.ValueKind == JsonValueKind.String
                    ? credentialElement.GetString()
                    : null;
                // Here every URL has passed ValidIceUrl, so none is null. For example
                // {"urls":"stun:host"} passes without credentials, while {"urls":["turn:host"]}
                // without a username throws.
                if (urls.Any(url => url.StartsWith("turn:", StringComparison.OrdinalIgnoreCase) ||
                                    url.StartsWith("turns:", StringComparison.OrdinalIgnoreCase)) &&
                    (string.IsNullOrWhiteSpace(username) || username.Length > 512 ||
                     string.IsNullOrWhiteSpace(credential) || credential.Length > 512))
                {
                    throw new FormatException("WebRTC TURN credentials are invalid.");
                }

                servers.Add(new TunnelIceServer(urls, username, credential));
            }

            return servers;
        }
        catch (JsonException exception)
        {
            throw new FormatException("WebRTC ICE configuration is invalid.", exception);
        }
    }

    /// <summary>
    /// Requires a stun:, turn: or turns: prefix in any case, at most 2048 characters and no
    /// whitespace anywhere, so "turn: host" and any https URL are rejected.
    /// </summary>
    private static bool ValidIceUrl(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Length <= 2048 &&
               !value.Any(char.IsWhiteSpace) &&
               (value.StartsWith("stun:", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("turn:", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("turns:", StringComparison.OrdinalIgnoreCase));
    }

    public Task SendOffer(string toDeviceId, SessionDescription sdp, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toDeviceId);
        ArgumentNullException.ThrowIfNull(sdp);
        // The sender is always stamped as this device; the target must be non-blank.
        return SendFrameAsync(new OfferFrame(toDeviceId, _deviceId, sdp), ct);
    }

    public Task SendAnswer(string toDeviceId, SessionDescription sdp, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toDeviceId);
        ArgumentNullException.ThrowIfNull(sdp);
        return SendFrameAsync(new AnswerFrame(toDeviceId, _deviceId, sdp), ct);
    }

    public Task SendCandidate(string toDeviceId, IceCandidate candidate, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toDeviceId);
        ArgumentNullException.ThrowIfNull(candidate);
        return SendFrameAsync(new CandidateFrame(toDeviceId, _deviceId, candidate), ct);
    }

    /// <summary>
    /// Unlike the other senders, the target may be null and is not validated.
    /// </summary>
    public Task SendBye(string? toDeviceId = null, CancellationToken ct = default)
    {
        return SendFrameAsync(new ByeFrame(_deviceId, toDeviceId), ct);
    }

    public async Task CloseAsync(CancellationToken ct = default)
    {
        var socket = _socket;
        if (socket is null)
        {
            return;
        }

        // The receive token is cancelled first so the loop stops waiting on the socket while the
        // close handshake is attempted.
        _receiveCts?.Cancel();
        try
        {
            if (socket.State == WebSocketState.Open)
            {
                // A close frame is sent only on an open socket; failures are logged and ignored so
                // teardown always continues.
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "client closing", ct)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception exc)
        {
            _logger.LogDebug(exc, "Ignoring error during signaling close.");
        }

        // Raised before waiting for the loop, so if the loop also sees the server's close frame,
        // the flag stops a second OnClosed.
        RaiseClosed(1000, "client closing");

        try
        {
            var waits = new List<Task>(1);
            if (_receiveLoop is not null) waits.Add(_receiveLoop);
            if (waits.Count > 0)
            {
                await Task.WhenAll(waits).ConfigureAwait(false);
            }
        }
        catch (Exception exc)
        {
            _logger.LogDebug(exc, "Background loop faulted during close.");
        }

        // After this the client can connect again, since ConnectAsync checks only _socket.
        socket.Dispose();
        _receiveCts?.Dispose();
        _socket = null;
        _receiveCts = null;
        _receiveLoop = null;
        _welcome = null;
    }

    /// <summary>
    /// Private keys are zeroed after closing, so once disposed the client can no longer produce
    /// valid signatures and must not be reused.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseAsync().ConfigureAwait(false);
        CryptographicOperations.ZeroMemory(_accountPrivateKey);
        CryptographicOperations.ZeroMemory(_machineSigningPrivateKey);
        _sendLock.Dispose();
    }

    /// <summary>
    /// Replaces any query on the endpoint with the escaped apk, ts and sig values; the /connect
    /// path is kept.
    /// </summary>
    private Uri BuildConnectUri(string apk, long timestampMs, string sig)
    {
        var builder = new UriBuilder(_endpoint);
        builder.Query = string.Join('&', new[]
        {
            $"apk={Uri.EscapeDataString(apk)}",
            $"ts={timestampMs}",
            $"sig={Uri.EscapeDataString(sig)}"
        });
        return builder.Uri;
    }

    private async Task SendFrameAsync<T>(T frame, CancellationToken ct)
    {
        // Fails fast if called before ConnectAsync or after CloseAsync has cleared the socket.
        var socket = _socket ?? throw new InvalidOperationException("Not connected; call ConnectAsync first.");
        var payload = JsonSerializer.SerializeToUtf8Bytes(frame, Json);
        await SendBytesAsync(socket, payload, ct).ConfigureAwait(false);
    }

    private async Task SendBytesAsync(ClientWebSocket socket, byte[] payload, CancellationToken ct)
    {
        // Waiting honours the caller's token, so a cancelled send may never acquire the lock and
        // sends nothing.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(
                new ArraySegment<byte>(payload),
                WebSocketMessageType.Text,
                endOfMessage: true,
                ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Captures the socket once so the loop keeps using it even after CloseAsync clears the
        // field.
        var socket = _socket!;
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                // One 16 KB buffer receives fragments, which are appended to the stream until
                // EndOfMessage; each complete message is dispatched as one frame.
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    // A server close frame ends the loop; if it has no status, 1000 (normal
                    // closure) is reported.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        var closeCode = (int?)result.CloseStatus ?? (int)WebSocketCloseStatus.NormalClosure;
                        RaiseClosed(closeCode, result.CloseStatusDescription ?? string.Empty);
                        return;
                    }

                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                DispatchFrame(message.ToArray());
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException exc)
        {
            _logger.LogDebug(exc, "Signaling socket faulted.");
            OnError?.Invoke(new SignalingError(null, exc.Message, true));
            RaiseClosed(1002, exc.Message);
        }
        catch (Exception exc)
        {
            _logger.LogWarning(exc, "Unexpected error in signaling receive loop.");
            OnError?.Invoke(new SignalingError(null, exc.Message, true));
            RaiseClosed(1002, exc.Message);
        }
    }

    /// <summary>
    /// Frames that are not JSON or have no string "type" are logged and dropped; unknown types are
    /// ignored, so the loop keeps running.
    /// </summary>
    private void DispatchFrame(byte[] utf8)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(utf8);
        }
        catch (JsonException exc)
        {
            _logger.LogDebug(exc, "Dropping unparseable signaling frame.");
            return;
        }

        using (document)
        {
            if (!document.RootElement.TryGetProperty("type", out var typeElement) ||
                typeElement.ValueKind != JsonValueKind.String)
            {
                _logger.LogDebug("Dropping signaling frame with no string 'type'.");
                return;
            }

            var type = typeElement.GetString()!;
            var root = document.RootElement;

            switch (type)
            {
                case "welcome":
                    // Connection succeeds only if the welcome names protocol version 4 and exactly
                    // this device id; any other welcome fails ConnectAsync.
                    if (root.TryGetProperty("protocolVersion", out var pv) && pv.GetInt32() == 4 &&
                        root.TryGetProperty("deviceId", out var welcomedDevice) && string.Equals(welcomedDevice.GetString(), _deviceId, StringComparison.Ordinal))
                    {
                        _welcome?.TrySetResult();
                    }
                    else
                    {
                        _welcome?.TrySetException(new InvalidOperationException("Signaling welcome did not match this machine identity."));
                    }
                    _logger.LogDebug(
                        "Signaling welcome: accountId={AccountId} deviceId={DeviceId}.",
                        root.TryGetProperty("accountId", out var account) ? account.GetString() : null,
                        root.TryGetProperty("deviceId", out var machine) ? machine.GetString() : null);
                    break;

                case "peers":
                    // A peers frame with no list still raises OnPeers, with an empty list.
                    var peers = Deserialize<PeersEnvelope>(root)?.Peers ?? Array.Empty<PeerInfo>();
                    OnPeers?.Invoke(peers);
                    break;

                // The sender id and payload come from the frame as the server delivered them; a
                // frame that deserializes to null is dropped.
                case "offer":
                {
                    var frame = Deserialize<OfferFrame>(root);
                    if (frame is not null)
                    {
                        OnOffer?.Invoke(frame.From, frame.Sdp);
                    }
                }
                break;

                case "answer":
                {
                    var frame = Deserialize<AnswerFrame>(root);
                    if (frame is not null)
                    {
                        OnAnswer?.Invoke(frame.From, frame.Sdp);
                    }
                }
                break;

                case "candidate":
                {
                    var frame = Deserialize<CandidateFrame>(root);
                    if (frame is not null)
                    {
                        OnCandidate?.Invoke(frame.From, frame.Candidate);
                    }
                }
                break;

                // A bye is only logged; no event is raised for it.
                case "bye":
                    _logger.LogDebug(
                        "Signaling bye from {From}.",
                        root.TryGetProperty("from", out var from) ? from.GetString() : null);
                    break;

                case "error":
                {
                    var frame = Deserialize<ErrorEnvelope>(root);
                    if (frame is null)
                    {
                        break;
                    }

                    _logger.LogWarning(
                        "Signaling error: code={Code} fatal={Fatal} message={Message}.",
                        frame.Code, frame.Fatal, frame.Message);
                    OnError?.Invoke(new SignalingError(frame.Code, frame.Message, frame.Fatal));
                    // A fatal error before the welcome makes ConnectAsync fail with the server's
                    // code and message; after the welcome, TrySetException has no effect.
                    if (frame.Fatal)
                    {
                        _welcome?.TrySetException(new InvalidOperationException(
                            $"Signaling rejected the machine: {frame.Code}: {frame.Message}"));
                    }
                }
                break;

                default:
                    _logger.LogDebug("Ignoring unexpected signaling frame type {Type}.", type);
                    break;
            }
        }
    }

    private static T? Deserialize<T>(JsonElement element)
    {
        return JsonSerializer.Deserialize<T>(element, Json);
    }

    /// <summary>
    /// Besides raising OnClosed once, this fails a pending welcome so ConnectAsync stops waiting
    /// when the socket closes before authentication.
    /// </summary>
    private void RaiseClosed(int code, string description)
    {
        if (_closedRaised)
        {
            return;
        }

        _closedRaised = true;
        _welcome?.TrySetException(new WebSocketException(
            $"Signaling closed before authentication ({code}): {description}"));
        OnClosed?.Invoke(new SignalingClosed(code, description));
    }

    /// <summary>
    /// Shape of an incoming peers frame; only its list is passed on.
    /// </summary>
    private sealed record PeersEnvelope(IReadOnlyList<PeerInfo> Peers);

    /// <summary>
    /// Shape of an incoming error frame; code and message may be absent and are passed on as null.
    /// </summary>
    private sealed record ErrorEnvelope(string? Code, string? Message, bool Fatal);
}
