/*
 * Immutable value for one resource grant, with an enabled flag, optional expiry and optional
 * principal.
 */
namespace Dramenex.Auth;

public sealed record SuiteResourceGrant(
    string AccountId,
    string ApplicationId,
    string Kind,
    string Id,
    bool Enabled,
    long? ExpiresAt,
    string? PrincipalId = null);
