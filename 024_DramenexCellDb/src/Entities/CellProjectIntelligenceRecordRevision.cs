namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of project_intelligence_revisions.</summary>
public sealed class CellProjectIntelligenceRecordRevision
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string? IdempotencyKey { get; set; }
    public bool IsCurrent { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public long Revision { get; set; }
    public long? PredecessorRevision { get; set; }
    public long CreatedAt { get; set; }
    public string RecordKind { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public string RecordId { get; set; } = string.Empty;
    public string ScopeJson { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;

    public CellProject? Project { get; set; }
}
