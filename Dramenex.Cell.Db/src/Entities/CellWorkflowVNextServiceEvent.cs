namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_service_events.</summary>
public sealed class CellWorkflowVNextServiceEvent
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ActivationId { get; set; } = string.Empty;
    public string? CursorJson { get; set; }
    public long CreatedAt { get; set; }
    /// <summary>
    /// DeliveryKey is nullable here but required on CellWorkflowVNextEventDelivery.
    /// </summary>
    public string? DeliveryKey { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    /// <summary>
    /// HandlerRunId and PayloadJson may be null, while EventType and InstanceId are required.
    /// </summary>
    public string? HandlerRunId { get; set; }
    public string? PayloadJson { get; set; }

    /// <summary>
    /// Null unless assigned; ActivationId still carries the key.
    /// </summary>
    public CellWorkflowVNextServiceActivation? Activation { get; set; }
}
