namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_graph_wait_sets.</summary>
public sealed class CellWorkflowVNextGraphWaitSet
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    /// <summary>
    /// RunId and WorkflowRunId are separate required columns on this row.
    /// </summary>
    public string WorkflowRunId { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    public string NodeStateId { get; set; } = string.Empty;
    public string ActiveGroupId { get; set; } = string.Empty;
    /// <summary>
    /// IterationId is nullable, so a wait set need not belong to an iteration.
    /// </summary>
    public string? IterationId { get; set; }
    public string ResourceSetHash { get; set; } = string.Empty;
    /// <summary>
    /// ExpectedWaitCount is an int and defaults to zero on a new object.
    /// </summary>
    public int ExpectedWaitCount { get; set; }
    public string Status { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    /// <summary>
    /// InstanceId and VersionId may be null, while ExecutionSourceId and ExecutionSourceKind are
    /// required.
    /// </summary>
    public string? InstanceId { get; set; }
    public string ExecutionSourceId { get; set; } = string.Empty;
    public string? VersionId { get; set; }
    public string ExecutionSourceKind { get; set; } = string.Empty;
    /// <summary>
    /// RetentionExpiresAt is a required long, so every wait set has a retention time.
    /// </summary>
    public long RetentionExpiresAt { get; set; }
}
