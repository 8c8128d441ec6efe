namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of provider_application_grants.</summary>
public sealed class CellProviderApplicationGrant
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    /// <summary>
    /// A null ExpiresAt leaves the grant without an expiry time.
    /// </summary>
    public long? ExpiresAt { get; set; }
    /// <summary>
    /// CreatedByApplicationId is optional and separate from the required ApplicationId.
    /// </summary>
    public string? CreatedByApplicationId { get; set; }
    public string ProviderAccountId { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    public long CreatedAt { get; set; }

    public CellAccount? Account { get; set; }
}
