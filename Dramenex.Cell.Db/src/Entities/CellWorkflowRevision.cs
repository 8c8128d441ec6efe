namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_revisions.</summary>
public sealed class CellWorkflowRevision
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ContentHash { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public string DocumentJson { get; set; } = string.Empty;
    /// <summary>
    /// Revision starts at 0. ContentHash is not recomputed from DocumentJson here.
    /// </summary>
    public int Revision { get; set; }
    public string WorkflowId { get; set; } = string.Empty;

    /// <summary>
    /// Workflow stays null until assigned.
    /// </summary>
    public CellWorkflow? Workflow { get; set; }
}
