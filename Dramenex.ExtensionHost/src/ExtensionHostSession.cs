/*
 * Runs request/reply invocations for one fixed account and session over a shared ProcessSlot
 * connection to a sidecar process. Each typed call makes a fresh request id and registers a
 * ConnectionInvocation through Register, which stamps identity and chooses a capability bundle. It
 * then writes the message through WritePreparedAsync, reads replies from that invocation's own
 * inbox, and always calls Forget on the id at the end. Prompt streaming follows the same pattern
 * and adds credit-based pacing. The raw send, write and read members let callers use arbitrary
 * message shapes, still passing through authorization and outbound registration.
 */
using Dramenex.Extensions.Broker;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using System.Runtime.CompilerServices;

namespace Dramenex.ExtensionHost;

/// <summary>A live session against one sidecar. Lets a caller drive individual invocations across
/// multiple calls.</summary>
public sealed class ExtensionHostSession : IDisposable
{
    /// <summary>
    /// The shared connection: every write, registration, id lookup and inbox read goes through it.
    /// </summary>
    private readonly ProcessSlot _slot;
    /// <summary>
    /// Zero until Dispose runs, then 1; the atomic exchange lets only the first Dispose call detach
    /// the session, even when calls race.
    /// </summary>
    private int _released;
    /// <summary>
    /// Fallbacks that Register uses when a call passes no invoke context or no bundle.
    /// </summary>
    private readonly CapabilityBundle _defaultBundle; private readonly InvokeContextMessage _defaultInvoke;
    /// <summary>
    /// The raw-read flag gates ReadRawAsync; the inbox bound is handed to the slot for every
    /// invocation this session registers.
    /// </summary>
    private readonly bool _allowRawReads; private readonly int? _inboxBound;
    /// <summary>
    /// Optional hook, awaited before any execution-type message is sent; throwing from it stops the
    /// send.
    /// </summary>
    private readonly Func<CancellationToken, Task>? _executionAuthorization;
    public string Account { get; }
    public string Session { get; }
    public void Dispose()
    {
        // A repeated Dispose call sees 1 and does nothing.
        if (Interlocked.Exchange(ref _released, 1) == 0) _slot.Detach(this);
    }

    /// <summary>
    /// Only stores its arguments; the broker parameter is accepted but not kept.
    /// </summary>
    internal ExtensionHostSession(ProcessSlot slot, string account, string session,
        IExtensionCapabilityBroker broker, CapabilityBundle defaultBundle, InvokeContextMessage defaultInvoke,
        bool allowRawReads = false, int? inboxBound = null, Func<CancellationToken, Task>? executionAuthorization = null)
    { _slot = slot; Account = account; Session = session; _defaultBundle = defaultBundle; _defaultInvoke = defaultInvoke; _allowRawReads = allowRawReads; _inboxBound = inboxBound; _executionAuthorization = executionAuthorization; }

    /// <summary>Drive one prompt's stream to completion (credit-paced), returning the emitted token chunks.</summary>
    public async Task<List<string>> StreamPromptAsync(string prompt, uint credits, CancellationToken ct, InvokeContextMessage? invoke = null, CapabilityBundle? bundle = null)
    {
        // Buffers the whole stream, so an error or cancellation part-way through throws and the
        // chunks already read are not returned.
        var chunks = new List<string>();
        await foreach (var chunk in StreamPromptEventsAsync(prompt, credits, ct, invoke, bundle).ConfigureAwait(false)) chunks.Add(chunk);
        return chunks;
    }

