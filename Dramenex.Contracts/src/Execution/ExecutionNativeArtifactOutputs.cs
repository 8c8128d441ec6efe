namespace Dramenex.Contracts.Execution;

/// <summary>Requests authorized artifact expectation summaries for an aggregate execution.</summary>
public sealed record ExecutionNativeArtifactOutputsRequest
{
    /// <summary>Request contract version supported by the runtime.</summary>
    public required string ContractVersion { get; init; }
    /// <summary>Claim-presenting machine identity.</summary>
    public required ExecutionNativeMachineIdentity Identity { get; init; }
    /// <summary>Claim identifier authorizing the read.</summary>
    public required string ClaimId { get; init; }
}

/// <summary>Returns only declared expectations for the requesting aggregate.</summary>
public sealed record ExecutionNativeArtifactOutputsResponse
{
    /// <summary>Response contract version.</summary>
    public required string ContractVersion { get; init; }
    /// <summary>Whether the aggregate was resolved under the claim.</summary>
    public required bool Accepted { get; init; }
    /// <summary>Stable rejection reason.</summary>
    public string? UnavailableReason { get; init; }
    /// <summary>Resolved account identifier.</summary>
    public required string AccountId { get; init; }
    /// <summary>Resolved machine identifier.</summary>
    public required string MachineId { get; init; }
    /// <summary>Resolved target identifier.</summary>
    public required string TargetId { get; init; }
    /// <summary>Resolved execution identifier.</summary>
    public required string ExecutionId { get; init; }
    /// <summary>Authorizing claim identifier.</summary>
    public required string ClaimId { get; init; }
    /// <summary>Authorized artifact expectations.</summary>
    public required IReadOnlyList<ExecutionNativeArtifactOutputDeclaration> Outputs { get; init; }
}
