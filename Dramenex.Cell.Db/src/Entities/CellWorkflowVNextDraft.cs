namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_drafts.</summary>
public sealed class CellWorkflowVNextDraft
{
    /// <summary>
    /// Every string key here defaults to empty rather than null, so an unset key does not show up
    /// as null.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string DefinitionId { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string GraphJson { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    /// <summary>
    /// Revision is a long, the same type as Revision on each draft revision row, so the two compare
    /// directly.
    /// </summary>
    public long Revision { get; set; }

    /// <summary>
    /// Null unless assigned; DefinitionId still carries the key when this is not set.
    /// </summary>
    public CellWorkflowVNextDefinition? Definition { get; set; }
    /// <summary>
    /// Starts as an empty collection, so revisions can be added without a null check.
    /// </summary>
    public ICollection<CellWorkflowVNextDraftRevision> Revisions { get; set; } = [];
}
