using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SIPSorcery.Net;

namespace Dramenex.Daemon.Tunnel;

/// <summary>
/// The data-plane half of the signaled WebRTC tunnel: turns the signaling server's
/// exact-target peer announcement + offer/answer/candidate relay into native
/// SIPSorcery peer connections over a reliable-ordered <c>dramenex-p2p</c> data
/// channel. Framing rides the data channel; it emits nothing of its own. A
/// simultaneous-dial <b>glare</b> — both peers dialling offers for one pair at
/// once — would open two data channels per pair; the colliding offers are
/// reconciled under the perfect-negotiation rule (polite peer rolls
/// back, impolite peer ignores), so a pair converges on exactly one channel.
///
/// <para>Glare and perfect negotiation use a deterministic role: with local id
/// <c>ours</c>, the peer <c>theirs</c> is polite when
/// <c>string.CompareOrdinal(ours, theirs) &lt; 0</c> (our ordinal sorts first).
/// Of two opposing dials exactly one peer is polite and the other impolite, so
/// the impolite peer (the one whose own offer arrives while it is still making
/// one) ignores the polite peer's colliding offer while the polite peer rolls
/// back: each pair resolves to a single connection/channel. The rule is
/// role-derived, independent of the directional <see cref="TunnelPeerRole"/>.</para>
/// </summary>
public sealed class TunnelPeer : IAsyncDisposable, ITunnelDataChannel, IProtectedTunnelPeer
{
    /// <summary>
    /// Neutral public-cloud STUN defaults. Specializing daemons should inject a
    /// product-owned list rather than relying on this.
    /// Elements are immutable.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultStunServers =
    [
        "stun:stun.l.google.com:19302",
        "stun:stun1.l.google.com:19302",
    ];

    /// <summary>The data-channel label announced during negotiation.</summary>
    public const string DataChannelLabel = "dramenex-p2p";

    /// <summary>
    /// Per-peer announcement lifecycle: NotAnnounced moves to Announcing and then to Announced
    /// while OnPeerConnected runs. Any state can move to Closed, which is terminal. All transitions
    /// happen under the state's AnnouncementGate.
    /// </summary>
    private const int AnnouncementStateNotAnnounced = 0;
    private const int AnnouncementStateAnnouncing = 1;
    private const int AnnouncementStateAnnounced = 2;
    private const int AnnouncementStateClosed = 3;

    private readonly IExactPeerSignalingClient _signaling;
    private readonly string _deviceId;
    private readonly IReadOnlyList<string> _stunServers;
    private IReadOnlyList<TunnelIceServer>? _iceServers;
    private readonly ILogger<TunnelPeer> _logger;
    private readonly TunnelPeerRole _role;

    /// <summary>
    /// Keys compare ordinally, like the ordinal role rule. An entry's value is replaced only by
    /// RecreatePeerLocked and removed only by value-matched TryRemove.
    /// </summary>
    private readonly ConcurrentDictionary<string, PeerState> _peers =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Handlers check this first, so events that race DisposeAsync do nothing.
    /// </summary>
    private volatile bool _closed;

    /// <summary>Raised when a data channel opens to a peer.</summary>
    public event Action<string, PeerChannel>? OnPeerConnected;

    /// <summary>Raised when a reliable message arrives from a peer.</summary>
    public event Action<string, byte[]>? OnPeerData;

    /// <summary>Raised when a tracked peer is evicted.</summary>
    public event Action<string>? OnPeerClosed;

    /// <summary>Raised when a per-peer negotiation step faults.</summary>
    public event Action<string, Exception>? OnError;

    /// <summary>This daemon's device id.</summary>
    public string DeviceId => _deviceId;

    /// <summary>The peers currently tracked (snapshot).</summary>
    public IReadOnlyCollection<string> Peers => _peers.Keys.ToArray();

