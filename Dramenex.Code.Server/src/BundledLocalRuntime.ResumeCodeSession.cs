/*
 * Resumes an existing code session by relaunching it on the daemon of the machine behind its
 * workspace's execution environment. The handler first checks the caller, session, request body,
 * workspace, project, environment and machine, then resolves the model and integration. For
 * workbench sessions it applies the stored resume policy and may build a recovery review whose
 * scope digest the caller must send back. It then takes the writer lease, resolves MCP, issues
 * provider credential leases and execution grants, builds the spawn payload and submits it to the
 * daemon. If a step fails after leases are issued, the handler revokes them and discards any
 * prepared recovery intent; on success it records a launch witness and marks the session active.
 */
namespace Dramenex.Code.Server;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

internal static partial class BundledLocalRuntime
{
#pragma warning disable MVP0009

    private sealed partial class CodeSessionEndpoints
    {
        /// <summary>
        /// Every rejection is returned as a JSON result with an error code and a 4xx or 5xx status
        /// instead of being thrown. The same handler serves the preview route, which stops after
        /// building the recovery review and returns it with status 200. Any failure that comes
        /// after the daemon may have received the spawn is reported as 503 with an "outcome
        /// unknown" code, because the handler cannot tell whether the session is running.
        /// </summary>
        public async Task<IResult> ResumeCodeSessionAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy authorizationPolicy,
            ProviderCredentialLeaseService providerLeases, ExecutionGrantService executionGrants,
            string sessionId, ResumeCodeSessionBody body)
        {
            // The preview route is recognised only by an exact, case-sensitive suffix on the
            // request path. A null path compares as null == true, which is false. In preview mode
            // the daemon reachability checks are skipped and the handler returns before it
            // acquires any lease or grant.
            var isSideSession = http.Request.Path.Value?.EndsWith(
                "/workbench-recovery/preview",
                StringComparison.Ordinal) == true;
            // The caller needs both scopes. When authorization fails, the failure result is
            // returned unchanged and claims is not used.
            var (failure, claims) = AuthorizeWithClaims(
                http,
                auth,
                "code:session",
                "machines:read");
            if (failure is not null)
            {
                return failure;
            }
            AuthorizedAccountContext clientContext;
            // The policy may reject claims that passed scope checks; that case is returned as 403
            // with the exception's own code. clientContext is the identity passed later to every
            // lease, grant and project intelligence call.
            try
            {
                clientContext = authorizationPolicy.Create(claims);
            }
            catch (AccountAuthorizationException exception)
            {
                return Results.Json(
                    new
                    {
                        error = exception.Code,
                        message = exception.Message,
                    },
                    statusCode: StatusCodes.Status403Forbidden);
            }
            // The session is looked up under the caller's account id, so a session id that belongs
            // to another account produces the same 404 as an unknown id.
            var resumeRecord = store.FindSession(
                claims.AccountId,
                sessionId);
            if (resumeRecord is null)
            {
                return Results.Json(
                    new { error = "session_not_found" },
                    statusCode: StatusCodes.Status404NotFound);
            }
            // The purpose check runs only when the caller sends a purpose, and the match is
            // ordinal. For example, "project-triage" against a stored "Project-Triage" returns
            // 409, while leaving the field out skips the check.
            if (body.SessionPurpose is not null &&
                !string.Equals(
                    body.SessionPurpose,
                    resumeRecord.SessionPurpose,
                    StringComparison.Ordinal))
            {
                return Results.Json(
                    new { error = "session_purpose_mismatch" },
                    statusCode: StatusCodes.Status409Conflict);
            }
            // Sessions of kind "imported" cannot be resumed at all, whatever the other fields say.
            if (string.Equals(resumeRecord.Kind, "imported", StringComparison.Ordinal))
            {
                return Results.Json(
                    new { error = "session_read_only" },
                    statusCode: StatusCodes.Status403Forbidden);
            }
            // Whitespace-only values are rejected here, so the later body.Cwd.Trim() calls always
            // see a non-empty directory.
            if (string.IsNullOrWhiteSpace(body.Cwd))
            {
                return Results.Json(
                    new { error = "cwd_required" },
                    statusCode: StatusCodes.Status400BadRequest);
            }
            // The mode is validated before any store lookup. The listed values are the ones the
            // later branches test: "plain-chat" sets plainChat, and workbench sessions narrow the
            // choice further.
            if (!IsCanonicalRuntimeMode(body.RuntimeMode))
            {
                return Results.Json(
                    new
                    {
                        error = "invalid_runtime_mode",
                        message = "runtime_mode must be none, magentic, group, or plain-chat.",
                    },
                    statusCode: StatusCodes.Status400BadRequest);
            }
            // runtimeMode is a mutable copy because a release work item forces it to "none"
            // further down. The spawn payload and the team-run resolution read this copy, not
            // body.RuntimeMode.
            var runtimeMode = body.RuntimeMode;
            var plainChat = string.Equals(
                runtimeMode,
                "plain-chat",
                StringComparison.Ordinal);
            // Triage sessions may only run with mode "none" and no team run. This check uses the
            // stored purpose, so it holds even when the body leaves SessionPurpose out.
            if (resumeRecord.SessionPurpose == "project-triage" &&
                (runtimeMode != "none" || body.TeamRun is not null))
            {
                return Results.Json(
                    new { error = "triage_scope_invalid" },
                    statusCode: StatusCodes.Status400BadRequest);
            }
            // A session without a workspace id passes this check with a null workspace, but it is
            // rejected a few lines below as having no execution target.
            var storedWorkspace = store.FindWorkspace(
                claims.AccountId,
                resumeRecord.WorkspaceId);
            if (!string.IsNullOrWhiteSpace(resumeRecord.WorkspaceId) && storedWorkspace is null)
            {
                return Results.Json(
                    new { error = "workspace_not_found" },
                    statusCode: StatusCodes.Status404NotFound);
            }
            // The workspace's project takes precedence over the one stored on the session. When
            // neither is set, projectId is empty and the project lookup is skipped, but the check
            // before the writer lease still rejects the request.
            var projectId = storedWorkspace?.ProjectId ?? resumeRecord.ProjectId;
            var storedProject = store.FindProject(claims.AccountId, projectId);
            if (!string.IsNullOrWhiteSpace(projectId) && storedProject is null)
            {
                return Results.Json(
                    new { error = "project_not_found" },
                    statusCode: StatusCodes.Status404NotFound);
            }
            // The execution environment comes only from the workspace, so a session without a
            // bound workspace cannot be resumed.
            if (storedWorkspace is null ||
                string.IsNullOrWhiteSpace(storedWorkspace.ExecutionEnvironmentId))
            {
                return Results.Json(
                    new
                    {
                        error = "execution_target_required",
                        message = "The session is not bound to an execution environment.",
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }
            var executionEnvironmentId = storedWorkspace.ExecutionEnvironmentId;
            ExecutionEnvironmentSnapshot environment;
            // ResolveAsync signals an unknown environment with InvalidOperationException, which
            // becomes 404. Other exception types are not caught here.
            try
            {
                environment = await environmentStore
                    .ResolveAsync(
                        claims.AccountId,
                        executionEnvironmentId,
                        http.RequestAborted)
                    .ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                return Results.Json(
                    new { error = "execution_environment_not_found" },
                    statusCode: StatusCodes.Status404NotFound);
            }
            // Without a machine id there is no daemon to route the spawn to, so environments that
            // are not backed by a daemon are refused with 409.
            if (string.IsNullOrWhiteSpace(environment.MachineId))
            {
                return Results.Json(
                    new
                    {
                        error = "daemon_backed_environment_required",
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }
            // Only the exact lifecycle state "running" is accepted. The actual state is echoed so
            // the client can show why the resume was refused.
            if (!string.Equals(
                    environment.LifecycleState,
                    "running",
                    StringComparison.Ordinal))
            {
                return Results.Json(
                    new
                    {
                        error = "execution_environment_not_running",
                        state = environment.LifecycleState,
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }
            // The environment decides which machine is used; the request body cannot choose a
            // different machine.
            var requestedMachineId = environment.MachineId;
            var daemonRouter = http.RequestServices
                .GetRequiredService<DaemonControlRouter>();
            var lifecycle = http.RequestServices
                .GetService<CellDaemonHostedService>();
            // When the machine's daemon is unreachable and the hosted runtime service is
            // registered, the handler asks it to start the runtime once. Reachability is then
            // checked again below. If the service is not registered, the handler goes straight to
            // that second check.
            if (!isSideSession &&
                !daemonRouter.IsReachable(
                    homeDir,
                    claims.AccountId,
                    requestedMachineId) &&
                lifecycle is not null)
            {
                await lifecycle
                    .EnsureRuntimeAsync(
                        claims.AccountId,
                        http.RequestAborted)
                    .ConfigureAwait(false);
            }
            // A second failed reachability check returns a retryable 503. Preview requests skip
            // both checks because they never send a spawn.
            if (!isSideSession &&
                !daemonRouter.IsReachable(
                    homeDir,
                    claims.AccountId,
                    requestedMachineId))
            {
                return Results.Json(
                    new
                    {
                        error = "daemon_start_failed",
                        message = "The selected machine is not ready. Retry after the local runtime starts.",
                    },
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            // Ownership is checked against the raw Authorization header rather than the parsed
            // claims. This also applies to preview requests, so a preview cannot reveal review
            // data for a machine outside the account.
            var machineBelongsToAccount = await auth
                .MachineBelongsToBearerAccountAsync(
                    http.Request.Headers.Authorization.ToString(),
                    requestedMachineId,
                    http.RequestAborted)
                .ConfigureAwait(false);
            if (!machineBelongsToAccount)
            {
                return Results.Json(
                    new { error = "machine_not_found" },
                    statusCode: StatusCodes.Status404NotFound);
            }
            // The body's model, reasoning effort and permission mode are combined with workspace
            // and project settings. Three inputs are passed as null for resume. On failure, the
            // missing names go straight into a setup-required response.
            if (!BundledSpawnConfigResolver.TryResolve(
                body.Model,
                body.ReasoningEffort,
                body.PermissionMode,
                null,
                null,
                null,
                workspace: storedWorkspace,
                project: storedProject,
                config: out var resolvedSpawn,
                missing: out var missing))
            {
                return SetupRequired(missing!);
            }
            // The integration is resolved for the chosen model on this machine. A missing
            // integration is reported by appending "_integration" to the returned name, so a name
            // "x" becomes "x_integration".
            var (integrationAccountId, missingIntegration) = ResolveIntegrationForModel(
                store,
                claims.AccountId,
                body.IntegrationAccountId,
                resolvedSpawn.Model,
                requestedMachineId);
            if (missingIntegration is not null)
            {
                return SetupRequired([missingIntegration + "_integration"]);
            }
            // The resolved model may be an abstract choice; this call turns it into the concrete
            // model id used in leases and the spawn payload. A null result means the provider has
            // no usable default.
            var resolvedHardModel = await ResolveConcreteModelForIntegrationAsync(
                store, llmProviders, claims.AccountId, integrationAccountId, resolvedSpawn.Model)
                .ConfigureAwait(false);
            if (resolvedHardModel is null)
            {
                return ProviderDefaultModelUnavailable();
            }
            // A non-null policy marks the session as a workbench session. The review revision is
            // set only when a recovery review was prepared, that is, for a preview or for a
            // request that carries WorkbenchRecovery.
            WorkbenchRecoveryReview? workbenchResumeRevision = null;
            WorkbenchSessionPolicy? workbenchResumePolicy = null;
            // Every InvalidOperationException raised in this block becomes 409 with the exception
            // message as the error code. That includes the guard throws below and any such
            // exception from the called services.
            try
            {
                workbenchResumePolicy = await store.ResolveWorkbenchResumePolicyAsync(
                       http.RequestServices.GetRequiredService<IDbContextFactory<CellDbContext>>(),
                       claims.AccountId,
                       sessionId,
                       http.RequestAborted)
                   .ConfigureAwait(false);
                // A preview or an explicit recovery request requires a workbench policy. Without
                // one the handler throws, and the request ends as 409
                // "workbench_recovery_policy_required".
                if (isSideSession || body.WorkbenchRecovery is not null)
                {
                    if (workbenchResumePolicy is null)
                    {
                        throw new InvalidOperationException(
                            "workbench_recovery_policy_required");
                    }
                    workbenchResumeRevision = await ProjectIntelligenceWorkbenchRecoveryReviewService.PrepareAsync(
                           clientContext,
                           sessionId,
                           http.RequestServices.GetRequiredService<IDbContextFactory<CellDbContext>>(),
                           store,
                           http.RequestAborted)
                       .ConfigureAwait(false);
                }
                // The checks below apply to every workbench resume, with or without recovery.
                if (workbenchResumePolicy is not null)
                {
                    // The requested directory must match the workspace's directory under
                    // WorkbenchResumeCwdMatches, so a workbench session cannot be relaunched in
                    // another tree.
                    if (storedWorkspace is null ||
                        !WorkbenchResumeCwdMatches(body.Cwd, storedWorkspace.Cwd))
                    {
                        throw new InvalidOperationException(
                            "workbench_resume_cwd_scope_mismatch");
                    }
                    // The work item is read through the project intelligence store with the
                    // caller's context, so the store's own access rules apply to it.
                    var workItem = await http.RequestServices
                        .GetRequiredService<ProjectIntelligenceStore>()
                        .GetAsync(
                            clientContext,
                            workbenchResumePolicy.ProjectId,
                            "work_item",
                            workbenchResumePolicy.WorkItemId,
                            http.RequestAborted)
                        .ConfigureAwait(false);
                    // A work item whose payload deserializes with Kind "release" forces mode
                    // "none" and drops any team run. The record "with" copy replaces body, so
                    // later reads of body.TeamRun see null. A missing work item or an unreadable
                    // kind leaves the mode unchanged.
                    if (workItem is not null &&
                        JsonSerializer
                            .Deserialize<ProjectIntelligenceWorkItemRevision>(
                                workItem.Payload,
                                JsonOptions)?.Kind == "release")
                    {
                        runtimeMode = "none";
                        body = body with
                        {
                            RuntimeMode = "none",
                            TeamRun = null,
                        };
                    }
                    // Workbench sessions accept only "none" or "magentic". A request with "group"
                    // or "plain-chat" that reaches this point is refused with 409.
                    if (runtimeMode != "none" && runtimeMode != "magentic")
                    {
                        throw new InvalidOperationException(
                            "workbench_resume_runtime_mode_invalid");
                    }
                    // After the mode check, no workbench session can be in plain chat. Later
                    // branches keyed on plainChat therefore take the full path with file,
                    // terminal, memory and MCP access.
                    plainChat = false;
                    // The team-run shape is checked against the policy's MaxAgents for the chosen
                    // mode. A non-null result is an error code that is thrown and returned as 409.
                    var magneticScopeError = WorkbenchMagenticLaunchPolicy
                        .Validate(
                            workbenchResumePolicy.MaxAgents,
                            runtimeMode,
                            body.TeamRun);
                    if (magneticScopeError is not null)
                    {
                        throw new InvalidOperationException(magneticScopeError);
                    }
                    // When there is no recovery review, a workbench session may resume only if its
                    // initial message for the work item already exists. Otherwise the caller must
                    // go through the explicit recovery flow.
                    if (workbenchResumeRevision is null &&
                        !await HasWorkbenchInitialMessageAsync(
                                http.RequestServices
                                    .GetRequiredService<IDbContextFactory<CellDbContext>>(),
                                claims.AccountId,
                                sessionId,
                                workbenchResumePolicy.WorkItemId,
                                http.RequestAborted)
                            .ConfigureAwait(false))
                    {
                        throw new InvalidOperationException(
                            "workbench_explicit_recovery_required");
                    }
                }
            }
            catch (InvalidOperationException exception)
            {
                return Results.Json(
                    new { error = exception.Message },
                    statusCode: StatusCodes.Status409Conflict);
            }
            // The team run is resolved against the machine and the possibly forced mode. Errors
            // arrive as ready-made results and are returned unchanged.
            var (teamError, resolvedTeamRun) = ResolveTeamRun(
                store,
                claims.AccountId,
                requestedMachineId,
                runtimeMode,
                body.TeamRun);
            if (teamError is not null)
            {
                return teamError;
            }
            // Resume also needs a project id and a workspace in state "ready", compared ordinally.
            // This is checked before any lease is taken, so a refusal here needs no cleanup.
            if (storedWorkspace is null ||
                string.IsNullOrWhiteSpace(projectId) ||
                !string.Equals(
                    storedWorkspace.State,
                    "ready",
                    StringComparison.Ordinal))
            {
                return Results.Json(
                    new
                    {
                        error = "execution_target_required",
                        message = "A ready project workspace on the session's execution environment is required.",
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }
            // recoverySnapshot stays null unless a recovery intent is bound below. Several later
            // branches and the cleanup helpers use it to decide whether there is an intent to
            // discard or complete.
            WorkbenchRecoverySnapshot? recoverySnapshot = null;
            // The body value wins, then the reviewed item plan, then false. For example, a body
            // value of null with an item plan value of true gives true, while a body value of
            // false always gives false.
            var fastMode = body.FastMode
                ?? workbenchResumeRevision?.ItemPlan.FastMode
                ?? false;
            var autoRouterPayload = BuildAutoRouterPayload(
                store,
                claims.AccountId,
                resolvedSpawn.Model);
            // A value sent in the body overrides the account's stored fallback setting.
            var providerFallbackEnabled = body.ProviderFallbackEnabled
                ?? store.IsProviderFallbackEnabled(claims.AccountId);
            // Recovery path: the launch settings are fixed and hashed together with the review, so
            // the caller can confirm exactly what will run.
            if (workbenchResumeRevision is not null)
            {
                // The settings are serialized once and reused as the intent's launch settings. The
                // rules, system prompt and MCP config are included only as digests, so any change
                // to them changes the scope digest without embedding their text.
                var assignments = JsonSerializer.Serialize(new
                {
                    cwd = body.Cwd.Trim(),
                    model = resolvedHardModel,
                    integrationAccountId,
                    reasoningEffort = resolvedSpawn.ReasoningEffort
                        ?? body.ReasoningEffort,
                    permissionMode = resolvedSpawn.PermissionMode,
                    runtimeMode,
                    teamRun = resolvedTeamRun,
                    fastMode,
                    providerFallbackEnabled,
                    autoRouter = autoRouterPayload,
                    rulesDigest = WorkbenchRecoveryValueDigest(
                        resolvedSpawn.RulesMd),
                    systemPromptMode = resolvedSpawn.SystemPromptMode,
                    systemPromptDigest = WorkbenchRecoveryValueDigest(
                        resolvedSpawn.SystemPrompt),
                    mcpDigest = WorkbenchRecoveryValueDigest(body.Mcp?.GetRawText()),
                }, JsonOptions);
                // The scope digest covers both the review revision and the serialized settings. A
                // change to either one between preview and confirmation produces a different
                // value.
                var scopeDigest = ProjectIntelligenceWorkbenchRecoveryReviewService
                   .ComputeScopeDigest(
                       workbenchResumeRevision,
                       assignments);
                // promptIds is the reviewed prompt built from the review and the settings. It is
                // stored on the intent and later sent to the daemon as the initial prompt.
                var promptIds = ProjectIntelligenceWorkbenchRecoveryReviewService
                    .BuildReviewedPrompt(workbenchResumeRevision, assignments);
                // A preview returns the full review and its digest with
                // requiresRecoveryConfirmation set. The client must send that digest back as
                // WorkbenchRecovery.ScopeDigest on the real resume. Nothing is bound, leased or
                // spawned on this path.
                if (isSideSession)
                {
                    return Results.Json(
                        new
                        {
                            sessionId,
                            workItemId = workbenchResumePolicy!.WorkItemId,
                            revision =
                                workbenchResumeRevision.CurrentWorkRevision,
                            originalRevision =
                                workbenchResumeRevision.OriginalReviewedWorkRevision,
                            currentPlanRevision =
                                workbenchResumeRevision.Plan.Revision,
                            steps = workbenchResumeRevision.Steps,
                            work = workbenchResumeRevision.OriginalWork,
                            versions = workbenchResumeRevision.Plan.Versions,
                            itemPlan = workbenchResumeRevision.ItemPlan,
                            effectivePrompt = promptIds,
                            settings = JsonSerializer.Deserialize<JsonElement>(
                                assignments),
                            reviewDigest = scopeDigest,
                            requiresRecoveryConfirmation = true,
                        },
                        JsonOptions);
                }
                // This point is reached only with a non-null WorkbenchRecovery, because the review
                // is prepared only for previews and those have already returned. A digest that
                // differs from the one just computed means the review or the settings changed
                // since the preview.
                if (body.WorkbenchRecovery?.ScopeDigest != scopeDigest)
                {
                    return Results.Json(
                        new { error = "workbench_recovery_review_changed" },
                        statusCode: StatusCodes.Status409Conflict);
                }
                try
                {
                    // The intent records everything needed to replay or verify the launch:
                    // revisions, agent limit, prompt, digest, step heads and settings. It is bound
                    // before any lease is taken, and its DispatchState must be exactly "prepared".
                    // Any other state is reported as an unknown recovery outcome instead of being
                    // dispatched twice.
                    var intentResult = store.BindWorkbenchRecoveryIntent(
                        new WorkbenchRecoveryIntent(
                            claims.AccountId,
                            workbenchResumePolicy!.ProjectId,
                            workbenchResumePolicy.WorkspaceId,
                            executionEnvironmentId,
                            sessionId,
                            workbenchResumePolicy.WorkItemId,
                            workbenchResumeRevision.OriginalReviewedWorkRevision,
                            workbenchResumeRevision.CurrentWorkRevision,
                            workbenchResumeRevision.Plan.Revision,
                            workbenchResumePolicy.MaxAgents,
                            workbenchResumeRevision.InitialLocalId,
                            promptIds,
                            scopeDigest,
                            workbenchResumeRevision.Steps
                                .Select(step => new WorkbenchLaunchStepHead(
                                    step.StepId,
                                    step.Revision))
                                .ToArray(),
                            assignments));
                    recoverySnapshot = intentResult.Snapshot;
                    if (recoverySnapshot.DispatchState != "prepared")
                    {
                        return Results.Json(
                            new
                            {
                                error = "workbench_recovery_outcome_unknown",
                                sessionId,
                            },
                            statusCode: StatusCodes.Status409Conflict);
                    }
                }
                catch (InvalidOperationException exception)
                {
                    return Results.Json(
                        new
                        {
                            error = exception.Message,
                            sessionId,
                        },
                        statusCode: StatusCodes.Status409Conflict);
                }
            }
            // Takes the project's writer lease on this environment without transfer, so an
            // existing holder causes a 409 that names it. A bound recovery intent is discarded
            // first, since nothing has been dispatched yet. The lease's fencing token is attached
            // to every lease and grant below.
            if (!coordinationStore.TryAcquireWriterLease(
                claims.AccountId,
                projectId,
                executionEnvironmentId,
                allowTransfer: false,
                WriterLeaseDurationMs,
                out var resumeLease,
                out var leaseConflictHolder))
            {
                if (recoverySnapshot is not null)
                {
                    store.DiscardWorkbenchRecoveryBeforeEffect(
                        claims.AccountId,
                        sessionId,
                        recoverySnapshot.IntentIdentity);
                }
                return Results.Json(new
                {
                    error = "writer_lease_conflict",
                    holder = leaseConflictHolder,
                    executionEnvironmentId,
                }, statusCode: StatusCodes.Status409Conflict);
            }
            SecureMcpResolution mcpResolution;
            // Plain chat, project triage, and any purpose that WorkflowVNextSessionTurnPolicy can
            // parse get no MCP config and no credential bindings. Only the remaining sessions
            // resolve MCP from the body and the account's stored config.
            if (plainChat ||
                resumeRecord.SessionPurpose == "project-triage" ||
                WorkflowVNextSessionTurnPolicy.TryParseSessionPurpose(
                    resumeRecord.SessionPurpose,
                    out _))
            {
                mcpResolution = new SecureMcpResolution(
                    null,
                    [],
                    null,
                    null);
            }
            else
            {
                mcpResolution = await ResolveSecureMcpAsync(
                        http,
                        ResolveSecureMcpConfig(
                            store,
                            claims.AccountId,
                            body.Mcp),
                        claims.AccountId);
            }
            // An MCP resolution error discards the bound intent and returns 400 with the
            // resolver's error and detail.
            if (mcpResolution.Error is not null)
            {
                if (recoverySnapshot is not null)
                {
                    store.DiscardWorkbenchRecoveryBeforeEffect(
                        claims.AccountId,
                        sessionId,
                        recoverySnapshot.IntentIdentity);
                }
                return Results.Json(new
                {
                    error = mcpResolution.Error,
                    detail = mcpResolution.Detail,
                }, statusCode: StatusCodes.Status400BadRequest);
            }
            // Routes, context windows and output limits are built for this machine and sent to the
            // daemon unchanged.
            var backendRoutes = BuildProviderRoutes(
                store, claims.AccountId, requestedMachineId, integrationAccountId);
            var servedContextWindows = BuildServedModelContextWindows(
                store, claims.AccountId, requestedMachineId);
            var servedMaxOutput = BuildServedModelMaxOutputTokens(
                store, claims.AccountId, requestedMachineId);
            // Collects each integration that needs a chat lease: every provider route, the primary
            // integration, and each team role's integration. Blanks are dropped and duplicates
            // removed ordinally. For example, routes "a" and "b", primary "a", and roles "c" and
            // null give "a", "b", "c".
            var mcpInheritedIntegrations = backendRoutes
                .Select(route => route.IntegrationAccountId)
                .Append(integrationAccountId)
                .Concat(resolvedTeamRun?.TeamRoles
                    .Select(role => role.IntegrationAccountId) ?? [])
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // These locals live outside the try so that the local cleanup functions can reach
            // whatever was issued before a failure.
            var issuedLeases = new List<IssueProviderCredentialLeaseResponse>();
            IssueExecutionGrantResponse? resumeGrant = null;
            IssueProjectIntelligenceReadGrantResponse? resumedWorkbenchReadGrant =
                null;
            IssueProjectIntelligenceSessionExecutionGrantResponse?
                resumedWorkbenchExecutionGrant = null;
            var recoveryDispatchClaimed = false;
            WorkbenchInactiveResumeTransition.Admission?
                pausedResumeAdmission = null;
            // Any exception in this block revokes the leases issued so far and discards the
            // prepared recovery, then returns 409.
            try
            {
                // Before anything is issued for a recovery, the review is rebuilt and hashed
                // against the settings stored on the intent, and the dispatch is claimed in the
                // store. A changed digest or a failed claim aborts the attempt. A successful claim
                // sets the flag that the final check before spawning requires.
                if (recoverySnapshot is not null)
                {
                    var preDispatchRevision =
                        await ProjectIntelligenceWorkbenchRecoveryReviewService
                           .PrepareAsync(
                               clientContext,
                               sessionId,
                               http.RequestServices
                                   .GetRequiredService<IDbContextFactory<CellDbContext>>(),
                               store,
                               http.RequestAborted)
                           .ConfigureAwait(false);
                    if (ProjectIntelligenceWorkbenchRecoveryReviewService
                           .ComputeScopeDigest(
                               preDispatchRevision,
                               recoverySnapshot.Intent.LaunchSettingsJson) !=
                           recoverySnapshot.Intent.ScopeDigest ||
                        !store.TryClaimWorkbenchRecoveryDispatch(
                            claims.AccountId,
                            sessionId,
                            recoverySnapshot.IntentIdentity))
                    {
                        throw new InvalidOperationException(
                            "workbench_recovery_review_changed_or_dispatch_in_progress");
                    }
                    recoveryDispatchClaimed = true;
                }
                // One chat lease per integration, tied to the session, the environment and the
                // concrete model, and fenced by the writer lease token.
                foreach (var integrationId in mcpInheritedIntegrations)
                {
                    issuedLeases.Add(await providerLeases.IssueAsync(
                           clientContext,
                           new IssueProviderCredentialLeaseRequest(
                               integrationId,
                               resumeRecord.Id,
                               executionEnvironmentId,
                               resolvedHardModel,
                               "chat",
                               resumeLease!.FencingToken),
                           http.RequestAborted)
                       .ConfigureAwait(false));
                }
                // MCP credential bindings get leases with their own capability and no model.
                foreach (var binding in mcpResolution.CredentialBindings)
                {
                    issuedLeases.Add(await providerLeases.IssueAsync(
                            clientContext,
                            new IssueProviderCredentialLeaseRequest(
                                binding.ProviderAccountId,
                                resumeRecord.Id,
                                executionEnvironmentId,
                                null,
                                binding.Capability,
                                resumeLease!.FencingToken),
                            http.RequestAborted)
                        .ConfigureAwait(false));
                }
                // Plain chat receives only session acceptance and lease claiming, with no paths.
                // All other sessions also get file and terminal access limited to the trimmed
                // working directory. The grant lists the ids of every lease issued above, so
                // leases must be issued before it.
                resumeGrant = await executionGrants.IssueAsync(
                    clientContext,
                    new IssueExecutionGrantRequest(
                        projectId,
                        storedWorkspace.Id,
                        resumeRecord.Id,
                        executionEnvironmentId,
                        plainChat
                            ? ["session.accept", "provider-lease.claim"]
                            : ["session.accept", "files.read", "files.write", "terminal.use", "provider-lease.claim"],
                        plainChat ? Array.Empty<string>() : [body.Cwd.Trim()],
                        issuedLeases
                            .Select(lease => lease.LeaseId)
                            .ToArray(),
                        resumeLease!.FencingToken),
                    http.RequestAborted)
                    .ConfigureAwait(false);
                // Workbench sessions also receive project intelligence read and execution grants.
                // The recovery variants are used when an intent is bound, and the inactive-session
                // variants otherwise.
                if (workbenchResumePolicy is not null)
                {
                    var projectIntelligence = http.RequestServices
                        .GetRequiredService<
                           ProjectIntelligenceReadGrantService>();
                    var sessionExecutionGrants = http.RequestServices
                        .GetRequiredService<
                           ProjectIntelligenceSessionExecutionGrantService>();
                    var readRequest = new IssueProjectIntelligenceReadGrantRequest(
                        storedWorkspace.Id,
                        resumeRecord.Id,
                        false);
                    var grantRequest =
                        new IssueProjectIntelligenceSessionExecutionGrantRequest(
                            storedWorkspace.Id,
                            resumeRecord.Id,
                            executionEnvironmentId,
                            workbenchResumePolicy.WorkItemId);
                    resumedWorkbenchReadGrant = recoverySnapshot is not null
                        ? await projectIntelligence
                            .IssueForWorkbenchRecoveryAsync(
                                clientContext,
                                projectId!,
                                readRequest,
                                workbenchResumePolicy.WorkItemId,
                                store,
                                http.RequestAborted)
                            .ConfigureAwait(false)
                        : await projectIntelligence
                            .IssueForInactiveWorkbenchSessionAsync(
                                clientContext,
                                projectId!,
                                readRequest,
                                workbenchResumePolicy.WorkItemId,
                                store,
                                http.RequestAborted)
                            .ConfigureAwait(false);
                    resumedWorkbenchExecutionGrant = recoverySnapshot is not null
                        ? await sessionExecutionGrants
                            .IssueForWorkbenchRecoveryAsync(
                                clientContext,
                                projectId!,
                                grantRequest,
                                store,
                                http.RequestAborted)
                            .ConfigureAwait(false)
                        : await sessionExecutionGrants
                            .IssueForInactiveWorkbenchSessionAsync(
                                clientContext,
                                projectId!,
                                grantRequest,
                                store,
                                http.RequestAborted)
                            .ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                // The error code comes from the known grant and lease exceptions, with
                // "execution_authorization_failed" as the fallback. The exception message is
                // returned in both cases.
                await RevokeIssuedLeasesAsync().ConfigureAwait(false);
                DiscardPreparedRecovery();
                return Results.Json(
                    new
                    {
                        error = exception switch
                        {
                            ProviderCredentialLeaseException
                                { Code: var code } => code,
                            ExecutionGrantException
                                { Code: var code } => code,
                            AccountAuthorizationException
                                { Code: var code } => code,
                            ProjectIntelligenceReadGrantException
                                { Code: var code } => code,
                            ProjectIntelligenceSessionExecutionGrantException
                                { Code: var code } => code,
                            _ => "execution_authorization_failed"
                        },
                        message = exception.Message,
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }
            // The spawn payload is the full launch description for the daemon. messageCursor is
            // the session's last stored message sequence number. Plain chat nulls the memory root,
            // team run, rules, system prompt and MCP config, and the lease map goes from lease id
            // to lease token.
            var spawnPayload = new Dictionary<string, object?>
            {
                ["type"] = "spawn-in-directory",
                ["directory"] = body.Cwd.Trim(),
                ["machineId"] = requestedMachineId,
                ["executionEnvironmentId"] = executionEnvironmentId,
                ["sessionId"] = resumeRecord.Id,
                ["messageCursor"] = store.GetLastMessageSeq(
                    claims.AccountId,
                    resumeRecord.Id),
                ["agent"] = "codeAgent",
                ["workspaceId"] = resumeRecord.WorkspaceId,
                ["projectId"] = resumeRecord.ProjectId,
                ["memoryRoot"] = plainChat
                    ? null
                    : storedWorkspace?.MemoryRoot,
                ["model"] = resolvedHardModel,
                ["reasoningEffort"] = resolvedSpawn.ReasoningEffort
                    ?? body.ReasoningEffort,
                ["permissionMode"] = resolvedSpawn.PermissionMode,
                ["runtimeMode"] = runtimeMode,
                ["sessionPurpose"] = resumeRecord.SessionPurpose,
                ["teamRun"] = plainChat ? null : resolvedTeamRun,
                ["integrationAccountId"] = integrationAccountId,
                ["providerRoutes"] = backendRoutes,
                ["modelContextWindows"] = servedContextWindows,
                ["modelMaxOutputTokens"] = servedMaxOutput,
                ["providerFallbackEnabled"] = providerFallbackEnabled,
                ["executionGrantToken"] = resumeGrant.GrantToken,
                ["providerCredentialLeases"] = issuedLeases.ToDictionary(
                    lease => lease.LeaseId,
                    lease => lease.LeaseToken,
                    StringComparer.Ordinal),
                ["writerFencingToken"] = resumeLease.FencingToken,
                ["dramenexCodeRulesMd"] = plainChat
                    ? null
                    : resolvedSpawn.RulesMd,
                ["dramenexCodeSystemPromptMode"] = plainChat
                    ? null
                    : resolvedSpawn.SystemPromptMode,
                ["dramenexCodeSystemPrompt"] = plainChat
                    ? null
                    : resolvedSpawn.SystemPrompt,
                ["autoRouter"] = autoRouterPayload,
                ["mcp"] = plainChat ? null : mcpResolution.Config,
            };
            // For workbench sessions, fastMode starts as the raw body value, which may be null. A
            // recovery below overwrites it with the resolved value. The read grant is always sent
            // with fastMode false.
            if (workbenchResumePolicy is not null)
            {
                spawnPayload["fastMode"] = body.FastMode;
                spawnPayload["projectIntelligenceEnabled"] = true;
                spawnPayload["projectIntelligenceWorkItemId"] =
                    workbenchResumePolicy.WorkItemId;
                if (resumedWorkbenchReadGrant is not null)
                {
                    spawnPayload[
                            "projectIntelligenceReadGrant"] =
                        new
                        {
                            grantId = resumedWorkbenchReadGrant.GrantId,
                            grantToken =
                                resumedWorkbenchReadGrant.GrantToken,
                            expiresAt =
                                resumedWorkbenchReadGrant.ExpiresAtMs,
                            projectId = projectId!,
                            sessionId,
                            workspaceId = workbenchResumePolicy.WorkspaceId,
                            fastMode = false,
                        };
                }
                if (resumedWorkbenchExecutionGrant is not null)
                {
                    spawnPayload[
                            "projectIntelligenceExecutionGrant"] =
                        new
                        {
                            grantId = resumedWorkbenchExecutionGrant.GrantId,
                            grantToken =
                                resumedWorkbenchExecutionGrant.GrantToken,
                            expiresAt =
                                resumedWorkbenchExecutionGrant.ExpiresAtMs,
                            projectId = projectId!,
                            sessionId,
                            workspaceId = workbenchResumePolicy.WorkspaceId,
                            executionEnvironmentId,
                            workItemId = workbenchResumePolicy.WorkItemId,
                        };
                }
            }
            // Third digest check, made just before dispatch. A review that changed after the
            // claim, or a claim that never happened, revokes the leases, discards the intent and
            // returns 409.
            if (recoverySnapshot is not null)
            {
                try
                {
                    var currentRevision =
                        await ProjectIntelligenceWorkbenchRecoveryReviewService
                           .PrepareAsync(
                               clientContext,
                               sessionId,
                               http.RequestServices
                                   .GetRequiredService<IDbContextFactory<CellDbContext>>(),
                               store,
                               http.RequestAborted)
                           .ConfigureAwait(false);
                    if (!recoveryDispatchClaimed ||
                        ProjectIntelligenceWorkbenchRecoveryReviewService
                           .ComputeScopeDigest(
                               currentRevision,
                               recoverySnapshot.Intent.LaunchSettingsJson) !=
                        recoverySnapshot.Intent.ScopeDigest)
                    {
                        throw new InvalidOperationException(
                            "workbench_recovery_review_changed_or_dispatch_in_progress");
                    }
                }
                catch (Exception exception)
                {
                    await RevokeIssuedLeasesAsync().ConfigureAwait(false);
                    DiscardPreparedRecovery();
                    return Results.Json(
                        new
                        {
                            error = exception.Message,
                            sessionId,
                        },
                        statusCode: StatusCodes.Status409Conflict);
                }
                // The recovery launch gets the prompt and the reviewed work revision stored on the
                // intent. workbenchInitialPromptOwned marks that this spawn supplies the initial
                // prompt.
                spawnPayload["initialPrompt"] =
                    recoverySnapshot.Intent.Prompt;
                spawnPayload["projectIntelligenceWorkItemRevision"] =
                    recoverySnapshot.Intent.OriginalReviewedWorkRevision;
                spawnPayload["workbenchInitialPromptOwned"] = true;
                spawnPayload["fastMode"] = fastMode;
            }
            // A workbench resume without recovery must be admitted as an inactive-session
            // transition. Any failure revokes the leases, and there is no intent to discard
            // because recoverySnapshot is null on this path.
            if (workbenchResumePolicy is not null &&
                recoverySnapshot is null)
            {
                try
                {
                    pausedResumeAdmission =
                        await WorkbenchInactiveResumeTransition.AdmitAsync(
                                clientContext,
                                http.RequestServices
                                    .GetRequiredService<IDbContextFactory<CellDbContext>>(),
                                http.RequestServices
                                    .GetRequiredService<ProjectIntelligenceStore>(),
                                workbenchResumePolicy,
                                executionEnvironmentId,
                                http.RequestAborted)
                            .ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    await RevokeIssuedLeasesAsync().ConfigureAwait(false);
                    return Results.Json(
                        new
                        {
                            error = exception.Message,
                            sessionId,
                        },
                        statusCode: StatusCodes.Status409Conflict);
                }
            }
            try
            {
                // The dispatcher runs the spawn delegate with a cancellation token and receives a
                // cleanup delegate that revokes leases and discards the prepared recovery. When it
                // calls that cleanup is decided inside the dispatcher. The results below
                // distinguish a missing directory, an unknown outcome and a confirmed outcome.
                var spawnOutcome = await ResumeSpawnDispatcher.SubmitWithKnownFailureCleanupAsync(
                        sessionId,
                        token => DaemonSpawnClient.SpawnAsync(
                            daemonRouter,
                            homeDir,
                            claims.AccountId,
                            requestedMachineId,
                            spawnPayload,
                            token),
                        async () =>
                        {
                            await RevokeIssuedLeasesAsync().ConfigureAwait(false);
                            DiscardPreparedRecovery();
                        },
                        http.RequestAborted)
                    .ConfigureAwait(false);
                // The daemon reported that the directory does not exist. The directory is returned
                // so the client can ask before creating it.
                if (spawnOutcome.Kind == ResumeSpawnDispatchKind.DirectoryCreationRequired)
                {
                    return Results.Json(
                        new
                        {
                            error = "directory_creation_required",
                            directory = spawnOutcome.Directory,
                        },
                        statusCode: StatusCodes.Status409Conflict);
                }
                // An unknown outcome returns 503 without cleanup at this level, because the
                // session might be running.
                if (spawnOutcome.Kind == ResumeSpawnDispatchKind.Unknown)
                {
                    return Results.Json(
                        new
                        {
                            error = "daemon_resume_outcome_unknown",
                            sessionId,
                            message = spawnOutcome.Error,
                        },
                        statusCode: StatusCodes.Status503ServiceUnavailable);
                }
                object? completionProof = null;
                // For a recovery, completion must be proven by the message that carries the
                // intent's InitialLocalId. A missing row, or a store that refuses to complete the
                // recovery, returns 503 because the daemon may still be running.
                if (recoverySnapshot is not null)
                {
                    await using var db = await http.RequestServices
                   .GetRequiredService<
                           IDbContextFactory<CellDbContext>>()
                        .CreateDbContextAsync(http.RequestAborted)
                        .ConfigureAwait(false);
                    // SingleOrDefaultAsync throws if more than one row matches. The outer catch
                    // turns that into 503 "daemon_resume_outcome_unknown".
                    var writebackEvent = await db.SessionMessages
                        .AsNoTracking()
                        .SingleOrDefaultAsync(
                            row =>
                                row.AccountId == claims.AccountId &&
                                row.SessionId == sessionId &&
                                row.LocalId ==
                                recoverySnapshot.Intent.InitialLocalId,
                            http.RequestAborted)
                        .ConfigureAwait(false);
                    if (writebackEvent is null ||
                        !store.CompleteWorkbenchRecovery(
                            claims.AccountId,
                            sessionId,
                            writebackEvent.Id,
                            writebackEvent.Seq))
                    {
                        return Results.Json(
                            new
                            {
                                error =
                                    "workbench_recovery_outcome_unknown",
                                sessionId,
                            },
                            statusCode: StatusCodes.Status503ServiceUnavailable);
                    }
                    completionProof = new
                    {
                        EventId = writebackEvent.Id,
                        Seq = writebackEvent.Seq,
                        LocalId = writebackEvent.LocalId,
                    };
                }
                // The witness ties the spawn outcome to the session, machine, workspace, project,
                // environment and directory, and records whether recovery was requested and
                // proven. A null result means the outcome cannot be confirmed.
                var witness = BuildConfirmedResumeWitness(
                    spawnOutcome,
                    resumeRecord.Id,
                    requestedMachineId,
                    storedWorkspace.Id,
                    projectId,
                    executionEnvironmentId,
                    body.Cwd.Trim(),
                    recoverySnapshot is not null,
                    completionProof is not null);
                if (witness is null)
                {
                    return Results.Json(
                        new
                        {
                            error = "daemon_resume_outcome_unknown",
                            sessionId,
                        },
                        statusCode: StatusCodes.Status503ServiceUnavailable);
                }
                // The witness is stored before the invalidation event so that listeners see it
                // when they reload.
                coordinationStore.PutLaunchWitness(
                    claims.AccountId,
                    witness);
                // Publishing is best effort: any exception is swallowed, so a resume that is
                // already recorded is not reported as failed.
                try
                {
                    await http.RequestServices
                        .GetRequiredService<ControlEventPublisher>()
                        .InvalidateAccountAsync(
                            claims.AccountId,
                            "launch-witness",
                            new
                            {
                                resourceId = sessionId,
                                eventId = "resume-recorded",
                            },
                            http.RequestAborted)
                        .ConfigureAwait(false);
                }
                catch
                {
                }
                // The session is marked active only after the witness is stored.
                store.SetSessionActive(
                    claims.AccountId,
                    resumeRecord.Id,
                    active: true);

                // completionProof is null unless a recovery was completed.
                // workbenchRecoveryCompleted is true whenever a recovery intent was bound.
                return Results.Json(
                    new
                    {
                        sessionId = resumeRecord.Id,
                        isActive = true,
                        workbenchRecoveryCompleted = recoverySnapshot is not null,
                        completionProof,
                    },
                    JsonOptions);
            }
            catch (Exception exception)
            {
                // Any exception after submission is reported as an unknown outcome with 503. No
                // leases are revoked here, since the daemon may already hold them.
                return Results.Json(
                    new
                    {
                        error = "daemon_resume_outcome_unknown",
                        sessionId,
                        message = exception.Message,
                    },
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            // Revokes whatever issuedLeases holds when it is called, so a failure partway through
            // issuing revokes only the leases already issued.
            async Task RevokeIssuedLeasesAsync()
            {
                await BestEffortRevokeLeasesAsync(
                    providerLeases,
                    clientContext,
                    issuedLeases)
                    .ConfigureAwait(false);
            }

            // Has no effect when no recovery intent was bound. Otherwise it discards the intent by
            // its identity so that a later attempt can bind a fresh one.
            void DiscardPreparedRecovery()
            {
                if (recoverySnapshot is not null)
                {
                    store.DiscardWorkbenchRecoveryBeforeEffect(
                        claims.AccountId,
                        sessionId,
                        recoverySnapshot.IntentIdentity);
                }
            }
        }
    }

#pragma warning restore MVP0009
}
