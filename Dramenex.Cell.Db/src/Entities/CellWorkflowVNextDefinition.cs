namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_definitions.</summary>
public sealed class CellWorkflowVNextDefinition
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// LastDebugRunNumber starts at 0 and is not incremented by this class.
    /// </summary>
    public long LastDebugRunNumber { get; set; }
    /// <summary>
    /// LegacyCatalogId and TemplateId are optional.
    /// </summary>
    public string? LegacyCatalogId { get; set; }
    /// <summary>
    /// A null ArchivedAt means no archive time is recorded. LifecycleStatus is kept separately.
    /// </summary>
    public long? ArchivedAt { get; set; }
    /// <summary>
    /// Revision is a long here.
    /// </summary>
    public long Revision { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string? TemplateId { get; set; }
    public long UpdatedAt { get; set; }
    public string Name { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string LifecycleStatus { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// Account and Workspace stay null until assigned.
    /// </summary>
    public CellAccount? Account { get; set; }
    public CellWorkspace? Workspace { get; set; }
    /// <summary>
    /// Drafts, Instances and Versions start empty rather than null.
    /// </summary>
    public ICollection<CellWorkflowVNextDraft> Drafts { get; set; } = [];
    public ICollection<CellWorkflowVNextInstance> Instances { get; set; } = [];
    public ICollection<CellWorkflowVNextPublishedVersion> Versions { get; set; } = [];
}
