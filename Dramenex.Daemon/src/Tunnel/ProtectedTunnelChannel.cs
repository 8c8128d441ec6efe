/*
 * Runs the machine's half of an authenticated, encrypted tunnel channel over an
 * IProtectedTunnelPeer transport, for a single client device named in a binding. Inbound bytes
 * enter through HandlePeerData, wait in a small queue until Activate is called, and are then
 * routed by their JSON "type" to a hello handshake or to an encrypted frame. A hello with a valid
 * HMAC, keyed from X25519 and HKDF, creates a PeerState with two directional keys and is answered
 * with a welcome. Later frames are decrypted, reordered by sequence and raised through OnData,
 * while Send encrypts outgoing payloads with the other key. _gate guards the peer map and the
 * queue, and each PeerState has its own locks for receiving and sending.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sodium;

namespace Dramenex.Daemon.Tunnel;

/// <summary>
/// Machine side of the rooms-derived Auth V3 protected code-server channel.
/// WebRTC messages prove possession of the machine X25519 key;
/// all tunnel bytes thereafter travel in explicitly bound, sequenced
/// XChaCha20-Poly1305 frames rather than through WebRTC/DTLS-SCTP replies.
/// </summary>
public sealed class ProtectedTunnelChannel : IAsyncDisposable, ITunnelDataChannel
{
    /// <summary>Maximum distance ahead of the receive sequence at which a frame may arrive.</summary>
    private const int MaxReorderedFrames = 256;
    /// <summary>
    /// Bounded pre-activation queue. Messages that arrive before activation are
    /// held here; overflow rejects the peer rather than growing an
    /// attacker-addressable backlog.
    /// </summary>
    private const int MaxPendingActivationMessages = 8;
    /// <summary>
    /// Values of the JSON "type" field; HandleActivatedPeerData routes on HelloType and FrameType
    /// and rejects anything else.
    /// </summary>
    private const string HelloType = "auth-v3-channel-hello";
    private const string WelcomeType = "auth-v3-channel-welcome";
    private const string FrameType = "auth-v3-channel-frame";
    /// <summary>
    /// Direction labels are written into the frame field and the AAD, so a frame encrypted for one
    /// direction fails authentication if presented in the other.
    /// </summary>
    private const string ClientToMachine = "client-to-machine";
    private const string MachineToClient = "machine-to-client";

    private readonly IProtectedTunnelPeer _peer;
    private readonly ProtectedTunnelBinding _binding;
    /// <summary>
    /// Copied in the constructor and zeroed on dispose, so the caller's arrays are never wiped by
    /// this class.
    /// </summary>
    private readonly byte[] _machineExchangePrivateKey;
    private readonly byte[] _clientExchangePublicKey;
    /// <summary>
    /// SHA-256 of the canonical binding text, mixed into the MAC key, the session salt, handshake
    /// bytes and every frame AAD, so all keys and tags are tied to this one binding.
    /// </summary>
    private readonly byte[] _bindingDigest;
    /// <summary>
    /// Guards _peers, _pendingInbound and the activation flags; per-peer crypto state uses the
    /// PeerState locks instead.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, PeerState> _peers = new(StringComparer.Ordinal);
    /// <summary>
    /// _activationStarted makes Activate run once; _activated is only set once the queue is found
    /// empty, so direct handling starts only after every queued message has been handled.
    /// </summary>
    private bool _activationStarted;
    private bool _activated;
    /// <summary>
    /// Bounded, ordered holding queue for messages that arrive before
    /// <see cref="Activate"/> has been called.
    /// </summary>
    private readonly Queue<PendingInbound> _pendingInbound = new();
    private bool _disposed;

    public ProtectedTunnelChannel(
        IProtectedTunnelPeer peer,
        ProtectedTunnelBinding binding,
        byte[] machineExchangePrivateKey,
        byte[] clientExchangePublicKey)
    {
        ArgumentNullException.ThrowIfNull(peer);
        ArgumentNullException.ThrowIfNull(binding);
        // Both X25519 keys must be exactly 32 bytes; a null or wrong-length key is refused here,
        // before anything is stored.
        if (machineExchangePrivateKey is null || machineExchangePrivateKey.Length != 32)
        {
            throw new ArgumentException("A machine X25519 private key must contain 32 bytes.", nameof(machineExchangePrivateKey));
        }
        if (clientExchangePublicKey is null || clientExchangePublicKey.Length != 32)
        {
            throw new ArgumentException("A client X25519 public key must contain 32 bytes.", nameof(clientExchangePublicKey));
        }
        // Expiry is checked again on each hello, so a binding that expires after construction
        // still stops new handshakes.
        if (binding.ExpiresAtMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
        {
            throw new ArgumentException("The protected tunnel binding is expired.", nameof(binding));
        }
        // All three capability strings must be present, compared ordinally; extra capabilities are
        // allowed here but must match exactly in BindingMatches.
        if (!binding.Capabilities.Contains("webrtc-data", StringComparer.Ordinal)
            || !binding.Capabilities.Contains("code-server-tunnel", StringComparer.Ordinal)
            || !binding.Capabilities.Contains("xchacha20-poly1305-hkdf-sha256-v1", StringComparer.Ordinal))
        {
            throw new ArgumentException("The protected tunnel binding lacks required capabilities.", nameof(binding));
        }

        _peer = peer;
        _binding = binding;
        _machineExchangePrivateKey = machineExchangePrivateKey.ToArray();
        _clientExchangePublicKey = clientExchangePublicKey.ToArray();
        // UTF-8 of Canonicalize() is hashed, so both sides must produce byte-identical canonical
        // text for their digests, and hence their keys, to agree.
        _bindingDigest = SHA256.HashData(Encoding.UTF8.GetBytes(binding.Canonicalize()));
        // Handlers are attached at construction, so data can arrive before Activate;
        // HandlePeerData queues it until then.
        _peer.OnPeerData += HandlePeerData;
        _peer.OnPeerClosed += HandlePeerClosed;
    }

    /// <summary>
    /// Raised with decrypted tunnel payloads, in sequence order, for peers that
    /// completed the handshake.
    /// </summary>
    public event Action<string, byte[]>? OnData;
    /// <summary>
    /// Explicit alias of OnData, so subscribing to either event receives the same decrypted
    /// payloads.
    /// </summary>
    public event Action<string, byte[]>? OnPeerData
    {
        add => OnData += value;
        remove => OnData -= value;
    }

    public event Action<string>? OnPeerClosed;
    public event Action<string>? OnAuthenticated;
    public event Action<string>? OnHelloReceived;
    /// <summary>
    /// Receives the peer id and a short code such as "replayed_frame"; each raise goes with a
    /// ClosePeer call in Reject.
    /// </summary>
    public event Action<string, string>? OnRejected;

    /// <summary>
    /// Processes the messages queued before activation, in arrival order, and
    /// lets later messages be handled directly.
    /// </summary>
    public void Activate()
    {
        // Only the first call drains the queue; later calls return at once, and a call after
        // dispose throws.
        lock (_gate)
        {
            ThrowIfDisposed();
            if (_activationStarted)
            {
                return;
            }
            _activationStarted = true;
        }

        // Each message is dequeued under the lock but handled outside it. Messages that arrive
        // during the drain are still queued behind it because _activated is false, so arrival
        // order holds.
        while (true)
        {
            PendingInbound pending;
            lock (_gate)
            {
                if (!_pendingInbound.TryDequeue(out pending!))
                {
                    _activated = true;
                    return;
                }
            }

            try
            {
                HandleActivatedPeerData(pending.PeerId, pending.Data);
            }
            finally
            {
                // The queued copy is owned by this method once dequeued and is wiped whether
                // handling succeeds or throws.
                CryptographicOperations.ZeroMemory(pending.Data);
            }
        }
    }

    public bool IsAuthenticated(string clientDeviceId)
    {
        lock (_gate)
        {
            return _peers.TryGetValue(clientDeviceId, out var state) && state.IsAuthenticated;
        }
    }

    /// <summary>
    /// Only an authenticated peer can be sent to; the plaintext must itself parse as a tunnel frame
    /// with a valid id, which is bound into the AAD.
    /// </summary>
    public void Send(string clientDeviceId, byte[] plaintext)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDeviceId);
        ArgumentNullException.ThrowIfNull(plaintext);
        PeerState state;
        lock (_gate)
        {
            ThrowIfDisposed();
            if (!_peers.TryGetValue(clientDeviceId, out state!) || !state.IsAuthenticated)
            {
                throw new InvalidOperationException("The target peer has not completed the Auth V3 protected-channel handshake.");
            }
        }

        // Validate before consuming a send sequence so local back-pressure rejection
        // cannot leave a skipped frame number behind.
        var frameId = RequireTunnelFrameId(plaintext);

        // SendGate serialises sequence numbering and encryption per peer and keeps
        // PeerState.Dispose from zeroing SendKey mid-encryption.
        lock (state.SendGate)
        {
            if (state.Disposed)
            {
                throw new InvalidOperationException("The target peer has not completed the Auth V3 protected-channel handshake.");
            }
            // Pre-increment from zero makes the first frame sent carry sequence 1; each later
            // frame adds one.
            var sequence = ++state.SendSequence;
            // A fresh random 24-byte XChaCha20 nonce is drawn per frame and sent with it in
            // base64.
            var nonce = SecretAeadXChaCha20Poly1305.GenerateNonce();
            var aad = BuildFrameAad(MachineToClient, sequence, frameId);
            var encrypted = SecretAeadXChaCha20Poly1305.Encrypt(plaintext, nonce, state.SendKey, aad);
            try
            {
                _peer.Send(clientDeviceId, JsonSerializer.SerializeToUtf8Bytes(new ProtectedFrame(
                    FrameType,
                    3,
                    MachineToClient,
                    sequence,
                    frameId,
                    Convert.ToBase64String(nonce),
                    Convert.ToBase64String(encrypted)), Json));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(nonce);
                CryptographicOperations.ZeroMemory(encrypted);
            }
        }
    }

    /// <summary>
    /// Unhooks the transport events, wipes queued messages, disposes every PeerState and zeroes the
    /// key copies and digest; a second call returns at once.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }
        _disposed = true;
        _peer.OnPeerData -= HandlePeerData;
        _peer.OnPeerClosed -= HandlePeerClosed;
        lock (_gate)
        {
            while (_pendingInbound.TryDequeue(out var pending))
            {
                CryptographicOperations.ZeroMemory(pending.Data);
            }
            foreach (var state in _peers.Values)
            {
                state.Dispose();
            }
            _peers.Clear();
        }
        CryptographicOperations.ZeroMemory(_machineExchangePrivateKey);
        CryptographicOperations.ZeroMemory(_clientExchangePublicKey);
        CryptographicOperations.ZeroMemory(_bindingDigest);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Any peer id other than the binding's client device is rejected and closed, as is every
    /// message after dispose.
    /// </summary>
    private void HandlePeerData(string peerId, byte[] data)
    {
        if (_disposed || !string.Equals(peerId, _binding.ClientDeviceId, StringComparison.Ordinal))
        {
            Reject(peerId, "unexpected_peer");
            return;
        }

        var enqueued = false;
        var overflow = false;

        lock (_gate)
        {
            // Before activation the message is queued if fewer than 8 are waiting; the ninth is
            // refused and the peer closed rather than queued.
            if (!_activated)
            {
                if (_pendingInbound.Count >= MaxPendingActivationMessages)
                {
                    overflow = true;
                }
                else
                {
                    // A copy is queued so the queue owns a buffer that Activate or DisposeAsync
                    // can zero.
                    _pendingInbound.Enqueue(new PendingInbound(
                        peerId,
                        data.ToArray()));
                    enqueued = true;
                }
            }
        }

        if (overflow)
        {
            Reject(peerId, "activation_buffer_full");
            return;
        }

        if (enqueued)
        {
            return;
        }

        HandleActivatedPeerData(peerId, data);
    }

    /// <summary>
    /// Parses the JSON and dispatches by "type". Parse, base64, decryption and frame-id failures
    /// all end in the single "invalid_frame" rejection instead of escaping to the transport.
    /// </summary>
    private void HandleActivatedPeerData(string peerId, byte[] data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            var type = ReadString(root, "type");
            if (type == HelloType)
            {
                HandleHello(peerId, root);
            }
            else if (type == FrameType)
            {
                HandleFrame(peerId, root);
            }
            else
            {
                Reject(peerId, "unsupported_frame");
            }
        }
        catch (Exception exception) when (exception is JsonException or FormatException or CryptographicException or InvalidOperationException)
        {
            Reject(peerId, "invalid_frame");
        }
    }

    /// <summary>
    /// Verifies a client hello and, if valid, installs fresh session keys and replies with a
    /// welcome. A failure before the MAC check is reported as "binding_mismatch" or, for bad base64
    /// or lengths, "invalid_frame".
    /// </summary>
    private void HandleHello(string peerId, JsonElement root)
    {
        // Raised for every hello, before any of its fields are checked.
        OnHelloReceived?.Invoke(peerId);
        // A missing or non-integer version reads as -1 and fails the check against 3.
        if (ReadInt(root, "protocolVersion") != 3
            || !string.Equals(ReadString(root, "suite"), "xchacha20-poly1305-hkdf-sha256-v1", StringComparison.Ordinal)
            || !BindingMatches(root)
            || _binding.ExpiresAtMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
        {
            Reject(peerId, "binding_mismatch");
            return;
        }

        var clientNonce = Convert.FromBase64String(ReadString(root, "nonce") ?? throw new FormatException());
        var clientMac = Convert.FromBase64String(ReadString(root, "mac") ?? throw new FormatException());
        // Both values must decode to 32 bytes; a FormatException here ends as "invalid_frame"
        // through the caller's catch.
        if (clientNonce.Length != 32 || clientMac.Length != 32)
        {
            throw new FormatException();
        }

        // X25519 of the machine private key and the client public key from the binding; the client
        // has to own the matching private key to derive the same secret.
        var sharedSecret = ScalarMult.Mult(_machineExchangePrivateKey, _clientExchangePublicKey);
        try
        {
            // The handshake MAC key uses the binding digest as HKDF salt, so a hello made for a
            // different binding fails the MAC check.
            var macKey = Derive(sharedSecret, _bindingDigest, "dramenex-auth-v3-tunnel/handshake");
            try
            {
                var expectedMac = HMACSHA256.HashData(macKey, HandshakeBytes("hello", clientNonce));
                // Constant-time comparison, so timing does not reveal how many leading bytes
                // matched.
                if (!CryptographicOperations.FixedTimeEquals(expectedMac, clientMac))
                {
                    Reject(peerId, "handshake_mac_invalid");
                    return;
                }

                var serverNonce = RandomNumberGenerator.GetBytes(32);
                try
                {
                    // Session keys depend on both nonces, so each successful hello produces new
                    // keys even for the same key pair and binding.
                    var state = CreateState(sharedSecret, clientNonce, serverNonce);
                    PeerState? previous;
                    // A repeated hello replaces the earlier state; the old state is disposed
                    // outside _gate, which wipes its keys and buffered frames.
                    lock (_gate)
                    {
                        _peers.Remove(peerId, out previous);
                        _peers.Add(peerId, state);
                    }
                    previous?.Dispose();
                    // The welcome MAC covers both nonces, letting the client check the reply
                    // matches its own hello and see the server nonce it needs for key derivation.
                    var welcomeMac = HMACSHA256.HashData(macKey, HandshakeBytes("welcome", clientNonce, serverNonce));
                    try
                    {
                        _peer.Send(peerId, JsonSerializer.SerializeToUtf8Bytes(new WelcomeFrame(
                            WelcomeType,
                            3,
                            "xchacha20-poly1305-hkdf-sha256-v1",
                            _binding,
                            Convert.ToBase64String(serverNonce),
                            Convert.ToBase64String(welcomeMac)), Json));
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(welcomeMac);
                    }
                    // Raised only after the new state is installed and the welcome has been handed
                    // to the transport.
                    OnAuthenticated?.Invoke(peerId);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(serverNonce);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(macKey);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sharedSecret);
            CryptographicOperations.ZeroMemory(clientNonce);
            CryptographicOperations.ZeroMemory(clientMac);
        }
    }

    /// <summary>
    /// Handles an encrypted client frame: checks header fields, enforces replay and window limits,
    /// decrypts, then releases frames in sequence order.
    /// </summary>
    private void HandleFrame(string peerId, JsonElement root)
    {
        PeerState state;
        lock (_gate)
        {
            // A frame from a peer with no completed handshake is rejected and the peer closed.
            if (!_peers.TryGetValue(peerId, out state!) || !state.IsAuthenticated)
            {
                Reject(peerId, "handshake_required");
                return;
            }
        }

        var protocolVersion = ReadInt(root, "protocolVersion");
        var direction = ReadString(root, "direction");
        var sequence = ReadLong(root, "sequence");
        var streamId = ReadString(root, "streamId");
        // Sequence must be positive, so the -1 that ReadLong returns for a missing field is
        // refused.
        if (protocolVersion != 3
            || direction != ClientToMachine
            || sequence <= 0
            || !IsValidTunnelFrameId(streamId))
        {
            Reject(peerId, "frame_binding_invalid");
            return;
        }

        // Frames released in order are collected here so OnData can be raised after state.Gate is
        // released.
        var decrypted = new List<byte[]>(capacity: 1);
        lock (state.Gate)
        {
            // Anything at or below the last delivered sequence, or already buffered, counts as a
            // replay. With ReceiveSequence 5, a second copy of 5 or of a buffered 7 is refused.
            if (sequence <= state.ReceiveSequence || state.PendingReceiveFrames.ContainsKey(sequence))
            {
                Reject(peerId, "replayed_frame");
                return;
            }
            // Caps the look-ahead at 256: with ReceiveSequence 5, sequence 261 is accepted and 262
            // is refused.
            if (sequence - state.ReceiveSequence > MaxReorderedFrames)
            {
                Reject(peerId, "frame_sequence_window_exceeded");
                return;
            }

            var nonce = Convert.FromBase64String(ReadString(root, "nonce") ?? throw new FormatException());
            var ciphertext = Convert.FromBase64String(ReadString(root, "ciphertext") ?? throw new FormatException());
            try
            {
                // XChaCha20-Poly1305 needs a 24-byte nonce; any other length ends as
                // "invalid_frame".
                if (nonce.Length != 24)
                {
                    throw new FormatException();
                }
                // The AAD binds direction, sequence and stream id, so altering any of these header
                // fields makes decryption throw.
                var aad = BuildFrameAad(ClientToMachine, sequence, streamId);
                var plaintext = SecretAeadXChaCha20Poly1305.Decrypt(ciphertext, nonce, state.ReceiveKey, aad);
                // The stream id in the header must also equal the id inside the decrypted payload,
                // or the plaintext is wiped and the peer rejected.
                if (!string.Equals(RequireTunnelFrameId(plaintext), streamId, StringComparison.Ordinal))
                {
                    CryptographicOperations.ZeroMemory(plaintext);
                    Reject(peerId, "frame_stream_mismatch");
                    return;
                }

                // Invalid frames above never consume a sequence number and cannot
                // advance the receive chain. Later authentic frames may still be
                // buffered within the bounded reorder window.
                state.PendingReceiveFrames.Add(sequence, plaintext);
                // Releases consecutive buffered frames. With ReceiveSequence 5 and 7 buffered,
                // arriving 6 releases 6 then 7, leaving ReceiveSequence at 7 with nothing
                // buffered.
                while (state.PendingReceiveFrames.Remove(state.ReceiveSequence + 1, out var next))
                {
                    state.ReceiveSequence++;
                    decrypted.Add(next);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(nonce);
                CryptographicOperations.ZeroMemory(ciphertext);
            }
        }

        // Raise plaintext callbacks outside the lock; decryption and state
        // mutation stay under it.
        foreach (var plaintext in decrypted)
        {
            OnData?.Invoke(peerId, plaintext);
        }
    }

    /// <summary>
    /// Builds the session salt as SHA-256 over binding digest, client nonce and server nonce, then
    /// derives one 32-byte key per direction from the shared secret.
    /// </summary>
    private PeerState CreateState(byte[] sharedSecret, byte[] clientNonce, byte[] serverNonce)
    {
        // With a 32-byte digest and two 32-byte nonces the concatenation is 96 bytes, which is
        // hashed to a 32-byte salt.
        var salt = new byte[_bindingDigest.Length + clientNonce.Length + serverNonce.Length];
        Buffer.BlockCopy(_bindingDigest, 0, salt, 0, _bindingDigest.Length);
        Buffer.BlockCopy(clientNonce, 0, salt, _bindingDigest.Length, clientNonce.Length);
        Buffer.BlockCopy(serverNonce, 0, salt, _bindingDigest.Length + clientNonce.Length, serverNonce.Length);
        var sessionSalt = SHA256.HashData(salt);
        CryptographicOperations.ZeroMemory(salt);
        try
        {
            // The first key decrypts client-to-machine frames and the second encrypts
            // machine-to-client frames, matching the PeerState parameter order.
            return new PeerState(
                Derive(sharedSecret, sessionSalt, "dramenex-auth-v3-tunnel/client-to-machine"),
                Derive(sharedSecret, sessionSalt, "dramenex-auth-v3-tunnel/machine-to-client"));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sessionSalt);
        }
    }

    /// <summary>
    /// Newline-joined text: a fixed version tag, the label ("hello" or "welcome"), base64 binding
    /// digest, and the nonces in base64 joined by commas. Base64 never contains newline or comma,
    /// so the fields cannot run into each other.
    /// </summary>
    private byte[] HandshakeBytes(string label, params byte[][] nonces)
    {
        return Encoding.UTF8.GetBytes(string.Join(
            '\n',
            "dramenex-auth-v3-tunnel-handshake-v1",
            label,
            Convert.ToBase64String(_bindingDigest),
            string.Join(',', nonces.Select(Convert.ToBase64String))));
    }

    /// <summary>
    /// Builds the associated data for one frame from a fixed tag, the base64 binding digest,
    /// direction, decimal sequence and stream id; each part is newline-free.
    /// </summary>
    private byte[] BuildFrameAad(string direction, long sequence, string streamId)
    {
        return Encoding.UTF8.GetBytes(string.Join(
            '\n',
            "dramenex-auth-v3-tunnel-frame-v1",
            Convert.ToBase64String(_bindingDigest),
            direction,
            sequence.ToString(CultureInfo.InvariantCulture),
            // Base64-encode the stream id so the newline-separated layout stays unambiguous.
            Convert.ToBase64String(Encoding.UTF8.GetBytes(streamId))));
    }

    /// <summary>
    /// Returns the tunnel frame id that is bound into the frame AAD, so a
    /// payload sent for one exchange cannot be opened as if it belonged to
    /// another. Payloads that are not valid tunnel frames, or whose id is empty,
    /// too long or contains control characters, are refused.
    /// </summary>
    private static string RequireTunnelFrameId(ReadOnlySpan<byte> plaintext)
    {
        if (!TunnelProtocol.TryParse(plaintext, out var frame) || !IsValidTunnelFrameId(frame.Id))
        {
            throw new InvalidOperationException("Protected tunnel payload must be a valid tunnel frame with an exchange id.");
        }
        return frame.Id;
    }

    /// <summary>
    /// A valid id has 1 to 200 characters and no control characters, so "abc" passes and "abc\n" or
    /// an empty id fails.
    /// </summary>
    private static bool IsValidTunnelFrameId([NotNullWhen(true)] string? value)
        => value is { Length: > 0 and <= 200 } && !value.Any(char.IsControl);

    /// <summary>
    /// HKDF-SHA256 producing 32 bytes, with the UTF-8 info label keeping handshake and directional
    /// keys separate.
    /// </summary>
    private static byte[] Derive(byte[] sharedSecret, byte[] salt, string info)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, salt, Encoding.UTF8.GetBytes(info));

    /// <summary>
    /// Requires the hello's binding object to equal the local binding field by field with ordinal
    /// comparison; missing fields read as null or -1 and never match the stored values.
    /// </summary>
    private bool BindingMatches(JsonElement root)
    {
        if (!root.TryGetProperty("binding", out var binding) || binding.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        if (!string.Equals(ReadString(binding, "serverIdentity"), _binding.ServerIdentity, StringComparison.Ordinal)
            || !string.Equals(ReadString(binding, "roomId"), _binding.RoomId, StringComparison.Ordinal)
            || !string.Equals(ReadString(binding, "clientDeviceId"), _binding.ClientDeviceId, StringComparison.Ordinal)
            || !string.Equals(ReadString(binding, "machineId"), _binding.MachineId, StringComparison.Ordinal)
            || !string.Equals(ReadString(binding, "clientTicketId"), _binding.ClientTicketId, StringComparison.Ordinal)
            || !string.Equals(ReadString(binding, "machineTicketId"), _binding.MachineTicketId, StringComparison.Ordinal)
            || ReadLong(binding, "expiresAtMs") != _binding.ExpiresAtMs
            || !binding.TryGetProperty("capabilities", out var capabilities)
            || capabilities.ValueKind != JsonValueKind.Array
            || !capabilities.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String))
        {
            return false;
        }
        // Both capability lists are sorted before comparison, so order is ignored but counts
        // matter: ["a","a","b"] does not match ["a","b"].
        var presented = capabilities.EnumerateArray().Select(item => item.GetString()!).Order(StringComparer.Ordinal);
        return presented.SequenceEqual(_binding.Capabilities.Order(StringComparer.Ordinal), StringComparer.Ordinal);
    }

    /// <summary>
    /// Drops and disposes any state for the closed peer, then raises OnPeerClosed even if no state
    /// existed.
    /// </summary>
    private void HandlePeerClosed(string peerId)
    {
        PeerState? state;
        lock (_gate)
        {
            _peers.Remove(peerId, out state);
        }
        state?.Dispose();
        OnPeerClosed?.Invoke(peerId);
    }

    /// <summary>
    /// Raises OnRejected before asking the transport to close the peer, so listeners see the reason
    /// first.
    /// </summary>
    private void Reject(string peerId, string code)
    {
        OnRejected?.Invoke(peerId, code);
        _peer.ClosePeer(peerId);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ProtectedTunnelChannel));
        }
    }

    /// <summary>
    /// Non-string or missing properties read as null rather than throwing, and callers treat null
    /// as invalid.
    /// </summary>
    private static string? ReadString(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// -1 stands for a missing or non-integer value; each caller requires a value that -1 cannot
    /// satisfy.
    /// </summary>
    private static int ReadInt(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.TryGetInt32(out var number) ? number : -1;

    private static long ReadLong(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.TryGetInt64(out var number) ? number : -1;

    /// <summary>
    /// Per-peer session: the receive key, reorder buffer and ReceiveSequence are guarded by Gate,
    /// and the send key, SendSequence and Disposed by SendGate.
    /// </summary>
    private sealed class PeerState : IDisposable
    {
        public PeerState(byte[] receiveKey, byte[] sendKey)
        {
            ReceiveKey = receiveKey;
            SendKey = sendKey;
            PendingReceiveFrames = new Dictionary<long, byte[]>();
            // A PeerState is only built after a hello's MAC has been verified, so the flag is
            // fixed at true.
            IsAuthenticated = true;
        }

        public object Gate { get; } = new();
        public object SendGate { get; } = new();
        public byte[] ReceiveKey { get; }
        public byte[] SendKey { get; }
        public long ReceiveSequence { get; set; }
        public long SendSequence;
        /// <summary>
        /// This is only changed and read under SendGate.
        /// </summary>
        public bool Disposed;
        /// <summary>
        /// Decrypted frames held while waiting for delayed lower sequence
        /// numbers. They are zeroized when this peer state is disposed.
        /// </summary>
        public Dictionary<long, byte[]> PendingReceiveFrames { get; }
        public bool IsAuthenticated { get; }

        /// <summary>
        /// Wipes buffered plaintexts and the receive key, then marks the state disposed and wipes
        /// the send key under SendGate, so a concurrent Send either completes first or sees
        /// Disposed and throws.
        /// </summary>
        public void Dispose()
        {
            foreach (var payload in PendingReceiveFrames.Values)
            {
                CryptographicOperations.ZeroMemory(payload);
            }
            PendingReceiveFrames.Clear();
            CryptographicOperations.ZeroMemory(ReceiveKey);
            lock (SendGate)
            {
                Disposed = true;
                CryptographicOperations.ZeroMemory(SendKey);
            }
        }
    }

    /// <summary>
    /// Serialised with camelCase names into the welcome JSON: type, protocolVersion, suite,
    /// binding, nonce and mac.
    /// </summary>
    private sealed record WelcomeFrame(
        string Type,
        int ProtocolVersion,
        string Suite,
        ProtectedTunnelBinding Binding,
        string Nonce,
        string Mac);

    /// <summary>
    /// A queued message with its own copy of the bytes, zeroed once handled or on dispose.
    /// </summary>
    private sealed record PendingInbound(string PeerId, byte[] Data);

    /// <summary>
    /// Outgoing frame whose camelCase field names match the ones HandleFrame reads from client
    /// frames.
    /// </summary>
    private sealed record ProtectedFrame(
        string Type,
        int ProtocolVersion,
        string Direction,
        long Sequence,
        string StreamId,
        string Nonce,
        string Ciphertext);

    /// <summary>
    /// CamelCase naming makes the serialised field names match the lowercase-initial property names
    /// this class reads from inbound JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
