using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Execution;

/// <summary>Gateway-selected lease claim over an execution record.</summary>
public sealed record ExecutionNativeMachineClaim
{
    /// <summary>Execution contract version.</summary>
    [JsonPropertyName("contractVersion")]
    [JsonPropertyOrder(1)]
    public required string ContractVersion { get; init; }

    /// <summary>Claimed execution record.</summary>
    [JsonPropertyName("record")]
    [JsonPropertyOrder(2)]
    public required ExecutionNativeMachineRecord Record { get; init; }

    /// <summary>Claim lease identifier.</summary>
    [JsonPropertyName("claimId")]
    [JsonPropertyOrder(3)]
    public required string ClaimId { get; init; }

    /// <summary>Claim lease expiry.</summary>
    [JsonPropertyName("leaseExpiresAtUnixMilliseconds")]
    [JsonPropertyOrder(4)]
    public required long LeaseExpiresAtUnixMilliseconds { get; init; }
}
