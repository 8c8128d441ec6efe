/*
 * Declares the workflow runtime's outward calls: launching workbench queue sessions, listing and
 * invoking MCP tools, spawning sessions, a hook after command dispatch, an agent event gateway
 * addressed per machine, and one executor per node kind.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal interface IWorkbenchQueueSessionLauncher { Task<WorkbenchQueueLaunchResult> LaunchAsync(WorkbenchQueueLaunchRequest request, CancellationToken cancellationToken); }
internal interface IWorkflowMcpInventory { Task<IReadOnlyList<InstalledMcpServer>> ListAsync(string accountId, string workspaceId, CancellationToken cancellationToken = default); }
internal interface IWorkflowMcpInvoker { Task<JsonElement> InvokeAsync(string accountId, string tool, JsonElement input, CancellationToken cancellationToken = default); }
internal interface IWorkflowSessionSpawner { Task<WorkflowSessionSpawn> SpawnAsync(string accountId, string projectId, string targetId, CancellationToken cancellationToken = default); }
internal interface IWorkflowSideEffectInterceptor { Task AfterCommandDispatchedAsync(string executionId, CancellationToken cancellationToken = default); }
internal interface IWorkflowVNextAgentEventGateway
{
    /// <summary>
    /// Status queries and enqueues both address a machine by id and return the same delivery
    /// response type.
    /// </summary>
    Task<WorkflowAgentEventDeliveryResponse> GetStatusAsync(string machineId, WorkflowAgentEventStatusRequest request, CancellationToken cancellationToken);
    Task<WorkflowAgentEventDeliveryResponse> EnqueueAsync(string machineId, WorkflowAgentEventTurnRequest request, CancellationToken cancellationToken);
}
/// <summary>
/// Only the control executor receives an attempt number. It and the human task executor return
/// ValueTask, while the event and LLM executors return Task.
/// </summary>
internal interface IWorkflowVNextControlNodeExecutor { ValueTask<WorkflowVNextControlNodeResult> ExecuteAsync(WorkflowVNextMafNodeInvocation invocation, int attemptNumber, CancellationToken cancellationToken); }
internal interface IWorkflowVNextEventNodeExecutor { Task<JsonNode> ExecuteAsync(WorkflowVNextMafNodeInvocation invocation, CancellationToken cancellationToken); }
internal interface IWorkflowVNextHumanTaskNodeExecutor { ValueTask<WorkflowVNextHumanTaskNodeResult> ExecuteAsync(WorkflowVNextMafNodeInvocation invocation, CancellationToken cancellationToken); }
/// <summary>
/// The caller supplies providerEffectStarting as a parameterless callback for the executor to
/// invoke.
/// </summary>
internal interface IWorkflowVNextLlmNodeExecutor { Task<WorkflowVNextLlmNodeResult> ExecuteAsync(WorkflowVNextMafNodeInvocation invocation, Action providerEffectStarting, CancellationToken cancellationToken); }
