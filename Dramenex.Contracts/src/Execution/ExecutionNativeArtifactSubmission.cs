namespace Dramenex.Contracts.Execution;

/// <summary>Uploads one artifact body for a valid aggregate result claim.</summary>
public sealed record ExecutionNativeArtifactUploadRequest
{
    /// <summary>Request contract version supported by the runtime.</summary>
    public required string ContractVersion { get; init; }
    /// <summary>Claim-presenting machine identity.</summary>
    public required ExecutionNativeMachineIdentity Identity { get; init; }
    /// <summary>Claim identifier authorizing the upload.</summary>
    public required string ClaimId { get; init; }
    /// <summary>Artifact category declared by the execution specification.</summary>
    public required string Kind { get; init; }
    /// <summary>Normalized artifact-root-relative path.</summary>
    public required string RelativePath { get; init; }
    /// <summary>Operator-declared media type.</summary>
    public required string MediaType { get; init; }
    /// <summary>Base64 bytes of one bounded artifact chunk.</summary>
    public required string ContentBase64 { get; init; }
    /// <summary>Declared SHA-256 digest of the complete artifact.</summary>
    public required string ContentDigest { get; init; }
    /// <summary>Declared byte length of the complete artifact.</summary>
    public required long ContentSizeBytes { get; init; }
}

/// <summary>Seals the previously accepted artifact set.</summary>
public sealed record ExecutionNativeArtifactSealRequest
{
    /// <summary>Request contract version supported by the runtime.</summary>
    public required string ContractVersion { get; init; }
    /// <summary>Claim-presenting machine identity.</summary>
    public required ExecutionNativeMachineIdentity Identity { get; init; }
    /// <summary>Immutable artifact receipt identifiers in declaration order.</summary>
    public required IReadOnlyList<string> ReceiptIds { get; init; }
}

/// <summary>Returns one uploaded artifact receipt or a seal completion result.</summary>
public sealed record ExecutionNativeArtifactResponse
{
    /// <summary>Response contract version.</summary>
    public required string ContractVersion { get; init; }
    /// <summary>Whether the requested native operation was accepted.</summary>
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
    public string? ClaimId { get; init; }
    /// <summary>Immutable artifact receipt created by an upload.</summary>
    public string? CollectionReceiptId { get; init; }
    /// <summary>Aggregate result receipt produced by sealing.</summary>
    public ExecutionResultReceipt? ResultReceipt { get; init; }
}