    /// <summary>Uses native DTLS/SCTP peer connections instead of opaque protected frames.</summary>
    public TunnelPeer(
        IExactPeerSignalingClient signaling,
        IReadOnlyList<string>? stunServers = null,
        ILogger<TunnelPeer>? logger = null,
        TunnelPeerRole role = TunnelPeerRole.DataChannelAnswerer,
        IReadOnlyList<TunnelIceServer>? iceServers = null)
    {
        _signaling = signaling ?? throw new ArgumentNullException(nameof(signaling));
        _deviceId = signaling.DeviceId;
        _stunServers = stunServers ?? DefaultStunServers;
        _iceServers = iceServers;
        _logger = logger ?? NullLogger<TunnelPeer>.Instance;
        _role = role;

        _signaling.OnPeers += HandlePeers;
        _signaling.OnOffer += HandleOffer;
        _signaling.OnAnswer += HandleAnswer;
        _signaling.OnCandidate += HandleCandidate;
        _signaling.OnClosed += HandleSignalingClosed;
    }

    /// <summary>Replaces ICE configuration for future peer connections and ICE restarts.</summary>
    public void UpdateIceServers(IReadOnlyList<TunnelIceServer> iceServers)
        => Volatile.Write(ref _iceServers, iceServers);

    // ── ITunnelDataChannel ──────────────────────────────────────────

