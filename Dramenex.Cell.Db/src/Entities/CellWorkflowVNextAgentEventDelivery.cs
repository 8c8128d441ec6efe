namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_agent_event_deliveries.</summary>
public sealed class CellWorkflowVNextAgentEventDelivery
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string SubscriptionId { get; set; } = string.Empty;
    public string EventId { get; set; } = string.Empty;
    /// <summary>
    /// Cursor is a long, and Sequence below is a separate nullable long.
    /// </summary>
    public long Cursor { get; set; }
    /// <summary>
    /// EventEnvelopeJson is raw JSON text.
    /// </summary>
    public string EventEnvelopeJson { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? TurnId { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    /// <summary>
    /// LastStatusAt, LastError, TurnId and MessageId are optional.
    /// </summary>
    public long? LastStatusAt { get; set; }
    public string? LastError { get; set; }
    public string? MessageId { get; set; }
    public long? Sequence { get; set; }
}
