using Dramenex.Auth;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

/// <summary>
/// Worker input authority over a workflow run's capability, its current grant, the current work
/// identity and the worker target. AddExecutionFoundation composes it from the foundation workflow
/// authority; no caller in the first commit calls a member of it yet.
/// </summary>
internal sealed class ExecutionWorkerInputAuthority
{
    private readonly IWorkflowRunCapabilityAuthority _capabilities;
    private readonly Func<WorkflowRunExecutionGrantContext, string, CancellationToken, Task<bool>> _isGrantCurrent;
    private readonly Func<ValidatedExecutionWorkIdentitySnapshot, string, CancellationToken, Task<ExecutionWorkerWorkIdentityAuthoritySnapshot?>> _resolveWorkIdentity;
    private readonly Func<WorkflowRunCapabilityBinding, CancellationToken, Task<ExecutionWorkerTargetAuthoritySnapshot?>> _resolveTarget;

    public ExecutionWorkerInputAuthority(
        IWorkflowRunCapabilityAuthority capabilities,
        Func<WorkflowRunExecutionGrantContext, string, CancellationToken, Task<bool>> isGrantCurrent,
        Func<ValidatedExecutionWorkIdentitySnapshot, string, CancellationToken, Task<ExecutionWorkerWorkIdentityAuthoritySnapshot?>> resolveWorkIdentity,
        Func<WorkflowRunCapabilityBinding, CancellationToken, Task<ExecutionWorkerTargetAuthoritySnapshot?>> resolveTarget)
    {
        _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        _isGrantCurrent = isGrantCurrent ?? throw new ArgumentNullException(nameof(isGrantCurrent));
        _resolveWorkIdentity = resolveWorkIdentity ?? throw new ArgumentNullException(nameof(resolveWorkIdentity));
        _resolveTarget = resolveTarget ?? throw new ArgumentNullException(nameof(resolveTarget));
    }
}
