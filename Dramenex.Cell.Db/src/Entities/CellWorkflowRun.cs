namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_runs.</summary>
public sealed class CellWorkflowRun
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// CancelRequested is false on a new instance and is a flag separate from State.
    /// </summary>
    public bool CancelRequested { get; set; }
    public long CreatedAt { get; set; }
    public string? ErrorCode { get; set; }
    /// <summary>
    /// A null FinishedAt means no finish time is recorded.
    /// </summary>
    public long? FinishedAt { get; set; }
    public string? InputJson { get; set; }
    public int Revision { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string TriggerKind { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string WorkflowId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    /// <summary>
    /// AttemptCount is an int starting at 0.
    /// </summary>
    public int AttemptCount { get; set; }
    public string? AuthContextJson { get; set; }
    /// <summary>
    /// A null BackoffUntil means no backoff time is recorded.
    /// </summary>
    public long? BackoffUntil { get; set; }
    /// <summary>
    /// ClaimId, ClaimLeaseExpiresAt and ClaimOwner are each nullable. This class does not keep them
    /// set together.
    /// </summary>
    public string? ClaimId { get; set; }
    public long? ClaimLeaseExpiresAt { get; set; }
    public string? ClaimOwner { get; set; }

    /// <summary>
    /// Nodes and Receipts start empty rather than null.
    /// </summary>
    public ICollection<CellWorkflowRunNode> Nodes { get; set; } = [];
    public ICollection<CellWorkflowActionReceipt> Receipts { get; set; } = [];
    public CellWorkflow? Workflow { get; set; }
}
