namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of memory_write_receipts.</summary>
public sealed class CellMemoryWriteReceipt
{
    /// <summary>
    /// This type has no Id member; AccountId, Provider, Status and EntityType are its required
    /// strings.
    /// </summary>
    public string AccountId { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public string? ProviderEventId { get; set; }
    public string Status { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public string? OperationId { get; set; }
    /// <summary>
    /// ClaimOwner and ClaimLeaseExpiresAt are separate nullable columns, so either can be set
    /// without the other.
    /// </summary>
    public string? ClaimOwner { get; set; }
    public string? ProviderMemoryId { get; set; }
    public string? LastError { get; set; }
    public long? ClaimLeaseExpiresAt { get; set; }
    public long? ResolvedAt { get; set; }
    public string EntityType { get; set; } = string.Empty;
    /// <summary>
    /// AttemptCount is a long and starts at zero on a new instance.
    /// </summary>
    public long AttemptCount { get; set; }
    public string? WorkspaceId { get; set; }
    public long? NextPollAt { get; set; }
}
