/*
 * Reports, for one account, machine, target and execution, a required Ready flag and an optional
 * UnavailableReason string, tagged with the contract version it was produced under.
 */
namespace Dramenex.Contracts.Execution;

/// <summary>Aggregate native-work readiness response projection.</summary>
public sealed record ExecutionNativeWorkReadinessResponse
{
    public required string ContractVersion { get; init; }
    public required string AccountId { get; init; }
    public required string MachineId { get; init; }
    public required string TargetId { get; init; }
    public required string ExecutionId { get; init; }
    public required bool Ready { get; init; }
    public string? UnavailableReason { get; init; }
}
