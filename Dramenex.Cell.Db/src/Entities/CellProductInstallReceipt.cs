namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of product_install_receipts.</summary>
public sealed class CellProductInstallReceipt
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// The installed root, attestation and verification fields are all optional, so a receipt can
    /// be stored with none of them.
    /// </summary>
    public string? InstalledRoot { get; set; }
    public string? SignedAttestationJson { get; set; }
    /// <summary>
    /// AttestationCanonicalizationVersion is a nullable int, so a missing version is null rather
    /// than zero.
    /// </summary>
    public int? AttestationCanonicalizationVersion { get; set; }
    public string? AttestationIdentityDigest { get; set; }
    public long? VerifiedAt { get; set; }
    /// <summary>
    /// TrustedSigner, ArtifactDigest and both protocol strings are required on every receipt.
    /// </summary>
    public string TrustedSigner { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    /// <summary>
    /// InstallationGeneration is a long that starts at zero on a new instance.
    /// </summary>
    public long InstallationGeneration { get; set; }
    public string Origin { get; set; } = string.Empty;
    public string ArtifactDigest { get; set; } = string.Empty;
    public string? ProductVersion { get; set; }
    public string? PackageId { get; set; }
    public string HostInstanceId { get; set; } = string.Empty;
    public string ShellProtocol { get; set; } = string.Empty;
    public string PlatformProtocol { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public string Lifecycle { get; set; } = string.Empty;
}
