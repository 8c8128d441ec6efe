namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of project_intelligence_idempotency_receipts.</summary>
public sealed class CellProjectIntelligenceIdempotencyReceipt
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    /// <summary>
    /// IdempotencyKey and RequestDigest are both required on every receipt.
    /// </summary>
    public string IdempotencyKey { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// ResultJson is nullable, so a receipt can exist before any result is stored.
    /// </summary>
    public string? ResultJson { get; set; }
    public long CreatedAt { get; set; }
    public string RequestDigest { get; set; } = string.Empty;

    public CellProject? Project { get; set; }
}
