using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

/// <summary>
/// Resolves machine binding qualifications. Holds the check that a worker's reported isolation
/// capabilities include the exact profile, capability digest, container and limits that a work
/// plan was bound to.
/// </summary>
internal sealed partial class ExecutionNativeMachineBindingQualificationResolver
{
    internal static bool HasMatchingContainerCapability(
        ExecutionWorkerCapabilitySnapshot snapshot,
        ExecutionNativeWorkPlanBinding candidate)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(candidate);
        var binding = candidate.IsolationBinding;
        if (binding is null)
            return false;
        // Absent container fields are stored as null on one side and empty on the other.
        static string Text(string? value) => value ?? string.Empty;
        return snapshot.IsolationCapabilities.Any(capability =>
            capability is not null
            && string.Equals(capability.IsolationProfile, binding.IsolationProfile, StringComparison.Ordinal)
            && string.Equals(capability.IsolationCapabilityDigest, binding.IsolationCapabilityDigest, StringComparison.Ordinal)
            && Text(capability.ContainerImageDigest) == Text(candidate.ContainerImageDigest)
            && Text(capability.ContainerRuntimeId) == Text(candidate.ContainerRuntimeId)
            && capability.ProcessLimit == candidate.ProcessLimit
            && capability.CpuLimitMillicores == candidate.CpuLimitMillicores);
    }
}
