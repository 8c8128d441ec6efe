namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflows.</summary>
public sealed class CellWorkflow
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ContentHash { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    /// <summary>
    /// A null DeployedRevision means no deployed revision is recorded. It is independent of
    /// Revision, which starts at 0.
    /// </summary>
    public int? DeployedRevision { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// DocumentJson and ExecutionAuthJson are raw JSON text. ContentHash is not recomputed from
    /// DocumentJson here.
    /// </summary>
    public string DocumentJson { get; set; } = string.Empty;
    /// <summary>
    /// Enabled is false on a new instance.
    /// </summary>
    public bool Enabled { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public int Revision { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string? SourceText { get; set; }
    public string TriggerKind { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string WorkspaceId { get; set; } = string.Empty;
    public string? ExecutionAuthJson { get; set; }

    public CellAccount? Account { get; set; }
    /// <summary>
    /// These collections start empty rather than null, so a new instance can be enumerated or added
    /// to without a null check.
    /// </summary>
    public ICollection<CellWorkflowEventType> EventTypes { get; set; } = [];
    public ICollection<CellWorkflowRevision> Revisions { get; set; } = [];
    public ICollection<CellWorkflowRun> Runs { get; set; } = [];
    public ICollection<CellWorkflowStateNamespace> StateNamespaces { get; set; } = [];
    /// <summary>
    /// Workspace and Account stay null until assigned and are not synced with WorkspaceId or
    /// AccountId here.
    /// </summary>
    public CellWorkspace? Workspace { get; set; }
}
