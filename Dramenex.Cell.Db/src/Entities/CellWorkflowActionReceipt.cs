namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_action_receipts.</summary>
public sealed class CellWorkflowActionReceipt
{
    /// <summary>
    /// AccountId and IdempotencyKey are nullable, unlike RunId and NodeId, which default to empty.
    /// </summary>
    public string? AccountId { get; set; }
    public string? IdempotencyKey { get; set; }
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// A null ConfirmedAt means no confirmation time is stored. Status is separate free text.
    /// </summary>
    public long? ConfirmedAt { get; set; }
    public string NodeId { get; set; } = string.Empty;
    public string OutcomeJson { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public string? ProviderKey { get; set; }
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Run stays null until assigned.
    /// </summary>
    public CellWorkflowRun? Run { get; set; }
}
