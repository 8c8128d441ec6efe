namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_runs.</summary>
public sealed class CellWorkflowRun
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public bool CancelRequested { get; set; }
    public long CreatedAt { get; set; }
    public string? ErrorCode { get; set; }
    public long? FinishedAt { get; set; }
    public string? InputJson { get; set; }
    public int Revision { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string TriggerKind { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string WorkflowId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public int AttemptCount { get; set; }
    public string? AuthContextJson { get; set; }
    public long? BackoffUntil { get; set; }
    public string? ClaimId { get; set; }
    public long? ClaimLeaseExpiresAt { get; set; }
    public string? ClaimOwner { get; set; }
    public Guid RunId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid? ProjectId { get; set; }
    public string WorkflowRef { get; set; } = string.Empty;
    public string? InputPayloadJson { get; set; }
    public byte Priority { get; set; }
    public string? CurrentStageId { get; set; }
    public Guid? DispatcherAgentId { get; set; }
    public string? CallerPrincipalId { get; set; }
    public string IdempotencyKey { get; set; } = string.Empty;
    public string? AcceptedEvidenceId { get; set; }
    public string ResolvedBinding { get; set; } = string.Empty;
    public string? Metadata { get; set; }

    public ICollection<CellWorkflowRunNode> Nodes { get; set; } = [];
    public ICollection<CellWorkflowActionReceipt> Receipts { get; set; } = [];
    public CellWorkflow? Workflow { get; set; }
}
