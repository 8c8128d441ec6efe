/*
 * Defines immutable data records for a native machine contract: a request names an operation,
 * carries many optional fields, and may embed a process descriptor that lists environment
 * bindings. Each record has its own ContractVersion, so nested parts state versions separately.
 * Records compare by value and are set only at construction.
 */
namespace Dramenex.Contracts.Execution;

/// <summary>
/// Required members must be set in an object initializer or construction will not compile; the
/// three isolation strings may be left unset.
/// </summary>
public sealed record ExecutionNativeMachineProcessDescriptor
{
    public required string ContractVersion { get; init; }
    public required string PayloadHash { get; init; }
    public required string Executable { get; init; }
    public required IReadOnlyList<string> Arguments { get; init; }
    public required string WorkingDirectory { get; init; }
    public required int TimeoutMs { get; init; }
    public required IReadOnlyList<string> ToolchainDirectories { get; init; }
    public required IReadOnlyList<ExecutionNativeMachineEnvironmentBinding> EnvironmentBindings { get; init; }
    public string IsolationProfile { get; init; }

    public string IsolationPolicyRevision { get; init; }

    public string IsolationCapabilityDigest { get; init; }
}

public sealed record ExecutionNativeMachineEnvironmentBinding
{
    public required string ContractVersion { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Both value fields are nullable, and nothing here demands one or forbids both, so readers
    /// must handle every combination.
    /// </summary>
    public string? LiteralValue { get; init; }
    public string? OpaqueHandle { get; init; }
}

public sealed record ExecutionNativeMachineRequest
{
    public required string ContractVersion { get; init; }
    /// <summary>
    /// Operation is a free string, and nothing in this record ties any optional field below to a
    /// given operation.
    /// </summary>
    public required string Operation { get; init; }
    public ExecutionNativeMachineIdentity? Identity { get; init; }
    public required string BindingGeneration { get; init; }
    public string? ClaimId { get; init; }
    public string? ObservedClaimId { get; init; }
    public long? ObservedClaimLeaseExpiresAtUnixMilliseconds { get; init; }
    public int? LeaseMilliseconds { get; init; }
    public string? Stream { get; init; }
    public string? Text { get; init; }
    public bool? Truncated { get; init; }
    public string? State { get; init; }
    public int? ExitCode { get; init; }
    public string? ErrorCode { get; init; }
    public int? Cursor { get; init; }
    public string? AuthorizationOperation { get; init; }
    public string? ControllerOwner { get; init; }
    public ExecutionNativeMachineProcessDescriptor? Process { get; init; }
    public ExecutionNativeStartedIsolationProof? StartedIsolationProof { get; init; }
    public ExecutionNativeAtStartCleanupPin? RecoveryPin { get; init; }
}