    /// <summary>Stream a prompt's event text, granting further credits as chunks are consumed; cancels the
    /// invocation when the caller's token is cancelled.</summary>
    public async IAsyncEnumerable<string> StreamPromptEventsAsync(
        string prompt, uint credits, [EnumeratorCancellation] CancellationToken ct,
        InvokeContextMessage? invoke = null, CapabilityBundle? bundle = null)
    {
        // The "N" format gives 32 hex digits with no hyphens; the same id tags every message and
        // reply of this invocation.
        var id = Guid.NewGuid().ToString("N");
        // Registered before the first write, so the reply already has an inbox to land in.
        var inv = Register(id, invoke, bundle);
        // Set only when the sidecar reports a terminal end or error; the finally block sends a
        // cancel whenever this is still false.
        var completed = false;
        try
        {
            await WritePreparedAsync(HostMessage.Start(id, Account, Session, prompt, inv.Identity), inv, ct).ConfigureAwait(false);
            // An error reply counts as completed, so no cancel is sent; any other reply type
            // except start-ack throws with completed still false, so the finally block cancels.
            var start = await ReadInvocationAsync(inv, ct).ConfigureAwait(false);
            if (start.Type == "error") { completed = true; throw ToException(start); }
            if (start.Type != "start-ack") throw new InvalidOperationException("expected start-ack, got " + start.Type);
            // A credit argument of 0 becomes 8. pending counts the chunks left in the current
            // grant: with credits 3 the sidecar is granted 3, and after the third chunk is
            // consumed pending reaches 0, is reset to 3, and another 3 are granted.
            uint previousCredits = credits == 0 ? 8u : credits, pending = previousCredits;
            // The first grant is sent only after the ack.
            await _slot.WriteAsync(HostMessage.Credit(id, previousCredits), ct).ConfigureAwait(false);
            while (true)
            {
                var message = await ReadInvocationAsync(inv, ct).ConfigureAwait(false);
                // Events for another id or with null text, and any unrecognised message type, fall
                // through and the loop reads the next message.
                if (message.Type == "event" && message.Id == id && message.Text is not null)
                {
                    yield return message.Text;
                    // This runs only when the consumer asks for the next item after the yield, so
                    // new credit follows consumption, not arrival.
                    if (--pending == 0) { pending = previousCredits; await _slot.WriteAsync(HostMessage.Credit(id, previousCredits), ct).ConfigureAwait(false); }
                    continue;
                }
                if (message.Type == "end" && message.Id == id)
                { completed = true; if (string.Equals(message.Finish, "cancelled", StringComparison.OrdinalIgnoreCase)) throw new OperationCanceledException("cancelled"); yield break; }
                // Unlike end and event, an error is accepted here without checking its id.
                if (message.Type == "error") { completed = true; throw ToException(message); }
            }
        }
        finally
        {
            // This also runs when the enumerator is disposed early. The cancel goes out with
            // CancellationToken.None because ct may already be cancelled at this point and would
            // otherwise abort the cancel write itself.
            if (ct.IsCancellationRequested || !completed) await _slot.CancelInvocationAsync(id, CancellationToken.None).ConfigureAwait(false);
            // Runs on every exit path, including early disposal of the enumerator.
            _slot.Forget(id);
        }
    }

    /// <summary>Cancel an in-flight invocation by its request id.</summary>
    public Task CancelAsync(string requestId, CancellationToken ct) => _slot.CancelInvocationAsync(requestId, ct);

    /// <summary>
    /// Single request/reply call. A null payload comes back as an empty string. Only cancellation
    /// sends a cancel for the id before rethrowing; other failures just release the id.
    /// </summary>
    public async Task<string> InvokeLlmAsync(string operation, CancellationToken ct, string? payload = null, InvokeContextMessage? invoke = null, CapabilityBundle? bundle = null)
    {
        var id = Guid.NewGuid().ToString("N"); var inv = Register(id, invoke, bundle);
        try
        {
            await WritePreparedAsync(HostMessage.Llm(id, operation, payload, null, inv.Identity), inv, ct).ConfigureAwait(false);
            var result = await ReadInvocationAsync(inv, ct).ConfigureAwait(false);
            if (result.Type == "llm-result" && result.Id == id) return result.Payload ?? "";
            if (result.Type == "error") throw ToException(result);
            throw new InvalidOperationException("expected llm-result, got " + result.Type);
        }
        catch (OperationCanceledException)
        { await _slot.CancelInvocationAsync(id, CancellationToken.None).ConfigureAwait(false); throw; }
        finally { _slot.Forget(id); }
    }

