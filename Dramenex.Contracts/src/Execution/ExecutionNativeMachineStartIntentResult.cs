/*
 * Reports whether a native machine start was accepted, with an optional reason and pin.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionNativeMachineStartIntentResult
{
    public required bool Accepted { get; init; }
    public string? UnavailableReason { get; init; }
    public ExecutionNativeAtStartCleanupPin? AtStartCleanupPin { get; init; }
}
