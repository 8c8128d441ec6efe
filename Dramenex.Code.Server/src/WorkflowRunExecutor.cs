/*
 * Runs a stored workflow run to completion in one call: ExecuteAsync loads the run and its
 * workflow document, walks the document's nodes in array order and hands each one to
 * ExecuteNodeAsync. ExecuteNodeAsync picks a handler by the node's kind and returns that handler's
 * JSON output. Outputs collect in a shared steps object, and named values in vars, which later
 * nodes read. Each node's state and output goes to its run-node row, so a re-executed run skips
 * nodes that already succeeded. Side-effecting kinds record action receipts keyed by run and node,
 * and the provider-call and machine-command paths keep their own durable markers, so a retry
 * either waits on the earlier effect or reports its outcome as unknown instead of issuing it
 * again. Sub-workflow nodes run a child run recursively through ExecuteAsync, custom events carry
 * a causation depth and type chain that limit cascades, and the final run state is saved together
 * with a workflow-run.updated event.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Contracts.Workflow;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;

namespace Dramenex.Code.Server;

/// <summary>Synchronous durable v0 runtime (sandboxed TS, events, native actions).</summary>
internal sealed class WorkflowRunExecutor
{
    private readonly IDbContextFactory<CellDbContext> contextFactory;
    private readonly WorkflowStateStore stateStore;
    private readonly DomainEventStore eventStore;
    private readonly DurableExecutionStore executionStore;
    private readonly SandboxedTypeScriptRuntime typeScriptRuntime;
    private readonly IWorkflowMcpInvoker mcpInvoker;
    private readonly IWorkflowSessionSpawner sessionSpawner;
    /// <summary>
    /// From here on the dependencies are optional and default to null; the paths that need one
    /// either choose a fallback or stop with an error code such as files_gateway_missing,
    /// provider_runtime_unavailable or workflow_machine_unavailable.
    /// </summary>
    private readonly IWorkflowMachineGateway? machineGateway;
    private readonly IWorkflowSideEffectInterceptor? sideEffectInterceptor;
    private readonly WorkflowCatalogStore? catalogStore;
    private readonly Dramenex.CodeAgent.Runtime.AdapterRegistry? adapterRegistry;
    private readonly System.Net.Http.IHttpClientFactory? httpClientFactory;
    private readonly BundledLocalDataStore? providerProfiles;
    private readonly Dramenex.Auth.IProviderApplicationGrantStore? providerApplicationGrants;
    private readonly InstalledLlmProviderRegistry? installedLlmProviders;
    private readonly IInstalledPackageDirectory? installedPackages;
    private readonly Dramenex.Extensions.Abstractions.Registry.IContributionRegistry<Dramenex.Extensions.Abstractions.Llm.IDramenexLlmProvider>? llmContributions;
    private readonly ContributionConfigurationService? contributionConfigurations;
    private readonly DaemonControlRouter? machineRouter;
    /// <summary>
    /// Highest causation depth an emitted custom event may reach. EmitAsync adds one to the
    /// incoming depth and suppresses the event when the sum exceeds this, so an incoming depth of 8
    /// already yields a suppression.
    /// </summary>
    public const int MaxCausationDepth = 8;
    /// <summary>
    /// Every event type emitted or registered here must start with this prefix, and other types are
    /// refused as reserved_event_type. CountRecentCustomEventsAsync counts only events that carry
    /// it.
    /// </summary>
    public const string CustomEventPrefix = "workflow.custom.";
    /// <summary>
    /// Agent store created once per executor in the constructor. Plain agent nodes execute against
    /// it and sub-workflow nodes register catalog workflows into it, so it is shared by every run
    /// this executor handles.
    /// </summary>
    private readonly Dramenex.Contracts.Workflow.WorkflowVNextAgentStore agentRuntime;

    /// <summary>
    /// Only the first seven dependencies are required. Each optional one defaults to null and is
    /// checked, or replaced by a fallback, where it is used.
    /// </summary>
    public WorkflowRunExecutor(IDbContextFactory<CellDbContext> contextFactory, WorkflowStateStore state, DomainEventStore events, DurableExecutionStore executions, SandboxedTypeScriptRuntime typescript, IWorkflowMcpInvoker mcp, IWorkflowSessionSpawner sessions, IWorkflowMachineGateway? gateway = null, IWorkflowSideEffectInterceptor? interceptor = null, WorkflowCatalogStore? catalog = null, Dramenex.CodeAgent.Runtime.AdapterRegistry? adapterRegistry = null, System.Net.Http.IHttpClientFactory? httpClientFactory = null, BundledLocalDataStore? providerProfiles = null, Dramenex.Auth.IProviderApplicationGrantStore? providerApplicationGrants = null, InstalledLlmProviderRegistry? installedLlmProviders = null, IInstalledPackageDirectory? installedPackages = null, Dramenex.Extensions.Abstractions.Registry.IContributionRegistry<Dramenex.Extensions.Abstractions.Llm.IDramenexLlmProvider>? llmContributions = null, ContributionConfigurationService? contributionConfigurations = null, DaemonControlRouter? machineRouter = null)
    {
        this.contextFactory = contextFactory;
        this.stateStore = state;
        this.eventStore = events;
        this.executionStore = executions;
        this.typeScriptRuntime = typescript;
        this.mcpInvoker = mcp;
        this.sessionSpawner = sessions;
        this.machineGateway = gateway;
        this.sideEffectInterceptor = interceptor;
        this.catalogStore = catalog;
        this.adapterRegistry = adapterRegistry;
        this.httpClientFactory = httpClientFactory;
        this.providerProfiles = providerProfiles;
        this.providerApplicationGrants = providerApplicationGrants;
        this.installedLlmProviders = installedLlmProviders;
        this.installedPackages = installedPackages;
        this.llmContributions = llmContributions;
        this.contributionConfigurations = contributionConfigurations;
        this.machineRouter = machineRouter;
        agentRuntime = WorkflowVNextAgents.CreateStore();
    }

    /// <summary>
    /// Executes one run synchronously and returns its snapshot. A run that already succeeded or was
    /// cancelled comes back unchanged. Any other state, failed included, is reset to running and
    /// executed again from the first node, and nodes that already succeeded with a stored output
    /// are replayed from their rows. Exceptions thrown while nodes run do not escape: they set the
    /// run's state and error code, which are then saved along with a completion event.
    /// </summary>
    public async Task<WorkflowRunSnapshot> ExecuteAsync(string accountId, string workspaceId, string slug, string runId, Dramenex.Auth.AuthorizedAccountContext? caller = null, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        // The run is matched on account, workspace, slug and id together, so a run id under
        // another slug or workspace is reported as not found.
        var row = await context.WorkflowRuns.SingleOrDefaultAsync(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.Slug == slug && row.Id == runId, cancellationToken) ?? throw new WorkflowNotFoundException();
        // SingleAsync throws when the workflow row is gone. This happens before the try block, so
        // such a run is not marked failed.
        var workflow = await context.Workflows.SingleAsync(item => item.AccountId == accountId && item.Id == row.WorkflowId, cancellationToken);
        using var document = System.Text.Json.JsonDocument.Parse(workflow.DocumentJson);
        // A run with no stored input executes with an empty object. Clone gives an element that
        // stays valid on its own, apart from the parsed document.
        JsonElement input = row.InputJson is null ? System.Text.Json.JsonDocument.Parse("{}").RootElement.Clone() : System.Text.Json.JsonDocument.Parse(row.InputJson).RootElement.Clone();
        // Input written by WrapSubWorkflowInput, or any object with payload and causation members,
        // is split so that nodes see only the payload. Any other input is used whole, with empty
        // causation.
        var (triggerPayload, causation) = SplitInput(input);
        var vars = new JsonObject();
        var steps = new JsonObject();
        // This check comes after parsing, so a finished run still needs a parsable document and
        // input. No node runs and nothing is saved for it.
        if (string.Equals(row.State, "succeeded", StringComparison.Ordinal) || string.Equals(row.State, "cancelled", StringComparison.Ordinal))
            return await MapAsync(context, row, cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        row.State = "running"; row.FinishedAt = null; row.ErrorCode = null; row.UpdatedAt = now;
        // The running state and cleared error are saved before any node executes, so readers see
        // the run as running while its nodes work.
        await context.SaveChangesAsync(cancellationToken);
        CellWorkflowRunNode? current = null;
        // The cancel route flags the stored run, so the flag is read there, not on the row loaded when the run began.
        Task<bool> CancelRequestedAsync() => context.WorkflowRuns.AnyAsync(item => item.AccountId == accountId && item.Id == row.Id && item.CancelRequested, cancellationToken);
        try
        {
            if (caller is null)
            {
                // Scheduled/automation runs have no caller principal; use the recorded run authority.
                if (!string.IsNullOrWhiteSpace(row.AuthContextJson))
                    caller = WorkflowAuthContext.Deserialize(row.AuthContextJson);
                else throw new WorkflowAuthorizationException("missing_execution_auth");
            }
            // The effective caller, whether passed in or restored from AuthContextJson, must
            // belong to the run's account. Otherwise the run fails with account_mismatch before
            // any node runs.
            if (!string.Equals(caller.AccountId, accountId, StringComparison.Ordinal)) throw new WorkflowAuthorizationException("account_mismatch");
            // Nodes execute strictly in the order of the document's nodes array, with no
            // branching. A missing nodes array, or a node without an id or kind, throws and fails
            // the run with execution_failed.
            foreach (var node in document.RootElement.GetProperty("nodes").EnumerateArray())
            {
                // Cancellation is checked before every node, both through the token and through
                // the stored CancelRequested flag. Either one ends the run as cancelled.
                cancellationToken.ThrowIfCancellationRequested();
                if (await CancelRequestedAsync()) throw new OperationCanceledException();
                var nodeId = node.GetProperty("id").GetString()!;
                var kind = node.GetProperty("kind").GetString()!;
                // Each document node must already have a run-node row. SingleAsync throws when
                // that row is missing or duplicated, which fails the run.
                current = await context.WorkflowRunNodes.SingleAsync(item => item.AccountId == accountId && item.RunId == row.Id && item.NodeId == nodeId, cancellationToken);
                // Resumption: a node that already succeeded with a stored output is not executed
                // again. Its output goes back into steps, so later nodes read the same data as in
                // the earlier attempt. A succeeded node without an output runs again.
                if (string.Equals(current.State, "succeeded", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(current.OutputJson)) { steps[nodeId] = JsonNode.Parse(current.OutputJson); continue; }
                // An agent row still marked as an in-flight or unknown provider call means a
                // request may have been sent without its result being recorded. The node is failed
                // with provider_outcome_unknown and the run stops, so re-executing the run keeps
                // stopping here instead of calling the provider a second time.
                if (kind == "agent" && current.ErrorCode is "provider_call_in_flight" or "provider_outcome_unknown")
                {
                    current.State = "failed";
                    current.ErrorCode = "provider_outcome_unknown";
                    current.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    await context.SaveChangesAsync(cancellationToken);
                    throw new WorkflowPayloadException("provider_outcome_unknown");
                }
                // The running state is only tracked here. It reaches the database with the next
                // SaveChangesAsync on this context, at the latest the one after the loop.
                current.State = "running"; current.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // vars and steps are shared by all nodes of this execution: handlers read earlier
                // outputs from steps, and SaveVariable writes into vars.
                var output = await ExecuteNodeAsync(context, workflow, row, node, kind, triggerPayload, causation, vars, steps, caller, cancellationToken);
                // The output is stored on the row and also parsed into steps under the node id, so
                // later nodes and LastValue see it.
                current.OutputJson = output.GetRawText(); current.State = "succeeded"; current.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                steps[nodeId] = JsonNode.Parse(output.GetRawText());
            }
            // A cancel request that arrives after the last node still ends the run as cancelled.
            // An OperationCanceledException from anywhere in the try block lands in the cancelled
            // branch rather than the failed one, including the one ThrowIfAgentFailed throws for a
            // cancelled agent outcome.
            if (await CancelRequestedAsync()) throw new OperationCanceledException();
            row.State = "succeeded"; row.FinishedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); row.UpdatedAt = row.FinishedAt.Value;
        }
        catch (OperationCanceledException) { row.State = "cancelled"; row.ErrorCode = "cancelled"; row.FinishedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); row.UpdatedAt = row.FinishedAt.Value; }
        catch (Exception ex)
        {
            // Every other exception fails the run. The error code comes from the typed exceptions'
            // Code, or from the message for WorkflowPayloadException, and anything else becomes
            // execution_failed. For example, a rejected filter throws WorkflowPayloadException
            // with filter_rejected, and the run ends with error code filter_rejected.
            row.State = "failed";
            row.ErrorCode = ex switch
            {
                WorkflowAuthorizationException authorization => authorization.Code,
                WorkflowStateQuotaException quota => quota.Code,
                Dramenex.Auth.ProviderCredentialLeaseException lease => lease.Code,
                WorkflowPayloadException => ex.Message,
                _ => "execution_failed",
            };
            row.FinishedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); row.UpdatedAt = row.FinishedAt.Value;
        }
        // The node that was running when the run stopped ends with the run's state and error.
        if (current is { State: "running" }) { current.State = row.State; current.ErrorCode = row.ErrorCode; current.UpdatedAt = row.UpdatedAt; }
        // When the run ends cancelled because the caller's token fired, that token is already
        // cancelled and would abort the final save. CancellationToken.None is used instead, so the
        // cancelled state and its event still reach the database.
        var persistenceToken = row.State == "cancelled" ? CancellationToken.None : cancellationToken;
        // The completion event is staged on this same context. The single SaveChangesAsync below
        // writes it together with the run row, the current node and any receipts added during the
        // loop.
        var completionEvent = await DomainEventStore.StageAsync(context, new DomainEventWrite(
            accountId,
            "workflow-run.updated",
            new DomainEventSubject("workflow-run", row.Id),
            "app.dramenex-workflow-designer",
            new { runId = row.Id, state = row.State, errorCode = row.ErrorCode },
            1), persistenceToken);
        await context.SaveChangesAsync(persistenceToken);
        // The snapshot is read after the save, so it reflects the stored final state of the run
        // and its nodes.
        return await MapAsync(context, row, persistenceToken);
    }

    /// <summary>
    /// Runs one node and returns its output. Before dispatching, it looks for an action receipt
    /// under the node's idempotency key, and a confirmed receipt's stored outcome is returned
    /// without doing any work. After a side-effecting kind succeeds, its receipt is added or
    /// confirmed on the run's context and saved by the caller's next SaveChangesAsync.
    /// </summary>
    private async Task<JsonElement> ExecuteNodeAsync(CellDbContext context, CellWorkflow workflow, CellWorkflowRun run, JsonElement node, string kind, JsonElement trigger, CausationState causation, JsonObject vars, JsonObject steps, Dramenex.Auth.AuthorizedAccountContext? caller, CancellationToken cancellationToken)
    {
        var nodeId = node.GetProperty("id").GetString()!;
        // The key is the run id, the literal segment :1:, then the node id; for example, run r7
        // and node send give r7:1:send. CommandAsync builds the same key, so both refer to one
        // receipt row.
        var idempotency = run.Id + ":1:" + nodeId;
        var replayed = await context.WorkflowActionReceipts.SingleOrDefaultAsync(row => row.AccountId == run.AccountId && row.IdempotencyKey == idempotency, cancellationToken);
        if (replayed is not null && string.Equals(replayed.Status, "confirmed", StringComparison.Ordinal)) return JsonDocument.Parse(replayed.OutcomeJson).RootElement.Clone();
        // Unknown kinds pass the trigger payload through unchanged as their output. Gate nodes
        // always fail the run with node_not_executable.
        var output = kind switch
        {
            "map" => MapNode(node, trigger, vars, steps),
            "filter" => await FilterNodeAsync(node, trigger, cancellationToken),
            "variable" => SaveVariable(node, trigger, vars, steps),
            "custom-code" => await CodeNodeAsync(node, trigger, vars, steps, cancellationToken),
            "initialize" => await InitializeAsync(workflow, node, cancellationToken),
            "mcp-action" => await McpAsync(run, node, trigger, cancellationToken),
            "dramenex-action" => await DramenexActionAsync(context, workflow, run, node, trigger, steps, caller, cancellationToken),
            "emit-event" => await EmitAsync(workflow, run, node, trigger, causation, steps, cancellationToken),
            "agent" => await AgentNodeAsync(context, workflow, run, node, trigger, caller, cancellationToken),
            "sub-workflow" => await SubWorkflowNodeAsync(context, workflow, run, node, trigger, causation, caller, cancellationToken),
            "gate" => throw new WorkflowPayloadException("node_not_executable"),
            _ => trigger,
        };
        // Only these kinds get a receipt. Map, filter, variable, custom-code, initialize and
        // unknown kinds are recorded only through their run-node rows.
        if (kind is "dramenex-action" or "mcp-action" or "emit-event" or "agent" or "sub-workflow")
        {
            // Re-read after the awaits so the idempotency row is applied to the context's current entity state.
            replayed = replayed ?? await context.WorkflowActionReceipts.SingleOrDefaultAsync(row => row.AccountId == run.AccountId && row.IdempotencyKey == idempotency, cancellationToken);
            // A new receipt uses the idempotency key itself as its provider key. It stores the
            // node's raw output as the outcome that the check above replays.
            if (replayed is null) context.WorkflowActionReceipts.Add(new CellWorkflowActionReceipt { AccountId = run.AccountId, IdempotencyKey = idempotency, RunId = run.Id, NodeId = nodeId, Action = kind, Status = "confirmed", ProviderKey = idempotency, OutcomeJson = output.GetRawText(), ConfirmedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            else { replayed.Status = "confirmed"; replayed.ProviderKey ??= idempotency; replayed.OutcomeJson = output.GetRawText(); replayed.ConfirmedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        }
        return output;
    }

    /// <summary>
    /// Builds the map node's output from the trigger payload only; vars and steps are not read.
    /// Kind property reads a path through WorkflowValues.ReadPath and kind constant returns
    /// map.value. A missing or any other kind returns a copy of the trigger.
    /// </summary>
    private static JsonElement MapNode(JsonElement node, JsonElement trigger, JsonObject vars, JsonObject steps)
    {
        var map = node.GetProperty("map");
        var kind = map.TryGetProperty("kind", out var value) ? value.GetString() : "identity";
        // A path that does not resolve yields JSON null rather than an error.
        if (kind == "property") { var path = map.GetProperty("property").GetString()!; return (WorkflowValues.ReadPath(trigger, path) ?? System.Text.Json.JsonDocument.Parse("null").RootElement).Clone(); }
        // A constant map without a value member also yields JSON null.
        if (kind == "constant") return map.TryGetProperty("value", out var constant) ? constant.Clone() : System.Text.Json.JsonDocument.Parse("null").RootElement.Clone();
        return trigger.Clone();
    }

    /// <summary>
    /// A filter that evaluates false does not skip the node or the rest of the workflow. It throws,
    /// so the whole run ends failed with filter_rejected. A passing filter outputs the trigger
    /// unchanged.
    /// </summary>
    private async Task<JsonElement> FilterNodeAsync(JsonElement node, JsonElement trigger, CancellationToken cancellationToken)
    {
        var filter = node.GetProperty("filter");
        if (!await typeScriptRuntime.EvaluateFilterAsync(filter, trigger, cancellationToken)) throw new WorkflowPayloadException("filter_rejected");
        return trigger.Clone();
    }

    /// <summary>
    /// Stores the newest step output, or the trigger when no node has produced output yet, in vars
    /// under the node's variable name, and returns that value as its own output. For example, after
    /// steps {a:{x:1}, b:5}, a variable node named total stores 5.
    /// </summary>
    private static JsonElement SaveVariable(JsonElement node, JsonElement trigger, JsonObject vars, JsonObject steps)
    {
        var name = node.GetProperty("variable").GetString()!;
        var output = trigger;
        if (steps.Count > 0)
        {
            // Last() follows insertion order, which is node order in the document. Unlike
            // LastValue, this does not skip an initialize node's namespace output, and a null step
            // output leaves the trigger in place.
            var last = steps.Last().Value;
            if (last is not null) using (var document = System.Text.Json.JsonDocument.Parse(last.ToJsonString())) output = document.RootElement.Clone();
        }
        vars[name] = JsonNode.Parse(output.GetRawText());
        return output;
    }

    /// <summary>
    /// Runs the node's TypeScript in the sandboxed runtime with one JSON input object. Item and
    /// trigger both hold the trigger payload, items wraps it in a one-element array, and vars and
    /// steps are copies of the shared objects.
    /// </summary>
    private async Task<JsonElement> CodeNodeAsync(JsonElement node, JsonElement trigger, JsonObject vars, JsonObject steps, CancellationToken cancellationToken)
    {
        var code = node.GetProperty("code").GetString()!;
        // Each member gets its own parsed or cloned node because a System.Text.Json JsonNode can
        // belong to only one parent. Reusing one node, or attaching vars directly, would throw,
        // and the copies also keep the script's view apart from the shared objects.
        var inputs = new JsonObject { ["item"] = JsonNode.Parse(trigger.GetRawText()), ["items"] = new JsonArray(JsonNode.Parse(trigger.GetRawText())), ["trigger"] = JsonNode.Parse(trigger.GetRawText()), ["vars"] = vars.DeepClone(), ["steps"] = steps.DeepClone() };
        using var document = System.Text.Json.JsonDocument.Parse(inputs.ToJsonString());
        var result = await typeScriptRuntime.ExecuteAsync(new SandboxedTypeScript.Request(code, document.RootElement, false, 500), cancellationToken);
        // A failed sandbox result fails the run with the runtime's code, or with sandbox_failed
        // when the runtime gives none. A successful result with no value outputs JSON null.
        if (!result.Ok) throw new WorkflowPayloadException(result.Code ?? "sandbox_failed");
        return result.Value ?? System.Text.Json.JsonDocument.Parse("null").RootElement.Clone();
    }

    /// <summary>
    /// Initializes the workflow's state namespace from the node's stateSchema, using its version
    /// member or 1 when absent, and outputs the namespace id and schema version. LastValue
    /// recognizes this output by its namespaceId member and skips it.
    /// </summary>
    private async Task<JsonElement> InitializeAsync(CellWorkflow workflow, JsonElement node, CancellationToken cancellationToken)
    {
        var schema = node.GetProperty("stateSchema");
        var version = schema.TryGetProperty("version", out var value) ? value.GetInt32() : 1;
        var ns = await stateStore.InitializeAsync(workflow.AccountId, workflow.WorkspaceId, workflow.Id, version, schema, cancellationToken);
        return System.Text.Json.JsonDocument.Parse($"{{\"namespaceId\":\"{ns.Id}\",\"schemaVersion\":{ns.SchemaVersion}}}").RootElement.Clone();
    }

    /// <summary>
    /// Calls the named MCP tool for the run's account with the trigger payload as its input.
    /// Outputs of earlier steps are not passed.
    /// </summary>
    private async Task<JsonElement> McpAsync(CellWorkflowRun run, JsonElement node, JsonElement trigger, CancellationToken cancellationToken)
    {
        var tool = node.GetProperty("tool").GetString()!;
        return (await mcpInvoker.InvokeAsync(run.AccountId, tool, trigger, cancellationToken)).Clone();
    }

    private async Task<JsonElement> DramenexActionAsync(CellDbContext context, CellWorkflow workflow, CellWorkflowRun run, JsonElement node, JsonElement trigger, JsonObject steps, Dramenex.Auth.AuthorizedAccountContext? caller, CancellationToken cancellationToken)
    {
        // Action names are normalized first, so underscore spellings and aliases such as command
        // or filesystem reach the same handler. A missing or unlisted action fails the run with
        // unknown_dramenex_action.
        var action = NormalizeAction(ReadString(node, "action"));
        return action switch
        {
            "notify" => await NotifyAsync(workflow, run, node, cancellationToken),
            "spawn-session" => await SpawnAsync(workflow, node, caller, cancellationToken),
            "run-command" => await CommandAsync(workflow, run, node, caller, cancellationToken),
            "files" => await FilesAsync(workflow, node, caller, cancellationToken),
            "save-state" => await SaveStateAsync(workflow, node, trigger, steps, cancellationToken),
            "read-state" => await ReadStateAsync(workflow, node, cancellationToken),
            "query-state" => await QueryStateAsync(workflow, cancellationToken),
            _ => throw new WorkflowPayloadException("unknown_dramenex_action"),
        };
    }

    /// <summary>
    /// Sends a notification with the node's message, which defaults to notification. The machine
    /// gateway handles it when one is configured; otherwise a workflow.notification domain event is
    /// appended, and its id and cursor are returned.
    /// </summary>
    private async Task<JsonElement> NotifyAsync(CellWorkflow workflow, CellWorkflowRun run, JsonElement node, CancellationToken cancellationToken)
    {
        // Any node that merely has a secret or token member is refused, whatever its value, before
        // anything is sent.
        if (node.TryGetProperty("secret", out _) || node.TryGetProperty("token", out _)) throw new WorkflowPayloadException("secret_in_notification");
        var message = node.TryGetProperty("message", out var value) ? value.GetString() : "notification";
        if (machineGateway is not null) return await machineGateway.NotifyAsync(new WorkflowNotifyRequest(workflow.AccountId, workflow.Id, run.Id, message ?? "notification"), cancellationToken);
        var envelope = await eventStore.AppendAsync(new DomainEventWrite(workflow.AccountId, "workflow.notification", new DomainEventSubject("workflow-run", run.Id), "workflow:" + workflow.Slug + ":" + run.Id, new { workflowId = workflow.Id, runId = run.Id, message }), cancellationToken);
        return System.Text.Json.JsonDocument.Parse($"{{\"notified\":true,\"eventId\":\"{envelope.EventId}\",\"cursor\":{envelope.Cursor}}}").RootElement.Clone();
    }

    /// <summary>
    /// Resolves the project and target, checks the caller's rights on both, then asks the session
    /// spawner for a session. It outputs the session id along with the resolved project and target.
    /// </summary>
    private async Task<JsonElement> SpawnAsync(CellWorkflow workflow, JsonElement node, Dramenex.Auth.AuthorizedAccountContext? caller, CancellationToken cancellationToken)
    {
        // projectId wins over project, and the workflow's own project is the fallback. The target
        // has no fallback, so a node without targetId and machine fails with
        // missing_enumerated_resource.
        var projectId = ReadString(node, "projectId") ?? ReadString(node, "project") ?? workflow.ProjectId;
        var targetId = ReadString(node, "targetId") ?? ReadString(node, "machine");
        if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(targetId)) throw new WorkflowAuthorizationException("missing_enumerated_resource");
        // With no caller, the permission and resource demands are skipped. On the ExecuteAsync
        // path a caller is always present by the time nodes run, because that method reads
        // caller.AccountId first.
        if (caller is not null)
        {
            caller.Demand("sessions.execute");
            caller.DemandResource(Dramenex.Auth.AuthorizationResource.ForProject(workflow.AccountId, projectId));
            caller.DemandResource(Dramenex.Auth.AuthorizationResource.ForTarget(workflow.AccountId, targetId));
        }
        var spawn = await sessionSpawner.SpawnAsync(workflow.AccountId, projectId, targetId, cancellationToken);
        return System.Text.Json.JsonDocument.Parse($"{{\"sessionId\":\"{spawn.SessionId}\",\"projectId\":\"{projectId}\",\"targetId\":\"{targetId}\"}}").RootElement.Clone();
    }

    /// <summary>
    /// Agent nodes take one of two paths. If the node has any of providerAccountId, providerAccount
    /// or provider, even an empty one, it becomes a direct synchronous model call through
    /// InvokeWorkflowProviderAsync. Otherwise the agent runtime evaluates the node against the
    /// account's enumerated resources, and on success a session is spawned through SpawnAsync, so
    /// such a node also needs a target.
    /// </summary>
    private async Task<JsonElement> AgentNodeAsync(CellDbContext context, CellWorkflow workflow, CellWorkflowRun run, JsonElement node, JsonElement trigger, Dramenex.Auth.AuthorizedAccountContext? caller, CancellationToken cancellationToken)
    {
        var providerAccountId = WorkflowVNextAgents.StringProp(node, "providerAccountId") ?? WorkflowVNextAgents.StringProp(node, "providerAccount") ?? WorkflowVNextAgents.StringProp(node, "provider");
        // Presence is checked separately from the value. A provider member that is present but
        // blank fails with provider_account_required instead of falling through to the session
        // path.
        if (node.TryGetProperty("providerAccountId", out _) || node.TryGetProperty("providerAccount", out _) || node.TryGetProperty("provider", out _))
        {
            if (string.IsNullOrWhiteSpace(providerAccountId)) throw new WorkflowPayloadException("provider_account_required");
            return await InvokeWorkflowProviderAsync(context, workflow, run, node, trigger, caller, providerAccountId, cancellationToken);
        }
        var authority = await EnumeratedAuthorityAsync(context, workflow.AccountId, cancellationToken);
        var nodeId = node.GetProperty("id").GetString()!;
        // Unlike the sub-workflow request, this one passes null where that one passes the workflow
        // id, slug and causation.
        var result = WorkflowVNextAgents.Execute(node, new AgentExecuteRequest(workflow.AccountId, authority, workflow.WorkspaceId, workflow.ProjectId, run.Id, nodeId, null, null, null, caller?.ApplicationProfile, null, trigger, null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), agentRuntime);
        ThrowIfAgentFailed(result);
        // The spawn runs only after the agent result is accepted. Its fields come first in the
        // output and take the place of the result's own session id.
        var spawn = await SpawnAsync(workflow, node, caller, cancellationToken);
        return AgentNodeOutput(result, spawn);
    }

    /// <summary>
    /// Makes one synchronous model call for an agent node, guarded so that a call whose outcome was
    /// not recorded is not made again. All checks run before any durable change: the caller must be
    /// this account's workflow-runtime principal, completion must be sync, and the node must
    /// validate. The prompt and sanitized input must each fit in 32,000 characters, the model must
    /// be set and listed by the provider profile, and the application must hold a lease grant. The
    /// node row is then claimed and the call made.
    /// </summary>
    private async Task<JsonElement> InvokeWorkflowProviderAsync(CellDbContext context, CellWorkflow workflow, CellWorkflowRun run, JsonElement node, JsonElement trigger, Dramenex.Auth.AuthorizedAccountContext? caller, string providerAccountId, CancellationToken cancellationToken)
    {
        if (caller is null || !caller.IsWorkflow || !string.Equals(caller.ApplicationId, "app.dramenex-workflow-runtime", StringComparison.Ordinal) || !string.Equals(caller.AccountId, workflow.AccountId, StringComparison.Ordinal))
            throw new WorkflowAuthorizationException("workflow_principal_required");
        caller.Demand("sessions.execute");
        if (WorkflowVNextAgents.ResolveCompletion(node) != "sync")
            throw new WorkflowPayloadException("provider_async_unsupported");
        var diagnostics = new List<WorkflowDiagnostic>();
        // Validation reports diagnostics against a fixed /nodes/0 path, and only the first
        // diagnostic's code becomes the failure.
        WorkflowVNextAgents.ValidateNode(node, "/nodes/0", diagnostics);
        if (diagnostics.Count != 0) throw new WorkflowPayloadException(diagnostics[0].Code);
        var prompt = WorkflowVNextAgents.StringProp(node, "prompt");
        if (string.IsNullOrWhiteSpace(prompt) || prompt.Length > 32_000) throw new WorkflowPayloadException("invalid_provider_prompt");
        // Only the output of BuildProviderInput is sent to the provider, not the raw trigger. Its
        // serialized length is what the 32,000-character limit checks.
        using var sanitized = WorkflowVNextAgents.BuildProviderInput(node, trigger);
        var providerInput = sanitized.RootElement.GetRawText();
        if (providerInput.Length > 32_000) throw new WorkflowPayloadException("provider_input_too_large");
        var model = WorkflowVNextAgents.StringProp(node, "model");
        if (string.IsNullOrWhiteSpace(model) || model.Length > 300) throw new WorkflowPayloadException("provider_model_required");
        if (providerProfiles is null || providerApplicationGrants is null || adapterRegistry is null || httpClientFactory is null) throw new WorkflowPayloadException("provider_runtime_unavailable");
        // An application_not_granted lease error is rethrown as an authorization error, so the
        // run's error code stays application_not_granted. Other lease errors keep their own code
        // through ExecuteAsync's mapping.
        try { await providerApplicationGrants.EnsureApplicationMayLeaseAsync(workflow.AccountId, providerAccountId, "app.dramenex-workflow-runtime", cancellationToken); }
        catch (Dramenex.Auth.ProviderCredentialLeaseException exception) when (exception.Code == "application_not_granted") { throw new WorkflowAuthorizationException("application_not_granted"); }
        var profile = providerProfiles.GetLlmCredentialProfile(workflow.AccountId, providerAccountId) ?? throw new WorkflowPayloadException("provider_not_found");
        // The profile must match the requested id exactly, have no machine id and not be a managed
        // provider. Failing any of these gives provider_not_available_to_workflow_runtime.
        if (!string.Equals(profile.Id, providerAccountId, StringComparison.Ordinal) || !string.IsNullOrWhiteSpace(profile.MachineId) || ManagedCliProxyAccountService.IsManagedProvider(profile.Provider))
            throw new WorkflowAuthorizationException("provider_not_available_to_workflow_runtime");
        // An empty model list rejects every model, and the match is ordinal, so the case must
        // agree.
        if (profile.Models.Count == 0 || !profile.Models.Contains(model, StringComparer.Ordinal)) throw new WorkflowPayloadException("provider_model_not_available");
        var nodeId = node.GetProperty("id").GetString()!;
        // This tracking query returns the same entity instance as ExecuteAsync's current, because
        // EF Core keeps one tracked object per key in a context. The state changes made here are
        // therefore what ExecuteAsync sees afterward.
        var persisted = await context.WorkflowRunNodes.SingleAsync(item => item.AccountId == workflow.AccountId && item.RunId == run.Id && item.NodeId == nodeId, cancellationToken);
        // A row already marked in flight or unknown is refused before anything is sent.
        if (persisted.ErrorCode is "provider_call_in_flight" or "provider_outcome_unknown") throw new WorkflowPayloadException("provider_outcome_unknown");
        // The node's timeout is clamped to between 1 ms and 300,000 ms (five minutes). It applies
        // only to the provider request, through the linked source, and the outer token can still
        // cancel sooner.
        var timeout = Math.Clamp(WorkflowVNextAgents.ResolveTimeoutMs(node), 1, 300000);
        using var effectCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        effectCancellation.CancelAfter(timeout);
        // The invocation id is the run id, the node id and the literal 1, for example r7:ask:1.
        var invocationId = run.Id + ":" + nodeId + ":1";
        var executionContext = Dramenex.Extensions.Abstractions.Context.ExtensionExecutionContext.FromHost(workflow.AccountId, "app.dramenex-workflow-runtime", "workflow", caller.PrincipalId, "workflow-run:" + run.Id, invocationId, "workflow-provider-call", null, "host");
        var configurationProfile = new BundledLocalDataStore.ProviderCredentialProfile(profile.Id, profile.Provider, profile.Adapter, profile.SecretScope, profile.Secrets, profile.MachineId);
        // When the resolver finds an installed contribution, its configuration overrides the
        // profile's adapter and secrets below. A credential binding is created only when that
        // configuration has a row id and a positive revision.
        var resolvedConfiguration = await InstalledWasmContributionConfigurationResolver.ResolveAsync(caller, configurationProfile, installedLlmProviders, installedPackages, llmContributions, contributionConfigurations, cancellationToken).ConfigureAwait(false);
        var nativeCredentialBinding = resolvedConfiguration is { RowId: not null, Revision: > 0 }
            ? new Dramenex.Extensions.Abstractions.Context.NativeServiceCredentialBinding(profile.SecretScope, resolvedConfiguration.RowId, resolvedConfiguration.Revision)
            : null;
        var factoryProfile = new Dramenex.CodeAgent.Runtime.ChatClientFactory.Profile(
            profile.Provider,
            resolvedConfiguration?.ImplementationId ?? InstalledWasmContributionConfigurationResolver.ResolveUnconfiguredAdapter(adapterRegistry, profile.Provider, profile.Adapter),
            resolvedConfiguration?.Secrets ?? profile.Secrets,
            model,
            profile.SecretScope,
            resolvedConfiguration?.ContributionId,
            workflow.AccountId,
            "app.dramenex-workflow-runtime",
            "workflow",
            caller.PrincipalId,
            resolvedConfiguration?.Values is null ? null : System.Text.Json.JsonSerializer.SerializeToElement(resolvedConfiguration.Values),
            resolvedConfiguration?.SecretSlotNames,
            nativeCredentialBinding);
        // The client is created before the claim. If building it fails, the node is left unclaimed
        // and a later execution can try again.
        using var client = adapterRegistry.CreateChatClient(factoryProfile, httpClientFactory, executionContext, null);
        var markerAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The claim is a single conditional UPDATE. It matches only a row that is not succeeded
        // and not already marked in flight or unknown, and it sets the in-flight marker. If two
        // executions race, the update that lands first changes the row; the other finds the
        // marker, affects no row and fails with provider_outcome_unknown.
        var claimed = await context.WorkflowRunNodes
            .Where(item => item.AccountId == workflow.AccountId && item.RunId == run.Id && item.NodeId == nodeId && item.ErrorCode != "provider_call_in_flight" && item.ErrorCode != "provider_outcome_unknown" && item.State != "succeeded")
            .ExecuteUpdateAsync(setters => setters.SetProperty(item => item.State, "running").SetProperty(item => item.ErrorCode, "provider_call_in_flight").SetProperty(item => item.UpdatedAt, markerAt), cancellationToken);
        if (claimed != 1) throw new WorkflowPayloadException("provider_outcome_unknown");
        // ExecuteUpdateAsync writes straight to the database and bypasses the change tracker. The
        // tracked row is therefore given the same values, so it agrees with the stored marker
        // before the catch blocks below change it.
        persisted.State = "running"; persisted.ErrorCode = "provider_call_in_flight"; persisted.UpdatedAt = markerAt;
        await context.SaveChangesAsync(cancellationToken);
        try
        {
            // The grant is checked again after the claim, right before the request is sent, and
            // the check runs with CancellationToken.None. A grant revoked in between ends the node
            // failed with application_not_granted rather than as an unknown outcome.
            try { await providerApplicationGrants.EnsureApplicationMayLeaseAsync(workflow.AccountId, providerAccountId, "app.dramenex-workflow-runtime", CancellationToken.None); }
            catch (Dramenex.Auth.ProviderCredentialLeaseException exception) when (exception.Code == "application_not_granted") { throw new WorkflowAuthorizationException("application_not_granted"); }
            // Two user messages are sent, the node prompt and then the sanitized input, with no
            // tools and at most 2,048 output tokens. The linked token enforces the node timeout.
            var response = await client.GetResponseAsync(
            [
                new ChatMessage(ChatRole.User, prompt),
                new ChatMessage(ChatRole.User, "Workflow input, with sensitive fields removed:\n" + providerInput),
            ], new ChatOptions { ModelId = model, MaxOutputTokens = 2_048, Tools = [] }, effectCancellation.Token);
            // Only the text contents of the response messages are kept. They are joined in order
            // and cut to the first 64,000 characters.
            var text = string.Concat(response.Messages.SelectMany(message => message.Contents.OfType<TextContent>()).Select(content => content.Text));
            if (text.Length > 64_000) text = text[..64_000];
            var output = WorkflowVNextAgents.SnapshotObject(writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("status", "succeeded");
                writer.WriteString("completion", "sync");
                writer.WriteString("providerAccountId", providerAccountId);
                writer.WriteString("model", model);
                writer.WriteString("text", text);
                writer.WriteEndObject();
            });
            // Success clears the in-flight marker, so a re-executed run replays this output at the
            // node instead of refusing it.
            persisted.OutputJson = output.GetRawText(); persisted.State = "succeeded"; persisted.ErrorCode = null; persisted.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await context.SaveChangesAsync(cancellationToken);
            return output;
        }
        catch (WorkflowAuthorizationException authorization)
        {
            // Authorization failures record their own code instead of the unknown marker, so the
            // node is not blocked for later attempts. These saves use CancellationToken.None, so
            // the final node state is written even while the run is being cancelled.
            persisted.State = "failed"; persisted.ErrorCode = authorization.Code; persisted.OutputJson = null; persisted.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await context.SaveChangesAsync(CancellationToken.None);
            throw;
        }
        catch (OperationCanceledException)
        {
            // Any cancellation after the claim means the request may or may not have reached the
            // provider, so the node is marked provider_outcome_unknown. If the outer token fired,
            // the cancellation is rethrown and the run ends cancelled; otherwise only the node
            // timeout fired, and the run fails.
            persisted.State = "failed"; persisted.ErrorCode = "provider_outcome_unknown"; persisted.OutputJson = null; persisted.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await context.SaveChangesAsync(CancellationToken.None);
            if (cancellationToken.IsCancellationRequested) throw;
            throw new WorkflowPayloadException("provider_outcome_unknown");
        }
        catch (Exception)
        {
            // Any other failure is handled the same way because a request may have been sent.
            // ExecuteAsync's check then refuses this node on every later execution of the run.
            persisted.State = "failed"; persisted.ErrorCode = "provider_outcome_unknown"; persisted.OutputJson = null; persisted.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await context.SaveChangesAsync(CancellationToken.None);
            throw new WorkflowPayloadException("provider_outcome_unknown");
        }
    }

    /// <summary>
    /// Runs a sub-workflow node. Catalog workflows matching the target are registered with the
    /// agent runtime, and the runtime resolves and authorizes the call with a causation chain. When
    /// a catalog store and a child id are available, the child run is started and executed to
    /// completion inside this call.
    /// </summary>
    private async Task<JsonElement> SubWorkflowNodeAsync(CellDbContext context, CellWorkflow workflow, CellWorkflowRun run, JsonElement node, JsonElement trigger, CausationState causation, Dramenex.Auth.AuthorizedAccountContext? caller, CancellationToken cancellationToken)
    {
        // Hydrate catalog targets before the engine resolves the sub-workflow target.
        await HydrateCatalogTargetsAsync(context, node, cancellationToken);
        var authority = await EnumeratedAuthorityAsync(context, workflow.AccountId, cancellationToken);
        var chain = new List<string>();
        // The chain starts with this workflow's id and slug, followed by the event types that
        // caused this run.
        if (!string.IsNullOrWhiteSpace(workflow.Id)) chain.Add(workflow.Id);
        if (!string.IsNullOrWhiteSpace(workflow.Slug)) chain.Add(workflow.Slug);
        chain.AddRange(causation.Types);
        var nodeId = node.GetProperty("id").GetString()!;
        var result = agentRuntime.InvokeSubWorkflow(node, new AgentExecuteRequest(workflow.AccountId, authority, workflow.WorkspaceId, workflow.ProjectId, run.Id, nodeId, workflow.Id, workflow.Slug, null, caller?.ApplicationProfile, null, trigger, new AgentCausation(run.Id, nodeId, workflow.Id, workflow.Slug, causation.Depth, chain, causation.EventId), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        ThrowIfAgentFailed(result);
        // A child workflow runs as its own durable workflow run.
        var childNodeId = WorkflowVNextAgents.StringProp(node, "subWorkflow") ?? WorkflowVNextAgents.StringProp(node, "instanceId") ?? WorkflowVNextAgents.StringProp(node, "versionId") ?? result.InstanceId ?? result.VersionId;
        // Without a catalog store or a resolvable child id, the node returns only the runtime's
        // result, and no child run is created.
        if (catalogStore is null || string.IsNullOrWhiteSpace(childNodeId)) return AgentNodeOutput(result);
        // The child's input is the parent's trigger payload wrapped with the causation the runtime
        // returned, in the shape that SplitInput reads back.
        var childInput = WrapSubWorkflowInput(trigger, result);
        var started = await catalogStore.StartRunAsync(workflow.AccountId, workflow.WorkspaceId, childNodeId, childInput, cancellationToken);
        // ExecuteAsync is called recursively with the same caller and token, and childNodeId is
        // passed as the slug it looks the child run up by. The child uses its own context and its
        // own run and node rows while the parent waits.
        var final = await ExecuteAsync(workflow.AccountId, workflow.WorkspaceId, childNodeId, started.Id, caller, cancellationToken);
        // A child that does not succeed fails this node with the child's error code, or with
        // subworkflow_failed when there is none. A cancelled child therefore fails the parent with
        // code cancelled rather than cancelling it.
        if (!string.Equals(final.State, "succeeded", StringComparison.Ordinal)) throw new WorkflowPayloadException(final.ErrorCode ?? "subworkflow_failed");
        return AgentNodeOutput(result, childRunId: final.Id);
    }

    /// <summary>Hydrates matching catalog rows into the agent runtime's version registry.</summary>
    private async Task HydrateCatalogTargetsAsync(CellDbContext context, JsonElement node, CancellationToken cancellationToken)
    {
        // SubWorkflowNodeAsync reads the same three members, in the same order, to pick the child
        // id.
        var target = WorkflowVNextAgents.StringProp(node, "subWorkflow") ?? WorkflowVNextAgents.StringProp(node, "instanceId") ?? WorkflowVNextAgents.StringProp(node, "versionId");
        if (string.IsNullOrWhiteSpace(target)) return;
        // Rows match when either their slug or their id equals the target. Each is registered
        // under both its slug and its id, so the runtime can resolve either form.
        var candidates = await context.Workflows.AsNoTracking().Where(row => row.Slug == target || row.Id == target).ToListAsync(cancellationToken);
        foreach (var row in candidates)
        {
            using var document = JsonDocument.Parse(row.DocumentJson);
            agentRuntime.RegisterVersion(row.Slug, row.AccountId, row.WorkspaceId, document.RootElement, null, null, row.ProjectId);
            agentRuntime.RegisterVersion(row.Id, row.AccountId, row.WorkspaceId, document.RootElement, null, null, row.ProjectId);
        }
    }

    /// <summary>
    /// Builds the set of resources the agent runtime may accept: every project, workspace and
    /// execution environment of the account, plus each workspace's project and each environment's
    /// machine id. Both environment ids and machine ids are added under the target kind.
    /// </summary>
    private static async Task<InMemoryWorkflowVNextInputAuthority> EnumeratedAuthorityAsync(CellDbContext context, string accountId, CancellationToken cancellationToken)
    {
        var authority = new InMemoryWorkflowVNextInputAuthority();
        foreach (var id in await context.Projects.AsNoTracking().Where(row => row.AccountId == accountId).Select(row => row.Id).ToListAsync(cancellationToken))
            authority.Add("project", id, accountId);
        foreach (var row in await context.Workspaces.AsNoTracking().Where(row => row.AccountId == accountId).Select(row => new { row.Id, row.ProjectId }).ToListAsync(cancellationToken))
        {
            authority.Add("workspace", row.Id, accountId);
            if (!string.IsNullOrWhiteSpace(row.ProjectId)) authority.Add("project", row.ProjectId, accountId);
        }
        foreach (var row in await context.ExecutionEnvironments.AsNoTracking().Where(row => row.AccountId == accountId).Select(row => new { row.Id, row.MachineId }).ToListAsync(cancellationToken))
        {
            authority.Add("target", row.Id, accountId);
            if (!string.IsNullOrWhiteSpace(row.MachineId)) authority.Add("target", row.MachineId, accountId);
        }
        return authority;
    }

    /// <summary>
    /// Maps an agent result to the run's outcome, checked in this order. A non-executable node
    /// fails as a payload error, denied fails as an authorization error, cancelled ends the run as
    /// cancelled, and any other outcome except success fails as a payload error. The reason is used
    /// as the error code when present.
    /// </summary>
    private static void ThrowIfAgentFailed(AgentExecutionResult result)
    {
        if (!result.Executable) throw new WorkflowPayloadException(result.Reason ?? "node_not_executable");
        if (result.Outcome == "denied") throw new WorkflowAuthorizationException(result.Reason ?? "denied");
        if (result.Outcome == "cancelled") throw new OperationCanceledException();
        if (result.Outcome != "success") throw new WorkflowPayloadException(result.Reason ?? result.Outcome);
    }

    /// <summary>
    /// Builds the child run's input from the payload and the runtime's causation. Depth defaults to
    /// 1, the event id prefers parentRunId over eventId, and the path array supplies the types. For
    /// causation {depth:3, parentRunId:r7, path:[a,b]}, the child input is {payload,
    /// causation:{depth:3, eventId:r7, types:[a,b], path:[a,b]}}.
    /// </summary>
    private static JsonElement WrapSubWorkflowInput(JsonElement payload, AgentExecutionResult result)
    {
        var depth = 1; string? eventId = null; var types = new List<string>();
        if (result.Causation is { } causation)
        {
            if (causation.TryGetProperty("depth", out var d) && d.TryGetInt32(out var value)) depth = value;
            eventId = WorkflowVNextAgents.StringProp(causation, "parentRunId") ?? WorkflowVNextAgents.StringProp(causation, "eventId");
            if (causation.TryGetProperty("path", out var path) && path.ValueKind == JsonValueKind.Array)
                foreach (var item in path.EnumerateArray()) if (item.GetString() is { } text) types.Add(text);
        }
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WritePropertyName("payload"); payload.WriteTo(writer);
            writer.WriteStartObject("causation");
            writer.WriteNumber("depth", depth);
            if (eventId is not null) writer.WriteString("eventId", eventId);
            writer.WriteStartArray("types"); foreach (var type in types) writer.WriteStringValue(type); writer.WriteEndArray();
            // The same list is written under both types and path; SplitInput reads only types.
            writer.WriteStartArray("path"); foreach (var type in types) writer.WriteStringValue(type); writer.WriteEndArray();
            writer.WriteEndObject();
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Builds the output of an agent or sub-workflow node. When a spawn object is given, its
    /// members are copied first and the result's session id is left out; otherwise the result's
    /// session id is written if present. A childRunId argument takes precedence over the result's
    /// own.
    /// </summary>
    private static JsonElement AgentNodeOutput(AgentExecutionResult result, JsonElement? spawn = null, string? childRunId = null) => WorkflowVNextAgents.SnapshotObject(writer =>
    {
        writer.WriteStartObject();
        if (spawn is { ValueKind: JsonValueKind.Object } child) foreach (var property in child.EnumerateObject()) { writer.WritePropertyName(property.Name); property.Value.WriteTo(writer); }
        else if (result.SessionId is not null) writer.WriteString("sessionId", result.SessionId);
        if (result.HandleId is not null) writer.WriteString("handleId", result.HandleId);
        writer.WriteString("status", result.Status);
        writer.WriteString("completion", result.Completion);
        var resolvedChildRunId = childRunId ?? result.ChildRunId;
        if (resolvedChildRunId is not null) writer.WriteString("childRunId", resolvedChildRunId);
        if (result.InputSnapshot is { } input) { writer.WritePropertyName("inputSnapshot"); input.WriteTo(writer); }
        if (result.AuthoritySnapshot is { } authority) { writer.WritePropertyName("authoritySnapshot"); authority.WriteTo(writer); }
        writer.WriteEndObject();
    });

    /// <summary>
    /// Dispatches a command to the machine behind an execution environment and waits for it to
    /// finish. The receipt under the node's idempotency key makes the dispatch resumable: if an
    /// earlier attempt already dispatched an execution, this waits on that one instead of
    /// submitting again.
    /// </summary>
    private async Task<JsonElement> CommandAsync(CellWorkflow workflow, CellWorkflowRun run, JsonElement node, Dramenex.Auth.AuthorizedAccountContext? caller, CancellationToken cancellationToken)
    {
        var targetId = ReadString(node, "targetId") ?? ReadString(node, "machine");
        // When argv is an array, its items are the command words; any other shape falls back to a
        // single command string.
        var argv = node.TryGetProperty("argv", out var values) ? values : default;
        if (string.IsNullOrWhiteSpace(targetId)) throw new WorkflowAuthorizationException("missing_enumerated_resource");
        if (argv.ValueKind != JsonValueKind.Array)
        {
            var single = ReadString(node, "command");
            if (string.IsNullOrWhiteSpace(single)) throw new WorkflowAuthorizationException("missing_enumerated_resource");
            argv = System.Text.Json.JsonSerializer.SerializeToElement(new[] { single });
        }
        if (caller is not null)
        {
            caller.Demand("machine.terminal.use");
            caller.DemandResource(Dramenex.Auth.AuthorizationResource.ForTarget(workflow.AccountId, targetId));
        }
        // The words are joined with single spaces, so argv [git, status] becomes the command git
        // status. The idempotency key matches the one ExecuteNodeAsync uses.
        var command = string.Join(' ', argv.EnumerateArray().Select(item => item.GetString())); var idempotency = run.Id + ":1:" + node.GetProperty("id").GetString();
        await using (var receiptsContext = await contextFactory.CreateDbContextAsync(cancellationToken))
        {
            var receipt = await receiptsContext.WorkflowActionReceipts.SingleOrDefaultAsync(row => row.AccountId == run.AccountId && row.IdempotencyKey == idempotency, cancellationToken);
            // Only a receipt in the dispatched or pending state with a non-blank provider key is
            // resumed. A receipt in another state, such as outcome_unknown, goes on to a new
            // submit with the same idempotency key.
            if (receipt is not null && receipt.Status is "dispatched" or "pending" && receipt.ProviderKey is { } existingExecutionId && !string.IsNullOrWhiteSpace(existingExecutionId))
            { return await WaitForCommandAsync(run, node.GetProperty("id").GetString()!, idempotency, workflow.AccountId, existingExecutionId, cancellationToken); }
        }
        // The target is an execution environment: the command runs on its machine, in the workspace's folder.
        string? machineId, workspaceRoot;
        // The machine id and the workspace's folder are read on a separate short-lived context.
        // Both must exist, or the node fails with missing_enumerated_resource.
        await using (var lookup = await contextFactory.CreateDbContextAsync(cancellationToken))
        {
            machineId = await lookup.ExecutionEnvironments.AsNoTracking().Where(row => row.AccountId == workflow.AccountId && row.Id == targetId).Select(row => row.MachineId).SingleOrDefaultAsync(cancellationToken);
            workspaceRoot = await lookup.Workspaces.AsNoTracking().Where(row => row.AccountId == workflow.AccountId && row.Id == workflow.WorkspaceId).Select(row => row.Cwd).SingleOrDefaultAsync(cancellationToken);
        }
        if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(workspaceRoot)) throw new WorkflowAuthorizationException("missing_enumerated_resource");
        // The submit carries the idempotency key, the command, the node's cwd (or . by default)
        // and the caller's principal id.
        var submitted = await executionStore.SubmitAsync(new DurableExecutionSubmit(workflow.AccountId, machineId, targetId, idempotency, command, node.TryGetProperty("cwd", out var cwd) ? cwd.GetString() ?? "." : ".", 30000, null, caller?.PrincipalId), cancellationToken);
        // The dispatched receipt is saved on its own context right away, with the execution id as
        // its provider key. A later attempt can then find and wait on this execution even if the
        // run's own context is never saved.
        await UpsertReceiptAsync(run, node.GetProperty("id").GetString()!, idempotency, "dispatched", submitted.Id, $"{{\"executionId\":\"{submitted.Id}\",\"state\":\"{submitted.State}\"}}", cancellationToken);
        // When configured, the interceptor is called after the receipt is saved and before the
        // command runs.
        if (sideEffectInterceptor is not null) await sideEffectInterceptor.AfterCommandDispatchedAsync(submitted.Id, cancellationToken);
        // Only the attempt that moves the queued row to running runs the command; another waits for its outcome.
        if (submitted.State == DurableExecutionStates.Queued && await executionStore.TryMarkRunningAsync(workflow.AccountId, submitted.Id, cancellationToken) is { Started: true })
            await RunCommandOnMachineAsync(submitted, Path.Combine(workspaceRoot, submitted.Cwd), cancellationToken);
        // Every path, whether this attempt started the command or not, ends in the same wait,
        // which reads the execution's final state from the store.
        return await WaitForCommandAsync(run, node.GetProperty("id").GetString()!, idempotency, workflow.AccountId, submitted.Id, cancellationToken);
    }

    /// <summary>Runs a started execution on its machine and finishes it with the command's output; a cancel request stops it.</summary>
    private async Task RunCommandOnMachineAsync(DurableExecutionSnapshot execution, string directory, CancellationToken cancellationToken)
    {
        // A missing router fails the node before anything runs on the machine.
        if (machineRouter is null) throw new WorkflowAuthorizationException("workflow_machine_unavailable");
        // The token is linked to both the caller's token and the token the execution store
        // registers for this execution, so either one stops the remote command.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, executionStore.RegisterLiveWait(execution.Id));
        try
        {
            // The timeout is sent in whole seconds, at least 1: a TimeoutMs of 30,000 gives 30,
            // and 500 gives 1.
            var result = await machineRouter.RunCommandAsync(execution.AccountId, execution.MachineId, new DaemonRunCommandRequest(
                execution.MachineId, execution.Command, directory, [], new Dictionary<string, string>(), Math.Max(1, execution.TimeoutMs / 1000)), stop.Token);
            // A timeout wins over the exit code. Exit code 0 is success and any other code is
            // failure; for example, exit 2 completes as failed with command_failed and exit code
            // 2. Completion uses CancellationToken.None, so the outcome is recorded even if
            // cancellation arrives after the command returned.
            var state = result.TimedOut ? DurableExecutionStates.TimedOut : result.ExitCode == 0 ? DurableExecutionStates.Succeeded : DurableExecutionStates.Failed;
            await executionStore.CompleteAsync(execution.AccountId, execution.Id, state, result.TimedOut ? null : result.ExitCode,
                state == DurableExecutionStates.Succeeded ? null : result.TimedOut ? "timed_out" : "command_failed", result.Stdout, result.Stderr, CancellationToken.None);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter catches only cancellations that did not come from the caller's token. A
            // stop through the execution's own token therefore completes the execution as
            // cancelled, while a caller cancellation propagates without completing it here.
            await executionStore.CompleteAsync(execution.AccountId, execution.Id, DurableExecutionStates.Cancelled, null, "cancelled", null, null, CancellationToken.None);
        }
        catch (Dramenex.Auth.DeviceAuthException error)
        {
            // Device authorization failures complete the execution as failed with their code.
            // Other exceptions propagate and leave the execution uncompleted.
            await executionStore.CompleteAsync(execution.AccountId, execution.Id, DurableExecutionStates.Failed, null, error.Code, null, null, CancellationToken.None);
        }
    }

    /// <summary>
    /// Polls the execution store until the execution reaches a terminal state. It then outputs the
    /// execution's id, state, exit code and collected stdout and stderr.
    /// </summary>
    private async Task<JsonElement> WaitForCommandAsync(CellWorkflowRun run, string nodeId, string idempotency, string accountId, string executionId, CancellationToken cancellationToken)
    {
        // 30000 / 25 gives 1,200 polls spaced 25 ms apart, so the wait gives up after roughly 30
        // seconds plus the time spent querying.
        for (var attempt = 0; attempt < 30000 / 25; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var snapshot = await executionStore.GetAsync(accountId, executionId, cancellationToken);
            if (snapshot is not null && DurableExecutionStates.Terminal.Contains(snapshot.State))
            {
                // Output is read from offset 0, and chunks are joined per stream in the order the
                // store returns them.
                var output = (await executionStore.ReadOutputAsync(accountId, executionId, 0, cancellationToken)).Chunks;
                var json = System.Text.Json.JsonSerializer.Serialize(new
                {
                    executionId = snapshot.Id, state = snapshot.State, exitCode = snapshot.ExitCode,
                    stdout = string.Concat(output.Where(chunk => chunk.Stream == "stdout").Select(chunk => chunk.Text)),
                    stderr = string.Concat(output.Where(chunk => chunk.Stream == "stderr").Select(chunk => chunk.Text)),
                });
                // A terminal state other than succeeded fails the node with the execution's error
                // code, or with its state, and the receipt is left as it was.
                if (!string.Equals(snapshot.State, "succeeded", StringComparison.Ordinal)) throw new WorkflowPayloadException(snapshot.ErrorCode ?? snapshot.State);
                // Success confirms the receipt on its own context before returning. The output
                // JSON becomes the outcome that ExecuteNodeAsync replays on a later attempt.
                await UpsertReceiptAsync(run, nodeId, idempotency, "confirmed", snapshot.Id, json, cancellationToken);
                return System.Text.Json.JsonDocument.Parse(json).RootElement.Clone();
            }
            await Task.Delay(25, cancellationToken);
        }
        // When no terminal state appears in time, the receipt is marked outcome_unknown with the
        // execution id, and the next attempt does not resume on such a receipt.
        await UpsertReceiptAsync(run, nodeId, idempotency, "outcome_unknown", executionId, $"{{\"executionId\":\"{executionId}\",\"state\":\"outcome_unknown\"}}", cancellationToken);
        throw new WorkflowPayloadException("command_outcome_unknown");
    }

    /// <summary>
    /// Creates or updates the receipt for an idempotency key on a fresh context and saves it
    /// immediately, apart from the run's context. New rows are always recorded with action
    /// dramenex-action. A null provider key keeps the stored one, and ConfirmedAt is set only when
    /// the status is confirmed.
    /// </summary>
    private async Task UpsertReceiptAsync(CellWorkflowRun run, string nodeId, string idempotency, string status, string? providerKey, string outcome, CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var existing = await context.WorkflowActionReceipts.SingleOrDefaultAsync(item => item.AccountId == run.AccountId && item.IdempotencyKey == idempotency, cancellationToken);
        if (existing is null) context.WorkflowActionReceipts.Add(new CellWorkflowActionReceipt { AccountId = run.AccountId, IdempotencyKey = idempotency, RunId = run.Id, NodeId = nodeId, Action = "dramenex-action", Status = status, ProviderKey = providerKey, OutcomeJson = outcome, ConfirmedAt = status == "confirmed" ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : null });
        else { existing.Status = status; existing.ProviderKey = providerKey ?? existing.ProviderKey; existing.OutcomeJson = outcome; existing.ConfirmedAt = status == "confirmed" ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : existing.ConfirmedAt; }
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Runs a stat file operation through the machine gateway on a relative path, against the
    /// node's targetId or, by default, the workflow's workspace id.
    /// </summary>
    private async Task<JsonElement> FilesAsync(CellWorkflow workflow, JsonElement node, Dramenex.Auth.AuthorizedAccountContext? caller, CancellationToken cancellationToken)
    {
        var path = node.TryGetProperty("path", out var value) ? value.GetString() : null;
        // Blank paths, paths containing .. anywhere and paths starting with / are refused before
        // any permission check.
        if (string.IsNullOrWhiteSpace(path) || path.Contains("..", StringComparison.Ordinal) || path.StartsWith('/')) throw new WorkflowAuthorizationException("path_forbidden");
        // Demands machine.files.write and access to the workflow's workspace resource before the
        // gateway is called.
        caller!.Demand("machine.files.write");
        caller.DemandResource(Dramenex.Auth.AuthorizationResource.ForWorkspace(workflow.AccountId, workflow.WorkspaceId, workflow.ProjectId));
        var targetId = ReadString(node, "targetId") ?? workflow.WorkspaceId;
        if (machineGateway is null) throw new WorkflowAuthorizationException("files_gateway_missing");
        return await machineGateway.ExecuteFileAsync(new WorkflowFileRequest(workflow.AccountId, targetId, path, "stat", caller), cancellationToken);
    }

    /// <summary>
    /// Writes the newest meaningful step output, skipping initialize outputs as LastValue does,
    /// under the node's key, or under value when no key is given. It returns the state store's
    /// result.
    /// </summary>
    private async Task<JsonElement> SaveStateAsync(CellWorkflow workflow, JsonElement node, JsonElement trigger, JsonObject steps, CancellationToken cancellationToken)
    {
        var key = node.TryGetProperty("key", out var value) ? value.GetString() : "value";
        return await stateStore.PutAsync(workflow.AccountId, workflow.WorkspaceId, workflow.Id, key!, LastValue(steps, trigger), cancellationToken);
    }

    /// <summary>
    /// Reads one key, value by default. A missing entry outputs JSON null instead of failing.
    /// </summary>
    private async Task<JsonElement> ReadStateAsync(CellWorkflow workflow, JsonElement node, CancellationToken cancellationToken)
    {
        var key = node.TryGetProperty("key", out var value) ? value.GetString() : "value";
        var output = await stateStore.GetAsync(workflow.AccountId, workflow.WorkspaceId, workflow.Id, key!, cancellationToken);
        return output ?? System.Text.Json.JsonDocument.Parse("null").RootElement.Clone();
    }

    /// <summary>
    /// Returns the store's query result for the workflow, re-parsed into a standalone element.
    /// </summary>
    private async Task<JsonElement> QueryStateAsync(CellWorkflow workflow, CancellationToken cancellationToken)
    {
        var output = await stateStore.QueryAsync(workflow.AccountId, workflow.WorkspaceId, workflow.Id, cancellationToken);
        return System.Text.Json.JsonDocument.Parse(output.ToJsonString()).RootElement.Clone();
    }

    /// <summary>
    /// Emits a custom domain event after a chain of checks. The type must carry the custom prefix,
    /// be registered for the account and match the node's schema version, and the payload must pass
    /// ValidatePayload. The depth, loop and rate checks do not fail the node: they return a
    /// suppression object, which counts as the node's successful output and is confirmed in its
    /// receipt.
    /// </summary>
    private async Task<JsonElement> EmitAsync(CellWorkflow workflow, CellWorkflowRun run, JsonElement node, JsonElement trigger, CausationState causation, JsonObject steps, CancellationToken cancellationToken)
    {
        var type = node.GetProperty("eventType").GetString()!;
        if (!type.StartsWith(CustomEventPrefix, StringComparison.Ordinal)) throw new WorkflowPayloadException("reserved_event_type");
        // schemaVersion defaults to 1 and must equal the registered version exactly.
        var schemaVersion = node.TryGetProperty("schemaVersion", out var version) ? version.GetInt32() : 1;
        await using var types = await contextFactory.CreateDbContextAsync(cancellationToken);
        var registered = await types.WorkflowEventTypes.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == workflow.AccountId && row.Type == type, cancellationToken);
        if (registered is null) throw new WorkflowPayloadException("unregistered_event_type");
        if (registered.SchemaVersion != schemaVersion) throw new WorkflowPayloadException("event_schema_version");
        // An explicit payload member is used as it is; otherwise the newest non-initialize step
        // output, or the trigger, becomes the payload.
        var payload = node.TryGetProperty("payload", out var value) ? value : LastValue(steps, trigger);
        ValidatePayload(registered.SchemaJson, payload);
        // Depth counts hops from the first event: a run started with depth 3 emits at depth 4,
        // while an emit at depth 9 would exceed MaxCausationDepth.
        var depth = causation.Depth + 1;
        if (depth > MaxCausationDepth) return Suppression("causation_depth");
        // A type already in this run's causation chain is suppressed as event_loop, so a run
        // cannot re-emit a type that led to it.
        if (causation.Types.Contains(type, StringComparer.Ordinal)) return Suppression("event_loop");
        var recent = await CountRecentCustomEventsAsync(workflow.AccountId, cancellationToken);
        // 32 or more custom events for the whole account in the last minute suppress the emit as
        // rate_limited, and events from every workflow of the account count toward this.
        if (recent >= 32) return Suppression("rate_limited");
        // The parent event id, or this run's id when the run was not caused by an event, fills
        // both of the last two positions of the write. The payload is deserialized to a plain
        // object for the event body.
        var envelope = await eventStore.AppendAsync(new DomainEventWrite(workflow.AccountId, type, new DomainEventSubject("workflow", workflow.Id), "workflow:" + workflow.Slug + ":" + run.Id, System.Text.Json.JsonSerializer.Deserialize<object>(payload.GetRawText()), schemaVersion, causation.EventId ?? run.Id, causation.EventId ?? run.Id), cancellationToken);
        return System.Text.Json.JsonDocument.Parse($"{{\"eventId\":\"{envelope.EventId}\",\"cursor\":{envelope.Cursor},\"type\":\"{envelope.Type}\"}}").RootElement.Clone();
    }

    /// <summary>
    /// Registers a custom event type for the account under its owning workflow. Registering the
    /// same type again is a no-op only when both the version and the schema's raw text match
    /// exactly, so the same schema written with different spacing or key order is reported as
    /// event_schema_conflict.
    /// </summary>
    public async Task RegisterEventTypeAsync(string accountId, string workflowId, string type, JsonElement schema, int schemaVersion = 1, CancellationToken cancellationToken = default)
    {
        if (!type.StartsWith(CustomEventPrefix, StringComparison.Ordinal)) throw new WorkflowPayloadException("reserved_event_type");
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var existing = await context.WorkflowEventTypes.SingleOrDefaultAsync(row => row.AccountId == accountId && row.Type == type, cancellationToken);
        if (existing is not null) { if (existing.SchemaVersion != schemaVersion || existing.SchemaJson != schema.GetRawText()) throw new WorkflowPayloadException("event_schema_conflict"); return; }
        context.WorkflowEventTypes.Add(new CellWorkflowEventType { AccountId = accountId, Type = type, SchemaVersion = schemaVersion, SchemaJson = schema.GetRawText(), OwnerWorkflowId = workflowId, Scope = "account", CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Maps underscore and alias spellings to the hyphenated names DramenexActionAsync switches on;
    /// for example, run_command or command becomes run-command and filesystem becomes files. Other
    /// names, such as notify, pass through, and null becomes an empty string.
    /// </summary>
    private static string NormalizeAction(string? action) => action switch { "spawn_session" or "spawn-session" => "spawn-session", "run_command" or "run-command" or "command" => "run-command", "filesystem" or "files" => "files", "save_state" or "save-state" => "save-state", "read_state" or "read-state" => "read-state", "query_state" or "query-state" => "query-state", _ => action ?? "" };
    /// <summary>
    /// Returns a copy of the newest step output that is neither null nor an initialize output (an
    /// object with namespaceId), or the trigger when none qualifies. For steps
    /// {init:{namespaceId:ns1}, fetch:{x:1}} it returns {x:1}; with only init it returns the
    /// trigger.
    /// </summary>
    private static JsonElement LastValue(JsonObject steps, JsonElement trigger)
    {
        foreach (var item in steps.Reverse()) if (item.Value is { }) if (item.Value is not JsonObject obj || !obj.ContainsKey("namespaceId")) using (var document = System.Text.Json.JsonDocument.Parse(item.Value.ToJsonString())) return document.RootElement.Clone();
        return trigger.Clone();
    }
    /// <summary>
    /// Returns the member only when it is a JSON string. A missing, null or numeric member gives
    /// null, so callers fall through to their next alternative.
    /// </summary>
    private static string? ReadString(JsonElement node, string name) => node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Separates a causation envelope from its payload. Only an object with a payload member and an
    /// object-valued causation member is split; depth defaults to 0, and non-string types entries
    /// are dropped. For {payload:{a:1}, causation:{depth:2, types:[workflow.custom.x]}}, nodes see
    /// {a:1} with depth 2 and that one type.
    /// </summary>
    private static (JsonElement Payload, CausationState Causation) SplitInput(JsonElement input)
    {
        if (input.ValueKind == JsonValueKind.Object && input.TryGetProperty("payload", out var payload) && input.TryGetProperty("causation", out var causation) && causation.ValueKind == JsonValueKind.Object)
        {
            var depth = causation.TryGetProperty("depth", out var d) && d.TryGetInt32(out var value) ? value : 0;
            var eventId = causation.TryGetProperty("eventId", out var id) ? id.GetString() : null;
            var types = new List<string>();
            if (causation.TryGetProperty("types", out var all) && all.ValueKind == JsonValueKind.Array) foreach (var item in all.EnumerateArray()) if (item.GetString() is { } text) types.Add(text);
            return (payload.Clone(), new CausationState(eventId, depth, types));
        }
        // Any other input, including one with a payload but no causation object, becomes the whole
        // payload with empty causation.
        return (input.Clone(), CausationState.Empty);
    }

    /// <summary>
    /// Checks only that the payload is a JSON object containing each name listed in the schema's
    /// required array. Other schema keywords are not evaluated here.
    /// </summary>
    private static void ValidatePayload(string schemaJson, JsonElement payload)
    {
        using var shape = System.Text.Json.JsonDocument.Parse(schemaJson);
        if (payload.ValueKind != JsonValueKind.Object) throw new WorkflowPayloadException("event_payload_invalid");
        if (shape.RootElement.TryGetProperty("required", out var required)) foreach (var property in required.EnumerateArray()) if (!payload.TryGetProperty(property.GetString()!, out _)) throw new WorkflowPayloadException("event_payload_invalid");
    }

    /// <summary>
    /// Counts, on a fresh context, the account's custom-prefixed domain events whose OccurredAt
    /// falls within the last 60 seconds.
    /// </summary>
    private async Task<int> CountRecentCustomEventsAsync(string accountId, CancellationToken cancellationToken)
    {
        var cutoff = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds();
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await context.DomainEvents.CountAsync(row => row.AccountId == accountId && row.Type.StartsWith(CustomEventPrefix) && row.OccurredAt >= cutoff, cancellationToken);
    }

    /// <summary>
    /// Suppression output shape, for example {suppressed:true, reason:event_loop}.
    /// </summary>
    private static JsonElement Suppression(string reason) => System.Text.Json.JsonDocument.Parse($"{{\"suppressed\":true,\"reason\":\"{reason}\"}}").RootElement.Clone();

    /// <summary>
    /// Reads the run's node rows without tracking and orders them by node id rather than by their
    /// position in the workflow document.
    /// </summary>
    private static async Task<WorkflowRunSnapshot> MapAsync(CellDbContext context, CellWorkflowRun row, CancellationToken cancellationToken)
    {
        var nodes = await context.WorkflowRunNodes.AsNoTracking().Where(node => node.AccountId == row.AccountId && node.RunId == row.Id).OrderBy(node => node.NodeId).Select(node => new WorkflowRunNodeSnapshot(node.NodeId, node.State, node.ErrorCode, node.UpdatedAt, node.OutputJson)).ToListAsync(cancellationToken);
        return new WorkflowRunSnapshot(row.Id, row.AccountId, row.WorkspaceId, row.Slug, row.Revision, row.State, row.TriggerKind, row.CancelRequested, row.ErrorCode, nodes, row.CreatedAt, row.UpdatedAt, row.FinishedAt);
    }

    /// <summary>Causal context for an event-triggered run.</summary>
    private readonly record struct CausationState(string? EventId, int Depth, IReadOnlyList<string> Types)
    {
        /// <summary>
        /// No event id, depth 0 and no types; used for runs whose input carries no causation
        /// envelope.
        /// </summary>
        public static CausationState Empty => new(null, 0, Array.Empty<string>());
    }
}
