namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_state_items.</summary>
public sealed class CellWorkflowStateItem
{
    /// <summary>
    /// AccountId, NamespaceId and Key are nullable, unlike ValueJson.
    /// </summary>
    public string? AccountId { get; set; }
    public string? NamespaceId { get; set; }
    public string? Key { get; set; }
    public long UpdatedAt { get; set; }
    public string ValueJson { get; set; } = string.Empty;
    /// <summary>
    /// Version is an int starting at 0.
    /// </summary>
    public int Version { get; set; }

    /// <summary>
    /// Namespace stays null until assigned.
    /// </summary>
    public CellWorkflowStateNamespace? Namespace { get; set; }
}
