/*
 * Spawns workflow sessions by delegating to the workflow machine gateway. The account, project and
 * target identifiers are passed in that order.
 */
namespace Dramenex.Code.Server;

internal sealed class MachineWorkflowSessionSpawner : IWorkflowSessionSpawner
{
    private readonly IWorkflowMachineGateway gateway;

    public MachineWorkflowSessionSpawner(IWorkflowMachineGateway gateway)
    {
        this.gateway = gateway;
    }

    public Task<WorkflowSessionSpawn> SpawnAsync(
        string accountId,
        string projectId,
        string targetId,
        CancellationToken cancellationToken = default
    )
    {
        // Nothing is validated or cached here, so the gateway alone determines the spawn result.
        return gateway.SpawnSessionAsync(accountId, projectId, targetId, cancellationToken);
    }
}
