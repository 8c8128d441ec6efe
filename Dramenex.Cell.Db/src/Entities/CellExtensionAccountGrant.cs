namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of extension_account_grants.</summary>
public sealed class CellExtensionAccountGrant
{
    /// <summary>
    /// Timestamps in this row are long values, so comparing them with the DateTimeOffset columns on
    /// pairing, grant and lease rows needs an explicit conversion.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// The publisher and application filters are optional here, so a grant can leave any of them
    /// unset.
    /// </summary>
    public string? PublisherPackageId { get; set; }
    public string? PublisherKinds { get; set; }
    public string? ApplicationId { get; set; }
    /// <summary>
    /// GrantedAt and RevokedAt are both nullable, so a row can exist with neither set.
    /// </summary>
    public long? GrantedAt { get; set; }
    public string? GrantedBy { get; set; }
    public string? RevocationReason { get; set; }
    public long? RevokedAt { get; set; }
    public string? RevokedBy { get; set; }
    public string? ScopeJson { get; set; }
    public string PackageId { get; set; } = string.Empty;
    public string PackageDigest { get; set; } = string.Empty;
    public string Capability { get; set; } = string.Empty;
    public string ContributionId { get; set; } = string.Empty;
    public string ExportComponentId { get; set; } = string.Empty;
    /// <summary>
    /// ExportIdentity, EventType and SchemaVersions may be null on a grant but are required on
    /// CellExtensionEventConsumer, so building a consumer from a grant has to supply values for
    /// them.
    /// </summary>
    public string? ExportIdentity { get; set; }
    public string? EventType { get; set; }
    public string? SchemaVersions { get; set; }
    public bool Enabled { get; set; }
    public int RowVersion { get; set; }
    /// <summary>
    /// A null ExpiresAt leaves the grant without an expiry time.
    /// </summary>
    public long? ExpiresAt { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public bool Temporary { get; set; }
    /// <summary>
    /// ComponentId is optional here, unlike the required ComponentId on the consumer row.
    /// </summary>
    public string? ComponentId { get; set; }

    public CellAccount? Account { get; set; }
}
