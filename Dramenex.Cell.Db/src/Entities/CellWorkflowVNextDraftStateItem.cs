namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_draft_state_items.</summary>
public sealed class CellWorkflowVNextDraftStateItem
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// NamespaceId is required here, but it is nullable on CellWorkflowVNextStateItem.
    /// </summary>
    public string NamespaceId { get; set; } = string.Empty;
    /// <summary>
    /// Version is a long, while SchemaVersion on the namespace row is an int.
    /// </summary>
    public long Version { get; set; }
    public long UpdatedAt { get; set; }
    public string Key { get; set; } = string.Empty;
    public string ValueJson { get; set; } = string.Empty;

    /// <summary>
    /// Null unless assigned; NamespaceId still carries the key.
    /// </summary>
    public CellWorkflowVNextDraftStateNamespace? Namespace { get; set; }
}
