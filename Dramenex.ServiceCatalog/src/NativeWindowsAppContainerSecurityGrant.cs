namespace Dramenex.ServiceCatalog;

/// <summary>
/// The file-system reach a contained native service gets for one launch: read and execute on its
/// verified artifact, modify on its data, temporary and cache roots. The private data root must
/// lie under the host's private data root.
/// </summary>
public sealed record NativeWindowsAppContainerSecurityGrant(
    string AccountId,
    string ApplicationId,
    string PackageId,
    string GenerationId,
    string ArtifactDigest,
    string ArtifactRoot,
    string PublicDataRoot,
    string PrivateDataRoot,
    string PrivateTemporaryRoot,
    string? PublicCacheRoot,
    NativeDependencyArtifactStager Stager,
    string HostPrivateDataRoot,
    string AppContainerSid,
    bool CredentialMaterialPresent,
    string? CredentialGrant = null);