    /// <summary>
    /// Same request/reply pattern as InvokeLlmAsync, with an optional handle carried in the storage
    /// message.
    /// </summary>
    public async Task<string> InvokeStorageAsync(string operation, CancellationToken ct, string? payload = null, string? handle = null, InvokeContextMessage? invoke = null, CapabilityBundle? bundle = null)
    {
        var id = Guid.NewGuid().ToString("N"); var inv = Register(id, invoke, bundle);
        try
        {
            await WritePreparedAsync(HostMessage.Storage(id, operation, payload, handle, inv.Identity), inv, ct).ConfigureAwait(false);
            var result = await ReadInvocationAsync(inv, ct).ConfigureAwait(false);
            if (result.Type == "storage-result" && result.Id == id) return result.Payload ?? "";
            if (result.Type == "error") throw ToException(result);
            throw new InvalidOperationException("expected storage-result, got " + result.Type);
        }
        catch (OperationCanceledException)
        { await _slot.CancelInvocationAsync(id, CancellationToken.None).ConfigureAwait(false); throw; }
        finally { _slot.Forget(id); }
    }

    /// <summary>
    /// Checks size and override arguments before anything is registered, so a rejected call leaves
    /// no trace on the slot.
    /// </summary>
    public async Task<string> InvokeContributionAsync(
        string requestJson,
        CancellationToken ct,
        string? componentPath = null,
        string? componentDigest = null,
        InvokeContextMessage? invoke = null,
        CapabilityBundle? bundle = null,
        string? preparationHandle = null)
    {
        // The limit counts UTF-8 bytes, not characters: exactly 1,048,576 bytes passes, one byte
        // more fails, and multi-byte characters count more than once.
        if (System.Text.Encoding.UTF8.GetByteCount(requestJson) > 1_048_576)
            throw new InvalidOperationException("payload_too_large");
        // Path and digest must come together.
        ValidateComponentOverride(componentPath, componentDigest);
        // A path also needs a preparation handle, and a handle needs a path, so an override always
        // carries all three.
        if (string.IsNullOrWhiteSpace(componentPath) != string.IsNullOrWhiteSpace(preparationHandle))
            throw new ArgumentException("component overrides require a preparation handle.");
        // A blank but non-null handle with no path passes the pairing check and is still validated
        // here.
        if (preparationHandle is not null) HostMessage.ValidatePreparationHandle(preparationHandle);
        var id = Guid.NewGuid().ToString("N");
        var inv = Register(id, invoke, bundle);
        try
        {
            await WritePreparedAsync(
                HostMessage.Contribution(id, requestJson, componentPath, componentDigest, inv.Identity, preparationHandle),
                inv, ct).ConfigureAwait(false);
            var result = await ReadInvocationAsync(inv, ct).ConfigureAwait(false);
            if (result.Type == "contribution-result" && result.Id == id) return result.Payload ?? "";
            if (result.Type == "error") throw ToException(result);
            throw new InvalidOperationException("expected contribution-result, got " + result.Type);
        }
        catch (OperationCanceledException)
        { await _slot.CancelInvocationAsync(id, CancellationToken.None).ConfigureAwait(false); throw; }
        finally { _slot.Forget(id); }
    }

