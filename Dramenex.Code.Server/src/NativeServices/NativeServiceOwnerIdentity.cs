using Dramenex.Extensions.Abstractions.Context;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Code.Server.NativeServices;

/// <summary>
/// Host-derived ids for native service bindings. Each is a SHA-256 over a JSON array of its
/// fields, so field boundaries are kept, written as a prefix and 64 lowercase hex digits.
/// </summary>
internal static class NativeServiceOwnerIdentity
{
    /// <summary>"ndcred_" plus the digest of scope, configuration row id and revision.</summary>
    public static string CreateCredentialBindingId(NativeServiceCredentialBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentException.ThrowIfNullOrWhiteSpace(binding.Scope);
        ArgumentException.ThrowIfNullOrWhiteSpace(binding.ConfigurationId);
        if (binding.Revision < 1)
            throw new ArgumentException("The credential binding revision must be positive.", nameof(binding));
        return "ndcred_" + Digest([binding.Scope, binding.ConfigurationId,
            binding.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
    }

    /// <summary>"ndowner_" plus the digest of the caller, the consumer and its credential binding.</summary>
    public static string CreateOwnerId(
        string accountId,
        string applicationId,
        string principalKind,
        string principalId,
        string consumerPackageId,
        string consumerPackageDigest,
        string consumerContributionId,
        NativeServiceCredentialBinding credentialBinding) =>
        "ndowner_" + Digest([accountId, applicationId, principalKind, principalId,
            consumerPackageId, consumerPackageDigest, consumerContributionId,
            CreateCredentialBindingId(credentialBinding)]);

    private static string Digest(string[] fields) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(fields))).ToLowerInvariant();
}
