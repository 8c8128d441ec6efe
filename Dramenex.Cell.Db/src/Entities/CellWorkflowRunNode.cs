namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_run_nodes.</summary>
public sealed class CellWorkflowRunNode
{
    /// <summary>
    /// AccountId, RunId and NodeId are nullable, unlike State.
    /// </summary>
    public string? AccountId { get; set; }
    public string? RunId { get; set; }
    public string? NodeId { get; set; }
    public string? ErrorCode { get; set; }
    public string? OutputJson { get; set; }
    public string State { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }

    /// <summary>
    /// Run stays null until assigned and is not synced with RunId here.
    /// </summary>
    public CellWorkflowRun? Run { get; set; }
}
