namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of extension_event_consumers.</summary>
public sealed class CellExtensionEventConsumer
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// AttemptCount, DeadLetterCount and Cursor all start at zero on a new instance.
    /// </summary>
    public int AttemptCount { get; set; }
    /// <summary>
    /// BackoffUntil is nullable, so a consumer need not have a backoff time set.
    /// </summary>
    public long? BackoffUntil { get; set; }
    public int CausationDepthLimit { get; set; }
    public string ContributionId { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    /// <summary>
    /// Cursor is a long position, matching EventCursor on dead letters and DomainEventCursor on
    /// outbox rows.
    /// </summary>
    public long Cursor { get; set; }
    public int DeadLetterCount { get; set; }
    public bool Enabled { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string? LastErrorCode { get; set; }
    /// <summary>
    /// LastEventId may stay null even though Cursor always holds a value.
    /// </summary>
    public string? LastEventId { get; set; }
    public string PackageDigest { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public bool Quarantined { get; set; }
    /// <summary>
    /// The single SchemaVersion int and the SchemaVersions string are separate columns, so updating
    /// one does not change the other.
    /// </summary>
    public int SchemaVersion { get; set; }
    public long UpdatedAt { get; set; }
    public string ComponentId { get; set; } = string.Empty;
    public string ExportIdentity { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    public string SchemaVersions { get; set; } = string.Empty;
    public string? PublisherKinds { get; set; }
    public string? PublisherPackageId { get; set; }

    public CellAccount? Account { get; set; }
}
