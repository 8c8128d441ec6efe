/*
 * Adapts MCP collection observation to the workflow machine gateway. Each request and cancellation
 * token passes straight through, and the gateway's page task is returned unchanged.
 */
namespace Dramenex.Code.Server;

internal sealed class MachineMcpCollectionObserver : IMcpCollectionObserver
{
    private readonly IWorkflowMachineGateway gateway;

    public MachineMcpCollectionObserver(IWorkflowMachineGateway gateway)
    {
        this.gateway = gateway;
    }

    public Task<McpObservationPage> ObserveAsync(
        McpObservationRequest request,
        CancellationToken cancellationToken = default
    )
    {
        return gateway.ObserveMcpAsync(request, cancellationToken);
    }
}
