/*
 * Records whether one account may use one capability of an application package, enabled by
 * default, with an optional package digest, contribution and expiry. Its timestamps are long
 * values rather than DateTimeOffset.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellAppEntitlement
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string Capability { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string? PackageDigest { get; set; }
    public string? ContributionId { get; set; }
    public long? ExpiresAt { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public CellAccount? Account { get; set; }
}
