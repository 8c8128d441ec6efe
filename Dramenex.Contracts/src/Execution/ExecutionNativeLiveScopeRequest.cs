/*
 * Immutable request record with fifteen required properties, all of which an object initializer
 * must set. Record value equality compares every one of them.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionNativeLiveScopeRequest
{
    public required string ContractVersion { get; init; }
    public required string Purpose { get; init; }
    public required string Nonce { get; init; }
    /// <summary>
    /// Issue and expiry times are both long Unix milliseconds. Nothing in the record checks that
    /// expiry comes after issue.
    /// </summary>
    public required long IssuedAtUnixMilliseconds { get; init; }
    public required long ExpiresAtUnixMilliseconds { get; init; }
    public required string NodeId { get; init; }
    public required int AttemptNumber { get; init; }
    public required string ObservedRunOwner { get; init; }
    public required long ObservedRunLeaseExpiresAtUnixMilliseconds { get; init; }
    public required long ObservedRunRevision { get; init; }
    public required long ClaimLeaseExpiresAtUnixMilliseconds { get; init; }
    public required int MachineCredentialVersion { get; init; }
    public required string ExpectedMachineBindingGeneration { get; init; }
    /// <summary>
    /// Pin travels alongside its digest string. The record neither computes PinDigest from Pin nor
    /// checks that they match.
    /// </summary>
    public required ExecutionNativeAtStartCleanupPin Pin { get; init; }
    public required string PinDigest { get; init; }
}
