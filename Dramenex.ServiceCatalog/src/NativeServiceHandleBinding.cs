/*
 * Holds an immutable record of what a native service handle is bound to and allows, and a small
 * result value built by one of two factories: a denial with a caller-given code and message, or a
 * fixed approval.
 */
namespace Dramenex.ServiceCatalog;

/// <summary>
/// Positional record equality compares every component, but AllowedOperations is compared by list
/// reference, not by its contents.
/// </summary>
public sealed record NativeServiceHandleBinding(
    string Handle,
    string AccountId,
    string ApplicationId,
    string PrincipalKind,
    string PrincipalId,
    string PackageId,
    string ArtifactDigest,
    string? ConsumerPackageId,
    string? ConsumerPackageDigest,
    long ConsumerActivationRevision,
    string? ConsumerContributionId,
    string GraphDigest,
    string GraphGenerationId,
    int GraphActivationRevision,
    string MachineId,
    string CredentialBindingId,
    IReadOnlyList<string> AllowedOperations,
    int MaxRequestBodyBytes,
    string PublisherId,
    TimeSpan RequestTimeout,
    DateTimeOffset ExpiresAt);

public readonly record struct NativeServiceAuthorization(bool Authorized, string Code, string Message)
{
    /// <summary>
    /// Authorized is false, and the code and message are passed through unchecked.
    /// </summary>
    public static NativeServiceAuthorization Deny(string code, string message) =>
        new(false, code, message);

    /// <summary>
    /// Always uses the code "authorized" and the same message.
    /// </summary>
    public static NativeServiceAuthorization Allow() =>
        new(true, "authorized", "Handle authorized for this call.");
}
