/*
 * Immutable records describe a worker admission request with optional resource demands, the
 * platform a work item requires, a target's observed capabilities and state, and a resource
 * resolved with its capacity mode.
 */
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

/// <summary>
/// Resources defaults to null rather than an empty list, so readers must handle both.
/// </summary>
internal sealed record ExecutionWorkerAdmissionRequest(string AccountId, string WorkId, string AttemptId, string TargetId, IReadOnlyList<ExecutionWorkerResourceDemand>? Resources = null);
/// <summary>
/// Units is one unless the demand states otherwise.
/// </summary>
internal sealed record ExecutionWorkerResourceDemand(string ResourceReferenceId, int Units = 1);
internal sealed record ExecutionWorkerWorkRequirements(string OperatingSystem, string Architecture, string ToolchainDigest, IReadOnlySet<string> Capabilities);
internal sealed record ExecutionWorkerCapabilitySnapshot(string TargetId, DateTimeOffset ObservedAt, string OperatingSystem, string Architecture, string ToolchainDigest, IReadOnlySet<string> Capabilities, bool Enabled, bool Draining, ExecutionWorkerConnectivity Connectivity, ExecutionWorkerHealth Health, int WorkerSlotCapacity)
{
    /// <summary>
    /// Set through an initializer, not the constructor; otherwise it is an empty list.
    /// </summary>
    public IReadOnlyList<ExecutionWorkerIsolationCapability> IsolationCapabilities { get; init; } = [];
}
internal sealed record ExecutionWorkerResolvedResource(string ResourceReferenceId, string ResourceKey, string IdentityDigest, ExecutionResourceCapacityMode Mode, int Capacity);
