namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_published_versions.</summary>
public sealed class CellWorkflowVNextPublishedVersion
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string? OutputSchemaJson { get; set; }
    public string? PermissionsJson { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string DefinitionId { get; set; } = string.Empty;
    /// <summary>
    /// Immutable is a bool and defaults to false on a new object.
    /// </summary>
    public bool Immutable { get; set; }
    /// <summary>
    /// ContentHash is required here, and draft execution sources carry a ContentHash as well.
    /// </summary>
    public string ContentHash { get; set; } = string.Empty;
    public string? InstanceInputSchemaJson { get; set; }
    public string GraphJson { get; set; } = string.Empty;
    public string? RuntimeJson { get; set; }
    /// <summary>
    /// VersionNumber is a long and defaults to zero on a new object.
    /// </summary>
    public long VersionNumber { get; set; }
    public string WorkspaceId { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public string? RunInputSchemaJson { get; set; }
    public string? StateSchemaJson { get; set; }

    /// <summary>
    /// Null unless assigned; DefinitionId still carries the key.
    /// </summary>
    public CellWorkflowVNextDefinition? Definition { get; set; }
    /// <summary>
    /// These collections start empty, so items can be added without a null check.
    /// </summary>
    public ICollection<CellWorkflowVNextInstanceVersionBinding> Bindings { get; set; } = [];
    public ICollection<CellWorkflowVNextInstance> Instances { get; set; } = [];
    public ICollection<CellWorkflowVNextRun> Runs { get; set; } = [];
}
