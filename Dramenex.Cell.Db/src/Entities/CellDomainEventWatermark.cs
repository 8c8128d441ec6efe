/*
 * Holds one account's cursor bounds for domain events. A new row has NextCursor and OldestCursor
 * both at 1.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellDomainEventWatermark
{
    public string AccountId { get; set; } = string.Empty;
    public long NextCursor { get; set; } = 1;
    public long OldestCursor { get; set; } = 1;
    public long UpdatedAt { get; set; }
    public CellAccount? Account { get; set; }
}
