/*
 * Validates a request to start an agent code session, resolves where and how it runs, and has a
 * machine daemon spawn it. The handler passes through several stages in order. It authorizes the
 * caller and checks the request's shape. It resolves the execution environment, machine,
 * workspace, project and writer lease. It settles the model, integration, team run and MCP
 * configuration. It reserves a session id, either directly or through the Workbench launch fence.
 * It then issues provider leases and grants bound to that id and sends a spawn request to the
 * daemon. Any failure after the reservation goes through one rollback helper.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Dramenex.Auth;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.Daemon.Mcp;
using Dramenex.Daemon.Sessions;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Contracts.Workflow;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Agent-host executor session launch. Mint provider leases first, then
    /// spawn an isolated daemon session for the Dramenex Agent executor.
    /// </summary>
    internal static async Task<IResult> StartCodeSessionAsync(
        HttpContext http,
        StartCodeSessionBody body,
        DeviceAuthClaims? trustedQueueCaller = null)
    {
        ProviderCredentialLeaseService providerLeases;
        ExecutionGrantService executionGrants;
        ProjectIntelligenceReadGrantService projectIntelligenceReadGrants;
        ProjectIntelligenceSessionExecutionGrantService projectIntelligenceExecutionGrants;
        // Stays null when no launch fence service is registered. A reviewed work item launch is
        // then refused with workbench_launch_unavailable, while other launches do not need the
        // fence.
        WorkbenchSessionLaunchFence? workbenchFence = null;
        WorkbenchLaunchAdmission? workbenchAdmission = null;
        BundledLocalDataStore.ReservedSession? reservedSession = null;
        // These tracking locals are reset again just before leases are issued. The rollback local
        // function captures the variables rather than their values, so it sees exactly what has
        // been issued when it runs.
        var issuedLeases = new List<IssueProviderCredentialLeaseResponse>();
        IssueExecutionGrantResponse? executionGrant = null;
        IssueProjectIntelligenceReadGrantResponse? projectIntelligenceReadGrant = null;
        IssueProjectIntelligenceReadGrantResponse? workbenchReadGrant = null;
        IssueProjectIntelligenceSessionExecutionGrantResponse? workbenchExecutionGrant = null;
        DeviceAuthClaims claims;
        AuthorizedAccountContext clientContext;
        var logger = http.RequestServices
            .GetRequiredService<ILoggerFactory>()
            .CreateLogger("BundledLocalRuntime.AgentSessions");
        var dataDir = http.RequestServices.GetRequiredService<WorkflowRuntimeOptions>().HomeDir;
        var store = http.RequestServices.GetRequiredService<BundledLocalDataStore>();
        var providers = http.RequestServices.GetRequiredService<InstalledLlmProviderRegistry>();
        var deviceAuthService = http.RequestServices.GetRequiredService<DeviceAuthService>();
        var authorizationPolicy = http.RequestServices.GetRequiredService<AccountAuthorizationPolicy>();
        var deviceAuthDatabase = http.RequestServices.GetRequiredService<DeviceAuthDatabase>();
        // GetService rather than GetRequiredService, so this may be null. A queue-driven launch
        // then fails with workbench_queue_authorization_unavailable, and interactive launches
        // never use it.
        var applicationAuthorization = http.RequestServices.GetService<ApplicationAuthorizationService>();
        providerLeases = http.RequestServices.GetRequiredService<ProviderCredentialLeaseService>();
        executionGrants = http.RequestServices.GetRequiredService<ExecutionGrantService>();
        projectIntelligenceReadGrants = http.RequestServices.GetRequiredService<ProjectIntelligenceReadGrantService>();
        projectIntelligenceExecutionGrants = http.RequestServices.GetRequiredService<ProjectIntelligenceSessionExecutionGrantService>();
        var cellStore = http.RequestServices.GetRequiredService<CellCoordinationStore>();
        var environments = http.RequestServices.GetRequiredService<ExecutionEnvironmentStore>();
        var controlEvents = http.RequestServices.GetRequiredService<ControlEventPublisher>();
        workbenchFence = http.RequestServices.GetService<WorkbenchSessionLaunchFence>();
        IResult? authorizationError;
        // An interactive caller needs both the code:session and machines:read scopes on its bearer
        // token. A queue caller arrives with claims already established, so no authorization error
        // is possible on that branch.
        if (trustedQueueCaller is null)
        {
            var authorized = AuthorizeWithClaims(http, deviceAuthService, ["code:session", "machines:read"]);
            authorizationError = authorized.Item1;
            claims = authorized.Item2!;
        }
        else
        {
            authorizationError = null;
            claims = trustedQueueCaller;
        }
        if (authorizationError is not null) return authorizationError;
        // Without a parent session, a request may not name a creating agent or a spawn reason. It
        // also may not carry an initial prompt, unless it comes from a trusted queue caller. For
        // example, an interactive request with only InitialPrompt set and no ParentSessionId is
        // rejected with 400.
        if (string.IsNullOrWhiteSpace(body.ParentSessionId) &&
            (!string.IsNullOrWhiteSpace(body.CreatedByAgentId) ||
             !string.IsNullOrWhiteSpace(body.SpawnReason) ||
             (!string.IsNullOrWhiteSpace(body.InitialPrompt) && trustedQueueCaller is null)))
        {
            return Results.Json(
                new ErrorBody("child_session_parent_required"),
                statusCode: StatusCodes.Status400BadRequest);
        }
        // A Workbench initial prompt is only accepted for a top-level session tied to a reviewed
        // work item. That means no parent, plus both a selected work item id and its revision.
        if (!string.IsNullOrWhiteSpace(body.WorkbenchInitialPrompt) &&
            (!string.IsNullOrWhiteSpace(body.ParentSessionId) ||
             string.IsNullOrWhiteSpace(body.SelectedWorkItemId) ||
             body.SelectedWorkItemRevision is null))
        {
            return Results.Json(
                new ErrorBody("workbench_initial_prompt_requires_reviewed_item"),
                statusCode: StatusCodes.Status400BadRequest);
        }

        // Project Intelligence child sessions inherit the workspace and capability
        // envelope they were launched under. They may never choose a different
        // execution target or gain write/terminal capability via model text.
        CellCoordinationStore.LaunchWitness? parentLaunchWitness = null;
        if (!string.IsNullOrWhiteSpace(body.ParentSessionId))
        {
            // The trimmed id is used for every parent lookup, so surrounding whitespace in the
            // request does not cause a spurious parent_session_not_found.
            var parentSessionId = body.ParentSessionId.Trim();
            var parent = store.FindSession(claims.AccountId, parentSessionId);
            if (parent is null)
            {
                return Results.Json(
                    new ErrorBody("parent_session_not_found"),
                    statusCode: StatusCodes.Status404NotFound);
            }
            if (!parent.Active)
            {
                return Results.Json(
                    new ErrorBody("parent_session_not_active"),
                    statusCode: StatusCodes.Status409Conflict);
            }
            // Only one level of nesting is allowed. A parent that itself has a parent is refused,
            // so a child cannot start a grandchild.
            if (!string.IsNullOrWhiteSpace(parent.ParentSessionId))
            {
                return Results.Json(
                    new { code = "child_session_depth_limit", message = "Child sessions cannot create another durable child." },
                    statusCode: StatusCodes.Status409Conflict);
            }
            // A child must state exactly agent_root as its creator and agent_handoff as its
            // reason, using ordinal comparison. Any other combination is a 403 rather than a 400.
            if (!string.Equals(body.CreatedByAgentId, "agent_root", StringComparison.Ordinal) ||
                !string.Equals(body.SpawnReason, "agent_handoff", StringComparison.Ordinal))
            {
                return Results.Json(
                    new ErrorBody("child_session_origin_invalid"),
                    statusCode: StatusCodes.Status403Forbidden);
            }
            // The child's task must be present and at most 8,000 characters after trimming. For
            // example, a prompt of 8,001 characters, or one made only of spaces, is rejected.
            if (string.IsNullOrWhiteSpace(body.InitialPrompt) || body.InitialPrompt.Trim().Length > 8_000)
            {
                return Results.Json(
                    new ErrorBody("child_session_task_invalid"),
                    statusCode: StatusCodes.Status400BadRequest);
            }
            // At most three open children per parent. With three already open the count is 3, so a
            // fourth request gets child_session_limit.
            if (store.CountOpenChildSessions(claims.AccountId, parentSessionId) >= 3)
            {
                return Results.Json(
                    new { code = "child_session_limit", message = "This session already has three open child sessions." },
                    statusCode: StatusCodes.Status409Conflict);
            }
            // The parent's recorded launch must name a machine, cwd, workspace and project,
            // because the child is pinned to that same target. Plain-chat sessions record nulls
            // for these fields when launched, so they can never act as parents here.
            parentLaunchWitness = cellStore.FindLaunchWitness(claims.AccountId, parentSessionId);
            if (parentLaunchWitness is null ||
                string.IsNullOrWhiteSpace(parentLaunchWitness.MachineId) ||
                string.IsNullOrWhiteSpace(parentLaunchWitness.Cwd) ||
                string.IsNullOrWhiteSpace(parentLaunchWitness.WorkspaceId) ||
                string.IsNullOrWhiteSpace(parentLaunchWitness.ProjectId))
            {
                return Results.Json(
                    new ErrorBody("parent_execution_target_unavailable"),
                    statusCode: StatusCodes.Status409Conflict);
            }
            var parentWorkspace = store.FindWorkspace(claims.AccountId, parentLaunchWitness.WorkspaceId);
            if (parentWorkspace is null)
            {
                return Results.Json(
                    new ErrorBody("parent_execution_target_unavailable"),
                    statusCode: StatusCodes.Status409Conflict);
            }
            // Overwrites the caller's target and capability fields with the parent's. The
            // environment comes from the parent's workspace, and the cwd, workspace and project
            // come from its launch witness. The child is forced to read-only, with no checkpoint,
            // no plain chat, no team run and no directory-creation approval. The later code then
            // treats a child like any other request carrying these values.
            body = body with
            {
                ExecutionEnvironmentId = parentWorkspace.ExecutionEnvironmentId,
                Cwd = parentLaunchWitness.Cwd,
                WorkspaceId = parentLaunchWitness.WorkspaceId,
                ProjectId = parentLaunchWitness.ProjectId,
                PermissionMode = "readOnly",
                CheckpointId = null,
                PlainChat = false,
                TeamRun = null,
                ApprovedNewDirectoryCreation = false
            };
        }
        var plainChat = body.PlainChat == true;
        // True exactly when a parent was validated above. Later it narrows the child's
        // capabilities to read-only and enables the inherited Project Intelligence grant.
        var selectedProjectTask = parentLaunchWitness is not null;
        var hasWorkflowPurpose = WorkflowVNextSessionTurnPolicy.TryParseSessionPurpose(
            body.SessionPurpose,
            out var workflowPurpose);
        // A null purpose is allowed. A non-null purpose must be either project-triage or one that
        // the workflow policy parses; anything else is invalid_session_purpose.
        if (body.SessionPurpose is not null &&
            !string.Equals(body.SessionPurpose, "project-triage", StringComparison.Ordinal) &&
            !hasWorkflowPurpose)
        {
            return Results.Json(
                new ErrorBody("invalid_session_purpose"),
                statusCode: StatusCodes.Status400BadRequest);
        }
        // Workflow purposes and triage both exclude plain chat, child sessions and team runs.
        // Triage additionally only permits an empty orchestrator or none.
        if (hasWorkflowPurpose && (plainChat || selectedProjectTask || body.TeamRun is not null))
        {
            return Results.Json(
                new ErrorBody("workflow_session_purpose_scope_invalid"),
                statusCode: StatusCodes.Status400BadRequest);
        }
        if (string.Equals(body.SessionPurpose, "project-triage", StringComparison.Ordinal) &&
            (plainChat || selectedProjectTask || body.TeamRun is not null ||
             (!string.IsNullOrWhiteSpace(body.Orchestrator) &&
              body.Orchestrator != "none")))
        {
            return Results.Json(
                new ErrorBody("triage_session_scope_invalid"),
                statusCode: StatusCodes.Status400BadRequest);
        }
        if (!plainChat && string.IsNullOrWhiteSpace(body.Cwd))
        {
            return Results.Json(
                new ErrorBody("cwd_required"),
                statusCode: StatusCodes.Status400BadRequest);
        }
        // Plain chat is unscoped, so any project, workspace, MCP, team run, checkpoint or
        // orchestrator value in the request is refused rather than ignored.
        if (plainChat &&
            (!string.IsNullOrWhiteSpace(body.WorkspaceId) ||
             !string.IsNullOrWhiteSpace(body.ProjectId) ||
             body.Mcp.HasValue ||
             body.TeamRun is not null ||
             !string.IsNullOrWhiteSpace(body.CheckpointId) ||
             !string.IsNullOrWhiteSpace(body.Orchestrator)))
        {
            return Results.Json(
                new { code = "plain_chat_scope_forbidden", message = "Plain chat cannot carry a project, workspace, checkpoint, orchestration, or MCP scope." },
                statusCode: StatusCodes.Status400BadRequest);
        }
        if (!plainChat && !IsCanonicalOrchestrator(body.Orchestrator))
        {
            return Results.Json(
                new { code = "invalid_orchestrator", message = "orchestrator must be none, magentic, or group." },
                statusCode: StatusCodes.Status400BadRequest);
        }
        // For non-plain-chat requests the orchestrator has already passed the canonical check, so
        // it is used directly as the routing mode. A release work item can later change it to
        // none.
        var routingMode = plainChat ? "plain-chat" : body.Orchestrator!;
        if (string.IsNullOrWhiteSpace(body.ExecutionEnvironmentId))
        {
            return Results.Json(
                new ErrorBody("execution_environment_id_required"),
                statusCode: StatusCodes.Status400BadRequest);
        }

        // The environment resolver signals an unknown or inaccessible id with
        // InvalidOperationException, which becomes a 404 here.
        ExecutionEnvironmentSnapshot environment;
        try
        {
            environment = await environments.ResolveAsync(
                claims.AccountId,
                body.ExecutionEnvironmentId,
                http.RequestAborted).ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            return Results.Json(
                new ErrorBody("execution_environment_not_found"),
                statusCode: StatusCodes.Status404NotFound);
        }
        // Only environments bound to a machine can host a daemon session, and only while their
        // lifecycle state is exactly running. Any other state is echoed back in the 409 body.
        if (string.IsNullOrWhiteSpace(environment.MachineId))
        {
            return Results.Json(
                new ErrorBody("daemon_backed_environment_required"),
                statusCode: StatusCodes.Status409Conflict);
        }
        if (!string.Equals(environment.LifecycleState, "running", StringComparison.Ordinal))
        {
            return Results.Json(
                new { code = "execution_environment_not_running", state = environment.LifecycleState },
                statusCode: StatusCodes.Status409Conflict);
        }
        var executionEnvironmentId = environment.Id;
        var machineId = environment.MachineId;
        var daemonControlRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
        var daemonHost = http.RequestServices.GetService<CellDaemonHostedService>();
        // If the daemon is unreachable and a hosted daemon service exists, it is asked to bring
        // the account's runtime up. Reachability is then checked again. Without the hosted
        // service, the first failure leads straight to the 503 below.
        if (!daemonControlRouter.IsReachable(dataDir, claims.AccountId, machineId) && daemonHost is not null)
        {
            await daemonHost
                .EnsureRuntimeAsync(claims.AccountId, http.RequestAborted)
                .ConfigureAwait(false);
        }
        if (!daemonControlRouter.IsReachable(dataDir, claims.AccountId, machineId))
        {
            return Results.Json(
                new { code = "daemon_start_failed", message = "The selected machine is not ready. Retry after the local runtime starts." },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        // Queue callers have no bearer header to present, so ownership of the machine is checked
        // directly against the database by account id. Interactive callers are checked through
        // their Authorization header.
        var machineBelongsToAccount = trustedQueueCaller is not null
            ? await deviceAuthDatabase.MachineBelongsToAccountAsync(
                claims.AccountId,
                machineId!,
                http.RequestAborted).ConfigureAwait(false)
            : await deviceAuthService.MachineBelongsToBearerAccountAsync(
                http.Request.Headers.Authorization.ToString(),
                machineId!,
                http.RequestAborted).ConfigureAwait(false);
        if (!machineBelongsToAccount)
        {
            return Results.Json(
                new ErrorBody("machine_not_found"),
                statusCode: StatusCodes.Status404NotFound);
        }
        string? executionTargetRoot = null;
        // Plain chat needs a root directory of its own. A host environment uses the machine's
        // configured project root, which must normalize to an absolute path. Other environment
        // kinds use a workspaces directory that must resolve inside the environment's persistent
        // root.
        if (plainChat)
        {
            if (environment.Kind == "host")
            {
                var projectRoot = await deviceAuthDatabase
                    .GetMachineProjectRootAsync(claims.AccountId, machineId, http.RequestAborted)
                    .ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(projectRoot))
                {
                    return Results.Json(
                        new ErrorBody("machine_project_root_missing"),
                        statusCode: StatusCodes.Status409Conflict);
                }
                if (!ExecutionTargetPathPolicy.TryNormalizeAbsolute(
                        projectRoot,
                        out executionTargetRoot))
                {
                    return Results.Json(
                        new ErrorBody("machine_project_root_invalid"),
                        statusCode: StatusCodes.Status409Conflict);
                }
            }
            else if (string.IsNullOrWhiteSpace(environment.PersistentRoot) ||
                     !ExecutionTargetPathPolicy.TryResolveWithin(
                         environment.PersistentRoot,
                         "workspaces",
                         out executionTargetRoot))
            {
                return Results.Json(
                    new ErrorBody("execution_environment_root_invalid"),
                    statusCode: StatusCodes.Status409Conflict);
            }
            // Asks the daemon to run workspace.ensure on the chosen root before anything is
            // reserved. If it does not succeed, the daemon's error text is returned with
            // plain_chat_root_unavailable.
            var ensureRoot = await InvokeDaemonMachineRpcAsync(
                    daemonControlRouter,
                    dataDir,
                    claims.AccountId,
                    machineId,
                    executionEnvironmentId,
                    executionTargetRoot,
                    "workspace.ensure",
                    new { },
                    http.RequestAborted,
                    60_000)
                .ConfigureAwait(false);
            if (!DaemonMachineRpcSucceeded(ensureRoot))
            {
                return Results.Json(
                    new { code = "plain_chat_root_unavailable", message = DaemonMachineRpcError(ensureRoot) },
                    statusCode: StatusCodes.Status409Conflict);
            }
        }
        // For plain chat the store supplies or creates a per-machine chat context. Its project,
        // workspace and root then stand in for the values a coded session takes from the request
        // and workspace.
        var machineChatContext = plainChat
            ? store.EnsureMachineChatContext(
                claims.AccountId,
                machineId,
                executionEnvironmentId,
                executionTargetRoot!)
            : null;
        var workspace = plainChat ? null : store.FindWorkspace(claims.AccountId, body.WorkspaceId);
        // A workspace lookup is only an error when an id was actually given. Coded requests
        // without a workspace id fall through to the execution_target_required checks further on.
        if (!string.IsNullOrWhiteSpace(body.WorkspaceId) && workspace is null)
        {
            return Results.Json(
                new ErrorBody("workspace_not_found"),
                statusCode: StatusCodes.Status404NotFound);
        }
        if (workspace is not null &&
            !string.IsNullOrWhiteSpace(body.ProjectId) &&
            !string.Equals(workspace.ProjectId, body.ProjectId, StringComparison.Ordinal))
        {
            return Results.Json(
                new ErrorBody("workspace_project_mismatch"),
                statusCode: StatusCodes.Status409Conflict);
        }
        // Precedence runs machine chat context, then workspace, then request body. For example,
        // when a workspace is found, its ProjectId wins over the body's, which the mismatch check
        // above has already confirmed to be equal when both are given.
        var projectId = machineChatContext?.ProjectId ?? workspace?.ProjectId ?? body.ProjectId;
        var workspaceId = machineChatContext?.WorkspaceId ?? workspace?.Id;

        var project = store.FindProject(claims.AccountId, projectId);
        if (!string.IsNullOrWhiteSpace(projectId) && project is null)
        {
            return Results.Json(
                new ErrorBody("project_not_found"),
                statusCode: StatusCodes.Status404NotFound);
        }

        // Plain chat always has a context here, because it is created above whenever plainChat is
        // true. Coded sessions use the trimmed request cwd, which the cwd_required check
        // guarantees is non-blank.
        var cwd = plainChat ? machineChatContext!.Root : body.Cwd!.Trim();
        if (workspace is not null &&
            !string.Equals(workspace.ExecutionEnvironmentId, executionEnvironmentId, StringComparison.Ordinal))
        {
            return Results.Json(
                new
                {
                    code = "workspace_execution_environment_mismatch",
                    workspaceExecutionEnvironmentId = workspace.ExecutionEnvironmentId,
                    requestExecutionEnvironmentId = executionEnvironmentId
                },
                statusCode: StatusCodes.Status409Conflict);
        }
        if (workspace is not null && !string.Equals(workspace.State, "ready", StringComparison.Ordinal))
        {
            return Results.Json(
                new { code = "workspace_not_ready", state = workspace.State, detail = workspace.LastError },
                statusCode: StatusCodes.Status409Conflict);
        }
        // The resolver validates the requested cwd against the workspace's cwd and may replace cwd
        // with its resolved form. The error text is returned to the caller when the path is not
        // allowed.
        if (workspace is not null &&
            !TryResolveSessionWorkspaceCwd(workspace.Cwd, cwd, out cwd, out var workspacePathError))
        {
            return Results.Json(
                new { code = "workspace_path_not_allowed", message = workspacePathError },
                statusCode: StatusCodes.Status409Conflict);
        }
        CellCoordinationStore.WriterLease? scopedWriterLease = null;
        // A writer lease is taken per project and execution environment, without transferring an
        // existing holder's lease. Its fencing token later binds the leases, grants and spawn
        // request. No lease is sought when there is no project id, and later checks then reject
        // the launch.
        if (!string.IsNullOrWhiteSpace(projectId) && !cellStore.TryAcquireWriterLease(
                claims.AccountId,
                projectId,
                executionEnvironmentId,
                allowTransfer: false,
                WriterLeaseDurationMs,
                out scopedWriterLease,
                out var writerFailure))
        {
            return Results.Json(
                new
                {
                    code = "writer_lease_conflict",
                    reason = writerFailure,
                    targetId = executionEnvironmentId
                },
                statusCode: StatusCodes.Status409Conflict);
        }

        // Merges the request's model, effort, permission, rules and prompt settings with the
        // workspace and project. Any settings still missing are reported to the caller as setup
        // requirements.
        if (!BundledSpawnConfigResolver.TryResolve(
                body.Model, body.ReasoningEffort, body.PermissionMode,
                body.RulesMd, body.SystemPromptMode, body.SystemPrompt,
                workspace, project,
                out var spawnSettings, out var missing))
        {
            return SetupRequired(missing);
        }

        var effectiveModel = spawnSettings.Model;
        var reasoningEffort = spawnSettings.ReasoningEffort;
        var permissionMode = spawnSettings.PermissionMode;
        // Picks the integration account that serves the effective model on this machine. A missing
        // integration becomes a setup requirement named after it with an _integration suffix.
        var (integrationAccountId, missingIntegration) = ResolveIntegrationForModel(
            store,
            claims.AccountId,
            body.IntegrationAccountId,
            effectiveModel,
            machineId);
        if (missingIntegration is not null) return SetupRequired([$"{missingIntegration}_integration"]);
        // The resolved concrete model replaces the requested one for leases, the spawn request and
        // environment variables. The log line below keeps both values so the two can be compared.
        var concreteModel = await ResolveConcreteModelForIntegrationAsync(
            store,
            providers,
            claims.AccountId,
            integrationAccountId,
            effectiveModel).ConfigureAwait(false);
        if (concreteModel is null) return ProviderDefaultModelUnavailable();
        effectiveModel = concreteModel;
        var teamRun = body.TeamRun;
        // For reviewed work item launches, each team role is rebound to the resolved model and
        // integration before the team run is resolved.
        if (body.SelectedWorkItemId is not null && teamRun?.TeamRoles is { Count: > 0 } teamRoles)
        {
            body = body with
            {
                TeamRun = teamRun with
                {
                    TeamRoles = teamRoles
                        .Select(role => BindWorkbenchTeamRole(role, effectiveModel, integrationAccountId))
                        .ToArray()
                }
            };
        }
        logger.LogInformation(
            "Session model resolved before daemon spawn: requested={RequestedModel} resolved={ResolvedModel} integration={IntegrationAccountId}.",
            spawnSettings.Model,
            effectiveModel,
            integrationAccountId ?? "<none>");
        // A coded session cannot proceed without a workspace, project, writer lease and machine.
        // Plain chat is exempt here but must pass the stricter check after MCP resolution.
        if (!plainChat &&
            (workspace is null ||
             string.IsNullOrWhiteSpace(projectId) ||
             scopedWriterLease is null ||
             string.IsNullOrWhiteSpace(machineId)))
        {
            return Results.Json(
                new { code = "execution_target_required", message = "A ready project workspace and current writer lease are required." },
                statusCode: StatusCodes.Status409Conflict);
        }

        AuthorizedAccountContext? queueContext = null;
        if (trustedQueueCaller is not null)
        {
            if (applicationAuthorization is null)
            {
                return Results.Json(
                    new ErrorBody("workbench_queue_authorization_unavailable"),
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            // A queue launch must be fully pinned to a project, workspace, work item, item
            // revision and queue revision. Otherwise it is refused outright.
            if (string.IsNullOrWhiteSpace(projectId) ||
                string.IsNullOrWhiteSpace(body.WorkspaceId) ||
                body.SelectedWorkItemId is null ||
                body.SelectedWorkItemRevision is null ||
                body.SelectedQueueRevision is null)
            {
                return Results.Json(
                    new ErrorBody("workbench_queue_launch_scope_required"),
                    statusCode: StatusCodes.Status403Forbidden);
            }
            var queue = store.GetWorkbenchQueue(trustedQueueCaller.AccountId, projectId);
            var queuePrincipal = await deviceAuthDatabase
                .GetPrincipalClaimsAsync(trustedQueueCaller.AccountId, trustedQueueCaller.PrincipalId, http.RequestAborted)
                .ConfigureAwait(false);
            // The queue must still be running at the same revision and owned by the same account,
            // project and workspace. The principal must still exist and be active, and it must
            // match both the caller and the queue's recorded caller. Any drift is reported as
            // workbench_queue_caller_stale.
            if (queue is null ||
                queue.Status != "running" ||
                queue.Revision != body.SelectedQueueRevision ||
                queue.AccountId != trustedQueueCaller.AccountId ||
                queue.ProjectId != projectId ||
                queue.WorkspaceId != body.WorkspaceId ||
                queuePrincipal is null ||
                !deviceAuthDatabase.IsPrincipalActive(queuePrincipal) ||
                !SameTrustedQueuePrincipal(trustedQueueCaller, queuePrincipal) ||
                !SameTrustedQueuePrincipal(queue.Caller, queuePrincipal))
            {
                return Results.Json(
                    new ErrorBody("workbench_queue_caller_stale"),
                    statusCode: StatusCodes.Status409Conflict);
            }
            try
            {
                // The queue's principal needs projects.manage on this project. From here on its
                // stored claims replace the trusted caller's claims for the rest of the launch.
                queueContext = applicationAuthorization.Authorize(
                    queuePrincipal,
                    "projects.manage",
                    AuthorizationResource.ForProject(queuePrincipal.AccountId, projectId));
            }
            catch (AccountAuthorizationException exception)
            {
                return Results.Json(
                    new ErrorBody(exception.Code),
                    statusCode: StatusCodes.Status403Forbidden);
            }
            claims = queuePrincipal;
        }
        try
        {
            // Queue launches reuse the context authorized above. Interactive launches build one
            // from their bearer claims, and a policy refusal becomes a 403 carrying the
            // exception's code and message.
            clientContext = queueContext ?? authorizationPolicy.Create(claims);
        }
        catch (AccountAuthorizationException exception)
        {
            return Results.Json(
                new { code = exception.Code, message = exception.Message },
                statusCode: StatusCodes.Status403Forbidden);
        }

        ProjectIntelligenceWorkbenchPlanRevision? workbenchPlan = null;
        // The plan and work item are only loaded when all three revisions and a project id are
        // present. The snapshot checks further down guarantee this for every reviewed launch,
        // which is why workbenchPlan can be dereferenced during admission.
        if (body.SelectedWorkItemId is { } selectedWorkItemId &&
            body.SelectedWorkItemRevision is { } selectedWorkItemRevision &&
            body.SelectedWorkbenchPlanRevision is { } selectedPlanRevision &&
            projectId is not null)
        {
            var intelligence = http.RequestServices.GetRequiredService<ProjectIntelligenceStore>();
            var planView = await intelligence
                .GetRevisionAsync(clientContext, projectId, "workbench_plan", "workbench", selectedPlanRevision, http.RequestAborted)
                .ConfigureAwait(false);
            var plan = planView is not null
                ? JsonSerializer.Deserialize<ProjectIntelligenceWorkbenchPlanRevision>(
                    planView.Payload,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web))
                : null;
            // A plan revision that cannot be read or deserialized is reported as changed. A
            // missing work item revision only skips the release handling, and the fence admission
            // checks the item again.
            if (plan is null)
            {
                return Results.Json(
                    new ErrorBody("workbench_plan_revision_changed"),
                    statusCode: StatusCodes.Status409Conflict);
            }
            workbenchPlan = plan;
            var workItemView = await intelligence
                .GetRevisionAsync(clientContext, projectId, "work_item", selectedWorkItemId, selectedWorkItemRevision, http.RequestAborted)
                .ConfigureAwait(false);
            var workItem = workItemView is not null
                ? JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(
                    workItemView.Payload,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web))
                : null;
            // A release work item gets the release specialist's version of the request, and
            // routing is forced to none before the orchestration policy check.
            if (workItem is not null && workItem.Kind == "release")
            {
                body = WorkbenchReleaseSpecialist.Apply(body, plan);
                routingMode = "none";
            }
            var magenticFailure = WorkbenchMagenticLaunchPolicy.Validate(plan, routingMode, body.TeamRun);
            if (magenticFailure is not null)
            {
                return Results.Json(
                    new ErrorBody(magenticFailure),
                    statusCode: StatusCodes.Status409Conflict);
            }
        }

        // Validates and resolves the team run for this machine and routing mode. Any error result
        // is returned as is.
        var (teamRunError, resolvedTeamRun) = ResolveTeamRun(store, claims.AccountId, machineId, routingMode, body.TeamRun);
        if (teamRunError is not null) return teamRunError;

        SecureMcpResolution mcpResolution;
        // Plain chat, triage and workflow-purpose sessions never receive MCP configuration or MCP
        // credential bindings, whatever the request carries.
        if (plainChat || body.SessionPurpose == "project-triage" || hasWorkflowPurpose)
        {
            mcpResolution = new SecureMcpResolution(
                (McpSessionConfig?)null,
                Array.Empty<McpCredentialBinding>(),
                null,
                null);
        }
        else
        {
            mcpResolution = await ResolveSecureMcpAsync(
                http,
                ResolveSecureMcpConfig(store, claims.AccountId, body.Mcp),
                claims.AccountId);
        }
        if (mcpResolution.Error is not null)
        {
            return Results.Json(
                new { code = mcpResolution.Error, detail = mcpResolution.Detail },
                statusCode: StatusCodes.Status400BadRequest);
        }

        // The provider routes, context windows and output limits served on this machine are
        // resolved once here and passed straight into the spawn request.
        var providerRoutes = BuildProviderRoutes(store, claims.AccountId, machineId, integrationAccountId);
        var modelContextWindows = BuildServedModelContextWindows(store, claims.AccountId, machineId);
        var modelMaxOutputTokens = BuildServedModelMaxOutputTokens(store, claims.AccountId, machineId);
        // Collects every integration account that needs a credential lease: each route's account,
        // the session's own integration, and each resolved team role's account. Blank ids and
        // duplicates are dropped. For example, routes a and b, integration a and roles c and blank
        // give a, b, c.
        var leaseProviderAccountIds = providerRoutes
            .Select((ProviderRouteSpec route) => route.IntegrationAccountId)
            .Append(integrationAccountId)
            .Concat(resolvedTeamRun?.TeamRoles.Select(role => role.IntegrationAccountId) ?? Array.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // This check applies to plain chat too, whose workspace and project come from the machine
        // chat context. After it passes, the lease's fencing token can be read without further
        // null checks.
        if (string.IsNullOrWhiteSpace(workspaceId) ||
            string.IsNullOrWhiteSpace(projectId) ||
            scopedWriterLease is null ||
            string.IsNullOrWhiteSpace(machineId))
        {
            return Results.Json(
                new ErrorBody("execution_target_required"),
                statusCode: StatusCodes.Status409Conflict);
        }
        // A work item id and revision must be given together. One without the other is rejected.
        if ((body.SelectedWorkItemId is null) != (body.SelectedWorkItemRevision is null))
        {
            return Results.Json(
                new ErrorBody("workbench_reviewed_item_required"),
                statusCode: StatusCodes.Status400BadRequest);
        }
        // A reviewed launch must name a positive plan revision and a step list in which every step
        // has an id and a revision of at least 1, with no repeated ids. For example, two entries
        // both with step id s1 give one distinct id against a count of 2 and are rejected.
        if (body.SelectedWorkItemId is not null &&
            (body.SelectedWorkbenchPlanRevision is not > 0 ||
             body.SelectedWorkStepRevisions is null ||
             body.SelectedWorkStepRevisions.Any(step =>
                 step is null || string.IsNullOrWhiteSpace(step.StepId) || step.Revision < 1) ||
             body.SelectedWorkStepRevisions
                 .Select(step => step.StepId)
                 .Distinct(StringComparer.Ordinal)
                 .Count() != body.SelectedWorkStepRevisions.Count))
        {
            return Results.Json(
                new ErrorBody("workbench_reviewed_snapshot_required"),
                statusCode: StatusCodes.Status400BadRequest);
        }
        if (body.SelectedWorkItemId is not null && string.IsNullOrWhiteSpace(body.WorkbenchInitialPrompt))
        {
            return Results.Json(
                new ErrorBody("workbench_initial_prompt_required"),
                statusCode: StatusCodes.Status400BadRequest);
        }
        // The Workbench prompt becomes the session's initial prompt, replacing any InitialPrompt
        // value the request carried.
        if (body.WorkbenchInitialPrompt is not null)
        {
            body = body with { InitialPrompt = body.WorkbenchInitialPrompt };
        }

        workbenchAdmission = null;
        // Reviewed work item launches are reserved through the launch fence, and all other
        // launches reserve directly in the store. A work item requires a Workbench prompt, and
        // that prompt forbids a parent, so this branch never runs for a child session.
        if (body.SelectedWorkItemId is { } reviewedWorkItemId &&
            body.SelectedWorkItemRevision is { } reviewedWorkItemRevision)
        {
            if (workbenchFence is null)
            {
                return Results.Json(
                    new ErrorBody("workbench_launch_unavailable"),
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            // The queue state is checked again after the earlier awaits, this time against the
            // resolved workspace id, so that a queue stopped or advanced in the meantime cannot
            // admit a launch.
            if (trustedQueueCaller is not null)
            {
                var queue = store.GetWorkbenchQueue(claims.AccountId, projectId);
                var queuePrincipal = await deviceAuthDatabase
                    .GetPrincipalClaimsAsync(claims.AccountId, trustedQueueCaller.PrincipalId, http.RequestAborted)
                    .ConfigureAwait(false);
                if (queue is null ||
                    queue.Status != "running" ||
                    queue.Revision != body.SelectedQueueRevision ||
                    queue.WorkspaceId != workspaceId ||
                    queuePrincipal is null ||
                    !deviceAuthDatabase.IsPrincipalActive(queuePrincipal) ||
                    !SameTrustedQueuePrincipal(trustedQueueCaller, queuePrincipal) ||
                    !SameTrustedQueuePrincipal(queue.Caller, queuePrincipal))
                {
                    return Results.Json(
                        new ErrorBody("workbench_queue_caller_stale"),
                        statusCode: StatusCodes.Status409Conflict);
                }
            }
            // The fence admits the launch against the reviewed item revision, queue revision, plan
            // revision and step heads. On success it hands back a session reservation, possibly a
            // replay of an earlier admission for the same launch.
            workbenchAdmission = await workbenchFence.AdmitAsync(
                clientContext,
                projectId,
                workspaceId,
                reviewedWorkItemId,
                reviewedWorkItemRevision,
                body.SelectedQueueRevision,
                http.RequestAborted,
                new WorkbenchLaunchSnapshot(
                    body.SelectedWorkbenchPlanRevision!.Value,
                    body.SelectedWorkStepRevisions!
                        .Select(step => new WorkbenchLaunchStepHead(step.StepId, step.Revision))
                        .ToArray())).ConfigureAwait(false);
            if (!workbenchAdmission.Ok || workbenchAdmission.Reservation is null)
            {
                return Results.Json(
                    new ErrorBody(workbenchAdmission.Code),
                    statusCode: StatusCodes.Status409Conflict);
            }
            // Assigned before the policy binding so that the error log and any later rollback
            // refer to this session id.
            reservedSession = workbenchAdmission.Reservation;
            try
            {
                // Records the session's Workbench policy, with the plan revision and its maximum
                // agent count. The orchestration policy is then checked again against that stored
                // limit, and a violation is thrown so that it shares the rollback path.
                var sessionPolicy = store.BindWorkbenchSessionPolicyForAdmission(
                    new WorkbenchSessionPolicy(
                        claims.AccountId,
                        projectId,
                        workspaceId,
                        reservedSession.Id,
                        reviewedWorkItemId,
                        workbenchPlan!.Revision,
                        workbenchPlan.Strategy.MaxAgents),
                    workbenchAdmission.Replayed);
                var policyFailure = WorkbenchMagenticLaunchPolicy.Validate(sessionPolicy.MaxAgents, routingMode, body.TeamRun);
                if (policyFailure is not null) throw new InvalidOperationException(policyFailure);
            }
            catch (InvalidOperationException exception)
            {
                // A replayed admission belongs to an earlier launch, so its reservation is only
                // rolled back when this call created it. The rollback runs without the request
                // token so that a disconnected client does not cut it short.
                if (!workbenchAdmission.Replayed)
                {
                    await workbenchFence
                        .RollbackKnownFailureAsync(clientContext, workbenchAdmission, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                return Results.Json(
                    new ErrorBody(exception.Message),
                    statusCode: StatusCodes.Status409Conflict);
            }
            catch (Exception exception)
            {
                if (!workbenchAdmission.Replayed)
                {
                    await workbenchFence
                        .RollbackKnownFailureAsync(clientContext, workbenchAdmission, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                logger.LogError(exception, "Failed to persist Workbench session policy. sessionId={SessionId}.", reservedSession.Id);
                return Results.Json(
                    new ErrorBody("workbench_session_policy_unavailable"),
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            // A replay means the session was already launched, so the existing reservation is
            // reported with replayed set and nothing is spawned again.
            if (workbenchAdmission.Replayed)
            {
                return Results.Json(
                    new
                    {
                        sessionId = reservedSession.Id,
                        workspaceId = workspace?.Id ?? body.WorkspaceId,
                        projectId,
                        kind = reservedSession.Kind,
                        environmentId = body.EnvironmentId,
                        stage = body.Stage,
                        workItemContextId = body.WorkItemContextId,
                        parentSessionId = body.ParentSessionId,
                        writerFencingToken = scopedWriterLease?.FencingToken,
                        replayed = true,
                        workbenchOwned = true
                    },
                    SessionStartJsonOptions);
            }
        }
        else
        {
            // Kind is plain-chat or code. Parent, creator and reason values are stored trimmed,
            // and are null for top-level sessions.
            reservedSession = store.ReserveSession(
                claims.AccountId,
                workspaceId,
                projectId,
                plainChat ? "plain-chat" : "code",
                body.ParentSessionId?.Trim(),
                body.CreatedByAgentId?.Trim(),
                body.SpawnReason?.Trim(),
                body.SessionPurpose,
                null);
        }

        issuedLeases = new List<IssueProviderCredentialLeaseResponse>();
        executionGrant = null;
        projectIntelligenceReadGrant = null;
        workbenchReadGrant = null;
        workbenchExecutionGrant = null;
        // A child of a Project Intelligence project may derive a read grant from the parent's
        // grant. If that fails, the child still launches without one, and the failure code is only
        // logged at debug level.
        if (selectedProjectTask &&
            (project?.ProjectIntelligenceEnabled ?? false) &&
            !string.IsNullOrWhiteSpace(body.ParentProjectIntelligenceReadGrant))
        {
            try
            {
                projectIntelligenceReadGrant = await projectIntelligenceReadGrants.IssueChildSessionGrantAsync(
                    claims,
                    body.ParentProjectIntelligenceReadGrant,
                    body.ParentSessionId!.Trim(),
                    reservedSession.Id,
                    projectId,
                    workspaceId,
                    executionEnvironmentId,
                    http.RequestAborted).ConfigureAwait(false);
            }
            catch (ProjectIntelligenceReadGrantException exception)
            {
                logger.LogDebug(
                    "Child Project Intelligence context was not attached: sessionId={SessionId} code={Code}.",
                    reservedSession.Id,
                    exception.Code);
            }
        }

        // Every lease and grant below is bound to the reserved session id, the execution
        // environment and the writer fencing token. A failure part way through rolls back whatever
        // has already been collected in these lists.
        try
        {
            // Provider leases are issued for the chat capability under the effective model. MCP
            // bindings below use their own capability and no model.
            foreach (var providerAccountId in leaseProviderAccountIds)
            {
                issuedLeases.Add(await providerLeases.IssueAsync(
                    clientContext,
                    new IssueProviderCredentialLeaseRequest(
                        providerAccountId,
                        reservedSession.Id,
                        executionEnvironmentId,
                        effectiveModel,
                        "chat",
                        scopedWriterLease.FencingToken),
                    http.RequestAborted).ConfigureAwait(false));
            }
            foreach (var binding in mcpResolution.CredentialBindings)
            {
                issuedLeases.Add(await providerLeases.IssueAsync(
                    clientContext,
                    new IssueProviderCredentialLeaseRequest(
                        binding.ProviderAccountId,
                        reservedSession.Id,
                        executionEnvironmentId,
                        null,
                        binding.Capability,
                        scopedWriterLease.FencingToken),
                    http.RequestAborted).ConfigureAwait(false));
            }
            // Plain chat can only accept the session and claim leases. A child session can also
            // read files. A normal coded session can also write files and use the terminal.
            IReadOnlyList<string> capabilities = plainChat
                ? ["session.accept", "provider-lease.claim"]
                : selectedProjectTask
                    ? ["session.accept", "files.read", "provider-lease.claim"]
                    : ["session.accept", "files.read", "files.write", "terminal.use", "provider-lease.claim"];
            // Plain chat gets no file roots. Other sessions are confined to the single resolved
            // cwd.
            IReadOnlyList<string> roots = plainChat ? [] : [cwd];
            // The execution grant lists the ids of every lease issued above, so the daemon can
            // only claim leases named in this grant.
            executionGrant = await executionGrants.IssueAsync(
                clientContext,
                new IssueExecutionGrantRequest(
                    projectId,
                    workspaceId,
                    reservedSession.Id,
                    executionEnvironmentId,
                    capabilities,
                    roots,
                    issuedLeases.Select(lease => lease.LeaseId).ToArray(),
                    scopedWriterLease.FencingToken),
                http.RequestAborted).ConfigureAwait(false);
            // Only a fresh or replayed fence admission with its original record gets the Workbench
            // read grant and the session execution grant, both tied to the admitted work item.
            if (workbenchAdmission?.Reservation is not null && workbenchAdmission.Original is not null)
            {
                var admittedWorkItemId = workbenchAdmission.Original.WorkItemId;
                workbenchReadGrant = await projectIntelligenceReadGrants.IssueForWorkbenchReservationAsync(
                    clientContext,
                    projectId,
                    new IssueProjectIntelligenceReadGrantRequest(workspaceId, reservedSession.Id, false),
                    admittedWorkItemId,
                    http.RequestAborted).ConfigureAwait(false);
                workbenchExecutionGrant = await projectIntelligenceExecutionGrants.IssueForWorkbenchReservationAsync(
                    clientContext,
                    projectId,
                    new IssueProjectIntelligenceSessionExecutionGrantRequest(
                        workspaceId,
                        reservedSession.Id,
                        executionEnvironmentId,
                        admittedWorkItemId,
                        null),
                    http.RequestAborted).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            await RollbackLaunchAsync().ConfigureAwait(false);
            var failureCode = exception switch
            {
                ProviderCredentialLeaseException leaseFailure => leaseFailure.Code,
                ExecutionGrantException grantFailure => grantFailure.Code,
                AccountAuthorizationException authorizationFailure => authorizationFailure.Code,
                ProjectIntelligenceReadGrantException readGrantFailure => readGrantFailure.Code,
                ProjectIntelligenceSessionExecutionGrantException executionGrantFailure => executionGrantFailure.Code,
                OperationCanceledException when http.RequestAborted.IsCancellationRequested => "launch_cancelled_before_spawn",
                _ => "execution_authorization_failed"
            };
            return Results.Json(
                new { code = failureCode, message = exception.Message },
                statusCode: exception is OperationCanceledException
                    ? StatusCodes.Status503ServiceUnavailable
                    : StatusCodes.Status409Conflict);
        }

        // The daemon message for the spawn. Plain chat sends nulls for memory root, team run,
        // rules, system prompt settings and MCP. Lease ids map to lease tokens under ordinal keys.
        var spawnRequest = new Dictionary<string, object?>
        {
            ["type"] = "spawn-in-directory",
            ["directory"] = cwd,
            ["machineId"] = machineId,
            ["executionEnvironmentId"] = executionEnvironmentId,
            ["approvedNewDirectoryCreation"] = body.ApprovedNewDirectoryCreation.GetValueOrDefault(),
            ["agent"] = "codeAgent",
            ["workspaceId"] = workspaceId,
            ["projectId"] = projectId,
            ["memoryRoot"] = plainChat ? null : workspace?.MemoryRoot,
            ["model"] = effectiveModel,
            ["reasoningEffort"] = reasoningEffort,
            ["permissionMode"] = permissionMode,
            ["checkpointId"] = body.CheckpointId,
            ["initialPrompt"] = body.InitialPrompt?.Trim(),
            ["fastMode"] = body.FastMode,
            ["runtimeMode"] = routingMode,
            ["sessionPurpose"] = reservedSession.SessionPurpose,
            ["teamRun"] = plainChat ? null : resolvedTeamRun,
            ["integrationAccountId"] = integrationAccountId,
            ["providerRoutes"] = providerRoutes,
            ["modelContextWindows"] = modelContextWindows,
            ["modelMaxOutputTokens"] = modelMaxOutputTokens,
            ["providerFallbackEnabled"] = store.IsProviderFallbackEnabled(claims.AccountId),
            ["pendingSessionTag"] = reservedSession.Tag,
            ["reservedSessionId"] = reservedSession.Id,
            ["executionGrantToken"] = executionGrant!.GrantToken,
            ["providerCredentialLeases"] = issuedLeases.ToDictionary(
                lease => lease.LeaseId,
                lease => lease.LeaseToken,
                StringComparer.Ordinal),
            ["dramenexCodeRulesMd"] = plainChat ? null : spawnSettings.RulesMd,
            ["dramenexCodeSystemPromptMode"] = plainChat ? null : spawnSettings.SystemPromptMode,
            ["dramenexCodeSystemPrompt"] = plainChat ? null : spawnSettings.SystemPrompt,
            ["autoRouter"] = BuildAutoRouterPayload(store, claims.AccountId, spawnSettings.Model),
            ["writerFencingToken"] = scopedWriterLease?.FencingToken,
            ["mcp"] = plainChat ? null : mcpResolution.Config
        };
        // For a child session, Project Intelligence counts as enabled when a grant was issued or
        // when the parent offered one, even if issuing it failed above. Both sides of the |
        // operator are always evaluated.
        if (selectedProjectTask)
        {
            var parentGrantOffered = (project?.ProjectIntelligenceEnabled ?? false) &&
                !string.IsNullOrWhiteSpace(body.ParentProjectIntelligenceReadGrant);
            spawnRequest["projectIntelligenceEnabled"] = projectIntelligenceReadGrant is not null | parentGrantOffered;
            if (projectIntelligenceReadGrant is not null)
            {
                spawnRequest["projectIntelligenceReadGrant"] = new
                {
                    grantId = projectIntelligenceReadGrant.GrantId,
                    grantToken = projectIntelligenceReadGrant.GrantToken,
                    expiresAtMs = projectIntelligenceReadGrant.ExpiresAtMs,
                    projectId,
                    sessionId = reservedSession.Id,
                    workspaceId,
                    writeAccess = false
                };
            }
        }
        // Workbench launches set Project Intelligence from their own grant and attach the admitted
        // work item, revision and title. This block and the child block above never both apply,
        // because Workbench launches cannot have a parent.
        if (workbenchAdmission is not null)
        {
            spawnRequest["projectIntelligenceEnabled"] = workbenchReadGrant is not null;
            spawnRequest["projectIntelligenceWorkItemId"] = workbenchAdmission.Original?.WorkItemId;
            spawnRequest["projectIntelligenceWorkItemRevision"] = body.SelectedWorkItemRevision;
            spawnRequest["workbenchInitialPromptOwned"] = true;
            spawnRequest["workbenchTaskTitle"] = workbenchAdmission.Original?.Title;
            if (workbenchReadGrant is not null)
            {
                spawnRequest["projectIntelligenceReadGrant"] = new
                {
                    grantId = workbenchReadGrant.GrantId,
                    grantToken = workbenchReadGrant.GrantToken,
                    expiresAtMs = workbenchReadGrant.ExpiresAtMs,
                    projectId,
                    sessionId = reservedSession.Id,
                    workspaceId,
                    writeAccess = false
                };
            }
            if (workbenchExecutionGrant is not null)
            {
                spawnRequest["projectIntelligenceExecutionGrant"] = new
                {
                    grantId = workbenchExecutionGrant.GrantId,
                    grantToken = workbenchExecutionGrant.GrantToken,
                    expiresAtMs = workbenchExecutionGrant.ExpiresAtMs,
                    projectId,
                    sessionId = reservedSession.Id,
                    workspaceId,
                    executionEnvironmentId,
                    workItemId = workbenchExecutionGrant.WorkItemId
                };
            }
        }
        // The model, effort, workspace and project are also exported as environment variables.
        // Workspace and project are never exported for plain chat, and the variable map is only
        // sent when it has entries.
        var environmentVariables = new Dictionary<string, string>();
        if (!string.IsNullOrWhiteSpace(effectiveModel))
            environmentVariables["DRAMENEX_CODE_DEFAULT_MODEL"] = effectiveModel;
        if (!string.IsNullOrWhiteSpace(reasoningEffort))
            environmentVariables["DRAMENEX_CODE_REASONING_EFFORT"] = reasoningEffort;
        if (!plainChat && workspace?.Id is not null)
            environmentVariables["DRAMENEX_CODE_WORKSPACE_ID"] = workspace.Id;
        if (!plainChat && !string.IsNullOrWhiteSpace(projectId))
            environmentVariables["DRAMENEX_CODE_PROJECT_ID"] = projectId;
        if (environmentVariables.Count > 0)
            spawnRequest["environmentVariables"] = environmentVariables;

        // Set just before the daemon call, so the catch blocks can tell a failure before any spawn
        // attempt from one whose outcome on the daemon is unknown.
        var spawnAttempted = false;
        try
        {
            // The fence is checked one last time just before spawning. If the admission is no
            // longer current, everything is rolled back and nothing is spawned.
            if (workbenchAdmission is not null &&
                !await workbenchFence!
                    .IsCurrentAsync(clientContext, workbenchAdmission, body.SelectedQueueRevision, http.RequestAborted)
                    .ConfigureAwait(false))
            {
                await RollbackLaunchAsync().ConfigureAwait(false);
                return Results.Json(
                    new ErrorBody("workbench_launch_fence_changed"),
                    statusCode: StatusCodes.Status409Conflict);
            }
            spawnAttempted = true;
            var spawn = await DaemonSpawnClient.SpawnAsync(
                daemonControlRouter,
                dataDir,
                claims.AccountId,
                machineId,
                spawnRequest,
                http.RequestAborted).ConfigureAwait(false);
            // The daemon asks for approval before creating a missing directory. The launch is
            // fully rolled back and the directory is returned to the caller. Child sessions always
            // send the approval as false.
            if (spawn.Type == "requestToApproveDirectoryCreation")
            {
                await RollbackLaunchAsync().ConfigureAwait(false);
                return Results.Json(
                    new { code = "directory_creation_required", directory = spawn.Directory },
                    statusCode: StatusCodes.Status409Conflict);
            }
            if (spawn.Type == "error")
            {
                // Daemon errors only trigger a rollback when ShouldRollbackLaunchAfterSpawn allows
                // it for this admission and attempt. Workbench launches are then answered as
                // having an unknown outcome, not as a plain failure.
                if (ShouldRollbackLaunchAfterSpawn(workbenchAdmission, spawnAttempted))
                    await RollbackLaunchAsync().ConfigureAwait(false);
                if (BundledSpawnConfigResolver.IsMissingModelDaemonError(spawn.ErrorMessage))
                {
                    if (workbenchAdmission is not null)
                    {
                        logger.LogWarning(
                            "Workbench daemon reported an ambiguous spawn error; preserving its reservation and grants. sessionId={SessionId}.",
                            reservedSession.Id);
                        return Results.Json(
                            new { code = "daemon_spawn_outcome_unknown", message = spawn.ErrorMessage },
                            statusCode: StatusCodes.Status504GatewayTimeout);
                    }
                    return SetupRequired(["default_model"]);
                }
                var spawnError = spawn.ErrorMessage ?? "spawn_failed";
                // A daemon error starting with daemon_startup_phase_timed_out: is treated as a
                // startup timeout. It becomes 504 for Workbench launches and 503
                // daemon_startup_timed_out otherwise. Any other error becomes 502 or 500
                // respectively.
                var startupTimedOut = spawnError.StartsWith("daemon_startup_phase_timed_out:", StringComparison.Ordinal);
                if (workbenchAdmission is not null)
                {
                    logger.LogWarning(
                        "Workbench daemon reported an ambiguous spawn error; preserving its reservation and grants. sessionId={SessionId} error={Error}.",
                        reservedSession.Id,
                        spawnError);
                    return Results.Json(
                        new { code = "daemon_spawn_outcome_unknown", message = spawnError },
                        statusCode: startupTimedOut
                            ? StatusCodes.Status504GatewayTimeout
                            : StatusCodes.Status502BadGateway);
                }
                return Results.Json(
                    new { code = startupTimedOut ? "daemon_startup_timed_out" : "spawn_failed", message = spawnError },
                    statusCode: startupTimedOut
                        ? StatusCodes.Status503ServiceUnavailable
                        : StatusCodes.Status500InternalServerError);
            }
            if (string.IsNullOrWhiteSpace(spawn.SessionId))
            {
                if (ShouldRollbackLaunchAfterSpawn(workbenchAdmission, spawnAttempted))
                    await RollbackLaunchAsync().ConfigureAwait(false);
                return Results.Json(
                    new ErrorBody("spawned_session_missing_id"),
                    statusCode: StatusCodes.Status502BadGateway);
            }
            // The daemon must adopt the reserved id. A different id would leave the leases and
            // grants bound to a session that does not exist, so a mismatch is answered with 502.
            if (!string.Equals(spawn.SessionId, reservedSession.Id, StringComparison.Ordinal))
            {
                if (ShouldRollbackLaunchAfterSpawn(workbenchAdmission, spawnAttempted))
                    await RollbackLaunchAsync().ConfigureAwait(false);
                return Results.Json(
                    new ErrorBody("spawned_session_binding_mismatch"),
                    statusCode: StatusCodes.Status502BadGateway);
            }
            // Records where the session actually runs, with a fresh id and the current time.
            // Child-session launches read this record back to inherit their target, and plain chat
            // stores null cwd, workspace and project.
            cellStore.PutLaunchWitness(
                claims.AccountId,
                new CellCoordinationStore.LaunchWitness(
                    Guid.NewGuid().ToString("N"),
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    spawn.SessionId,
                    machineId,
                    null,
                    plainChat ? null : cwd,
                    plainChat ? null : workspace?.Id ?? body.WorkspaceId,
                    plainChat ? null : projectId,
                    body.EnvironmentId,
                    body.Stage,
                    body.WorkItemContextId));
            // Notifying listeners is best-effort. Any failure here is swallowed, so the successful
            // launch is still returned.
            try
            {
                await controlEvents
                    .InvalidateAccountAsync(
                        claims.AccountId,
                        "launch-witness",
                        new { sessionId = spawn.SessionId, reason = "launch-recorded" },
                        http.RequestAborted)
                    .ConfigureAwait(false);
            }
            catch
            {
            }
            return Results.Json(
                new
                {
                    sessionId = spawn.SessionId,
                    workspaceId = plainChat ? null : workspace?.Id ?? body.WorkspaceId,
                    projectId = plainChat ? null : projectId,
                    kind = reservedSession.Kind,
                    environmentId = body.EnvironmentId,
                    stage = body.Stage,
                    workItemContextId = body.WorkItemContextId,
                    parentSessionId = body.ParentSessionId,
                    writerFencingToken = scopedWriterLease?.FencingToken,
                    replayed = false,
                    workbenchOwned = workbenchAdmission is not null
                },
                SessionStartJsonOptions);
        }
        catch (DaemonSpawnClient.DaemonSpawnTimeoutException exception)
        {
            if (ShouldRollbackLaunchAfterSpawn(workbenchAdmission, spawnAttempted))
                await RollbackLaunchAsync().ConfigureAwait(false);
            return Results.Json(
                new
                {
                    code = workbenchAdmission is null ? "daemon_spawn_timed_out" : "daemon_spawn_outcome_unknown",
                    message = exception.Message
                },
                statusCode: StatusCodes.Status504GatewayTimeout);
        }
        catch (OperationCanceledException exception)
        {
            if (ShouldRollbackLaunchAfterSpawn(workbenchAdmission, spawnAttempted))
                await RollbackLaunchAsync().ConfigureAwait(false);
            return Results.Json(
                new
                {
                    code = workbenchAdmission is not null & spawnAttempted
                        ? "daemon_spawn_outcome_unknown"
                        : "daemon_spawn_cancelled",
                    message = exception.Message
                },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (Exception exception)
        {
            if (ShouldRollbackLaunchAfterSpawn(workbenchAdmission, spawnAttempted))
            {
                await RollbackLaunchAsync().ConfigureAwait(false);
            }
            else
            {
                logger.LogWarning(
                    exception,
                    "Workbench daemon spawn outcome is unknown; preserving its reservation and grants. sessionId={SessionId}.",
                    reservedSession.Id);
            }
            return Results.Json(
                new ErrorBody(exception.Message),
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        // Forwards the captured launch state to the shared rollback helper. It is called only
        // after clientContext and reservedSession have been assigned. The launch fence is passed
        // with a null-forgiving operator even for launches that never required it.
        Task RollbackLaunchAsync() => RollbackStartedCodeSessionAsync(
            clientContext,
            workbenchAdmission,
            workbenchFence!,
            issuedLeases,
            providerLeases,
            executionGrant,
            executionGrants,
            workbenchReadGrant,
            projectIntelligenceReadGrants,
            workbenchExecutionGrant,
            projectIntelligenceExecutionGrants,
            projectId,
            store,
            claims,
            reservedSession);
    }
}
