namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of suite_resource_grants.</summary>
public sealed class CellSuiteResourceGrant
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ResourceId { get; set; } = string.Empty;
    /// <summary>
    /// A null ExpiresAt means no expiry is stored. Enabled is a separate flag and is false on a new
    /// instance.
    /// </summary>
    public long? ExpiresAt { get; set; }
    public string ApplicationId { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public bool Enabled { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string PrincipalId { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    /// <summary>
    /// Generation starts at 0.
    /// </summary>
    public long Generation { get; set; }
}
