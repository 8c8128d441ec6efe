namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_maf_checkpoints.</summary>
public sealed class CellWorkflowVNextMafCheckpoint
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    /// <summary>
    /// CheckpointId is a separate column from the row's Id.
    /// </summary>
    public string CheckpointId { get; set; } = string.Empty;
    /// <summary>
    /// ParentCheckpointId is nullable, so a checkpoint may have no parent.
    /// </summary>
    public string? ParentCheckpointId { get; set; }
    public string CheckpointJson { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
}
