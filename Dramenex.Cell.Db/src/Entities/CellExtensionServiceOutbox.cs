namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of extension_service_outbox.</summary>
public sealed class CellExtensionServiceOutbox
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string PackageDigest { get; set; } = string.Empty;
    /// <summary>
    /// DomainEventId and DomainEventCursor are nullable, so an outbox entry can exist with no
    /// domain event assigned.
    /// </summary>
    public string? DomainEventId { get; set; }
    public string SubjectId { get; set; } = string.Empty;
    public string SubjectKind { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string DataJson { get; set; } = string.Empty;
    /// <summary>
    /// IdempotencyKey is non-nullable, so every outbox row carries one.
    /// </summary>
    public string IdempotencyKey { get; set; } = string.Empty;
    public string ContributionId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public long? DomainEventCursor { get; set; }
    /// <summary>
    /// A null RetryAt leaves the entry with no retry time set.
    /// </summary>
    public long? RetryAt { get; set; }
    public bool RequiresServiceActivation { get; set; }
    public string PackageId { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string Producer { get; set; } = string.Empty;
    public long CreatedAt { get; set; }

    public CellAccount? Account { get; set; }
    /// <summary>
    /// SchemaVersion and Attempts are declared after the Account reference; where they sit in the
    /// class has no effect on their values.
    /// </summary>
    public int SchemaVersion { get; set; }
    public int Attempts { get; set; }
}
