using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// Resolves the runtime evidence of one published work plan from the cell's own records: the
/// attempt's current source-preparation context (run, attempt, workspace, host target, writer
/// lease and published declaration as they stand now), the source-preparation receipt the machine
/// recorded for that scope under its current credential, the published permission, and the
/// target's registered isolation policy. Null whenever any of them is missing or disagrees.
/// </summary>
internal sealed class ExecutionNativePublishedWorkPlanRuntimeEvidenceAuthority(
    ExecutionNativeSourcePreparationContextAuthority contexts,
    ExecutionNativeSourcePreparationReceiptStore receipts,
    ExecutionNativePublishedPermissionAuthority permissions,
    IExecutionNativeHostTargetPolicyAuthority targetPolicies) :
    IExecutionNativePublishedWorkPlanRuntimeEvidenceAuthority,
    IExecutionNativePublishedWorkPlanRetainedRuntimeEvidenceAuthority,
    IExecutionNativePublishedWorkPlanTerminalRuntimeEvidenceAuthority
{
    /// <summary>
    /// The live start: the request must equal the freshly rebuilt scope, which must still hold
    /// under the run's execution lease.
    /// </summary>
    public Task<ExecutionNativePublishedWorkPlanRuntimeEvidence?> ResolveAsync(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request,
        CancellationToken cancellationToken)
        => BuildAsync(CurrentContextAsync(request, cancellationToken), () => permissions.ResolveAsync(request, cancellationToken), cancellationToken);

    /// <summary>
    /// A retained continuation of the same attempt, under its original owner and writer fence.
    /// </summary>
    public Task<ExecutionNativePublishedWorkPlanRuntimeEvidence?> ResolveRetainedContinuationAsync(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request,
        CancellationToken cancellationToken)
        => BuildAsync(contexts.ResolveRetainedContinuationContextAsync(request, cancellationToken),
            () => permissions.ResolveRetainedContinuationAsync(request, cancellationToken), cancellationToken);

    /// <summary>
    /// Terminal evidence of the attempt, under the same retained rules.
    /// </summary>
    public Task<ExecutionNativePublishedWorkPlanRuntimeEvidence?> ResolveTerminalEvidenceAsync(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request,
        CancellationToken cancellationToken)
        => BuildAsync(contexts.ResolveTerminalEvidenceContextAsync(request, cancellationToken),
            () => permissions.ResolveTerminalEvidenceAsync(request, cancellationToken), cancellationToken);

    private async Task<ExecutionNativeSourcePreparationCurrentContext?> CurrentContextAsync(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request,
        CancellationToken cancellationToken)
    {
        var scope = await contexts.ResolveCurrentScopeAsync(request, cancellationToken).ConfigureAwait(false);
        return scope is null ? null : await contexts.ValidateCurrentScopeAsync(scope, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The evidence is read from the scope's receipt (its pinned tree, source root, trust and
    /// toolchain proof) and the target's policy (isolation profile, revision and limits). The
    /// published first path declares no resources, so no resource is bound.
    /// </summary>
    private async Task<ExecutionNativePublishedWorkPlanRuntimeEvidence?> BuildAsync(
        Task<ExecutionNativeSourcePreparationCurrentContext?> currentContext,
        Func<Task<ExecutionNativePublishedPermissionEvidence?>> resolvePermission,
        CancellationToken cancellationToken)
    {
        // The permission is asked only once the context stands.
        var context = await currentContext.ConfigureAwait(false);
        var permission = context is null ? null : await resolvePermission().ConfigureAwait(false);
        if (context is null || permission is null)
            return null;
        var scope = context.Scope;
        var receipt = await receipts.ReadCurrentAsync(scope, context.MachineCredentialVersion, cancellationToken).ConfigureAwait(false);
        var policy = await targetPolicies.ResolveRegisteredTargetAsync(scope.AccountId, scope.MachineId, scope.TargetId, cancellationToken)
            .ConfigureAwait(false);
        if (receipt?.Toolchain is not { } proof || policy is null || proof.IsolationCapabilityDigest is null)
            return null;
        IReadOnlyList<ExecutionNativeWorkSourceEntry> closure =
            [new ExecutionNativeWorkSourceEntry(scope.RepositoryId, scope.CommitSha, receipt.PinnedTreeDigest)];
        var toolchain = new ExecutionNativePublishedToolchainEvidence(
            new WorkflowNativeExecutionReference(proof.Id, proof.Version),
            proof.LogicalExecutable,
            scope.WorkingDirectoryRelative,
            proof.Executable,
            // The first path runs in the checked-out tree itself (working directory ".").
            receipt.SourceRoot,
            scope.TimeoutMs,
            [proof.ToolchainDirectory],
            proof.ExpectedContentDigest,
            proof.MeasuredContentDigest,
            proof.InventoryDigest,
            new ExecutionWorkerWorkRequirements(
                proof.OperatingSystem,
                proof.Architecture,
                proof.InventoryDigest,
                new HashSet<string>(proof.Capabilities, StringComparer.Ordinal)))
        {
            ContainerImageDigest = proof.ContainerImageDigest,
            ContainerRuntimeId = proof.ContainerRuntimeId,
            IsolationProfile = proof.IsolationProfile,
            IsolationCapabilityDigest = proof.IsolationCapabilityDigest
        };
        var workspace = new ExecutionNativePublishedWorkspaceMaterializationEvidence(
            scope.AccountId,
            scope.RunId,
            scope.NodeId,
            scope.AttemptId,
            scope.AttemptNumber,
            scope.VersionId,
            scope.SourceContentHash,
            scope.ProjectId,
            scope.WorkspaceId,
            scope.TargetId,
            scope.MachineId,
            scope.ExecutionEnvironmentId,
            scope.DeclaredWorkspaceRoot,
            receipt.SourceRoot,
            closure);
        return new ExecutionNativePublishedWorkPlanRuntimeEvidence(
            true,
            closure,
            receipt.SourceTrust,
            toolchain,
            permission,
            true,
            [],
            workspace,
            new ExecutionNativeIsolationBinding(policy.IsolationProfile, policy.IsolationPolicyRevision, proof.IsolationCapabilityDigest))
        {
            ContainerImageDigest = policy.ContainerImageDigest,
            ContainerRuntimeId = policy.ContainerRuntimeId,
            ProcessLimit = policy.ProcessLimit,
            CpuLimitMillicores = policy.CpuLimitMillicores,
            ProcessMemoryLimitBytes = policy.ProcessMemoryLimitBytes
        };
    }
}
