namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_state_items.</summary>
public sealed class CellWorkflowVNextStateItem
{
    public string Id { get; set; } = string.Empty;
    public Guid AccountId { get; set; }
    public Guid NamespaceId { get; set; }
    public string Key { get; set; } = string.Empty;
    public string ValueJson { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }

    public CellWorkflowVNextStateNamespace? Namespace { get; set; }
}
