namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_state_namespaces.</summary>
public sealed class CellWorkflowStateNamespace
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// MigratedAt has no nullable form, so a new instance reads 0 until set.
    /// </summary>
    public long MigratedAt { get; set; }
    public string SchemaJson { get; set; } = string.Empty;
    /// <summary>
    /// SchemaVersion is an int starting at 0.
    /// </summary>
    public int SchemaVersion { get; set; }
    public string WorkflowId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;

    /// <summary>
    /// Items starts empty rather than null.
    /// </summary>
    public ICollection<CellWorkflowStateItem> Items { get; set; } = [];
    public CellWorkflow? Workflow { get; set; }
}
