namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_retry_schedules.</summary>
public sealed class CellWorkflowVNextRetrySchedule
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// The failed node and attempt ids may be null, while TargetNodeId and NodeId are required.
    /// </summary>
    public string? FailedNodeId { get; set; }
    public string? FailedAttemptId { get; set; }
    public long? CompletedAt { get; set; }
    public string TargetNodeId { get; set; } = string.Empty;
    public string IdempotencyKey { get; set; } = string.Empty;
    /// <summary>
    /// EffectStatus and Status are separate required strings on this row.
    /// </summary>
    public string EffectStatus { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    /// <summary>
    /// ClaimedAt, CompletedAt and DueAt may be null, while FirstAttemptAt and DeadlineAt are always
    /// set.
    /// </summary>
    public long? ClaimedAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public string? PolicyJson { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public long FirstAttemptAt { get; set; }
    public long DeadlineAt { get; set; }
    public string InstanceId { get; set; } = string.Empty;
    public string? ErrorJson { get; set; }
    public string? AttemptId { get; set; }
    public long UpdatedAt { get; set; }
    public string VersionId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public long? DueAt { get; set; }
    /// <summary>
    /// Released is a bool and defaults to false on a new object.
    /// </summary>
    public bool Released { get; set; }
    public string RunId { get; set; } = string.Empty;
    /// <summary>
    /// AttemptNumber is a long, while MaxAttempts is an int.
    /// </summary>
    public long AttemptNumber { get; set; }
    public long CreatedAt { get; set; }
    public int MaxAttempts { get; set; }
}
