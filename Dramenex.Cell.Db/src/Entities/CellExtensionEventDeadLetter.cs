namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of extension_event_dead_letters.</summary>
public sealed class CellExtensionEventDeadLetter
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public int AttemptCount { get; set; }
    /// <summary>
    /// ConsumerId is a required string, while the Consumer reference stays null on a new instance
    /// until it is set.
    /// </summary>
    public string ConsumerId { get; set; } = string.Empty;
    public string ContributionId { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public long EventCursor { get; set; }
    /// <summary>
    /// EventId is nullable but EventCursor is not, so the cursor is the only position every dead
    /// letter carries.
    /// </summary>
    public string? EventId { get; set; }
    public string PackageDigest { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string ReasonCode { get; set; } = string.Empty;
    /// <summary>
    /// Resolution and ResolvedAt are both optional, so an open letter can leave them unset.
    /// </summary>
    public string? Resolution { get; set; }
    public long? ResolvedAt { get; set; }

    public CellAccount? Account { get; set; }
    public CellExtensionEventConsumer? Consumer { get; set; }
}
