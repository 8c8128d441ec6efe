/*
 * Defines the contract the workflow server uses to reach a machine: listing, invoking and
 * observing MCP servers, spawning sessions and running turns, and performing file, command and
 * notification actions. Several members have default bodies, so an implementation need only supply
 * what it supports. Unsupported catalog calls fail with outcome "failed" and status 503.
 * Unsupported session calls fail with outcome "denied" and no status. The turn-acceptance read
 * defaults to null. MachineWorkflowMcpInventory adapts any gateway to IWorkflowMcpInventory by
 * forwarding its listing call.
 */
using System.Text.Json;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// Pairs the installed tool servers with the per-grant source inventories so authoring can read
/// both in one result.
/// </summary>
internal sealed record WorkflowMcpAuthoringInventory(IReadOnlyList<InstalledMcpServer> ToolServers, IReadOnlyList<WorkflowVNextMcpServerInventory> Sources);

internal interface IWorkflowMachineGateway
{
    Task<IReadOnlyList<InstalledMcpServer>> ListMcpAsync(string accountId, string workspaceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Without an override, authoring sees exactly the same server list as ListMcpAsync.
    /// </summary>
    Task<IReadOnlyList<InstalledMcpServer>> ListMcpForAuthoringAsync(string accountId, string workspaceId, CancellationToken cancellationToken = default) => ListMcpAsync(accountId, workspaceId, cancellationToken);
    /// <summary>
    /// The default returns a faulted task rather than throwing, so the error surfaces only when
    /// awaited; the tool argument is ignored.
    /// </summary>
    Task<IReadOnlyList<InstalledMcpServer>> ListMcpForInvocationAsync(string accountId, string workspaceId, string tool, CancellationToken cancellationToken = default) => Task.FromException<IReadOnlyList<InstalledMcpServer>>(new WorkflowMachineGatewayException("workflow_mcp_catalog_unavailable", "failed", 503));
    Task<JsonElement> InvokeMcpAsync(string accountId, string tool, JsonElement input, CancellationToken cancellationToken = default);
    Task<McpObservationPage> ObserveMcpAsync(McpObservationRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WorkflowVNextMcpServerInventory>> ListWorkflowMcpSourcesAsync(string accountId, string workspaceId, IReadOnlyList<WorkflowMcpServerGrant> sources, CancellationToken cancellationToken = default);
    /// <summary>
    /// Shares the catalog-unavailable default, so a gateway that does not override it cannot
    /// provide authoring inventory even if ListWorkflowMcpSourcesAsync works.
    /// </summary>
    Task<WorkflowMcpAuthoringInventory> ListMcpAuthoringInventoryAsync(string accountId, string workspaceId, IReadOnlyList<WorkflowMcpServerGrant> sources, CancellationToken cancellationToken = default) => Task.FromException<WorkflowMcpAuthoringInventory>(new WorkflowMachineGatewayException("workflow_mcp_catalog_unavailable", "failed", 503));
    Task<WorkflowMcpObservationPage> ObserveWorkflowMcpSourceAsync(WorkflowMcpObserveRequest request, CancellationToken cancellationToken = default);
    Task StopWorkflowMcpObservationAsync(WorkflowMcpStopObservationRequest request, CancellationToken cancellationToken = default);
    Task<WorkflowSessionSpawn> SpawnSessionAsync(string accountId, string projectId, string targetId, CancellationToken cancellationToken = default);
    Task<JsonElement> ExecuteFileAsync(WorkflowFileRequest request, CancellationToken cancellationToken = default);
    Task<JsonElement> NotifyAsync(WorkflowNotifyRequest request, CancellationToken cancellationToken = default);
    Task<JsonElement> ExecuteVNextFileAsync(WorkflowVNextFileActionRequest request, CancellationToken cancellationToken = default);
    Task<JsonElement> ExecuteVNextCommandAsync(WorkflowVNextCommandActionRequest request, CancellationToken cancellationToken = default);
    Task<JsonElement> SendVNextNotificationAsync(WorkflowVNextNotificationActionRequest request, CancellationToken cancellationToken = default);
    Task<JsonElement> SpawnVNextSessionAsync(WorkflowVNextSessionSpawnRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Admission denial carries no HTTP status, so HttpStatus is null for callers that map it to a
    /// response.
    /// </summary>
    Task<JsonElement> SpawnAdmittedVNextSessionAsync(WorkflowVNextAdmittedSessionSpawn request, CancellationToken cancellationToken = default) => Task.FromException<JsonElement>(new WorkflowMachineGatewayException("workflow_session_admission_unavailable", "denied"));
    /// <summary>
    /// Null means acceptance is unknown, which callers can tell apart from an explicit false.
    /// </summary>
    Task<bool?> GetVNextSessionTurnAcceptanceAsync(WorkflowVNextSessionAcceptanceRead request, CancellationToken cancellationToken = default) => Task.FromResult<bool?>(null);
    /// <summary>
    /// Start, status and cancel share one denial code, so a caller cannot tell from the code alone
    /// which turn operation was unsupported.
    /// </summary>
    Task<WorkflowVNextSessionTurnResult> StartVNextSessionTurnAsync(WorkflowVNextSessionTurnRequest request, CancellationToken cancellationToken = default) => Task.FromException<WorkflowVNextSessionTurnResult>(new WorkflowMachineGatewayException("workflow_session_turn_unavailable", "denied"));
    Task<WorkflowVNextSessionTurnResult> GetVNextSessionTurnStatusAsync(WorkflowVNextSessionTurnStatusRequest request, CancellationToken cancellationToken = default) => Task.FromException<WorkflowVNextSessionTurnResult>(new WorkflowMachineGatewayException("workflow_session_turn_unavailable", "denied"));
    Task<WorkflowVNextSessionTurnResult> CancelVNextSessionTurnAsync(WorkflowVNextSessionTurnStatusRequest request, CancellationToken cancellationToken = default) => Task.FromException<WorkflowVNextSessionTurnResult>(new WorkflowMachineGatewayException("workflow_session_turn_unavailable", "denied"));
    Task<JsonElement> InvokeVNextMcpAsync(WorkflowVNextMcpActionRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Carries the session, environment and run-attempt identity that
/// GetVNextSessionTurnAcceptanceAsync reads.
/// </summary>
internal sealed record WorkflowVNextSessionAcceptanceRead(string AccountId, string MachineId, string SessionId, string ProjectId, string WorkspaceId, string ExecutionEnvironmentId, string InstanceId, string VersionId, string RunId, string NodeId, int AttemptNumber);
internal sealed class MachineWorkflowMcpInventory(IWorkflowMachineGateway gateway) : IWorkflowMcpInventory
{
    /// <summary>
    /// Forwards to ListMcpAsync, not the authoring or invocation variants, so overriding those does
    /// not change this inventory.
    /// </summary>
    public Task<IReadOnlyList<InstalledMcpServer>> ListAsync(string accountId, string workspaceId, CancellationToken cancellationToken = default) => gateway.ListMcpAsync(accountId, workspaceId, cancellationToken);
}