    /// <summary>Sends <paramref name="data"/> to one peer (no-op if unknown).</summary>
    public void Send(string deviceId, byte[] data)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        ArgumentNullException.ThrowIfNull(data);
        // An unknown peer, or one whose channel is not open yet, drops the data without an error.
        if (_peers.TryGetValue(deviceId, out var state))
        {
            SendOnChannel(state, data);
        }
    }

    /// <summary>Sends <paramref name="data"/> to every peer with an open channel.</summary>
    public void Broadcast(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Peers without an open channel are skipped inside SendOnChannel.
        foreach (var state in _peers.Values)
        {
            SendOnChannel(state, data);
        }
    }

    /// <summary>Closes any open channel to <paramref name="deviceId"/>.</summary>
    public void ClosePeer(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        TeardownPeer(deviceId);
    }

    public ValueTask DisposeAsync()
    {
        if (_closed)
        {
            return ValueTask.CompletedTask;
        }

        // This is set before unsubscribing and tearing down, so handlers already running stop at
        // their _closed check. The teardown raises OnPeerClosed for every announced peer.
        _closed = true;
        _signaling.OnPeers -= HandlePeers;
        _signaling.OnOffer -= HandleOffer;
        _signaling.OnAnswer -= HandleAnswer;
        _signaling.OnCandidate -= HandleCandidate;
        _signaling.OnClosed -= HandleSignalingClosed;

        // The keys are copied first because TeardownPeer removes entries during the loop.
        foreach (var peerId in _peers.Keys.ToArray())
        {
            TeardownPeer(peerId);
        }

        return ValueTask.CompletedTask;
    }

    // ── Perfect-negotiation role ────────────────────────────────────

    /// <summary>
    /// Deterministic polite/impolite role from the device-id ordinal ordering.
    /// With ids A and B, exactly one peer (the earlier-sorting id) is polite and
    /// the other impolite: the impolite peer's offer always wins a glare. The
    /// relation is role-derived, so the roster's snapshot order is irrelevant.
    /// </summary>
    private bool IsPolite(string peerId)
        => string.CompareOrdinal(_deviceId, peerId) < 0;

    // ── Signaling handlers ──────────────────────────────────────────

    private void HandlePeers(IReadOnlyList<PeerInfo> peerInfos)
    {
        if (_closed)
        {
            return;
        }

        // Our own id is filtered out so we never dial ourselves.
        var present = new HashSet<string>(StringComparer.Ordinal);
        foreach (var info in peerInfos)
        {
            if (!string.Equals(info.DeviceId, _deviceId, StringComparison.Ordinal))
            {
                present.Add(info.DeviceId);
            }
        }

        // The roster announcement is the authoritative liveness state for exact
        // peers. Do not retain a stale or preemptively dialled PeerConnection
        // once its target has gone offline.
        foreach (var peerId in _peers.Keys.ToArray())
        {
            // A peer with an announced, open channel survives leaving the roster. It is evicted
            // only when its channel or connection closes.
            if (!present.Contains(peerId) && _peers.TryGetValue(peerId, out var state)
                && !HasOpenDataChannel(state))
            {
                TeardownPeer(state);
            }
        }

        _logger.LogDebug(
            "Peers update: present={Present}; tracked={Tracked}.",
            string.Join(",", present), string.Join(",", _peers.Keys));

        // An initiator, or the impolite side of a pair, prepares a connection to
        // each new peer; only an initiator sends the offer. A polite answerer
        // waits for the peer's inbound offer.
        foreach (var peerId in present)
        {
            // Peers already tracked, including ones created by an early candidate or offer, are
            // not prepared again.
            if (!_peers.ContainsKey(peerId))
            {
                if (_role == TunnelPeerRole.DataChannelInitiator || !IsPolite(peerId))
                {
                    _logger.LogDebug(
                        "{Role} preparing peer {Peer}.",
                        _role, peerId);
                    // Fire-and-forget: InitiateAsync catches its own failures and reports them
                    // through OnError.
                    _ = InitiateAsync(peerId);
                }
                else
                {
                    _logger.LogDebug(
                        "Polite toward {Peer}; waiting for its offer.", peerId);
                }
            }
        }
    }

    private async Task InitiateAsync(string peerId)
    {
        try
        {
            var state = await GetOrCreatePeerAsync(peerId).ConfigureAwait(false);
            // In the answerer role the connection is only built here and then waits for an inbound
            // offer.
            if (_role == TunnelPeerRole.DataChannelInitiator)
            {
                await NegotiateOfferAsync(state).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            RaiseError(peerId, "Failed to create peer connection", ex);
        }
    }

    private async Task NegotiateOfferAsync(PeerState state)
    {
        // The gate is held across createOffer, setLocalDescription and the send. An inbound offer
        // or answer for the same peer waits until the local offer has been sent.
        await state.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A peer that was retired or replaced while waiting for the gate gets no offer.
            if (state.Disposed || state.Pc.connectionState == RTCPeerConnectionState.closed)
            {
                return;
            }

            state.MakingOffer = true;
            var offer = state.Pc.createOffer();
            await state.Pc.setLocalDescription(offer).ConfigureAwait(false);
            await _signaling.SendOffer(
                state.DeviceId,
                new SessionDescription("offer", offer.sdp),
                CancellationToken.None).ConfigureAwait(false);
            _logger.LogDebug("Offer sent to {Peer}.", state.DeviceId);
        }
        catch (Exception ex)
        {
            RaiseError(state.DeviceId, "Offer negotiation failed", ex);
        }
        finally
        {
            // Cleared on every path, including a failed send, so later inbound offers are not
            // treated as glare.
            state.MakingOffer = false;
            state.Gate.Release();
        }
    }

    /// <summary>
    /// Relayed inbound offer — the DataChannelAnswerer path where the dial's
    /// offer arrives without any roster transition.
    /// </summary>
    private void HandleOffer(string from, SessionDescription sdp)
    {
        _logger.LogDebug("Received offer from {Peer}.", from);
        _ = HandleOfferAsync(from, sdp);
    }

    internal async Task HandleOfferAsync(string from, SessionDescription sdp)
    {
        if (_closed)
        {
            return;
        }

        PeerState state;
        try
        {
            state = await GetOrCreatePeerAsync(from).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            RaiseError(from, "Failed to create peer connection for offer", ex);
            return;
        }

        // lockedState always names the state whose gate this call holds. The finally releases it,
        // which after a recreate is the replacement's gate.
        var lockedState = state;
        await lockedState.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (state.Disposed)
            {
                return;
            }

            // An offer arriving while the connection is stable after a completed negotiation, or
            // over a failed or disconnected transport, is treated as a re-dial: replace the pc
            // instead of answering on the existing one.
            var connectionState = state.Pc.connectionState;
            if ((state.Pc.signalingState == RTCSignalingState.stable && state.Pc.remoteDescription is not null)
                || connectionState is RTCPeerConnectionState.failed or RTCPeerConnectionState.disconnected)
            {
                _logger.LogDebug(
                    "Re-dial offer from {Peer}; recreating the stale peer connection.", from);
                // RecreatePeerLocked returns the fresh gate already held. Releasing the old gate
                // here hands the lock over with no unlocked window.
                state = RecreatePeerLocked(state);
                lockedState.Gate.Release();
                lockedState = state;
            }

            // Glare is judged on the current state, after any recreate.
            var offerCollision = state.MakingOffer || state.Pc.signalingState == RTCSignalingState.have_local_offer;
            // Kept on the state so AddIceCandidate stays silent about candidates belonging to the
            // ignored offer.
            state.IgnoreOffer = !state.Polite && offerCollision;
            if (state.IgnoreOffer)
            {
                _logger.LogDebug("Impolite peer ignoring glare offer from {Peer}.", from);
                return;
            }

            if (offerCollision && state.Polite)
            {
                _logger.LogDebug("Polite peer rolling back on glare offer from {Peer}.", from);
                // Rollback replaces the connection rather than performing an SDP rollback. The old
                // local offer and its channel are retired with it, and OnPeerClosed fires if that
                // state was announced.
                state = RecreatePeerLocked(state);
                lockedState.Gate.Release();
                lockedState = state;
            }

            var remote = new RTCSessionDescriptionInit
            {
                type = RTCSdpType.offer,
                sdp = sdp.Sdp,
            };
            // A rejected description reports an error but leaves the peer tracked and sends no
            // answer.
            var setResult = state.Pc.setRemoteDescription(remote);
            if (setResult != SetDescriptionResultEnum.OK)
            {
                RaiseError(from, $"setRemoteDescription(offer) rejected: {setResult}", null);
                return;
            }

            // This must follow setRemoteDescription. HandleCandidateAsync queues only while
            // remoteDescription is null, so after this flush new candidates go straight to the
            // connection.
            FlushPendingCandidates(state);

            var answer = state.Pc.createAnswer();
            await state.Pc.setLocalDescription(answer).ConfigureAwait(false);
            await _signaling.SendAnswer(
                from,
                new SessionDescription("answer", answer.sdp),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            RaiseError(from, "Failed to handle offer", ex);
        }
        finally
        {
            lockedState.Gate.Release();
        }
    }

    private void HandleAnswer(string from, SessionDescription sdp)
    {
        _logger.LogDebug("Received answer from {Peer}.", from);
        _ = HandleAnswerAsync(from, sdp);
    }

    private async Task HandleAnswerAsync(string from, SessionDescription sdp)
    {
        // An answer for an untracked peer is dropped. Answers never create a peer.
        if (!_peers.TryGetValue(from, out var state))
        {
            return;
        }

        await state.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (state.Disposed)
            {
                return;
            }

            var remote = new RTCSessionDescriptionInit
            {
                type = RTCSdpType.answer,
                sdp = sdp.Sdp,
            };
            var setResult = state.Pc.setRemoteDescription(remote);
            if (setResult != SetDescriptionResultEnum.OK)
            {
                RaiseError(from, $"setRemoteDescription(answer) rejected: {setResult}", null);
                return;
            }

            FlushPendingCandidates(state);
        }
        catch (Exception ex)
        {
            RaiseError(from, "Failed to handle answer", ex);
        }
        finally
        {
            state.Gate.Release();
        }
    }

    private void HandleCandidate(string from, IceCandidate candidate)
    {
        if (_closed)
        {
            return;
        }

        _ = HandleCandidateAsync(from, candidate);
    }

    private async Task HandleCandidateAsync(string from, IceCandidate candidate)
    {
        PeerState state;
        try
        {
            // A candidate arriving before the offer creates the peer entry, so it can be queued
            // until a remote description exists.
            state = await GetOrCreatePeerAsync(from).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            RaiseError(from, "Failed to create peer connection for ICE candidate", ex);
            return;
        }

        // The null check and the enqueue are atomic with the list swap in FlushPendingCandidates.
        // A candidate therefore cannot fall between the check and the flush.
        lock (state.CandidateLock)
        {
            if (state.Pc.remoteDescription is null)
            {
                state.PendingCandidates.Add(candidate);
                return;
            }
        }

        AddIceCandidate(state, candidate);
    }

    private void FlushPendingCandidates(PeerState state)
    {
        List<IceCandidate> pending;
        lock (state.CandidateLock)
        {
            if (state.PendingCandidates.Count == 0)
            {
                return;
            }

            // The list is swapped out under the lock and applied outside it, so addIceCandidate
            // never runs while CandidateLock is held.
            pending = state.PendingCandidates;
            state.PendingCandidates = new List<IceCandidate>();
        }

        foreach (var candidate in pending)
        {
            AddIceCandidate(state, candidate);
        }
    }

    private void RelayLocalCandidate(string peerId, RTCIceCandidate? iceCandidate)
    {
        if (_closed || iceCandidate is null)
        {
            return;
        }

        _ = _signaling.SendCandidate(
            peerId,
            new IceCandidate(
                PrefixIceCandidate(iceCandidate.candidate),
                iceCandidate.sdpMid,
                iceCandidate.sdpMLineIndex,
                iceCandidate.usernameFragment),
            CancellationToken.None);
    }

    /// <summary>
    /// Adds the "candidate:" attribute prefix when it is missing. Null, empty and already-prefixed
    /// strings pass through unchanged.
    /// </summary>
    private static string PrefixIceCandidate(string candidate)
        => !string.IsNullOrEmpty(candidate)
            && !candidate.StartsWith("candidate:", StringComparison.Ordinal)
                ? $"candidate:{candidate}"
                : candidate;

    private void AddIceCandidate(PeerState state, IceCandidate candidate)
    {
        try
        {
            // A missing sdpMLineIndex becomes 0.
            var init = new RTCIceCandidateInit
            {
                candidate = candidate.Candidate,
                sdpMid = candidate.SdpMid,
                sdpMLineIndex = (ushort)(candidate.SdpMLineIndex ?? 0),
                usernameFragment = candidate.UsernameFragment,
            };
            state.Pc.addIceCandidate(init);
        }
        catch (Exception ex)
        {
            // A candidate racing a replaced pc's rolled-back description is
            // harmless (WebRTC glare). Anything else is a real failure.
            if (!state.IgnoreOffer)
            {
                RaiseError(state.DeviceId, "Failed to add ICE candidate", ex);
            }
        }
    }

    // ── Peer connection management ──────────────────────────────────

    private async Task<PeerState> GetOrCreatePeerAsync(string peerId)
    {
        // Check-then-create is not atomic. Concurrent callers may each build a connection, and
        // TryAdd below picks the winner.
        if (_peers.TryGetValue(peerId, out var existing))
        {
            return existing;
        }

        var state = await CreatePeerAsync(peerId).ConfigureAwait(false);
        // The loser never enters _peers, so its own state callbacks hit a failed value-matched
        // TryRemove and raise nothing.
        if (!_peers.TryAdd(peerId, state))
        {
            // Lost a concurrent create race; discard this one.
            TeardownPeerState(state);
            return _peers[peerId];
        }

        return state;
    }

    private async Task<PeerState> CreatePeerAsync(string peerId)
    {
        var polite = IsPolite(peerId);
        var configuration = new RTCConfiguration
        {
            iceServers = BuildRtcIceServers(),
            X_ICEIncludeAllInterfaceAddresses = true,
        };

        var pc = new RTCPeerConnection(configuration);
        var state = new PeerState(peerId, polite, pc);

        // The initiator creates the channel before any offer, so the offer's SDP carries the
        // data-channel section. The answerer learns of the channel through ondatachannel.
        if (_role == TunnelPeerRole.DataChannelInitiator)
        {
            var channel = await pc.createDataChannel(
                DataChannelLabel,
                new RTCDataChannelInit { ordered = true }).ConfigureAwait(false);
            WireChannel(state, channel);
        }

        // Registered in both roles. WireChannel makes whichever channel arrives last the current
        // one.
        pc.ondatachannel += channel => WireChannel(state, channel);

        pc.onicecandidate += iceCandidate => RelayLocalCandidate(peerId, iceCandidate);

        pc.onconnectionstatechange += connectionState =>
        {
            _logger.LogDebug("Peer {Peer} connection state -> {State}.", peerId, connectionState);
            // Failure and disconnection both evict the peer; only failure is reported through
            // OnError.
            if (connectionState == RTCPeerConnectionState.failed)
            {
                RaiseError(peerId, "Peer connection failed", null);
                TeardownPeer(state);
            }
            else if (connectionState is RTCPeerConnectionState.closed or RTCPeerConnectionState.disconnected)
            {
                TeardownPeer(state);
            }
        };

        return state;
    }

    /// <summary>
    /// Replaces a stale/mid-negotiation peer with a fresh neutral connection,
    /// retiring the old state's handlers, channel callbacks, and native
    /// resources. The fresh gate is returned held, so the caller's
    /// <c>finally Release</c> releases exactly the replacement.
    /// </summary>
    private PeerState RecreatePeerLocked(PeerState old)
    {
        var peerId = old.DeviceId;
        var configuration = new RTCConfiguration
        {
            iceServers = BuildRtcIceServers(),
            X_ICEIncludeAllInterfaceAddresses = true,
        };
        var pc = new RTCPeerConnection(configuration);
        var fresh = new PeerState(peerId, old.Polite, pc);
        // A fresh SemaphoreSlim(1, 1) is unshared, so Wait(0) takes it before any of the pc's
        // callbacks are wired.
        if (!fresh.Gate.Wait(0))
        {
            throw new InvalidOperationException("A newly created peer gate was unexpectedly unavailable.");
        }

        // The replacement never creates its own data channel, even in the initiator role. It only
        // accepts the remote's channel.
        pc.ondatachannel += channel => WireChannel(fresh, channel);
        pc.onicecandidate += iceCandidate => RelayLocalCandidate(peerId, iceCandidate);
        pc.onconnectionstatechange += connectionState =>
        {
            if (connectionState == RTCPeerConnectionState.failed)
            {
                RaiseError(peerId, "Peer connection failed", null);
                TeardownPeer(fresh);
            }
            else if (connectionState is RTCPeerConnectionState.closed or RTCPeerConnectionState.disconnected)
            {
                TeardownPeer(fresh);
            }
        };

        // Install the replacement before retiring the old state, so its
        // value-matched removal cannot evict the fresh entry.
        _peers[peerId] = fresh;
        RetirePeer(old);
        return fresh;
    }

    /// <summary>
    /// Builds the native RTCIceServer list: server-supplied ICE configs when
    /// present (URLs + per-server TURN credentials), else the neutral
    /// constructor-injected STUN list with no credentials.
    /// </summary>
    private List<RTCIceServer> BuildRtcIceServers()
    {
        // Read once, so a concurrent UpdateIceServers cannot mix two lists into one configuration.
        // Existing connections keep their configuration.
        var iceServers = Volatile.Read(ref _iceServers);
        if (iceServers is null)
        {
            // Only a null list falls back to STUN; an empty list yields no ICE servers.
            return _stunServers.Select(url => new RTCIceServer { urls = url }).ToList();
        }

        // Produces one native entry per URL, each repeating its server's credentials. For example,
        // a server with two URLs gives two entries that share one username and credential.
        return iceServers
            .SelectMany(s => s.Urls.Select(url => new RTCIceServer
            {
                urls = url,
                username = s.Username,
                credential = s.Credential,
            }))
            .ToList();
    }

    private void WireChannel(PeerState state, RTCDataChannel channel)
    {
        // A later channel replaces an earlier one. The onclose check below stops a replaced
        // channel's close from evicting the peer.
        state.Channel = channel;

        channel.onopen += () => AnnounceChannelOpen(state);

        channel.onmessage += (_, _, data) =>
        {
            // Data can arrive before onopen fires. Announcing here keeps OnPeerConnected ahead of
            // the first OnPeerData, and data for a closed peer is dropped.
            if (!AnnounceChannelOpen(state))
            {
                return;
            }

            try
            {
                if (data is null)
                {
                    throw new FormatException("Data-channel fragment was empty.");
                }

                // Returns null until every fragment of a message has arrived.
                var message = state.MessageReassembler.Accept(data.AsSpan());
                if (message is not null)
                {
                    OnPeerData?.Invoke(state.DeviceId, message);
                }
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException)
            {
                // Matching is by exception type, so a FormatException or InvalidOperationException
                // thrown by an OnPeerData handler also evicts the peer.
                RaiseError(state.DeviceId, "Peer sent an invalid data-channel fragment", ex);
                TeardownPeer(state);
            }
        };

        channel.onclose += () =>
        {
            if (ReferenceEquals(state.Channel, channel))
            {
                state.Channel = null;
                TeardownPeer(state);
            }
        };

        // A channel that is already open when wired will not raise onopen, so it is announced
        // here.
        if (channel.readyState == RTCDataChannelState.open || channel.IsOpened)
        {
            AnnounceChannelOpen(state);
        }
    }

    private bool AnnounceChannelOpen(PeerState state)
    {
        // The lock is held while OnPeerConnected runs. Monitor is re-entrant, so a handler that
        // closes the peer on this thread reaches RetirePeer, which sets Closed and raises
        // OnPeerClosed before this method returns.
        lock (state.AnnouncementGate)
        {
            if (state.Disposed || state.AnnouncementState == AnnouncementStateClosed)
            {
                return false;
            }

            // Repeated calls from onopen, onmessage and WireChannel announce only once.
            if (state.AnnouncementState == AnnouncementStateAnnounced)
            {
                return true;
            }

            state.AnnouncementState = AnnouncementStateAnnouncing;
            try
            {
                _logger.LogDebug("Data channel to {Peer} opened.", state.DeviceId);
                OnPeerConnected?.Invoke(
                    state.DeviceId,
                    new PeerChannel(
                        state.DeviceId,
                        data => SendOnChannel(state, data),
                        () => TeardownPeer(state)));
            }
            finally
            {
                // Publish only after the user handler returns or throws.
                if (state.AnnouncementState == AnnouncementStateAnnouncing)
                {
                    // Skipped if a re-entrant close already set Closed. If the handler throws, the
                    // peer is still marked Announced and the exception propagates.
                    Volatile.Write(ref state.AnnouncementState, AnnouncementStateAnnounced);
                }
            }

            return !state.Disposed && state.AnnouncementState == AnnouncementStateAnnounced;
        }
    }

    private void SendOnChannel(PeerState state, byte[] data)
    {
        try
        {
            // SendGate serializes senders, so each message gets a unique id and its fragments
            // never interleave with another message's.
            lock (state.SendGate)
            {
                var channel = state.Channel;
                if (state.Disposed || channel is null
                    || (channel.readyState != RTCDataChannelState.open && !channel.IsOpened))
                {
                    return;
                }

                // Ids run from 1 to uint.MaxValue and then wrap to 1, never using 0.
                state.SendMessageId = state.SendMessageId == uint.MaxValue
                    ? 1u
                    : state.SendMessageId + 1u;
                foreach (var fragment in DataChannelMessageFraming.Fragment(
                    state.SendMessageId,
                    data.AsSpan()))
                {
                    channel.send(fragment, 0, -1);
                }
            }
        }
        catch (Exception ex)
        {
            // Any send failure evicts the peer.
            RaiseError(state.DeviceId, "Failed to send to peer", ex);
            TeardownPeer(state);
        }
    }

    // A tombstoned state can still have a native pc or a late-opened channel:
    // it is dead for both send and receive.
    private static bool HasOpenDataChannel(PeerState state)
    {
        var channel = state.Channel;
        // A completed announcement is required, so a tombstoned or still-announcing state counts
        // as closed even if its native channel is open.
        return Volatile.Read(ref state.AnnouncementState) == AnnouncementStateAnnounced
            && channel is not null
            && (channel.readyState == RTCDataChannelState.open || channel.IsOpened);
    }

    private void TeardownPeer(string peerId)
    {
        if (_peers.TryGetValue(peerId, out var state))
        {
            TeardownPeer(state);
        }
    }

    private void TeardownPeer(PeerState state)
    {
        // Value-matched removal: only the caller that removes this exact instance retires it.
        // Callbacks from a replaced state cannot evict its successor, and duplicate teardowns
        // return here.
        if (!_peers.TryRemove(new KeyValuePair<string, PeerState>(state.DeviceId, state)))
        {
            return;
        }

        RetirePeer(state);
    }

    private void RetirePeer(PeerState state)
    {
        bool notifyClosed;
        lock (state.AnnouncementGate)
        {
            // A peer whose open announcement has started or completed is
            // reported closed at this eviction boundary.
            notifyClosed = state.AnnouncementState is AnnouncementStateAnnouncing or AnnouncementStateAnnounced;
            // Disposed and Closed are set under the gate. A concurrent AnnounceChannelOpen either
            // finished first, and is reported, or sees the peer closed.
            state.Disposed = true;
            Volatile.Write(ref state.AnnouncementState, AnnouncementStateClosed);
        }

        TeardownPeerState(state);

        if (notifyClosed)
        {
            // Raised after the native connection is closed, outside the gate.
            OnPeerClosed?.Invoke(state.DeviceId);
        }
    }

    // Native-resource disposal without a removal/announcement: shared by the
    // lost-create-race path (its callbacks never registered, so closing it
    // announces nothing) and RetirePeer.
    private static void TeardownPeerState(PeerState state)
    {
        // Raises no events; callers decide whether OnPeerClosed applies.
        state.Disposed = true;
        state.MessageReassembler.Dispose();
        try
        {
            state.Channel?.close();
        }
        catch
        {
            // Best-effort teardown.
        }

        try
        {
            state.Pc.close();
        }
        catch
        {
            // Best-effort teardown.
        }
    }

    private void HandleSignalingClosed(SignalingClosed _)
    {
        if (_closed)
        {
            return;
        }

        // Signaling is only needed for native SDP negotiation. Once a DTLS/SCTP
        // channel is open, losing signaling must not close its traffic.
        // A peer still negotiating remains unavailable without its ICE path.
        foreach (var (peerId, state) in _peers.ToArray())
        {
            TeardownNegotiatingPeer(peerId, state);
        }
    }

    private void TeardownNegotiatingPeer(string peerId, PeerState state)
    {
        // Atomically claim the pre-announcement state. A peer whose announcement
        // has already started is left in place.
        lock (state.AnnouncementGate)
        {
            // Removal happens under the gate, so no announcement can start between the check and
            // the removal. A peer removed here never raises OnPeerClosed.
            if (state.AnnouncementState != AnnouncementStateNotAnnounced
                || !_peers.TryRemove(new KeyValuePair<string, PeerState>(peerId, state)))
            {
                return;
            }

            state.Disposed = true;
            Volatile.Write(ref state.AnnouncementState, AnnouncementStateClosed);
        }

        TeardownPeerState(state);
    }

    private void RaiseError(string peerId, string message, Exception? ex)
    {
        _logger.LogDebug(ex, "Tunnel peer {Peer}: {Message}.", peerId, message);
        // A null exception marks a non-exceptional failure, such as a rejected description or a
        // failed connection.
        OnError?.Invoke($"{peerId}: {message}", ex);
    }

    /// <summary>Per-peer negotiation state.</summary>
    private sealed class PeerState
    {
        public PeerState(string deviceId, bool polite, RTCPeerConnection pc)
        {
            DeviceId = deviceId;
            Polite = polite;
            Pc = pc;
        }

        public string DeviceId { get; }
        public bool Polite { get; }
        public RTCPeerConnection Pc { get; }
        public RTCDataChannel? Channel { get; set; }
        /// <summary>
        /// Serializes negotiation steps for one peer: offers, answers and remote descriptions.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public object SendGate { get; } = new();
        /// <summary>
        /// Starts at 0, so the first framed message uses id 1.
        /// </summary>
        public uint SendMessageId { get; set; }
        public DataChannelMessageFraming.Reassembler MessageReassembler { get; } = new();
        public object AnnouncementGate { get; } = new();
        /// <summary>
        /// Declared as a field rather than a property so Volatile.Read and Volatile.Write can take
        /// it by ref.
        /// </summary>
        public int AnnouncementState;
        public readonly object CandidateLock = new();
        /// <summary>
        /// Replaced, not cleared, on flush; accessed only under CandidateLock.
        /// </summary>
        public List<IceCandidate> PendingCandidates { get; set; } = new();
        public bool MakingOffer { get; set; }
        public bool IgnoreOffer { get; set; }
        public volatile bool Disposed;
    }
}
