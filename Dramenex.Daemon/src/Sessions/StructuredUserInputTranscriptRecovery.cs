/*
 * Rebuilds the state of structured user-input requests for one session after a restart by paging
 * through its stored messages in sequence order and decrypting each envelope with the session key.
 * A per-scan instance collects requests from tool-call starts of code_request_user_input, terminal
 * answers from their matching tool-call ends, and the IDs of ended turns. Starts are re-registered
 * in the registry as open, and ends are registered with their normalized answer. An answer whose
 * result carries a verified continuation turn ID, on a message with the matching local ID, becomes
 * a candidate continuation. After the scan, candidates whose continuation turn or originating turn
 * already ended are dropped, and the rest are returned.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Tools;
using Dramenex.Crypto;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Transport;
using Dramenex.Wire;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Recovers an unresolved native structured request from the encrypted session
/// transcript after a service restart, including its terminal answer when one
/// was already persisted by a previous service instance.
/// </summary>
internal sealed class StructuredUserInputTranscriptRecovery
{
    /// <summary>
    /// Sent as the limit query parameter of each page request.
    /// </summary>
    private const int PageSize = 500;
    /// <summary>
    /// Case-insensitive matching applies on top of the JsonPropertyName attributes of the wire
    /// classes below.
    /// </summary>
    private static readonly JsonSerializerOptions PageJson = new() { PropertyNameCaseInsensitive = true };

    public static async Task<IReadOnlyList<RecoveredUserInputResolution>> RecoverAsync(
        HttpClient http,
        Credentials credentials,
        SessionDescriptor session,
        string serverUrl,
        PendingUserInputRegistry registry,
        ILogger logger,
        CancellationToken ct)
    {
        // A fresh instance keeps the request, turn and continuation maps scoped to this single
        // session scan.
        var recovery = new StructuredUserInputTranscriptRecovery();
        int afterSeq = 0;
        int recoveredMessages = 0;
        while (true)
        {
            // Trimming a trailing slash from the server URL avoids a double slash; the session ID
            // is escaped because it is a path segment.
            string url = $"{serverUrl.TrimEnd('/')}/v3/sessions/{Uri.EscapeDataString(session.Id)}/messages?after_seq={afterSeq}&limit={PageSize}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.AddDramenexAuthorization(credentials);
            using HttpResponseMessage response = await http.SendAsync(request, ct).ConfigureAwait(false);
            // A 410 ends recovery with no continuations, although registry entries already
            // recovered from earlier pages stay registered.
            if (response.StatusCode == HttpStatusCode.Gone)
            {
                return [];
            }
            response.EnsureSuccessStatusCode();
            // A null body is treated as an empty page, which ends the loop.
            var page = await response.Content.ReadFromJsonAsync<MessagePage>(PageJson, ct).ConfigureAwait(false) ?? new MessagePage();
            if (page.Messages.Count == 0)
            {
                break;
            }

            int previousCursor = afterSeq;
            // Sorting within the page, together with the skip below, means a message at or below
            // the cursor is never applied twice. For example, with the cursor at 500, a page of
            // 499, 500 and 501 applies only 501.
            foreach (MessageWire message in page.Messages.OrderBy(item => item.Seq))
            {
                if (message.Seq <= afterSeq)
                {
                    continue;
                }

                afterSeq = message.Seq;
                // Messages that fail decryption still advance the cursor but are not counted or
                // applied.
                if (TryDecryptEnvelope(message, session.EncryptionKey, out SessionEnvelope? envelope))
                {
                    // The message's local ID lets an end event be matched against the local ID
                    // derived for a continuation answer.
                    recovery.ApplyEnvelope(envelope!, registry, message.LocalId);
                    recoveredMessages++;
                }
            }
            // Stops the scan when a page holds only already-seen sequence numbers, which would
            // otherwise repeat the same request forever.
            if (afterSeq <= previousCursor)
            {
                logger.LogWarning("Structured user-input recovery made no cursor progress for session {SessionId}; stopping the scan.", session.Id);
                break;
            }
        }
        logger.LogInformation("Structured user-input recovery scanned {MessageCount} encrypted session envelopes for session {SessionId}.", recoveredMessages, session.Id);

        return recovery.GetPendingContinuations();
    }

    internal void ApplyEnvelope(SessionEnvelope envelope, PendingUserInputRegistry registry, string? localId = null)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(registry);

        // Ended turns are only collected here; they are checked in GetPendingContinuations, so a
        // turn end can appear before or after the answer.
        if (envelope.Ev is SessionTurnEndEvent && !string.IsNullOrWhiteSpace(envelope.Turn))
        {
            _terminalTurns.Add(envelope.Turn!);
        }

        if (envelope.Ev is SessionToolCallStartEvent start &&
            string.Equals(start.Name, "code_request_user_input", StringComparison.Ordinal) &&
            TryReadRequest(start, envelope, out UserInputRequest? request))
        {
            // A later start with the same call ID replaces the stored request.
            _requests[start.Call] = request!;
            registry.Recover(request!);
            return;
        }

        // End events for unknown calls are ignored, and the set rejects a second end for the same
        // call, so only the first terminal result is applied.
        if (envelope.Ev is not SessionToolCallEndEvent end ||
            !_requests.TryGetValue(end.Call, out UserInputRequest? pending) ||
            !_terminalRequests.Add(end.Call))
        {
            return;
        }

        TerminalAnswer terminal = ReadTerminalAnswer(end, pending.Id, localId);
        // The terminal answer is normalized against its request before it is registered.
        UserInputAnswer answer = PendingUserInputRegistry.NormalizeAnswer(pending, terminal.Answer);
        registry.Recover(pending, answer);
        if (terminal.ContinuationTurnId is not null)
        {
            // TryAdd keeps the first continuation found for a request ID.
            _recoveredContinuations.TryAdd(pending.Id, new RecoveredUserInputResolution(pending.Id, answer, pending, terminal.ContinuationTurnId));
        }
    }

    internal IReadOnlyList<RecoveredUserInputResolution> GetPendingContinuations()
    {
        // A candidate is dropped if its continuation turn ended, or if the request's own turn
        // ended; a blank request TurnId skips the second check. Ordinal ordering by request ID
        // keeps the result order the same across runs.
        return _recoveredContinuations.Values
            .Where(resolution => !_terminalTurns.Contains(resolution.ContinuationTurnId) &&
                (string.IsNullOrWhiteSpace(resolution.Request.TurnId) || !_terminalTurns.Contains(resolution.Request.TurnId)))
            .OrderBy(resolution => resolution.RequestId, StringComparer.Ordinal)
            .ToArray();
    }

    private static bool TryDecryptEnvelope(MessageWire message, byte[] encryptionKey, out SessionEnvelope? envelope)
    {
        envelope = null;
        ContentWire? content = message.Content;
        // Only content tagged "encrypted" with a non-blank payload is considered.
        if (content is null ||
            !string.Equals(content.T, "encrypted", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(content.C))
        {
            return false;
        }

        try
        {
            JsonElement wrapper = NaClCrypto.DecryptWithDataKey<JsonElement>(
                Convert.FromBase64String(content.C!),
                encryptionKey);
            // The decrypted JSON must be an object whose role is "session"; its content member is
            // the envelope itself.
            if (wrapper.ValueKind != JsonValueKind.Object ||
                !wrapper.TryGetProperty("role", out JsonElement role) ||
                !string.Equals(role.GetString(), "session", StringComparison.Ordinal) ||
                !wrapper.TryGetProperty("content", out JsonElement inner))
            {
                return false;
            }
            envelope = inner.Deserialize<SessionEnvelope>(WireJson.Default);
            return envelope is not null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException or CryptographicException)
        {
            return false;
        }
    }

    private static bool TryReadRequest(SessionToolCallStartEvent start, SessionEnvelope envelope, out UserInputRequest? request)
    {
        request = null;
        try
        {
            // The tool arguments are re-serialized so the request tool's own parser can read them,
            // together with the call ID, agent and turn.
            JsonElement payload = JsonSerializer.SerializeToElement(start.Args, WireJson.Default);
            request = RequestUserInputTool.ParseRequest(
                payload,
                start.Call,
                envelope.Agent,
                envelope.Turn);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    private static TerminalAnswer ReadTerminalAnswer(SessionToolCallEndEvent end, string requestId, string? localId)
    {
        // An errored or empty result counts as Stale with no continuation.
        if (end.IsError == true || string.IsNullOrWhiteSpace(end.Result))
        {
            return new TerminalAnswer(new UserInputAnswer(UserInputRequestState.Stale), null);
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(end.Result);
            JsonElement root = document.RootElement;
            // An unrecognized state maps to Stale; a missing state throws
            // InvalidOperationException and falls to the Stale catch below.
            UserInputAnswer answer = new(
                ReadRequiredString(root, "state").ToLowerInvariant() switch
                {
                    "answered" => UserInputRequestState.Answered,
                    "cancelled" => UserInputRequestState.Cancelled,
                    "stale" => UserInputRequestState.Stale,
                    _ => UserInputRequestState.Stale
                },
                ReadOptionalString(root, "choiceId"),
                ReadOptionalString(root, "text"));

            // The return value is not needed because the out value stays null whenever the turn ID
            // is rejected.
            StructuredUserInputContinuation.TryReadRecoveredTurnId(root, requestId, out string? continuationTurnId);
            // A verified turn ID is kept only when the message's local ID equals the one
            // CreateAnswerLocalId builds from it.
            if (continuationTurnId is not null &&
                !string.Equals(localId, StructuredUserInputContinuation.CreateAnswerLocalId(continuationTurnId), StringComparison.Ordinal))
            {
                continuationTurnId = null;
            }

            return new TerminalAnswer(answer, continuationTurnId);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Unparseable or incomplete result JSON counts as Stale with no continuation.
            return new TerminalAnswer(new UserInputAnswer(UserInputRequestState.Stale), null);
        }
    }

    private static string ReadRequiredString(JsonElement element, string name)
    {
        return ReadOptionalString(element, name) ??
            throw new InvalidOperationException($"Missing structured user-input field '{name}'.");
    }

    private static string? ReadOptionalString(JsonElement element, string name)
    {
        // A property holding a non-string value is treated as absent.
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    internal sealed class MessagePage
    {
        [JsonPropertyName("messages")]
        public List<MessageWire> Messages { get; init; } = [];
    }

    internal sealed class MessageWire
    {
        [JsonPropertyName("id")]
        public string? Id { get; init; }
        [JsonPropertyName("seq")]
        public int Seq { get; init; }
        [JsonPropertyName("localId")]
        public string? LocalId { get; init; }
        [JsonPropertyName("content")]
        public ContentWire? Content { get; init; }
    }

    internal sealed class ContentWire
    {
        [JsonPropertyName("t")]
        public string? T { get; init; }
        [JsonPropertyName("c")]
        public string? C { get; init; }
    }

    /// <summary>
    /// Pairs the parsed answer with the continuation turn ID, which is null unless it passed both
    /// checks.
    /// </summary>
    private sealed record TerminalAnswer(UserInputAnswer Answer, string? ContinuationTurnId);

    /// <summary>
    /// Requests keyed by the tool-call ID of their start event.
    /// </summary>
    private readonly Dictionary<string, UserInputRequest> _requests = new(StringComparer.Ordinal);
    /// <summary>
    /// Candidate continuations keyed by request ID.
    /// </summary>
    private readonly Dictionary<string, RecoveredUserInputResolution> _recoveredContinuations = new(StringComparer.Ordinal);
    /// <summary>
    /// Turn IDs seen on turn-end events.
    /// </summary>
    private readonly HashSet<string> _terminalTurns = new(StringComparer.Ordinal);
    /// <summary>
    /// Call IDs whose end event has already been applied.
    /// </summary>
    private readonly HashSet<string> _terminalRequests = new(StringComparer.Ordinal);
}
