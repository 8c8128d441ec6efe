using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Analytics;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.CodeAgent;
using Dramenex.Contracts;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Daemon;
using Dramenex.ControlPlane;
using Dramenex.ExtensionHost;
using Dramenex.Hosting;
using Dramenex.NativeProcessIsolation;
using Dramenex.PlatformServices;
using Dramenex.Roaming;
using Dramenex.ServiceCatalog;
using Dramenex.Wire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Client;
using Npgsql;

namespace Dramenex.Code.Server;

/// <summary>Minimal embedded daemon runtime for serve-local device callbacks and health.</summary>
internal static partial class BundledLocalRuntime
{
    /// <summary>Consume one WorkItem-owned launch and return the existing Code Server start semantics.</summary>
    // URSH_ALLOW: WorkItem and lease proof is admitted before this body runs; this host helper only maps the accepted launch to the existing start implementation.
    internal static async Task<IResult> StartSessionAsync(
        HttpContext http,
        StartCodeSessionBody body,
        DeviceAuthClaims? trustedQueueCaller = null)
    {
        // The auth service is resolved optionally here, so a host without it answers 503 instead
        // of throwing.
        var auth = http.RequestServices.GetService(typeof(DeviceAuthService)) as DeviceAuthService;
        if (auth is null)
        {
            return Results.Problem("Auth service unavailable.", statusCode: 503, title: "ServiceUnavailable");
        }
        var grants = http.RequestServices.GetRequiredService<ExecutionGrantService>();
        var authIn = http.RequestServices.GetRequiredService<IInvocationIngressAccountAuthority>();
        DeviceAuthClaims? principal;
        if (trustedQueueCaller is null)
        {
            principal = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
            if (principal is null)
            {
                return Results.Unauthorized();
            }
        }
        else
        {
            // A caller handed in by the queue skips header verification. Instead it is admitted
            // for this method and path, re-checked against the live account, and its proof, if
            // any, is verified against these exact request bytes.
            principal = trustedQueueCaller;
            // When the request has no path, the start route path is used, so the admission and
            // proof checks still bind to a concrete route.
            var qpath = http.Request.Path.HasValue ? http.Request.Path.Value! : "/v1/agent-sessions";
            var qmethod = http.Request.Method.ToUpperInvariant();
            // The proof is verified over the serialized body. Any change to body before this line
            // would change the bytes the grant is checked against.
            var qbody = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(body);
            if (!authIn.TryAdmitInvocationPrincipal(principal, qmethod, qpath, out var qError))
            {
                return IngressAccountDenied(qError);
            }
            // The account is re-read rather than trusted from the queue message. Every identity
            // and version field must still equal the live values, so a bumped credential, security
            // or policy version rejects the queued launch.
            var qlive = await authIn.ConfirmAccountActiveAsync(principal.AccountId, http.RequestAborted).ConfigureAwait(false);
            if (!SameTrustedQueuePrincipal(principal, qlive))
            {
                return IngressAccountDenied(qlive.Reason);
            }
            // WorkbenchLaunchProof takes precedence over ExecutionProof here and in every later
            // place that picks a proof.
            var proof = body.WorkbenchLaunchProof ?? body.ExecutionProof;
            if (proof is not null)
            {
                // The proof must name the same account as the principal before its signature is
                // checked at all.
                if (!string.Equals(proof.AccountId, principal.AccountId, StringComparison.Ordinal)
                    || !grants.Verify(proof, qmethod, qpath, qbody, out _, out _, out var gerr))
                {
                    return Results.Json(new ExecutionPrincipalError("execution_proof_invalid", gerr), statusCode: (int)HttpStatusCode.Forbidden);
                }
                var leases = http.RequestServices.GetRequiredService<ProviderCredentialLeaseService>();
                // The proof was just checked by grants.Verify, so the lease lookup is told not to
                // verify it again. Only a missing lease maps to 404; every other lease failure is
                // 409.
                if (!leases.TryMaterializeProofLease(principal, proof, out _, out var lerr, out var lcode, verify: false))
                {
                    return Results.Json(new ExecutionPrincipalError(lcode, lerr), statusCode: lcode == "provider_credential_lease_not_found" ? 404 : 409);
                }
            }
        }

        // The store and provider registry are optional services. The start refuses with 503 when
        // either is missing.
        var store = http.RequestServices.GetService(typeof(BundledLocalDataStore)) as BundledLocalDataStore;
        var llmProviders = http.RequestServices.GetService(typeof(InstalledLlmProviderRegistry)) as InstalledLlmProviderRegistry;
        if (store is null || llmProviders is null)
        {
            return Results.Problem("Local store or LLM provider registry unavailable.", statusCode: 503, title: "ServiceUnavailable");
        }

        // The cwd is resolved before admission because admission records it. The same value is
        // later used for normalization, preparation and the spawn.
        var effectiveCwd = ResolveHostPathOrDefault(http.RequestServices, body.Cwd ?? Environment.CurrentDirectory);
        Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceWorkbenchLaunchAdmission? workbenchAdmission = null;
        IDbContextFactory<CellDbContext>? projectIntelligenceFactory = null;
        bool remoteEffectStarted = false;
        // A work-item launch needs WorkspaceId and a proof. A missing workspace row throws
        // NotFound, and a missing proof throws with the InvalidLaunch code before admission runs.
        if (!string.IsNullOrWhiteSpace(body.WorkItemId))
        {
            projectIntelligenceFactory = http.RequestServices.GetRequiredService<IDbContextFactory<CellDbContext>>();
            var protector = http.RequestServices.GetRequiredService<IDataProtectionProvider>();
            var workspace = await RemoteWorkspaceOperations.GetWorkspaceRowAsync(http.RequestServices, principal.AccountId, body.WorkspaceId!).ConfigureAwait(false)
                ?? throw RemoteWorkspaceException.NotFound(body.WorkspaceId!);
            workbenchAdmission = await new ProjectIntelligenceWorkbenchAdmissionService(
                    projectIntelligenceFactory,
                    //urself:allow provider DataProtection ignores the ASP.NET HTTP request token and uses the explicit host shutdown token (daemon host dispose)
                    CancellationToken.None,
                    new KeyedDataProtectorSealingBoundary(protector),
                    workspace.ProjectId,
                    workspace.Id,
                    WorkbenchWorkspaceActivityHealth.FromWorkspace(workspace))
                .AdmitAsync(
                    principal.AccountId,
                    body.WorkItemId,
                    body.WorkbenchLaunchProof ?? body.ExecutionProof ?? throw new JsonException(ProjectIntelligenceErrorCodes.InvalidLaunch),
                    body,
                    effectiveCwd,
                    body.SystemPrompt,
                    body.PreferenceMode,
                    body.LlmModelId,
                    body.WorkbenchPayloadCarrier,
                    DateTimeOffset.UtcNow)
                .ConfigureAwait(false);
            // Admission has been given the body by this point. Clearing the secrets keeps
            // normalization and spawn from seeing the request's secrets for this launch.
            body.ExecutionSecrets = null;
        }
        // The body below is not re-indented but sits inside this try. Every early return still
        // runs the commit in the finally.
        try
        {
        var providers = llmProviders.GetAllSorted();
        var primary = FirstProvider(providers);
        // Resolution order:
        //   1. Request body provider id wins when it names a registered provider;
        //      unknown providers fall through to defaults.
        //   2. Otherwise prefer the first installed provider, then deepseek,
        //      then anthropic, then the primary-kind provider, then the fallback primary.
        var preferredId = (body.ProviderId ?? string.Empty).Trim().ToLowerInvariant();
        // The requested id is trimmed and lowercased before the lookup. An empty id, or one equal
        // to this literal, counts as no preference and falls through to the defaults.
        var preferred = string.IsNullOrEmpty(preferredId) || string.Equals(preferredId, "<provider-id>", StringComparison.Ordinal)
            ? null
            : providers.FirstOrDefault(p => string.Equals(p.Id.Trim(), preferredId, StringComparison.Ordinal));
        var byIdDeepseek = providers.FirstOrDefault(p => string.Equals(p.Id, "deepseek", StringComparison.Ordinal));
        var byIdAnthropic = providers.FirstOrDefault(p => string.Equals(p.Id, "anthropic", StringComparison.Ordinal));
        var chosen = preferred is not null
            ? preferred
            : (FirstInstalledProvider(providers)
               ?? byIdDeepseek
               ?? byIdAnthropic
               ?? providers.FirstOrDefault(static p => string.Equals(p.Kind, LlmProviderCatalogKind.Primary, StringComparison.Ordinal))
               ?? primary);
        if (chosen is null)
        {
            return Results.Problem("No LLM provider configured.", statusCode: 503, title: "ServiceUnavailable");
        }
        // The team model check applies only when the request user carries a team claim. It uses
        // the raw LlmModelId from the body, before normalization.
        if (http.User.FindFirst(DeviceAuthService.ClaimTeamId)?.Value is { } teamIdForModel
            && !LlmProviderCatalog.IsModelAllowed(teamIdForModel, body.LlmModelId))
        {
            return Results.Json(new
            {
                error = "code_model_not_allowed",
                teamId = teamIdForModel,
                modelId = body.LlmModelId?.Trim() ?? string.Empty,
                message = "This model is not available for your team."
            }, statusCode: 403);
        }

        // Both maps are built once and passed to Normalize and Prepare, so the two steps resolve
        // credentials and base URLs from the same snapshot.
        var oauthByKind = BuildOAuthByKind(store);
        var baseById = BuildBaseUrlById(llmProviders);
        StartCodeSessionBody normalized;
        // Only these two exception types are turned into responses: unavailable gives 503 and
        // timeout gives 504. Anything else propagates.
        try
        {
            normalized = BundledLocalCodeSessionExecution.Normalize(
                body,
                chosen,
                oauthByKind,
                baseById,
                effectiveCwd,
                llmModelId: body.LlmModelId);
        }
        catch (InvalidOperationException ex)
        {
            return Results.Problem(ex.Message, statusCode: 503, title: "ServiceUnavailable");
        }
        catch (TimeoutException ex)
        {
            return Results.Problem(ex.Message, statusCode: 504, title: "Gateway Timeout");
        }

        // A session never starts in Plan from this route. A missing or Plan mode becomes Build,
        // and the initial permission mode is kept only when IsSafeInitialPermissionMode accepts
        // it, otherwise "default".
        if (!normalized.PreferenceMode.HasValue || normalized.PreferenceMode == AgentPreferenceMode.Plan)
        {
            normalized = normalized with
            {
                PreferenceMode = AgentPreferenceMode.Build,
                InitialPermissionMode = IsSafeInitialPermissionMode(normalized.InitialPermissionMode)
                    ? normalized.InitialPermissionMode
                    : "default"
            };
        }

        // A caller-supplied id is used only if the store accepts it as an identifier. Otherwise a
        // new one is made, e.g. "session-" followed by 32 lowercase hex digits from the Guid "N"
        // format.
        var sessionId = (normalized.SessionId != null && CodeAgentSessionStore.IsValidIdentifier(normalized.SessionId))
            ? normalized.SessionId
            : $"session-{Guid.NewGuid():N}";

        var workspaceId = normalized.WorkspaceId;
        var environmentStore = http.RequestServices.GetRequiredService<ExecutionEnvironmentStore>();
        CellWorkspaceRow? workspace = null;
        // When no adapter is given, "pi" is used for the spawn and in Describe.
        var adapter = normalized.Adapter ?? "pi";
        // The environment id is checked for syntax before any ownership lookup, so a malformed id
        // gives 400 without touching the database.
        if (normalized.ExecutionEnvironmentId is not null
            && !TryParseExecutionEnvironmentRequest(normalized.ExecutionEnvironmentId, out _, out _))
        {
            return Results.BadRequest(new { error = "invalid_execution_environment", executionEnvironmentId = normalized.ExecutionEnvironmentId });
        }

        RemoteWorkspaceExecutionContract? remoteContract = null;
        if (normalized.ExecutionEnvironmentId is not null)
        {
            var execDb = http.RequestServices.GetRequiredService<IDbContextFactory<CellDbContext>>();
            remoteContract = await ExecutionEnvironmentOwnership.ResolveAsync(
                execDb,
                principal,
                normalized.ExecutionEnvironmentId!,
                body.DeviceId,
                body.RequestedCodexUnreadMessageRetrieval == true,
                http.RequestAborted).ConfigureAwait(false);
        }
        // Unless the cloud default workspace applies, a workspace id is required.
        if (!normalized.IsCloudDefaultWorkspaceId && string.IsNullOrWhiteSpace(workspaceId))
        {
            return Results.BadRequest(new { error = "workspace_id_required" });
        }

        if (!normalized.IsCloudDefaultWorkspaceId && !string.IsNullOrWhiteSpace(workspaceId))
        {
            // The row is looked up under the principal's account, so another account's workspace
            // id ends as NotFound.
            workspace = await RemoteWorkspaceOperations.GetWorkspaceRowAsync(http.RequestServices, principal.AccountId, workspaceId!).ConfigureAwait(false)
                        ?? throw RemoteWorkspaceException.NotFound(workspaceId!);
            // An environment resolved above must support this workspace, or the start is refused
            // before anything is spawned.
            if (remoteContract is not null && !remoteContract.Supports(workspace))
            {
                return UnsupportedExecutionEnvironmentError(remoteContract, workspace);
            }
            // This runs before the device check below, so the account's model environment exists
            // even when the request is then refused.
            await environmentStore.EnsureModelExecutionEnvironmentAsync(principal.AccountId, cancellationToken: http.RequestAborted).ConfigureAwait(false);
            // A device mismatch is refused only when both the request and the workspace name a
            // device.
            if (!string.IsNullOrWhiteSpace(normalized.CellDeviceId)
                && !string.IsNullOrWhiteSpace(workspace.ExecutionDeviceId)
                && normalized.CellDeviceId != workspace.ExecutionDeviceId)
            {
                var deviceLabel = $"device '{workspace.ExecutionDeviceId}'";
                return Results.BadRequest(new { error = $"This workspace is attached to {deviceLabel}. To run here, move the workspace to this device from Desktop." });
            }
        }

        var execution = BundledLocalCodeSessionExecution.Prepare(
                http.RequestServices,
                normalized,
                binding: null,
                fallbackProvider: chosen,
                oauthCreds: oauthByKind,
                providerIdToUrl: baseById,
                cwd: effectiveCwd,
                palPool: env =>
                {
                    var pium = env?.Pium;
                    if (pium is null)
                    {
                        throw new InvalidOperationException("PIUM is unavailable for app-managed agent processes.");
                    }
                    return pium.CreatePal(PiumApplicationCapabilityPolicy.AgentRuntimeApplication());
                },
                environmentId: normalized.ExecutionEnvironmentId);
        var spawnBody = BundledLocalCodeSessionExecution.ApplyExecutionEnvironment(normalized, execution?.ToCapabilityGrant());
        var spawnSecrets = spawnBody.ExecutionSecrets;
        var authenticationHandles = CredentialMaterializationHandle.ForExecutionEnvironment(
            normalized.ExecutionEnvironmentId,
            execution?.Settings.CredentialProjection.Kind ?? ExecutionEnvironmentCredentialProjectionKind.None,
            execution?.Settings.CredentialProjection.ContainsDurableCapability == true);
        // The pool size per key is read from DRAMENEX_CODE_AGENT_POOL_PER_KEY on each start. The
        // spawn is tied to the request's abort token, so a client that disconnects can cancel it.
        var spawn = await ExternalAgentSessionPool.EnsureAtLeastOneAvailableAsync(
                Environment.GetEnvironmentVariable("DRAMENEX_CODE_AGENT_POOL_PER_KEY"),
                cwd: effectiveCwd,
                detached: false,
                explicitSessionId: sessionId,
                provider: adapter,
                extraCliArgs: CodeServerSpawnResourceContract.MergeWorkbenchArgs(spawnBody.ExtraCliArgs, spawnBody.WorkbenchLaunchProof),
                model: spawnBody.LlmModelId,
                thinkingLevel: null,
                authenticationHandles: authenticationHandles,
                workbenchLaunchProof: spawnBody.WorkbenchLaunchProof,
                envOverrides: execution?.EnvironmentOverrides,
                requestedCodexUnreadMessageRetrieval: body.RequestedCodexUnreadMessageRetrieval,
                cancellationToken: http.RequestAborted)
            .ConfigureAwait(false);
        // This is set immediately after the spawn returns and before any step that can throw. The
        // finally then treats the launch as started even if the initial-message check, the store
        // upsert or the binding record below fails.
        remoteEffectStarted = true;
        var postCreateProof = spawnBody.WorkbenchLaunchProof ?? spawnBody.ExecutionProof;
        // This runs only for a launch admitted through a work item whose proof carries no
        // requested workbench scope, or scope None. Such a launch must already have its initial
        // message row for this session. Otherwise the start fails even though the process is
        // already spawned.
        if (projectIntelligenceFactory is not null && workbenchAdmission is not null
            && postCreateProof is not null
            && (!CodeServerSpawnResourceContract.TryGetRequestedWorkbenchScope(postCreateProof, out var scope)
                || scope == WorkbenchLaunchScope.None)
            && !await HasWorkbenchInitialMessageAsync(
                projectIntelligenceFactory,
                principal.AccountId,
                spawn.State.SessionId,
                workbenchAdmission.WorkItemId,
                http.RequestAborted).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Project Intelligence Workbench did not atomically write initial RecruitingMessage recovery");
        }

        var sessionStore = http.RequestServices.GetService(typeof(CodeAgentSessionStore)) as CodeAgentSessionStore ?? new CodeAgentSessionStore();
        // The record uses the spawned state's id, cwd and creation time. The model falls back to
        // the provider's default, and a blank workspace is stored as "cloud-default".
        sessionStore.Upsert(new CodeAgentSessionRecord
        {
            SessionId = spawn.State.SessionId,
            UserId = principal.AccountId,
            Cwd = spawn.State.Cwd,
            ProviderId = chosen.Id,
            ModelId = string.IsNullOrWhiteSpace(normalized.LlmModelId) ? chosen.DefaultModel : normalized.LlmModelId!,
            WorkspaceId = string.IsNullOrWhiteSpace(normalized.WorkspaceId)
                ? "cloud-default"
                : normalized.WorkspaceId!,
            ExecutionEnvironmentId = normalized.ExecutionEnvironmentId!,
            RequestedExecutionEnvironmentId = normalized.ExecutionEnvironmentId is null ? null : normalized.ExecutionEnvironmentId!,
            PreferenceMode = normalized.PreferenceMode,
            Status = "working",
            CreatedAt = spawn.State.CreatedAtUtc,
            UpdatedAt = DateTimeOffset.UtcNow,
            McpServers = normalized.McpServers ?? Array.Empty<AgentEnvironmentMcpServerDefinition>()
        });
        // CancellationToken.None keeps a client disconnect after the spawn from skipping the
        // binding record for a process that already runs.
        await ExecutionEnvironmentOwnership.RecordObservedBindingAsync(
            http.RequestServices.GetRequiredService<IDbContextFactory<CellDbContext>>(),
            sessionId,
            CancellationToken.None).ConfigureAwait(false);

        // Codex proxy injection is reported for every launch kind except a workbench resume.
        var actualCodexProxyInjection = !string.Equals(
            spawn.Pool.SessionLaunch.LaunchKind,
            CodeAgentSessionPoolLaunchKind.WorkbenchResume,
            StringComparison.Ordinal);

        var metadata = new SpawnedMetadata(
            sessionId,
            spawn.Pool.PoolSlotId,
            spawn.Pool.B36Suffix,
            spawn.Pool.ListenPort,
            chosen.Id,
            chosen.Name ?? chosen.Id,
            spawn.State.Cwd,
            spawn.State.CreatedAtUtc,
            spawn.Pool,
            false,
            null,
            null,
            null,
            null,
            null,
            actualCodexProxyInjection,
            IsCodexAdapter(normalized.Adapter),
            BundledLocalCodeSessionExecution.Describe(execution, chosen.Id, adapter));

        return Results.Json(metadata, statusCode: 200);
        }
        finally
        {
            // Every return and exception in the body passes through here. The reservation and the
            // work-item admission are committed only when remoteEffectStarted is true, so a
            // request that fails before the spawn leaves nothing committed.
            RemoteStartReservation.CommitIfConfirmed(
                remoteEffectStarted,
                () => WorkbenchLaunchAdmissionCommit.CommitAfterSuccessfulLaunchIfConfirmedForSession(
                    workbenchAdmission,
                    remoteEffectStarted,
                    projectIntelligenceFactory,
                    http.RequestAborted));
        }
    }

