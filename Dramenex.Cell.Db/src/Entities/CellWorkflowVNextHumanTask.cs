namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_human_tasks.</summary>
public sealed class CellWorkflowVNextHumanTask
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// The continuation fields are nullable together, so a task may carry no continuation.
    /// </summary>
    public string? ContinuationNodeId { get; set; }
    public string? ContinuationInputJson { get; set; }
    /// <summary>
    /// ContinuationRunRevision is an int?, narrower than the long Revision on run rows.
    /// </summary>
    public int? ContinuationRunRevision { get; set; }
    /// <summary>
    /// Version is a long, the same type as TaskVersion on notification actions and grants.
    /// </summary>
    public long Version { get; set; }
    public string NodeId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    public long ExpiresAt { get; set; }
    public string RecordJson { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string CreateKey { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
}
