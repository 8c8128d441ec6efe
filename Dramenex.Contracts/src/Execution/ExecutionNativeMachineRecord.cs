using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Execution;

/// <summary>Account-bound execution metadata owned by a native machine without gateway authority.</summary>
public sealed record ExecutionNativeMachineRecord
{
    /// <summary>Execution contract version.</summary>
    [JsonPropertyName("contractVersion")]
    [JsonPropertyOrder(1)]
    public required string ContractVersion { get; init; }

    /// <summary>Gateway-owned execution identifier.</summary>
    [JsonPropertyName("executionId")]
    [JsonPropertyOrder(2)]
    public required string ExecutionId { get; init; }

    /// <summary>Submitting account identifier.</summary>
    [JsonPropertyName("accountId")]
    [JsonPropertyOrder(3)]
    public required string AccountId { get; init; }

    /// <summary>Account-bound machine identifier.</summary>
    [JsonPropertyName("machineId")]
    [JsonPropertyOrder(4)]
    public required string MachineId { get; init; }

    /// <summary>Selected bounded operation target.</summary>
    [JsonPropertyName("targetId")]
    [JsonPropertyOrder(5)]
    public required string TargetId { get; init; }

    /// <summary>Canonical payload hash.</summary>
    [JsonPropertyName("payloadHash")]
    [JsonPropertyOrder(6)]
    public required string PayloadHash { get; init; }

    /// <summary>Current execution state.</summary>
    [JsonPropertyName("state")]
    [JsonPropertyOrder(7)]
    public required string State { get; init; }

    /// <summary>Whether cancellation was requested.</summary>
    [JsonPropertyName("cancelRequested")]
    [JsonPropertyOrder(8)]
    public required bool CancelRequested { get; init; }

    /// <summary>Number of execution attempts.</summary>
    [JsonPropertyName("attemptCount")]
    [JsonPropertyOrder(9)]
    public required int AttemptCount { get; init; }

    /// <summary>Current attempt-claim identifier when running.</summary>
    [JsonPropertyName("claimId")]
    [JsonPropertyOrder(10)]
    public string? ClaimId { get; init; }

    /// <summary>Current attempt-claim lease expiry when running.</summary>
    [JsonPropertyName("claimLeaseExpiresAtUnixMilliseconds")]
    [JsonPropertyOrder(11)]
    public long? ClaimLeaseExpiresAtUnixMilliseconds { get; init; }

    /// <summary>Start timestamp when running.</summary>
    [JsonPropertyName("startedAtUnixMilliseconds")]
    [JsonPropertyOrder(12)]
    public long? StartedAtUnixMilliseconds { get; init; }

    /// <summary>Process exit code when terminal.</summary>
    [JsonPropertyName("exitCode")]
    [JsonPropertyOrder(13)]
    public int? ExitCode { get; init; }

    /// <summary>Safe terminal error code.</summary>
    [JsonPropertyName("errorCode")]
    [JsonPropertyOrder(14)]
    public string? ErrorCode { get; init; }

    /// <summary>Whether retained output was truncated.</summary>
    [JsonPropertyName("outputTruncated")]
    [JsonPropertyOrder(15)]
    public required bool OutputTruncated { get; init; }
}
