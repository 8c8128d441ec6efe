/*
 * Holds the request fields needed to renew a provider credential lease, and an exception pairing a
 * machine-readable code with its message.
 */
using System.Security.Cryptography;

namespace Dramenex.Auth;

/// <summary>
/// Request context required to renew provider-boundary credential leases.
/// </summary>
public sealed record ProviderCredentialLeaseRenewalTarget(
    string MachineExchangePublicKey,
    string MachineId,
    string ExecutionEnvironmentId,
    string ProviderAccountId,
    string SessionId,
    string? Model,
    string Capability,
    string ApplicationId);

public sealed class ProviderCredentialLeaseException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Kept apart from Message so callers can branch on the code alone.
    /// </summary>
    public string Code { get; } = code;
}
