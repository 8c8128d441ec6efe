/*
 * Immutable init-only records for a challenge around an at-start cleanup pin: a request carrying a
 * nonce, an issue and expiry time, the pin and its digest; a response naming account, machine,
 * target, execution and claim with an outcome; and an acknowledgement request that repeats those
 * identifiers with an owner generation.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionNativeAtStartCleanupChallengeRequest
{
    public required string ContractVersion { get; init; }

    public required string RequestNonce { get; init; }

    /// <summary>
    /// Both times are Unix epoch milliseconds, and nothing in this record checks that expiry
    /// follows issue.
    /// </summary>
    public required long IssuedAtUnixMilliseconds { get; init; }

    public required long ExpiresAtUnixMilliseconds { get; init; }

    public required ExecutionNativeAtStartCleanupPin Pin { get; init; }

    public required string PinDigest { get; init; }
}

public sealed record ExecutionNativeAtStartCleanupChallengeResponse
{
    public required string ContractVersion { get; init; }

    public required string RequestNonce { get; init; }

    /// <summary>
    /// RequestDigest appears in the response and acknowledgement but is not a field of the request
    /// itself.
    /// </summary>
    public required string RequestDigest { get; init; }

    public required string PinDigest { get; init; }

    public required string AccountId { get; init; }

    public required string MachineId { get; init; }

    public required string TargetId { get; init; }

    public required string ExecutionId { get; init; }

    public required string ClaimId { get; init; }

    public required string Outcome { get; init; }

    /// <summary>
    /// These three fields are nullable here, while the acknowledgement makes OwnerGeneration
    /// required.
    /// </summary>
    public string? ProofKind { get; init; }

    public long? ObservedAtUnixMilliseconds { get; init; }

    public string? OwnerGeneration { get; init; }
}

public sealed record ExecutionNativeAtStartCleanupAcknowledgementRequest
{
    public required string ContractVersion { get; init; }

    public required string RequestNonce { get; init; }

    public required string RequestDigest { get; init; }

    public required string PinDigest { get; init; }

    public required string AccountId { get; init; }

    public required string MachineId { get; init; }

    public required string TargetId { get; init; }

    public required string ExecutionId { get; init; }

    public required string ClaimId { get; init; }

    public required string OwnerGeneration { get; init; }
}
