/*
 * Serves the loopback API's agent-memory, session-digest, session-environment, memory-pack and
 * workflow-run requests. Each handler reads fields from a JSON body into a request record, then
 * hands it to a helper along with the daemon's paths and, where writes need an owner, an account
 * id taken from the machine credentials' token. Most handlers turn any exception other than
 * LocalHttpBadRequestException into a failure object, so only bad-request errors escape to the
 * caller. A workflow run first claims provider leases, may be tied to a background task, then
 * streams runner events into the run state, the background task and the per-session envelope bus.
 * The run's MCP session is removed once that streaming has ended.
 */
using System.Buffers;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Memory.Workflows;
using Dramenex.CodeAgent.Runtime;
using Dramenex.CodeAgent.Tools;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Auth;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dramenex.Daemon.Mcp;
using Dramenex.Daemon.BackgroundTasks;
using Dramenex.Wire;
using Dramenex.ControlPlane;
using Dramenex.Daemon.Sessions.Isolation;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.NativeProcessIsolation;
using Dramenex.Contracts;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    /// <summary>
    /// Works in one of two modes. A "patch" object whose "changes" member is an array selects patch
    /// mode, and then "content" is never read. Without a patch, "content" is required, and a
    /// missing one returns error 400 without calling the helper. Non-string items in "changes" are
    /// dropped silently, so ["a", 3, "b"] becomes ["a", "b"]. An empty array still gives a non-null
    /// list, so it counts as a patch.
    /// </summary>
    private async Task<object> AgentMemoryHttpAsync(JsonElement body, CancellationToken ct, string searchQuery)
    {
        IReadOnlyList<string> patch = null;
        if (body.TryGetProperty("patch", out var patchEl) && patchEl.ValueKind == JsonValueKind.Object)
        {
            if (patchEl.TryGetProperty("changes", out var changes) && changes.ValueKind == JsonValueKind.Array)
                patch = changes.EnumerateArray()
                    .Where(el => el.ValueKind == JsonValueKind.String)
                    .Select(el => el.GetString()!)
                    .ToList();
        }
        // Content stays null in patch mode even if the body also carries it.
        var content = patch is null ? GetString(body, "content") : null;
        if (patch is null && content == null)
            return new { ok = false, error = 400 };

        // Limit falls back to 20 when absent or not a number, and is clamped to 1..50, so 100
        // becomes 50 and 0 becomes 1. A fractional or out-of-range number makes GetInt32 throw
        // before the helper runs. Fresh is set only by a literal JSON true, and a missing
        // topicSlug falls back to "title".
        return await Dramenex.Daemon.Sessions.SessionEnvHttpHelpers.AgentMemoryAsync(
            new Dramenex.Daemon.Sessions.SessionEnvAgentMemoryParams(
                SessionId: RequireString(body, "sessionId", "session_id"),
                Operation: GetString(body, "operation") ?? "read",
                Content: content,
                TopicSlug: GetString(body, "topicSlug") ?? GetString(body, "title"),
                SearchQuery: searchQuery,
                Limit: body.TryGetProperty("limit", out var limitEl)
                    ? Math.Clamp(limitEl.ValueKind == JsonValueKind.Number ? limitEl.GetInt32() : 20, 1, 50)
                    : 20,
                Fresh: body.TryGetProperty("fresh", out var freshEl) && freshEl.ValueKind == JsonValueKind.True,
                WorkspaceId: GetString(body, "workspaceId"),
                ExecutionEnvironmentId: RequireString(body, "executionEnvironmentId"),
                Cwd: GetString(body, "cwd"),
                MemoryRoot: GetString(body, "memoryRoot"),
                Patch: patch),
            _paths, ct);
    }

    /// <summary>
    /// Parses the request before touching credentials, so malformed input fails without a
    /// credential lookup. The write is refused when no account id can be resolved from the token.
    /// Any other failure, including a downstream one, comes back as
    /// SessionDigestHttpResponse.Failed with the exception message.
    /// </summary>
    private async Task<object> SessionDigestRunHttpAsync(JsonElement body, CancellationToken ct)
    {
        try
        {
            var req = ParseSessionDigestRunRequest(body);
            // Credentials may be null, in which case a null token is parsed and the account check
            // below is what stops the run.
            Credentials? credentials = await _serverCredentials.GetCredentialsAsync(ct).ConfigureAwait(false);
            var accountId = _accountContext.ResolveMemoryAccountId(CoreAuthTokenContextParser.ParseToken(credentials?.Token));
            if (string.IsNullOrWhiteSpace(accountId))
                throw new InvalidOperationException("A trusted account identity is required to write session digests.");
            // A fresh options object is built on each call rather than shared between requests.
            var memoryOptions = new CodeAgentMemoryOptions();
            var http = _httpFactory.CreateClient("ProjectMemoryStore");
            return await SessionDigestRpcHandlers.RunAsync(
                req, _paths, accountId, _options.Value.EffectiveServerUrl, credentials?.Token,
                memoryOptions, http, _logger, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not LocalHttpBadRequestException)
        {
            return SessionDigestHttpResponse.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Reading digests needs no account or credentials; only the session, workspace and a validated
    /// workspace root are passed on.
    /// </summary>
    private async Task<object> SessionDigestGetHttpAsync(JsonElement body, CancellationToken ct)
    {
        try
        {
            return await SessionDigestRpcHandlers.GetAsync(
                new SessionDigestGetRequest(
                    SessionId: RequireString(body, "sessionId"),
                    WorkspaceId: RequireString(body, "workspaceId"),
                    Cwd: ResolveManagedWorkspaceRoot(body),
                    MemoryRoot: GetString(body, "memoryRoot")),
                _paths, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not LocalHttpBadRequestException)
        {
            return SessionDigestHttpResponse.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Follows the same order as the run handler: parse the candidate action, resolve the account,
    /// then call the helper with server URL, token and the named HTTP client.
    /// </summary>
    private async Task<object> SessionDigestAcceptHttpAsync(JsonElement body, CancellationToken ct)
    {
        try
        {
            var req = ParseSessionDigestCandidateAction(body);
            Credentials? credentials = await _serverCredentials.GetCredentialsAsync(ct).ConfigureAwait(false);
            var accountId = _accountContext.ResolveMemoryAccountId(CoreAuthTokenContextParser.ParseToken(credentials?.Token));
            if (string.IsNullOrWhiteSpace(accountId))
                throw new InvalidOperationException("A trusted account identity is required to write session digests.");
            var memoryOptions = new CodeAgentMemoryOptions();
            var http = _httpFactory.CreateClient("ProjectMemoryStore");
            return await SessionDigestRpcHandlers.AcceptAsync(
                req, _paths, accountId, _options.Value.EffectiveServerUrl, credentials?.Token,
                memoryOptions, http, _logger, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not LocalHttpBadRequestException)
        {
            return SessionDigestHttpResponse.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Credentials are fetched before the body is parsed here, unlike run and accept. Rejection
    /// still requires a resolved account but passes no server URL, token or HTTP client to the
    /// helper.
    /// </summary>
    private async Task<object> SessionDigestRejectHttpAsync(JsonElement body, CancellationToken ct)
    {
        try
        {
            Credentials? credentials = await _serverCredentials.GetCredentialsAsync(ct).ConfigureAwait(false);
            var accountId = _accountContext.ResolveMemoryAccountId(CoreAuthTokenContextParser.ParseToken(credentials?.Token));
            if (string.IsNullOrWhiteSpace(accountId))
                throw new InvalidOperationException("A trusted account identity is required to write session digests.");
            return await SessionDigestRpcHandlers.RejectAsync(
                ParseSessionDigestCandidateAction(body), _paths, accountId, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not LocalHttpBadRequestException)
        {
            return SessionDigestHttpResponse.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Both ids and the workspace root are required; throughSeq and turns are optional.
    /// </summary>
    private SessionDigestRunRequest ParseSessionDigestRunRequest(JsonElement body)
    {
        var sessionId = RequireString(body, "sessionId");
        var workspaceId = RequireString(body, "workspaceId");
        // A missing or non-numeric throughSeq stays 0.
        long throughSeq = 0;
        if (body.TryGetProperty("throughSeq", out var throughEl) && throughEl.ValueKind == JsonValueKind.Number)
            throughSeq = throughEl.GetInt64();

        // Turns stays null when the property is absent or not an array, but becomes an empty list
        // for [], so helpers can tell the two apart.
        IReadOnlyList<SessionDigestTurnInput>? turns = null;
        if (body.TryGetProperty("turns", out var turnsEl) && turnsEl.ValueKind == JsonValueKind.Array)
        {
            var list = new List<SessionDigestTurnInput>();
            foreach (var el in turnsEl.EnumerateArray())
            {
                // GetString throws when a present turnId, user or assistant value is neither a
                // string nor null. Inside the run handler that becomes a Failed response, not a
                // bad request.
                string? turnId = el.TryGetProperty("turnId", out var tid) ? tid.GetString() : null;
                // A missing or non-numeric seq becomes 0 for that turn; no ordering or uniqueness
                // of seq is checked here.
                long seq = el.TryGetProperty("seq", out var sq) && sq.ValueKind == JsonValueKind.Number ? sq.GetInt64() : 0;
                string? user = el.TryGetProperty("user", out var u) ? u.GetString() : null;
                string? asst = el.TryGetProperty("assistant", out var a) ? a.GetString() : null;
                list.Add(new SessionDigestTurnInput(turnId, seq, user, asst));
            }
            turns = list;
        }

        // The workspace root comes from the execution environment check, not straight from the
        // body's cwd.
        return new SessionDigestRunRequest(
            sessionId,
            workspaceId,
            ResolveManagedWorkspaceRoot(body),
            GetString(body, "memoryRoot"),
            throughSeq,
            turns);
    }

    /// <summary>
    /// All three ids are required, and cwd is validated against the execution environment just as
    /// in the run request.
    /// </summary>
    private SessionDigestCandidateActionRequest ParseSessionDigestCandidateAction(JsonElement body) =>
        new(
            RequireString(body, "sessionId"),
            RequireString(body, "workspaceId"),
            RequireString(body, "candidateId"),
            ResolveManagedWorkspaceRoot(body),
            GetString(body, "memoryRoot"));


    /// <summary>
    /// Unlike the memory handler, the session id is optional here and may be passed on as null. A
    /// missing userPrompt becomes an empty string after trimming.
    /// </summary>
    private async Task<object> AgentMemoryContextHttpAsync(JsonElement body, CancellationToken ct)
    {
        var sessionId = GetString(body, "sessionId") ?? GetString(body, "session_id");
        var dryRun = body.TryGetProperty("dryRun", out var dryEl) && dryEl.ValueKind == JsonValueKind.True;

        return await Dramenex.Daemon.Sessions.SessionEnvHttpHelpers.AgentMemoryContextAsync(
            new Dramenex.Daemon.Sessions.SessionEnvAgentMemoryContextParams(
                SessionId: sessionId,
                ExecutionEnvironmentId: RequireString(body, "executionEnvironmentId"),
                Cwd: GetString(body, "cwd"),
                UserPrompt: GetString(body, "userPrompt")?.Trim() ?? "",
                Include: body.TryGetProperty("include", out var incEl) && incEl.ValueKind != JsonValueKind.Null
                    ? incEl.Clone()
                    : null,
                IntentHints: GetString(body, "intentHints"),
                AllowMemoryArtifacts: body.TryGetProperty("allowMemoryArtifacts", out var ama) && ama.ValueKind == JsonValueKind.True,
                AlwaysInjectPrompt: GetString(body, "alwaysInjectPrompt"),
                DryRun: dryRun,
                MemoryRoot: GetString(body, "memoryRoot")),
            _paths, ct);
    }

    /// <summary>
    /// The store is required and its absence throws, but the vault is optional. Without a vault,
    /// secretNames is an empty array. Only secret names are returned, never their values, together
    /// with any warning produced while loading the variables.
    /// </summary>
    private object BuildSessionEnvStatus(string sessionId)
    {
        var envStore = Dramenex.CodeAgent.Memory.SessionEnvironment.TryCreateStore(_paths.HomeDir, sessionId);
        if (envStore is null)
            throw new InvalidOperationException("Cannot resolve session environment store.");
        var vault = Dramenex.CodeAgent.Memory.SessionEnvironment.TryCreateVault(_paths.HomeDir, sessionId);
        var vars = envStore.LoadValues(out var warning);
        return new { ok = true, sessionId, variables = vars, warning, secretNames = vault?.ListNames() ?? [] };
    }
    /// <summary>
    /// Only the session id is checked here; everything else is left to the handler. Failures become
    /// { ok = false, error = message } rather than the digest response shape.
    /// </summary>
    private async Task<object> SessionEnvHttpAsync(JsonElement body, Func<string, Task<object>> handler)
    {
        try
        {
            var sessionId = RequireString(body, "sessionId", "session_id");
            return await handler(sessionId).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not LocalHttpBadRequestException)
        {
            return new { ok = false, error = ex.Message };
        }
    }

    /// <summary>
    /// Builds the shared request for memory-pack handlers. Cwd is mandatory and is passed through
    /// RequireWorkspaceRoot with the execution environment id before any handler sees it.
    /// </summary>
    private async Task<object> MemoryPackHttpAsync(JsonElement body, Func<MemoryPackHttpRequest, Task<object>> handler)
    {
        try
        {
            var workspaceId = RequireString(body, "workspaceId");
            var executionEnvironmentId = RequireString(body, "executionEnvironmentId");
            var cwd = _executionEnvironments.RequireWorkspaceRoot(
                executionEnvironmentId,
                RequireString(body, ["cwd"]));
            var memoryRoot = GetString(body, "memoryRoot");
            var request = new MemoryPackHttpRequest(workspaceId, executionEnvironmentId, cwd, memoryRoot);
            return await handler(request).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not LocalHttpBadRequestException)
        {
            return new { ok = false, error = ex.Message };
        }
    }

    /// <summary>
    /// Both executionEnvironmentId and cwd are required; the helper returns the root it resolves
    /// for that environment.
    /// </summary>
    private string ResolveManagedWorkspaceRoot(JsonElement body)
    {
        var executionEnvironmentId = RequireString(body, "executionEnvironmentId");
        return _executionEnvironments.RequireWorkspaceRoot(
            executionEnvironmentId,
            RequireString(body, "cwd"));
    }

    /// <summary>
    /// Validates every workflow provider field before claiming a session on the LLM cache with the
    /// machine credentials. It returns only the session id, integration account and model that the
    /// run needs later.
    /// </summary>
    private async Task<WorkflowProviderAuthorization> ClaimWorkflowProviderAsync(JsonElement body, CancellationToken ct)
    {
        var credentialSessionId = RequireString(body, "credentialSessionId");
        var integrationAccountId = RequireString(body, "integrationAccountId", "integration_account_id");
        var requestModel = RequireString(body, "model");
        var executionGrantToken = RequireString(body, "executionGrantToken");
        var leasesJson = RequireString(body, "providerCredentialLeasesJson");
        // The fencing token arrives as a string and must parse to a long of at least 1: "5"
        // passes, while "0", "-3" and "abc" are rejected.
        if (!long.TryParse(RequireString(body, "writerFencingToken"), out var writerFencingToken) || writerFencingToken < 1)
            throw new InvalidOperationException("Workflow execution carries no valid writer-fencing token.");
        Dictionary<string, string>? leases;
        // A JSON syntax error is rewrapped so callers see one InvalidOperationException type for a
        // bad lease payload.
        try
        {
            leases = JsonSerializer.Deserialize<Dictionary<string, string>>(leasesJson);
        }
        catch (JsonException error)
        {
            throw new InvalidOperationException("Workflow provider lease payload is invalid.", error);
        }
        // This pattern rejects both a null result (the payload "null") and an empty map (the
        // payload "{}").
        if (leases is not { Count: > 0 })
            throw new InvalidOperationException("Workflow execution carries no provider credential lease.");

        // Machine credentials are mandatory here, unlike the digest handlers that tolerate a null
        // result.
        var credentials = await _serverCredentials.GetCredentialsAsync(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Machine credentials are unavailable.");
        await _llmCache.ClaimSessionAsync(
            credentials,
            credentialSessionId,
            leases,
            executionGrantToken,
            writerFencingToken,
            ct).ConfigureAwait(false);
        return new WorkflowProviderAuthorization(credentialSessionId, integrationAccountId, requestModel);
    }

    /// <summary>
    /// The task id is derived from the run id, so one run always maps to "task_workflow_" plus its
    /// run id. A deep link is attached only when the run belongs to a session.
    /// </summary>
    private async Task StartWorkflowBackgroundTaskAsync(WorkflowRunState state)
    {
        var task = await _backgroundTasks.StartAsync(
            kind: "workflow.run",
            sourceId: state.RunId,
            title: $"Workflow: {state.Slug}",
            summary: "Workflow is running.",
            workspaceId: state.WorkspaceId,
            sessionId: state.SessionId,
            deepLink: string.IsNullOrWhiteSpace(state.SessionId) ? null : SessionNotificationSupport.BuildCodeSessionDeepLink(state.SessionId),
            canCancel: true,
            id: $"task_workflow_{state.RunId}").ConfigureAwait(false);
        // Stored on the state so later updates and completion can find the task; completion is a
        // no-op without it.
        state.BackgroundTaskId = task.Id;
        // Cancelling the background task cancels the run through state.Cancel; the registration is
        // kept on the state.
        state.BackgroundTaskCancellationRegistration = _backgroundTasks.RegisterCancellation(
            task.Id,
            () => state.Cancel("Cancelled from the background-task control plane."));
    }

    private async Task CompleteWorkflowBackgroundTaskAsync(
        WorkflowRunState state,
        string status,
        string summary,
        string? errorCode = null)
    {
        var id = state.BackgroundTaskId;
        // A run that never got a background task is completed silently.
        if (id is null) return;
        await _backgroundTasks.UpdateAsync(
            id,
            status,
            summary,
            errorCode: errorCode).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one workflow from the workspace memory pack. It validates the slug and file, parses the
    /// spec, and registers a temporary MCP session with the project's tools. It then builds a chat
    /// client and invokers for the authorized model and streams the runner's events. The optional
    /// checkpoint parameters let a run resume from a saved checkpoint under a given checkpoint run
    /// id.
    /// </summary>
    private async Task ExecuteWorkflowRunAsync(
        WorkflowRunState state,
        MemoryPackHttpRequest request,
        string slug,
        IReadOnlyDictionary<string, string> inputs,
        WorkflowProviderAuthorization authorization,
        CancellationToken ct,
        Microsoft.Agents.AI.Workflows.CheckpointInfo? resumeCheckpoint = null,
        string? checkpointRunId = null,
        bool performGateSync = true,
        string? priorStepId = null)
    {
        var pack = LoadMemoryPack(request.WorkspaceId, request.Cwd, request.MemoryRoot);
        // The slug is checked against the pack's pattern before it is used to build a path, and
        // the containment check below guards the resolved path as well.
        if (!WorkspaceMemoryPack.SlugPattern.IsMatch(slug))
            throw new ArgumentException($"Invalid slug '{slug}'.");
        var workflowPath = pack.Root.WorkflowFile(slug);
        if (!pack.Root.ContainsPath(workflowPath))
            throw new UnauthorizedAccessException("Path escapes the workspace memory root.");
        if (!File.Exists(workflowPath))
            throw new FileNotFoundException($"Workflow '{slug}' does not exist.", workflowPath);

        var text = await File.ReadAllTextAsync(workflowPath, ct).ConfigureAwait(false);
        var spec = WorkflowSpecParser.Parse(slug, text);
        // Without a cwd, tools and agents run from the memory pack root.
        var workingDirectory = request.Cwd ?? pack.Root.Root;

        // Register a per-run MCP session so workflow `call_tool` and `agent` steps can resolve tools.
        var toolLoad = ProjectToolRegistry.Build(
            workingDirectory,
            DefaultTools.Build(),
            _logger);
        var defaultMcpConfig = LanvedorMcpDefaults.BuildDefaultSessionConfig(_options.Value, DramenexPaths.Resolve().HomeDir)
            ?? new McpSessionConfig();
        // A new id per run keeps concurrent workflow runs from sharing an MCP session; the finally
        // below removes it.
        var runSessionId = $"workflow:{Guid.NewGuid():N}";
        var creds = await _serverCredentials.GetCredentialsAsync(ct).ConfigureAwait(false);
        var accountId = _accountContext.ResolveMemoryAccountId(CoreAuthTokenContextParser.ParseToken(creds?.Token));
        // Synthetic host accounts are refused as well as empty ones, because tools and chat need a
        // real account context.
        if (string.IsNullOrWhiteSpace(accountId) || ExtensionExecutionContext.IsSyntheticHostAccount(accountId))
            throw new InvalidOperationException("Workflow chat resolve requires an authenticated account context.");
        // Registered before the event loop's try block, so a throw between here and the loop
        // leaves the session registered.
        var mcpRuntime = _mcpHost.RegisterSession(
            runSessionId,
            accountId,
            [.. toolLoad.Tools],
            defaultMcpConfig);

        if (string.IsNullOrWhiteSpace(authorization.RequestModel))
            throw new InvalidOperationException(
                "Workflow run carries no default model. The server's per-run resolver should have returned 409 setup_required before reaching the daemon. If you see this in normal flow the server is out of date — Phase 1 of the typed-spawn refactor always sets a default model on workflow runs.");
        // The authorized model is used as-is, with no fallback or override.
        string resolvedCodeModel = authorization.RequestModel;

        var chatProfile = BuildChatClientProfile(
            authorization.CredentialSessionId,
            authorization.IntegrationAccountId,
            resolvedCodeModel);
        // The execution context gets its own fresh "workflow:" id, separate from the MCP run
        // session id.
        var chatClient = _adapterRegistry.CreateChatClient(
            chatProfile,
            _httpFactory,
            ExtensionExecutionContext.FromHost(
                accountId,
                "app.dramenex-code",
                "workflow",
                accountId,
                authorization.CredentialSessionId,
                $"workflow:{Guid.NewGuid():N}"),
            _logger);
        var agentInvoker = new MemoryPackWorkflowAgentInvoker(
            pack,
            workingDirectory,
            _options.Value,
            chatClient,
            _httpFactory,
            creds?.Token,
            mcpRuntime,
            authorization.RequestModel,
            originatingSessionId: state.SessionId,
            _permissionHub,
            _logger);
        // Sub-workflows share the same agent invoker and the run's gate broker, so approvals in
        // nested runs go through the same state.
        var subInvoker = new MemoryPackWorkflowSubInvoker(pack, _logger, agentInvoker, state.GateBroker);
        // User messages sent to a running workflow are routed through the run state.
        IWorkflowUserMessageRouter userMessageRouter = new WorkflowRunUserMessageRouter(state);

        // Defaults to 8 loop iterations. A parsable environment value is clamped to 1..64, so
        // "100" gives 64 and "0" gives 1, while "abc" keeps 8.
        var maxLoopIterations = 8;
        var envMax = Environment.GetEnvironmentVariable("DRAMENEX_WORKFLOW_MAX_LOOP_ITERATIONS");
        if (!string.IsNullOrEmpty(envMax) && int.TryParse(envMax, out var parsedMax))
            maxLoopIterations = Math.Clamp(parsedMax, 1, 64);
        var runnerOptions = new WorkflowRunnerOptions(
            agentInvoker,
            subInvoker,
            state.GateBroker,
            maxLoopIterations,
            GuidanceProvider: null,
            UserMessageRouter: userMessageRouter);
        var runner = new WorkflowMafRunner(pack, runnerOptions, _logger);
        // Starting from 0 lets the first envelope take the current clock time.
        var pushTime = 0L;
        var pushSessionId = state.SessionId;
        var pushAgent = "workflow_" + slug;
        // An explicit checkpoint run id wins over the one stored on the state, and the same value
        // is used as both run id and checkpoint run id.
        var effectiveCheckpointRunId = checkpointRunId ?? state.CheckpointRunId;
        var handle = runner.Start(
            spec,
            inputs,
            parentPath: string.Empty,
            runId: effectiveCheckpointRunId,
            resumeCheckpoint: resumeCheckpoint,
            ct: ct,
            checkpointRunId: effectiveCheckpointRunId);
        // Kept on the state so other requests can reach the live run while it streams.
        state.MafRunHandle = handle;
        // Tick count before which streaming-delta updates to the background task are skipped.
        var nextStreamTaskUpdateAt = 0L;
        try
        {
            await foreach (var evt in handle.WatchAsync(ct).ConfigureAwait(false))
            {
                var serialized = SerializeWorkflowEvent(evt);
                // Every event is serialized and recorded on the state before any task or bus
                // update, so a failed update still leaves the event in the run history.
                state.AddEvent(serialized);
                if (state.BackgroundTaskId is { } backgroundTaskId)
                {
                    // Gate requests and answers always update the task status immediately,
                    // switching between waiting_for_user and running.
                    if (evt is WorkflowGateRequestedEvent)
                        await _backgroundTasks.UpdateAsync(
                            backgroundTaskId,
                            "waiting_for_user",
                            "Workflow is waiting for approval.",
                            cancellationToken: ct).ConfigureAwait(false);
                    else if (evt is WorkflowGateAnsweredEvent)
                        await _backgroundTasks.UpdateAsync(
                            backgroundTaskId,
                            "running",
                            "Workflow resumed.",
                            cancellationToken: ct).ConfigureAwait(false);
                    else
                    {
                        var now = Environment.TickCount64;
                        // Only agent stream deltas are throttled, to one update per 500 ms. Any
                        // other event updates at once and restarts the window. Example: a delta at
                        // 1000 updates and sets the limit to 1500. A delta at 1200 is skipped. A
                        // step completing at 1300 updates and moves the limit to 1800, so a delta
                        // at 1600 is skipped too.
                        if (evt is not WorkflowAgentEvent { Event: CodeAgentStreamDeltaEvent } || now >= nextStreamTaskUpdateAt)
                        {
                            nextStreamTaskUpdateAt = now + 500;
                            await _backgroundTasks.UpdateAsync(
                                backgroundTaskId,
                                "running",
                                WorkflowTaskSummary(evt),
                                cancellationToken: ct).ConfigureAwait(false);
                        }
                    }
                }

                // Also forward the nested agent's streaming + tool events onto the per-session envelope
                // bus so the GUI chat surface (and any other consumer) can render workflow output live
                // instead of waiting for the run snapshot endpoint.
                if (!string.IsNullOrEmpty(pushSessionId)
                    && evt is WorkflowAgentEvent agentEvt
                    && TryWorkflowAgentEventToSessionEvent(agentEvt.Event) is { } sessionEvt)
                {
                    // Keeps envelope times strictly increasing within this run even if the clock
                    // stalls or steps back.
                    pushTime = MonotonicNow(pushTime);
                    // The step path is preferred over the step id. Run "r1" with path "a/b" gives
                    // the key "r1:a/b", and with neither it is just "r1", so events from one step
                    // share an envelope id.
                    var pathKey = !string.IsNullOrEmpty(agentEvt.StepPath) ? agentEvt.StepPath : agentEvt.StepId;
                    var idemKey = string.IsNullOrEmpty(pathKey) ? state.RunId : state.RunId + ":" + pathKey;
                    var wireEnv = SessionEnvelopeFactory.Create(
                        SessionRole.Agent,
                        sessionEvt,
                        id: idemKey,
                        time: pushTime,
                        turnId: null,
                        agentId: agentEvt.Event.AgentId ?? pushAgent,
                        a2ui: null);
                    // The send result is ignored; pushing to the bus is best-effort and does not
                    // affect the run.
                    _envelopeBus.TrySend(pushSessionId, wireEnv);
                }
            }
        }
        finally
        {
            // Runs on normal completion, cancellation or failure once streaming has started.
            _mcpHost.UnregisterSession(runSessionId);
        }
    }

    /// <summary>
    /// Arm order matters: the tool start and end patterns must come before the bare
    /// WorkflowAgentEvent arm, or every agent event would read "Agent is working.". A failed step
    /// reads "&lt;id&gt; failed.", and a step label is preferred over its id.
    /// </summary>
    private static string WorkflowTaskSummary(WorkflowRuntimeEvent evt) =>
        evt switch
        {
            WorkflowStepStartedEvent started => $"Running {started.Label ?? started.StepId}.",
            WorkflowStepCompletedEvent completed => completed.Success
                ? $"Completed {completed.StepId}."
                : $"{completed.StepId} failed.",
            WorkflowStepSkippedEvent skipped => $"Skipped {skipped.StepId}.",
            WorkflowRunFailedEvent => "Workflow failed.",
            WorkflowFinishedEvent => "Workflow finished.",
            WorkflowUserMessageReceivedEvent => "Guidance received.",
            WorkflowAgentEvent { Event: CodeAgentToolStartEvent tool } => $"Running {tool.Title}.",
            WorkflowAgentEvent { Event: CodeAgentToolEndEvent } => "Tool completed.",
            WorkflowAgentEvent => "Agent is working.",
            _ => "Workflow progress updated."
        };

    /// <summary>
    /// Example: with last = 1000, a clock reading of 1000 or 990 gives 1001, while a reading of
    /// 1005 is returned as-is.
    /// </summary>
    private static long MonotonicNow(long last)
    {
        // An envelope's timestamp never precedes or repeats the one before it.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return now > last ? now : last + 1;
    }

}
