namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_event_deliveries.</summary>
public sealed class CellWorkflowVNextEventDelivery
{
    /// <summary>
    /// This type has no Id property, unlike the other rows in this namespace.
    /// </summary>
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// DeliveryKey is required here, but it is nullable on CellWorkflowVNextServiceEvent.
    /// </summary>
    public string DeliveryKey { get; set; } = string.Empty;
    public string TriggerId { get; set; } = string.Empty;
    public string EventId { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
}
