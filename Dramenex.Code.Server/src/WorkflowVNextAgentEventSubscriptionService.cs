using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextAgentEventDeliveryView(
    string Id,
    string EventId,
    long Cursor,
    string Status,
    string? SafeError,
    string? MessageId,
    long? Sequence,
    long CreatedAt,
    long UpdatedAt,
    long? LastStatusAt);

internal sealed record WorkflowVNextAgentEventDeliveryPage(
    IReadOnlyList<WorkflowVNextAgentEventDeliveryView> Deliveries,
    string? NextCursor);

internal sealed record WorkflowVNextAgentEventDestination(
    string SessionId,
    string DisplayName,
    string AgentId,
    string? TargetDisplayName,
    string? TargetId);

/// <summary>
/// Derives from InvalidOperationException, so any handler catching that type also catches this one.
/// </summary>
internal sealed class WorkflowVNextAgentEventSubscriptionException : InvalidOperationException
{
    /// <summary>
    /// The code doubles as the exception message, and the status defaults to 400 Bad Request when
    /// none is given.
    /// </summary>
    public WorkflowVNextAgentEventSubscriptionException(string code, int statusCode = StatusCodes.Status400BadRequest)
        : base(code)
    {
        Code = code;
        StatusCode = statusCode;
    }

    public string Code { get; }
    public int StatusCode { get; }
}

/// <summary>
/// Agent-event subscriptions of vNext workflows: the identities the dispatcher derives for a
/// delivery of one event to one subscription ("wfev_" and "wft_" followed by a SHA-256 in
/// lowercase hex), and the payload check against a source's declared schema.
/// </summary>
internal sealed partial class WorkflowVNextAgentEventSubscriptionService
{
    public static string DeliveryId(string accountId, string subscriptionId, string eventId) =>
        "wfev_" + Hash("workflow-agent-event-delivery", accountId, subscriptionId, eventId);

    public static string TurnId(string accountId, string subscriptionId, string eventId) =>
        "wft_" + Hash("workflow-agent-event-turn", accountId, subscriptionId, eventId);

    /// <summary>Evaluates the payload against the source's JSON Schema; an unreadable schema never matches.</summary>
    public static bool PayloadMatchesSchema(JsonElement schema, JsonElement payload)
    {
        try
        {
            return Json.Schema.JsonSchema.FromText(schema.GetRawText()).Evaluate(payload).IsValid;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string Hash(string purpose, string accountId, string subscriptionId, string eventId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(purpose + "|" + accountId + "|" + subscriptionId + "|" + eventId))).ToLowerInvariant();
}
