namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of security_audit_events.</summary>
public sealed class CellSecurityAuditEvent
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ActorKind { get; set; } = string.Empty;
    /// <summary>
    /// ActorPrincipalId is nullable, so an event can be recorded without a principal.
    /// </summary>
    public string? ActorPrincipalId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string EventType { get; set; } = string.Empty;
    /// <summary>
    /// MetadataJson and Outcome are required on every event.
    /// </summary>
    public string MetadataJson { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    /// <summary>
    /// ResourceIdHash and ResourceKind are separate nullable columns.
    /// </summary>
    public string? ResourceIdHash { get; set; }
    public string? ResourceKind { get; set; }

    public CellAccount? Account { get; set; }
    public CellAuthPrincipal? ActorPrincipal { get; set; }
}
