/*
 * Records one event of an account with a long Cursor, a type and schema version, the subject it
 * concerns and its producer. It also holds optional correlation, causation and idempotency ids,
 * and its payload as JSON text that defaults to "{}".
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellDomainEvent
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public long Cursor { get; set; }
    public string Type { get; set; } = string.Empty;
    public int SchemaVersion { get; set; } = 1;
    public string SubjectKind { get; set; } = string.Empty;
    public string SubjectId { get; set; } = string.Empty;
    public string Producer { get; set; } = string.Empty;
    public long OccurredAt { get; set; }
    public string? CorrelationId { get; set; }
    public string? CausationId { get; set; }
    public string? IdempotencyKey { get; set; }
    public string DataJson { get; set; } = "{}";
    public string? ProvenanceJson { get; set; }
    public long CreatedAt { get; set; }
    public CellAccount? Account { get; set; }
}
