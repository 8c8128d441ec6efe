/*
 * Declares the contracts that carry a native execution through its lifecycle: resolving and
 * qualifying its work plan, checking published runtime evidence, proving started isolation, and
 * cleaning up or terminating processes through the machine daemon. Resolution comes in parallel
 * families. The current, retained-continuation, cancellation-pending, cancellation-completion and
 * terminal-evidence paths each have a work-plan resolver, a qualification authority taking an
 * ExecutionNativeWorkPlanQualificationRequest, and a runtime-evidence authority taking an
 * ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest. Sealed evidence has only a resolver.
 * Daemon calls carry an ExecutionNativeWorkRouteBinding, and several contracts key on a
 * DurableNativeExecutionIdentity together with a claim id.
 */
using Dramenex.Auth;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;

namespace Dramenex.Code.Server;

internal interface IExecutionNativeAtStartCleanupCoordinator { Task<bool> TryReleaseTerminalAdmissionAsync(string accountId, string executionId, CancellationToken cancellationToken); }
/// <summary>
/// Cleanup is a two-call exchange with the daemon over the same route. ObserveAsync sends a
/// challenge request, and AcknowledgeAsync sends a separate acknowledgement request; each call has
/// its own response type.
/// </summary>
internal interface IExecutionNativeAtStartCleanupDaemonClient
{
    Task<ExecutionNativeAtStartCleanupChallengeResponse> ObserveAsync(ExecutionNativeWorkRouteBinding route, ExecutionNativeAtStartCleanupChallengeRequest request, CancellationToken cancellationToken);
    Task<ExecutionNativeAtStartCleanupAcknowledgementResponse> AcknowledgeAsync(ExecutionNativeWorkRouteBinding route, ExecutionNativeAtStartCleanupAcknowledgementRequest request, CancellationToken cancellationToken);
}
/// <summary>
/// Takes the same identity and claim id pair as IExecutionNativeStartedIsolationProofAuthority and
/// IExecutionNativeStartedIsolationProofStore.AcceptAsync.
/// </summary>
internal interface IExecutionNativeAtStartCleanupPinProducer { Task<ExecutionNativeAtStartCleanupPin> CaptureAtStartCleanupPinAsync(DurableNativeExecutionIdentity identity, string claimId, CancellationToken cancellationToken); }
internal interface IExecutionNativeCancellationCompletionQualificationAuthority { Task<ExecutionNativeWorkPlanQualification> ResolveCancellationCompletionAsync(ExecutionNativeWorkPlanQualificationRequest request, CancellationToken cancellationToken); }
/// <summary>
/// Resolvers take an accountId and executionId and let the token default, unlike the qualification
/// and runtime-evidence authorities, which require a token.
/// </summary>
internal interface IExecutionNativeCancellationCompletionWorkPlanResolver { Task<ExecutionNativeWorkPlanBinding> ResolveCancellationCompletionAsync(string accountId, string executionId, CancellationToken cancellationToken = default); }
internal interface IExecutionNativeCancellationStatusQualificationAuthority { Task<ExecutionNativeWorkPlanQualification> ResolveCancellationPendingStatusAsync(ExecutionNativeWorkPlanQualificationRequest request, CancellationToken cancellationToken); }
internal interface IExecutionNativeCancellationStatusWorkPlanResolver { Task<ExecutionNativeWorkPlanBinding> ResolveCancellationPendingStatusAsync(string accountId, string executionId, CancellationToken cancellationToken = default); }
internal interface IExecutionNativeControllerRecovery { Task<ExecutionNativeControllerRecoveryResult> TryAdoptAsync(string accountId, string runId, string proposedOwner, CancellationToken cancellationToken); }
/// <summary>
/// Unlike the cleanup and termination clients, live scope has an observe call only, with no
/// acknowledgement step.
/// </summary>
internal interface IExecutionNativeLiveScopeObserver { Task<ExecutionNativeLiveScopeResponse> ObserveAsync(ExecutionNativeWorkRouteBinding route, ExecutionNativeLiveScopeRequest request, CancellationToken cancellationToken); }
internal interface IExecutionNativeMachineBindingQualificationResolver
{
    /// <summary>
    /// ResolveMaintenanceAsync adds an expectedBindingGeneration, the same kind of string the
    /// retained maintenance coordinator receives as bindingGeneration. A maintenance lookup
    /// therefore names the generation it expects, while ResolveAsync takes only the scope.
    /// </summary>
    Task<ExecutionNativeMachineBindingResolution> ResolveAsync(ExecutionNativeMachineAuthenticatedScope authenticatedScope, CancellationToken cancellationToken);
    Task<ExecutionNativeMachineBindingResolution> ResolveMaintenanceAsync(ExecutionNativeMachineAuthenticatedScope authenticatedScope, string expectedBindingGeneration, CancellationToken cancellationToken);
}
/// <summary>
/// Answers only whether the given termination evidence is current; a false result carries no
/// reason.
/// </summary>
internal interface IExecutionNativeOwnedProcessTerminationReceiptAuthority { Task<bool> IsCurrentAsync(ExecutionNativeOwnedProcessTerminationEvidence evidence, CancellationToken cancellationToken); }
/// <summary>
/// Has the same observe and acknowledge pair as cleanup, each call on an
/// ExecutionNativeWorkRouteBinding with its own request and response types.
/// </summary>
internal interface IExecutionNativeProcessTerminationDaemonClient
{
    Task<ExecutionNativeProcessTerminationResponse> ObserveAsync(ExecutionNativeWorkRouteBinding route, ExecutionNativeProcessTerminationRequest request, CancellationToken cancellationToken);
    Task<ExecutionNativeProcessTerminationAcknowledgementResponse> AcknowledgeAsync(ExecutionNativeWorkRouteBinding route, ExecutionNativeProcessTerminationAcknowledgementRequest request, CancellationToken cancellationToken);
}
internal interface IExecutionNativePublishedWorkPlanCancellationCompletionRuntimeEvidenceAuthority { Task<ExecutionNativePublishedWorkPlanRuntimeEvidence> ResolveCancellationCompletionAsync(ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request, CancellationToken cancellationToken); }
internal interface IExecutionNativePublishedWorkPlanCancellationStatusRuntimeEvidenceAuthority { Task<ExecutionNativePublishedWorkPlanRuntimeEvidence> ResolveCancellationPendingStatusAsync(ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request, CancellationToken cancellationToken); }
internal interface IExecutionNativePublishedWorkPlanRetainedRuntimeEvidenceAuthority { Task<ExecutionNativePublishedWorkPlanRuntimeEvidence> ResolveRetainedContinuationAsync(ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request, CancellationToken cancellationToken); }
internal interface IExecutionNativePublishedWorkPlanRuntimeEvidenceAuthority { Task<ExecutionNativePublishedWorkPlanRuntimeEvidence> ResolveAsync(ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request, CancellationToken cancellationToken); }
internal interface IExecutionNativePublishedWorkPlanTerminalRuntimeEvidenceAuthority { Task<ExecutionNativePublishedWorkPlanRuntimeEvidence> ResolveTerminalEvidenceAsync(ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request, CancellationToken cancellationToken); }
/// <summary>
/// Capacity is resolved against an ExecutionNativeWorkPlanBinding, the type the resolvers return,
/// together with an ExecutionWorkerResourceDemand.
/// </summary>
internal interface IExecutionNativeResourceCapacityAuthority { Task<ExecutionNativeResourceCapacityResolution> ResolveCurrentAsync(ExecutionNativeWorkPlanBinding plan, ExecutionWorkerResourceDemand demand, CancellationToken cancellationToken); }
internal interface IExecutionNativeRetainedContinuationQualificationAuthority { Task<ExecutionNativeWorkPlanQualification> ResolveRetainedContinuationAsync(ExecutionNativeWorkPlanQualificationRequest request, CancellationToken cancellationToken); }
internal interface IExecutionNativeRetainedMaintenanceCoordinator
{
    /// <summary>
    /// Both methods take the same scope, identity and binding generation, and each reports its
    /// outcome only as a bool.
    /// </summary>
    Task<bool> TryAuthorizeContinuationAsync(ExecutionNativeMachineAuthenticatedScope scope, DurableNativeExecutionIdentity identity, string bindingGeneration, CancellationToken cancellationToken);
    Task<bool> TryMaintainAsync(ExecutionNativeMachineAuthenticatedScope scope, DurableNativeExecutionIdentity identity, string bindingGeneration, CancellationToken cancellationToken);
}
internal interface IExecutionNativeSealedEvidenceWorkPlanResolver { Task<ExecutionNativeWorkPlanBinding> ResolveSealedEvidenceAsync(string accountId, string executionId, CancellationToken cancellationToken = default); }
/// <summary>
/// Needs the calling workflow's account context, the node invocation, the workspace id and its
/// declared root, and the already selected execution target, and returns a receipt.
/// </summary>
internal interface IExecutionNativeSourcePreparationCoordinator { Task<ExecutionNativeSourcePreparationReceipt> PrepareAsync(AuthorizedAccountContext workflowCaller, WorkflowVNextMafNodeInvocation invocation, string workspaceId, string declaredWorkspaceRoot, ExecutionTargetDescriptor selectedTarget, CancellationToken cancellationToken = default); }
/// <summary>
/// Returns ValueTask rather than Task, so a caller awaits it once and does not store or re-await
/// the result.
/// </summary>
internal interface IExecutionNativeStartedIsolationProofAuthority { ValueTask<bool> IsAuthorizedForStartedIsolationProofAsync(DurableNativeExecutionIdentity identity, string claimId, CancellationToken cancellationToken); }
internal interface IExecutionNativeStartedIsolationProofReader { Task<ExecutionNativeStartedIsolationProof> ReadValidatedAsync(string accountId, string executionId, CancellationToken cancellationToken = default); }
/// <summary>
/// The store extends the reader. AcceptAsync takes a proof along with the machine scope, identity
/// and claim id, while ReadValidatedAsync reads back by account and execution id only.
/// </summary>
internal interface IExecutionNativeStartedIsolationProofStore : IExecutionNativeStartedIsolationProofReader
{
    Task<bool> AcceptAsync(ExecutionNativeMachineAuthenticatedScope scope, DurableNativeExecutionIdentity identity, string claimId, ExecutionNativeStartedIsolationProof proof, CancellationToken cancellationToken = default);
}
internal interface IExecutionNativeTerminalEvidenceQualificationAuthority { Task<ExecutionNativeWorkPlanQualification> ResolveTerminalEvidenceAsync(ExecutionNativeWorkPlanQualificationRequest request, CancellationToken cancellationToken); }
internal interface IExecutionNativeTerminalEvidenceWorkPlanResolver { Task<ExecutionNativeWorkPlanBinding> ResolveTerminalEvidenceAsync(string accountId, string executionId, CancellationToken cancellationToken = default); }
internal interface IExecutionNativeWorkPlanQualificationAuthority { Task<ExecutionNativeWorkPlanQualification> ResolveAsync(ExecutionNativeWorkPlanQualificationRequest request, CancellationToken cancellationToken); }
/// <summary>
/// ResolveCurrentAsync has two overloads: one keyed by account and execution id, and one keyed by a
/// DurableNativeExecutionIdentity. ResolveRetainedContinuationCandidateAsync serves the retained
/// path and returns the same binding type.
/// </summary>
internal interface IExecutionNativeWorkPlanResolver
{
    Task<ExecutionNativeWorkPlanBinding> ResolveCurrentAsync(string accountId, string executionId, CancellationToken cancellationToken = default);
    Task<ExecutionNativeWorkPlanBinding> ResolveCurrentAsync(DurableNativeExecutionIdentity identity, CancellationToken cancellationToken = default);
    Task<ExecutionNativeWorkPlanBinding> ResolveRetainedContinuationCandidateAsync(string accountId, string executionId, CancellationToken cancellationToken = default);
}
