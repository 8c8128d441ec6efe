using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// Runtime side of the vNext run dispatcher: the cell's hosted loop that executes queued runs.
/// Each pass hands the queue to the provider dispatcher, which claims one run of a provider job
/// graph under a lease, recovers lapsed claims, and records the outcome; then it claims one run of
/// any other graph and runs it through the graph runner (see the Graphs part). It waits two
/// seconds only after a pass that claimed nothing. A node executor that is not registered leaves
/// its node kinds unsupported.
/// </summary>
internal sealed partial class WorkflowVNextRunDispatcher(
    WorkflowVNextProviderDispatcher providers,
    ILogger<WorkflowVNextRunDispatcher> logger,
    IDbContextFactory<CellDbContext> contextFactory,
    WorkflowVNextStore store,
    WorkflowVNextMafGraphRunner runner,
    IWorkflowPublisherEventAuthority? publisherEvents = null,
    IWorkflowVNextControlNodeExecutor? control = null,
    IWorkflowVNextEventNodeExecutor? events = null,
    IWorkflowVNextHumanTaskNodeExecutor? humanTasks = null,
    IWorkflowVNextLlmNodeExecutor? llm = null,
    IWorkflowVNextSubworkflowNodeExecutor? subworkflows = null,
    IWorkflowVNextSdkActionExecutor? sdkActions = null,
    IInstalledContributionInvoker? extensions = null,
    IHostSecretService? secrets = null) : BackgroundService
{
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(2);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var claimed = 0;
            foreach (var pass in new Func<CancellationToken, Task<int>>[] { store.ReleaseDueWaitsAsync, providers.DispatchOnceAsync, DispatchGraphOnceAsync })
            {
                try
                {
                    claimed += await pass(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "The vNext run dispatch pass failed.");
                }
            }
            if (claimed > 0) continue;
            try { await Task.Delay(IdleDelay, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }
}
