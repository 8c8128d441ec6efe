namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_waits.</summary>
public sealed class CellWorkflowVNextWait
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// The continuation fields are nullable together, so a wait may carry no continuation.
    /// </summary>
    public string? ContinuationNodeId { get; set; }
    public string? ContinuationInputJson { get; set; }
    /// <summary>
    /// ContinuationRunRevision is an int?, narrower than the long Revision on run rows.
    /// </summary>
    public int? ContinuationRunRevision { get; set; }
    public string RunId { get; set; } = string.Empty;
    public string StepId { get; set; } = string.Empty;
    public string ResumeTrigger { get; set; } = string.Empty;
    public string WaitKind { get; set; } = string.Empty;
    /// <summary>
    /// DueAt is always set, while DueMarkedAt, ResumedAt and CancelledAt may be null.
    /// </summary>
    public long DueAt { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// FenceGeneration is a long and defaults to zero on a new object.
    /// </summary>
    public long FenceGeneration { get; set; }
    public long CreatedAt { get; set; }
    public long? ResumedAt { get; set; }
    public string? DecisionJson { get; set; }
    public long? CancelledAt { get; set; }
    public string Timezone { get; set; } = string.Empty;
    public string ExecutionSourceKind { get; set; } = string.Empty;
    public long RetentionExpiresAt { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    /// <summary>
    /// ConsumesConcurrencySlot is a bool and defaults to false, and ConcurrencyPolicy is a required
    /// string.
    /// </summary>
    public bool ConsumesConcurrencySlot { get; set; }
    public string? InstanceId { get; set; }
    /// <summary>
    /// GraphWaitSetId is nullable and IsGraphWait is a separate bool, and nothing in this type ties
    /// the two together.
    /// </summary>
    public string? GraphWaitSetId { get; set; }
    public bool IsGraphWait { get; set; }
    /// <summary>
    /// LeaseExpiresAt and LeaseOwner may both be null, so a wait may have no lease recorded.
    /// </summary>
    public long? LeaseExpiresAt { get; set; }
    public string? VersionId { get; set; }
    public string AuditJson { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string? LeaseOwner { get; set; }
    /// <summary>
    /// Released is a bool and defaults to false on a new object.
    /// </summary>
    public bool Released { get; set; }
    public string? ConditionJson { get; set; }
    public string IdempotencyKey { get; set; } = string.Empty;
    /// <summary>
    /// ExecutionSourceId is required here, while it is nullable on run rows.
    /// </summary>
    public string ExecutionSourceId { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    /// <summary>
    /// ResumeToken and IdempotencyKey are required strings on every wait.
    /// </summary>
    public string ResumeToken { get; set; } = string.Empty;
    public long? DueMarkedAt { get; set; }
    public string AttemptId { get; set; } = string.Empty;
    public string Clock { get; set; } = string.Empty;
    public string ConcurrencyPolicy { get; set; } = string.Empty;
    public string? Signal { get; set; }
}
