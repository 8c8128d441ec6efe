/*
 * Thin facade that forwards file, command, notification and MCP tool actions straight to the
 * machine gateway, and routes session spawning and session turns to the optional admission
 * service. It adds no logic beyond that routing, and requests and cancellation tokens pass through
 * unchanged.
 */
namespace Dramenex.Code.Server;

using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Contracts.Workflow;

/// <summary>
/// The admission service defaults to null, so a gateway built without it still serves every
/// machine-bound action while both session methods fail.
/// </summary>
internal sealed class WorkflowVNextSdkGateway(
    IWorkflowMachineGateway machine,
    WorkflowVNextSessionAdmissionService? sessionAdmission = null)
{
    public Task<JsonElement> ExecuteFileAsync(
        WorkflowVNextFileActionRequest request,
        CancellationToken cancellationToken = default) => machine.ExecuteVNextFileAsync(request, cancellationToken);

    public Task<JsonElement> ExecuteCommandAsync(
        WorkflowVNextCommandActionRequest request,
        CancellationToken cancellationToken = default) => machine.ExecuteVNextCommandAsync(request, cancellationToken);

    public Task<JsonElement> SendNotificationAsync(
        WorkflowVNextNotificationActionRequest request,
        CancellationToken cancellationToken = default) => machine.SendVNextNotificationAsync(request, cancellationToken);

    /// <summary>
    /// With no admission service, the exception is thrown synchronously when the method is called
    /// rather than through the returned task.
    /// </summary>
    public Task<JsonElement> SpawnSessionAsync(
        WorkflowVNextSessionSpawnRequest request,
        CancellationToken cancellationToken = default) =>
        (sessionAdmission ?? throw new WorkflowMachineGatewayException(
            "workflow_session_admission_unavailable",
            "denied")).SpawnAsync(request, cancellationToken);

    public Task<WorkflowVNextSessionTurnResult> RunSessionTurnAsync(
        WorkflowVNextSessionSpawnRequest request,
        CancellationToken cancellationToken = default) =>
        (sessionAdmission ?? throw new WorkflowMachineGatewayException(
            "workflow_session_admission_unavailable",
            "denied")).RunTurnAsync(request, cancellationToken);

    public Task<JsonElement> InvokeMcpAsync(
        WorkflowVNextMcpActionRequest request,
        CancellationToken cancellationToken = default) =>
        machine.InvokeVNextMcpAsync(request, cancellationToken);
}
