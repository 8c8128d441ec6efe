/*
 * Two sealed, init-only records carry a request to terminate a native process and its response.
 * The response repeats the request's nonce and several of its identity fields, and adds a request
 * digest and an outcome. Because both are records, two instances with equal member values compare
 * as equal. Every required member has to be set in the object initializer, or the code creating it
 * does not compile.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionNativeProcessTerminationRequest
{
    public required string ContractVersion { get; init; }
    public required string RequestNonce { get; init; }
    /// <summary>
    /// Both instants are milliseconds since the Unix epoch, held as long, and the record stores
    /// them as given.
    /// </summary>
    public required long IssuedAtUnixMilliseconds { get; init; }
    public required long ExpiresAtUnixMilliseconds { get; init; }
    public required string AccountId { get; init; }
    public required string MachineId { get; init; }
    public required string TargetId { get; init; }
    public required string ExecutionId { get; init; }
    public required string RunId { get; init; }
    public required string AttemptId { get; init; }
    public required string OperationId { get; init; }
    public required string Fence { get; init; }
    public required string ClaimId { get; init; }
    public required string AdmissionLeaseId { get; init; }
    public required string AdmissionReservationDigest { get; init; }
    public required string GrantId { get; init; }
    public required string PayloadHash { get; init; }
    public required string CanonicalWorkPlanDigest { get; init; }
    public required string InvocationDigest { get; init; }
    public required string TerminalState { get; init; }
    /// <summary>
    /// Uses the same millisecond Unix time unit as the issue and expiry instants.
    /// </summary>
    public required long FinishedAtUnixMilliseconds { get; init; }
    public required string CurrentGrantGeneration { get; init; }
    public required string MachineBindingGeneration { get; init; }
}

public sealed record ExecutionNativeProcessTerminationResponse
{
    public required string ContractVersion { get; init; }
    public required string RequestNonce { get; init; }
    public required string RequestDigest { get; init; }
    public required string AccountId { get; init; }
    public required string MachineId { get; init; }
    public required string TargetId { get; init; }
    public required string ExecutionId { get; init; }
    public required string ClaimId { get; init; }
    public required string Outcome { get; init; }
    /// <summary>
    /// These three optional members default to null when left out of the initializer.
    /// </summary>
    public string? ProofKind { get; init; }
    public long? ObservedAtUnixMilliseconds { get; init; }
    public string? OwnerGeneration { get; init; }
}
