namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of extension_service_checkpoints.</summary>
public sealed class CellExtensionServiceCheckpoint
{
    /// <summary>
    /// This type has no Id member, unlike most rows in this set.
    /// </summary>
    public string AccountId { get; set; } = string.Empty;
    public string PackageDigest { get; set; } = string.Empty;
    public long? LastSucceededAt { get; set; }
    /// <summary>
    /// ConsecutiveFailures is a long and starts at zero on a new instance.
    /// </summary>
    public long ConsecutiveFailures { get; set; }
    public string ContributionId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public long IntervalMs { get; set; }
    /// <summary>
    /// NextRunAt, LastStartedAt and LastSucceededAt are nullable, so a checkpoint can exist before
    /// any run has been recorded.
    /// </summary>
    public long? NextRunAt { get; set; }
    public string PackageId { get; set; } = string.Empty;
    public string? CheckpointJson { get; set; }
    public long? LastStartedAt { get; set; }
    public long UpdatedAt { get; set; }
    /// <summary>
    /// LeaseId and LeaseExpiresAt are both nullable, so a row can hold no lease.
    /// </summary>
    public string? LeaseId { get; set; }
    /// <summary>
    /// Generation is a long and starts at zero on a new instance.
    /// </summary>
    public long Generation { get; set; }
    public long? LeaseExpiresAt { get; set; }
    public string? LastErrorCode { get; set; }
    public long? InitializedAt { get; set; }
    public long CreatedAt { get; set; }

    public CellAccount? Account { get; set; }
}
