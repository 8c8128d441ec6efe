/*
 * Immutable record tying a secret value to its handle, package, account, digest, invocation,
 * expiry and use mode; application, principal and session may be null.
 */
using Dramenex.Extensions.Abstractions;

namespace Dramenex.Extensions.Broker
{
    internal sealed record SecretLease(
        string Handle,
        string PackageId,
        string AccountId,
        string SecretName,
        string Value,
        string Digest,
        string ContributionId,
        string ProviderAccountId,
        string? ApplicationId,
        string? PrincipalId,
        string? SessionId,
        string InvocationId,
        DateTimeOffset ExpiresAt,
        string UseMode);
}
