/*
 * Resolves a workflow run capability binding when one is issued to an authorized caller, and later
 * checks whether a persisted binding is still current. Both methods require an explicit
 * cancellation token.
 */
namespace Dramenex.Auth;

public interface IWorkflowRunCapabilityAuthority
{
    Task<WorkflowRunCapabilityBinding> ResolveForIssueAsync(
        AuthorizedAccountContext workflowCaller,
        WorkflowRunCapabilityIssueRequest request,
        CancellationToken cancellationToken);

    Task<bool> IsCurrentAsync(
        WorkflowRunCapabilityBinding persistedBinding,
        CancellationToken cancellationToken);
}
