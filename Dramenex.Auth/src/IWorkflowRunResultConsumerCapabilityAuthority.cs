/*
 * Issues and rechecks capability bindings for a workflow run's result consumer: a binding is
 * resolved at issue time from the authorized caller and request, then later checked to see whether
 * it is still current.
 */
namespace Dramenex.Auth;

public interface IWorkflowRunResultConsumerCapabilityAuthority
{
    Task<WorkflowRunResultConsumerCapabilityBinding> ResolveForIssueAsync(
        AuthorizedAccountContext workflowCaller,
        WorkflowRunResultConsumerCapabilityIssueRequest request,
        CancellationToken cancellationToken);

    Task<bool> IsCurrentAsync(
        WorkflowRunResultConsumerCapabilityBinding binding,
        CancellationToken cancellationToken);
}
