using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Carries workflow effects to the daemon of the machine they run on, through the daemon control
/// router (loopback first, then the remote control broker), on the daemon's /workflow/* routes.
/// Requests that name a machine go there; workspace-scoped MCP calls go to the machine of the
/// workspace's execution environment. Bodies are the requests in web JSON, so the caller authority
/// travels as "caller". The v1 shapes, whose caller has no vNext principal, go as the machine's own
/// calls (a file stat as its statPath call on the workspace's environment) or, for a notification
/// that names no machine, as the run's event; a workspace-less MCP call fails with a gateway exception. A v1
/// session spawn is created in the cell's session store, as POST /v1/sessions creates one.
/// </summary>
internal sealed class DaemonWorkflowMachineGateway(
    DaemonControlRouter router,
    WorkflowRuntimeOptions options,
    IDbContextFactory<CellDbContext> contextFactory,
    UserMcpServerService serverConfigurations,
    DomainEventStore events,
    BundledLocalDataStore sessions,
    ControlEventPublisher controlEvents) : IWorkflowMachineGateway
{
    /// <summary>
    /// Most daemon calls wait 30 s. Command calls may wait longer, and admitted session spawns wait
    /// 60 s.
    /// </summary>
    private const int DefaultTimeoutMs = 30_000;
    private const string RuntimeApplicationId = "app.dramenex-workflow-runtime";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<IReadOnlyList<InstalledMcpServer>> ListMcpAsync(string accountId, string workspaceId, CancellationToken cancellationToken = default)
    {
        var grants = await serverConfigurations.ResolveWorkflowGrantsAsync(accountId, cancellationToken).ConfigureAwait(false);
        // With no grants the list is empty and the machine is never contacted, so an unreachable
        // machine does not fail this call.
        if (grants.Count == 0) return [];
        return ToInstalled(await ListWorkflowMcpSourcesAsync(accountId, workspaceId, grants, cancellationToken).ConfigureAwait(false));
    }

    public async Task<WorkflowMcpAuthoringInventory> ListMcpAuthoringInventoryAsync(string accountId, string workspaceId, IReadOnlyList<WorkflowMcpServerGrant> sources, CancellationToken cancellationToken = default)
    {
        // Unlike ListMcpAsync, this uses the caller's sources as given and contacts the machine
        // even when that list is empty.
        var inventory = await ListWorkflowMcpSourcesAsync(accountId, workspaceId, sources, cancellationToken).ConfigureAwait(false);
        return new WorkflowMcpAuthoringInventory(ToInstalled(inventory), inventory);
    }

    /// <summary>
    /// A v1 MCP call names no workspace, so there is no machine to route it to, and it always fails
    /// as denied.
    /// </summary>
    public Task<JsonElement> InvokeMcpAsync(string accountId, string tool, JsonElement input, CancellationToken cancellationToken = default) =>
        Task.FromException<JsonElement>(new WorkflowMachineGatewayException("workflow_mcp_workspace_required", "denied"));

    /// <summary>
    /// Observation always fails here with 503.
    /// </summary>
    public Task<McpObservationPage> ObserveMcpAsync(McpObservationRequest request, CancellationToken cancellationToken = default) =>
        Task.FromException<McpObservationPage>(new WorkflowMachineGatewayException("workflow_mcp_observation_unavailable", "failed", 503));

    public async Task<IReadOnlyList<WorkflowVNextMcpServerInventory>> ListWorkflowMcpSourcesAsync(string accountId, string workspaceId, IReadOnlyList<WorkflowMcpServerGrant> sources, CancellationToken cancellationToken = default)
    {
        var machineId = await MachineForWorkspaceAsync(accountId, workspaceId, cancellationToken).ConfigureAwait(false);
        var response = await PostAsync(accountId, machineId, "/workflow/mcp/sources", new { accountId, workspaceId, sources }, DefaultTimeoutMs, cancellationToken).ConfigureAwait(false);
        // A missing or non-array "sources" yields an empty list rather than an error, as does a
        // JSON null array.
        return response.TryGetProperty("sources", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.Deserialize<WorkflowVNextMcpServerInventory[]>(JsonOptions) ?? []
            : [];
    }

    public async Task<WorkflowMcpObservationPage> ObserveWorkflowMcpSourceAsync(WorkflowMcpObserveRequest request, CancellationToken cancellationToken = default)
    {
        var machineId = await MachineForWorkspaceAsync(request.AccountId, request.WorkspaceId, cancellationToken).ConfigureAwait(false);
        var response = await PostAsync(request.AccountId, machineId, "/workflow/mcp/observe", request, DefaultTimeoutMs, cancellationToken).ConfigureAwait(false);
        // A null or undefined baseline becomes a null page. Any other value is cloned.
        JsonElement? page = response.TryGetProperty("baseline", out var baseline) && baseline.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) ? baseline.Clone() : null;
        return new WorkflowMcpObservationPage(
            page,
            response.TryGetProperty("unavailable", out var unavailable) && unavailable.ValueKind == JsonValueKind.True,
            response.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String ? reason.GetString() : null,
            response.TryGetProperty("isBaseline", out var isBaseline) && isBaseline.ValueKind == JsonValueKind.True);
    }

    public async Task StopWorkflowMcpObservationAsync(WorkflowMcpStopObservationRequest request, CancellationToken cancellationToken = default)
    {
        var machineId = await MachineForWorkspaceAsync(request.AccountId, request.WorkspaceId, cancellationToken).ConfigureAwait(false);
        await PostAsync(request.AccountId, machineId, "/workflow/mcp/stop-observation", request, DefaultTimeoutMs, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A v1 session spawn: the session is created, as POST /v1/sessions creates one, in the project's workspace on the target (its execution environment, or the workspace itself).</summary>
    public async Task<WorkflowSessionSpawn> SpawnSessionAsync(string accountId, string projectId, string targetId, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A workspace matches by its execution environment id or by its own id. When several
        // match, the oldest by CreatedAt is used. When none match, the spawn is denied.
        var workspaceId = await context.Workspaces.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.ProjectId == projectId && (row.ExecutionEnvironmentId == targetId || row.Id == targetId))
            .OrderBy(row => row.CreatedAt).Select(row => row.Id).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new WorkflowMachineGatewayException("workflow_session_workspace_required", "denied");
        // A fresh GUID in "N" format (32 hex digits, no hyphens) makes every tag distinct.
        var (session, _) = sessions.CreateOrLoadSession(new BundledLocalDataStore.CreateSessionInput
        {
            AccountId = accountId, Tag = "workflow-" + Guid.NewGuid().ToString("N"), WorkspaceId = workspaceId, ProjectId = projectId,
        });
        // Published only after the session row exists, as a sync.update of type new-session for
        // the whole account.
        await controlEvents.PublishAccountAsync(accountId, "sync.update", new { body = new { t = "new-session" } }, cancellationToken).ConfigureAwait(false);
        // The id is read from the row's serialized form. Default options keep property names as
        // declared, and GetProperty is case-sensitive.
        return new WorkflowSessionSpawn(JsonSerializer.SerializeToElement(session).GetProperty("id").GetString()!);
    }

    /// <summary>A v1 file operation (stat) on a path of the target workspace's folder, as the machine's file call on the workspace's environment.</summary>
    public async Task<JsonElement> ExecuteFileAsync(WorkflowFileRequest request, CancellationToken cancellationToken = default)
    {
        // Only stat is supported. Any other operation is denied before the database is opened.
        if (request.Operation != "stat") throw new WorkflowMachineGatewayException("unsupported_file_action", "denied");
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // SingleOrDefaultAsync throws if more than one row matches the account and target id.
        var workspace = await context.Workspaces.AsNoTracking()
            .Where(row => row.AccountId == request.AccountId && row.Id == request.TargetId)
            .Select(row => new { row.ExecutionEnvironmentId, row.ExecutionEnvironment!.MachineId, row.Cwd })
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new WorkflowMachineGatewayException("workflow_file_workspace_required", "denied");
        // A workspace without a machine sends an empty machine id, which PostAsync rejects as
        // workflow_machine_unavailable with 503.
        var response = await PostAsync(request.AccountId, workspace.MachineId ?? "", "/machine-rpc/invoke", new
        {
            executionEnvironmentId = workspace.ExecutionEnvironmentId, workspaceRoot = workspace.Cwd, method = "statPath", @params = new { path = request.Path },
        }, DefaultTimeoutMs, cancellationToken).ConfigureAwait(false);
        // Only a literal JSON true counts as success. On failure, "error" is read before "code",
        // and with neither the code is workflow_file_failed.
        if (response.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True) return response;
        var code = response.TryGetProperty("error", out var error) || response.TryGetProperty("code", out error) ? error.GetString() : null;
        throw new WorkflowMachineGatewayException(code ?? "workflow_file_failed", "failed");
    }

    /// <summary>A v1 notification names no machine: it is recorded for the account as the run's workflow.notification event.</summary>
    public async Task<JsonElement> NotifyAsync(WorkflowNotifyRequest request, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The slug is null when no workflow matches. Concatenation then gives "workflow::" plus
        // the run id. With slug nightly and run r1 the key is "workflow:nightly:r1".
        var slug = await context.Workflows.AsNoTracking().Where(row => row.AccountId == request.AccountId && row.Id == request.WorkflowId)
            .Select(row => row.Slug).SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        var envelope = await events.AppendAsync(new DomainEventWrite(request.AccountId, "workflow.notification", new DomainEventSubject("workflow-run", request.RunId),
            "workflow:" + slug + ":" + request.RunId, new { workflowId = request.WorkflowId, runId = request.RunId, message = request.Message }), cancellationToken).ConfigureAwait(false);
        // The returned event id and cursor let the caller locate the appended event.
        return JsonSerializer.SerializeToElement(new { notified = true, eventId = envelope.EventId, cursor = envelope.Cursor });
    }

    public Task<JsonElement> ExecuteVNextFileAsync(WorkflowVNextFileActionRequest request, CancellationToken cancellationToken = default) =>
        PostAsync(request.AccountId, request.MachineId, "/workflow/files/execute", request, DefaultTimeoutMs, cancellationToken);

    public Task<JsonElement> ExecuteVNextCommandAsync(WorkflowVNextCommandActionRequest request, CancellationToken cancellationToken = default) =>
        PostAsync(request.AccountId, request.MachineId, "/workflow/commands/execute", request, Math.Max(DefaultTimeoutMs, request.TimeoutMs + 5_000), cancellationToken);

    public Task<JsonElement> SendVNextNotificationAsync(WorkflowVNextNotificationActionRequest request, CancellationToken cancellationToken = default) =>
        PostAsync(request.AccountId, request.MachineId, "/workflow/notifications/send", request, DefaultTimeoutMs, cancellationToken);

    /// <summary>The daemon spawns only admitted sessions; an unadmitted spawn is refused here.</summary>
    public Task<JsonElement> SpawnVNextSessionAsync(WorkflowVNextSessionSpawnRequest request, CancellationToken cancellationToken = default) =>
        Task.FromException<JsonElement>(new WorkflowMachineGatewayException("workflow_session_admission_required", "denied"));

    public Task<JsonElement> SpawnAdmittedVNextSessionAsync(WorkflowVNextAdmittedSessionSpawn request, CancellationToken cancellationToken = default)
    {
        // The body is the request in web JSON with two extra fields: directory copies
        // WorkspaceRoot, and workflowSessionTurnBinding copies sessionTurnBinding.
        var body = JsonSerializer.SerializeToNode(request, JsonOptions)!.AsObject();
        body["directory"] = request.WorkspaceRoot;
        // DeepClone is needed because a JsonNode can have only one parent. A missing binding sets
        // the field to null.
        body["workflowSessionTurnBinding"] = body["sessionTurnBinding"]?.DeepClone();
        return PostAsync(request.AccountId, request.MachineId, "/workflow/sessions/spawn", body, 60_000, cancellationToken);
    }

    public async Task<bool?> GetVNextSessionTurnAcceptanceAsync(WorkflowVNextSessionAcceptanceRead request, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.SerializeToNode(request, JsonOptions)!.AsObject();
        // The operation key is derived from run, node and attempt with the "effect" suffix.
        body["operationKey"] = WorkflowVNextReceipts.OperationKey(request.RunId, request.NodeId, request.AttemptNumber, "effect");
        // The caller principal joins instance, run and version. For example, i1, r1 and v1 give
        // "workflow-vnext:i1:r1:v1".
        body["caller"] = JsonSerializer.SerializeToNode(SessionTurnCaller(request.AccountId, $"workflow-vnext:{request.InstanceId}:{request.RunId}:{request.VersionId}"), JsonOptions);
        var response = await PostAsync(request.AccountId, request.MachineId, "/workflow/sessions/turn/acceptance", body, DefaultTimeoutMs, cancellationToken).ConfigureAwait(false);
        // The result has three states. Only a JSON boolean gives true or false; a missing field or
        // any other kind gives null.
        return response.TryGetProperty("dispatchAccepted", out var accepted) && accepted.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? accepted.GetBoolean()
            : null;
    }

    public Task<WorkflowVNextSessionTurnResult> StartVNextSessionTurnAsync(WorkflowVNextSessionTurnRequest request, CancellationToken cancellationToken = default) =>
        TurnAsync(request.AccountId, request.MachineId, "/workflow/sessions/turn/start", request, cancellationToken);

    public Task<WorkflowVNextSessionTurnResult> GetVNextSessionTurnStatusAsync(WorkflowVNextSessionTurnStatusRequest request, CancellationToken cancellationToken = default) =>
        TurnAsync(request.AccountId, request.MachineId, "/workflow/sessions/turn/status", request, cancellationToken);

    public Task<WorkflowVNextSessionTurnResult> CancelVNextSessionTurnAsync(WorkflowVNextSessionTurnStatusRequest request, CancellationToken cancellationToken = default) =>
        TurnAsync(request.AccountId, request.MachineId, "/workflow/sessions/turn/cancel", request, cancellationToken);

    public async Task<JsonElement> InvokeVNextMcpAsync(WorkflowVNextMcpActionRequest request, CancellationToken cancellationToken = default)
    {
        // Grants are resolved on every call and sent to the daemon as sources.
        var sources = await serverConfigurations.ResolveWorkflowGrantsAsync(request.AccountId, cancellationToken).ConfigureAwait(false);
        var response = await PostAsync(request.AccountId, request.MachineId, "/workflow/mcp/invoke", new
        {
            accountId = request.AccountId,
            workspaceId = request.WorkspaceId,
            workflowId = request.WorkflowId,
            tool = request.Tool,
            input = request.Arguments,
            idempotencyKey = request.IdempotencyKey,
            sources,
            caller = request.Caller,
        }, DefaultTimeoutMs, cancellationToken).ConfigureAwait(false);
        // The invocation object is unwrapped when present. Otherwise the whole response is
        // returned.
        return response.TryGetProperty("invocation", out var invocation) ? invocation.Clone() : response;
    }

    private async Task<WorkflowVNextSessionTurnResult> TurnAsync(string accountId, string machineId, string path, object request, CancellationToken cancellationToken)
    {
        var response = await PostAsync(accountId, machineId, path, request, DefaultTimeoutMs, cancellationToken).ConfigureAwait(false);
        // Only a JSON null body maps to 502. The "{}" that PostAsync substitutes for a missing
        // body deserializes to a default result.
        return response.Deserialize<WorkflowVNextSessionTurnResult>(JsonOptions)
            ?? throw new WorkflowMachineGatewayException("workflow_session_turn_invalid_response", "failed", 502);
    }

    private async Task<JsonElement> PostAsync(string accountId, string machineId, string path, object body, int timeoutMs, CancellationToken cancellationToken)
    {
        // Reachability is checked before the body is serialized. A blank machine id fails the same
        // way, as 503.
        if (string.IsNullOrWhiteSpace(machineId) || !router.IsReachable(options.HomeDir, accountId, machineId))
            throw new WorkflowMachineGatewayException("workflow_machine_unavailable", "failed", 503);
        // A JsonElement is sent as it is. Anything else is serialized by its runtime type with web
        // options, so anonymous and JsonObject bodies keep all their fields.
        var element = body as JsonElement? ?? JsonSerializer.SerializeToElement(body, body.GetType(), JsonOptions);
        var response = await router.PostJsonAsync(options.HomeDir, accountId, machineId, path, null, element, timeoutMs, cancellationToken).ConfigureAwait(false);
        if (!response.Success)
        {
            // The daemon's string "error" field becomes the code. Otherwise the code is
            // workflow_machine_request_failed.
            var code = response.Json is { ValueKind: JsonValueKind.Object } error && error.TryGetProperty("error", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()!
                : "workflow_machine_request_failed";
            // 401 and 403 map to denied and every other failure to failed. The daemon's status
            // travels with the exception.
            throw new WorkflowMachineGatewayException(code, response.StatusCode is 401 or 403 ? "denied" : "failed", response.StatusCode);
        }
        // A success with no JSON becomes an empty object, so callers' TryGetProperty checks simply
        // find nothing.
        return response.Json?.Clone() ?? JsonDocument.Parse("{}").RootElement.Clone();
    }

    private async Task<string> MachineForWorkspaceAsync(string accountId, string workspaceId, CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var machineId = await context.Workspaces.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.Id == workspaceId)
            .Select(row => row.ExecutionEnvironment!.MachineId)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        // A missing workspace and a workspace whose environment has no machine both end here with
        // 503.
        return machineId ?? throw new WorkflowMachineGatewayException("workflow_workspace_machine_unavailable", "failed", 503);
    }

    private static AuthorizedAccountContext SessionTurnCaller(string accountId, string principalId)
    {
        var application = RegisteredApplications.Get(RuntimeApplicationId);
        // The caller holds only the sessions.execute scope, under the runtime application's
        // profile and audience.
        return new AuthorizedAccountContext(accountId, principalId, "workflow", null!, null!, 1, 1, 1,
            new HashSet<string>(["sessions.execute"], StringComparer.Ordinal), RuntimeApplicationId, application.Profile, application.Audience,
            new HashSet<string>(["account", "project", "workspace", "target", "workflow", "execution", "session"], StringComparer.Ordinal));
    }

    /// <summary>
    /// The display name falls back to the id. A null description becomes empty, and null tools
    /// become an empty tool list.
    /// </summary>
    private static IReadOnlyList<InstalledMcpServer> ToInstalled(IReadOnlyList<WorkflowVNextMcpServerInventory> inventory) =>
        inventory.Select(server => new InstalledMcpServer(
            server.Id,
            server.DisplayName ?? server.Id,
            server.Status,
            (server.Tools ?? []).Select(tool => new InstalledMcpTool(tool.Name, tool.Description ?? string.Empty, tool.InputSchema)).ToArray())).ToArray();
}
