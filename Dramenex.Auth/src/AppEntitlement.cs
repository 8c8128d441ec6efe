namespace Dramenex.Auth;

/// <summary>One stored entitlement row: an application's right to a package capability. Times are Unix milliseconds.</summary>
public sealed record AppEntitlement(
    string Id,
    string AccountId,
    string ApplicationId,
    string PackageId,
    string? PackageDigest,
    string Capability,
    string? ContributionId,
    bool Enabled,
    long? ExpiresAt,
    long CreatedAt,
    long UpdatedAt);