    /// <summary>Prepare a digest-verified component in the sidecar and return its preparation handle and timings.</summary>
    public async Task<ComponentPreparationResult> PrepareComponentAsync(
        string componentPath, string componentDigest, CancellationToken ct)
    {
        // ValidateComponentOverride accepts both values empty, so the second check is needed to
        // require both.
        ValidateComponentOverride(componentPath, componentDigest);
        if (string.IsNullOrWhiteSpace(componentPath) || string.IsNullOrWhiteSpace(componentDigest))
            throw new ArgumentException("component preparation requires a path and verified digest.");
        var id = Guid.NewGuid().ToString("N");
        // The caller's invoke context is not used. Only the default context's extension, package
        // and contribution fields are copied, under a host identity source and a fixed invocation
        // kind.
        var executionIdentity = new InvokeContextMessage
        {
            IdentitySource = "host",
            ExtensionId = _defaultInvoke?.ExtensionId,
            PackageDigest = _defaultInvoke?.PackageDigest,
            ContributionId = _defaultInvoke?.ContributionId,
            InvocationKind = "component-prepare",
        };
        // Preparation grants no capability authority.
        var inv = Register(id, executionIdentity, CapabilityBundle.Empty);
        // Like the other request/reply methods, only cancellation sends a cancel for the id.
        try
        {
            await WritePreparedAsync(HostMessage.PrepareComponent(id, componentPath, componentDigest), inv, ct).ConfigureAwait(false);
            var ready = await ReadInvocationAsync(inv, ct).ConfigureAwait(false);
            if (ready.Type == "component-ready" && ready.Id == id)
            {
                // The reply must echo the exact requested digest (ordinal compare) and a non-blank
                // handle, and report a source size from 1 to 16,777,216 bytes; anything else is
                // rejected as an identity mismatch.
                if (!string.Equals(ready.ComponentDigest, componentDigest, StringComparison.Ordinal)
                    || string.IsNullOrWhiteSpace(ready.PreparationHandle)
                    || ready.SourceBytes is not int sourceBytes
                    || sourceBytes <= 0
                    || sourceBytes > 16_777_216)
                    throw new InvalidOperationException("component-ready-identity-invalid");
                // The returned handle must pass the same check that callers face when they pass it
                // back to InvokeContributionAsync or ReleasePreparedComponentAsync.
                HostMessage.ValidatePreparationHandle(ready.PreparationHandle);
                // Missing timings become 0, and a missing cache source becomes "unknown".
                return new ComponentPreparationResult(
                    componentDigest,
                    ready.CacheSource ?? "unknown",
                    sourceBytes,
                    ready.ReadMs ?? 0,
                    ready.CacheLoadMs ?? 0,
                    ready.CompileMs ?? 0,
                    ready.TotalMs ?? 0,
                    ready.PreparationHandle);
            }
            if (ready.Type == "error") throw ToException(ready);
            throw new InvalidOperationException("expected component-ready, got " + ready.Type);
        }
        catch (OperationCanceledException)
        { await _slot.CancelInvocationAsync(id, CancellationToken.None).ConfigureAwait(false); throw; }
        finally { _slot.Forget(id); }
    }

    /// <summary>
    /// Counterpart to PrepareComponentAsync: it is built the same way, with a host identity of its
    /// own invocation kind and an empty bundle.
    /// </summary>
    public async Task ReleasePreparedComponentAsync(string preparationHandle, CancellationToken ct)
    {
        HostMessage.ValidatePreparationHandle(preparationHandle);
        var id = Guid.NewGuid().ToString("N");
        var identity = new InvokeContextMessage
        {
            IdentitySource = "host",
            ExtensionId = _defaultInvoke?.ExtensionId,
            PackageDigest = _defaultInvoke?.PackageDigest,
            ContributionId = _defaultInvoke?.ContributionId,
            InvocationKind = "component-release",
        };
        var inv = Register(id, identity, CapabilityBundle.Empty);
        try
        {
            await WritePreparedAsync(HostMessage.ReleaseComponent(id, preparationHandle), inv, ct).ConfigureAwait(false);
            var result = await ReadInvocationAsync(inv, ct).ConfigureAwait(false);
            // Success carries no payload; the matching reply type alone completes the call.
            if (result.Type == "component-released" && result.Id == id) return;
            if (result.Type == "error") throw ToException(result);
            throw new InvalidOperationException("expected component-released, got " + result.Type);
        }
        catch (OperationCanceledException)
        { await _slot.CancelInvocationAsync(id, CancellationToken.None).ConfigureAwait(false); throw; }
        finally { _slot.Forget(id); }
    }

