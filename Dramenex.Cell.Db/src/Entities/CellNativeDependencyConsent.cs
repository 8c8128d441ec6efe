namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of native_dependency_consents.</summary>
public sealed class CellNativeDependencyConsent
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    /// <summary>
    /// Consent is recorded against a GraphDigest and CapabilityDeltaJson, both required.
    /// </summary>
    public string GraphDigest { get; set; } = string.Empty;
    public string CapabilityDeltaJson { get; set; } = string.Empty;
    public string GrantedBy { get; set; } = string.Empty;
    public long GrantedAt { get; set; }
    /// <summary>
    /// A null RevokedAt leaves the consent unrevoked.
    /// </summary>
    public long? RevokedAt { get; set; }

    public CellAccount? Account { get; set; }
}
