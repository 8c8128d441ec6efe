namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of project_intelligence_revisions.</summary>
public sealed class CellProjectIntelligenceRecordRevision
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string? IdempotencyKey { get; set; }
    /// <summary>
    /// PredecessorRevision is a nullable long, so a revision can have no predecessor.
    /// </summary>
    public long? PredecessorRevision { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public string RecordKind { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    /// <summary>
    /// IsCurrent starts false on a new instance.
    /// </summary>
    public bool IsCurrent { get; set; }
    /// <summary>
    /// Revision is a long that starts at zero on a new instance.
    /// </summary>
    public long Revision { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string RecordId { get; set; } = string.Empty;
    public string ScopeJson { get; set; } = string.Empty;
    public long CreatedAt { get; set; }

    public CellProject? Project { get; set; }
}
