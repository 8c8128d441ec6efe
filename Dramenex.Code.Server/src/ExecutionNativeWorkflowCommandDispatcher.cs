using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>
/// Dispatches a workflow's native commands: plans them, prepares their source on the target,
/// submits the durable execution with its work plan under the run's execution grant, and reads
/// their results. AddExecutionFoundation composes it; WorkflowVNextSdkActionExecutor takes it, and
/// the source preparation coordinator sends the narrow workflow caller it builds.
/// </summary>
internal sealed partial class ExecutionNativeWorkflowCommandDispatcher
{
    private readonly ExecutionNativeWorkflowCommandPlanner _planner;
    private readonly IExecutionNativeSourcePreparationCoordinator _sourcePreparation;
    private readonly DurableExecutionStore _executions;
    private readonly ExecutionNativeWorkPlanStore _plans;
    private readonly ExecutionGrantService _grants;
    private readonly DaemonControlRouter _daemon;
    private readonly string _runtimeHome;
    private readonly ExecutionResultStore _results;

    public ExecutionNativeWorkflowCommandDispatcher(
        ExecutionNativeWorkflowCommandPlanner planner,
        IExecutionNativeSourcePreparationCoordinator sourcePreparation,
        DurableExecutionStore executions,
        ExecutionNativeWorkPlanStore plans,
        ExecutionGrantService grants,
        DaemonControlRouter daemon,
        string runtimeHome,
        ExecutionResultStore results)
    {
        _planner = planner ?? throw new ArgumentNullException(nameof(planner));
        _sourcePreparation = sourcePreparation ?? throw new ArgumentNullException(nameof(sourcePreparation));
        _executions = executions ?? throw new ArgumentNullException(nameof(executions));
        _plans = plans ?? throw new ArgumentNullException(nameof(plans));
        _grants = grants ?? throw new ArgumentNullException(nameof(grants));
        _daemon = daemon ?? throw new ArgumentNullException(nameof(daemon));
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeHome);
        _runtimeHome = runtimeHome;
        _results = results ?? throw new ArgumentNullException(nameof(results));
    }

    /// <summary>
    /// The workflow caller as the daemon's native-work routes check it: the same account, principal,
    /// kind and application, narrowed to the terminal action on the workspace and target kinds (what
    /// it holds of them; the daemon refuses any other set), without the device, machine or
    /// credential versions.
    /// </summary>
    internal static AuthorizedAccountContext CreateNarrowCaller(AuthorizedAccountContext workflowCaller)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller);
        return new AuthorizedAccountContext(
            workflowCaller.AccountId, workflowCaller.PrincipalId, workflowCaller.PrincipalKind, null!, null!, 1, 1, 1,
            new HashSet<string>(workflowCaller.AllowedActions.Where(action => action == "machine.terminal.use"), StringComparer.Ordinal),
            workflowCaller.ApplicationId, workflowCaller.ApplicationProfile, workflowCaller.ApplicationAudience,
            new HashSet<string>(new[] { "workspace", "target" }.Where(workflowCaller.ResourceKinds.Contains), StringComparer.Ordinal));
    }
}
