/*
 * Declares two positional, immutable records that carry workflow run state as plain data shaped
 * for System.Text.Json; they hold no behaviour and share only identifiers such as the instance id.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Code.Server
{
    /// <summary>
    /// When serialized, SafeInput and SafeOutput are left out if null, while Error has no such
    /// attribute and is written as null.
    /// </summary>
    internal sealed record WorkflowVNextRunInspection(
        string DocumentKind,
        string RunId,
        string InstanceId,
        string DefinitionId,
        string VersionId,
        string State,
        long DurationMs,
        IReadOnlyList<WorkflowVNextInspectionNode> Nodes,
        IReadOnlyList<WorkflowVNextInspectionNode> ActiveNodes,
        IReadOnlyList<WorkflowVNextInspectionNode> Queued,
        IReadOnlyList<WorkflowVNextInspectionNode> Waiting,
        IReadOnlyList<WorkflowVNextInspectionNode> Retry,
        IReadOnlyList<WorkflowVNextInspectionNode> Human,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? SafeInput,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? SafeOutput,
        JsonElement? Error,
        WorkflowVNextInspectionService Service,
        IReadOnlyList<WorkflowVNextInspectionTimer> NextTimers,
        string LogCursor,
        long ObservedAt);

    /// <summary>
    /// Checkpoint must always hold a JsonElement, but Cursor and both timestamps are nullable, so a
    /// record can exist with no next observation or backoff time set.
    /// </summary>
    internal sealed record WorkflowVNextMcpObservationRecord(
        string InstanceId,
        string ActivationId,
        JsonElement Checkpoint,
        JsonElement? Cursor,
        long? NextObservationAt,
        long? BackoffUntil,
        string Reason);
}
