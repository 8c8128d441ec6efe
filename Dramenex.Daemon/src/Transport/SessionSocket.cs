/*
 * Runs the daemon side of one session. Outgoing envelopes are encrypted with the session's data
 * key and queued in a bounded in-memory outbox. A single drain loop posts that outbox in batches
 * to the session's messages endpoint, and incoming user and metadata messages come from a receiver
 * created in ConnectAsync whose events are raised again here. Attention writes, activity pushes
 * and queued-message claims each run through their own chained-task queue, so every request is
 * built only after the previous one in that queue has finished. Workflow-event and workbench
 * messages bypass the outbox and are posted directly, so their server receipts can be read.
 * ConnectAsync must run before StartLiveness, since it creates the pulse, and DisposeAsync stops
 * the receiver and pulse, cancels background work and makes one final, time-bounded flush.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Crypto;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Rpc;
using Dramenex.Daemon.Sessions;
using Dramenex.CodeAgent;
using Dramenex.Wire;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Transport;

/// <summary>
/// Per-session client. Receives encrypted messages from the server through the session
/// receiver, decrypts them with the session's dataKey, and emits them via <see cref="OnUserMessage"/>.
/// </summary>
public sealed class SessionSocket : IAsyncDisposable, IRpcSocket
{
    /// <summary>
    /// One pending outbox item: the base64 ciphertext of an encrypted envelope and its local id.
    /// The fixed JSON names let a list of these serialize directly as the "messages" array in
    /// PostOutboxBatchAsync.
    /// </summary>
    private sealed record OutboxEntry(
        [property: System.Text.Json.Serialization.JsonPropertyName("content")] string Content,
        [property: System.Text.Json.Serialization.JsonPropertyName("localId")] string LocalId);

    /// <summary>
    /// Upper bound on pending entries. EnqueueEnvelope throws once the outbox holds this many,
    /// which limits how much memory the queue holds while posts keep failing.
    /// </summary>
    internal const int MaxOutboxEntries = 10_000;
    /// <summary>
    /// Deadline for the single final FlushOutboxOnceAsync attempt in DisposeAsync. It is separate
    /// from the 2-second wait on a drain that is already running.
    /// </summary>
    private static readonly TimeSpan DisposeFlushTimeout = TimeSpan.FromSeconds(5);

    private readonly Credentials _credentials;
    private readonly SessionDescriptor _session;
    private readonly IOptions<DramenexOptions> _options;
    private readonly HttpClient _http;
    private readonly ILogger<SessionSocket> _logger;
    /// <summary>
    /// Clamped to zero or more in the constructor and passed unchanged to the session receiver when
    /// ConnectAsync creates it.
    /// </summary>
    private readonly int _initialMessageSeq;
    /// <summary>
    /// Assigned in ConnectAsync and cleared in DisposeAsync. While it is null, the workbench
    /// delivery wait and the post-claim refresh are both skipped.
    /// </summary>
    private BundledLocalSessionMessageReceiver? _sessionReceiver;
    private readonly MachineControlEventBus? _controlEvents;
    /// <summary>
    /// Registration with the control event bus. DisposeAsync disposes it before the receiver, so
    /// bus-driven refreshes stop reaching a receiver that is being torn down.
    /// </summary>
    private IDisposable? _controlRegistration;
    /// <summary>
    /// Null until ConnectAsync runs. StopLivenessAsync swaps it to null atomically, so only one
    /// caller ever disposes a given pulse.
    /// </summary>
    private SessionAlivePulse? _alivePulse;
    /// <summary>
    /// Cancelled in DisposeAsync. Its token drives the background drain started by EnqueueEnvelope
    /// and any queued-message claim whose caller token cannot be cancelled.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCts = new();
    /// <summary>
    /// Each lock/tail pair below forms a single-flight queue. A new write is chained after the
    /// current tail task, and the lock makes reading and replacing the tail atomic, so two callers
    /// cannot both chain onto the same predecessor.
    /// </summary>
    private readonly Lock _attentionWriteLock = new();
    private Task _attentionWriteTail = Task.CompletedTask;
    private readonly Lock _activityWriteLock = new();
    private Task _activityWriteTail = Task.CompletedTask;
    private readonly Lock _queuedMessageClaimLock = new();
    private Task _queuedMessageClaimTail = Task.CompletedTask;

    /// <summary>
    /// Drain flag, 0 or 1, set by CompareExchange in EnsureFlushOutboxAsync. The loop clears it
    /// only under _outboxLock, either when it finds the outbox empty or when it stops on
    /// cancellation. An entry added before that emptiness check is drained by the running loop; one
    /// added after it finds the flag at 0 and starts a new loop.
    /// </summary>
    private int _flushing;
    private bool _disposed;
    /// <summary>
    /// The most recently started drain task. FlushAsync callers wait on it, and DisposeAsync uses
    /// it to decide whether a drain is still running.
    /// </summary>
    private Task? _flushTask;
    /// <summary>
    /// Incremented before every stream delta, so the first delta of a socket carries seq 1.
    /// </summary>
    private long _streamSeq;

    /// <summary>
    /// Guards both _outbox and _disposed, so no entry can be queued after DisposeAsync has set the
    /// flag.
    /// </summary>
    private readonly Lock _outboxLock = new();
    private readonly List<OutboxEntry> _outbox = new();

    /// <summary>
    /// Options for request bodies and for reading server responses: camelCase names with nulls
    /// omitted. Explicit JsonPropertyName attributes on the records below take precedence over the
    /// naming policy.
    /// </summary>
    private static readonly JsonSerializerOptions PostJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Built in the constructor from the session id and encryption key.
    /// </summary>
    public RpcHandlerManager Rpc { get; }

    /// <summary>Fired when the encrypted <c>user</c> message arrives for this session.</summary>
    public event Action<UserMessage>? OnUserMessage;

    /// <summary>Fired when the session metadata update arrives.</summary>
    public event Action<JsonElement>? OnMetadataUpdate;

    /// <summary>
    /// Only stores its dependencies and builds the RPC manager. Nothing touches the network until
    /// ConnectAsync runs.
    /// </summary>
    public SessionSocket(
        Credentials credentials,
        SessionDescriptor session,
        HttpClient http,
        IOptions<DramenexOptions> options,
        ILogger<SessionSocket> logger,
        int initialMessageSeq = 0,
        MachineControlEventBus? controlEvents = null)
    {
        _credentials = credentials;
        _session = session;
        _http = http;
        _options = options;
        _logger = logger;
        // A negative starting sequence, for example -5, becomes 0.
        _initialMessageSeq = Math.Max(0, initialMessageSeq);
        _controlEvents = controlEvents;
        Rpc = new RpcHandlerManager(session.Id, session.EncryptionKey, logger);
    }

    /// <summary>Session id this socket is bound to.</summary>
    public string SessionId => _session.Id;

    /// <summary>
    /// Establish the daemon↔server connection for this session using the bundled local runtime.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Startup log for the session.
        _logger.LogInformation("Session {SessionId} using HTTP outbox + SignalR invalidations.", _session.Id);

        // Subscribe before StartAsync so events fired while the receiver starts aren't lost.
        var receiver = new BundledLocalSessionMessageReceiver(
            _credentials,
            _session,
            _options,
            _http,
            _logger,
            _initialMessageSeq);
        // Stored before StartAsync so that a later dispose can reach the receiver even if startup
        // is still in progress.
        _sessionReceiver = receiver;
        // The forwarders check this socket's events on each message, so handlers attached to the
        // socket after ConnectAsync still receive messages.
        receiver.OnUserMessage += msg => OnUserMessage?.Invoke(msg);
        receiver.OnMetadataUpdate += md => OnMetadataUpdate?.Invoke(md);
        // Lets the control bus trigger a receiver refresh for this session id. When no bus was
        // supplied, the registration stays null.
        _controlRegistration = _controlEvents?.Register(
            _session.Id,
            refreshToken => receiver.RefreshAsync(refreshToken));

        // Starts the receiver, then waits for the control bus connection only when a bus exists.
        await receiver.StartAsync(ct).ConfigureAwait(false);
        if (_controlEvents is not null)
            await _controlEvents.WaitUntilConnectedAsync(ct).ConfigureAwait(false);

        // The pulse is created here but not started. Its ticks go through
        // QueueSessionActivityAsync, so they share the single-flight activity chain with
        // SetThinking.
        _alivePulse = new SessionAlivePulse(
            QueueSessionActivityAsync,
            _options.Value.SessionAliveInterval,
            _logger);
    }

    /// <summary>
    /// Begin the off-turn activity lease once the adapter has installed its completion
    /// callback.
    /// </summary>
    public void StartLiveness() => _alivePulse?.Start();

    /// <summary>Update the live has-work/thinking bits (no-op if liveness isn't running).</summary>
    public void SetThinking(bool thinking)
    {
        // Updates the pulse when one exists, and posts the new state immediately either way. The
        // discarded task logs its own failures inside PostSessionActivityAfterAsync.
        _alivePulse?.SetThinking(thinking);
        _ = QueueSessionActivityAsync(thinking, CancellationToken.None);
    }

    /// <summary>Stop the eager keep-alive loop deterministically.</summary>
    public async ValueTask StopLivenessAsync()
    {
        // The exchange makes repeated calls harmless: any later caller sees null and returns
        // without doing anything.
        var pulse = Interlocked.Exchange(ref _alivePulse, null);
        if (pulse is not null)
            await pulse.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Encrypt a plaintext envelope with the session's dataKey and queue it in the
    /// outbox that is posted to the server.
    /// </summary>
    public void SendEnvelope(SessionEnvelope envelope) =>
        EnqueueEnvelope(envelope, Guid.NewGuid().ToString("D"));

    /// <summary>
    /// Validates the local file, uploads it as multipart form data to the session's files endpoint,
    /// and maps the server's JSON reply into a published artifact.
    /// </summary>
    public async Task<CodeAgentPublishedArtifact> PublishArtifactAsync(
        CodeAgentToolArtifact artifact,
        CancellationToken ct = default)
    {
        // A null artifact throws. The file must exist, and its length is checked before it is
        // opened.
        ArgumentNullException.ThrowIfNull(artifact);
        var file = new FileInfo(artifact.FilePath);
        if (!file.Exists) throw new FileNotFoundException("Tool artifact was not found.", artifact.FilePath);
        // The limit is 8 × 1024 × 1024 = 8,388,608 bytes. A file of exactly that size is accepted,
        // and one byte more throws.
        if (file.Length > 8 * 1024 * 1024)
            throw new InvalidOperationException("Tool artifact exceeds the bounded 8 MiB attachment size.");

        // A blank or whitespace display name falls back to the file name taken from the path.
        var filename = string.IsNullOrWhiteSpace(artifact.DisplayName)
            ? Path.GetFileName(artifact.FilePath)
            : artifact.DisplayName;
        // The trailing slash is trimmed so the joined path never has a double slash, and the
        // session id is escaped as one path segment.
        var uri = $"{_options.Value.EffectiveServerUrl.TrimEnd('/')}/v3/sessions/{Uri.EscapeDataString(_session.Id)}/files";
        using var form = new MultipartFormDataContent();
        // The stream is opened read-only, allows other readers, and is disposed when the method
        // ends after the response has been read.
        await using var stream = new FileStream(
            artifact.FilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 64 * 1024,
            FileOptions.SequentialScan);
        using var content = new StreamContent(stream);
        // The media type is added as given, without header parsing.
        content.Headers.TryAddWithoutValidation("Content-Type", artifact.MediaType);
        form.Add(content, "file", filename);
        // Sends the fixed delivery value "inline" alongside the file part.
        form.Add(new StringContent("inline"), "delivery");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = form };
        // Authorization is attached to this specific request after its content is built.
        DpopRequestExtensions.AddDramenexAuthorization(request, _credentials);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so that the failure message can include the
        // server's text.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"Artifact upload failed with HTTP {(int)response.StatusCode}: {body}");

        // A JSON null reply throws here. Any parsing failure surfaces as a JsonException from
        // Deserialize.
        var uploaded = JsonSerializer.Deserialize<UploadedAttachmentResponse>(body, PostJson)
            ?? throw new InvalidOperationException("Artifact upload returned an invalid response.");
        // The content type falls back to the artifact's media type, width and height come from the
        // local artifact, and the path is built from the escaped server id.
        return new CodeAgentPublishedArtifact(uploaded.Ref, uploaded.Filename, uploaded.Size,
            uploaded.ContentType ?? artifact.MediaType, artifact.Width, artifact.Height,
            "/v1/files/" + Uri.EscapeDataString(uploaded.Ref));
    }

    /// <summary>
    /// Queues the envelope under a caller-chosen local id, then waits for the drain. The id is
    /// trimmed, so " abc " is sent as "abc"; whitespace-only or null ids throw first.
    /// </summary>
    internal async Task PersistEnvelopeAsync(SessionEnvelope envelope, string stableLocalId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stableLocalId);
        EnqueueEnvelope(envelope, stableLocalId.Trim());
        // Waits for the current drain, which may also be posting entries queued by other callers.
        await FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Submit one workflow-event user message and return its server-chosen conversation
    /// identity. The local identity is derived from the workflow delivery id.
    /// </summary>
    internal async Task<PersistedUserMessageReceipt> PersistWorkflowAgentEventMessageAsync(
        string text,
        WorkflowEventContext workflowEventContext,
        string stableLocalId,
        CancellationToken ct = default)
    {
        // The text must not be blank and the context must not be null. The id check below then
        // ties the local id to the delivery.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        ArgumentNullException.ThrowIfNull(workflowEventContext);
        // Ordinal exact match. For a DeliveryId of "d7", only "daemon:wf-event:d7" is accepted,
        // and any other id throws before anything is sent.
        if (!string.Equals(
                stableLocalId,
                $"daemon:wf-event:{workflowEventContext.DeliveryId}",
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "workflow_agent_event_local_id_mismatch", nameof(stableLocalId));
        }

        // The text is sent untrimmed here, unlike the workbench path. The meta block carries the
        // whole workflow context.
        var body = new
        {
            role = "user",
            content = new { text },
            meta = new { sentFrom = "new", workflowEvent = workflowEventContext },
        };
        // Round-trips the anonymous object through WireJson.Default into a JsonElement, which is
        // the form EncryptWithDataKey takes.
        var plaintext = JsonSerializer.Deserialize<JsonElement>(
            JsonSerializer.SerializeToUtf8Bytes(body, WireJson.Default),
            WireJson.Default);
        var ciphertext = NaClCrypto.EncryptWithDataKey(plaintext, _session.EncryptionKey);
        var encrypted = Convert.ToBase64String(ciphertext);
        // Posted directly rather than through the outbox, because the caller needs the
        // server-assigned receipt from this response.
        var uri = $"{_options.Value.EffectiveServerUrl.TrimEnd('/')}/v3/sessions/{Uri.EscapeDataString(_session.Id)}/messages";
        // The request carries workflowDeliveryId at the top level next to a one-item messages
        // array.
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = JsonContent.Create(new
            {
                workflowDeliveryId = workflowEventContext.DeliveryId,
                messages = new[]
                {
                    new { content = encrypted, localId = stableLocalId },
                },
            }, options: PostJson),
        };
        DpopRequestExtensions.AddDramenexAuthorization(request, _credentials);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // A non-success status throws an HttpRequestException to the caller, since this path has
        // no retry.
        response.EnsureSuccessStatusCode();
        var appended = (await response.Content.ReadFromJsonAsync<AppendSessionMessagesResponse>(PostJson, ct)
            .ConfigureAwait(false)) ?? throw new InvalidOperationException(
                "workflow_agent_event_message_receipt_missing");
        // Finds the receipt by ordinal local id. No match yields null, and two matches make
        // SingleOrDefault throw.
        var receipt = appended.Messages.SingleOrDefault(message => string.Equals(message.LocalId, stableLocalId, StringComparison.Ordinal));
        // A usable receipt needs a non-blank id and a seq of at least 1. Otherwise the same
        // missing-receipt error is raised as for an empty reply.
        if (receipt is null || string.IsNullOrWhiteSpace(receipt.Id) || receipt.Seq < 1)
        {
            throw new InvalidOperationException("workflow_agent_event_message_receipt_missing");
        }
        return new PersistedUserMessageReceipt(receipt.Id, receipt.Seq);
    }

    /// <summary>
    /// Submit one initial project-workbench message and return its server-chosen
    /// conversation identity once delivered to the session receiver.
    /// </summary>
    internal async Task<PersistedUserMessageReceipt> PersistWorkbenchInitialUserMessageAsync(
        string text,
        string workItemId,
        long reviewedRevision,
        string stableLocalId,
        string permissionMode,
        string model,
        bool fastMode,
        string? integrationAccountId,
        CancellationToken ct = default)
    {
        // Both strings must be non-blank and the revision at least 1, so a revision of 0 throws
        // ArgumentOutOfRangeException.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        ArgumentException.ThrowIfNullOrWhiteSpace(workItemId);
        if (reviewedRevision < 1) throw new ArgumentOutOfRangeException(nameof(reviewedRevision));
        // The local id must equal the one WorkbenchInitialUserMessageLocalId derives from the same
        // work item and revision.
        if (!string.Equals(
                stableLocalId,
                WorkbenchInitialUserMessageLocalId(workItemId, reviewedRevision),
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "workbench_initial_message_local_id_mismatch", nameof(stableLocalId));
        }

        // The text is trimmed before encryption. The meta block records the mode, model and
        // work-item fields alongside the reviewed revision.
        var body = new
        {
            role = "user",
            content = new { text = text.Trim() },
            meta = new
            {
                sentFrom = "new",
                effectiveMode = "managed",
                permissionMode,
                model,
                fastMode,
                integrationAccountId,
                workItemId,
                reviewedRevision,
            },
        };
        // Same JsonElement round-trip and encryption as the workflow path.
        var plaintext = JsonSerializer.Deserialize<JsonElement>(
            JsonSerializer.SerializeToUtf8Bytes(body, WireJson.Default),
            WireJson.Default);
        var ciphertext = NaClCrypto.EncryptWithDataKey(plaintext, _session.EncryptionKey);
        var encrypted = Convert.ToBase64String(ciphertext);
        // Posted directly to the messages endpoint, bypassing the outbox, so the receipt can be
        // read.
        var uri = $"{_options.Value.EffectiveServerUrl.TrimEnd('/')}/v3/sessions/{Uri.EscapeDataString(_session.Id)}/messages";
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = JsonContent.Create(new
            {
                messages = new[]
                {
                    new { content = encrypted, localId = stableLocalId },
                },
            }, options: PostJson),
        };
        DpopRequestExtensions.AddDramenexAuthorization(request, _credentials);
        using var response = await _http
            .SendAsync(request, ct)
            .ConfigureAwait(false);
        // Any non-success status throws, and nothing is queued for retry.
        response.EnsureSuccessStatusCode();
        // A JSON null body throws the missing-receipt error.
        var appended = await response.Content
            .ReadFromJsonAsync<AppendSessionMessagesResponse>(PostJson, ct)
            .ConfigureAwait(false) ??
            throw new InvalidOperationException("workbench_initial_message_receipt_missing");
        // Same ordinal lookup and validity rules as the workflow path.
        var receipt = appended.Messages.SingleOrDefault(m =>
            string.Equals(m.LocalId, stableLocalId, StringComparison.Ordinal));
        if (receipt is null ||
            string.IsNullOrWhiteSpace(receipt.Id) ||
            receipt.Seq < 1)
        {
            throw new InvalidOperationException("workbench_initial_message_receipt_missing");
        }
        // Make sure the session receiver has delivered the committed message before returning.
        if (_sessionReceiver is { } receiver)
        {
            // Waits until the receiver has delivered this id, seq and local id, so the caller's
            // receipt matches a message already seen locally.
            await receiver.EnsureMessageDeliveredAsync(
                    receipt.Id,
                    receipt.Seq,
                    stableLocalId,
                    ct)
                .ConfigureAwait(false);
        }

        return new PersistedUserMessageReceipt(receipt.Id, receipt.Seq);
    }

    /// <summary>
    /// Shared by callers and the check above, so both sides derive the same id from the same
    /// inputs.
    /// </summary>
    internal static string WorkbenchInitialUserMessageLocalId(string workItemId, long reviewedRevision) =>
        ProjectIntelligenceWorkbenchInitialMessage.CreateLocalId(workItemId, reviewedRevision);

    /// <summary>
    /// Encrypts outside the lock, appends under the lock, then makes sure a drain is running.
    /// Throws when disposed or full, and in that case nothing is queued.
    /// </summary>
    private void EnqueueEnvelope(SessionEnvelope envelope, string localId)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        _logger.LogInformation(
            "session {SessionId} queue envelope: id={Id} role={Role} event={Event} turn={Turn}.",
            _session.Id, envelope.Id, envelope.Role, envelope.Ev.GetType().Name, envelope.Turn ?? "<none>");
        // Wraps the envelope as type "session" with an ev marker of t = "cli" before encryption.
        var plaintext = JsonSerializer.Deserialize<JsonElement>(
            JsonSerializer.SerializeToUtf8Bytes(new { type = "session", data = envelope, ev = new { t = "cli" } }, WireJson.Default),
            WireJson.Default);
        var ciphertext = NaClCrypto.EncryptWithDataKey(plaintext, _session.EncryptionKey);
        var encrypted = Convert.ToBase64String(ciphertext);
        var entry = new OutboxEntry(encrypted, localId);

        // The disposed check shares the lock that DisposeAsync uses to set the flag, so an add can
        // never slip in after disposal begins.
        lock (_outboxLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // At 10,000 pending entries the next enqueue throws, so the outbox accepts at most
            // 10,000 entries this way.
            if (_outbox.Count >= MaxOutboxEntries)
            {
                throw new InvalidOperationException(
                    $"session {_session.Id} outbox is full ({MaxOutboxEntries} pending entries)");
            }

            _outbox.Add(entry);
        }
        // The drain uses the socket's shutdown token, not a caller's token. The result is
        // discarded because failures are retried inside the loop.
        _ = EnsureFlushOutboxAsync(_shutdownCts.Token);
    }

    /// <summary>
    /// Wait for the currently queued outgoing messages to be posted.
    /// </summary>
    public Task FlushAsync(CancellationToken ct = default) =>
        EnsureFlushOutboxAsync(ct).WaitAsync(ct);

    /// <summary>
    /// Make this idle session promote and reconcile one queued message.
    ///
    /// <para>
    /// Flush first so every previously queued envelope reaches the server before the queue
    /// claim publishes the next user message. Only after the claim succeeds does the daemon ask
    /// the receiver to refresh. Returning false leaves the caller's in-memory queue unchanged.
    /// </para>
    /// </summary>
    public Task<bool> ClaimNextQueuedMessageAfterFlushAsync(CancellationToken ct = default)
    {
        // Without a cancellable caller token, the claim is bound to the socket's lifetime.
        var effectiveToken = ct.CanBeCanceled ? ct : _shutdownCts.Token;
        // Chains the new claim after the previous one under the lock, so claims run strictly in
        // call order.
        lock (_queuedMessageClaimLock)
        {
            var task = ClaimNextQueuedMessageAfterAsync(_queuedMessageClaimTail, effectiveToken);
            _queuedMessageClaimTail = task;
            return task;
        }
    }

    /// <summary>
    /// Stream an in-flight conversational text delta (regular or thinking text) to the
    /// server's session stream.
    /// </summary>
    public void EmitStreamDelta(string turnId, string text, bool thinking, string model)
    {
        // Encryption or serialization failures are logged at debug level and the delta is dropped.
        // No exception reaches the caller.
        try
        {
            // Per-socket monotonic seq so a receiver can detect a missed delta.
            var seq = Interlocked.Increment(ref _streamSeq);
            // Carries the turn, the model and whether the text is thinking text, plus the
            // per-socket seq.
            var body = new { text, thinking, turnId, model, seq };
            var bodyBytes = JsonSerializer.SerializeToUtf8Bytes(body, WireJson.Default);
            var elem = JsonSerializer.Deserialize<JsonElement>(bodyBytes, WireJson.Default);
            var ciphertext = NaClCrypto.EncryptWithDataKey(elem, _session.EncryptionKey);
            var encrypted = Convert.ToBase64String(ciphertext);
            // Fire-and-forget so the emitting path never waits on a server round-trip.
            _ = EmitStreamDeltaHttpAsync(encrypted);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "session-stream encrypt failed.");
        }
    }

    /// <summary>
    /// Posts one delta with a send-time timestamp in Unix milliseconds. It takes no cancellation
    /// token, and every failure is logged at debug level and swallowed.
    /// </summary>
    private async Task EmitStreamDeltaHttpAsync(string ciphertextB64)
    {
        try
        {
            var uri = $"{_options.Value.EffectiveServerUrl.TrimEnd('/')}/v3/sessions/{Uri.EscapeDataString(_session.Id)}/stream-deltas";
            using var req = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = JsonContent.Create(new
                {
                    content = ciphertextB64,
                    createdAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                }, options: PostJson),
            };
            DpopRequestExtensions.AddDramenexAuthorization(req, _credentials);
            // The response is disposed without checking its status.
            using var _ = await _http.SendAsync(req).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "session-stream http post failed.");
        }
    }

    /// <summary>
    /// Backing field for NotificationEmitter, filled on first access.
    /// </summary>
    private Dramenex.CodeAgent.ISessionNotificationEmitter? _notificationEmitter;

    /// <summary>
    /// Notification emitter scoped to this session, created on first use.
    /// </summary>
    public Dramenex.CodeAgent.ISessionNotificationEmitter NotificationEmitter =>
        _notificationEmitter ??= new SessionScopedNotificationEmitter(
            _credentials,
            _session,
            _options.Value.EffectiveServerUrl.TrimEnd('/'),
            _http,
            _logger);

    public void RegisterRpcMethod(string method)
    {
        // Daemon-internal handlers are not bound through the generic client-RPC callback.
    }

    /// <summary>
    /// Also a no-op, matching RegisterRpcMethod.
    /// </summary>
    public void UnregisterRpcMethod(string method)
    {
    }

    /// <summary>
    /// Encrypts each notification with the session's data key and posts it to the session's
    /// notifications endpoint without waiting. The live state sent with it is derived from the
    /// notification category.
    /// </summary>
    private sealed class SessionScopedNotificationEmitter(
        Credentials credentials,
        SessionDescriptor session,
        string serverUrl,
        HttpClient http,
        ILogger logger) : Dramenex.CodeAgent.ISessionNotificationEmitter
    {
        public void EmitNotification(string notificationId, SessionNotificationEvent notification)
        {
            try
            {
                // Serializes the notification fields with seq fixed at 0 and the caller's id, then
                // converts the result to a JsonElement for encryption.
                var canonicalEnvelope = JsonSerializer.Deserialize<JsonElement>(
                    JsonSerializer.SerializeToUtf8Bytes(
                        new
                        {
                            id = notificationId,
                            seq = 0,
                            notification.Category,
                            notification.Title,
                            notification.Body,
                            notification.Kind,
                            notification.Urgency,
                            notification.DeepLink,
                            notification.CollapseId,
                            notification.ThreadId,
                            notification.NativeMode,
                            notification.TargetOs,
                            notification.RequestId,
                            notification.WorkflowRunId,
                        },
                        WireJson.Default),
                    WireJson.Default);
                var ciphertext = NaClCrypto.EncryptWithDataKey(
                    canonicalEnvelope,
                    session.EncryptionKey);
                var encrypted = Convert.ToBase64String(ciphertext);
                // Fire-and-forget. PostAsync logs its own failures.
                _ = PostAsync(encrypted, SessionNotificationSupport.LiveStateForCategory(notification.Category));
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "session-notification encrypt failed.");
            }
        }

        /// <summary>
        /// Sends the ciphertext, a Unix-millisecond timestamp and the live state. It has no
        /// cancellation, leaves the response status unchecked, and swallows errors.
        /// </summary>
        private async Task PostAsync(string ciphertextB64, string liveState)
        {
            try
            {
                var uri = $"{serverUrl}/v3/sessions/{Uri.EscapeDataString(session.Id)}/notifications";
                using var req = new HttpRequestMessage(HttpMethod.Post, uri)
                {
                    Content = JsonContent.Create(new
                    {
                        content = ciphertextB64,
                        createdAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        liveState,
                    }, options: PostJson),
                };
                DpopRequestExtensions.AddDramenexAuthorization(req, credentials);
                using var _ = await http.SendAsync(req).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "session-notification http post failed.");
            }
        }
    }

    /// <summary>
    /// Stop the SignalR receiver bound to this session and drain the outbox queue to the server.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Setting the flag under the outbox lock makes a second DisposeAsync return immediately
        // and makes later enqueues throw ObjectDisposedException.
        lock (_outboxLock)
        {
            if (_disposed) return;
            _disposed = true;
        }

        // Unregisters from the control bus first, so bus refreshes stop reaching the receiver
        // before it is disposed.
        _controlRegistration?.Dispose();
        _controlRegistration = null;
        if (_sessionReceiver is not null)
        {
            await _sessionReceiver.DisposeAsync().ConfigureAwait(false);
            _sessionReceiver = null;
        }

        // Best-effort: stop the eager keep-alive loop.
        await StopLivenessAsync().ConfigureAwait(false);

        // Cancelling stops a background drain started from EnqueueEnvelope: it requeues its batch
        // and rethrows. Claims that fell back to the shutdown token are cancelled too.
        _shutdownCts.Cancel();

        // Snapshot of the drain task, taken after cancellation so the 2-second wait below mostly
        // covers an in-flight post.
        var activeFlush = Volatile.Read(ref _flushTask);
        if (activeFlush is not null)
        {
            try
            {
                // An OperationCanceledException is expected when the drain stops on the cancelled
                // token. A TimeoutException means it is still running after 2 seconds.
                await activeFlush.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (TimeoutException)
            {
            }
        }

        // If the drain is still running, the final flush is skipped so that it does not take and
        // post entries alongside that drain. Whatever remains is only logged.
        if (activeFlush is not null && !activeFlush.IsCompleted)
        {
            LogAbandonedOutbox();
            _shutdownCts.Dispose();
            return;
        }

        // A single final attempt with a 5-second deadline and no retry delay.
        using var flushCts = new CancellationTokenSource(DisposeFlushTimeout);
        try
        {
            // On failure FlushOutboxOnceAsync puts the batch back first, so LogAbandonedOutbox
            // counts those entries.
            await FlushOutboxOnceAsync(flushCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            LogAbandonedOutbox();
        }
        catch (TimeoutException)
        {
            LogAbandonedOutbox();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "session {SessionId} final outbox flush failed during dispose.", _session.Id);
            LogAbandonedOutbox();
        }
        finally
        {
            // The token source is disposed on every exit path after the final flush.
            _shutdownCts.Dispose();
        }
    }

    /// <summary>
    /// Waits for the previous claim, flushes the outbox, asks the server to claim the next queued
    /// message, and refreshes the receiver only after a successful claim. The result is true only
    /// when a message was claimed.
    /// </summary>
    private async Task<bool> ClaimNextQueuedMessageAfterAsync(
        Task previous,
        CancellationToken ct)
    {
        // Tells the catch block whether the server had already promoted a message before the
        // failure.
        var promoted = false;
        try
        {
            // Claims run one after another.
            await previous.ConfigureAwait(false);
        }
        catch
        {
            // This method's caller is the only observer of a prior claim failure.
        }

        try
        {
            // Uses the same token as the claim, so cancelling it also abandons the wait for the
            // flush.
            await FlushAsync(ct).ConfigureAwait(false);
            var uri = $"{_options.Value.EffectiveServerUrl.TrimEnd('/')}/v3/sessions/{Uri.EscapeDataString(_session.Id)}/queued-messages/claim-next";
            using var request = new HttpRequestMessage(HttpMethod.Post, uri);
            DpopRequestExtensions.AddDramenexAuthorization(request, _credentials);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            // 410 Gone means the session no longer exists. That returns false without treating it
            // as an error.
            if (response.StatusCode == HttpStatusCode.Gone)
            {
                _logger.LogInformation(
                    "session {SessionId} disappeared while claiming its next queued message.",
                    _session.Id);
                return false;
            }

            // Any other non-success status throws and is handled by the general catch, which
            // returns false.
            response.EnsureSuccessStatusCode();
            var payload = await response.Content
                .ReadFromJsonAsync<QueuedMessageClaimResponse>(PostJson, ct)
                .ConfigureAwait(false);
            // A null payload or delivered=false both mean no message was promoted.
            if (payload?.Claimed != true) return false;

            // From here on the server has claimed the message, so any later failure is logged as a
            // reconcile problem rather than a failed claim.
            promoted = true;
            // Local copy, because DisposeAsync can null the field concurrently.
            var receiver = _sessionReceiver;
            if (receiver is not null)
                await receiver.RefreshAsync(ct).ConfigureAwait(false);

            _logger.LogInformation(
                "session {SessionId} promoted and reconciled one queued user message.",
                _session.Id);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            if (promoted)
            {
                // The server has already promoted the message; the receiver reconciles it later.
                _logger.LogWarning(
                    ex,
                    "session {SessionId} promoted a queued message but could not reconcile it immediately; the durable message receiver will retry it.",
                    _session.Id);
            }
            else
            {
                // The claim did not succeed, so the caller keeps its in-memory queue.
                _logger.LogWarning(
                    ex,
                    "session {SessionId} could not promote its next queued message; it will be retried after a later turn or restart.",
                    _session.Id);
            }
            // The caller sees false on every failure, whether or not a message had been promoted.
            return false;
        }
    }

    /// <summary>
    /// Queue one idle/thinking update. The single-flight request acquires its DPoP nonce and
    /// nonce lock at send time; capturing its HttpRequestMessage before waiting for the previous
    /// request would send an already-consumed nonce after a slower response.
    /// </summary>
    private Task QueueSessionActivityAsync(bool thinking, CancellationToken ct)
    {
        // Chains the activity push after the current tail under the lock, so pulse ticks and
        // SetThinking calls are posted one at a time and in order.
        lock (_activityWriteLock)
        {
            _activityWriteTail = PostSessionActivityAfterAsync(_activityWriteTail, thinking, ct);
            return _activityWriteTail;
        }
    }

    /// <summary>
    /// Ignores the previous push's outcome, then posts active = true with the thinking bit.
    /// Cancellation of its token is silent and other failures are logged at debug level.
    /// </summary>
    private async Task PostSessionActivityAfterAsync(Task previous, bool thinking, CancellationToken ct)
    {
        try { await previous.ConfigureAwait(false); }
        catch { /* best-effort telemetry */ }
        try
        {
            // Uses the /v1 session path, while message posts use /v3.
            var uri = $"{_options.Value.EffectiveServerUrl.TrimEnd('/')}/v1/sessions/{Uri.EscapeDataString(_session.Id)}/active";
            using var req = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = JsonContent.Create(new { active = true, thinking }),
            };
            DpopRequestExtensions.AddDramenexAuthorization(req, _credentials);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "session {SessionId} activity push failed (best-effort, ignored).", _session.Id);
        }
    }

    /// <summary>
    /// Start at most one drain and track its task.
    /// </summary>
    private Task EnsureFlushOutboxAsync(CancellationToken ct)
    {
        // Only the caller that flips the flag from 0 to 1 starts a loop. Other callers get the
        // tracked task, or a completed task if none has been recorded.
        if (Interlocked.CompareExchange(ref _flushing, 1, 0) != 0)
            return Volatile.Read(ref _flushTask) ?? Task.CompletedTask;

        var task = FlushOutboxLoopAsync(ct);
        Volatile.Write(ref _flushTask, task);
        return task;
    }

    /// <summary>
    /// Repeatedly takes the whole outbox as one batch and posts it, until the outbox is found
    /// empty. A failed batch goes back to the front and is retried after one second, with no limit
    /// on attempts until it succeeds or the token is cancelled.
    /// </summary>
    private async Task FlushOutboxLoopAsync(CancellationToken ct)
    {
        while (true)
        {
            List<OutboxEntry> batch;
            lock (_outboxLock)
            {
                // The empty check and the flag reset happen under the same lock that
                // EnqueueEnvelope uses to append.
                if (_outbox.Count == 0)
                {
                    _flushing = 0;
                    break;
                }

                // The batch is a snapshot, and clearing the list lets new enqueues accumulate for
                // the next round.
                batch = [.. _outbox];
                _outbox.Clear();
            }

            try
            {
                await PostOutboxBatchAsync(batch, ct).ConfigureAwait(false);
                _logger.LogInformation("session {SessionId} flushed {Count} envelope(s) to server.", _session.Id, batch.Count);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // On cancellation the batch returns to the front, the flag is cleared and the
                // exception is rethrown, so awaiting callers see cancellation.
                RequeueFront(batch);
                lock (_outboxLock) _flushing = 0;
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Outbox flush for session {SessionId} failed; re-queueing {Count} entries.", _session.Id, batch.Count);
                // Example: batch [a, b] fails while c is queued. The outbox becomes [a, b, c], and
                // the next round posts all three in that order.
                RequeueFront(batch);
                try
                {
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the retry delay also clears the flag before rethrowing.
                    // The batch was already requeued above.
                    lock (_outboxLock) _flushing = 0;
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Posts whatever is queued exactly once. On any failure the batch is put back and the
    /// exception propagates to DisposeAsync.
    /// </summary>
    private async Task FlushOutboxOnceAsync(CancellationToken ct)
    {
        var batch = TakeOutboxBatch();
        if (batch.Count == 0) return;

        try
        {
            await PostOutboxBatchAsync(batch, ct).ConfigureAwait(false);
        }
        catch
        {
            RequeueFront(batch);
            throw;
        }
    }

    /// <summary>
    /// Returns a copy of the queued entries and empties the outbox in one locked step, or an empty
    /// list when nothing is queued.
    /// </summary>
    private List<OutboxEntry> TakeOutboxBatch()
    {
        lock (_outboxLock)
        {
            if (_outbox.Count == 0) return [];
            var batch = new List<OutboxEntry>(_outbox);
            _outbox.Clear();
            return batch;
        }
    }

    /// <summary>
    /// Sends the batch as {"messages": [...]} using the record's content/localId names. Any
    /// non-success status throws, and the callers decide whether to retry.
    /// </summary>
    private async Task PostOutboxBatchAsync(List<OutboxEntry> batch, CancellationToken ct)
    {
        var uri = $"{_options.Value.EffectiveServerUrl.TrimEnd('/')}/v3/sessions/{Uri.EscapeDataString(_session.Id)}/messages";
        using var req = new HttpRequestMessage(HttpMethod.Post, uri) { Content = JsonContent.Create(new { messages = batch }, options: PostJson) };
        DpopRequestExtensions.AddDramenexAuthorization(req, _credentials);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Inserting at index 0 keeps failed entries ahead of newer ones. InsertRange does not check
    /// MaxOutboxEntries, so the count can go above it, and EnqueueEnvelope then refuses entries
    /// until it drops.
    /// </summary>
    private void RequeueFront(List<OutboxEntry> batch)
    {
        lock (_outboxLock)
        {
            _outbox.InsertRange(0, batch);
        }
    }

    /// <summary>
    /// Reads the count under the lock and warns only when entries remain.
    /// </summary>
    private void LogAbandonedOutbox()
    {
        int count;
        lock (_outboxLock)
            count = _outbox.Count;

        if (count > 0)
        {
            _logger.LogWarning(
                "session {SessionId} disposed with {Count} unflushed outbox envelope(s).",
                _session.Id, count);
        }
    }

    // -------------------------------------------------------------------
    // Code-usage reporting.
    // Posts the per-message token counts to the server's `/v1/usage`
    // endpoint (camelCase keys).
    //
    // This is a best-effort side-channel. A failed POST is logged as a
    // warning and ignored so a usage report never fails the caller.
    // -------------------------------------------------------------------

    /// <summary>
    /// Report a code usage event for this session
    /// (model, prompt/completion/total tokens, optional reasoning + cache splits).
    /// </summary>
    public async Task PostCodeUsageAsync(
        string model,
        int promptTokens,
        int completionTokens,
        int totalTokens,
        int? reasoningTokens,
        int? cachedPromptTokens,
        CancellationToken ct = default)
    {
        // Every failure, including cancellation and non-success statuses, is caught and logged as
        // a warning, so callers never see an exception.
        try
        {
            // Posted to the server-wide usage endpoint, with the session id carried in the body.
            var uri = $"{_options.Value.EffectiveServerUrl.TrimEnd('/')}/v1/usage";
            using var req = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = JsonContent.Create(new
                {
                    id = Guid.NewGuid().ToString("D"),
                    sessionId = _session.Id,
                    model,
                    promptTokens,
                    completionTokens,
                    totalTokens,
                    reasoningTokens = reasoningTokens ?? 0,
                    cachedPromptTokens = cachedPromptTokens ?? 0,
                }, options: PostJson),
            };
            DpopRequestExtensions.AddDramenexAuthorization(req, _credentials);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "session {SessionId} usage report failed (best-effort, ignored).", _session.Id);
        }
    }

    /// <summary>
    /// POST /v1/sessions/{sid}/attention { attention: 'needs-input' | 'idle' }.
    ///
    /// <para>
    /// Writes are single-flight and ordered. Every write regenerates its DPoP request after the
    /// previous write-path HTTP request has completed, preventing a slower response from
    /// consuming a request nonce and forcing a 401/retry while a newer local transition waits.
    /// </para>
    /// </summary>
    public Task PostSessionAttentionAsync(string attention, CancellationToken ct = default)
    {
        // Chains the write after the current tail under the lock, so attention changes reach the
        // server in call order.
        lock (_attentionWriteLock)
        {
            _attentionWriteTail = PostSessionAttentionAfterAsync(_attentionWriteTail, attention, ct);
            return _attentionWriteTail;
        }
    }

    /// <summary>
    /// Ignores the previous write's outcome and builds its own request only after that write has
    /// completed. Failures, including cancellation, are logged as warnings.
    /// </summary>
    private async Task PostSessionAttentionAfterAsync(Task previous, string attention, CancellationToken ct)
    {
        try { await previous.ConfigureAwait(false); }
        catch { /* A prior best-effort write failure must not poison newer state transitions. */ }

        try
        {
            // The attention value is sent as given, and nothing here checks it against any allowed
            // set.
            var uri = $"{_options.Value.EffectiveServerUrl.TrimEnd('/')}/v1/sessions/{Uri.EscapeDataString(_session.Id)}/attention";
            using var req = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = JsonContent.Create(new { attention }, options: PostJson),
            };
            DpopRequestExtensions.AddDramenexAuthorization(req, _credentials);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "session {SessionId} attention write failed (best-effort, ignored).", _session.Id);
        }
    }

    // -------------------------------------------------------------------
    // Analytics event reporting.
    // Posts lifecycle rows to `/v1/analytics/events`, stamped with this
    // session's id.
    //
    // Best-effort only: failures are logged at debug and ignored.
    // -------------------------------------------------------------------

    /// <summary>
    /// Report a lifecycle row for this session.
    /// </summary>
    public async Task PostAnalyticsEventAsync(
        CodeAgentLifecycleEvent lifecycle,
        CancellationToken ct = default)
    {
        // All failures, including cancellation and non-success statuses, are caught and logged at
        // debug level.
        try
        {
            var uri = $"{_options.Value.EffectiveServerUrl.TrimEnd('/')}/v1/analytics/events";
            // Sends a one-item array holding a copy of the event whose SessionId is replaced with
            // this socket's session id.
            using var req = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = JsonContent.Create(
                    new[] { lifecycle with { SessionId = _session.Id } }, options: PostJson),
            };
            DpopRequestExtensions.AddDramenexAuthorization(req, _credentials);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "session {SessionId} analytics event failed (best-effort, ignored).", _session.Id);
        }
    }

    /// <summary>
    /// Maps the server's "delivered" field to Claimed. A missing field reads as false.
    /// </summary>
    private sealed record QueuedMessageClaimResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("delivered")] bool Claimed);

    /// <summary>
    /// Server reply to a file upload. PublishArtifactAsync builds its result from Ref, Filename,
    /// Size and ContentType.
    /// </summary>
    private sealed record UploadedAttachmentResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Ref,
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Filename,
        [property: System.Text.Json.Serialization.JsonPropertyName("size")] long Size,
        [property: System.Text.Json.Serialization.JsonPropertyName("contentType")] string? ContentType,
        [property: System.Text.Json.Serialization.JsonPropertyName("url")] string Url,
        [property: System.Text.Json.Serialization.JsonPropertyName("agentUrl")] string AgentUrl);

    /// <summary>
    /// The messages array may be absent from the reply. Messages then returns an empty list, so the
    /// receipt lookups find nothing and throw the missing-receipt error.
    /// </summary>
    private sealed record AppendSessionMessagesResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("messages")]
        IReadOnlyList<AppendSessionMessageReceipt>? MessageRows = null)
    {
        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyList<AppendSessionMessageReceipt> Messages =>
            MessageRows ?? Array.Empty<AppendSessionMessageReceipt>();
    }

    /// <summary>
    /// One appended row: the server id, the sequence number and the local id used to match it.
    /// </summary>
    private sealed record AppendSessionMessageReceipt(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("seq")] long Seq,
        [property: System.Text.Json.Serialization.JsonPropertyName("localId")] string LocalId);

}
