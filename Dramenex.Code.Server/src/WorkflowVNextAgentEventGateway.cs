/*
 * Forwards workflow agent-event enqueue and status requests to a daemon as JSON POSTs through the
 * router, then turns the daemon's reply into a WorkflowAgentEventDeliveryResponse or null. Both
 * public methods follow one pipeline: a reachability check, SendAsync, two checks that map
 * specific 2xx envelopes to null, a failure branch keyed on HTTP status, and ParseAndValidate,
 * which accepts an envelope only if its delivery id, outcome and receipt fields match the request.
 * Enqueue reports transport failures and unparseable replies as outcome-unknown, while status
 * returns null for them.
 */
using System.Text.Json;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextAgentEventGateway : IWorkflowVNextAgentEventGateway
{
    private const string EnqueuePath = "/workflow/agent-events/enqueue";
    private const string StatusPath = "/workflow/agent-events/status";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, both when
    /// serializing requests and when reading envelopes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The outcome strings ParseAndValidate accepts, compared ordinally, so the case must match
    /// exactly.
    /// </summary>
    private static readonly HashSet<string> Outcomes = new(StringComparer.Ordinal)
    {
        "pending",
        "accepted",
        "started",
        "completed",
        "outcome-unknown",
        "not-found",
        "rejected",
    };

    private DaemonControlRouter router;
    private WorkflowRuntimeOptions options;

    public WorkflowVNextAgentEventGateway(DaemonControlRouter router, WorkflowRuntimeOptions options)
    {
        this.router = router;
        this.options = options;
    }

    public async Task<WorkflowAgentEventDeliveryResponse?> GetStatusAsync(string machineId, WorkflowAgentEventStatusRequest request, CancellationToken cancellationToken)
    {
        // Returns null when the router reports the machine unreachable, and also when the request
        // names a different machine than the one addressed.
        if (!router.IsReachable(options.HomeDir, request.AccountId, machineId) || request.MachineId != machineId)
        {
            return null;
        }

        DaemonLoopbackApiProxy.ForwardJsonResponse? response;
        try
        {
            // Status uses a timeoutMs of 15_000, shorter than the 45_000 used by enqueue.
            response = await SendAsync(machineId, request.AccountId, request.SessionId, StatusPath, JsonSerializer.SerializeToElement(request, JsonOptions), 15_000, cancellationToken);
        }
        catch (InvalidOperationException exception) when (IsDefinitelyUnsent(exception))
        {
            // Errors showing the request never left become null; other non-cancellation failures
            // are already turned into null by SendAsync.
            return null;
        }
        if (response is null)
        {
            return null;
        }

        if (IsKnownNotLiveSessionResponse(response, request.DeliveryId))
        {
            return null;
        }

        if (IsKnownJournalUnavailableResponse(response, request.DeliveryId))
        {
            return null;
        }

        if (!response.Success)
        {
            // A 404 from a status query is read as the daemon not knowing the delivery; every
            // other failing status gives null.
            if (response.StatusCode == 404)
            {
                return new WorkflowAgentEventDeliveryResponse(
                    "not-found",
                    request.DeliveryId,
                    null,
                    null);
            }
            return null;
        }

        return ParseAndValidate(response, request.DeliveryId, request.AccountId, request.SessionId, request.TurnId);
    }

    public async Task<WorkflowAgentEventDeliveryResponse?> EnqueueAsync(string machineId, WorkflowAgentEventTurnRequest request, CancellationToken cancellationToken)
    {
        if (!router.IsReachable(options.HomeDir, request.AccountId, machineId))
        {
            return null;
        }

        DaemonLoopbackApiProxy.ForwardJsonResponse? response;
        try
        {
            response = await SendAsync(machineId, request.AccountId, request.Target.SessionId, EnqueuePath, JsonSerializer.SerializeToElement(request, JsonOptions), 45_000, cancellationToken);
        }
        catch (InvalidOperationException exception) when (IsDefinitelyUnsent(exception))
        {
            return null;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Any other exception not caused by cancellation may have happened after the daemon
            // received the event, so the result is outcome-unknown rather than a failure.
            return new WorkflowAgentEventDeliveryResponse(
                "outcome-unknown",
                request.DeliveryId,
                null,
                "daemon_transport_unknown");
        }

        if (response is null)
        {
            // SendAsync returns null for swallowed transport errors, and for enqueue that means
            // the event may or may not have been delivered.
            return new WorkflowAgentEventDeliveryResponse(
                "outcome-unknown",
                request.DeliveryId,
                null,
                "daemon_transport_unknown");
        }

        // These two checks run before the Success branch but only match 2xx replies, turning the
        // session-not-live and journal-unavailable envelopes into null instead of a parsed result.
        if (IsKnownNotLiveSessionResponse(response, request.DeliveryId))
        {
            return null;
        }

        if (IsKnownJournalUnavailableResponse(response, request.DeliveryId))
        {
            return null;
        }

        if (!response.Success)
        {
            // Any 4xx except 408 and 429 counts as a definite rejection: 400 gives rejected, while
            // 429 or 503 give outcome-unknown.
            var definiteRejection = response.StatusCode is >= 400 and < 500 and not 408 and not 429;
            return new WorkflowAgentEventDeliveryResponse(
                definiteRejection
                    ? "rejected"
                    : "outcome-unknown",
                request.DeliveryId,
                null,
                ReadError(response.Json));
        }

        // A 2xx body that fails validation still becomes outcome-unknown with
        // daemon_response_invalid, so enqueue does not return null past this point.
        return ParseAndValidate(response, request.DeliveryId, request.AccountId, request.Target.SessionId, request.TurnId)
            ?? new WorkflowAgentEventDeliveryResponse(
                "outcome-unknown",
                request.DeliveryId,
                null,
                "daemon_response_invalid");
    }

    private async Task<DaemonLoopbackApiProxy.ForwardJsonResponse?> SendAsync(
        string machineId,
        string accountId,
        string sessionId,
        string path,
        JsonElement body,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        try
        {
            return await router.PostJsonAsync(
                options.HomeDir, accountId, machineId, path, sessionId, body, timeoutMs, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (InvalidOperationException exception) when (IsDefinitelyUnsent(exception))
        {
            // Rethrown so callers can tell a request that was never sent from one whose fate is
            // unknown.
            throw;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Timeouts and other failures become null only while the caller's token is not
            // cancelled; once it is cancelled, the exception propagates.
            return null;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Matches only an InvalidOperationException whose message is exactly one of three codes.
    /// </summary>
    internal static bool IsDefinitelyUnsent(Exception exception) =>
        exception is InvalidOperationException &&
        exception.Message is "daemon_unreachable" or "daemon_request_machine_byte_budget_exceeded" or "daemon_request_global_byte_budget_exceeded";

    internal static bool IsKnownNotLiveSessionResponse(
        DaemonLoopbackApiProxy.ForwardJsonResponse response,
        string deliveryId)
    {
        // Requires a 2xx reply whose body is a JSON object; malformed JSON yields false instead of
        // throwing.
        if (!response.Success ||
            response.Json is not { ValueKind: JsonValueKind.Object } responseJson)
        {
            return false;
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<WorkflowAgentEventDeliveryResponse>(responseJson, JsonOptions);
            // All four conditions must hold, including an ordinal delivery id compare, so a
            // pending envelope for another delivery is not taken as this condition.
            return envelope is not null &&
                envelope.Outcome == "pending" &&
                envelope.Receipt is null &&
                envelope.Error == "workflow_agent_event_session_not_live" &&
                string.Equals(envelope.DeliveryId, deliveryId, StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal static bool IsKnownJournalUnavailableResponse(
        DaemonLoopbackApiProxy.ForwardJsonResponse response,
        string deliveryId)
    {
        if (!response.Success ||
            response.Json is not { ValueKind: JsonValueKind.Object } responseJson)
        {
            return false;
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<WorkflowAgentEventDeliveryResponse>(
                responseJson, JsonOptions);
            // Same shape as the not-live check, but requires outcome rejected and the
            // journal-unavailable error code.
            return envelope is not null &&
                envelope.Outcome == "rejected" &&
                envelope.Receipt is null &&
                envelope.Error == "workflow_event_delivery_journal_unavailable" &&
                string.Equals(envelope.DeliveryId, deliveryId, StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static WorkflowAgentEventDeliveryResponse? ParseAndValidate(
        DaemonLoopbackApiProxy.ForwardJsonResponse response,
        string deliveryId,
        string expectedAccountId,
        string expectedSessionId,
        string? expectedTurnId)
    {
        if (response.Json is not { ValueKind: JsonValueKind.Object } json)
        {
            return null;
        }

        WorkflowAgentEventDeliveryResponse? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<WorkflowAgentEventDeliveryResponse>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }

        // The delivery id must match ordinally and the outcome must be in Outcomes, otherwise the
        // reply is rejected as null.
        if (envelope is null ||
            !string.Equals(envelope.DeliveryId, deliveryId, StringComparison.Ordinal) ||
            !Outcomes.Contains(envelope.Outcome))
        {
            return null;
        }

        var receipt = envelope.Receipt;
        if (receipt is null)
        {
            // Without a receipt only not-found, rejected or outcome-unknown pass; pending,
            // accepted, started or completed with no receipt give null.
            return envelope.Outcome is "not-found"
                or "rejected"
                or "outcome-unknown"
                ? envelope
                : null;
        }

        // For delivery id d1, the receipt's LocalId must be daemon:wf-event:d1.
        var expectedLocalId = "daemon:wf-event:" + deliveryId;
        // TurnId must be 68 characters long and start with wft_; when expectedTurnId is null, any
        // such TurnId passes, otherwise it must equal expectedTurnId exactly.
        return receipt.DeliveryId == deliveryId &&
            receipt.AccountId == expectedAccountId &&
            receipt.SessionId == expectedSessionId &&
            receipt.LocalId == expectedLocalId &&
            !string.IsNullOrWhiteSpace(receipt.TurnId) &&
            receipt.TurnId.Length == 68 &&
            receipt.TurnId.StartsWith("wft_", StringComparison.Ordinal) &&
            (expectedTurnId is null || receipt.TurnId == expectedTurnId)
            ? envelope
            : null;
    }

    private static string? ReadError(JsonElement? value)
    {
        if (value is not { ValueKind: JsonValueKind.Object } json)
        {
            return null;
        }
        // error is read before code, so a blank or non-string error falls through to code.
        foreach (var property in new[] { "error", "code" })
        {
            if (json.TryGetProperty(property, out var candidate) &&
                candidate.ValueKind == JsonValueKind.String)
            {
                var text = candidate.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Keeps only ASCII letters, digits, hyphen and underscore, capped at 80
                    // characters; for example, bad request! becomes badrequest.
                    return new string(text.Where(static character =>
                        char.IsAsciiLetterOrDigit(character) || character is '-' or '_').Take(80).ToArray());
                }
            }
        }
        return null;
    }
}
