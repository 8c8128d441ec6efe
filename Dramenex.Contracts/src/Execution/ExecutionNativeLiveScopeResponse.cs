/*
 * Immutable response record whose nine required properties must all be set at construction.
 * RequestEcho nests a whole request record, so equality also compares that request's fields.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionNativeLiveScopeResponse
{
    public required string ContractVersion { get; init; }
    public required ExecutionNativeLiveScopeRequest RequestEcho { get; init; }
    public required string RequestDigest { get; init; }
    public required string PinDigest { get; init; }
    public required string ProofKind { get; init; }
    public required string State { get; init; }
    public required int KernelScopeProcessCount { get; init; }
    public required long ObservedAtUnixMilliseconds { get; init; }
    public required string OwnerGeneration { get; init; }
}
