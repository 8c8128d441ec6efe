namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_instances.</summary>
public sealed class CellWorkflowVNextInstance
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// LastRunNumber is a long, matching RunNumber on run rows.
    /// </summary>
    public long LastRunNumber { get; set; }
    public string? ConcurrencyJson { get; set; }
    public string? LegacyWorkflowId { get; set; }
    public long Revision { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string DefinitionId { get; set; } = string.Empty;
    /// <summary>
    /// ObservedState may be null, while DesiredState and LifecycleStatus are required.
    /// </summary>
    public string? ObservedState { get; set; }
    public long UpdatedAt { get; set; }
    public string? InstanceInputsJson { get; set; }
    /// <summary>
    /// VersionId is required even though the Version navigation below may be null.
    /// </summary>
    public string VersionId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string DesiredState { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public string LifecycleStatus { get; set; } = string.Empty;

    public CellWorkflowVNextDefinition? Definition { get; set; }
    public CellWorkflowVNextPublishedVersion? Version { get; set; }
    /// <summary>
    /// These collections start empty, so items can be added without a null check.
    /// </summary>
    public ICollection<CellWorkflowVNextInstanceVersionBinding> Bindings { get; set; } = [];
    public ICollection<CellWorkflowVNextRun> Runs { get; set; } = [];
    /// <summary>
    /// Trigger and StateNamespace are single references, so an instance links to at most one of
    /// each.
    /// </summary>
    public CellWorkflowVNextInstanceTrigger? Trigger { get; set; }
    public CellWorkflowVNextStateNamespace? StateNamespace { get; set; }
}
