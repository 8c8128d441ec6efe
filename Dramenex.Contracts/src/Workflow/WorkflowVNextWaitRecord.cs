/*
 * Defines an immutable snapshot of one workflow wait, covering its identity, due time, lease and
 * fence state, lifecycle timestamps, resources and audit trail.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Record equality compares Audit with the list's own Equals, which for List&lt;T&gt; and arrays is
/// reference identity. The two trailing source fields default to null, so callers may omit them.
/// </summary>
public sealed record WorkflowVNextWaitRecord(
    string Id,
    string InstanceId,
    string RunId,
    string AttemptId,
    string NodeId,
    string WaitKind,
    long DueAt,
    string Timezone,
    string Clock,
    string Status,
    string ResumeToken,
    string Signal,
    string ConditionJson,
    bool Released,
    bool ConsumesConcurrencySlot,
    string ConcurrencyPolicy,
    string LeaseOwner,
    int FenceGeneration,
    long? LeaseExpiresAt,
    long CreatedAt,
    long? DueMarkedAt,
    long? ResumedAt,
    long? CancelledAt,
    long? RetentionExpiresAt,
    string IdempotencyKey,
    WorkflowVNextWaitResources Resources,
    IReadOnlyList<WorkflowVNextWaitAudit> Audit,
    string? ExecutionSourceKind = null,
    string? ExecutionSourceId = null);
