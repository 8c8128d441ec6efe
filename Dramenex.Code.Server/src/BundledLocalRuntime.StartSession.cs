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

/// <summary>Another version of the session start (in-process agent pool); the cell starts sessions through StartCodeSessionAsync (.StartCodeSession).</summary>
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
}
