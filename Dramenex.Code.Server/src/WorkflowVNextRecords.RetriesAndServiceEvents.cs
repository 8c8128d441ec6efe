/*
 * Immutable records carry workflow retry and service-event data: a failed-attempt write with its
 * retry schedule, a retry claimed for an account, and a paged event listing.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

/// <summary>
/// Optional members default to null, except FailedOutcome, which defaults to "failed".
/// </summary>
internal sealed record WorkflowVNextOwnedRetryFailureWrite(
    string RetryNodeId,
    string TargetNodeId,
    int FailedAttemptNumber,
    int MaxAttempts,
    long DueAt,
    long FirstAttemptAt,
    long? DeadlineAt,
    bool Retry,
    string Reason,
    JsonNode Policy,
    JsonNode Error,
    string? FailedAttemptId = null,
    string FailedOutcome = "failed",
    string? FailedNodeId = null,
    int? RetryIteration = null,
    IReadOnlyList<string>? RetryMemberNodeIds = null);

internal sealed record WorkflowVNextRetryDispatchClaim(
    string AccountId,
    WorkflowVNextRetryScheduleRecord Retry);

/// <summary>
/// Events holds the rows for this page, and NextCursor is declared non-nullable.
/// </summary>
internal sealed record WorkflowVNextServiceEventPage(
    string Contract,
    int ContractVersion,
    string InstanceId,
    string ActivationId,
    string ActivationState,
    IReadOnlyList<WorkflowVNextServiceEventRow> Events,
    int Limit,
    string NextCursor);

internal sealed record WorkflowVNextServiceEventRow(
    string EventId,
    string EventType,
    long CreatedAt,
    string HandlerRunId);
