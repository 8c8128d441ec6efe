/*
 * Immutable record with value equality, holding seven required strings and an optional PackageId
 * that defaults to null.
 */
namespace Dramenex.Auth;

public sealed record ProductInstallReceiptRequest(
    string ApplicationId,
    string Origin,
    string ArtifactDigest,
    string TrustedSigner,
    string ProductVersion,
    string ShellProtocol,
    string PlatformProtocol,
    string? PackageId = null);
