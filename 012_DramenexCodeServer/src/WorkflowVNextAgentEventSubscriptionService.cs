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
