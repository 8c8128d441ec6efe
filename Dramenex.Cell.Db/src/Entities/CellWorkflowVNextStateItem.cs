namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_state_items.</summary>
public sealed class CellWorkflowVNextStateItem
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// NamespaceId and Key are nullable here but required on CellWorkflowVNextDraftStateItem.
    /// </summary>
    public string? NamespaceId { get; set; }
    public long UpdatedAt { get; set; }
    public string? Key { get; set; }
    public string ValueJson { get; set; } = string.Empty;

    /// <summary>
    /// Null unless assigned.
    /// </summary>
    public CellWorkflowVNextStateNamespace? Namespace { get; set; }
    /// <summary>
    /// Version is a long and defaults to zero on a new object.
    /// </summary>
    public long Version { get; set; }
}
