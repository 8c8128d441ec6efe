using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.CodeAgent;
using Dramenex.Crypto;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions;
using Dramenex.Wire;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Transport;

/// <summary>
/// Reads a session's encrypted messages from the cell (GET /v3/sessions/{id}/messages) after the
/// last seen sequence number, decrypts them with the session's data key and raises each user
/// message once. The cell's invalidations ask for a refresh; a slow poll covers missed ones.
/// </summary>
internal sealed class BundledLocalSessionMessageReceiver(
    Credentials credentials,
    SessionDescriptor session,
    IOptions<DramenexOptions> options,
    HttpClient http,
    ILogger logger,
    int initialMessageSeq) : IAsyncDisposable
{
    /// <summary>
    /// A full page means more messages may follow, so another page is read.
    /// </summary>
    private const int PageSize = 500;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    private static readonly JsonSerializerOptions PageJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// One refresh at a time, so the poll loop and explicit refreshes cannot race on _afterSeq or
    /// deliver a message twice.
    /// </summary>
    private readonly SemaphoreSlim _readGate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds both server ids and local ids. Locked because Seen runs outside the read gate.
    /// </summary>
    private readonly HashSet<string> _delivered = new(StringComparer.Ordinal);
    /// <summary>
    /// Negative starting sequences clamp to 0.
    /// </summary>
    private int _afterSeq = Math.Max(0, initialMessageSeq);
    private Task? _pollLoop;

    public event Action<UserMessage>? OnUserMessage;

    /// <summary>Raised with a session metadata object when a session message carries one.</summary>
    public event Action<JsonElement>? OnMetadataUpdate;

    /// <summary>
    /// The first catch-up read finishes, and its errors reach the caller, before polling starts.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        await RefreshAsync(ct).ConfigureAwait(false);
        _pollLoop = PollAsync(_stop.Token);
    }

    /// <summary>Reads every message after the last seen sequence number.</summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        await _readGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            while (true)
            {
                var url = $"{options.Value.EffectiveServerUrl.TrimEnd('/')}/v3/sessions/{Uri.EscapeDataString(session.Id)}/messages?after_seq={_afterSeq}&limit={PageSize}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.AddDramenexAuthorization(credentials);
                using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var page = await response.Content.ReadFromJsonAsync<StructuredUserInputTranscriptRecovery.MessagePage>(PageJson, ct).ConfigureAwait(false);
                var progressed = false;
                // Sorted so the cursor only moves forward. Repeated or older sequence numbers are
                // skipped.
                foreach (var message in (page?.Messages ?? []).OrderBy(item => item.Seq))
                {
                    if (message.Seq <= _afterSeq) continue;
                    // The cursor moves before delivery, so a message whose handler throws is not
                    // read again.
                    _afterSeq = message.Seq;
                    progressed = true;
                    Deliver(message);
                }
                // Stops on a page with nothing new or fewer than 500 messages. 500 new ones read
                // another page; 120 end the refresh.
                if (!progressed || (page?.Messages.Count ?? 0) < PageSize) return;
            }
        }
        finally { _readGate.Release(); }
    }

    /// <summary>
    /// Returns once the committed message with this id (or local id) has been read; reads up to its
    /// sequence number when it has not been seen yet.
    /// </summary>
    public async Task EnsureMessageDeliveredAsync(string messageId, long sequence, string localId, CancellationToken ct)
    {
        // Already seen by id or local id, or already passed by the cursor: nothing to read.
        if (Seen(messageId, localId) || _afterSeq >= sequence) return;
        await RefreshAsync(ct).ConfigureAwait(false);
        // Still missing after one full refresh counts as a failure.
        if (!Seen(messageId, localId) && _afterSeq < sequence)
            throw new InvalidOperationException("session_message_not_delivered");
    }

    private bool Seen(string messageId, string localId)
    {
        lock (_delivered) return _delivered.Contains(messageId) || _delivered.Contains(localId);
    }

    private void Deliver(StructuredUserInputTranscriptRecovery.MessageWire message)
    {
        lock (_delivered)
        {
            // Ids are recorded before decryption, so undecryptable and non-user messages also
            // count as seen.
            if (message.Id is { Length: > 0 } id) _delivered.Add(id);
            if (message.LocalId is { Length: > 0 } localId) _delivered.Add(localId);
        }
        // Only encrypted content with a non-empty cipher is considered.
        if (message.Content is not { T: "encrypted", C: { Length: > 0 } cipher }) return;
        JsonElement wrapper;
        try
        {
            wrapper = NaClCrypto.DecryptWithDataKey<JsonElement>(Convert.FromBase64String(cipher), session.EncryptionKey);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException or CryptographicException)
        {
            // Logs only ids and sequence numbers, never content.
            logger.LogWarning("Session {SessionId} message {Seq} could not be decrypted.", session.Id, message.Seq);
            return;
        }
        if (wrapper.ValueKind != JsonValueKind.Object || !wrapper.TryGetProperty("role", out var role)) return;
        // Metadata is raised for any role, before the user check. Clone keeps it valid after this
        // method returns.
        if (wrapper.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object
            && meta.TryGetProperty("metadata", out var metadata) && metadata.ValueKind == JsonValueKind.Object)
            OnMetadataUpdate?.Invoke(metadata.Clone());
        if (role.GetString() != "user"
            || !wrapper.TryGetProperty("content", out var content)
            || !content.TryGetProperty("text", out var text)
            || text.ValueKind != JsonValueKind.String)
            return;
        // Without a meta object every field takes its default, with FastMode false.
        var fields = meta.ValueKind == JsonValueKind.Object
            ? meta.Deserialize<UserMessageMeta>(WireJson.Default) ?? new UserMessageMeta()
            : new UserMessageMeta();
        OnUserMessage?.Invoke(new UserMessage(
            text.GetString()!,
            fields.PermissionMode,
            fields.Model,
            fields.Thinking,
            fields.AgentFlags,
            fields.AgentFlagControls,
            fields.TurnIntent,
            fields.FastMode,
            fields.DeliveryStyle,
            fields.WorkItemId,
            message.Id,
            fields.ProjectIntelligenceReferences,
            fields.WorkflowEvent,
            fields.IntegrationAccountId,
            message.Id,
            fields.ProjectIntelligenceWorkItemId,
            fields.ProjectIntelligenceWorkItemRevision));
    }

    /// <summary>
    /// HttpRequestException, including error status codes, is logged and retried on the next tick.
    /// Other exceptions end the loop.
    /// </summary>
    private async Task PollAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try { await RefreshAsync(ct).ConfigureAwait(false); }
                catch (HttpRequestException ex)
                {
                    logger.LogDebug("Session {SessionId} message poll failed: {Error}", session.Id, ex.Message);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels and awaits the loop before disposing the gate, so no refresh still holds it.
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_pollLoop is not null) await _pollLoop.ConfigureAwait(false);
        _stop.Dispose();
        _readGate.Dispose();
    }

    private sealed class UserMessageMeta
    {
        public string? PermissionMode { get; init; }
        public string? Model { get; init; }
        public string? Thinking { get; init; }
        public List<AgentFlagMeta>? AgentFlags { get; init; }
        public List<AgentFlagControl>? AgentFlagControls { get; init; }
        public string? TurnIntent { get; init; }
        public bool FastMode { get; init; }
        public string? DeliveryStyle { get; init; }
        public string? WorkItemId { get; init; }
        public List<CodeAgentProjectIntelligenceReference>? ProjectIntelligenceReferences { get; init; }
        public WorkflowEventContext? WorkflowEvent { get; init; }
        public string? IntegrationAccountId { get; init; }
        public string? ProjectIntelligenceWorkItemId { get; init; }
        public long? ProjectIntelligenceWorkItemRevision { get; init; }
    }
}
