namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_draft_state_namespaces.</summary>
public sealed class CellWorkflowVNextDraftStateNamespace
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    /// <summary>
    /// ExecutionSourceKind and ExecutionSourceId are both required strings on this row.
    /// </summary>
    public string ExecutionSourceKind { get; set; } = string.Empty;
    public string ExecutionSourceId { get; set; } = string.Empty;
    /// <summary>
    /// SchemaVersion is an int, and MigratedAt is a required long here, though it is nullable on
    /// CellWorkflowVNextStateNamespace.
    /// </summary>
    public int SchemaVersion { get; set; }
    public long MigratedAt { get; set; }
    public string SchemaJson { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty collection, so items can be added without a null check.
    /// </summary>
    public ICollection<CellWorkflowVNextDraftStateItem> Items { get; set; } = [];
}
