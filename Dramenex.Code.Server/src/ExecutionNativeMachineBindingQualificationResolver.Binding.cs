using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

/// <summary>
/// A machine's native binding for one host target: the configured host target policy, qualified
/// by the machine's current healthy worker report (operating system, toolchain and the isolation
/// capability the policy names). The binding generation is the digest of the target policy, so
/// any change of policy or reported capability gives a new generation.
/// </summary>
internal sealed partial class ExecutionNativeMachineBindingQualificationResolver(
    IExecutionNativeHostTargetPolicyAuthority policies,
    ExecutionEnvironmentWorkerReportStore reports,
    ExecutionNativeAdmissionComposition composition) : IExecutionNativeMachineBindingQualificationResolver
{
    /// <summary>
    /// This value is part of the hashed policy, so changing it changes every binding generation.
    /// </summary>
    private const string ContractVersion = "dramenex.native-work.v1";

    public async Task<ExecutionNativeMachineBindingResolution> ResolveAsync(
        ExecutionNativeMachineAuthenticatedScope authenticatedScope,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authenticatedScope);
        var policy = await policies.ResolveAsync(authenticatedScope, cancellationToken).ConfigureAwait(false);
        // While admission is not enforced, every scope is unavailable.
        if (policy is null
            || policy.AccountId != authenticatedScope.AccountId
            || policy.MachineId != authenticatedScope.MachineId
            || policy.TargetId != authenticatedScope.TargetId
            || !composition.AdmissionEnforced)
            return ExecutionNativeMachineBindingResolution.Unavailable();
        var report = await reports.GetCurrentAsync(
            authenticatedScope.AccountId, authenticatedScope.MachineId, authenticatedScope.TargetId, cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // The report must be connected, healthy, enabled, not draining, and match the policy's
        // operating system and toolchain. A report observed in the future is rejected, as is one
        // older than the snapshot freshness.
        if (report is null
            || report.ObservedAt > now || now - report.ObservedAt > ExecutionWorkerAdmission.DefaultSnapshotFreshness
            || report.Connectivity != ExecutionWorkerConnectivity.Connected
            || report.Health != ExecutionWorkerHealth.Healthy
            || !report.Enabled || report.Draining
            || report.OperatingSystem != policy.TargetOperatingSystem
            || report.ToolchainDigest != policy.ExpectedToolchainDigest)
            return ExecutionNativeMachineBindingResolution.Unavailable();
        // Null and empty compare equal for the optional container fields.
        static string Text(string? value) => value ?? string.Empty;
        // More than one matching capability throws here instead of returning unavailable.
        var capability = report.IsolationCapabilities.SingleOrDefault(item =>
            item is not null
            && item.IsolationProfile == policy.IsolationProfile
            && Text(item.ContainerImageDigest) == Text(policy.ContainerImageDigest)
            && Text(item.ContainerRuntimeId) == Text(policy.ContainerRuntimeId)
            && item.ProcessLimit == policy.ProcessLimit
            && item.CpuLimitMillicores == policy.CpuLimitMillicores);
        if (capability is null) return ExecutionNativeMachineBindingResolution.Unavailable();
        try
        {
            // The reported capability digest must satisfy the policy's isolation profile and
            // revision for this operating system. A rejection makes the binding unavailable.
            ExecutionNativeIsolationPolicy.Require(
                policy.IsolationProfile, policy.IsolationPolicyRevision, capability.IsolationCapabilityDigest, policy.TargetOperatingSystem);
        }
        catch (ExecutionNativeIsolationPolicyException) { return ExecutionNativeMachineBindingResolution.Unavailable(); }
        // The lists are copied into read-only arrays, so the policy that is hashed is the policy
        // that is returned.
        var targetPolicy = new ExecutionNativeMachineTargetPolicy
        {
            ContractVersion = ContractVersion,
            TargetId = policy.TargetId,
            // The host policy authority answers for host targets, whose environment is the target.
            TargetKind = "host",
            ExecutionEnvironmentId = policy.TargetId,
            TargetOperatingSystem = policy.TargetOperatingSystem,
            AllowsHostProcess = policy.AllowsHostProcess,
            AdmissionEnforced = composition.AdmissionEnforced,
            ExpectedToolchainDigest = policy.ExpectedToolchainDigest,
            IsolationProfile = policy.IsolationProfile,
            IsolationPolicyRevision = policy.IsolationPolicyRevision,
            IsolationCapabilityDigest = capability.IsolationCapabilityDigest,
            ContainerImageDigest = policy.ContainerImageDigest,
            ContainerRuntimeId = policy.ContainerRuntimeId,
            ProcessLimit = policy.ProcessLimit,
            CpuLimitMillicores = policy.CpuLimitMillicores,
            ProcessMemoryLimitBytes = policy.ProcessMemoryLimitBytes,
            ClaimLeaseMilliseconds = policy.ClaimLeaseMilliseconds,
            HeartbeatIntervalMilliseconds = policy.HeartbeatIntervalMilliseconds,
            MaximumOutputBytesPerStream = policy.MaximumOutputBytesPerStream,
            AllowedEnvironmentNames = Array.AsReadOnly(policy.AllowedEnvironmentNames.ToArray()),
            ToolchainDirectories = Array.AsReadOnly(policy.AllowedCanonicalDirectories.ToArray())
        };
        // The generation is "sha256:" followed by 64 lowercase hex characters of the serialized
        // policy. Any field change, including the capability digest, yields a new generation.
        var generation = "sha256:" + Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(targetPolicy))).ToLowerInvariant();
        return ExecutionNativeMachineBindingResolution.Qualified(new ExecutionNativeMachineBindingQualification(generation, targetPolicy));
    }

    public async Task<ExecutionNativeMachineBindingResolution> ResolveMaintenanceAsync(
        ExecutionNativeMachineAuthenticatedScope authenticatedScope,
        string expectedBindingGeneration,
        CancellationToken cancellationToken)
    {
        // The binding is fully requalified first. A changed generation is reported as
        // binding_generation_changed even when the new binding is otherwise ready.
        var current = await ResolveAsync(authenticatedScope, cancellationToken).ConfigureAwait(false);
        // Maintenance keeps only the generation the worker already holds.
        return current.Ready && current.Qualification!.BindingGeneration == expectedBindingGeneration
            ? current
            : ExecutionNativeMachineBindingResolution.Unavailable("binding_generation_changed");
    }
}
