/*
 * Defines the data shapes of a workflow-run provider credential lease (the stored record, the
 * issue target, the issue response and the claim view). It also derives a generation string from a
 * lease's persisted token and nonce hashes using SHA-256.
 */
using System.Security.Cryptography;

namespace Dramenex.Auth;

public sealed record WorkflowRunProviderCredentialLeaseRecord(
    string Id,
    string AccountId,
    string ProviderAccountId,
    string SessionId,
    string ExecutionEnvironmentId,
    string MachineId,
    string TokenHash,
    string NonceHash,
    string SealedCredential,
    string Model,
    string Capability,
    long WriterFencingToken,
    DateTimeOffset ExpiresAt);

public sealed record WorkflowRunProviderCredentialLeaseTarget(
    string MachineExchangePublicKey,
    string? MachineId,
    string ExecutionEnvironmentId);

public sealed record IssueWorkflowRunProviderCredentialLeaseResponse(
    string LeaseId,
    string LeaseToken,
    long ExpiresAtMs,
    string ExecutionEnvironmentId);

public sealed record WorkflowRunProviderCredentialLeaseClaim(
    string Id,
    string ProviderAccountId,
    string SessionId,
    string SealedCredential,
    string Model,
    string Capability,
    DateTimeOffset ExpiresAt);

public static class WorkflowRunNativeWorkGrantGeneration
{
    public static string Compute(string persistedTokenHash, string persistedNonceHash)
    {
        // A null input throws ArgumentNullException, and an empty or whitespace input throws
        // ArgumentException, before any hashing.
        ArgumentException.ThrowIfNullOrWhiteSpace(persistedTokenHash);
        ArgumentException.ThrowIfNullOrWhiteSpace(persistedNonceHash);

        // The newline between the two values keeps pairs apart, so ("ab","c") and ("a","bc") hash
        // different bytes.
        var bytes = System.Text.Encoding.UTF8.GetBytes(
            persistedTokenHash + "\n" + persistedNonceHash);
        try
        {
            // The result is "sha256:" followed by 64 lowercase hex digits, the same for the same
            // pair of inputs.
            return "sha256:" + Convert.ToHexString(
                SHA256.HashData(bytes)).ToLowerInvariant();
        }
        finally
        {
            // Zeroes the encoded input even when hashing throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
