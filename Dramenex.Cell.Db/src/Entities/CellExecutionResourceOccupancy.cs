namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of execution_resource_occupancies.</summary>
public sealed class CellExecutionResourceOccupancy
{
    public string Id { get; set; } = string.Empty;
    public string ResourceKey { get; set; } = string.Empty;
    public string ResourceKind { get; set; } = string.Empty;
    public string CapacityMode { get; set; } = string.Empty;
    /// <summary>
    /// UnitIndex is a plain int and reads as 0 when unset.
    /// </summary>
    public int UnitIndex { get; set; }
    public string? ResourceReferenceId { get; set; }
    public string? ResourceReferenceName { get; set; }
    public long Fence { get; set; }
    /// <summary>
    /// Every holder column and every timestamp, CreatedAt included, is nullable, so a row can exist
    /// with none of them set.
    /// </summary>
    public string? HolderLeaseId { get; set; }
    public string? HolderAccountId { get; set; }
    public string? HolderWorkId { get; set; }
    public string? HolderAttemptId { get; set; }
    public string? HolderTargetId { get; set; }
    public long? AcquiredAt { get; set; }
    public long? ExpiresAt { get; set; }
    public long? CreatedAt { get; set; }
    public long? ReleasedAt { get; set; }
    public string? ResourceIdentityDigest { get; set; }
}
