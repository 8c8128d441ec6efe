namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_draft_revisions.</summary>
public sealed class CellWorkflowVNextDraftRevision
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string DefinitionId { get; set; } = string.Empty;
    public string DraftId { get; set; } = string.Empty;
    public string GraphJson { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    /// <summary>
    /// Revision is a long, matching the Revision type on the draft row.
    /// </summary>
    public long Revision { get; set; }

    /// <summary>
    /// Null unless assigned; DraftId still carries the key when this is not set.
    /// </summary>
    public CellWorkflowVNextDraft? Draft { get; set; }
}