    /// <summary>Resume and permission control routes.</summary>
    private static void MapDaemonCodeSessionRoutes(
        WebApplication app,
        string homeDir,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        CellCoordinationStore coordinationStore,
        ControlEventPublisher controlEvents,
        ExecutionEnvironmentStore environmentStore)
    {
        app.MapPost(
            "/v1/agent-sessions/{sessionId}/abort",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                // Pool lookups are scoped by account, so another account's session id is treated
                // as not in memory.
                var poolEntry = ExternalAgentSessionPool.TryMatch(CodeAgentSessionPool.Shared, sessionId, claims.AccountId);
                if (poolEntry is null)
                {
                    // With no in-process child, the abort goes to the transient owner named by the
                    // runtime reference on this request. The route reports success either way.
                    var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                    await controlEvents.PublishWithMaterializedAuthorityAsync(
                        ControlEventPublisher.MaterializeTransientAuthority(reference),
                        async transient => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transient!).RequestAbortAsync().ConfigureAwait(false),
                        reference).ConfigureAwait(false);
                    return Results.Json(new
                    {
                        success = true,
                        comment = "No in-memory pool child for session id; consider DELETE /v1/agent-sessions/pool if idle process capacity is blocked",
                        sessionId
                    });
                }

                // A pooled child is aborted through the publisher, which also records the owner
                // acknowledgement.
                await controlEvents.PublishAndAcknowledgeOwnerAsync(
                    ControlEventPublisher.ProcessOwner(poolEntry.ProcessId, "pium-process-v1", poolEntry.Native.PoolSlotId),
                    async () => await poolEntry.Native.RequestAbortAsync().ConfigureAwait(false))
                    .ConfigureAwait(false);

                return Results.Json(new { success = true, sessionId });
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/permission-mode",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                // Only permissionMode is required. ApprovalPolicy and SandboxMode are passed
                // through as given, including null.
                var body = await http.Request.ReadFromJsonAsync<SetPreferenceModeBody>(http.RequestAborted).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(body?.PermissionMode))
                {
                    return Results.BadRequest(new { error = "permissionMode is required" });
                }

                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transient => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transient!)
                        .RequestPermissionModeAsync(body.PermissionMode, body.ApprovalPolicy, body.SandboxMode)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);

                return Results.Json(new { success = true, sessionId, nativeSocket = "sent" });
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/run",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                var body = await http.Request.ReadFromJsonAsync<RunLlmAgentBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null)
                {
                    return Results.BadRequest(new { error = "Missing request body." });
                }

                var poolEntry = ExternalAgentSessionPool.TryMatch(CodeAgentSessionPool.Shared, sessionId, claims.AccountId);
                if (poolEntry is null)
                {
                    return Results.Problem($"Session {sessionId} is not active in this process.", statusCode: 404, title: "NotFound");
                }

                // An InvalidOperationException from the send is treated as "session gone". A
                // resume is attempted only when the body names both provider and model, and every
                // other resume field is left null.
                try
                {
                    await controlEvents.PublishAsync(
                        ControlEventPublisher.ProcessOwner(poolEntry.ProcessId, "pium-process-v1", poolEntry.Native.PoolSlotId),
                        async () => await poolEntry.Native.SendRunLlmAsync(body.Content, body.PreferenceMode).ConfigureAwait(false))
                        .ConfigureAwait(false);
                    return Results.Json(new { success = true, sessionId, content = body.Content });
                }
                catch (InvalidOperationException)
                {
                    if (!string.IsNullOrWhiteSpace(body.ProviderId) && !string.IsNullOrWhiteSpace(body.ModelId))
                    {
                        var resumeBody = new ResumeCodeSessionBody(
                            AccountIdFromBody: null,
                            Cwd: null,
                            ProviderId: body.ProviderId,
                            LlmBaseUrl: null,
                            LlmApiKey: null,
                            LlmModelId: body.ModelId,
                            AdapterStructuredProtocolOverride: null,
                            ExecutionEnvironmentId: null,
                            WorkspaceId: null);
                        var resumeResult = await ResumeSessionCore(claims, resumeBody, sessionId, http.RequestServices, http.User.FindFirst(DeviceAuthService.ClaimTeamId)?.Value);
                        // The resume counts only as an ObjectResult with status 200 and a fresh
                        // pool match for this account. The second send is outside the try, so its
                        // failure propagates instead of retrying.
                        if (resumeResult is ObjectResult objectResult && objectResult.StatusCode == 200)
                        {
                            var newEntry = ExternalAgentSessionPool.TryMatch(CodeAgentSessionPool.Shared, sessionId, claims.AccountId);
                            if (newEntry is not null)
                            {
                                await controlEvents.PublishAsync(
                                    ControlEventPublisher.ProcessOwner(newEntry.ProcessId, "pium-process-v1", newEntry.Native.PoolSlotId),
                                    async () => await newEntry.Native.SendRunLlmAsync(body.Content, body.PreferenceMode).ConfigureAwait(false))
                                    .ConfigureAwait(false);
                                return Results.Json(new { success = true, sessionId, content = body.Content, resumed = true });
                            }
                        }
                        return Results.Problem("Failed to resume session before sending run_llm.", statusCode: 500, title: "InternalServerError");
                    }
                    // Without both resume parameters the caller gets 409, not 404, since the
                    // session exists but cannot be revived.
                    return Results.Problem($"Session {sessionId} is not active in this process and no resume parameters provided.", statusCode: 409, title: "Conflict");
                }
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/permission/answer",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                // The session must be live in this process before the body is read. An unknown id
                // gives 404 without parsing anything.
                var poolEntry = ExternalAgentSessionPool.TryMatch(CodeAgentSessionPool.Shared, sessionId, claims.AccountId);
                if (poolEntry is null)
                {
                    return Results.Problem($"Session {sessionId} is not active in this process.", statusCode: 404, title: "NotFound");
                }

                var body = await http.Request.ReadFromJsonAsync<JsonElement>(http.RequestAborted).ConfigureAwait(false);
                return await AnswerAgentPermission(http, sessionId, claims.AccountId, body, annotations: true);
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/permission/pending",
            (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Task.FromResult(Results.Unauthorized());
                }

                return ListPendingPermissions(sessionId, claims.AccountId);
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/checkpoints/list",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                return await ListCodeSessionCheckpoints(sessionId, claims.AccountId);
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/checkpoints/capabilities",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                // Checkpoint, environment and secret routes all act through the transient owner
                // from the runtime reference. A failed result becomes 500 with the owner's message
                // or a fixed fallback.
                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .GetCheckpointCapabilitiesAsync(claims.AccountId)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                var payLoad = new
                {
                    success = result.Success,
                    sessionId,
                    checkpointCapabilities = result.Capabilities,
                    message = result.Message
                };
                return result.Success
                    ? Results.Json(payLoad)
                    : Results.Problem(result.Message ?? "Checkpoint capabilities unavailable.", statusCode: 500, title: "InternalServerError");
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/checkpoints/save",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                var body = await http.Request.ReadFromJsonAsync<CheckpointRequestBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null)
                {
                    return Results.BadRequest(new { error = "Missing request body." });
                }

                return await AnyCheckpointAction(http, sessionId, claims.AccountId, body.Label);
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/env/status",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null) return Results.Unauthorized();
                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .GetEnvStatusAsync(claims.AccountId)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                var payLoad = new
                {
                    success = result.Success,
                    sessionId,
                    environmentStatus = result.Capabilities,
                    message = result.Message
                };
                return result.Success
                    ? Results.Json(payLoad)
                    : Results.Problem(result.Message ?? "Environment status unavailable.", statusCode: 500, title: "InternalServerError");
            });
        app.MapPost(
            "/v1/agent-sessions/{sessionId}/env/save-env",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null) return Results.Unauthorized();
                var body = await http.Request.ReadFromJsonAsync<EnvSaveEnvBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null) return Results.BadRequest(new { error = "Missing request body." });
                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .SaveEnvAsync(claims.AccountId, body)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                var payLoad = new
                {
                    success = result.Success,
                    sessionId,
                    environmentStatus = result.Capabilities,
                    message = result.Message
                };
                return result.Success
                    ? Results.Json(payLoad)
                    : Results.Problem(result.Message ?? "Failed to save environment.", statusCode: 500, title: "InternalServerError");
            });
        app.MapPost(
            "/v1/agent-sessions/{sessionId}/env/list-secrets",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null) return Results.Unauthorized();
                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .ListEnvSecretsAsync(claims.AccountId)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                var payLoad = new
                {
                    success = result.Success,
                    sessionId,
                    secrets = result.Capabilities,
                    message = result.Message
                };
                return result.Success
                    ? Results.Json(payLoad)
                    : Results.Problem(result.Message ?? "Failed to list secrets.", statusCode: 500, title: "InternalServerError");
            });
        app.MapPost(
            "/v1/agent-sessions/{sessionId}/env/set-secret",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null) return Results.Unauthorized();
                var body = await http.Request.ReadFromJsonAsync<EnvSetSecretBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null) return Results.BadRequest(new { error = "Missing request body." });
                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .SetEnvSecretAsync(claims.AccountId, body)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                var payLoad = new
                {
                    success = result.Success,
                    sessionId,
                    message = result.Message
                };
                return result.Success
                    ? Results.Json(payLoad)
                    : Results.Problem(result.Message ?? "Failed to set secret.", statusCode: 500, title: "InternalServerError");
            });
        app.MapPost(
            "/v1/agent-sessions/{sessionId}/env/delete-secret",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null) return Results.Unauthorized();
                var body = await http.Request.ReadFromJsonAsync<EnvDeleteSecretBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null) return Results.BadRequest(new { error = "Missing request body." });
                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .DeleteEnvSecretAsync(claims.AccountId, body)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                var payLoad = new
                {
                    success = result.Success,
                    sessionId,
                    message = result.Message
                };
                return result.Success
                    ? Results.Json(payLoad)
                    : Results.Problem(result.Message ?? "Failed to delete secret.", statusCode: 500, title: "InternalServerError");
            });
        app.MapPost(
            "/v1/agent-sessions/{sessionId}/env/get-secret",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null) return Results.Unauthorized();
                var body = await http.Request.ReadFromJsonAsync<EnvGetSecretBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null) return Results.BadRequest(new { error = "Missing request body." });
                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .GetEnvSecretAsync(claims.AccountId, body)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                // The secret's value is returned from result.Capabilities in the response body.
                var payLoad = new
                {
                    success = result.Success,
                    sessionId,
                    message = result.Message,
                    secret = result.Capabilities
                };
                return result.Success
                    ? Results.Json(payLoad)
                    : Results.Problem(result.Message ?? "Failed to get secret.", statusCode: 500, title: "InternalServerError");
            });
        app.MapPost(
            "/v1/agent-sessions/{sessionId}/checkpoints/revert-agent",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                var body = await http.Request.ReadFromJsonAsync<CheckpointRequestBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null)
                {
                    return Results.BadRequest(new { error = "Missing request body." });
                }

                return await RevertCodeSessionToCheckpoint(sessionId, claims.AccountId, body.Label, throwIfCodeFails: false);
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/checkpoints/revert-code",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                var body = await http.Request.ReadFromJsonAsync<CheckpointRequestBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null)
                {
                    return Results.BadRequest(new { error = "Missing request body." });
                }

                return await RevertCodeSessionToCheckpoint(sessionId, claims.AccountId, body.Label, throwIfCodeFails: false);
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/checkpoints/revert",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                var body = await http.Request.ReadFromJsonAsync<CheckpointRequestBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null)
                {
                    return Results.BadRequest(new { error = "Missing request body." });
                }

                // Only this route passes throwIfCodeFails: true. The revert-agent and revert-code
                // routes both pass false.
                return await RevertCodeSessionToCheckpoint(sessionId, claims.AccountId, body.Label, throwIfCodeFails: true);
            });

        app.MapGet(
            "/v1/agent-sessions/{sessionId}/mcp/status",
            async (HttpContext http, DeviceAuthService auth, string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .GetMcpStatusAsync(claims.AccountId)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                // Unlike the checkpoint and environment routes, the MCP and CI routes always
                // answer 200. Failure is carried in the success flag, warnings and message.
                return Results.Json(new
                {
                    success = result.Success,
                    sessionId,
                    adapter = result.Adapter,
                    mcpServers = result.Capabilities,
                    warnings = result.Warnings,
                    message = result.Message
                });
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/mcp/test",
            async (HttpContext http, DeviceAuthService auth, string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .TestMcpAsync(claims.AccountId)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                return Results.Json(new
                {
                    success = result.Success,
                    sessionId,
                    adapter = result.Adapter,
                    mcpServers = result.Capabilities,
                    warnings = result.Warnings,
                    message = result.Message
                });
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/ci-runs/list",
            async (HttpContext http, DeviceAuthService auth, string sessionId) =>
            {
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                // The body is optional here and read only for a JSON content type, so a bare POST
                // lists runs with no filter.
                var body = http.Request.HasJsonContentType()
                    ? await http.Request.ReadFromJsonAsync<CiRunListBody>(http.RequestAborted).ConfigureAwait(false)
                    : null;
                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .ListCiRunsAsync(claims.AccountId, body)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                return Results.Json(new
                {
                    success = result.Success,
                    sessionId,
                    adapter = result.Adapter,
                    ciRuns = result.ExternalAgentCiRuns,
                    warnings = result.Warnings,
                    message = result.Message
                });
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/ci-runs/get",
            async (HttpContext http, DeviceAuthService auth, string sessionId) =>
            {
                var body = await http.Request.ReadFromJsonAsync<CiRunGetBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null)
                {
                    return Results.BadRequest(new { error = "Missing request body." });
                }

                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .GetCiRunAsync(claims.AccountId, body)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                return Results.Json(new
                {
                    success = result.Success,
                    sessionId,
                    adapter = result.Adapter,
                    ciRuns = result.ExternalAgentCiRuns,
                    warnings = result.Warnings,
                    message = result.Message
                });
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/ci-runs/cancel",
            async (HttpContext http, DeviceAuthService auth, string sessionId) =>
            {
                var body = await http.Request.ReadFromJsonAsync<CiRunCommandBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null)
                {
                    return Results.BadRequest(new { error = "Missing request body." });
                }

                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .CancelCiRunAsync(claims.AccountId, body)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                // Cancel and retry report only the first run from the result, or null when there
                // is none.
                return Results.Json(new
                {
                    success = result.Success,
                    sessionId,
                    adapter = result.Adapter,
                    ciRun = result.ExternalAgentCiRuns?.Runs.FirstOrDefault(),
                    warnings = result.Warnings,
                    message = result.Message
                });
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/ci-runs/retry",
            async (HttpContext http, DeviceAuthService auth, string sessionId) =>
            {
                var body = await http.Request.ReadFromJsonAsync<CiRunCommandBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null)
                {
                    return Results.BadRequest(new { error = "Missing request body." });
                }

                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .RetryCiRunAsync(claims.AccountId, body)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                return Results.Json(new
                {
                    success = result.Success,
                    sessionId,
                    adapter = result.Adapter,
                    ciRun = result.ExternalAgentCiRuns?.Runs.FirstOrDefault(),
                    warnings = result.Warnings,
                    message = result.Message
                });
            });

        app.MapPost(
            "/v1/agent-sessions/{sessionId}/ci-runs/watch",
            async (HttpContext http, DeviceAuthService auth, string sessionId) =>
            {
                var body = await http.Request.ReadFromJsonAsync<CiRunGetBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null)
                {
                    return Results.BadRequest(new { error = "Missing request body." });
                }

                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Results.Unauthorized();
                }

                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                var result = await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transientOwner => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transientOwner!)
                        .WatchCiRunAsync(claims.AccountId, body)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);
                return Results.Json(new
                {
                    success = result.Success,
                    sessionId,
                    adapter = result.Adapter,
                    ciEvents = result.ExternalAgentCiEvents,
                    warnings = result.Warnings,
                    message = result.Message
                });
            });

        app.MapPost(
            "/v1/import/scan",
            async (HttpContext http, DeviceAuthService auth) =>
            {
                // Each import route forwards to the same path without the "/v1" prefix.
                var result = await ProxyImportSessionRouteAsync(http, auth, "/import/scan", 60_000);
                return result;
            });

        app.MapPost(
            "/v1/import/scan/start",
            async (HttpContext http, DeviceAuthService auth) =>
                await ProxyImportSessionRouteAsync(http, auth, "/import/scan/start", 30_000));

        app.MapPost(
            "/v1/import/scan/status",
            async (HttpContext http, DeviceAuthService auth) =>
                await ProxyImportSessionRouteAsync(http, auth, "/import/scan/status", 30_000));

        app.MapPost(
            "/v1/import/scan/cancel",
            async (HttpContext http, DeviceAuthService auth) =>
                await ProxyImportSessionRouteAsync(http, auth, "/import/scan/cancel", 10_000));

        app.MapPost(
            "/v1/import/run/start",
            async (HttpContext http, DeviceAuthService auth) =>
                await ProxyImportSessionRouteAsync(http, auth, "/import/run/start", 30_000));

        app.MapPost(
            "/v1/import/run/status",
            async (HttpContext http, DeviceAuthService auth) =>
                await ProxyImportSessionRouteAsync(http, auth, "/import/run/status", 10_000));

        app.MapPost(
            "/v1/import/distill/start",
            async (HttpContext http, DeviceAuthService auth) =>
                await ProxyImportSessionRouteAsync(http, auth, "/import/distill/start", 30_000));

        app.MapPost(
            "/v1/import/distill/status",
            async (HttpContext http, DeviceAuthService auth) =>
                await ProxyImportSessionRouteAsync(http, auth, "/import/distill/status", 10_000));

        app.MapPost(
            "/v1/import/distill/commit",
            async (HttpContext http, DeviceAuthService auth) =>
                await ProxyImportSessionRouteAsync(http, auth, "/import/distill/commit", 60_000));


        // The workbench-recovery preview route below binds the same parameters and calls the same
        // handler, so both admit requests through the same code.
        app.MapPost(
            "/v1/agent-sessions/{sessionId}/resume",
            (
                HttpContext http,
                DeviceAuthService auth,
                AccountAuthorizationPolicy policy,
                ProviderCredentialLeaseService leases,
                ExecutionGrantService grants,
                string sessionId,
                [FromBody] ResumeCodeSessionBody body) => ResumeCodeSessionResult(http, auth, policy, leases, grants, sessionId, body));

        // Preview route for recovery admission (shares the same contract gate as resume)
        app.MapPost(
            "/v1/agent-sessions/{sessionId}/workbench-recovery/preview",
            (
                HttpContext http,
                DeviceAuthService auth,
                AccountAuthorizationPolicy policy,
                ProviderCredentialLeaseService leases,
                ExecutionGrantService grants,
                string sessionId,
                [FromBody] ResumeCodeSessionBody body) => ResumeCodeSessionResult(http, auth, policy, leases, grants, sessionId, body));
    }

    /// <summary>
    /// This gives lowercase hex SHA-256 over UTF-8, always 64 characters. Null hashes like an empty
    /// string, so the two give equal digests.
    /// </summary>
    private static string WorkbenchRecoveryValueDigest(string? value)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty))).ToLowerInvariant();

    internal static bool WorkbenchResumeCwdMatches(string? requested, string? workspaceCwd)
    {
        // A blank value on either side never matches, even when both are blank.
        if (string.IsNullOrWhiteSpace(requested) || string.IsNullOrWhiteSpace(workspaceCwd))
        {
            return false;
        }
        // Backslashes become slashes and trailing slashes are dropped on both sides, so "C:\Repo\"
        // and "C:/Repo" compare equal.
        var left = requested.Trim().Replace('\\', '/').TrimEnd('/');
        var right = workspaceCwd.Trim().Replace('\\', '/').TrimEnd('/');
        // Case is ignored only when the workspace path has a drive letter, so "c:/repo" matches
        // "C:/Repo" while "/home/A" does not match "/home/a".
        var comparison = right.Length > 1 && right[1] == ':' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return string.Equals(left, right, comparison);
    }

    // URSH_ALLOW: uses an admitted per-request DbContext with truthful NoTracking lifetime
    // and disposes it in finally (no leaks, no query after dispose).
    private static async Task<bool> HasWorkbenchInitialMessageAsync(
        IDbContextFactory<CellDbContext> factory,
        string accountId,
        string sessionId,
        string workItemId,
        CancellationToken cancellationToken)
    {
        // This builds the local id of the first initial message and keeps it up to and including
        // its last ':'. For an id "a:b:1" the prefix is "a:b:", which matches any message index
        // for that work item. If the id held no ':', LastIndexOf gives -1 and the prefix is empty,
        // so any non-null LocalId for the session would count.
        var localId = ProjectIntelligenceWorkbenchInitialMessage.CreateLocalId(workItemId, 1);
        var localPrefix = localId[..(localId.LastIndexOf(':') + 1)];
        // The context is created from the factory and owned here. The finally below disposes it on
        // every path, including a cancelled query.
        var context = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var candidates = await context.SessionMessages
                .AsNoTracking()
                .Where(row => row.AccountId == accountId && row.SessionId == sessionId && row.LocalId != null && row.LocalId.StartsWith(localPrefix))
                .Select(row => row.LocalId)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            // The prefix test is repeated in memory with ordinal comparison, so the answer does
            // not depend on how the database evaluates StartsWith under its collation.
            return candidates.Any(candidate => candidate?.StartsWith(localPrefix, StringComparison.Ordinal) == true);
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    /// <summary>Memory Pack proxy (control-plane bearer -> device HMAC); see <see cref="MemoryPackJsonRouteProxy"/>.</summary>
    private static void MapMemoryPackRoutes(
        WebApplication app,
        string homeDir,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        CellCoordinationStore coordinationStore,
        ControlEventPublisher controlEvents,
        ExecutionEnvironmentStore environmentStore)
    {
        // Map with no verb matches every HTTP method. The catch-all subPath sends any depth under
        // memory-pack to the proxy.
        app.Map(
            "/v1/workspaces/{workspaceId}/memory-pack/{**subPath}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string workspaceId,
                string subPath) => await ProxyMemoryPackRouteAsync(
                    http,
                    auth,
                    workspaceId,
                    subPath,
                    store,
                    environmentStore,
                    homeDir));
    }

    /// <summary>MCP proxy (authority -> device) for host-scoped workflow-run subroutes.</summary>
    private static void MapWorkspaceWorkflowRunRoutes(
        WebApplication app,
        string homeDir,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore)
    {
        // Every filter and paging value is an optional query parameter and is passed to the proxy
        // as null when absent.
        app.MapGet(
            "/v1/workspaces/{workspaceId}/workflow-runs",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string workspaceId,
                string? workflowId,
                int? limit,
                int? offset,
                string? status) => await ProxyWorkspaceWorkflowRunListRouteAsync(
                    http,
                    auth,
                    workspaceId,
                    workflowId,
                    limit,
                    offset,
                    status,
                    store,
                    environmentStore,
                    homeDir));

        app.MapPost(
            "/v1/workspaces/{workspaceId}/workflow-runs/{runId}/user-message",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string workspaceId,
                string runId) => await ProxyWorkspaceWorkflowRunActionRouteAsync(
                    http,
                    auth,
                    workspaceId,
                    runId,
                    "user-message",
                    true,
                    store,
                    environmentStore,
                    homeDir));

        app.MapPost(
            "/v1/workspaces/{workspaceId}/workflow-runs/{runId}/cancel",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string workspaceId,
                string runId) => await ProxyWorkspaceWorkflowRunActionRouteAsync(
                    http,
                    auth,
                    workspaceId,
                    runId,
                    "cancel",
                    false,
                    store,
                    environmentStore,
                    homeDir));
    }

    /// <summary>Body sent to the remote daemon, with workspace/environment ids prepended.</summary>
    internal static JsonElement MergeMemoryPackBody(
        string workspaceId,
        CellWorkspaceRow workspace,
        string? executionEnvironmentId,
        JsonElement? body,
        string machineId,
        IReadOnlyDictionary<string, string>? extra = null)
    {
        // The machine id must come from server-side resolution. A blank one is rejected before
        // anything is written, so the output never lacks a machineId.
        if (string.IsNullOrWhiteSpace(machineId))
        {
            throw new ArgumentException("A server-resolved machine id is required.", nameof(machineId));
        }

        using var ms = new MemoryStream();
        // The writer is disposed at the end of this block, which flushes it. ms.ToArray() must run
        // after the block, or the buffer may still be incomplete.
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteString("workspaceId", workspaceId);
            // This is written even when null, so the output always carries the key, as JSON null
            // when no environment applies.
            writer.WriteString("executionEnvironmentId", executionEnvironmentId);
            // cwd and memoryRoot come only from the workspace row. When the row has none, the key
            // is omitted, and because of the filter below the caller cannot supply it instead.
            if (!string.IsNullOrWhiteSpace(workspace.Cwd))
            {
                writer.WriteString("cwd", workspace.Cwd);
            }
            if (!string.IsNullOrWhiteSpace(workspace.MemoryRoot))
            {
                writer.WriteString("memoryRoot", workspace.MemoryRoot);
            }
            writer.WriteString("machineId", machineId);
            if (extra is not null)
            {
                foreach (var kv in extra)
                {
                    if (!string.IsNullOrWhiteSpace(kv.Value))
                    {
                        writer.WriteString(kv.Key, kv.Value);
                    }
                }
            }

            // Properties from the caller's body are copied last and only when their name is not
            // already server-owned. That covers both camelCase and snake_case spellings of the id,
            // cwd, memory root and machine fields, plus every key of extra. Without this filter
            // the output could hold duplicate keys, and a reader that keeps the last one would see
            // the caller's value instead of the server's.
            if (body is { ValueKind: JsonValueKind.Object } b)
            {
                // This is built from every key in extra, including keys whose blank value was
                // skipped above. So a body property with such a name is dropped too, and that
                // field is left out entirely rather than taken from the caller.
                var reserved = extra is null ? null : new HashSet<string>(extra.Keys, StringComparer.Ordinal);
                foreach (var p in b.EnumerateObject())
                {
                    if (!p.NameEquals("workspaceId")
                        && !p.NameEquals("workspace_id")
                        && !p.NameEquals("executionEnvironmentId")
                        && !p.NameEquals("execution_environment_id")
                        && !p.NameEquals("cwd")
                        && !p.NameEquals("memoryRoot")
                        && !p.NameEquals("memory_root")
                        && !p.NameEquals("machineId")
                        && !p.NameEquals("machine_id")
                        && (reserved is null || !reserved.Contains(p.Name)))
                    {
                        p.WriteTo(writer);
                    }
                }
            }

            writer.WriteEndObject();
        }

        // The document is disposed on return, so the root element is cloned to stay valid for the
        // caller.
        using var doc = JsonDocument.Parse(ms.ToArray());
        return doc.RootElement.Clone();
    }

}
