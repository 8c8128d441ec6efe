/*
 * Turns work plans fetched from the injected resolver into workflow-run capability bindings, and
 * checks whether a binding saved earlier still matches the plan resolved now. Each Resolve method
 * asks the resolver for one plan kind, requires the plan's Use to match and, for the retained
 * kinds, its RetainedClaimId to equal the expected claim. It then passes the plan through
 * ToCapabilityBinding, which returns null when the plan's version, identity, workflow, invocation
 * or process fields disagree. Each Is...Current method resolves again by the persisted binding's
 * account and execution ids and compares the two with SameCapabilityBinding. Besides the resolver,
 * no state is kept, so every call reads the plan afresh.
 */
using System.Security.Cryptography;
using System.Text;
using Dramenex.Auth;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

/// <summary>
/// One class implements all five authority interfaces over one resolver, so every lookup kind
/// shares the same plan-to-binding conversion and the same comparison rules.
/// </summary>
internal sealed class ExecutionNativeWorkflowCapabilityAuthority : IWorkflowRunNativeWorkCapabilityAuthority,
    IWorkflowRunNativeWorkContinuationCapabilityAuthority, IWorkflowRunNativeWorkTerminalEvidenceCapabilityAuthority,
    IWorkflowRunNativeWorkCancellationStatusCapabilityAuthority,
    IWorkflowRunNativeWorkCancellationCompletionCapabilityAuthority
{
    /// <summary>
    /// The only state. The terminal evidence and cancellation lookups test this same instance for
    /// extra resolver interfaces; when it lacks one, that lookup always yields null.
    /// </summary>
    private readonly IExecutionNativeWorkPlanResolver _plans;

    public ExecutionNativeWorkflowCapabilityAuthority(IExecutionNativeWorkPlanResolver plans) =>
        _plans = plans;

    /// <summary>
    /// After the caller filter, this resolves the current plan for the caller's own account. It
    /// returns the binding only when the plan's workflow principal equals the caller's principal,
    /// so a plan owned by another principal in the same account gives null.
    /// </summary>
    public async Task<WorkflowRunNativeWorkCapabilityBinding?> ResolveForIssueAsync(
        AuthorizedAccountContext workflowCaller,
        WorkflowRunNativeWorkCapabilityIssueRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller);
        ArgumentNullException.ThrowIfNull(request);
        // Only workflow principals of the "app.dramenex-workflow-runtime" application can obtain a
        // binding. A blank execution id returns null without querying plans.
        if (!workflowCaller.IsWorkflow ||
            workflowCaller.ApplicationId != "app.dramenex-workflow-runtime" ||
            string.IsNullOrWhiteSpace(request.ExecutionId))
            return null;
        // A null plan and a plan rejected by ToCapabilityBinding both end up as null here, before
        // the principal comparison runs.
        var plan = ToCapabilityBinding(
            await _plans.ResolveCurrentAsync(
                    workflowCaller.AccountId, request.ExecutionId, cancellationToken)
                .ConfigureAwait(false));
        // The principal comparison is ordinal, so ids that differ only in letter case do not
        // match.
        return plan is not null && string.Equals(
            plan.WorkflowPrincipalId,
            workflowCaller.PrincipalId,
            StringComparison.Ordinal)
            ? plan
            : null;
    }

    /// <summary>
    /// There is no caller check here, unlike ResolveForIssueAsync. A blank account or execution id
    /// returns null without a resolver call. The plan's Use is not matched; ToCapabilityBinding
    /// attaches a RetainedStartAuthority only for the four retained uses.
    /// </summary>
    public async Task<WorkflowRunNativeWorkCapabilityBinding?> ResolveCurrentAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(executionId)) return null;
        var binding = await _plans.ResolveCurrentAsync(
                accountId, executionId, cancellationToken)
            .ConfigureAwait(false);
        return ToCapabilityBinding(binding);
    }

    /// <summary>
    /// Resolves again by the persisted account and execution ids. The result is false when the plan
    /// is now missing or invalid, or when any compared field has moved, for example a writer
    /// fencing token that went from 7 to 8.
    /// </summary>
    public async Task<bool> IsCurrentAsync(
        WorkflowRunNativeWorkCapabilityBinding persistedBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(persistedBinding);
        var current = await ResolveCurrentAsync(
                persistedBinding.AccountId, persistedBinding.ExecutionId, cancellationToken)
            .ConfigureAwait(false);
        return current is not null && SameCapabilityBinding(persistedBinding, current);
    }

    /// <summary>
    /// A blank expected claim returns null before any resolver call. The account and execution ids
    /// are not checked for blanks here; they go straight to the resolver.
    /// </summary>
    public async Task<WorkflowRunNativeWorkCapabilityBinding?>
        ResolveRetainedContinuationAsync(
            string accountId,
            string executionId,
            string expectedClaimId,
            CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(expectedClaimId)) return null;
        var binding = await _plans.ResolveRetainedContinuationCandidateAsync(
                accountId, executionId, cancellationToken)
            .ConfigureAwait(false);
        // The property pattern both rejects a null binding and requires the continuation-candidate
        // Use. A plan of any other use, or one whose claim differs ordinally from the expected
        // claim, yields null.
        return binding is
               {
                   Use: ExecutionNativeWorkPlanUse.RetainedContinuationCandidate
               } &&
               string.Equals(
                   binding.RetainedClaimId,
                   expectedClaimId,
                   StringComparison.Ordinal)
            ? ToCapabilityBinding(binding)
            : null;
    }

    /// <summary>
    /// Same comparison as IsCurrentAsync, but over the retained continuation lookup. The expected
    /// claim must still equal the plan's RetainedClaimId at check time.
    /// </summary>
    public async Task<bool> IsRetainedContinuationCurrentAsync(
        WorkflowRunNativeWorkCapabilityBinding persistedBinding,
        string expectedClaimId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(persistedBinding);
        var current = await ResolveRetainedContinuationAsync(
                persistedBinding.AccountId,
                persistedBinding.ExecutionId,
                expectedClaimId,
                cancellationToken)
            .ConfigureAwait(false);
        return current is not null && SameCapabilityBinding(persistedBinding, current);
    }

    /// <summary>
    /// Repeats the retained continuation lookup inline instead of calling
    /// ResolveRetainedContinuationAsync, because the controller owner, revision and lease fields it
    /// checks live only on the raw plan. ToCapabilityBinding does not copy them into the binding. A
    /// null or empty expected claim can never pass: either the claim comparison fails, or
    /// ToRetainedStartAuthority rejects the empty claim.
    /// </summary>
    public async Task<bool> IsRetainedControllerCurrentAsync(
        WorkflowRunNativeWorkCapabilityBinding persistedBinding,
        string expectedClaimId,
        string controllerOwner,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(persistedBinding);
        // A blank controller owner returns false without a resolver call.
        if (string.IsNullOrWhiteSpace(controllerOwner)) return false;
        var plan = await _plans.ResolveRetainedContinuationCandidateAsync(
                persistedBinding.AccountId,
                persistedBinding.ExecutionId,
                cancellationToken)
            .ConfigureAwait(false);
        var current = plan is
                      {
                          Use: ExecutionNativeWorkPlanUse.RetainedContinuationCandidate
                      } &&
                      string.Equals(
                          plan.RetainedClaimId, expectedClaimId, StringComparison.Ordinal)
            ? ToCapabilityBinding(plan)
            : null;
        // When current is non-null, plan is non-null too, which is what the null-forgiving
        // operator relies on. The controller revision must be positive, and the lease expiry must
        // be strictly later than the current UTC time in Unix milliseconds. An expiry of 5000
        // checked at 5000 fails; checked at 4999 it passes.
        return current is not null &&
               SameCapabilityBinding(persistedBinding, current) &&
               string.Equals(
                   plan!.CurrentControllerOwner, controllerOwner, StringComparison.Ordinal) &&
               plan.CurrentControllerRevision is > 0 &&
               plan.CurrentControllerLeaseExpiresAtUnixMilliseconds is { } leaseExpiresAt &&
               leaseExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Works only when the resolver also implements the terminal evidence interface; otherwise
    /// every call returns null, so IsTerminalEvidenceCurrentAsync returns false. A blank expected
    /// claim is rejected first.
    /// </summary>
    public async Task<WorkflowRunNativeWorkCapabilityBinding?>
        ResolveTerminalEvidenceAsync(string accountId,
            string executionId,
            string expectedClaimId,
            CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(expectedClaimId) ||
            _plans is not IExecutionNativeTerminalEvidenceWorkPlanResolver resolver)
            return null;
        var binding = await resolver.ResolveTerminalEvidenceAsync(
                accountId, executionId, cancellationToken)
            .ConfigureAwait(false);
        // Requires the TerminalEvidence use and an ordinal match between the plan's retained claim
        // and the expected claim before converting.
        return binding is
               {
                   Use: ExecutionNativeWorkPlanUse.TerminalEvidence
               } &&
               string.Equals(
                   binding.RetainedClaimId, expectedClaimId, StringComparison.Ordinal)
            ? ToCapabilityBinding(binding)
            : null;
    }

    /// <summary>
    /// Re-resolves terminal evidence by the persisted ids and expected claim. False when the
    /// resolver lacks terminal evidence support, when the plan is gone, or when any binding field
    /// differs.
    /// </summary>
    public async Task<bool> IsTerminalEvidenceCurrentAsync(
        WorkflowRunNativeWorkCapabilityBinding persistedBinding,
        string expectedClaimId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(persistedBinding);
        var current = await ResolveTerminalEvidenceAsync(
                persistedBinding.AccountId,
                persistedBinding.ExecutionId,
                expectedClaimId,
                cancellationToken)
            .ConfigureAwait(false);
        return current is not null && SameCapabilityBinding(persistedBinding, current);
    }

    /// <summary>
    /// Same pattern as the terminal evidence lookup, gated on the cancellation-status resolver
    /// interface. A resolver without it always produces null.
    /// </summary>
    public async Task<WorkflowRunNativeWorkCapabilityBinding?>
        ResolveCancellationStatusAsync(
            string accountId,
            string executionId,
            string expectedClaimId,
            CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(expectedClaimId) ||
            _plans is not IExecutionNativeCancellationStatusWorkPlanResolver resolver)
            return null;
        var binding = await resolver.ResolveCancellationPendingStatusAsync(
                accountId, executionId, cancellationToken)
            .ConfigureAwait(false);
        return binding is
               {
                   // Only a plan whose Use is CancellationPendingStatus and whose retained claim
                   // matches the expected claim is converted.
                   Use: ExecutionNativeWorkPlanUse.CancellationPendingStatus
               } &&
               string.Equals(
                   binding.RetainedClaimId, expectedClaimId, StringComparison.Ordinal)
            ? ToCapabilityBinding(binding)
            : null;
    }

    /// <summary>
    /// Re-resolves the pending cancellation status with the persisted ids. A missing, mismatched or
    /// changed plan gives false.
    /// </summary>
    public async Task<bool> IsCancellationStatusCurrentAsync(
        WorkflowRunNativeWorkCapabilityBinding persistedBinding,
        string expectedClaimId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(persistedBinding);
        var current = await ResolveCancellationStatusAsync(
                persistedBinding.AccountId,
                persistedBinding.ExecutionId,
                expectedClaimId,
                cancellationToken)
            .ConfigureAwait(false);
        return current is not null && SameCapabilityBinding(persistedBinding, current);
    }

    /// <summary>
    /// Gated on the cancellation-completion resolver interface; a blank claim or a missing
    /// interface returns null with no lookup.
    /// </summary>
    public async Task<WorkflowRunNativeWorkCapabilityBinding?>
        ResolveCancellationCompletionAsync(
            string accountId,
            string executionId,
            string expectedClaimId,
            CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(expectedClaimId) ||
            _plans is not IExecutionNativeCancellationCompletionWorkPlanResolver resolver)
            return null;
        var binding = await resolver.ResolveCancellationCompletionAsync(
                accountId, executionId, cancellationToken)
            .ConfigureAwait(false);
        return binding is
               {
                   // Requires the CancellationCompletion use plus the ordinal claim match before
                   // converting.
                   Use: ExecutionNativeWorkPlanUse.CancellationCompletion
               } &&
               string.Equals(
                   binding.RetainedClaimId, expectedClaimId, StringComparison.Ordinal)
            ? ToCapabilityBinding(binding)
            : null;
    }

    /// <summary>
    /// Re-resolves cancellation completion and compares it field by field with the persisted
    /// binding.
    /// </summary>
    public async Task<bool> IsCancellationCompletionCurrentAsync(
        WorkflowRunNativeWorkCapabilityBinding persistedBinding,
        string expectedClaimId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(persistedBinding);
        var current = await ResolveCancellationCompletionAsync(
                persistedBinding.AccountId,
                persistedBinding.ExecutionId,
                expectedClaimId,
                cancellationToken)
            .ConfigureAwait(false);
        return current is not null && SameCapabilityBinding(persistedBinding, current);
    }

    /// <summary>
    /// Validates a plan in stages and returns null at the first failed rule: version and basic
    /// shape, then retained-start fields, then operating system and IsCompletePlan, then digest
    /// format and workflow-to-identity agreement. Only after all of these does it build the
    /// binding.
    /// </summary>
    private static WorkflowRunNativeWorkCapabilityBinding? ToCapabilityBinding(
        ExecutionNativeWorkPlanBinding? plan)
    {
        // The plan version must be exactly 4, the native operation id must equal the execution id
        // ordinally, and an isolation binding must be present.
        if (plan is null ||
            plan.PlanVersion != 4 ||
            !string.Equals(
                plan.NativeOperationId, plan.ExecutionId, StringComparison.Ordinal) ||
            plan.IsolationBinding is null)
            return null;
        // These four uses are the retained kinds; any other use produces a binding with no
        // RetainedStartAuthority.
        var retained = plan.Use is
            ExecutionNativeWorkPlanUse.RetainedContinuationCandidate or
            ExecutionNativeWorkPlanUse.TerminalEvidence or
            ExecutionNativeWorkPlanUse.CancellationPendingStatus or
            ExecutionNativeWorkPlanUse.CancellationCompletion;
        var retainedStart = retained ? ToRetainedStartAuthority(plan) : null;
        // A retained plan that lacks any retained-start field is rejected outright, rather than
        // produced without authority.
        if (retained && retainedStart is null) return null;
        var targetOperatingSystem = plan.WorkerRequirements.OperatingSystem;
        // A null operating system is rejected here, so the value passed to the constructor below
        // is never null. IsCompletePlan repeats the operating system test along with the rest of
        // its checks.
        if (targetOperatingSystem is null ||
            !ExecutionNativeRemotePaths.IsSupportedOperatingSystem(
                targetOperatingSystem) ||
            !IsCompletePlan(plan))
            return null;
        var identity = plan.Identity;
        var invocation = plan.Invocation;
        var workflow = plan.Workflow;
        // Both digests must pass the format check of ExecutionWorkIdentityPolicy.IsDigest. The
        // invocation's digest must equal the plan's, and the workflow's operation key, attempt,
        // node, machine and target must match the identity's worker and node fields.
        if (!ExecutionWorkIdentityPolicy.IsDigest(plan.InvocationDigest) ||
            !ExecutionWorkIdentityPolicy.IsDigest(plan.CanonicalWorkPlanDigest) ||
            !string.Equals(
                invocation.InvocationDigest, plan.InvocationDigest, StringComparison.Ordinal) ||
            !string.Equals(
                workflow.OperationKey, identity.OperationKey, StringComparison.Ordinal) ||
            !string.Equals(workflow.AttemptId, identity.AttemptId, StringComparison.Ordinal) ||
            workflow.AttemptNumber != identity.AttemptNumber ||
            !string.Equals(workflow.NodeId, identity.NodeId, StringComparison.Ordinal) ||
            !string.Equals(
                workflow.MachineId, identity.WorkerMachineId, StringComparison.Ordinal) ||
            !string.Equals(workflow.TargetId, identity.WorkerTargetId, StringComparison.Ordinal))
        {
            return null;
        }
        // The arguments are positional, so their order must follow the binding's constructor. The
        // work identity digest is computed here by serializing the identity, encoding it as UTF-8
        // and hashing it, so identical serializations give identical digests. Allowed operations
        // are copied into an ordinal HashSet, which makes the later SetEquals comparison ignore
        // order and duplicates.
        return new WorkflowRunNativeWorkCapabilityBinding(
            plan.AccountId,
            workflow.PrincipalId,
            workflow.DefinitionId,
            identity.RunId,
            workflow.InstanceId,
            workflow.SourceKind,
            workflow.SourceId,
            workflow.VersionId,
            workflow.DraftSourceId,
            workflow.ProjectId,
            workflow.WorkspaceId,
            workflow.MachineId,
            workflow.TargetId,
            workflow.ExecutionEnvironmentId,
            workflow.NodeId,
            workflow.AttemptNumber,
            workflow.AttemptId,
            workflow.OperationKey,
            workflow.OriginalExecutionOwner,
            workflow.WorkspaceRoot,
            workflow.WriterFencingToken,
            plan.ExecutionId,
            identity.WorkId,
            identity.ResultId,
            plan.InvocationDigest,
            Digest(Encoding.UTF8.GetBytes(ExecutionNativeWorkPlanner.SerializeWorkIdentity(identity))),
            plan.CanonicalWorkPlanDigest,
            new HashSet<string>(workflow.AllowedNativeOperations, StringComparer.Ordinal),
            identity,
            targetOperatingSystem,
            workflow.DeclaredWorkspaceRoot,
            plan.PlanVersion,
            plan.NativeOperationId)
        {
            // The with expression gives the binding its own copy of the plan's isolation binding,
            // not the plan's instance.
            IsolationBinding = plan.IsolationBinding is null
                ? null
                : plan.IsolationBinding with { },
            RetainedStartAuthority = retainedStart
        };
    }

    /// <summary>
    /// All six retained fields must be non-null and non-empty, but only five reach the authority:
    /// the admission lease id is required yet not passed on. The check is on length only, so a
    /// whitespace-only value passes.
    /// </summary>
    internal static WorkflowRunNativeRetainedStartAuthority? ToRetainedStartAuthority(
        ExecutionNativeWorkPlanBinding plan) =>
        plan.RetainedClaimId is { Length: > 0 } claim &&
        plan.RetainedAdmissionLeaseId is { Length: > 0 } lease &&
        plan.RetainedGrantId is { Length: > 0 } grant &&
        plan.RetainedGrantGeneration is { Length: > 0 } generation &&
        plan.RetainedFence is { Length: > 0 } fence &&
        plan.RetainedStartPinDigest is { Length: > 0 } pin
            ? new WorkflowRunNativeRetainedStartAuthority(
                claim, grant, generation, fence, pin)
            : null;

    /// <summary>
    /// The conjunction short-circuits in order, so the Workflow, Invocation and ProcessDescriptor
    /// null checks guard the later reads of those objects. Source trust must be one of three
    /// literal values. Allowed operations must include terminal.use and contain nothing but
    /// terminal.use or files.read: a set of terminal.use and files.read passes, a set of only
    /// files.read fails. The writer fencing token must be positive and equal the plan's own token.
    /// Both workspace roots must be canonical absolute paths for the target operating system.
    /// </summary>
    private static bool IsCompletePlan(ExecutionNativeWorkPlanBinding plan) =>
        plan.WorkerRequirements.OperatingSystem is { } targetOperatingSystem &&
        ExecutionNativeRemotePaths.IsSupportedOperatingSystem(targetOperatingSystem) &&
        string.Equals(plan.AccountId, plan.Identity.AccountId, StringComparison.Ordinal) &&
        plan.Workflow is not null &&
        plan.Invocation is not null &&
        plan.ProcessDescriptor is not null &&
        ExecutionNativeRemotePaths.IsCanonicalAbsolute(
            plan.Workflow.WorkspaceRoot, targetOperatingSystem) &&
        ExecutionNativeRemotePaths.IsCanonicalAbsolute(
            plan.Workflow.DeclaredWorkspaceRoot, targetOperatingSystem) &&
        plan.SourceTrust is "trusted" or "untrusted" or "unknown" &&
        plan.Workflow.AllowedNativeOperations is not null &&
        plan.Workflow.AllowedNativeOperations.Contains("terminal.use") &&
        plan.Workflow.AllowedNativeOperations.All(
            operation => operation is "terminal.use" or "files.read") &&
        plan.Workflow.WriterFencingToken > 0 &&
        plan.Workflow.WriterFencingToken == plan.WriterFencingToken &&
        plan.Workflow.SourceKind is "published-version" or "draft-snapshot" &&
        !string.IsNullOrWhiteSpace(plan.Workflow.SourceId) &&
        (plan.Workflow.SourceKind == "published-version"
            ? plan.Workflow.VersionId == plan.Workflow.SourceId &&
                plan.Workflow.InstanceId is not null &&
                plan.Workflow.DraftSourceId is null
            : plan.Workflow.VersionId is null &&
                plan.Workflow.DraftSourceId == plan.Workflow.SourceId) &&
        string.Equals(
            plan.Invocation.InvocationDigest,
            plan.InvocationDigest,
            StringComparison.Ordinal) &&
        SameIdentity(plan.Identity, plan.Invocation.Identity) &&
        plan.Identity.AttemptNumber == plan.Workflow.AttemptNumber &&
        string.Equals(
            plan.Identity.AttemptId,
            plan.Workflow.AttemptId,
            StringComparison.Ordinal) &&
        plan.Identity.RunId.Length > 0 &&
        string.Equals(
            plan.Identity.NodeId, plan.Workflow.NodeId, StringComparison.Ordinal) &&
        string.Equals(
            plan.Identity.OperationKey,
            plan.Workflow.OperationKey,
            StringComparison.Ordinal) &&
        string.Equals(
            plan.Identity.WorkerTargetId,
            plan.Workflow.TargetId,
            StringComparison.Ordinal) &&
        string.Equals(
            plan.Identity.WorkerMachineId,
            plan.Workflow.MachineId,
            StringComparison.Ordinal) &&
        string.Equals(
            plan.Workflow.TargetId,
            plan.Workflow.ExecutionEnvironmentId,
            StringComparison.Ordinal) &&
        string.Equals(
            plan.Workflow.OriginalExecutionOwner,
            plan.OriginalExecutionOwner,
            StringComparison.Ordinal) &&
        string.Equals(
            plan.Process.Executable,
            plan.ProcessDescriptor.Executable,
            StringComparison.Ordinal) &&
        string.Equals(
            plan.Process.WorkingDirectory,
            plan.ProcessDescriptor.WorkingDirectory,
            StringComparison.Ordinal) &&
        plan.Process.TimeoutMs == plan.ProcessDescriptor.TimeoutMs &&
        plan.ProcessDescriptor.Arguments.SequenceEqual(
            plan.Invocation.Arguments,
            StringComparer.Ordinal) &&
        plan.Process.ToolchainDirectories.SequenceEqual(
            plan.ProcessDescriptor.ToolchainDirectories,
            StringComparer.Ordinal);

    /// <summary>
    /// Decides currency: every listed binding property must match ordinally or by value, so a
    /// property left out of this list never makes a persisted binding stale. IsolationBinding and
    /// RetainedStartAuthority go through Equals, so their own equality rules decide. Allowed
    /// operations compare as sets, and identities go through SameIdentity.
    /// </summary>
    private static bool SameCapabilityBinding(
        WorkflowRunNativeWorkCapabilityBinding left,
        WorkflowRunNativeWorkCapabilityBinding right) =>
        string.Equals(left.AccountId, right.AccountId, StringComparison.Ordinal) &&
        string.Equals(
            left.WorkflowPrincipalId, right.WorkflowPrincipalId, StringComparison.Ordinal) &&
        string.Equals(left.WorkflowId, right.WorkflowId, StringComparison.Ordinal) &&
        string.Equals(left.RunId, right.RunId, StringComparison.Ordinal) &&
        string.Equals(left.InstanceId, right.InstanceId, StringComparison.Ordinal) &&
        string.Equals(
            left.ExecutionSourceKind, right.ExecutionSourceKind, StringComparison.Ordinal) &&
        string.Equals(left.ExecutionSourceId, right.ExecutionSourceId, StringComparison.Ordinal) &&
        string.Equals(left.VersionId, right.VersionId, StringComparison.Ordinal) &&
        string.Equals(
            left.DraftExecutionSourceId, right.DraftExecutionSourceId, StringComparison.Ordinal) &&
        string.Equals(left.ProjectId, right.ProjectId, StringComparison.Ordinal) &&
        string.Equals(left.WorkspaceId, right.WorkspaceId, StringComparison.Ordinal) &&
        string.Equals(left.MachineId, right.MachineId, StringComparison.Ordinal) &&
        string.Equals(left.TargetId, right.TargetId, StringComparison.Ordinal) &&
        string.Equals(left.ExecutionEnvironmentId, right.ExecutionEnvironmentId, StringComparison.Ordinal) &&
        string.Equals(left.NodeId, right.NodeId, StringComparison.Ordinal) &&
        left.AttemptNumber == right.AttemptNumber &&
        string.Equals(left.AttemptId, right.AttemptId, StringComparison.Ordinal) &&
        string.Equals(left.OperationKey, right.OperationKey, StringComparison.Ordinal) &&
        string.Equals(left.ExecutionOwner, right.ExecutionOwner, StringComparison.Ordinal) &&
        string.Equals(left.WorkspaceRoot, right.WorkspaceRoot, StringComparison.Ordinal) &&
        string.Equals(left.DeclaredWorkspaceRoot, right.DeclaredWorkspaceRoot, StringComparison.Ordinal) &&
        left.WriterFencingToken == right.WriterFencingToken &&
        string.Equals(left.ExecutionId, right.ExecutionId, StringComparison.Ordinal) &&
        string.Equals(left.WorkId, right.WorkId, StringComparison.Ordinal) &&
        string.Equals(left.ResultId, right.ResultId, StringComparison.Ordinal) &&
        string.Equals(left.InvocationDigest, right.InvocationDigest, StringComparison.Ordinal) &&
        string.Equals(left.WorkIdentityDigest, right.WorkIdentityDigest, StringComparison.Ordinal) &&
        string.Equals(left.PlanDigest, right.PlanDigest, StringComparison.Ordinal) &&
        left.PlanVersion == right.PlanVersion &&
        string.Equals(left.NativeOperationId, right.NativeOperationId, StringComparison.Ordinal) &&
        Equals(left.IsolationBinding, right.IsolationBinding) &&
        Equals(left.RetainedStartAuthority, right.RetainedStartAuthority) &&
        string.Equals(
            left.TargetOperatingSystem,
            right.TargetOperatingSystem,
            StringComparison.Ordinal) &&
        left.AllowedOperations.SetEquals(right.AllowedOperations) &&
        SameIdentity(left.Identity, right.Identity);

    /// <summary>
    /// Compares two identity snapshots field by field with ordinal string equality. IsCompletePlan
    /// uses it to tie the invocation's identity to the plan's identity, and SameCapabilityBinding
    /// uses it to compare the identities of two bindings.
    /// </summary>
    internal static bool SameIdentity(
        ValidatedExecutionWorkIdentitySnapshot left,
        ValidatedExecutionWorkIdentitySnapshot right) =>
        string.Equals(
            left.ContractVersion, right.ContractVersion, StringComparison.Ordinal) &&
        string.Equals(left.AccountId, right.AccountId, StringComparison.Ordinal) &&
        string.Equals(left.WorkId, right.WorkId, StringComparison.Ordinal) &&
        string.Equals(
            left.SourceClosureDigest,
            right.SourceClosureDigest,
            StringComparison.Ordinal) &&
        string.Equals(left.RecipeId, right.RecipeId, StringComparison.Ordinal) &&
        string.Equals(left.RecipeVersion, right.RecipeVersion, StringComparison.Ordinal) &&
        string.Equals(left.RecipeDigest, right.RecipeDigest, StringComparison.Ordinal) &&
        string.Equals(
            left.GraphInterfaceId,
            right.GraphInterfaceId,
            StringComparison.Ordinal) &&
        string.Equals(
            left.GraphInterfaceVersion,
            right.GraphInterfaceVersion,
            StringComparison.Ordinal) &&
        string.Equals(
            left.GraphInterfaceDigest,
            right.GraphInterfaceDigest,
            StringComparison.Ordinal) &&
        string.Equals(
            left.ParameterDigest,
            right.ParameterDigest,
            StringComparison.Ordinal) &&
        string.Equals(
            left.EnvironmentDigest,
            right.EnvironmentDigest,
            StringComparison.Ordinal) &&
        string.Equals(
            left.WorkerTargetId,
            right.WorkerTargetId,
            StringComparison.Ordinal) &&
        string.Equals(
            left.WorkerMachineId,
            right.WorkerMachineId,
            StringComparison.Ordinal) &&
        string.Equals(left.ToolchainId, right.ToolchainId, StringComparison.Ordinal) &&
        string.Equals(
            left.ToolchainDigest,
            right.ToolchainDigest,
            StringComparison.Ordinal) &&
        string.Equals(left.JobId, right.JobId, StringComparison.Ordinal) &&
        string.Equals(left.StageId, right.StageId, StringComparison.Ordinal) &&
        string.Equals(left.AttemptId, right.AttemptId, StringComparison.Ordinal) &&
        left.AttemptNumber == right.AttemptNumber &&
        string.Equals(
            left.PreviousAttemptId,
            right.PreviousAttemptId,
            StringComparison.Ordinal) &&
        string.Equals(left.RunId, right.RunId, StringComparison.Ordinal) &&
        string.Equals(left.NodeId, right.NodeId, StringComparison.Ordinal) &&
        string.Equals(
            left.OperationKey,
            right.OperationKey,
            StringComparison.Ordinal) &&
        string.Equals(left.ResultId, right.ResultId, StringComparison.Ordinal);

    /// <summary>
    /// Produces "sha256:" followed by the 64 lowercase hex characters of the SHA-256 hash, 71
    /// characters in all, which keeps digest strings comparable ordinally.
    /// </summary>
    private static string Digest(ReadOnlySpan<byte> bytes) =>
        "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
