/*
 * Tracks one extension invocation: its identity and capability data, a bounded inbox of host
 * messages, and up to eight native service response streams keyed by random handles. Cancellation
 * and completion are one-shot flags set under a lock on the instance. Either one cancels the
 * dispatch token and removes and disposes the registered streams, and completion also closes the
 * inbox writer.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Dramenex.Extensions;
using Dramenex.Extensions.Broker;
namespace Dramenex.ExtensionHost;
internal sealed class ConnectionInvocation(string id, string account, string session, InvokeContextMessage identity, CapabilityBundle bundle, int generation, int inboxBound, ExtensionHostSession owner)
{
    private int _nativeServiceResponseCount;
    private readonly CancellationTokenSource _dispatchCancellation = new();
    private readonly ConcurrentDictionary<string, NativeServiceResponseStream> _nativeServiceResponses = new(StringComparer.Ordinal);
    public string Id { get; } = id; public string Account { get; } = account; public string Session { get; } = session; public string PackageId { get; } = identity.ExtensionId; public string Digest { get; } = identity.PackageDigest; public string ContributionId { get; } = identity.ContributionId;
    public InvokeContextMessage Identity { get; set; } = identity; public CapabilityBundle Bundle { get; set; } = bundle; public int Generation { get; } = generation; public ExtensionHostSession Owner { get; } = owner;
    /// <summary>
    /// Capacity is at least 1, even for a zero or negative bound; TryWrite returns false while the
    /// inbox is full or completed.
    /// </summary>
    public Channel<HostMessage> Inbox { get; } = Channel.CreateBounded<HostMessage>(new BoundedChannelOptions(Math.Max(1, inboxBound)) { FullMode = BoundedChannelFullMode.Wait, SingleReader = false, SingleWriter = false });
    public CancellationToken DispatchToken => _dispatchCancellation.Token;
    public bool CancelSent { get; private set; }
    public bool OutboundSent { get; set; }
    public bool Terminal { get; private set; }
    public string? TerminalReason { get; private set; }
    public string? FirstBrokerDenial { get; private set; }
    public void RecordBrokerDenial(string code)
    {
        // Unknown codes are ignored, and only the first known code is kept.
        if (!ExtensionHostFailureCodes.IsKnown(code)) return;
        lock (this)
            FirstBrokerDenial ??= code;
    }
    public bool TryMarkCancelSent()
    {
        lock (this)
        {
            if (CancelSent) return false;
            CancelSent = true;
        }
        // Runs outside the lock and only for the call that set the flag, so cleanup happens once.
        _dispatchCancellation.Cancel();
        ClearNativeServiceResponses();
        return true;
    }
    public bool TryComplete(string reason)
    {
        lock (this)
        {
            if (Terminal) return false;
            Terminal = true;
            TerminalReason = reason;
        }
        _dispatchCancellation.Cancel();
        ClearNativeServiceResponses();
        Inbox.Writer.TryComplete();
        return true;
    }
    public bool TryWrite(HostMessage message) => Inbox.Writer.TryWrite(message);
    public bool TryAddNativeServiceResponse(Stream body, TimeSpan lifetime, out string handle)
    {
        handle = "";
        // Every failing path disposes body, so the caller gives up the stream either way.
        if (CancelSent || Terminal || DispatchToken.IsCancellationRequested) { body.Dispose(); return false; }
        // The count is raised first and rolled back when over the cap: a ninth live stream sees 9,
        // drops back to 8 and fails.
        if (Interlocked.Increment(ref _nativeServiceResponseCount) > 8)
        {
            Interlocked.Decrement(ref _nativeServiceResponseCount);
            body.Dispose();
            return false;
        }
        var response = new NativeServiceResponseStream(body, lifetime, DispatchToken);
        // 32 random bytes give a 64-character lowercase hex handle.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        if (!_nativeServiceResponses.TryAdd(token, response)) { Interlocked.Decrement(ref _nativeServiceResponseCount); response.Dispose(); return false; }
        response.ArmExpiration(() => RemoveNativeServiceResponse(token));
        // Checks again because a cancel or completion may have cleared the responses between the
        // first check and TryAdd; removing here undoes the count and disposes the stream.
        if (CancelSent || Terminal || DispatchToken.IsCancellationRequested) { RemoveNativeServiceResponse(token); return false; }
        handle = token;
        return true;
    }
    public bool TryGetNativeServiceResponse(string handle, out NativeServiceResponseStream response) => _nativeServiceResponses.TryGetValue(handle, out response!);
    public bool RemoveNativeServiceResponse(string handle)
    {
        // Only the caller whose TryRemove succeeds decrements and disposes, so expiry, removal and
        // clearing of one handle act once.
        if (!_nativeServiceResponses.TryRemove(handle, out var response)) return false;
        Interlocked.Decrement(ref _nativeServiceResponseCount);
        response.Dispose();
        return true;
    }
    private void ClearNativeServiceResponses()
    {
        foreach (var handle in _nativeServiceResponses.Keys) RemoveNativeServiceResponse(handle);
    }
}
