namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_event_types.</summary>
public sealed class CellWorkflowEventType
{
    /// <summary>
    /// AccountId and Type are nullable, unlike OwnerWorkflowId.
    /// </summary>
    public string? AccountId { get; set; }
    public string? Type { get; set; }
    public long CreatedAt { get; set; }
    public string OwnerWorkflowId { get; set; } = string.Empty;
    public string SchemaJson { get; set; } = string.Empty;
    /// <summary>
    /// SchemaVersion starts at 0. SchemaJson is raw JSON text that is not parsed here.
    /// </summary>
    public int SchemaVersion { get; set; }
    public string Scope { get; set; } = string.Empty;

    /// <summary>
    /// OwnerWorkflow stays null until assigned.
    /// </summary>
    public CellWorkflow? OwnerWorkflow { get; set; }
}