    /// <summary>
    /// The override is checked for pairing and digest form, but unlike InvokeContributionAsync no
    /// preparation handle is required.
    /// </summary>
    public async Task<string> HandleEventAsync(string envelopeJson, CancellationToken ct, string? componentPath = null, InvokeContextMessage? invoke = null, CapabilityBundle? bundle = null, string? componentDigest = null)
    {
        ValidateComponentOverride(componentPath, componentDigest);
        var id = Guid.NewGuid().ToString("N"); var inv = Register(id, invoke, bundle);
        try
        {
            await WritePreparedAsync(HostMessage.HandleEvent(id, envelopeJson, componentPath, inv.Identity, componentDigest), inv, ct).ConfigureAwait(false);
            var result = await ReadInvocationAsync(inv, ct).ConfigureAwait(false);
            // Falls back from payload to text and then to the JSON string literal "ack", quotes
            // included.
            if (result.Type == "handle-result" && result.Id == id) return result.Payload ?? result.Text ?? "\"ack\"";
            if (result.Type == "error") throw ToException(result);
            throw new InvalidOperationException("expected handle-result, got " + result.Type);
        }
        catch (OperationCanceledException)
        { await _slot.CancelInvocationAsync(id, CancellationToken.None).ConfigureAwait(false); throw; }
        finally { _slot.Forget(id); }
    }

    /// <summary>
    /// Failures after the send are rethrown as ExtensionToolInvocationException carrying a code and
    /// an outcome; failures from the checks before it are thrown unwrapped.
    /// </summary>
    public async Task<string> InvokeToolAsync(
        string toolName, string inputJson, string componentPath, string componentDigest, CancellationToken ct,
        InvokeContextMessage? invoke = null, CapabilityBundle? bundle = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolName);
        ArgumentException.ThrowIfNullOrWhiteSpace(inputJson);
        ArgumentException.ThrowIfNullOrWhiteSpace(componentPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(componentDigest);
        ct.ThrowIfCancellationRequested();
        // Authorization runs here, before registration, and the write below passes false so the
        // hook is not run a second time.
        await AuthorizeExecutionAsync("tool", ct).ConfigureAwait(false);
        var id = Guid.NewGuid().ToString("N");
        var inv = Register(id, invoke, bundle);
        // Set to true at the top of the try block, so the exception filters below match anything
        // thrown by the write or the read.
        var sendAttempted = false;
        try
        {
            sendAttempted = true;
            await WritePreparedAsync(
                HostMessage.InvokeTool(id, toolName, inputJson, componentPath, componentDigest, inv.Identity),
                inv, ct, false).ConfigureAwait(false);
            var result = await ReadInvocationAsync(inv, ct).ConfigureAwait(false);
            if (result.Type == "tool-result" && result.Id == id)
            {
                // A blank code means success; a missing payload becomes the JSON literal null.
                if (string.IsNullOrWhiteSpace(result.Code)) return result.Payload ?? "null";
                // These two codes are reported as a plain failure; every other code is marked
                // outcome-unknown.
                var runnerDenial = result.Code is "component_unbound" or "tool_world_mismatch";
                throw new ExtensionToolInvocationException(
                    result.Code,
                    runnerDenial ? "failed" : "outcome-unknown",
                    result.Message,
                    source: result.ErrorSource);
            }
            // Here the error must carry this id; an error for another id falls through to the
            // protocol error below.
            if (result.Type == "error" && result.Id == id)
            {
                if (string.Equals(result.Code, "cancelled", StringComparison.OrdinalIgnoreCase))
                    throw new ExtensionToolInvocationException("cancelled", "cancelled", result.Message);
                throw new ExtensionToolInvocationException(result.Code ?? "tool_host_failed", "outcome-unknown", result.Message);
            }
            throw new ExtensionToolInvocationException("tool_protocol_error", "outcome-unknown", "expected tool-result, got " + result.Type);
        }
        catch (ExtensionToolInvocationException) { throw; }
        catch (OperationCanceledException ex) when (sendAttempted)
        {
            // The cancel is sent with CancellationToken.None because the caller's token may
            // already be cancelled.
            await _slot.CancelInvocationAsync(id, CancellationToken.None).ConfigureAwait(false);
            throw new ExtensionToolInvocationException("cancelled", "outcome-unknown", "tool_invocation_interrupted", ex);
        }
        catch (Exception ex) when (sendAttempted)
        {
            // Covers, for example, the InvalidOperationException that ReadInvocationAsync throws
            // when the inbox closes.
            throw new ExtensionToolInvocationException("tool_invocation_interrupted", "outcome-unknown", "The tool host stopped before returning a result.", ex);
        }
        finally { _slot.Forget(id); }
    }

