/*
 * Declares authorities for native work capability bindings of a workflow run. The base authority
 * resolves a binding at issue time from the caller and request, resolves the current one for an
 * account and execution, and checks a persisted binding. Four further authorities each pair a
 * resolve method keyed by account, execution and expected claim id with a current-check taking the
 * binding and that claim id: cancellation completion, cancellation status, retained continuation
 * and terminal evidence. Every method returns either a WorkflowRunNativeWorkCapabilityBinding or a
 * bool and needs a cancellation token.
 */
namespace Dramenex.Auth;

public interface IWorkflowRunNativeWorkCapabilityAuthority
{
    Task<WorkflowRunNativeWorkCapabilityBinding> ResolveForIssueAsync(
        AuthorizedAccountContext workflowCaller,
        WorkflowRunNativeWorkCapabilityIssueRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes only account and execution ids, with no caller context and no claim id.
    /// </summary>
    Task<WorkflowRunNativeWorkCapabilityBinding> ResolveCurrentAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken);

    Task<bool> IsCurrentAsync(
        WorkflowRunNativeWorkCapabilityBinding persistedBinding,
        CancellationToken cancellationToken);
}

/// <summary>
/// Unlike the base authority, both members take an expectedClaimId, and resolution starts from
/// account and execution ids instead of a caller and issue request.
/// </summary>
public interface IWorkflowRunNativeWorkCancellationCompletionCapabilityAuthority
{
    Task<WorkflowRunNativeWorkCapabilityBinding> ResolveCancellationCompletionAsync(
        string accountId,
        string executionId,
        string expectedClaimId,
        CancellationToken cancellationToken);

    Task<bool> IsCancellationCompletionCurrentAsync(
        WorkflowRunNativeWorkCapabilityBinding binding,
        string expectedClaimId,
        CancellationToken cancellationToken);
}

/// <summary>
/// Same shape as the completion authority, applied to cancellation status.
/// </summary>
public interface IWorkflowRunNativeWorkCancellationStatusCapabilityAuthority
{
    Task<WorkflowRunNativeWorkCapabilityBinding> ResolveCancellationStatusAsync(
        string accountId,
        string executionId,
        string expectedClaimId,
        CancellationToken cancellationToken);

    Task<bool> IsCancellationStatusCurrentAsync(
        WorkflowRunNativeWorkCapabilityBinding binding,
        string expectedClaimId,
        CancellationToken cancellationToken);
}

/// <summary>
/// Adds a third member beyond the usual resolve-and-check pair.
/// </summary>
public interface IWorkflowRunNativeWorkContinuationCapabilityAuthority
{
    Task<WorkflowRunNativeWorkCapabilityBinding> ResolveRetainedContinuationAsync(
        string accountId,
        string executionId,
        string expectedClaimId,
        CancellationToken cancellationToken);

    Task<bool> IsRetainedContinuationCurrentAsync(
        WorkflowRunNativeWorkCapabilityBinding binding,
        string expectedClaimId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Extends the retained continuation check with a controllerOwner string, alongside the binding
    /// and claim id.
    /// </summary>
    Task<bool> IsRetainedControllerCurrentAsync(
        WorkflowRunNativeWorkCapabilityBinding binding,
        string expectedClaimId,
        string controllerOwner,
        CancellationToken cancellationToken);
}

/// <summary>
/// Terminal evidence variant of the same resolve-and-check pair keyed by expected claim id.
/// </summary>
public interface IWorkflowRunNativeWorkTerminalEvidenceCapabilityAuthority
{
    Task<WorkflowRunNativeWorkCapabilityBinding> ResolveTerminalEvidenceAsync(
        string accountId,
        string executionId,
        string expectedClaimId,
        CancellationToken cancellationToken);

    Task<bool> IsTerminalEvidenceCurrentAsync(
        WorkflowRunNativeWorkCapabilityBinding binding,
        string expectedClaimId,
        CancellationToken cancellationToken);
}
