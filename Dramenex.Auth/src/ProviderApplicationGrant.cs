/*
 * Immutable record linking an account and provider account to an application, with an enabled flag
 * and optional expiry.
 */
namespace Dramenex.Auth;

public sealed record ProviderApplicationGrant(
    string Id,
    string AccountId,
    string ProviderAccountId,
    string ApplicationId,
    bool Enabled,
    long? ExpiresAt,
    string? CreatedByApplicationId,
    long CreatedAt);
