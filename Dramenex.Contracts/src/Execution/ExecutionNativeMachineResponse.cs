/*
 * Holds one machine's reply for a given account, machine, target and binding generation. Five
 * identity and version strings and the acceptance flag are required. Every other member is
 * optional and stays null unless set.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionNativeMachineResponse
{
    public required string ContractVersion { get; init; }

    public required string AccountId { get; init; }

    public required string MachineId { get; init; }

    public required string TargetId { get; init; }

    public required string BindingGeneration { get; init; }

    public required bool Accepted { get; init; }

    public string? UnavailableReason { get; init; }

    public ExecutionNativeMachineRecord? Record { get; init; }

    public ExecutionNativeMachineClaim? Claim { get; init; }

    public ExecutionNativeMachineOutputPage? OutputPage { get; init; }

    /// <summary>
    /// Nullable bool, so an unset value (null) stays distinct from an explicit false.
    /// </summary>
    public bool? Authorized { get; init; }

    public ExecutionNativeAtStartCleanupPin? AtStartCleanupPin { get; init; }

    public ExecutionNativeColdCleanupRecoveryDescriptor? RecoveryDescriptor { get; init; }
}
