/*
 * Runs one sidecar process over a single stream: invocations are registered by id, and a
 * background pump reads frames and routes each to the invocation it names. StartReceiveLoop ties
 * that pump to the current Stream and Generation. RouteAsync queues a frame on its invocation's
 * inbox and copies it to the owning session's observer channel, broadcasts id-less frames to every
 * observer, and hands broker requests to the capability broker or native-service dispatcher on a
 * separate task, writing the answer back. WriteGate serializes every frame written to the stream.
 * Account and grant eviction sets block new registrations and outbound writes, and also cancel
 * matching invocations. TryEnd tears down the connection and the process under StartGate, and
 * frees the gates and endpoint only after the exit is confirmed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Broker;

namespace Dramenex.ExtensionHost;

// Owns one resident sidecar: its process, its connection, and every invocation
// multiplexed on that one connection. A crash or disconnect fails every pending
// invocation at once, and anything still unfinished is distrusted rather than
// resumed (the sidecar kills its own running pieces on disconnect, so nothing
// responds). A subscription counts as work for exactly as long as it is running.
internal sealed class ProcessSlot
{
    /// <summary>
    /// Inbox capacity each invocation gets when Register is not given its own bound; InboxBound
    /// starts at this value.
    /// </summary>
    public const int DefaultInboxBound = 16;

    // The stable `Denial` wire codes for the failures the dispatcher fabricates; they
    // are what the AOT host reads instead of parsing the prose above them.
    public const string UnknownInvocation = "unknown_invocation";
    /// <summary>
    /// Used three ways: as the Denial code sent to the sidecar, as the audit code in RouteAsync,
    /// and as the prefix of WriteIfLiveAsync's exception message, "stale_generation:&lt;id&gt;".
    /// </summary>
    public const string StaleGeneration = "stale_generation";
    /// <summary>
    /// Register throws with this code, a colon and the id when a live invocation already holds that
    /// id.
    /// </summary>
    public const string DuplicateRequest = "duplicate-request-id";
    public const string Backpressure = "backpressure";
    /// <summary>
    /// Used both as the error Code in the frame FailAll writes to each invocation and as the reason
    /// passed to FailAll when the pump or connection ends.
    /// </summary>
    public const string Closed = "sidecar closed";

    /// <summary>
    /// Plain account ids compared ordinally, so ids that differ only in case are separate entries.
    /// </summary>
    private readonly HashSet<string> _evictedAccounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys come from GrantKey. IsGrantEvicted also looks up the key built with a null digest, so
    /// an entry stored under that key blocks every digest of the package.
    /// </summary>
    private readonly HashSet<string> _evictedGrants = new(StringComparer.Ordinal);
    /// <summary>
    /// Terminal entries can stay here, kept by MarkTerminalKeepRegistered, until Forget, a terminal
    /// frame in RouteAsync, or FailAll removes them. Register overwrites an id only when its
    /// current entry is terminal.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectionInvocation> _invocations = new(StringComparer.Ordinal);
    /// <summary>
    /// One bounded channel per session with capacity 64 and DropOldest, so a slow reader loses its
    /// oldest messages and the receive loop never waits on it.
    /// </summary>
    private readonly ConcurrentDictionary<ExtensionHostSession, Channel<HostMessage>> _observers = new();
    /// <summary>
    /// Local audit trail of "code:operation:id" strings. It is locked on itself and copied out by
    /// Audits.
    /// </summary>
    private readonly List<string> _audits = new();
    /// <summary>
    /// Serializes Register and every read or write of the three receive-loop fields below.
    /// DisposeConnection also increments Generation under it.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveLoop;
    private Stream? _receiveStream;
    /// <summary>
    /// The Generation value a pump was started under. OwnsReceiveLoop compares it, together with
    /// _receiveStream, to decide whether a running pump is still the current one.
    /// </summary>
    private int _receiveGeneration;
    /// <summary>
    /// Set by TryEnd and never cleared. It is volatile so IsEnding and ThrowIfEnding see it from
    /// other threads without a lock.
    /// </summary>
    private volatile bool _ending;
    private readonly CancellationTokenSource _endingCts = new();
    /// <summary>
    /// Stays 0 until ReleaseResources swaps it to 1. TryEnd returns true at once after that.
    /// </summary>
    private int _released;

    public ProcessSlot(PackageKey package)
    {
        Package = package;
        // Single-permit semaphore. Every frame written to Stream takes it, so frames from
        // concurrent invocations, cancels and broker answers never interleave on the wire.
        WriteGate = new SemaphoreSlim(1, 1);
        // TryEnd holds this for the whole teardown of connection and process.
        StartGate = new SemaphoreSlim(1, 1);
        LastUsedUtc = DateTimeOffset.UtcNow;
        InboxBound = DefaultInboxBound;
        // Native-service requests go to this shared instance until a caller assigns another
        // dispatcher.
        NativeServiceDispatcher = DenyAllNativeServiceBrokerDispatcher.Instance;
        // 2097152 bytes (2 MiB) is the frame limit passed to every HostProtocol read and write on
        // this slot.
        MaxFrame = 2097152;
    }

    public PackageKey Package { get; }
    public SemaphoreSlim WriteGate { get; }
    public SemaphoreSlim StartGate { get; }
    public Process? Process { get; set; }
    // Who the process is, taken the instant it spawns. Without it a slot that failed
    // to finish starting is a dead socket on a process nobody reaped.
    public SidecarProcessIdentity? Identity { get; set; }
    // Set when the operating system would not confirm an exit. The slot stays put:
    // believing an exit that did not happen is how resident work got dispatched at
    // a socket no sidecar was listening on.
    public string? EndFailure { get; private set; }
    /// <summary>
    /// The stream writers use and the pump reads. Replacing it makes OwnsReceiveLoop false for the
    /// old pump, which then exits without failing any invocation.
    /// </summary>
    public Stream? Stream { get; set; }
    public SidecarTransportEndpoint? Endpoint { get; set; }
    public string? Token { get; set; }
    public DateTimeOffset LastUsedUtc { get; set; }
    /// <summary>
    /// Stamped into each invocation by Register. WriteIfLiveAsync, RouteAsync and
    /// DispatchBrokerAsync reject an invocation whose stamp no longer equals this value.
    /// </summary>
    public int Generation { get; private set; }
    public int InboxBound { get; set; }
    public IExtensionCapabilityBroker? Broker { get; set; }
    public INativeServiceBrokerDispatcher NativeServiceDispatcher { get; set; }
    public IBrokerAuditSink? Audit { get; set; }
    public int MaxFrame { get; set; }
    /// <summary>
    /// Awaited before WriteIfLiveAsync takes WriteGate, so the hook runs for each invocation
    /// without holding the write lock.
    /// </summary>
    public Func<ConnectionInvocation, Task>? BeforeOutboundWrite { get; set; }
    /// <summary>
    /// Returns a copy made under the list's lock, so callers can enumerate it while new audits are
    /// being recorded.
    /// </summary>
    public IReadOnlyList<string> Audits { get { lock (_audits) return [.. _audits]; } }

    /// <summary>
    /// Counts only non-terminal entries. Terminal ones kept registered are included in
    /// RegisteredInvocations but not here.
    /// </summary>
    public int ActiveInvocationCount => _invocations.Count(pair => !pair.Value.Terminal);
    public int AttachedSessions => _observers.Count;
    public int RegisteredInvocations => _invocations.Count;
    /// <summary>
    /// True only when the process has not exited, a stream is attached, and a pump is running on
    /// that same stream object; a pump left over from a replaced stream does not count.
    /// </summary>
    public bool IsReady => Process is { HasExited: false } && Stream is not null && _receiveLoop is { IsCompleted: false } && ReferenceEquals(_receiveStream, Stream);

    public void Attach(ExtensionHostSession session)
    {
        // TryAdd keeps any existing channel, so attaching the same session twice keeps its queued
        // messages.
        _observers.TryAdd(session, Channel.CreateBounded<HostMessage>(new BoundedChannelOptions(capacity: 64)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false,
            SingleWriter = false
        }));
    }

    /// <summary>
    /// Only removes the channel from the map. Its writer is not completed here, so messages already
    /// queued remain readable.
    /// </summary>
    public void Detach(ExtensionHostSession session) => _observers.TryRemove(session, out _);

    public ChannelReader<HostMessage> Observer(ExtensionHostSession session)
    {
        // GetOrAdd creates a channel with the same options when the session never attached, so
        // asking for the reader also attaches the session.
        return _observers.GetOrAdd(session, _ => Channel.CreateBounded<HostMessage>(new BoundedChannelOptions(capacity: 64)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false,
            SingleWriter = false
        })).Reader;
    }

    public bool IsEvicted(string accountId)
    {
        lock (_evictedAccounts) return _evictedAccounts.Contains(accountId);
    }

    public bool IsGrantEvicted(string accountId, string packageId, string? digest)
    {
        lock (_evictedGrants)
        {
            // Matches the exact account/package/digest key or, for a non-blank packageId, the
            // package key built with a null digest. Example: if the digest-less key for ("a","p")
            // is present, a call with ("a","p","d1") returns true.
            return _evictedGrants.Contains(GrantKey(accountId, packageId, digest))
                || (!string.IsNullOrWhiteSpace(packageId) && _evictedGrants.Contains(GrantKey(accountId, packageId, null)));
        }
    }

    public void EvictAccount(string accountId)
    {
        // The account is recorded before the sweep, so a Register that runs after the add throws
        // instead of slipping past the cancel.
        lock (_evictedAccounts) _evictedAccounts.Add(accountId);
        CancelMatching(accountId, null, null);
    }

    /// <summary>
    /// Only lifts the block. Invocations already cancelled by the eviction stay cancelled.
    /// </summary>
    public void AdmitAccount(string accountId)
    {
        lock (_evictedAccounts) _evictedAccounts.Remove(accountId);
    }

    public void EvictPackageGrant(string accountId, string packageId, string digest)
    {
        lock (_evictedGrants) _evictedGrants.Add(GrantKey(accountId, packageId, digest));
        // Passing both packageId and digest narrows the sweep to this account's invocations with
        // that package and digest.
        CancelMatching(accountId, packageId, digest);
    }

    public void AdmitPackageGrant(string accountId, string packageId, string digest)
    {
        // Removes only the exact key. A digest-less entry for the same package, if present, still
        // blocks.
        lock (_evictedGrants) _evictedGrants.Remove(GrantKey(accountId, packageId, digest));
    }

    public void ThrowIfBlocked(string accountId, string packageId, string? digest)
    {
        // Account eviction is checked first, so an evicted account reports Evicted even when one
        // of its grants is also revoked.
        if (IsEvicted(accountId)) throw InvokeContextIdentity.Evicted(accountId);
        if (IsGrantEvicted(accountId, packageId, digest)) throw InvokeContextIdentity.GrantRevoked(accountId, packageId, digest);
    }

    public ConnectionInvocation Register(
        string id,
        string account,
        string session,
        InvokeContextMessage identity,
        CapabilityBundle bundle,
        ExtensionHostSession owner,
        int? inboxBound = null)
    {
        // The block check, duplicate check and insert run under _gate, so two Register calls for
        // one id cannot both pass the duplicate test.
        lock (_gate)
        {
            // When the identity names no extension, the grant check falls back to the slot's own
            // package id.
            ThrowIfBlocked(account, identity.ExtensionId ?? Package.Id, identity.PackageDigest);
            // An existing terminal entry does not count as a duplicate and is replaced below, so
            // an id can be reused once its earlier invocation has finished.
            if (_invocations.TryGetValue(id, out var existing) && !existing.Terminal)
            {
                throw new InvalidOperationException($"{ProcessSlot.DuplicateRequest}:{id}");
            }

            // Captures the current Generation. A later bump makes this invocation stale for
            // outbound writes, frame routing and broker requests.
            var invocation = new ConnectionInvocation(id, account, session, identity, bundle, Generation, inboxBound ?? InboxBound, owner);
            _invocations[id] = invocation;
            return invocation;
        }
    }

    public bool TryGet(string id, out ConnectionInvocation? invocation)
    {
        // May return an invocation that is already terminal but still registered.
        return _invocations.TryGetValue(id, out invocation);
    }

    public void Forget(string id)
    {
        // Removal comes first, so RouteAsync no longer finds the id and audits any later frame for
        // it as "late-or-unknown".
        if (_invocations.TryRemove(id, out var invocation))
        {
            invocation.TryComplete("forgotten");
        }
    }

    public void MarkTerminalKeepRegistered(string id, string reason)
    {
        // Completes without removing, so a later frame is audited as "late-terminal", and Register
        // may reuse the id.
        if (_invocations.TryGetValue(id, out var invocation))
        {
            invocation.TryComplete(reason);
        }
    }

    public async Task CancelInvocationAsync(string id, CancellationToken ct)
    {
        // Terminal invocations are skipped here. SendCancelAsync adds its own gate through
        // TryMarkCancelSent.
        if (_invocations.TryGetValue(id, out var invocation) && !invocation.Terminal)
        {
            await SendCancelAsync(invocation, "cancelled", ct);
        }
    }

    public void CancelMatching(string accountId, string? packageId, string? digest)
    {
        // A null or blank packageId or digest acts as a wildcard. Example: ("a", null, null)
        // matches every invocation of account a; ("a","p","d") matches only those whose package,
        // or Package.Id when the invocation has none, is p and whose digest is d.
        foreach (var invocation in _invocations.Values)
        {
            if (!string.Equals(invocation.Account, accountId, StringComparison.Ordinal)) continue;
            if (!string.IsNullOrWhiteSpace(packageId) && !string.Equals(invocation.PackageId ?? Package.Id, packageId, StringComparison.Ordinal)) continue;
            if (!string.IsNullOrWhiteSpace(digest) && !string.Equals(invocation.Digest, digest, StringComparison.Ordinal)) continue;

            // Not awaited and given CancellationToken.None, so eviction returns without waiting on
            // WriteGate. Exceptions from the discarded task go unobserved.
            _ = SendCancelAsync(invocation, "revoked", CancellationToken.None);
        }
    }

    // Incompatible identity evidence invalidates the current generation before its
    // first use. Already-written invocations keep their original generation and can
    // still receive their matching terminal result; new invocations get a new one.
    public void BumpGeneration()
    {
        // The running pump keeps its old _receiveGeneration, so the next StartReceiveLoop call
        // sees a mismatch and replaces it.
        Generation++;
    }

    public async Task WriteIfLiveAsync(ConnectionInvocation invocation, HostMessage message, CancellationToken ct)
    {
        // Runs before WriteGate is taken, so a slow hook delays only this invocation, not other
        // writers.
        if (BeforeOutboundWrite is not null) await BeforeOutboundWrite(invocation).ConfigureAwait(false);
        await WriteGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked after the lock is taken, so an eviction recorded while this write waited on
            // WriteGate still stops it.
            ThrowIfBlocked(invocation.Account, invocation.PackageId ?? Package.Id, invocation.Digest);
            if (invocation.Terminal || invocation.CancelSent)
            {
                if (IsEvicted(invocation.Account)) throw InvokeContextIdentity.Evicted(invocation.Account);
                if (IsGrantEvicted(invocation.Account, invocation.PackageId ?? Package.Id, invocation.Digest))
                    throw InvokeContextIdentity.GrantRevoked(invocation.Account, invocation.PackageId, invocation.Digest);
                // Falls back to the terminal reason, or to "cancelled" when only a cancel was
                // sent.
                throw new OperationCanceledException(invocation.TerminalReason ?? "cancelled");
            }
            // The invocation was registered under an older Generation, so it is rejected rather
            // than written to a connection that was never told about it.
            if (invocation.Generation != Generation) throw new InvalidOperationException($"{ProcessSlot.StaleGeneration}:{invocation.Id}");
            var stream = Stream ?? throw new InvalidOperationException("sidecar not connected");
            // Set under WriteGate and before the write. SendCancelAsync reads it under the same
            // gate to choose between sending a cancel frame and completing locally.
            invocation.OutboundSent = true;
            await HostProtocol.WriteAsync(stream, message, MaxFrame, ct).ConfigureAwait(false);
        }
        finally
        {
            WriteGate.Release();
        }
    }

    public void StartReceiveLoop()
    {
        var stream = Stream ?? throw new InvalidOperationException("sidecar not connected");
        Task? previous;
        CancellationTokenSource? previousCts;
        Stream? previousStream;
        lock (_gate)
        {
            // Returns early when a pump is already running on this stream and generation, so
            // repeated calls are harmless.
            if (_receiveLoop is { IsCompleted: false }
                && ReferenceEquals(_receiveStream, stream)
                && _receiveGeneration == Generation)
            {
                return;
            }
            // The old pump is detached under _gate but stopped outside it. The old pump's
            // OwnsReceiveLoop takes _gate, so waiting while holding it would stall until the
            // 10-second timeout.
            previous = _receiveLoop;
            previousCts = _receiveCts;
            previousStream = _receiveStream;
            _receiveCts = null;
            _receiveLoop = null;
            _receiveStream = null;
        }

        // Passing the new stream as keep stops WaitForPump from disposing it when the old pump
        // read the same stream under an older generation.
        WaitForPump(previous, previousCts, previousStream, stream);
        var cts = new CancellationTokenSource();
        // Generation is captured after the wait. The recheck under the lock covers another caller
        // having started a pump in the meantime.
        var generation = Generation;
        lock (_gate)
        {
            if (_receiveLoop is { IsCompleted: false }
                && ReferenceEquals(_receiveStream, stream)
                && _receiveGeneration == Generation)
            {
                // Another caller won the race, so this unused token source is discarded.
                cts.Dispose();
                return;
            }
            _receiveCts = cts;
            _receiveStream = stream;
            _receiveGeneration = generation;
            // Started with CancellationToken.None so the task always runs; stopping goes through
            // cts, which the pump watches.
            _receiveLoop = Task.Run(() => ReceiveLoopAsync(stream, generation, cts.Token), CancellationToken.None);
        }
    }

    public void StopReceiveLoop(bool disposeStream = true)
    {
        Task? loop;
        CancellationTokenSource? cts;
        Stream? stream;
        lock (_gate)
        {
            loop = _receiveLoop;
            cts = _receiveCts;
            stream = _receiveStream;
        }
        // With disposeStream false, the pump's stream is passed as keep, so it is only cancelled
        // and not disposed.
        WaitForPump(loop, cts, stream, disposeStream ? null : stream);
        // Cancel only the low-level read loop after loss or sidecar end. Process and
        // dispatch tokens are independent. Clear only the slot's current stream.
        if (disposeStream)
        {
            // Disposes the slot's current Stream, which need not be the pump's stream. Failures
            // are swallowed so teardown continues.
            try { Stream?.Dispose(); } catch { }
        }
        lock (_gate)
        {
            // A pump started by another caller during the wait is left in place.
            if (_receiveLoop is not null && !_receiveLoop.IsCompleted) return;
            _receiveCts = null;
            _receiveLoop = null;
            _receiveStream = null;
        }
    }

    private static void WaitForPump(Task? loop, CancellationTokenSource? cts, Stream? stream, Stream? keep)
    {
        // Cancels first, then disposes the stream to unblock a pending read, then waits up to 10
        // seconds. Each step swallows its own exception so the next step still runs.
        try { cts?.Cancel(); } catch { }
        if (stream is not null && !ReferenceEquals(stream, keep)) { try { stream.Dispose(); } catch { } }
        if (loop is not null && !loop.IsCompleted) { try { loop.Wait(TimeSpan.FromSeconds(10)); } catch { } }
        cts?.Dispose();
    }

    // A sidecar vanished: nothing it owed will come. Every waiter gets a terminal
    // failure, which is the only honest answer to a conversation it can no longer finish.
    public void FailAll(string reason)
    {
        // Entries added by Register while this sweep runs may be cleared below without receiving
        // an error frame.
        foreach (var invocation in _invocations.Values)
        {
            // Only invocations completed by this call get the error frame, so an invocation that
            // was already terminal is not sent a second terminal message.
            if (invocation.TryComplete(reason))
                invocation.TryWrite(new HostMessage
                {
                    Type = "error", Id = invocation.Id, Code = ProcessSlot.Closed, Message = reason
                });
        }
        // After clearing, any late frame for these ids is audited as "late-or-unknown".
        _invocations.Clear();
        // Completing each writer ends every session's reader. The channels stay in the map until
        // Detach or DisposeConnection clears it.
        foreach (var observer in _observers.Values) observer.Writer.TryComplete();
    }

    /// <summary>
    /// Unlike WriteIfLiveAsync, this skips the eviction, terminal and generation checks. Broker
    /// answers use it, and it reads Stream before waiting for the gate.
    /// </summary>
    public async Task WriteAsync(HostMessage message, CancellationToken ct)
    {
        var stream = Stream ?? throw new InvalidOperationException("sidecar not connected");
        await WriteGate.WaitAsync(ct).ConfigureAwait(false);
        try { await HostProtocol.WriteAsync(stream, message, MaxFrame, ct).ConfigureAwait(false); }
        finally { WriteGate.Release(); }
    }

    /// <summary>
    /// Routes with dispatchInline true, so a broker request is fully answered before this call
    /// returns.
    /// </summary>
    public async Task InjectInboundAsync(HostMessage message, CancellationToken ct) => await RouteAsync(message, ct, true).ConfigureAwait(false);

    // Reads until the sidecar closes; every frame is demultiplexed to its
    // invocation, and everything unfinished fails together on the close.
    private async Task ReceiveLoopAsync(Stream stream, int generation, CancellationToken ct)
    {
        // Frames are routed one at a time, so frames for one invocation reach its inbox in wire
        // order; broker requests are moved to their own task so they do not hold up this order.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Dispose/Cancel and StopReceiveLoop may use different locks; 
                // never read a replacement stream attached without taking this ownership.
                if (!OwnsReceiveLoop(stream, generation)) break;
                HostMessage? message;
                try
                {
                    message = await HostProtocol.ReadAsync(stream, MaxFrame, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation requested through cts ends the pump without writing an audit
                    // entry.
                    return;
                }
                catch (Exception exception)
                {
                    // Any other read failure is recorded as a disconnect. The finally block still
                    // fails invocations if this pump owns the slot.
                    RecordAudit("disconnect", exception.Message);
                    return;
                }
                // A null message ends the loop normally.
                if (message is null) break;
                await RouteAsync(message, ct, false).ConfigureAwait(false);
            }
        }
        finally
        {
            // Only the owning pump fails invocations. A pump displaced by a new stream or
            // generation exits quietly, so it cannot fail invocations that belong to its
            // replacement.
            if (OwnsReceiveLoop(stream, generation)) FailAll(ProcessSlot.Closed);
        }
    }

    private bool OwnsReceiveLoop(Stream stream, int generation)
    {
        // All three must agree: the generation and stream recorded when this pump started, and the
        // slot's public Stream still being that same object.
        lock (_gate) return generation == _receiveGeneration && ReferenceEquals(_receiveStream, stream) && ReferenceEquals(Stream, stream);
    }

    private async Task RouteAsync(HostMessage message, CancellationToken ct, bool dispatchInline)
    {
        // Inline is runtime-test-only. Production host-broker dispatch remains off
        // the receive loop so no other invocation depends on this one's completion.
        if (message.Type == "broker-request")
        {
            if (dispatchInline)
            {
                await DispatchBrokerAsync(message, ct).ConfigureAwait(false);
            }
            else
            {
                // Uses CancellationToken.None, so stopping the pump does not stop a dispatch
                // already under way. Failures here are only audited.
                _ = Task.Run(async () =>
                {
                    try { await DispatchBrokerAsync(message, CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception exception) { RecordAudit("broker-dispatch-failed", exception.Message, message.Id); }
                }, CancellationToken.None);
            }
            return;
        }
        // Frames without an id, and health or handshake acknowledgements, belong to no invocation
        // and are broadcast to every observer.
        var reserved = string.IsNullOrWhiteSpace(message.Id) || message.Type is "health-ok" or "handshake-ack";
        if (reserved)
        {
            Observe(null, message);
            return;
        }
        if (!_invocations.TryGetValue(message.Id!, out var invocation))
        {
            RecordAudit("late-or-unknown", message.Type, message.Id);
            return;
        }
        // A frame for an invocation stamped with an older Generation is audited and dropped.
        if (invocation.Generation != Generation)
        {
            RecordAudit(ProcessSlot.StaleGeneration, message.Type, message.Id);
            return;
        }
        if (invocation.Terminal) { RecordAudit("late-terminal", message.Type, message.Id); return; }
        // A guest error gets the first broker denial this invocation recorded, so the host can see
        // which denial came before the failure.
        if (message.Type == "error" && message.Code == "guest") message.HostDenial = invocation.FirstBrokerDenial;
        // TryWrite fails when the inbox bound set in Register is full. The invocation is then
        // ended as backpressure, and its owner gets a synthetic error; the sidecar is not sent a
        // cancel.
        if (!invocation.TryWrite(message))
        {
            RecordAudit(ProcessSlot.Backpressure, message.Type, message.Id);
            invocation.TryComplete(ProcessSlot.Backpressure);
            Observe(invocation, new HostMessage { Type = "error", Id = invocation.Id, Code = ProcessSlot.Backpressure, Message = "invocation inbox full" });
            return;
        }
        Observe(invocation, message);
        // Example: a "tool-result" frame is queued and observed first, then the invocation is
        // completed, its broker HTTP streams are cancelled and its entry removed; a later "end"
        // with the same id is audited as "late-or-unknown".
        var terminal = message.Type is "end" or "error" or "handle-result"
            or "tool-result" or "contribution-result" or "component-ready" or "component-released";
        if (terminal)
        {
            invocation.TryComplete(message.Type);
            // HTTP streams are keyed by the identity's InvocationId when present, otherwise by the
            // slot's invocation id.
            if (Broker is ExtensionCapabilityBroker managed) managed.CancelHttpStreams(
                invocation.Account, invocation.PackageId, invocation.Digest, invocation.Identity.InvocationId ?? invocation.Id);
            _invocations.TryRemove(invocation.Id, out _);
        }
    }

    private async Task DispatchBrokerAsync(HostMessage request, CancellationToken ct)
    {
        // The null-forgiving operator only silences the compiler; the next line checks for null
        // and empty.
        var id = request.Id!;
        // An unknown, terminal or stale invocation is never evaluated.
        if (string.IsNullOrEmpty(id) || !_invocations.TryGetValue(id, out var invocation) || invocation.Terminal || invocation.Generation != Generation)
        {
            // The stale guard is the one Denial arises: a default-safe fabrication of the
            // wanted answer. Everything else this handler returns for an unknown or
            // terminal invocation is still its real answer.
            var denial = !string.IsNullOrEmpty(request.Id)
                && _invocations.TryGetValue(request.Id, out var stale)
                && stale.Generation != Generation
                    ? ProcessSlot.StaleGeneration
                    : ProcessSlot.UnknownInvocation;
            // Stale_generation is chosen only when the id is still registered under an older
            // generation. A missing id, an unknown id, or a terminal current-generation invocation
            // all get unknown_invocation.
            RecordAudit(denial, request.Operation, request.Id);
            // With no id there is no invocation to address, so nothing is written. A failed denial
            // write is only audited.
            if (!string.IsNullOrEmpty(request.Id)) try { await WriteAsync(HostMessage.BrokerResponse(request.Id, request.RequestId ?? "", BrokerResult.Denied(denial)), ct).ConfigureAwait(false); }
                catch (Exception exception) { RecordAudit("broker-deny-write-failed", exception.Message, request.Id); }
            return;
        }
        // Once a cancel has been sent, requests are denied "cancelled" without reaching the
        // broker.
        if (invocation.CancelSent)
        {
            await WriteAsync(HostMessage.BrokerResponse(id, request.RequestId ?? "", BrokerResult.Denied("cancelled")), ct).ConfigureAwait(false);
            return;
        }
        // With no broker configured, a new ExtensionCapabilityBroker is built for this one
        // request.
        var broker = Broker ?? new ExtensionCapabilityBroker();
        var identity = invocation.Identity;
        var bundle = invocation.Bundle;
        // The authority check runs only when both the extension id and the digest are present.
        if (!string.IsNullOrWhiteSpace(identity.ExtensionId) && !string.IsNullOrWhiteSpace(identity.PackageDigest) && !broker.IsAuthoritative(identity.ExtensionId!, identity.PackageDigest!))
        {
            RecordAudit("digest_not_active", request.Operation, id);
            await WriteAsync(HostMessage.BrokerResponse(id, request.RequestId ?? "", BrokerResult.Denied("digest_not_active")), ct).ConfigureAwait(false);
            return;
        }
        // Resource handles on the identity take precedence over those in the bundle.
        var execution = InvokeContextIdentity.ToExecution(identity, invocation.Account, invocation.Session, invocation.Id, identity.ResourceHandles ?? bundle.ResourceHandles);
        BrokerResult result;
        // Routing has three paths: the six http.* operations go to DispatchHttpStreamAsync with
        // the invocation's DispatchToken; operations the native-service protocol claims go to
        // DispatchNativeServiceAsync; everything else goes to the synchronous Evaluate. For
        // events.publish, Text becomes EventType and Payload becomes DataJson.
        try
        {
            // Native-service and HTTP methods own typed schemas and rights-first denial;
            // the generic evaluator must not parse them as ordinary filesystem/network ops.
            result = request.Operation is "http.start" or "http.status" or "http.read"
                 or "http.cancel" or "http.drop" or "http.response-headers"
                 ? await broker.DispatchHttpStreamAsync(new BrokerRequest
                 {
                     Operation = request.Operation, Bundle = bundle, Handle = request.Handle,
                     Value = request.Value ?? request.Payload, Digest = identity.PackageDigest, Budgets = identity.Budgets,
                     Execution = execution, Cancellation = invocation.DispatchToken
                 }).ConfigureAwait(false)
                 : NativeServiceBrokerProtocol.IsBrokerOperation(request.Operation)
                 ? await DispatchNativeServiceAsync(request, invocation, execution).ConfigureAwait(false)
                 : broker.Evaluate(new BrokerRequest
                 {
                     Operation = request.Operation ?? "", Bundle = bundle,
                     Url = request.Url, Method = request.Method, Handle = request.Handle,
                     Level = request.Level, Message = request.Text ?? request.Message, Key = request.Key,
                     Value = request.Value ?? request.Payload, Root = request.Root,
                     WatchId = request.WatchId ?? request.Key, Recursive = request.Recursive == true,
                     EventType = request.Operation == "events.publish" ? request.Text : null,
                     DataJson = request.Operation == "events.publish" ? request.Payload : null,
                     Digest = identity.PackageDigest, Budgets = identity.Budgets, Execution = execution
                 });
        }
        // Malformed request JSON is rejected without evaluating (and without arming its
        // budget). A caller cancellation for a broker request is final; unrelated dispatcher
        // failures still fail closed.
        catch (System.Text.Json.JsonException) { result = BrokerResult.Denied("schema_invalid"); }
        catch (OperationCanceledException) when (invocation.DispatchToken.IsCancellationRequested)
        {
            // Only a cancellation of this invocation's own DispatchToken maps to "cancelled".
            // Other OperationCanceledExceptions fall through to the general handler and become
            // "unsupported".
            result = BrokerResult.Denied("cancelled");
        }
        catch (Exception exception)
        {
            // For native-service failures only the fixed text "dispatcher failed" is audited, not
            // the exception message.
            var nativeService = NativeServiceBrokerProtocol.IsBrokerOperation(request.Operation);
            RecordAudit(nativeService ? "native-service-dispatch-failed" : "broker-evaluate-failed",
                nativeService ? "dispatcher failed" : exception.Message, id);
            result = BrokerResult.Denied("unsupported");
        }
        // A cancel or completion that happened while dispatch was awaited overrides whatever the
        // broker returned.
        if (invocation.CancelSent || invocation.Terminal)
        {
            result = BrokerResult.Denied("cancelled");
        }
        else if (!result.Allow)
        {
            // Recorded so that a later guest error in RouteAsync can carry this invocation's first
            // denial.
            invocation.RecordBrokerDenial(result.Code);
        }
        // When dispatch came from the receive loop's task, ct is CancellationToken.None here.
        await WriteAsync(HostMessage.BrokerResponse(id, request.RequestId ?? "", result), ct).ConfigureAwait(false);
    }

    private async ValueTask<BrokerResult> DispatchNativeServiceAsync(
        HostMessage request,
        ConnectionInvocation invocation,
        ExtensionExecutionContext execution)
    {
        // Dispatch is chosen by exact operation name. Anything else under the native-service
        // prefix ends at the final "unsupported".
        if (string.Equals(request.Operation, "native.service.invoke", StringComparison.Ordinal))
        {
            return await DispatchLegacyNativeServiceAsync(request, invocation, execution).ConfigureAwait(false);
        }

        if (string.Equals(request.Operation, "native.service.start", StringComparison.Ordinal))
        {
            // `IsBrokerOperation` deliberately matches the namespace prefix before the
            // completely well-formed AOT boundary is known. Recheck the canonical method here
            // so a malformed control-shaped value cannot reach arbitrary upcall dispatch.
            if (!TryValidateNativeServiceStart(request, execution, out var payload, out var denial))
            {
                return BrokerResult.Denied(denial);
            }
            // Timestamped before the dispatcher call, so the remaining deadline below subtracts
            // the time the start itself took.
            var streamStartedAt = Stopwatch.GetTimestamp();
            var started = await NativeServiceDispatcher.StartStreamAsync(
                request.Handle!,
                request.ServiceOperation!,
                request.ServiceMethod!,
                request.ServiceContentType,
                payload,
                TimeSpan.FromMilliseconds(request.ServiceDeadlineMs!.Value),
                execution,
                invocation.DispatchToken).ConfigureAwait(false);
            if (!started.Allow)
            {
                return BrokerResult.Denied(started.Code);
            }
            var attachedBody = started.Body;
            // A missing body or invalid metadata disposes whatever body arrived and answers
            // protocol_error.
            if (attachedBody is null
                || !IsValidNativeServiceMetadata(started.StatusCode, started.ContentType, started.Headers))
            {
                attachedBody?.Dispose();
                return BrokerResult.Denied("protocol_error");
            }
            // A dispatcher that returns an already-consumed absolute deadline has no
            // authority to hand out a retained stream. Close it rather than claiming a
            // bounded lifetime it can no longer promise.
            var remainingDeadline = TimeSpan.FromMilliseconds(request.ServiceDeadlineMs.Value)
                - Stopwatch.GetElapsedTime(streamStartedAt);
            // Example: with a 5000 ms deadline, a start that took 5200 ms leaves -200 ms, so the
            // body is closed and "timeout" returned; a start that took 1200 ms hands the remaining
            // 3800 ms to the invocation.
            if (remainingDeadline <= TimeSpan.Zero)
            {
                attachedBody.Dispose();
                return BrokerResult.Denied("timeout");
            }
            // Registering the body on the invocation yields the handle the sidecar passes to later
            // next, cancel and drop calls.
            if (!invocation.TryAddNativeServiceResponse(attachedBody, remainingDeadline, out var handle))
            {
                return BrokerResult.Denied("budget_exceeded");
            }
            // Headers are sent as two-element arrays, which keeps their order and any duplicate
            // names.
            return BrokerResult.Ok(JsonSerializer.Serialize(new
            {
                statusCode = started.StatusCode,
                contentType = started.ContentType,
                headers = started.Headers.Select(header => new[] { header.Key, header.Value }),
                handle
            }));
        }

        if (string.Equals(request.Operation, "native.service.next", StringComparison.Ordinal))
        {
            if (!NativeServiceBrokerProtocol.IsWellFormedStreamHandle(request.ServiceStreamHandle))
                return BrokerResult.Denied("schema_invalid");
            if (!invocation.TryGetNativeServiceResponse(request.ServiceStreamHandle!, out var response))
            {
                return BrokerResult.Denied("invalid_handle");
            }
            try
            {
                var chunk = await response.ReadNextAsync(invocation.DispatchToken).ConfigureAwait(false);
                // A null chunk is reported like an unknown handle.
                if (chunk is null)
                {
                    return BrokerResult.Denied("invalid_handle");
                }
                // The handle is removed on the final chunk, so a further next on it gets
                // invalid_handle.
                if (chunk.Done)
                {
                    invocation.RemoveNativeServiceResponse(request.ServiceStreamHandle!);
                }
                return BrokerResult.Ok(JsonSerializer.Serialize(new
                {
                    bytes = Convert.ToBase64String(chunk.Bytes),
                    done = chunk.Done
                }));
            }
            catch (Exception) when (invocation.DispatchToken.IsCancellationRequested)
            {
                // This filter comes first, so any exception raised while the dispatch token is
                // cancelled reports "cancelled". Every failure path below also drops the handle.
                invocation.RemoveNativeServiceResponse(request.ServiceStreamHandle!);
                return BrokerResult.Denied("cancelled");
            }
            catch (NativeServiceStreamException streamException)
            {
                invocation.RemoveNativeServiceResponse(request.ServiceStreamHandle!);
                // The stream's own error code is passed through as the denial.
                return BrokerResult.Denied(streamException.Code);
            }
            catch (ObjectDisposedException)
            {
                invocation.RemoveNativeServiceResponse(request.ServiceStreamHandle!);
                return BrokerResult.Denied("cancelled");
            }
            catch (IOException)
            {
                invocation.RemoveNativeServiceResponse(request.ServiceStreamHandle!);
                return BrokerResult.Denied("service_unavailable");
            }
            catch (Exception)
            {
                invocation.RemoveNativeServiceResponse(request.ServiceStreamHandle!);
                return BrokerResult.Denied("service_unavailable");
            }
        }

        if (string.Equals(request.Operation, "native.service.cancel", StringComparison.Ordinal)
            || string.Equals(request.Operation, "native.service.drop", StringComparison.Ordinal))
        {
            if (!NativeServiceBrokerProtocol.IsWellFormedStreamHandle(request.ServiceStreamHandle))
                return BrokerResult.Denied("schema_invalid");
            // Cancel and drop are handled the same way, and the answer is Ok whether or not the
            // handle was registered.
            invocation.RemoveNativeServiceResponse(request.ServiceStreamHandle!);
            return BrokerResult.Ok("");
        }

        return BrokerResult.Denied("unsupported");
    }

    private async ValueTask<BrokerResult> DispatchLegacyNativeServiceAsync(
        HostMessage request,
        ConnectionInvocation invocation,
        ExtensionExecutionContext execution)
    {
        // Request and response in one step, with the body returned inline instead of through a
        // stream handle.
        if (!TryValidateNativeServiceStart(request, execution, out var payload, out var denial))
        {
            return BrokerResult.Denied(denial);
        }
        var dispatched = await NativeServiceDispatcher.InvokeAsync(
            request.Handle!,
            request.ServiceOperation!,
            request.ServiceMethod!,
            request.ServiceContentType,
            payload,
            TimeSpan.FromMilliseconds(request.ServiceDeadlineMs!.Value),
            execution,
            invocation.DispatchToken).ConfigureAwait(false);
        if (!dispatched.Allow)
        {
            return BrokerResult.Denied(dispatched.Code);
        }
        // Bodies over 131072 bytes (128 KiB) are refused before the metadata is checked.
        if (dispatched.Body.Length > 131072)
        {
            return BrokerResult.Denied("response_too_large");
        }
        if (!IsValidNativeServiceMetadata(dispatched.StatusCode, dispatched.ContentType, dispatched.Headers))
        {
            return BrokerResult.Denied("protocol_error");
        }
        return BrokerResult.Ok(JsonSerializer.Serialize(new
        {
            statusCode = dispatched.StatusCode,
            contentType = dispatched.ContentType,
            headers = dispatched.Headers.Select(header => new[] { header.Key, header.Value }),
            body = Convert.ToBase64String(dispatched.Body.Span)
        }));
    }

    private static bool TryValidateNativeServiceStart(
        HostMessage request,
        ExtensionExecutionContext execution,
        out byte[] payload,
        out string denial)
    {
        payload = [];
        // Schema_invalid is the default denial; the checks below replace it only for size and
        // identity failures.
        denial = "schema_invalid";
        if (string.IsNullOrWhiteSpace(request.Handle)
            || !NativeServiceBrokerProtocol.IsWellFormedOperation(request.ServiceOperation)
            || !NativeServiceBrokerProtocol.IsWellFormedMethod(request.ServiceMethod)
            || request.ServiceContentType is not null && !NativeServiceBrokerProtocol.IsWellFormedContentType(request.ServiceContentType))
        {
            return false;
        }
        // Deadlines above 120000 ms are budget_exceeded before the general deadline check.
        // Example: 150000 fails here, while a null deadline compares false and is left to
        // IsValidDeadline.
        if (request.ServiceDeadlineMs > 120_000L)
        {
            denial = "budget_exceeded";
            return false;
        }
        if (!NativeServiceBrokerProtocol.IsValidDeadline(request.ServiceDeadlineMs))
        {
            return false;
        }
        if (NativeServiceBrokerProtocol.IsRequestBodyTooLarge(request.ServicePayload))
        {
            denial = "request_too_large";
            return false;
        }
        // Payload holds decoded bytes only when decoding succeeds.
        if (!NativeServiceBrokerProtocol.TryDecodeRequestBody(request.ServicePayload, out payload))
        {
            return false;
        }
        // This branch is entered by the typed native-service prefix independently of the
        // completely well-formed operation test. A dispatcher payload is always WasmExtension
        // with installed identity, so its start path must not be reachable without that
        // identity proof even after method/deadline/body validation produce bytes.
        if (!execution.HasCompleteInstalledWasmIdentity)
        {
            // The identity check comes last, so a request that is malformed and also lacks
            // identity reports the schema or size denial.
            denial = "forged_identity";
            return false;
        }
        return true;
    }

    private static bool IsValidNativeServiceMetadata(
        uint? statusCode,
        string? contentType,
        IReadOnlyList<KeyValuePair<string, string>>? headers)
    {
        // A null status code passes this test. A non-null one must be between 100 and 599, headers
        // must be present and at most 32, and the content type is optional.
        if (statusCode is < 100 or > 599
            || contentType is not null && !NativeServiceBrokerProtocol.IsWellFormedContentType(contentType)
            || headers is null
            || headers.Count > 32)
        {
            return false;
        }
        foreach (var header in headers)
        {
            if (!NativeServiceBrokerProtocol.IsWellFormedHeader(header.Key, header.Value)) return false;
        }
        return true;
    }

    private async Task SendCancelAsync(ConnectionInvocation invocation, string reason, CancellationToken ct)
    {
        // Only the first caller past TryMarkCancelSent continues; later cancels of the same
        // invocation return here.
        if (!invocation.TryMarkCancelSent()) return;
        // Local HTTP is broker-owned, so its streams are aborted without waiting on a
        // sidecar that may be the extension asking for its own cancellation.
        if (Broker is ExtensionCapabilityBroker managed) managed.CancelHttpStreams(
            invocation.Account, invocation.PackageId, invocation.Digest, invocation.Identity.InvocationId ?? invocation.Id);
        // Waits with the caller's token; CancelMatching passes None, so its cancels wait for the
        // gate indefinitely.
        await WriteGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // OutboundSent is read under WriteGate, so this cannot race the write in
            // WriteIfLiveAsync, which sets it under the same gate.
            if (!invocation.OutboundSent)
            {
                // Having observed cancellation before reserving outbound ownership, the
                // normal host command path may provide the terminal result and remove it.
                invocation.TryComplete(reason);
                return;
            }
            var stream = Stream;
            // When no stream is attached, no cancel frame is sent.
            if (stream is not null) await HostProtocol.WriteAsync(stream, HostMessage.Cancel(invocation.Id), MaxFrame, ct).ConfigureAwait(false);
        }
        catch (Exception) when (ct.IsCancellationRequested || invocation.Terminal)
        {
            // A write failure completes the invocation locally only if ct was cancelled or the
            // invocation is already terminal; any other failure propagates to the caller.
            invocation.TryComplete(reason);
        }
        finally
        {
            WriteGate.Release();
        }
    }

    private void Observe(ConnectionInvocation? invocation, HostMessage message)
    {
        if (invocation is not null)
        {
            // Messages for an invocation go only to its owner's channel, and are dropped when the
            // owner is not attached.
            if (invocation.Owner is { } owner && _observers.TryGetValue(owner, out var observer)) observer.Writer.TryWrite(message);
            return;
        }

        // A sidecar-originated conversation is offered to every attached principal,
        // but an in-flight command may queue work that a sibling never attached
        // before. Each principal admits only messages for its own account.
        foreach (var observer in _observers.Values) observer.Writer.TryWrite(message);
    }

    private void RecordAudit(string code, string? operation = null, string? id = null)
    {
        // Recorded both in the local list and, when Audit is set, in the external sink.
        lock (_audits) _audits.Add($"{code}:{operation}:{id}");
        Audit?.Write(new BrokerAuditRecord("sidecar-dispatcher", code, operation, null, null, null, null, id, null, true, null));
    }

    /// <summary>
    /// Fields are joined with newlines; a null digest leaves an empty final field.
    /// </summary>
    private static string GrantKey(string accountId, string packageId, string? digest) => $"{accountId}\n{packageId}\n{digest}";

    // Tear down only the connection of a process that is being replaced; killing the
    // process is the caller's concern.
    public void DisposeConnection()
    {
        // Incrementing Generation and clearing _receiveStream under _gate makes OwnsReceiveLoop
        // false for the running pump before it is stopped.
        lock (_gate)
        {
            Generation++;
            _receiveStream = null; // fail before any old pump can claim the loop.
        }
        StopReceiveLoop();
        Stream = null;
        // FailAll completes every observer writer before the map is cleared, so attached readers
        // see completion instead of waiting forever.
        FailAll(ProcessSlot.Closed);
        _observers.Clear();
    }

    // True once the process is gone **and confirmed gone**. Per OS, either by an owned
    // `Process` handle or, for a rebound sidecar this host only knows by name, by
    // identity. Asking `HasExited` alone is what let a recycled pid end a live slot.
    public bool TryEndProcess(ISidecarProcessTerminator terminator, TimeSpan timeout)
    {
        // With no process there is nothing to confirm, so success only releases the endpoint.
        var process = Process;
        if (process is null)
        {
            EndFailure = null;
            ReleaseEndpoint();
            return true;
        }
        if (Identity is not { } identity)
        {
            // Without an identity, success needs HasExited to answer true. An unreadable state
            // gives "sidecar-identity-unavailable".
            if (TryHasExited(process, out var exited) && exited) return Confirmed();
            EndFailure = "sidecar-identity-unavailable";
            return false;
        }
        string? failure = null;
        // Exceptions from the terminator are kept as the failure text, but exit is still checked
        // afterwards.
        try { terminator.Terminate(identity, process, timeout); }
        catch (Exception exception) { failure = $"termination failed: {exception.GetType().Name}: {exception.Message}"; }
        // Even after HasExited, the identity probe must report Gone before the end counts as
        // confirmed.
        if (TryHasExited(process, out var gone) && gone)
        {
            switch (SidecarProcesses.Probe(identity))
            {
                case SidecarProcessState.Gone: return Confirmed();
                // ??= keeps an earlier termination failure message in preference to the probe's
                // explanation.
                case SidecarProcessState.Unverifiable: failure ??= "the operating system would not confirm the exit"; break;
                default: failure ??= "the operating system still lists the process"; break;
            }
        }
        // When HasExited did not report an exit and the terminator did not throw, the failure is
        // that the process is still running.
        EndFailure = failure ?? "process still running after termination";
        return false;
    }

    private bool Confirmed()
    {
        EndFailure = null;
        // The process handle is disposed and cleared, so a retried TryEndProcess takes the
        // no-process path.
        Process?.Dispose();
        Process = null;
        ReleaseEndpoint();
        return true;
    }

    private static bool TryHasExited(Process process, out bool exited)
    {
        try
        {
            exited = process.HasExited;
            return true;
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException, raised when no process is associated with the handle, is
            // treated as exited.
            exited = true;
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Win32Exception means the state is unknown. Returning false makes callers treat it as
            // not confirmed.
            exited = false;
            return false;
        }
    }

    // True only when the process is summarily gone. Losing the transport or the
    // generation does not make a live process's pending work distrustworthy, and it
    // does not release the slot for a new spawn. The runtime teardown waits on this.
    public bool TryEnd(ISidecarProcessTerminator terminator, TimeSpan timeout)
    {
        // Once resources are released, later calls report success at once.
        if (Volatile.Read(ref _released) != 0) return true;
        // The flag and EndingToken are set before waiting on StartGate, so code that watches them
        // can notice the end while it holds the gate.
        _ending = true;
        _endingCts.Cancel();
        // Blocking wait, so teardown never overlaps a holder of StartGate.
        StartGate.Wait();
        try
        {
            DisposeConnection();
            // On failure the gates and endpoint stay, so TryEnd can be retried; _ending stays set.
            if (!TryEndProcess(terminator, timeout)) return false;
        }
        finally { StartGate.Release(); }
        // Runs after StartGate is released in the finally block, because ReleaseResources disposes
        // StartGate.
        ReleaseResources();
        return true;
    }

    public bool IsEnding => _ending;
    public CancellationToken EndingToken => _endingCts.Token;
    public void ThrowIfEnding()
    {
        // Thrown for any caller once TryEnd has begun, whether or not the end was confirmed.
        if (_ending) throw new ObjectDisposedException(nameof(ProcessSlot), "the sidecar slot has ended");
    }

    private void ReleaseResources()
    {
        // Exchange makes the disposal run once, even if two callers get here at the same time.
        if (Interlocked.Exchange(ref _released, 1) != 0) return;
        WriteGate.Dispose();
        StartGate.Dispose();
        ReleaseEndpoint();
    }

    private void ReleaseEndpoint()
    {
        // Called both on confirmed exit and in ReleaseResources; clearing the field makes the
        // second call do nothing.
        Endpoint?.Dispose();
        Endpoint = null;
    }
}
