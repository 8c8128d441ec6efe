namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of suite_slots.</summary>
public sealed class CellSuiteSlot
{
    public string Id { get; set; } = string.Empty;
    public string Owner { get; set; } = string.Empty;
    /// <summary>
    /// ApplicationId is optional, while Owner is required text.
    /// </summary>
    public string? ApplicationId { get; set; }
    public string HostInstanceId { get; set; } = string.Empty;
    public string SlotId { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}
