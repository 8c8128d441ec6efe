/*
 * Holds the data for native service calls: a receipt giving a handle's expiry, allowed operations
 * and limits, and a request carrying that handle with caller and package identity.
 */
namespace Dramenex.ServiceCatalog;

/// <summary>
/// Record equality compares AllowedOperations by list reference, not by contents.
/// </summary>
public readonly record struct NativeServiceHandleReceipt(
    string Handle,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<string> AllowedOperations,
    int MaxRequestBodyBytes,
    TimeSpan RequestTimeout);

/// <summary>
/// Only CredentialBindingId may be omitted; it defaults to null.
/// </summary>
public sealed record NativeServiceInvocationRequest(
    string Handle,
    string AccountId,
    string ApplicationId,
    string PrincipalKind,
    string PrincipalId,
    string PackageId,
    string ArtifactDigest,
    string ConsumerPackageId,
    string ConsumerPackageDigest,
    string ConsumerContributionId,
    string MachineId,
    string Operation,
    int RequestBodyBytes,
    string? CredentialBindingId = null);
