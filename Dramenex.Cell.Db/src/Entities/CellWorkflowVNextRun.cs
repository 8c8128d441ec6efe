namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_runs.</summary>
public sealed class CellWorkflowVNextRun
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public long RunNumber { get; set; }
    /// <summary>
    /// ExecutionSourceKind is required, while ExecutionSourceId and DraftExecutionSourceId may both
    /// be null.
    /// </summary>
    public string ExecutionSourceKind { get; set; } = string.Empty;
    public string? ExecutionSourceId { get; set; }
    public string? DraftExecutionSourceId { get; set; }
    /// <summary>
    /// ExecutionLeaseExpiresAt and ExecutionOwner are both nullable, so a run may have no lease
    /// recorded.
    /// </summary>
    public long? ExecutionLeaseExpiresAt { get; set; }
    public string? ExecutionOwner { get; set; }
    public string? InstanceInputsSnapshotJson { get; set; }
    /// <summary>
    /// The subworkflow parent fields are all nullable, so a run may have no parent.
    /// </summary>
    public string? SubworkflowParentRunId { get; set; }
    public long? FinishedAt { get; set; }
    public string? SubworkflowParentExecutionSourceKind { get; set; }
    public string State { get; set; } = string.Empty;
    /// <summary>
    /// Revision is a long, wider than the int? ContinuationRunRevision on waits and human tasks.
    /// </summary>
    public long Revision { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string? Cause { get; set; }
    /// <summary>
    /// InstanceId and VersionId may be null, so a run can exist without an instance or a published
    /// version.
    /// </summary>
    public string? InstanceId { get; set; }
    public string? ErrorJson { get; set; }
    public long UpdatedAt { get; set; }
    public string? VersionId { get; set; }
    public string WorkspaceId { get; set; } = string.Empty;
    public string? LegacyRunId { get; set; }
    public string? ResultJson { get; set; }
    public string? InputSnapshotJson { get; set; }
    public string? SubworkflowParentExecutionSourceId { get; set; }
    public string? Outcome { get; set; }
    public long? SubworkflowParentAttemptNumber { get; set; }
    public string? SubworkflowParentNodeId { get; set; }
    /// <summary>
    /// TriggerKind is required on every run.
    /// </summary>
    public string TriggerKind { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public string? ParentActivationId { get; set; }

    /// <summary>
    /// These navigations are null unless assigned, and Attempts starts as an empty collection.
    /// </summary>
    public CellWorkflowVNextDraftExecutionSource? DraftExecutionSource { get; set; }
    public CellWorkflowVNextInstance? Instance { get; set; }
    public CellWorkflowVNextPublishedVersion? Version { get; set; }
    public ICollection<CellWorkflowVNextNodeAttempt> Attempts { get; set; } = [];
}