    /// <summary>The live stream to the sidecar.</summary>
    public Stream Stream => _slot.Stream ?? throw new InvalidOperationException("sidecar not connected");

    /// <summary>Send an arbitrary message and read one reply. For tests that need a message shape the typed invoke
    /// methods don't cover.</summary>
    public async Task<HostMessage> SendRawAsync(HostMessage message, CancellationToken ct)
    {
        // Authorization applies only to execution types; credit, cancel and other messages skip
        // it.
        await AuthorizeExecutionAsync(message.Type, ct).ConfigureAwait(false);
        ConnectionInvocation? inv;
        // A duplicate live id becomes a synthetic protocol error reply, not an exception.
        try { inv = PrepareOutbound(message); }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith("duplicate-request-id", StringComparison.Ordinal))
        { return new HostMessage { Type = "error", Id = message.Id, Code = "protocol", Message = "duplicate-request-id" }; }
        // Execution messages that registered an invocation are written through WriteIfLiveAsync;
        // everything else goes through a plain WriteAsync.
        var isInvocation = message.Type is "start" or "handle" or "tool" or "llm" or "storage" or "contribution" or "prepare-component";
        if (isInvocation && inv is not null) await _slot.WriteIfLiveAsync(inv, message, ct).ConfigureAwait(false);
        else await _slot.WriteAsync(message, ct).ConfigureAwait(false);
        // Shutdown gets a synthetic reply without waiting for the sidecar.
        if (message.Type == "shutdown") return new HostMessage { Type = "shutdown" };
        // When the message matched a registered invocation, including credit or cancel for a known
        // id, the reply comes from that invocation's inbox; otherwise from the session's observer
        // inbox.
        if (inv is not null &&
            message.Type is "start" or "handle" or "credit" or "cancel" or "tool" or "llm" or "storage" or "contribution" or "prepare-component")
            return await ReadInvocationAsync(inv, ct).ConfigureAwait(false);
        return await ReadOneAsync(ct).ConfigureAwait(false) ?? throw new InvalidOperationException("sidecar closed");
    }

    /// <summary>Write exact bytes to the sidecar stream under the slot's writer gate.</summary>
    public async Task WriteRawAsync(byte[] bytes, CancellationToken ct)
    {
        // The bytes are opaque, so they are authorized as a start message.
        await AuthorizeExecutionAsync("start", ct).ConfigureAwait(false);
        // Holding the slot's write gate keeps these bytes from interleaving with other writes on
        // the same stream; the gate is released even if the write throws.
        await _slot.WriteGate.WaitAsync(ct).ConfigureAwait(false);
        try { await Stream.WriteAsync(bytes, ct).ConfigureAwait(false); }
        finally { _slot.WriteGate.Release(); }
    }

    /// <summary>Write one message without reading a reply.</summary>
    public async Task WriteOnlyAsync(HostMessage message, CancellationToken ct)
    {
        // Goes through the same registration and write routing as SendRawAsync but reads nothing
        // back. Unlike SendRawAsync, a duplicate id is thrown here, not turned into an error
        // reply.
        await AuthorizeExecutionAsync(message.Type, ct).ConfigureAwait(false);
        var inv = PrepareOutbound(message);
        var invocation = message.Type is "start" or "handle" or "tool" or "llm" or "storage" or "contribution" or "prepare-component";
        if (invocation && inv is not null) await _slot.WriteIfLiveAsync(inv, message, ct).ConfigureAwait(false);
        else await _slot.WriteAsync(message, ct).ConfigureAwait(false);
    }

    /// <summary>Read one message from this session's observer inbox; null once the inbox is closed.</summary>
    public async Task<HostMessage?> ReadOneAsync(CancellationToken ct)
    {
        // A closed observer inbox is reported as null, not thrown.
        try { return await _slot.Observer(this).ReadAsync(ct).ConfigureAwait(false); }
        catch (System.Threading.Channels.ChannelClosedException) { return null; }
    }

    /// <summary>
    /// Reads straight from the stream with a 2,097,152-byte limit, and only when the session was
    /// built with raw reads allowed; otherwise it throws.
    /// </summary>
    public Task<HostMessage> ReadRawAsync(CancellationToken ct)
        => _allowRawReads
            ? HostProtocol.ReadAsync(Stream, 2_097_152, ct)
            : throw new InvalidOperationException("raw-read-bypasses-dispatcher");

    /// <summary>
    /// The caller's InvocationId is used only when the caller's context has a host identity source;
    /// a blank or missing one falls back to the request id.
    /// </summary>
    private ConnectionInvocation Register(string id, InvokeContextMessage? invoke, CapabilityBundle? bundle)
    {
        var invocationId = invoke is { IdentitySource: "host", InvocationId: var supplied } ? supplied : null;
        if (string.IsNullOrWhiteSpace(invocationId)) invocationId = id;
        // Stamps the caller's context, or the default one, with this session's account and session
        // and the chosen invocation id.
        var identity = InvokeContextIdentity.StampInvocation(invoke ?? _defaultInvoke, Account, Session, invocationId, bundle);
        // Without an explicit bundle, the default grants are narrowed to this account or bound to it for this invocation.
        var effectiveBundle = bundle ?? (_defaultBundle is { Declarations.Count: > 0 }
            ? (InvokeContextIdentity.BundleAuthorizesAccount(_defaultBundle, Account)
                ? _defaultBundle.ForAccount(Account)
                : _defaultBundle.BindInvocationAccount(Account))
            : CapabilityBundle.Empty);
        // Returns the slot's invocation, whose inbox receives every reply for this id.
        return _slot.Register(id, Account, Session, identity, effectiveBundle, this, _inboxBound);
    }

    /// <summary>
    /// Returns the invocation that replies to this message should be read from, or null when there
    /// is none.
    /// </summary>
    private ConnectionInvocation? PrepareOutbound(HostMessage message)
    {
        if (message.Type == "cancel" && message.Id is { } cancelId)
        {
            if (_slot.TryGet(cancelId, out var cancelled))
            {
                // A cancel for a known id marks that invocation as cancel-sent; for an unknown id
                // it returns null and the message is still written by the caller.
                cancelled.TryMarkCancelSent();
                return cancelled;
            }
            return null;
        }
        if (message.Type == "credit" && message.Id is { } creditId)
            return _slot.TryGet(creditId, out var creditTarget) ? creditTarget : null;
        // Messages that are neither execution types nor carry an id are not registered.
        if (message.Type is not ("start" or "handle" or "tool" or "llm" or "storage" or "contribution" or "prepare-component")
            || message.Id is null) return null;
        // An id may be reused once its earlier invocation is terminal; a live one is rejected.
        if (_slot.TryGet(message.Id, out var existing) && !existing.Terminal)
            throw new InvalidOperationException("duplicate-request-id:" + message.Id);
        // Raw messages always get the default context and bundle.
        var inv = Register(message.Id, null, null);
        message.Account = inv.Identity.AccountId ?? Account;
        message.Session = inv.Identity.SessionId ?? Session;
        // The bound context is stored back on the invocation, so its identity matches exactly what
        // is sent.
        message.InvokeContext = InvokeContextIdentity.BindHostAssigned(message.InvokeContext, inv.Identity);
        inv.Identity = message.InvokeContext;
        return inv;
    }

    /// <summary>
    /// Order matters: first the external hook, then the caller's token, then whether the slot is
    /// shutting down, so a session that is shutting down refuses new work even after the hook
    /// allows it.
    /// </summary>
    private async Task AuthorizeExecutionAsync(string type, CancellationToken ct)
    {
        if (type is "start" or "handle" or "tool" or "llm" or "storage" or "contribution" or "prepare-component")
        {
            if (_executionAuthorization is not null) await _executionAuthorization(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            _slot.ThrowIfEnding();
        }
    }

    /// <summary>
    /// Callers that already authorized pass false to skip the hook.
    /// </summary>
    private async Task WritePreparedAsync(HostMessage message, ConnectionInvocation invocation, CancellationToken ct, bool authorize = true)
    {
        if (authorize) await AuthorizeExecutionAsync(message.Type, ct).ConfigureAwait(false);
        // Identity from the registered invocation wins; the session values fill in only what it
        // leaves null.
        message.Account = invocation.Identity.AccountId ?? Account;
        message.Session = invocation.Identity.SessionId ?? Session;
        message.InvokeContext = InvokeContextIdentity.BindHostAssigned(message.InvokeContext, invocation.Identity);
        await _slot.WriteIfLiveAsync(invocation, message, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A closed inbox turns into InvalidOperationException carrying the invocation's terminal
    /// reason, or "sidecar closed" when none was recorded.
    /// </summary>
    private async Task<HostMessage> ReadInvocationAsync(ConnectionInvocation invocation, CancellationToken ct)
    {
        try { return await invocation.Inbox.Reader.ReadAsync(ct).ConfigureAwait(false); }
        catch (ChannelClosedException) { throw new InvalidOperationException(invocation.TerminalReason ?? "sidecar closed"); }
    }

    /// <summary>
    /// A finish of "cancelled" overrides whatever code the message carries.
    /// </summary>
    internal static Exception ToException(HostMessage message)
        => ExtensionHostFailureCodes.FromRunnerCode(
            string.Equals(message.Finish, "cancelled", StringComparison.OrdinalIgnoreCase)
                ? "cancelled" : message.Code, message.Message, message.HostDenial);

    /// <summary>
    /// Accepts both values empty (no override) or both present with a canonical digest.
    /// </summary>
    private static void ValidateComponentOverride(string? componentPath, string? componentDigest)
    {
        if (string.IsNullOrWhiteSpace(componentPath) != string.IsNullOrWhiteSpace(componentDigest))
            throw new ArgumentException("component path and verified digest must be supplied together.");
        if (string.IsNullOrWhiteSpace(componentPath)) return;
        // 71 characters is "sha256:" (7) plus 64 hex digits; only lowercase a-f is accepted, so an
        // uppercase digest is rejected.
        if (componentDigest is null || componentDigest.Length != 71 || !componentDigest.StartsWith("sha256:", StringComparison.Ordinal) || componentDigest.Skip(7).Any(character => !((character is >= '0' and <= '9') || (character is >= 'a' and <= 'f'))))
            throw new ArgumentException("component digest must be canonical sha256:<64 lowercase hex>.", nameof(componentDigest));
    }
}
