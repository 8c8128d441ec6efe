namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_trigger_deliveries.</summary>
public sealed class CellWorkflowTriggerDelivery
{
    /// <summary>
    /// AccountId and DeliveryKey are nullable, unlike RunId and TriggerId.
    /// </summary>
    public string? AccountId { get; set; }
    public string? DeliveryKey { get; set; }
    public long CreatedAt { get; set; }
    public string RunId { get; set; } = string.Empty;
    public string TriggerId { get; set; } = string.Empty;

    /// <summary>
    /// Trigger stays null until assigned.
    /// </summary>
    public CellWorkflowTrigger? Trigger { get; set; }
}
