/*
 * Implements MCP tool invocation on top of the workflow machine gateway. The account, tool name,
 * JSON input and cancellation token are forwarded as given.
 */
namespace Dramenex.Code.Server;

internal sealed class MachineWorkflowMcpInvoker : IWorkflowMcpInvoker
{
    private readonly IWorkflowMachineGateway gateway;

    public MachineWorkflowMcpInvoker(IWorkflowMachineGateway gateway)
    {
        this.gateway = gateway;
    }

    public Task<System.Text.Json.JsonElement> InvokeAsync(
        string accountId,
        string tool,
        System.Text.Json.JsonElement input,
        CancellationToken cancellationToken = default
    )
    {
        // The gateway's task is returned without awaiting, so its JSON result reaches the caller
        // unaltered.
        return gateway.InvokeMcpAsync(accountId, tool, input, cancellationToken);
    }
}
