/*
 * Registers the daemon's loopback HTTP POST routes for code-agent work: provider sign-in,
 * extension deployments, agent sessions, MCP, workflow execution, history import, workspace memory
 * packs, secrets and notifications. Each handler reads fields from the parsed JSON body and checks
 * them. It then delegates to an injected collaborator held in a field of the partial class (turn
 * router, spawner, MCP host, execution environments, importer, distiller, vaults), and returns an
 * anonymous object that the server serializes. Workflow routes check caller authority and machine
 * binding before they reach any collaborator. Memory-pack workflow runs keep shared state in
 * `_workflowRuns` and run on background tasks.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dramenex.Daemon.BackgroundTasks;
using Dramenex.Daemon.Auth;
using Dramenex.Daemon.Import;
using Dramenex.Daemon.Import.Distill;
using Dramenex.Daemon.ManagedDependencies;
using Dramenex.Daemon.Mcp;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions;
using Dramenex.Daemon.Sessions.Isolation;
using Dramenex.Wire;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Memory.Examples;
using Dramenex.CodeAgent.Runtime;
using Dramenex.CodeAgent.Tools;
using Dramenex.Auth;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
        /// <summary>
        /// Each `_server.Post` call binds one path to a handler that takes the JSON body and a
        /// cancellation token and returns a task of object. Registration order does not change
        /// behaviour here because each path is distinct. The method must run before the server
        /// serves requests, or these paths will not resolve.
        /// </summary>
        private void InstallCodeRoutes()
        {
            // The OpenAI and Gemini OAuth connect routes ignore the request body. They return
            // whatever the matching connect helper produces.
            _server.Post("/llm/openai-oauth/connect", async (_, ct) =>
            {
                return await OpenAiOAuthConnectAsync(ct).ConfigureAwait(false);
            });
            _server.Post("/llm/gemini-oauth/connect", async (_, ct) =>
            {
                return await GeminiOAuthConnectAsync(ct).ConfigureAwait(false);
            });
            // The three managed CLI-proxy connect routes share one helper. They differ only in the
            // provider enum value, so adding a provider means adding one more line of this form.
            _server.Post("/llm/cliproxy/gemini/connect", async (_, ct) =>
                await ManagedCliProxyConnectAsync(ManagedCliProxyProvider.Gemini, ct).ConfigureAwait(false));
            _server.Post("/llm/cliproxy/anthropic/connect", async (_, ct) =>
                await ManagedCliProxyConnectAsync(ManagedCliProxyProvider.Anthropic, ct).ConfigureAwait(false));
            _server.Post("/llm/cliproxy/openai/connect", async (_, ct) =>
                await ManagedCliProxyConnectAsync(ManagedCliProxyProvider.OpenAi, ct).ConfigureAwait(false));
            // Native sign-in is a begin, complete, cancel, accept sequence. Begin returns an
            // operation id and an authorization URL. The later calls send back the same account
            // id, provider and operation id so `_nativeCliProxySignIn` can find the pending flow.
            _server.Post("/llm/cliproxy/native/begin", async (body, ct) =>
            {
                // When the Android CLI-proxy installation is unavailable, begin returns a failure
                // object with a fixed error code instead of throwing. No flow is created, so later
                // complete or cancel calls have no operation id to use.
                if (!AndroidCliProxyInstallation.IsAvailable) return new { success = false, error = "android_cliproxy_unavailable" };
                var flow = await _nativeCliProxySignIn.BeginAsync(
                    RequireString(body, "accountId"), NativeCliProxyProvider(body), ct).ConfigureAwait(false);
                return new { ok = true, operationId = flow.OperationId, authorizationUrl = flow.AuthorizationUrl };
            });
            _server.Post("/llm/cliproxy/native/complete", async (body, ct) =>
            {
                var result = await _nativeCliProxySignIn.CompleteAsync(
                    RequireString(body, "accountId"), NativeCliProxyProvider(body), RequireString(body, "operationId"), ct)
                    .ConfigureAwait(false);
                // The completion result goes through the same response shaper as the managed
                // connect helpers, so callers see one response shape however the sign-in finished.
                return ManagedCliProxyConnectionResponse(result);
            });
            // Cancel does not pass the request token to `CancelAsync`. The route still reports
            // success and returns a `cancelled` flag that tells whether a flow was actually
            // cancelled.
            _server.Post("/llm/cliproxy/native/cancel", async (body, _) =>
            {
                var cancelled = await _nativeCliProxySignIn.CancelAsync(
                    RequireString(body, "accountId"), NativeCliProxyProvider(body), RequireString(body, "operationId"))
                    .ConfigureAwait(false);
                return new { success = true, cancelled };
            });
            // Accept is synchronous. Its boolean result is wrapped in a completed task because
            // every handler must return a task of object.
            _server.Post("/llm/cliproxy/native/accept", (body, _) =>
                Task.FromResult<object>(new
                {
                    success = true,
                    accepted = _nativeCliProxySignIn.Accept(
                        RequireString(body, "accountId"), NativeCliProxyProvider(body), RequireString(body, "operationId"))
                }));
            _server.Post("/llm/cliproxy/runtime/remove", async (body, ct) =>
                await ManagedCliProxyRemoveAsync(body, ct).ConfigureAwait(false));
            _server.Post("/llm/cliproxy/runtime/resolve", async (body, ct) =>
                await ManagedCliProxyResolveAsync(body, ct).ConfigureAwait(false));
            _server.Post("/llm/cliproxy/runtime/status", async (body, ct) =>
                await ManagedCliProxyStatusAsync(body, ct).ConfigureAwait(false));
            _server.Post("/llm/cliproxy/discovery", async (body, ct) =>
            {
                // Only string entries of a `baseUrls` array are kept, capped at 16. For example,
                // `["a", 3, "b"]` yields `["a", "b"]`. A missing or non-array `baseUrls` yields an
                // empty array, which then goes to `DiscoverAsync`.
                var discoveryBaseUrls = body.TryGetProperty("baseUrls", out var requestedBaseUrls) &&
                    requestedBaseUrls.ValueKind == JsonValueKind.Array
                        ? requestedBaseUrls.EnumerateArray()
                            .Where(url => url.ValueKind == JsonValueKind.String)
                            .Select(url => url.GetString())
                            .Take(16)
                            .ToArray()
                        : Array.Empty<string>();
                return await _managedCliProxy.DiscoverAsync(discoveryBaseUrls!, ct).ConfigureAwait(false);
            });
            _server.Post("/llm/cliproxy/runtime/account-status", async (body, ct) =>
                await ManagedCliProxyAccountStatusAsync(body, ct).ConfigureAwait(false));
            _server.Post("/llm/cliproxy/runtime/restart", async (body, ct) =>
                await ManagedCliProxyRestartAsync(body, ct).ConfigureAwait(false));
            _server.Post("/llm/cliproxy/runtime/update", async (body, ct) =>
                await ManagedCliProxyUpdateAsync(body, ct).ConfigureAwait(false));
            // Every deployment route goes through `RunTargetExtensionDeploymentSerializedAsync`.
            // Push, install, start and uninstall are also wrapped in
            // `TrackTargetExtensionDeploymentAsync` with an operation label. Health, stop and logs
            // pass their handler straight through, without tracking.
            _server.Post("/extensions/deployments/push", (body, ct) =>
                RunTargetExtensionDeploymentSerializedAsync(body, (request, token) =>
                    TrackTargetExtensionDeploymentAsync("push", request, TargetExtensionDeploymentPushAsync, token), ct),
                35_651_584);
            _server.Post("/extensions/deployments/install", (body, ct) =>
                RunTargetExtensionDeploymentSerializedAsync(body, (request, token) =>
                    TrackTargetExtensionDeploymentAsync("install", request, TargetExtensionDeploymentInstallAsync, token), ct));
            _server.Post("/extensions/deployments/start", (body, ct) =>
                RunTargetExtensionDeploymentSerializedAsync(body, (request, token) =>
                    TrackTargetExtensionDeploymentAsync("start", request, TargetExtensionDeploymentStartAsync, token), ct));
            _server.Post("/extensions/deployments/health", (body, ct) =>
                RunTargetExtensionDeploymentSerializedAsync(body, TargetExtensionDeploymentHealthAsync, ct));
            _server.Post("/extensions/deployments/stop", (body, ct) =>
                RunTargetExtensionDeploymentSerializedAsync(body, TargetExtensionDeploymentStopAsync, ct));
            _server.Post("/extensions/deployments/uninstall", (body, ct) =>
                RunTargetExtensionDeploymentSerializedAsync(body, (request, token) =>
                    TrackTargetExtensionDeploymentAsync("uninstall", request, TargetExtensionDeploymentUninstallAsync, token), ct));
            _server.Post("/extensions/deployments/logs", (body, ct) =>
                RunTargetExtensionDeploymentSerializedAsync(body, TargetExtensionDeploymentLogsAsync, ct));
            // The raw body is deserialized into spawn options with case-insensitive property
            // names. A body of JSON `null` deserializes to null and is replaced by default
            // options, so the spawner always receives a non-null options object.
            _server.Post("/spawn-dramenex-session", async (body, ct) =>
            {
                var json = body.GetRawText();
                var options = JsonSerializer.Deserialize<Dramenex.Daemon.Sessions.SpawnSessionOptions>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                Dramenex.Daemon.Sessions.SpawnSessionOptions spawnOptions = options ?? new Dramenex.Daemon.Sessions.SpawnSessionOptions();
                return await _spawner.SpawnAsync(spawnOptions, ct).ConfigureAwait(false);
            });
            // Abort accepts the session id under either spelling. The reason is optional. `ok`
            // reports whether the turn router matched a session to abort.
            _server.Post("/agent-sessions/abort", (body, _ct) =>
            {
                var sessionId = RequireString(body, "sessionId", "session_id");
                var reason = GetString(body, "reason");
                var matched = _turnRouter.Abort(sessionId, reason);
                return Task.FromResult<object>(new { ok = matched });
            });
            _server.Post("/agent-sessions/permission-mode", (body, _ct) =>
            {
                // The mode may arrive as `mode`, `permissionMode` or `permission_mode`. It is
                // normalized before use, and anything the router cannot normalize is rejected with
                // a 400 before any session is looked up.
                var sessionId = RequireString(body, "sessionId", "session_id");
                var mode = GetString(body, "mode", "permissionMode", "permission_mode");
                if (!CodeAgentTurnRouter.TryNormalizePermissionMode(mode, out var normalized))
                {
                    throw new LocalHttpBadRequestException("mode is invalid");
                }
                var requestId = GetString(body, "requestId", "request_id");
                // `SetPermissionMode` fails when no running code-agent session matches. On
                // success, the response echoes the normalized mode, the optional request id and
                // the router's `auto` output.
                var applied = _turnRouter.SetPermissionMode(sessionId, normalized, requestId, out var auto);
                if (!applied)
                {
                    return Task.FromResult<object>(new { ok = false, error = "running codeAgent session not found" });
                }
                return Task.FromResult<object>(new { ok = true, mode = normalized, requestId, auto });
            });
            _server.Post("/agent-sessions/goal-clear", async (body, _ct) =>
            {
                var sessionId = RequireString(body, "sessionId", "session_id");
                // Clearing a goal can succeed while persistence fails. In that case the response
                // has `ok` true, `persisted` false and the persistence error text. Both branches
                // return the same four fields, so clients can read them without checking which
                // branch ran.
                var result = await _turnRouter.ClearGoalAsync(sessionId).ConfigureAwait(false);
                if (!result.Cleared)
                {
                    return new { ok = false, persisted = false, persistenceError = (string?)null, error = "no running session or no standing goal to clear" };
                }
                return new { ok = true, persisted = result.PersistenceError is null, persistenceError = result.PersistenceError, error = (string?)null };
            });
            _server.Post("/agent-sessions/loop-stop", (body, _ct) =>
            {
                var sessionId = RequireString(body, "sessionId", "session_id");
                // `StopLoop` returns false when the session has no loop turn running. That is
                // reported as a normal response with `ok` false, not as an HTTP error.
                var stopped = _turnRouter.StopLoop(sessionId);
                if (!stopped)
                {
                    return Task.FromResult<object>(new { ok = false, error = "no running loop turn to stop" });
                }
                return Task.FromResult<object>(new { ok = true });
            });
            _server.Post("/agent-sessions/run", (body, _ct) =>
            {
                var sessionId = RequireString(body, "sessionId", "session_id");
                var text = RequireString(body, "text");
                var permissionMode = GetString(body, "permissionMode", "permission_mode");
                var model = GetString(body, "model");
                var thinking = GetString(body, "thinking");
                // Flag metadata and flag controls are parsed from the whole body. An empty
                // controls collection is passed to `Push` as null rather than as an empty
                // collection.
                var flagMeta = AgentFlagMetaParser.ParseFromMeta(body);
                var flagControls = AgentFlagMetaParser.ParseControlsFromMeta(body);
                var fastMode = GetBool(body, "fastMode", "fast_mode");
                var deliveryStyle = GetString(body, "deliveryStyle", "delivery_style");
                // `Push` returns false when no running code-agent session matches the id. The text
                // is only queued; this handler does not wait for the turn to run.
                var queued = _turnRouter.Push(
                    sessionId,
                    text,
                    permissionMode,
                    model,
                    thinking,
                    flagMeta,
                    flagControls.Count > 0 ? flagControls : null,
                    fastMode,
                    deliveryStyle);
                if (!queued)
                {
                    return Task.FromResult<object>(new { ok = false, error = "running codeAgent session not found" });
                }
                return Task.FromResult<object>(new { ok = true });
            });
            _server.Post("/agent-sessions/checkpoints/capabilities", CheckpointCapabilitiesAsync);
            _server.Post("/agent-sessions/checkpoints/list", CheckpointListAsync);
            // Each checkpoint route passes `CheckpointControlAsync` a static lambda that performs
            // the operation and a capability predicate. If the session's capabilities do not allow
            // the operation, the supplied message is used. Save defaults the label to `manual`,
            // reads an optional conversation anchor, and is the only route that sets
            // `requireNonNull` and `requireNonEmpty` explicitly.
            _server.Post("/agent-sessions/checkpoints/save", (body, ct) =>
                CheckpointControlAsync(
                    body,
                    ct,
                    static (control, body, ct) => control.SaveAsync(
                        GetString(body, "label") ?? "manual",
                        ReadCheckpointConversationAnchor(body),
                        ct),
                    static capabilities => capabilities.CanSave,
                    "checkpoint saving is not supported for this session",
                    requireNonNull: true,
                    requireNonEmpty: false));
            // The three revert variants all require a checkpoint id. They differ only in the
            // control method they call (agent state, code, or both) and in the capability flag
            // they check first.
            _server.Post("/agent-sessions/checkpoints/revert-agent", (body, ct) =>
                CheckpointControlAsync(
                    body,
                    ct,
                    static (control, body, ct) => control.RevertAgentStateAsync(
                        RequireString(body, "checkpointId", "checkpoint_id"),
                        ct),
                    static capabilities => capabilities.CanRevertAgentState,
                    "agent-state restore is not supported for this session"));
            _server.Post("/agent-sessions/checkpoints/revert-code", (body, ct) =>
                CheckpointControlAsync(
                    body,
                    ct,
                    static (control, body, ct) => control.RevertCodeAsync(
                        RequireString(body, "checkpointId", "checkpoint_id"),
                        ct),
                    static capabilities => capabilities.CanRevertCode,
                    "code restore is not supported for this session"));
            _server.Post("/agent-sessions/checkpoints/revert", (body, ct) =>
                CheckpointControlAsync(
                    body,
                    ct,
                    static (control, body, ct) => control.RevertAgentStateAndCodeAsync(
                        RequireString(body, "checkpointId", "checkpoint_id"),
                        ct),
                    static capabilities => capabilities.CanRevertBoth,
                    "combined code and agent-state restore is not supported for this session"));
            _server.Post("/v1/background-tasks/cancel", async (body, ct) =>
            {
                // Cancellation is a request: `ok` carries the boolean returned by
                // `RequestCancellationAsync`, and the task id is echoed so the caller can match
                // the reply.
                var taskId = RequireString(body, "taskId", "task_id");
                return new { ok = await _backgroundTasks.RequestCancellationAsync(taskId, ct).ConfigureAwait(false), taskId };
            });
            _server.Post("/agent-sessions/permission/pending", (body, _ct) =>
            {
                var sessionId = RequireString(body, "sessionId", "session_id");
                // The pending list comes from the permission hub for this one session.
                var pending = _permissionHub.Pending(sessionId);
                return Task.FromResult<object>(new { pending });
            });
            _server.Post("/agent-sessions/permission/answer", async (body, _ct) =>
            {
                var sessionId = RequireString(body, "sessionId", "session_id");
                var requestId = RequireString(body, "requestId", "request_id");
                // A missing resolution defaults to `allow`. Any value
                // `PermissionResolutions.TryParse` rejects becomes a 400 with the message
                // `resolution must be allow or deny`.
                var resolution = GetString(body, "resolution") ?? "allow";
                if (!PermissionResolutions.TryParse(resolution, out var parsedResolution))
                    throw new LocalHttpBadRequestException("resolution must be allow or deny");
                var control = new PermissionAnswer(parsedResolution);
                // `Deposit` returns false when no request with this id is pending for the session.
                // This covers a request answered twice, which gets `ok` false rather than an
                // exception.
                if (!_permissionHub.Deposit(sessionId, requestId, control))
                {
                    return new  { ok = false, error = "permission request not pending" };
                }
                return new  { ok = true };
            });
            _server.Post("/agent-sessions/mcp/status", (body, _ct) =>
            {
                var sessionId = RequireString(body, "sessionId", "session_id");
                return Task.FromResult<object>(_mcpHost.GetStatus(sessionId));
            });
            _server.Post("/agent-sessions/mcp/test", async (body, ct) =>
            {
                // Web serializer defaults give camelCase names and case-insensitive matching. A
                // body of JSON `null` becomes an `InvalidOperationException` instead of a null
                // request reaching the MCP host.
                var options = new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web);
                var req = System.Text.Json.JsonSerializer.Deserialize<Dramenex.Daemon.Mcp.McpTestRequest>(body.GetRawText(), options)
                    ?? throw new System.InvalidOperationException("empty body");
                return await _mcpHost.TestAsync(req, ct).ConfigureAwait(false);
            });
            _server.Post("/workflow/mcp/inventory", async (body, ct) =>
            {
                // Inventory and sources do the same thing: deserialize the request, require a
                // non-blank account id, and list workflow sources. They differ only in how the
                // result is wrapped.
                var options = new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web);
                var request = System.Text.Json.JsonSerializer.Deserialize<Dramenex.Daemon.Mcp.WorkflowMcpSourceRequest>(body.GetRawText(), options)
                    ?? throw new System.InvalidOperationException("empty_body");
                // A blank or whitespace account id throws `UnauthorizedAccessException` with
                // `account_required` before any source is listed.
                if (string.IsNullOrWhiteSpace(request.AccountId))
                    throw new System.UnauthorizedAccessException("account_required");
                return new { sources = await _mcpHost.ListWorkflowSourcesAsync(request.AccountId, request.Sources, ct).ConfigureAwait(false) };
            });
            _server.Post("/workflow/mcp/sources", async (body, ct) =>
            {
                var options = new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web);
                var request = System.Text.Json.JsonSerializer.Deserialize<Dramenex.Daemon.Mcp.WorkflowMcpSourceRequest>(body.GetRawText(), options)
                    ?? throw new System.InvalidOperationException("empty_body");
                if (string.IsNullOrWhiteSpace(request.AccountId))
                    throw new System.UnauthorizedAccessException("account_required");
                var sources = await _mcpHost
                    .ListWorkflowSourcesAsync(request.AccountId, request.Sources, ct)
                    .ConfigureAwait(false);
                return new { sources };
            });
            _server.Post("/workflow/mcp/invoke", async (body, ct) =>
            {
                var accountId = RequireString(body, "accountId");
                // Invocation requires `integrations.read` on both the workspace and the workflow
                // resource. `workspaceId` is read twice, once for each resource, and `workflowId`
                // must be present. All of this is checked before the tool name or sources are
                // read.
                RequireWorkflowCaller(
                    body,
                    accountId,
                    "integrations.read",
                    AuthorizationResource.ForWorkspace(accountId, RequireString(body, "workspaceId")),
                    AuthorizationResource.ForWorkflow(accountId, RequireString(body, "workflowId"), null, RequireString(body, "workspaceId")));
                var toolName = RequireString(body, "tool");
                // `sources` must be a JSON array. An array that deserializes to null becomes an
                // empty grant list, so the MCP host always receives a list.
                if (!body.TryGetProperty("sources", out var sourcesElement) ||
                    sourcesElement.ValueKind != JsonValueKind.Array)
                    throw new InvalidOperationException("mcp_sources_required");
                var sources = JsonSerializer.Deserialize<IReadOnlyList<WorkflowMcpServerGrant>>(
                    sourcesElement.GetRawText(),
                    new JsonSerializerOptions(JsonSerializerDefaults.Web)) ??
                    Array.Empty<WorkflowMcpServerGrant>();
                // The tool input defaults to an empty JSON object. Both branches call `Clone` so
                // the element stays valid after the request's JSON document is released.
                var input = body.TryGetProperty("input", out var inputElement)
                    ? inputElement.Clone()
                    : JsonDocument.Parse("{}").RootElement.Clone();
                var invocation = await _mcpHost
                    .InvokeWorkflowToolAsync(accountId, toolName, input, sources, ct)
                    .ConfigureAwait(false);
                return new { ok = true, invocation };
            });
            _server.Post("/workflow/mcp/observe", async (body, ct) =>
            {
                // A body without a `source` property returns an unavailable result with reason
                // `typed_mcp_source_required`, before deserialization or any caller check.
                if (!body.TryGetProperty("source", out _))
                    return new { baseline = default(JsonElement?), unavailable = true, reason = "typed_mcp_source_required" };
                var request = JsonSerializer.Deserialize<WorkflowMcpObserveRequest>(body.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web))
                    ?? throw new InvalidOperationException("empty_body");
                // The activation id is read straight from the body and passed to the caller check
                // together with the workflow, instance and version ids. The deserialized request's
                // own fields supply the account and workspace.
                var activationId = RequireString(body, "activationId");
                RequireWorkflowActivationCaller(
                    body,
                    request.AccountId,
                    request.WorkspaceId,
                    RequireString(body, "workflowId"),
                    RequireString(body, "instanceId"),
                    activationId,
                    RequireString(body, "versionId"));
                // The observation is keyed by the same activation id that was checked.
                var (baseline, reason, changed) = await _mcpHost
                    .ObserveWorkflowSourceAsync(request with { ActivationId = activationId }, ct)
                    .ConfigureAwait(false);
                // `isBaseline` is true only when the returned baseline is a JSON object whose
                // `baseline` property is literally `true`. A missing baseline, a non-object
                // baseline or a `baseline` of any other value gives false.
                var isBaseline = baseline is { ValueKind: JsonValueKind.Object } observed
                    && observed.TryGetProperty("baseline", out var baselineFlag)
                    && baselineFlag.ValueKind == JsonValueKind.True;
                return new
                {
                    baseline,
                    isBaseline,
                    changed,
                    reason
                };
            });
            _server.Post("/workflow/mcp/stop-observation", async (body, ct) =>
            {
                // Deserialization happens first, so a JSON `null` body fails with `empty_body`
                // before any id is read. A missing id then fails in `RequireString` before the
                // caller check runs.
                var request = JsonSerializer.Deserialize<WorkflowMcpStopObservationRequest>(body.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web))
                    ?? throw new InvalidOperationException("empty_body");
                var workspaceId = RequireString(body, "workspaceId");
                var workflowId = RequireString(body, "workflowId");
                var instanceId = RequireString(body, "instanceId");
                var activationId = RequireString(body, "activationId");
                var versionId = RequireString(body, "versionId");
                // The check uses the ids read directly from the body, and the stop call uses the
                // deserialized AccountId and the same activation id that was checked.
                RequireWorkflowActivationCaller(body, request.AccountId, workspaceId, workflowId, instanceId, activationId, versionId);
                await _mcpHost.StopWorkflowObservationAsync(request.AccountId, activationId, ct).ConfigureAwait(false);
                return new { ok = true };
            });
            _server.Post("/workflow/files/execute", async (body, ct) =>
            {
                // Every identifier is required, and the operation must be one of five verbs. An
                // unknown verb is rejected with `unsupported_file_action` before the path or
                // caller is checked.
                var accountId = RequireString(body, "accountId");
                var workspaceId = RequireString(body, "workspaceId");
                var targetId = RequireString(body, "targetId");
                var environmentId = RequireString(body, "executionEnvironmentId");
                var operation = RequireString(body, "operation");
                var path = RequireString(body, "path");
                if (operation is not ("read" or "list" or "write" or "create" or "delete"))
                    throw new LocalHttpBadRequestException("unsupported_file_action");
                // The path must be relative to the workspace. The second argument is true only for
                // `list`, the same flag the commands route uses for its `cwd`, which defaults to
                // `.`.
                if (!IsWorkspaceRelativePath(path, operation == "list")) throw new UnauthorizedAccessException("path_forbidden");
                // Write, create and delete need `machine.files.write`. Read and list need only
                // `machine.files.read`. The caller must hold that action on both the workspace and
                // the target resource.
                var action = operation is "write" or "create" or "delete"
                    ? "machine.files.write" : "machine.files.read";
                RequireWorkflowCaller(body, accountId, action,
                    AuthorizationResource.ForWorkspace(accountId, workspaceId),
                    AuthorizationResource.ForTarget(accountId, targetId));
                // The workspace root is resolved through the execution environment, which checks
                // the requested root against that environment before any RPC is sent.
                var root = _executionEnvironments.RequireWorkspaceRoot(environmentId, RequireString(body, "workspaceRoot"));
                // Each verb maps to one environment RPC method name. The default arm covers
                // `delete`, because the earlier check leaves it as the only remaining verb.
                var method = operation switch
                {
                    "read" => "readFile", "list" => "listDirectory", "write" => "writeFile", "create" => "createDirectory",
                    _ => "deletePath"
                };
                JsonElement payload;
                if (operation == "write")
                {
                    var content = RequireString(body, "content");
                    // The content size limit is measured in UTF-8 bytes before encoding. The
                    // content then travels as Base64 inside the RPC payload.
                    if (Encoding.UTF8.GetByteCount(content) > MaximumWorkflowAgentEventRequestBodyBytes)
                        throw new LocalHttpPayloadTooLargeException();
                    payload = JsonSerializer.SerializeToElement(new { path, content = Convert.ToBase64String(Encoding.UTF8.GetBytes(content)) });
                }
                else if (operation == "create")
                {
                    // Create sends a parent path and a leaf name instead of a full path. For
                    // example, `a/b/c` gives parent `a/b` and name `c`. A bare `c` has an empty
                    // directory name, so the parent becomes `.`.
                    var normalizedPath = NormalizeWorkspacePath(path);
                    var parent = Path.GetDirectoryName(normalizedPath);
                    var name = Path.GetFileName(normalizedPath);
                    payload = JsonSerializer.SerializeToElement(new { parentPath = string.IsNullOrWhiteSpace(parent) ? "." : parent, name });
                }
                else payload = JsonSerializer.SerializeToElement(new { path });
                var response = await _executionEnvironments
                    .HandleRpcAsync(environmentId, root, method, payload, ct).ConfigureAwait(false);
                // An RPC reply whose `success` is literally `false` is returned unchanged, so
                // failures from the environment reach the caller as they are.
                if (response.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False) return response;
                // List results are rebuilt with joined paths. For example, path `src/` and entry
                // `a.txt` give `src` + separator + `a.txt`. A null entry name is filtered out,
                // which leaves just the trimmed path. Size and modified time are kept only when
                // they are JSON numbers; otherwise they are null.
                if (operation == "list" && response.TryGetProperty("entries", out var entries) && entries.ValueKind == JsonValueKind.Array)
                    return new
                    {
                        success = true,
                        entries = entries.EnumerateArray().Select(entry => new
                        {
                            name = GetString(entry, "name"),
                            path = string.Join(Path.DirectorySeparatorChar, new[] { path.TrimEnd('/', '\\'), GetString(entry, "name") ?? "" }.Where(value => value.Length > 0)),
                            type = GetString(entry, "type"),
                            size = entry.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number
                                ? size.GetInt64() : (long?)null,
                            modified = entry.TryGetProperty("modified", out var modified) && modified.ValueKind == JsonValueKind.Number
                                ? modified.GetInt64() : (long?)null
                        }).ToArray()
                    };
                // Create and delete return a synthetic success object that echoes the requested
                // path. Read and write fall through and return the raw RPC response.
                if (operation == "create") return new { success = true, path, created = true };
                if (operation == "delete") return new { success = true, path, deleted = true };
                return response;
            });
            _server.Post("/workflow/native-work/readiness", async (body, ct) =>
            {
                // The body carries the authorized machine/target/workspace scope and the remote
                // execution environment root. Nothing else is trusted from a caller.
                var accountId = RequireString(body, "accountId");
                // The caller check runs before the target and environment comparison, so an
                // unauthorized caller is rejected even when the ids also disagree.
                var workspaceId = RequireString(body, "workspaceId");
                var targetId = RequireString(body, "targetId");
                var environmentId = RequireString(body, "executionEnvironmentId");
                RequireNativeWorkCaller(body, accountId, workspaceId, targetId);
                // Native work runs on its own target machine, and the reusable scope this method builds
                // names that one target/environment.
                if (!string.Equals(targetId, environmentId, StringComparison.Ordinal))
                    throw new UnauthorizedAccessException("target_environment_mismatch");
                // The daemon's stored machine id must be non-blank and must equal the body's
                // `machineId` exactly. A daemon with no machine id rejects every readiness
                // request.
                var workspaceRoot = _executionEnvironments.RequireWorkspaceRoot(environmentId, RequireString(body, "workspaceRoot"));
                var machineId = (await _settingsStore.ReadAsync(ct).ConfigureAwait(false)).MachineId;
                if (string.IsNullOrWhiteSpace(machineId)
                    || !string.Equals(machineId, RequireString(body, "machineId"), StringComparison.Ordinal))
                    throw new UnauthorizedAccessException("machine_binding_mismatch");
                // Without a native worker host, the route reports `Unavailable` with reason
                // `ReverseControlGrantUnavailable` instead of failing. With a host, readiness is
                // queried for the account, machine and target scope.
                var readiness = _nativeWorkerHost is null
                    ? new DurableNativeExecutionWorkerReadiness(
                        DurableNativeExecutionBindingStatus.Unavailable,
                        DurableNativeExecutionBindingReason.ReverseControlGrantUnavailable)
                    : await _nativeWorkerHost.GetReadinessAsync(
                        new DurableNativeExecutionTargetScope(accountId, machineId, targetId), ct).ConfigureAwait(false);
                // Status and reason are sent as enum names, and `accepted` mirrors `IsReady`.
                return new
                {
                    accepted = readiness.IsReady,
                    status = readiness.Status.ToString(),
                    reason = readiness.Reason.ToString()
                };
            });
            // The native loopback and source-preparation route sets register themselves on this
            // same server and receive this class's `RequireNativeWorkCaller` as their
            // authorization delegate. The process-termination dispatcher is configured with the
            // same collaborators but gets no server.
            Dramenex.Daemon.Api.ExecutionNativeLoopbackRoutes.Register(
                _server, _settingsStore, _executionEnvironments, _nativeWorkerHost, RequireNativeWorkCaller);
            Dramenex.Daemon.Api.ExecutionNativeProcessTerminationRoutes.ConfigureServerDispatcher(
                _executionEnvironments, _settingsStore, _nativeWorkerHost);
            Dramenex.Daemon.Api.ExecutionNativeSourcePreparationRoutes.Register(
                _server, _settingsStore, _executionEnvironments, _nativeSourcePreparationHost,
                RequireNativeWorkCaller);
            _server.Post("/workflow/commands/execute", async (body, ct) =>
            {
                var accountId = RequireString(body, "accountId");
                var workspaceId = RequireString(body, "workspaceId");
                var targetId = RequireString(body, "targetId");
                var environmentId = RequireString(body, "executionEnvironmentId");
                // Running commands needs `machine.terminal.use` on both the workspace and the
                // target. This is checked before the workspace root is resolved.
                RequireWorkflowCaller(body, accountId, "machine.terminal.use",
                    AuthorizationResource.ForWorkspace(accountId, workspaceId),
                    AuthorizationResource.ForTarget(accountId, targetId));
                var root = _executionEnvironments.RequireWorkspaceRoot(environmentId, RequireString(body, "workspaceRoot"));
                // A missing `cwd` defaults to `.`, and `cwd` must pass the same workspace-relative
                // check used for directory listing.
                var cwd = GetString(body, "cwd") ?? ".";
                if (!IsWorkspaceRelativePath(cwd, true)) throw new UnauthorizedAccessException("path_forbidden");
                // The timeout defaults to 60,000 ms and is clamped to the range 100 to 900,000 ms.
                // For example, 50 becomes 100 and 1,000,000 becomes 900,000.
                var timeoutMs = Math.Clamp(GetOptionalInt(body, 60_000, "timeoutMs"), 100, 900_000);
                var command = GetString(body, "command");
                // `argv` keeps only the string items of an array. For example, `["ls", 1]` becomes
                // `["ls"]`. Exactly one of `command` or a non-empty `argv` must be supplied;
                // having both, or neither, is a 400.
                var argv = body.TryGetProperty("argv", out var argvElement) && argvElement.ValueKind == JsonValueKind.Array
                    ? argvElement.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String)
                        .Select(item => item.GetString()!).ToArray()
                    : null;
                if (string.IsNullOrWhiteSpace(command) && argv is not { Length: > 0 })
                    throw new LocalHttpBadRequestException("command_required");
                if (!string.IsNullOrWhiteSpace(command) && argv is { Length: > 0 })
                    throw new LocalHttpBadRequestException("command_and_argv_exclusive");
                // The command and each argument are limited to 16,384 UTF-8 bytes apiece. There is
                // no limit on the combined size of `argv`.
                if (Encoding.UTF8.GetByteCount(command ?? "") > 16_384 || argv?.Any(argument =>
                    Encoding.UTF8.GetByteCount(argument) > 16_384) == true) throw new LocalHttpPayloadTooLargeException();
                var rpcPayload = JsonSerializer.SerializeToElement(new { command, cwd, timeout = timeoutMs, argv });
                var response = await _executionEnvironments
                    .HandleRpcAsync(environmentId, root, "bash", rpcPayload, ct).ConfigureAwait(false);
                // exitCode stays null when the field is missing, not a number or does not fit in Int32.
                int? exitCode = response.TryGetProperty("exitCode", out var exit) && exit.ValueKind == JsonValueKind.Number && exit.TryGetInt32(out var code) ? code : null;
                // `timedOut` and `cancelled` are true only when the reply holds a literal JSON
                // `true` for them.
                var timedOut = response.TryGetProperty("timedOut", out var timeout) && timeout.ValueKind == JsonValueKind.True;
                var cancelled = response.TryGetProperty("cancelled", out var cancelledElement)
                    && cancelledElement.ValueKind == JsonValueKind.True;
                // `success` is always true once the RPC returns. `ok` is true when an exit code
                // was parsed or the command timed out or was cancelled, so a nonzero exit still
                // gives `ok` true.
                return new
                {
                    success = true,
                    ok = exitCode is not null || timedOut || cancelled,
                    exitCode,
                    stdout = GetString(response, "stdout"),
                    stderr = GetString(response, "stderr"),
                    error = GetString(response, "error"),
                    timedOut,
                    cancelled
                };
            });
            _server.Post("/workflow/notifications/send", async (body, ct) =>
            {
                var accountId = RequireString(body, "accountId");
                var workflowId = RequireString(body, "workflowId");
                var runId = RequireString(body, "runId");
                var requestId = RequireString(body, "requestId");
                // Sending a notification needs `notifications.manage` on the workflow resource.
                // The size limits are then checked.
                RequireWorkflowCaller(body, accountId, "notifications.manage", AuthorizationResource.ForWorkflow(accountId, workflowId));
                var message = RequireString(body, "message");
                var title = GetString(body, "title") ?? "Workflow notification";
                // The limits are counted in UTF-16 characters: 4,096 for the message, 160 for the
                // title and 256 for the request id. The default title is short enough to pass.
                if (message.Length > 4096 || title.Length > 160 || requestId.Length > 256) throw new LocalHttpPayloadTooLargeException();
                // The delivery target may come from `targetId` or `machineId`. If neither is
                // present it stays null.
                var targetId = GetString(body, "targetId", "machineId");
                // Kind and urgency default to `info` and `normal`. The identifier argument is
                // `workflow:` plus the request id, so repeated sends with the same request id
                // carry the same value.
                var notification = new Dramenex.Wire.SessionNotificationEvent(
                    "workflow", title, message, GetString(body, "kind") ?? "info", GetString(body, "urgency") ?? "normal",
                    GetString(body, "deepLink"), "workflow:" + requestId, null, null, null, requestId, runId);
                // When `EmitAccountNotificationAsync` returns false, the result is reported as
                // `outcome-unknown` rather than as a definite failure. The caller cannot assume
                // the notification was not delivered.
                return await _accountNotifications.EmitAccountNotificationAsync(notification, targetId, ct).ConfigureAwait(false)
                    ? (object)new { delivered = true, ok = true, requestId, status = "success" }
                    : new { delivered = false, ok = false, requestId, error = "notification_delivery_uncertain", status = "outcome-unknown" };
            });
            _server.Post("/workflow/sessions/turn/acceptance", async (body, ct) =>
            {
                var accountId = RequireString(body, "accountId");
                var projectId = RequireString(body, "projectId");
                var workspaceId = RequireString(body, "workspaceId");
                var environmentId = RequireString(body, "executionEnvironmentId");
                var sessionId = RequireString(body, "sessionId");
                var runId = RequireString(body, "runId");
                var nodeId = RequireString(body, "nodeId");
                var instanceId = RequireString(body, "instanceId");
                var versionId = RequireString(body, "versionId");
                // `GetProperty` throws when `attemptNumber` is missing, and `GetInt32` throws when
                // it is not a 32-bit integer. No default attempt is assumed.
                var attemptNumber = body.GetProperty("attemptNumber").GetInt32();
                var caller = RequireWorkflowCaller(
                    body, accountId, "sessions.execute",
                    AuthorizationResource.ForProject(accountId, projectId),
                    AuthorizationResource.ForWorkspace(accountId, workspaceId),
                    AuthorizationResource.ForTarget(accountId, environmentId));
                var settings = await _settingsStore.ReadAsync(ct).ConfigureAwait(false);
                var operationKey = RequireString(body, "operationKey");
                // Four checks must all pass. The caller's principal id must be exactly
                // `workflow-vnext:` + instance + `:` + run + `:` + version; for example, instance
                // `i1`, run `r1` and version `v1` give `workflow-vnext:i1:r1:v1`. The stored
                // machine id must equal `machineId`. The attempt must be at least 1. The operation
                // key must match the `effect` key derived from run, node and attempt.
                if (caller.PrincipalId != $"workflow-vnext:{instanceId}:{runId}:{versionId}" ||
                    settings.MachineId != RequireString(body, "machineId") ||
                    attemptNumber < 1 || operationKey != Dramenex.Contracts.Workflow.WorkflowVNextReceipts.OperationKey(runId, nodeId, attemptNumber, "effect"))
                    throw new UnauthorizedAccessException("workflow_session_turn_authority_invalid");
                // `dispatchAccepted` comes from the turn ledger and reports whether this session
                // already accepted the operation. It is computed only after the authority checks
                // pass.
                return new
                {
                    sessionId,
                    operationKey,
                    dispatchAccepted = _workflowVNextSessionTurnLedger.WasAccepted(accountId, operationKey, sessionId)
                };
            });
            _server.Post("/workflow/sessions/spawn", async (body, ct) =>
            {
                var accountId = RequireString(body, "accountId");
                var projectId = RequireString(body, "projectId");
                var workspaceId = RequireString(body, "workspaceId");
                var machineId = RequireString(body, "machineId");
                var targetId = RequireString(body, "targetId");
                var environmentId = RequireString(body, "executionEnvironmentId");
                var idempotencyKey = RequireString(body, "idempotencyKey");
                var sessionId = RequireString(body, "sessionId");
                var pendingSessionTag = RequireString(body, "pendingSessionTag");
                var model = RequireString(body, "model");
                var providerAccountId = RequireString(body, "providerAccountId");
                var executionGrantToken = RequireString(body, "executionGrantToken");
                // The writer fencing token must be a JSON number that fits in Int64 and is at
                // least 1. For example, `0`, `1.5` and a string all fail with the same 400.
                if (!body.TryGetProperty("writerFencingToken", out var fencingElement)
                    || fencingElement.ValueKind != JsonValueKind.Number
                    || !fencingElement.TryGetInt64(out var writerFencingToken)
                    || writerFencingToken < 1)
                    throw new LocalHttpBadRequestException("writerFencingToken is required");
                // Between 1 and 16 leases are required. Each name must start with `wprl_` and each
                // value must be a string starting with `wpcl_`. A duplicate property name makes
                // `Dictionary.Add` throw.
                if (!body.TryGetProperty("providerCredentialLeases", out var leasesElement)
                    || leasesElement.ValueKind != JsonValueKind.Object
                    || leasesElement.EnumerateObject().Count() is < 1 or > 16)
                    throw new LocalHttpBadRequestException("providerCredentialLeases is required");
                var providerLeases = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var lease in leasesElement.EnumerateObject())
                {
                    if (!lease.Name.StartsWith("wprl_", StringComparison.Ordinal) ||
                        lease.Value.ValueKind != JsonValueKind.String ||
                        !(lease.Value.GetString()?.StartsWith("wpcl_", StringComparison.Ordinal) ?? false))
                        throw new LocalHttpBadRequestException("providerCredentialLeases is invalid");
                    providerLeases.Add(lease.Name, lease.Value.GetString()!);
                }
                // The reservation hash is the lowercase hex SHA-256 of the trimmed idempotency
                // key, always 64 characters. The pending tag must equal `pending:workflow-vnext:`
                // + that hash + `:dispatching` exactly, so the tag and the key must come from the
                // same reservation.
                var reservationHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes(idempotencyKey.Trim()))).ToLowerInvariant();
                const int MaxSessionIdLength = 200;
                const string WorkflowGrantTokenPrefix = "wgrt_";
                const int MinimumWorkflowGrantTokenLength = 40;
                // The session id must start with `sess_` and be no longer than 200 characters. The
                // grant token must start with `wgrt_` and be at least 40 characters long.
                if (sessionId.Length > MaxSessionIdLength || !sessionId.StartsWith("sess_", StringComparison.Ordinal) ||
                    executionGrantToken.Length < MinimumWorkflowGrantTokenLength ||
                    !executionGrantToken.StartsWith(WorkflowGrantTokenPrefix, StringComparison.Ordinal) ||
                    !string.Equals(pendingSessionTag, "pending:workflow-vnext:" + reservationHash + ":dispatching", StringComparison.Ordinal))
                    throw new LocalHttpBadRequestException("workflow_session_admission_invalid");
                var settings = await _settingsStore.ReadAsync(ct).ConfigureAwait(false);
                // The machine check runs before the caller check. A daemon with a blank machine id
                // rejects every workflow spawn.
                if (string.IsNullOrWhiteSpace(settings.MachineId) ||
                    !string.Equals(settings.MachineId, machineId, StringComparison.Ordinal))
                    throw new UnauthorizedAccessException("workflow_machine_mismatch");
                var caller = RequireWorkflowCaller(body, accountId, "sessions.execute",
                    AuthorizationResource.ForProject(accountId, projectId),
                    AuthorizationResource.ForWorkspace(accountId, workspaceId),
                    AuthorizationResource.ForTarget(accountId, targetId));
                // The session-turn binding is optional; an absent or `null` value leaves it null.
                // When present, it must repeat exactly this request's account, machine, operation
                // key, fencing token and target ids. Its turn id must be computed from the
                // idempotency key, its fingerprint must be 40 to 80 characters long, and its
                // caller must match the authorized caller. The caller's allowed actions and
                // resource kinds must be exactly the listed sequences, in that order.
                Dramenex.Contracts.Workflow.WorkflowVNextSessionTurnBinding? sessionTurnBinding = null;
                if (body.TryGetProperty("workflowSessionTurnBinding", out var bindingElement) &&
                    bindingElement.ValueKind != JsonValueKind.Null)
                {
                    sessionTurnBinding = JsonSerializer.Deserialize<Dramenex.Contracts.Workflow.WorkflowVNextSessionTurnBinding>(
                            bindingElement.GetRawText(), WorkflowSessionTurnJsonOptions)
                        ?? throw new LocalHttpBadRequestException("workflow_session_turn_binding_invalid");
                    var bindingCaller = sessionTurnBinding.Caller;
                    var bindingTarget = sessionTurnBinding.Target;
                    if (sessionTurnBinding.AccountId != accountId || sessionTurnBinding.MachineId != machineId ||
                        sessionTurnBinding.OperationKey != idempotencyKey || sessionTurnBinding.WriterFencingToken != writerFencingToken ||
                        !Dramenex.Contracts.Workflow.WorkflowVNextSessionTurnPolicy.IsKnownPurpose(sessionTurnBinding.Purpose) ||
                        sessionTurnBinding.TurnId != Dramenex.Contracts.Workflow.WorkflowVNextSessionTurnPolicy.ComputeTurnId(idempotencyKey) ||
                        sessionTurnBinding.RequestFingerprint.Length is < 40 or > 80 || bindingTarget.SessionId != sessionId ||
                        bindingTarget.ProjectId != projectId || bindingTarget.WorkspaceId != workspaceId ||
                        bindingTarget.TargetId != targetId ||
                        bindingTarget.ExecutionEnvironmentId != environmentId ||
                        bindingCaller.AccountId != caller.AccountId ||
                        bindingCaller.PrincipalId != caller.PrincipalId || bindingCaller.PrincipalKind != caller.PrincipalKind ||
                        bindingCaller.ApplicationId != caller.ApplicationId ||
                        bindingCaller.AllowedActions is null || !bindingCaller.AllowedActions.SequenceEqual(["sessions.execute"], StringComparer.Ordinal) ||
                        bindingCaller.AllowedResourceKinds is null || !bindingCaller.AllowedResourceKinds.SequenceEqual(
                            ["account", "project", "workspace", "target", "workflow", "execution", "session"], StringComparer.Ordinal))
                        throw new LocalHttpBadRequestException("workflow_session_turn_binding_invalid");
                }
                // The session directory is resolved through the execution environment. The
                // reserved session id is passed both as `SessionId` and as `ReservedSessionId`.
                var directory = _executionEnvironments
                    .RequireWorkspaceRoot(environmentId, RequireString(body, "directory"));
                // New-directory creation is always disabled for workflow spawns. `SessionPurpose`
                // is derived from the binding's purpose only when a binding was supplied.
                var options = new Dramenex.Daemon.Sessions.SpawnSessionOptions
                {
                    Directory = directory,
                    MachineId = machineId,
                    ExecutionEnvironmentId = environmentId,
                    SessionId = sessionId,
                    WorkspaceId = workspaceId,
                    ProjectId = projectId,
                    Agent = "codeAgent",
                    ApprovedNewDirectoryCreation = false,
                    PendingSessionTag = pendingSessionTag,
                    ReservedSessionId = sessionId,
                    Model = model,
                    IntegrationAccountId = providerAccountId,
                    ExecutionGrantToken = executionGrantToken,
                    ProviderCredentialLeases = providerLeases,
                    WriterFencingToken = writerFencingToken,
                    WorkflowSessionTurnBinding = sessionTurnBinding,
                    SessionPurpose = sessionTurnBinding is null
                        ? null
                        : Dramenex.Contracts.Workflow.WorkflowVNextSessionTurnPolicy.SessionPurpose(sessionTurnBinding.Purpose)
                };
                var result = await _spawner.SpawnAsync(options, ct).ConfigureAwait(false);
                // Only a result `Type` of `success` counts as success. Any other result is
                // reported as `session_spawn_failed` with status `outcome-unknown`, which does not
                // say whether the session was started.
                return result.Type == "success"
                    ? (object)new { ok = true, sessionId = result.SessionId, directory, error = (string?)null }
                    : new { ok = false, sessionId = (string?)null, directory, error = "session_spawn_failed", status = "outcome-unknown" };
            });
            _server.Post("/workflow/sessions/turn/start", async (body, ct) =>
            {
                // Deserialization reads the body element directly with the shared turn options. A
                // JSON `null` becomes a 400 before the machine check.
                var request = JsonSerializer
                    .Deserialize<Dramenex.Contracts.Workflow.WorkflowVNextSessionTurnRequest>(body, WorkflowSessionTurnJsonOptions)
                    ?? throw new LocalHttpBadRequestException("workflow_session_turn_request_invalid");
                // The start, status and cancel turn routes repeat the same two checks in the same
                // order. First the stored machine id must equal the request's machine id. Then
                // `RequireWorkflowSessionTurnCaller` validates the caller, target, workflow
                // identity, attempt, owner, fencing token, operation key and turn id.
                if ((await _settingsStore.ReadAsync(ct).ConfigureAwait(false)).MachineId != request.MachineId)
                    throw new UnauthorizedAccessException("workflow_machine_mismatch");
                RequireWorkflowSessionTurnCaller(
                    body, request.AccountId, request.MachineId, request.Caller, request.Target,
                    request.WorkflowId, request.InstanceId, request.PublishedVersionId,
                    request.RunId, request.NodeId, request.AttemptNumber,
                    request.ExecutionOwner, request.WriterFencingToken,
                    request.OperationKey, request.TurnId);
                return _turnRouter.StartWorkflowVNextSessionTurn(request);
            });
            _server.Post("/workflow/sessions/turn/status", async (body, ct) =>
            {
                var request = JsonSerializer
                    .Deserialize<Dramenex.Contracts.Workflow.WorkflowVNextSessionTurnStatusRequest>(body, WorkflowSessionTurnJsonOptions)
                    ?? throw new LocalHttpBadRequestException("workflow_session_turn_status_invalid");
                if ((await _settingsStore.ReadAsync(ct).ConfigureAwait(false)).MachineId != request.MachineId)
                    throw new UnauthorizedAccessException("workflow_machine_mismatch");
                RequireWorkflowSessionTurnCaller(
                    body, request.AccountId, request.MachineId, request.Caller, request.Target,
                    request.WorkflowId, request.InstanceId, request.PublishedVersionId,
                    request.RunId, request.NodeId, request.AttemptNumber,
                    request.ExecutionOwner, request.WriterFencingToken,
                    request.OperationKey, request.TurnId);
                return _turnRouter.GetWorkflowVNextSessionTurnStatus(request);
            });
            _server.Post("/workflow/sessions/turn/cancel", async (body, ct) =>
            {
                var request = JsonSerializer
                    .Deserialize<Dramenex.Contracts.Workflow.WorkflowVNextSessionTurnStatusRequest>(body, WorkflowSessionTurnJsonOptions)
                    ?? throw new LocalHttpBadRequestException("workflow_session_turn_cancel_invalid");
                if ((await _settingsStore.ReadAsync(ct).ConfigureAwait(false)).MachineId != request.MachineId)
                    throw new UnauthorizedAccessException("workflow_machine_mismatch");
                RequireWorkflowSessionTurnCaller(
                    body, request.AccountId, request.MachineId, request.Caller, request.Target,
                    request.WorkflowId, request.InstanceId, request.PublishedVersionId,
                    request.RunId, request.NodeId, request.AttemptNumber,
                    request.ExecutionOwner, request.WriterFencingToken,
                    request.OperationKey, request.TurnId);
                return _turnRouter.CancelWorkflowVNextSessionTurn(request);
            });
            _server.Post("/workflow/files/stat", (body, _ct) =>
            {
                // The path may be sent as `path` or `Path`. Any path containing `..` or any rooted
                // path is refused before it is combined with the home directory.
                var rawPath = RequireString(body, "path", "Path");
                if (rawPath.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(rawPath))
                {
                    return Task.FromResult<object>(new
                    {
                        success = false,
                        error = "path_forbidden"
                    });
                }
                var homeRoot = Path.GetFullPath(_paths.HomeDir);
                // After the full path is resolved, it must still begin with the full home root.
                // The comparison ignores case only on Windows.
                var candidate = Path.GetFullPath(Path.Combine(homeRoot, rawPath));
                if (!candidate.StartsWith(homeRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                {
                    return Task.FromResult<object>(new
                    {
                        success = false,
                        error = "path_forbidden"
                    });
                }
                // Both file and directory information are built for the same path. `exists` is
                // true if either exists, `isDirectory` follows the directory check, and `size` is
                // set only for a file.
                var fi = new FileInfo(candidate);
                var di = new DirectoryInfo(candidate);
                var exists = fi.Exists || di.Exists;
                var isDirectory = di.Exists;
                var size = fi.Exists ? fi.Length : (long?)null;
                return Task.FromResult<object>(new
                {
                    success = true,
                    path = rawPath,
                    exists,
                    isDirectory = isDirectory,
                    size
                });
            });
            _server.Post("/agent-sessions/ci-runs/list", async (body, ct) =>
            {
                // Each CI-run route requires a session id but passes the whole body to the CI-run
                // service, which reads its remaining fields itself.
                var sessionId = RequireString(body, "sessionId", "session_id");
                return await _ciRuns.ListAsync(sessionId, body, ct).ConfigureAwait(false);
            });
            _server.Post("/agent-sessions/ci-runs/get", async (body, ct) =>
            {
                var sessionId = RequireString(body, "sessionId", "session_id");
                return await _ciRuns.GetAsync(sessionId, body, ct).ConfigureAwait(false);
            });
            _server.Post("/agent-sessions/ci-runs/cancel", async (body, ct) =>
            {
                var sessionId = RequireString(body, "sessionId", "session_id");
                return await _ciRuns.CancelAsync(sessionId, body, ct).ConfigureAwait(false);
            });
            _server.Post("/agent-sessions/ci-runs/retry", async (body, ct) =>
            {
                var sessionId = RequireString(body, "sessionId", "session_id");
                return await _ciRuns.RetryAsync(sessionId, body, ct).ConfigureAwait(false);
            });
            _server.Post("/agent-sessions/ci-runs/watch", async (body, ct) =>
            {
                var sessionId = RequireString(body, "sessionId", "session_id");
                return await _ciRuns.WatchAsync(sessionId, body, ct).ConfigureAwait(false);
            });
            // The blocking scan returns the full result. The start and status routes split the
            // same work into a scan id and later polls.
            _server.Post("/import/scan", async (_body, ct) =>
            {
                return await _importer.ScanAsync(ct).ConfigureAwait(false);
            });
            _server.Post("/import/scan/start", async (_body, _ct) =>
            {
                var scanId = await _importer.StartScanAsync().ConfigureAwait(false);
                return new { scanId };
            });
            _server.Post("/import/scan/status", (body, _ct) =>
            {
                var scanId = RequireString(body, "scanId", "scan_id");
                // An unknown scan id gets a synthetic finished status with an error telling the
                // client to scan again, instead of a not-found error.
                var status = _importer.GetScanStatus(scanId)
                    ?? new ImportScanStatus(scanId, Finished: true, Cancelled: false, Result: null,
                        Error: "History scan expired or the daemon restarted. Retry to scan again.");
                return Task.FromResult<object>(status);
            });
            _server.Post("/import/scan/cancel", (body, _ct) =>
            {
                var scanId = RequireString(body, "scanId", "scan_id");
                // Cancel always answers `ok` true, whether or not the scan id is known.
                _importer.CancelScan(scanId);
                return Task.FromResult<object>(new { ok = true });
            });
            _server.Post("/import/run/start", async (body, _ct) =>
            {
                var request = ParseImportRunRequest(body);
                var run = await _importer.StartRunAsync(request).ConfigureAwait(false);
                return new { runId = run };
            });
            _server.Post("/import/run/status", (body, _ct) =>
            {
                var runId = RequireString(body, "runId", "run_id");
                // Unlike scan status, an unknown import or distill run id returns an object with
                // `run_not_found` instead of a synthetic status.
                var status = (object?)_importer.GetStatus(runId) ?? new { error = "run_not_found" };
                return Task.FromResult<object>(status);
            });
            _server.Post("/import/distill/start", async (body, _ct) =>
            {
                var request = ParseDistillRunRequest(body);
                var distillRunId = await _distiller.StartRunAsync(request).ConfigureAwait(false);
                // The same distill run id is returned as both `runId` and `distillRunId`, so
                // clients reading either field get the id.
                return new { runId = distillRunId, distillRunId };
            });
            _server.Post("/import/distill/status", (body, _ct) =>
            {
                var distillRunId = RequireString(body, "distillRunId", "runId", "run_id");
                var status = (object?)_distiller.GetStatus(distillRunId) ?? new { error = "run_not_found" };
                return Task.FromResult<object>(status);
            });
            _server.Post("/import/distill/commit", async (body, ct) =>
            {
                var request = ParseDistillCommitRequest(body);
                return await _distiller.CommitAsync(request, ct).ConfigureAwait(false);
            });
            _server.Post("/workspaces/memory-pack/status", (body, _ct) =>
            {
                // Declared sections are parsed from the body before the memory-pack wrapper runs.
                // Only the status route passes them to `BuildMemoryStatus`.
                var declaredSections = ParseDeclaredSections(body);
                return MemoryPackHttpAsync(body, (request) =>
                {
                    var status = BuildMemoryStatus(
                        request.WorkspaceId,
                        request.Cwd,
                        request.MemoryRoot,
                        declaredSections);
                    return Task.FromResult<object>(status);
                });
            });
            _server.Post("/workspaces/memory-pack/read", (body, ct) =>
            {
                var kind = RequireString(body, "kind");
                var slug = RequireString(body, "slug");
                return MemoryPackHttpAsync(body, async (request) =>
                {
                    // Read, write and delete each check that the slug matches the pack's slug
                    // pattern. They then check that the resolved path lies under the pack root
                    // before touching the file.
                    var pack = LoadMemoryPack(request.WorkspaceId, request.Cwd, request.MemoryRoot);
                    if (!Dramenex.CodeAgent.Memory.WorkspaceMemoryPack.SlugPattern.IsMatch(slug))
                    {
                        throw new ArgumentException($"Invalid slug '{slug}'.");
                    }
                    var path = ResolveMemoryPath(pack.Root, kind, slug);
                    if (!pack.Root.ContainsPath(path))
                    {
                        throw new UnauthorizedAccessException("Path escapes the workspace memory root.");
                    }
                    var exists = File.Exists(path);
                    // A missing file is not an error: the reply has `exists` false and `content`
                    // null.
                    var content = exists ? await File.ReadAllTextAsync(path, ct).ConfigureAwait(false) : null;
                    return new { success = true, exists, content };
                });
            });
            _server.Post("/workspaces/memory-pack/init-skeleton", (body, _ct) =>
            {
                return MemoryPackHttpAsync(body, (request) =>
                {
                    var pack = LoadMemoryPack(request.WorkspaceId, request.Cwd, request.MemoryRoot);
                    pack.EnsureSkeleton();
                    var status = BuildMemoryStatus(
                        request.WorkspaceId,
                        request.Cwd,
                        request.MemoryRoot);
                    return Task.FromResult<object>(status);
                });
            });
            _server.Post("/workspaces/memory-pack/write", async (body, ct) =>
            {
                var kind = RequireString(body, "kind");
                var slug = RequireString(body, "slug");
                var content = GetString(body, "content") ?? string.Empty;
                return await MemoryPackHttpAsync(body, async (request) =>
                {
                    var pack = LoadMemoryPack(request.WorkspaceId, request.Cwd, request.MemoryRoot);
                    // Write creates the pack directories first and throws `IOException` if that
                    // fails. The status is rebuilt after the file is written so the response
                    // reflects the new content.
                    if (!pack.Root.EnsureDirectories())
                    {
                        throw new IOException($"Cannot create memory pack root at '{pack.Root.Root}'.");
                    }
                    if (!Dramenex.CodeAgent.Memory.WorkspaceMemoryPack.SlugPattern.IsMatch(slug))
                    {
                        throw new ArgumentException($"Invalid slug '{slug}'.");
                    }
                    var path = ResolveMemoryPath(pack.Root, kind, slug);
                    if (!pack.Root.ContainsPath(path))
                    {
                        throw new UnauthorizedAccessException("Path escapes the workspace memory root.");
                    }
                    await File.WriteAllTextAsync(path, content, ct).ConfigureAwait(false);
                    var status = BuildMemoryStatus(
                        request.WorkspaceId,
                        request.Cwd,
                        request.MemoryRoot);
                    return status;
                }).ConfigureAwait(false);
            });
            _server.Post("/workspaces/memory-pack/tools-config/read", (body, ct) =>
            {
                return MemoryPackHttpAsync(body, async request =>
                {
                    // When the project tools override file is absent, a default document with an
                    // empty `tools` array is validated and returned, with `exists` false.
                    var overridePath = ResolveProjectToolsPath(request.Cwd);
                    var exists = File.Exists(overridePath);
                    var content = exists
                        ? await File.ReadAllTextAsync(overridePath, ct).ConfigureAwait(false)
                        : "{\n  \"tools\": []\n}\n";
                    var validation = ProjectToolRegistry.ValidateContent(content, DefaultTools.Build());
                    return new
                    {
                        success = true,
                        exists,
                        content,
                        inventory = validation.Inventory,
                        diagnostics = validation.Diagnostics,
                        templateIsDocumented = true
                    };
                });
            });
            _server.Post("/workspaces/memory-pack/tools-config/write", async (body, ct) =>
            {
                var content = GetString(body, "content")
                              ?? throw new LocalHttpBadRequestException("Project tools content is required.");
                // The content limit is compared against `content.Length`, which counts UTF-16
                // characters, using the same constant the file-write route compares against UTF-8
                // bytes.
                if (content.Length > MaximumWorkflowAgentEventRequestBodyBytes)
                    throw new LocalHttpBadRequestException("Project tools content exceeds 256 KiB.");
                return await MemoryPackHttpAsync(body, async request =>
                {
                    // Invalid content is reported with its diagnostics, and nothing is written.
                    // Credentials are read only after validation passes.
                    var validation = ProjectToolRegistry.ValidateContent(content, DefaultTools.Build());
                    if (!validation.IsValid)
                    {
                        return new
                        {
                            success = false,
                            error = "invalid_project_tools",
                            inventory = validation.Inventory,
                            diagnostics = validation.Diagnostics,
                            templateIsDocumented = true
                        };
                    }
                    // Writing needs stored credentials whose token resolves to a non-blank memory
                    // account id. Either failure throws `InvalidOperationException` before any
                    // file is written.
                    var creds = await _credentialsStore.ReadAsync(ct).ConfigureAwait(false)
                                ?? throw new InvalidOperationException(
                                    "Authenticated account credentials are required to write project tools configuration.");
                    var accountId = _accountContext.ResolveMemoryAccountId(
                        CoreAuthTokenContextParser.ParseToken(creds.Token));
                    if (string.IsNullOrWhiteSpace(accountId))
                        throw new InvalidOperationException(
                            "A trusted account identity is required to write project tools configuration.");
                    await WriteProjectToolsConfigAsync(
                        accountId, _paths, request.Cwd, content, ct).ConfigureAwait(false);
                    return new
                    {
                        success = true,
                        exists = true,
                        content,
                        inventory = validation.Inventory,
                        diagnostics = validation.Diagnostics,
                        templateIsDocumented = true
                    };
                }).ConfigureAwait(false);
            });
            _server.Post("/workspaces/memory-pack/delete", (body, _ct) =>
            {
                var kind = RequireString(body, "kind");
                var slug = RequireString(body, "slug");
                return MemoryPackHttpAsync(body, (request) =>
                {
                    // Only `agent`, `workflow`, `team` and `skill` items can be deleted. Any other
                    // kind throws before the pack is loaded.
                    switch (kind)
                    {
                        case "agent":
                        case "workflow":
                        case "team":
                        case "skill":
                            break;
                        default:
                            throw new ArgumentException($"Memory item kind '{kind}' cannot be deleted.");
                    }
                    var pack = LoadMemoryPack(request.WorkspaceId, request.Cwd, request.MemoryRoot);
                    if (!Dramenex.CodeAgent.Memory.WorkspaceMemoryPack.SlugPattern.IsMatch(slug))
                    {
                        throw new ArgumentException($"Invalid slug '{slug}'.");
                    }
                    var path = ResolveMemoryPath(pack.Root, kind, slug);
                    if (!pack.Root.ContainsPath(path))
                    {
                        throw new UnauthorizedAccessException("Path escapes the workspace memory root.");
                    }
                    // Deleting a file that does not exist is not an error; the updated status is
                    // returned either way.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    var status = BuildMemoryStatus(
                        request.WorkspaceId,
                        request.Cwd,
                        request.MemoryRoot);
                    return Task.FromResult<object>(status);
                });
            });
            _server.Post("/workspaces/memory-pack/save-env", (body, _ct) =>
            {
                var values = ParseStringMap(body, "values");
                return MemoryPackHttpAsync(body, (request) =>
                {
                    var pack = LoadMemoryPack(request.WorkspaceId, request.Cwd, request.MemoryRoot);
                    // Saving environment values creates the pack directories first, then returns
                    // the refreshed status.
                    pack.Root.EnsureDirectories();
                    pack.Environment.SaveValues(values);
                    var status = BuildMemoryStatus(
                        request.WorkspaceId,
                        request.Cwd,
                        request.MemoryRoot);
                    return Task.FromResult<object>(status);
                });
            });
            _server.Post("/workspaces/memory-pack/list-secrets", (body, _ct) =>
            {
                return MemoryPackHttpAsync(body, (request) =>
                {
                    var pack = LoadMemoryPack(request.WorkspaceId, request.Cwd, request.MemoryRoot);
                    // The vault is resolved from the home directory, workspace id and cwd, and a
                    // null vault throws. Listing first runs the environment migration into the
                    // vault, with a null cwd passed as an empty string.
                    var vault = Dramenex.CodeAgent.Memory.ProjectSecretsVault.TryCreate(_paths.HomeDir, request.WorkspaceId, request.Cwd)
                        ?? throw new InvalidOperationException("Cannot resolve project secrets vault.");
                    Dramenex.CodeAgent.Memory.ProjectEnvironmentMigration.EnsureMigrated(request.Cwd ?? string.Empty, pack.Environment, vault);
                    return Task.FromResult<object>(new { success = true, names = vault.ListNames() });
                });
            });
            _server.Post("/workspaces/memory-pack/set-secret", (body, _ct) =>
            {
                var name = RequireString(body, "name");
                var value = RequireString(body, "value");
                return MemoryPackHttpAsync(body, (request) =>
                {
                    var pack = LoadMemoryPack(request.WorkspaceId, request.Cwd, request.MemoryRoot);
                    pack.Root.EnsureDirectories();
                    var vault = Dramenex.CodeAgent.Memory.ProjectSecretsVault.TryCreate(_paths.HomeDir, request.WorkspaceId, request.Cwd)
                        ?? throw new InvalidOperationException("Cannot resolve project secrets vault.");
                    // After setting or deleting a project secret, the vault's meta file in the
                    // pack's environment directory is synced. The response lists the vault's names
                    // after the change.
                    vault.Set(name, value);
                    vault.SyncMetaFile(pack.Environment.EnvironmentDir);
                    return Task.FromResult<object>(new { success = true, names = vault.ListNames() });
                });
            });
            _server.Post("/workspaces/memory-pack/delete-secret", (body, _ct) =>
            {
                var name = RequireString(body, "name");
                return MemoryPackHttpAsync(body, (request) =>
                {
                    var pack = LoadMemoryPack(request.WorkspaceId, request.Cwd, request.MemoryRoot);
                    var vault = Dramenex.CodeAgent.Memory.ProjectSecretsVault.TryCreate(_paths.HomeDir, request.WorkspaceId, request.Cwd)
                        ?? throw new InvalidOperationException("Cannot resolve project secrets vault.");
                    vault.Delete(name);
                    vault.SyncMetaFile(pack.Environment.EnvironmentDir);
                    return Task.FromResult<object>(new { success = true, names = vault.ListNames() });
                });
            });
            _server.Post("/workspaces/memory-pack/get-secret", (body, _ct) =>
            {
                var name = RequireString(body, "name");
                return MemoryPackHttpAsync(body, (request) =>
                {
                    var vault = Dramenex.CodeAgent.Memory.ProjectSecretsVault.TryCreate(_paths.HomeDir, request.WorkspaceId, request.Cwd)
                        ?? throw new InvalidOperationException("Cannot resolve project secrets vault.");
                    // A missing secret or a null value throws `Secret not found`. The response
                    // echoes the trimmed name together with the value.
                    if (!vault.TryGetValue(name, out var value) || value is null)
                        throw new InvalidOperationException("Secret not found.");
                    return Task.FromResult<object>(new { success = true, name = name.Trim(), value });
                });
            });
            _server.Post("/agent-sessions/env/status", (body, _ct) =>
            {
                // The session environment routes mirror the project ones, but take a session id
                // from `SessionEnvHttpAsync` and use the per-session store or vault under the home
                // directory.
                return SessionEnvHttpAsync(body, sessionId =>
                {
                    var status = BuildSessionEnvStatus(sessionId);
                    return Task.FromResult<object>(status);
                });
            });
            _server.Post("/agent-sessions/env/save-env", (body, _ct) =>
            {
                var values = ParseStringMap(body, "values");
                return SessionEnvHttpAsync(body, sessionId =>
                {
                    var store = Dramenex.CodeAgent.Memory.SessionEnvironment.TryCreateStore(_paths.HomeDir, sessionId)
                        ?? throw new InvalidOperationException("Cannot resolve session environment store.");
                    store.SaveValues(values);
                    var status = BuildSessionEnvStatus(sessionId);
                    return Task.FromResult<object>(status);
                });
            });
            _server.Post("/agent-sessions/env/list-secrets", (body, _ct) =>
            {
                return SessionEnvHttpAsync(body, sessionId =>
                {
                    var vault = Dramenex.CodeAgent.Memory.SessionEnvironment.TryCreateVault(_paths.HomeDir, sessionId)
                        ?? throw new InvalidOperationException("Cannot resolve session secrets vault.");
                    return Task.FromResult<object>(new { success = true, names = vault.ListNames() });
                });
            });
            _server.Post("/agent-sessions/env/set-secret", (body, _ct) =>
            {
                var name = RequireString(body, "name");
                var value = RequireString(body, "value");
                return SessionEnvHttpAsync(body, sessionId =>
                {
                    var vault = Dramenex.CodeAgent.Memory.SessionEnvironment.TryCreateVault(_paths.HomeDir, sessionId)
                        ?? throw new InvalidOperationException("Cannot resolve session secrets vault.");
                    // Session secret set and delete do not sync a meta file, unlike the project
                    // vault routes.
                    vault.Set(name, value);
                    return Task.FromResult<object>(new { success = true, names = vault.ListNames() });
                });
            });
            _server.Post("/agent-sessions/env/delete-secret", (body, _ct) =>
            {
                var name = RequireString(body, "name");
                return SessionEnvHttpAsync(body, sessionId =>
                {
                    var vault = Dramenex.CodeAgent.Memory.SessionEnvironment.TryCreateVault(_paths.HomeDir, sessionId)
                        ?? throw new InvalidOperationException("Cannot resolve session secrets vault.");
                    vault.Delete(name);
                    return Task.FromResult<object>(new { success = true, names = vault.ListNames() });
                });
            });
            _server.Post("/agent-sessions/env/get-secret", (body, _ct) =>
            {
                var name = RequireString(body, "name");
                return SessionEnvHttpAsync(body, sessionId =>
                {
                    var vault = Dramenex.CodeAgent.Memory.SessionEnvironment.TryCreateVault(_paths.HomeDir, sessionId)
                        ?? throw new InvalidOperationException("Cannot resolve session secrets vault.");
                    if (!vault.TryGetValue(name, out var value) || value is null)
                        throw new InvalidOperationException("Secret not found.");
                    return Task.FromResult<object>(new { success = true, name = name.Trim(), value });
                });
            });
            _server.Post("/workspaces/memory-pack/workflow-run/start", (body, _ct) =>
            {
                var slug = RequireString(body, "slug");
                // The run id is optional. When it is absent, a new GUID in `N` format (32 hex
                // digits, no hyphens) is used, so each call without an id starts a separate run.
                var runId = GetString(body, "runId", "run_id") ?? Guid.NewGuid().ToString("N");
                var sessionId = GetString(body, "sessionId", "session_id");
                var inputs = ParseStringMap(body, "inputs");
                var integrationAccountId = GetString(body, "integrationAccountId", "integration_account_id");
                var requestModel = GetString(body, "model");
                return MemoryPackHttpAsync(body, async (request) =>
                {
                    CleanupWorkflowRuns();
                    // Finished runs are cleaned up first. A run with the same id that is still
                    // running is returned as it is, so repeating a start with the same run id does
                    // not launch a second execution.
                    if (_workflowRuns.TryGetValue(runId, out var existingRun) && existingRun.Running)
                    {
                        return existingRun.ToDto();
                    }

                    // Provider authorization is claimed before the run state exists. Its
                    // credential session id is recorded on the state and cleared from the LLM
                    // cache when the run ends.
                    var providerAuthorization = await ClaimWorkflowProviderAsync(body, _ct).ConfigureAwait(false);
                    var state = new WorkflowRunState(
                        runId,
                        request.WorkspaceId,
                        slug,
                        new PendingWorkflowGateBroker(),
                        PersistWorkflowRun)
                    {
                        SessionId = sessionId,
                        IntegrationAccountId = integrationAccountId,
                        RequestModel = requestModel,
                        CredentialSessionId = providerAuthorization.CredentialSessionId
                    };
                    // The order matters. The run is registered in `_workflowRuns`, persisted and
                    // marked running before its background task starts, so status queries can find
                    // it as soon as this handler returns.
                    _workflowRuns[state.RunId] = state;
                    PersistWorkflowRun(state);
                    _activeRunRegistry.MarkRunning(state.RunId);

                    await StartWorkflowBackgroundTaskAsync(state).ConfigureAwait(false);
                    state.AddEvent(new
                    {
                        type = "run_started",
                        step = slug,
                        stepId = slug,
                        data = $"Workflow run {state.RunId} started.",
                        running = true
                    });

                    // Execution runs on an unawaited task, and the handler returns the state's DTO
                    // immediately. Success, cancellation and failure each set the state and
                    // complete the background task with a matching status.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await ExecuteWorkflowRunAsync(
                                    state,
                                    request,
                                    slug,
                                    inputs,
                                    providerAuthorization,
                                    state.CancellationToken)
                                .ConfigureAwait(false);
                            state.Complete();
                            await CompleteWorkflowBackgroundTaskAsync(state, "succeeded", "Workflow completed.", null).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            _logger.LogInformation("Workflow run cancelled: runId={RunId} slug={Slug}.", state.RunId, slug);
                            state.MarkCancelled();
                            await CompleteWorkflowBackgroundTaskAsync(state, "cancelled", "Workflow cancelled.", null).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Workflow run failed: runId={RunId} slug={Slug}.", state.RunId, slug);
                            state.Fail(ex.Message);
                            await CompleteWorkflowBackgroundTaskAsync(state, "failed", "Workflow failed.", "workflow_failed").ConfigureAwait(false);
                        }
                        finally
                        {
                            // The `finally` block disposes the cancellation registration and
                            // clears the cached LLM session for every outcome, including failure
                            // and cancellation.
                            state.BackgroundTaskCancellationRegistration?.Dispose();
                            _llmCache.ClearSession(providerAuthorization.CredentialSessionId);
                        }
                    });

                    return state.ToDto();
                });
            });
            _server.Post("/workspaces/memory-pack/workflow-run/resume", (body, _ct) =>
            {
                var slug = RequireString(body, "slug");
                var newRunId = GetString(body, "runId", "run_id") ?? Guid.NewGuid().ToString("N");
                var priorRunId = RequireString(body, "priorRunId", "prior_run_id");
                var sessionId = GetString(body, "sessionId", "session_id");
                var inputs = ParseStringMap(body, "inputs");
                var integrationAccountId = GetString(body, "integrationAccountId", "integration_account_id");
                var requestModel = GetString(body, "model");
                return MemoryPackHttpAsync(body, async (request) =>
                {
                    CleanupWorkflowRuns();
                    // As with start, a still-running run under the new id is returned unchanged.
                    if (_workflowRuns.TryGetValue(newRunId, out var resumeExisting) && resumeExisting.Running)
                    {
                        return resumeExisting.ToDto();
                    }

                    // Resume requires a prior run that exists and belongs to the same workspace.
                    // It must not have succeeded (compared case-insensitively), must have an
                    // active step id, and must have a snapshot session id. Each failed check
                    // throws with its own message.
                    if (!_workflowRuns.TryGetValue(priorRunId, out var prior))
                    {
                        throw new InvalidOperationException($"Prior workflow run '{priorRunId}' was not found.");
                    }
                    if (!string.Equals(prior.WorkspaceId, request.WorkspaceId, StringComparison.Ordinal))
                    {
                        throw new UnauthorizedAccessException("Prior run workspace does not match.");
                    }
                    if (string.Equals(prior.Status, "SUCCEEDED", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Cannot resume a workflow run that already succeeded.");
                    }
                    if (string.IsNullOrWhiteSpace(prior.ActiveStepId))
                    {
                        throw new InvalidOperationException("Prior workflow run has no active step to resume from.");
                    }
                    if (string.IsNullOrEmpty(prior.SnapshotSessionId))
                    {
                        throw new InvalidOperationException(
                            "Prior workflow run did not capture an agent session for snapshot-based resume.");
                    }

                    var resumeProviderAuthorization = await ClaimWorkflowProviderAsync(
                        body,
                        _ct).ConfigureAwait(false);

                    // The new run reuses the prior run's gate broker. A still-running prior run is
                    // marked cancelled before the new one takes over.
                    var brokerFromPrior = prior.GateBroker;
                    if (prior.Running)
                    {
                        prior.MarkCancelled();
                    }

                    // The snapshot session id is copied from the prior run, and execution later
                    // resumes from the prior active step with gate sync turned off.
                    var state = new WorkflowRunState(
                        newRunId,
                        request.WorkspaceId,
                        slug,
                        brokerFromPrior,
                        PersistWorkflowRun)
                    {
                        SessionId = sessionId,
                        IntegrationAccountId = integrationAccountId,
                        RequestModel = requestModel,
                        SnapshotSessionId = prior.SnapshotSessionId,
                        CredentialSessionId = resumeProviderAuthorization.CredentialSessionId
                    };
                    _workflowRuns[state.RunId] = state;
                    PersistWorkflowRun(state);
                    _activeRunRegistry.MarkRunning(state.RunId);

                    await StartWorkflowBackgroundTaskAsync(state).ConfigureAwait(false);
                    state.AddEvent(new
                    {
                        type = "run_started",
                        step = prior.ActiveStepId ?? slug,
                        stepId = prior.ActiveStepId ?? slug,
                        data = $"Workflow run {state.RunId} resuming {slug} from prior run {priorRunId}.",
                        running = true
                    });

                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await ExecuteWorkflowRunAsync(state, request, slug, inputs, resumeProviderAuthorization, state.CancellationToken, performGateSync: false, priorStepId: prior.ActiveStepId).ConfigureAwait(false);
                            state.Complete();
                            await CompleteWorkflowBackgroundTaskAsync(state, "succeeded", "Workflow completed.", null).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            _logger.LogInformation("Workflow resume cancelled: runId={RunId} slug={Slug}.", state.RunId, slug);
                            state.MarkCancelled();
                            await CompleteWorkflowBackgroundTaskAsync(state, "cancelled", "Workflow cancelled.", null).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Workflow resume failed: runId={RunId} slug={Slug}.", state.RunId, slug);
                            state.Fail(ex.Message);
                            await CompleteWorkflowBackgroundTaskAsync(state, "failed", "Workflow failed.", "workflow_failed").ConfigureAwait(false);
                        }
                        finally
                        {
                            state.BackgroundTaskCancellationRegistration?.Dispose();
                            _llmCache.ClearSession(resumeProviderAuthorization.CredentialSessionId);
                        }
                    });

                    return state.ToDto();
                });
            });
            _server.Post("/workspaces/memory-pack/workflow-run/status", (body, _ct) =>
            {
                var runId = RequireString(body, "runId", "run_id");
                // Status looks the run up by id alone in `_workflowRuns`, without the memory-pack
                // wrapper or a workspace check.
                return _workflowRuns.TryGetValue(runId, out var state)
                    ? Task.FromResult<object>(state.ToDto())
                    : Task.FromResult<object>(new { success = false, error = "workflow_run_not_found" });
            });
            _server.Post("/workspaces/memory-pack/workflow-run/latest", (body, _ct) =>
            {
                var slug = RequireString(body, "slug");
                return MemoryPackHttpAsync(body, (request) =>
                {
                    CleanupWorkflowRuns();
                    // Latest picks the newest `StartedAt` among runs with an exact workspace match
                    // and a case-insensitive slug match. The reply is `workflow_run_not_found`
                    // when nothing matches.
                    var latest = _workflowRuns.Values
                        .Where(state =>
                            string.Equals(state.WorkspaceId, request.WorkspaceId, StringComparison.Ordinal) &&
                            string.Equals(state.Slug, slug, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(state => state.StartedAt)
                        .FirstOrDefault();
                    return Task.FromResult<object>(latest is null
                        ? new { success = false, error = "workflow_run_not_found" }
                        : latest.ToDto());
                });
            });
            _server.Post("/workspaces/memory-pack/workflow-run/list", (body, _ct) =>
            {
                var slug = GetString(body, "slug");
                var status = GetString(body, "status");
                // `limit` defaults to 20 and is clamped to the range 1 to 100. `offset` defaults
                // to 0 and cannot be negative.
                var limit = Math.Clamp(GetOptionalInt(body, 20, "limit"), 1, 100);
                var offset = Math.Max(0, GetOptionalInt(body, 0, "offset"));
                return MemoryPackHttpAsync(body, (request) =>
                {
                    CleanupWorkflowRuns();
                    var source = _workflowRuns.Values
                        .Where(state => string.Equals(state.WorkspaceId, request.WorkspaceId, StringComparison.Ordinal));
                    if (!string.IsNullOrWhiteSpace(slug))
                    {
                        source = source.Where(state => string.Equals(state.Slug, slug, StringComparison.OrdinalIgnoreCase));
                    }
                    if (!string.IsNullOrWhiteSpace(status))
                    {
                        // A status of `active` selects running runs. Any other status is
                        // upper-cased and compared case-insensitively; for example, `failed`
                        // matches `FAILED`.
                        var desired = status.Equals("active", StringComparison.OrdinalIgnoreCase)
                            ? null
                            : status.ToUpperInvariant();
                        source = desired is null
                            ? source.Where(state => state.Running)
                            : source.Where(state => string.Equals(state.Status, desired, StringComparison.OrdinalIgnoreCase));
                    }
                    // Runs are ordered newest first, then by slug, then by run id, so pages come
                    // out in a fixed order. `total` counts every match before paging. For example,
                    // 45 matches with offset 40 and limit 20 return 5 runs with `total` 45.
                    var ordered = source
                        .OrderByDescending(state => state.StartedAt)
                        .ThenBy(state => state.Slug, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(state => state.RunId, StringComparer.Ordinal)
                        .ToArray();
                    var runs = ordered
                        .Skip(offset)
                        .Take(limit)
                        .Select(state => state.ToHistoryItem())
                        .ToArray();
                    return Task.FromResult<object>(new { success = true, runs, total = ordered.Length });
                });
            });
            _server.Post("/workspaces/memory-pack/workflow-run/gate-answer", async (body, ct) =>
            {
                var runId = RequireString(body, "runId", "run_id");
                var correlationId = RequireString(body, "correlationId", "correlation_id");
                // `approved` is true only for a literal JSON `true`, so a missing value or the
                // string `"true"` counts as a denial.
                var approved = body.TryGetProperty("approved", out var approvedElement) && approvedElement.ValueKind == JsonValueKind.True;
                var note = GetString(body, "note");
                if (!_workflowRuns.TryGetValue(runId, out var runState))
                {
                    return new { success = false, error = "workflow_run_not_found" };
                }
                // A run that has a MAF run handle is answered through that handle. Otherwise the
                // gate broker resolves the gate. In both paths, a successful answer sets the
                // background task back to `running`.
                if (runState.MafRunHandle is { } handle)
                {
                    var ok = await handle.AnswerGateAsync(correlationId, approved, note, ct).ConfigureAwait(false);
                    if (ok && runState.BackgroundTaskId is not null)
                    {
                        await _backgroundTasks.UpdateAsync(runState.BackgroundTaskId, "running", "Workflow resumed.",
                            null, null, cancellationToken: ct).ConfigureAwait(false);
                    }
                    return new { success = ok, error = ok ? null : "gate_not_pending" };
                }
                var resolved = runState.GateBroker.Resolve(correlationId, approved, note);
                if (resolved && runState.BackgroundTaskId is not null)
                {
                    await _backgroundTasks.UpdateAsync(runState.BackgroundTaskId, "running", "Workflow resumed.",
                        null, null, cancellationToken: ct).ConfigureAwait(false);
                }
                return new { success = resolved, error = resolved ? null : "gate_not_pending" };
            });
            _server.Post("/workspaces/memory-pack/workflow-run/user-message", (body, _ct) =>
            {
                var runId = RequireString(body, "runId", "run_id");
                var text = RequireString(body, "text");
                var stepIdOverride = GetString(body, "stepId", "step_id");
                if (!_workflowRuns.TryGetValue(runId, out var state))
                {
                    return Task.FromResult<object>(new { success = false, error = "workflow_run_not_found" });
                }
                // Enqueueing fails when no step is running, and the reply is `no_running_step`. In
                // that case no event is recorded and no envelope is sent.
                if (!state.TryEnqueueUserMessage(stepIdOverride, text))
                {
                    return Task.FromResult<object>(new { success = false, error = "no_running_step" });
                }
                var stepId = stepIdOverride ?? state.ActiveStepId ?? string.Empty;
                state.AddEvent(new
                {
                    type = "user_message",
                    step = stepId,
                    stepId,
                    data = text,
                    timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                });
                if (!string.IsNullOrEmpty(state.SessionId))
                {
                    // When the run is linked to a session, the message is also sent there as a
                    // user text envelope. Its turn id is the run id, plus `:` and the step id when
                    // there is one; for example, run `r1` and step `build` give `r1:build`.
                    var turnId = string.IsNullOrEmpty(stepId) ? state.RunId : state.RunId + ":" + stepId;
                    var env = Dramenex.Wire.SessionEnvelopeFactory.Create(
                        Dramenex.Wire.SessionRole.User,
                        new Dramenex.Wire.SessionTextEvent(text),
                        null,
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        turnId,
                        null, null, null, null);
                    _envelopeBus.TrySend(state.SessionId, env);
                }
                return Task.FromResult<object>(new { success = true, stepId });
            });
            _server.Post("/workspaces/memory-pack/workflow-run/cancel", async (body, ct) =>
            {
                var runId = RequireString(body, "runId", "run_id");
                var reason = GetString(body, "reason");
                if (!_workflowRuns.TryGetValue(runId, out var state))
                {
                    return new { success = false, error = "workflow_run_not_found" };
                }
                // The run state is cancelled first. The background task is then marked
                // `cancelling`, not `cancelled`; the final status is set when the run's task ends.
                state.Cancel(reason);
                if (state.BackgroundTaskId is not null)
                {
                    await _backgroundTasks.UpdateAsync(
                        state.BackgroundTaskId,
                        "cancelling",
                        "Cancellation requested.",
                        cancellationToken: ct).ConfigureAwait(false);
                }
                return new { success = true };
            });
            _server.Post("/workspaces/memory-pack/install-example", (body, ct) =>
            {
                // The example name defaults to `ticket-to-pr`. Existing files are overwritten only
                // when `overwrite` is a literal JSON `true`.
                var example = GetString(body, "example") ?? "ticket-to-pr";
                var overwrite = body.TryGetProperty("overwrite", out var ow) && ow.ValueKind == JsonValueKind.True;
                return MemoryPackHttpAsync(body, (request) =>
                {
                    var pack = LoadMemoryPack(request.WorkspaceId, request.Cwd, request.MemoryRoot);
                    if (!pack.Root.EnsureDirectories())
                    {
                        throw new IOException($"Cannot create memory pack root at '{pack.Root.Root}'.");
                    }
                    var installer = new ExampleWorkflowInstaller(pack, _logger);
                    installer.Install(example, overwrite, ct);
                    var status = BuildMemoryStatus(
                        request.WorkspaceId,
                        request.Cwd,
                        request.MemoryRoot);
                    return Task.FromResult<object>(status);
                });
            });
            _server.Post("/workspaces/memory-pack/list-examples", (_body, _ctoken) =>
            {
                // Examples are listed from the static registry by slug, title and description,
                // without loading any workspace.
                var seeds = ExampleRegistry.All.Select(seed => new
                {
                    slug = seed.Slug,
                    title = seed.Title,
                    description = seed.Description
                }).ToArray();
                return Task.FromResult<object>(new { examples = seeds });
            });
            // Read and search share one helper. Read passes a null query, and search requires a
            // query string.
            _server.Post("/memory/read", (body, ct) => AgentMemoryHttpAsync(body, ct, null));
            _server.Post("/memory/search", (body, ct) =>
            {
                var query = RequireString(body, "query");
                return AgentMemoryHttpAsync(body, ct, query);
            });
            _server.Post("/memory/context", (body, ct) => AgentMemoryContextHttpAsync(body, ct));
            _server.Post("/memory/session-digest/run", (body, ct) => SessionDigestRunHttpAsync(body, ct));
            _server.Post("/memory/session-digest/get", (body, ct) => SessionDigestGetHttpAsync(body, ct));
            _server.Post("/memory/session-digest/accept", (body, ct) => SessionDigestAcceptHttpAsync(body, ct));
            _server.Post("/memory/session-digest/reject", (body, ct) => SessionDigestRejectHttpAsync(body, ct));
            // The debug notification fills every missing field with a default, including a system
            // category and a test title and body. The `ok` flag is whatever
            // `EmitAccountNotificationAsync` returns.
            _server.Post("/v1/debug/account-notification", async (body, ct) =>
            {
                var title = GetString(body, "title");
                var text = GetString(body, "body");
                var deliveryTarget = GetString(body, "deliveryTarget");
                var category = GetString(body, "category");
                var kind = GetString(body, "kind");
                var urgency = GetString(body, "urgency");
                var nativeMode = GetString(body, "nativeMode");
                var notification = new SessionNotificationEvent(
                    category ?? "system",
                    title ?? "Test account notification",
                    text ?? "Hello from account scope",
                    kind ?? "info",
                    urgency ?? "normal",
                    NativeMode: nativeMode);
                var ok = await _accountNotifications.EmitAccountNotificationAsync(notification, deliveryTarget, ct).ConfigureAwait(false);
                return new { ok };
            });
    }
}
