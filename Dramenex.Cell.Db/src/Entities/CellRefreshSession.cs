namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of refresh_sessions.</summary>
public sealed class CellRefreshSession
{
    /// <summary>
    /// This type has no Id member.
    /// </summary>
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// TokenHash is nullable here, unlike the required TokenHash on grant and lease rows.
    /// </summary>
    public string? TokenHash { get; set; }
    public DateTimeOffset? ConsumedAt { get; set; }
    public string DpopJkt { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// FamilyId is required, so every refresh session belongs to one family.
    /// </summary>
    public string FamilyId { get; set; } = string.Empty;
    public DateTimeOffset IssuedAt { get; set; }
    public string PrincipalId { get; set; } = string.Empty;
    /// <summary>
    /// ConsumedAt, RevokedAt and ReplacedByTokenHash are independently nullable.
    /// </summary>
    public string? ReplacedByTokenHash { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }

    public CellAuthPrincipal? Principal { get; set; }
}
