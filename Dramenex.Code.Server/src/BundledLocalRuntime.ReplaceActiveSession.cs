using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.Hosting.Abstractions;
using Dramenex.Roaming;
using Dramenex.Wire;
using Dramenex.CodeAgent;
using Dramenex.Extensions.Abstractions;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http.Connections;

namespace Dramenex.Code.Server;


/// <summary>Another version of the active-session replacement, called by nothing here (its spawn result, authority and grant shapes stand nowhere).</summary>
internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Replaces the workspace's active session on its running machine. Every failure before the
    /// session row is written publishes a failed attach event, except the route check and the
    /// recovery commit failure. All failures before the spawn succeeds undo issued rights and the
    /// recovery snapshot, except the uncertain-operation case. On success the session is upserted
    /// as active, attached, and published as ready.
    /// </summary>
    private static async Task<IResult> ReplaceActiveSessionAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        ProviderCredentialLeaseService providerLeases,
        ExecutionGrantService executionGrants,
        string sessionId,
        string workspaceId,
        Dictionary<string, object> spawnPayload,
        string requestedMachineId,
        DaemonControlRouter daemonRouter,
        string homeDir,
        ControlEventPublisher controlEvents)
    {
        var claims = http.GetDeviceClaims();
        var clientContext = new AuthorizedAccountContext(AuthorizationLayer.Client, claims.AccountId);
        var tunnelContext = new AuthorizedAccountContext(AuthorizationLayer.Tunnel, claims.AccountId);
        var projectIntelligence = http.RequestServices.GetRequiredService<ProjectIntelligenceStore>();
        // Non-null only for a resume of a paused workbench. It is preflighted before anything is
        // issued, and it later selects the resume branch and the compensation in
        // RestoreResumedWorkbenchIfNeededAsync.
        var pausedResumeAdmission = WorkbenchInactiveResumeTransition.ConsumeIfPaused(spawnPayload);
        if (pausedResumeAdmission is not null)
        {
            await WorkbenchInactiveResumeTransition.PreflightRestoreAsync(
                clientContext,
                projectIntelligence,
                sessionId,
                pausedResumeAdmission,
                http.RequestAborted).ConfigureAwait(false);
        }

        var issuedLeases = new List<IssueProviderCredentialLeaseResponse>();
        IssueExecutionGrantResponse? executionGrant = null;
        IssueProjectIntelligenceReadGrantResponse? resumedWorkbenchReadGrant = null;
        IssueProjectIntelligenceSessionExecutionGrantResponse? resumedWorkbenchExecutionGrant = null;
        WorkbenchRecoverySnapshot? recoverySnapshot = projectIntelligence.ReadWorkbenchRecoverySnapshot(
            claims.AccountId,
            sessionId);
        var recoveryDispatchClaimed = false;
        string? projectId = PayloadValue(spawnPayload, "projectId").StringValue();
        async Task<DaemonSpawnClient.DaemonSpawnResult> SpawnOnSelectedEnvironmentAsync(CancellationToken cancellationToken) =>
            await DaemonSpawnClient.SpawnAsync(
                daemonRouter,
                homeDir,
                claims.AccountId,
                requestedMachineId,
                spawnPayload,
                cancellationToken).ConfigureAwait(false);
        // Compensation for the paused-resume path. It restores the paused workbench first, then
        // revokes every right recorded so far, then discards the recovery snapshot.
        // CancellationToken.None lets these steps finish even after the client aborts the request.
        async Task RestoreResumedWorkbenchIfNeededAsync()
        {
            if (pausedResumeAdmission is not null)
            {
                await WorkbenchInactiveResumeTransition.RestorePausedBeforeEffectAsync(
                    clientContext,
                    http.RequestServices.GetRequiredService<ProjectIntelligenceStore>(),
                    sessionId,
                    pausedResumeAdmission,
                    CancellationToken.None).ConfigureAwait(false);
            }
            await RevokeIssuedRightsAsync().ConfigureAwait(false);
            RestoreInterruptedRecoverySnapshot();
        }
        // Does nothing when no recovery snapshot was read at the start. Otherwise it discards the
        // before-effect recovery for the snapshot's intent identity.
        void RestoreInterruptedRecoverySnapshot()
        {
            if (recoverySnapshot is null)
            {
                return;
            }
            if (recoveryDispatchClaimed)
            {
                store.ResetWorkbenchRecoveryBeforeEffect(
                    claims.AccountId,
                    sessionId,
                    recoverySnapshot.IntentIdentity);
            }
            store.DiscardWorkbenchRecoveryBeforeEffect(
                claims.AccountId,
                sessionId,
                recoverySnapshot.IntentIdentity);
        }
        // Revokes only what has been recorded in the captured variables at the time of the call.
        // Each revocation uses CancellationToken.None so it runs even when the request was
        // aborted.
        async Task RevokeIssuedRightsAsync()
        {
            foreach (var lease in issuedLeases)
            {
                await providerLeases.RevokeAsync(clientContext, lease.LeaseId, CancellationToken.None).ConfigureAwait(false);
            }
            if (executionGrant is not null)
            {
                await executionGrants.RevokeAsync(clientContext, executionGrant.GrantId, CancellationToken.None).ConfigureAwait(false);
            }
            if (resumedWorkbenchReadGrant is not null)
            {
                await http.RequestServices.GetRequiredService<ProjectIntelligenceReadGrantService>().RevokeAsync(
                    clientContext,
                    resumedWorkbenchReadGrant.GrantId,
                    CancellationToken.None).ConfigureAwait(false);
            }
            if (resumedWorkbenchExecutionGrant is not null)
            {
                await http.RequestServices.GetRequiredService<ProjectIntelligenceSessionExecutionGrantService>().RevokeAsync(
                    clientContext,
                    projectId!,
                    resumedWorkbenchExecutionGrant.GrantId,
                    CancellationToken.None).ConfigureAwait(false);
            }
        }
        // Each precondition exit below publishes a failed attach and runs the same cleanup as the
        // later exits.
        var workspace = store.FindWorkspace(claims.AccountId, workspaceId);
        if (workspace is null)
        {
            await controlEvents.PublishAttachReadyAsync(
                claims.AccountId,
                sessionId,
                false,
                ControlEventWorkspaceState.From(workspace),
                failure: ControlEventPublisher.ObservedFailure(
                    SessionControlErrorCode.WorkspaceNotFound,
                    retryable: false,
                    "Workspace not found.")).ConfigureAwait(false);
            await RevokeIssuedRightsAsync().ConfigureAwait(false);
            RestoreInterruptedRecoverySnapshot();
            return Results.Json(new { error = "workspace_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        if (string.IsNullOrWhiteSpace(workspace.ExecutionEnvironmentId))
        {
            await controlEvents.PublishAttachReadyAsync(
                claims.AccountId,
                sessionId,
                false,
                ControlEventWorkspaceState.From(workspace),
                failure: ControlEventPublisher.ObservedFailure(
                    SessionControlErrorCode.CapabilityDenied,
                    retryable: false,
                    "Workspace has no running execution environment.")).ConfigureAwait(false);
            await RevokeIssuedRightsAsync().ConfigureAwait(false);
            RestoreInterruptedRecoverySnapshot();
            return Results.Json(new { error = "execution_environment_required" }, statusCode: StatusCodes.Status409Conflict);
        }

        var environment = await environmentStore
            .FindAsync(claims.AccountId, workspace.ExecutionEnvironmentId, http.RequestAborted)
            .ConfigureAwait(false);
        if (environment is null)
        {
            await controlEvents.PublishAttachReadyAsync(
                claims.AccountId,
                sessionId,
                false,
                ControlEventWorkspaceState.From(workspace),
                failure: ControlEventPublisher.ObservedFailure(
                    SessionControlErrorCode.CapabilityDenied,
                    retryable: false,
                    "Execution environment not found.")).ConfigureAwait(false);
            await RevokeIssuedRightsAsync().ConfigureAwait(false);
            RestoreInterruptedRecoverySnapshot();
            return Results.Json(new { error = "execution_environment_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        if (!string.Equals(environment.LifecycleState, "running", StringComparison.Ordinal))
        {
            await controlEvents.PublishAttachReadyAsync(
                claims.AccountId,
                sessionId,
                false,
                ControlEventWorkspaceState.From(workspace),
                failure: ControlEventPublisher.ObservedFailure(
                    SessionControlErrorCode.CapabilityDenied,
                    retryable: false,
                    "Execution environment is not running.")).ConfigureAwait(false);
            await RevokeIssuedRightsAsync().ConfigureAwait(false);
            RestoreInterruptedRecoverySnapshot();
            return Results.Json(
                new { error = "execution_environment_not_running", state = environment.LifecycleState },
                statusCode: StatusCodes.Status409Conflict);
        }

        var machineId = environment.MachineId;
        if (string.IsNullOrWhiteSpace(machineId))
        {
            await controlEvents.PublishAttachReadyAsync(
                claims.AccountId,
                sessionId,
                false,
                ControlEventWorkspaceState.From(workspace),
                failure: ControlEventPublisher.ObservedFailure(
                    SessionControlErrorCode.CapabilityDenied,
                    retryable: false,
                    "Execution environment has no running machine.")).ConfigureAwait(false);
            await RevokeIssuedRightsAsync().ConfigureAwait(false);
            RestoreInterruptedRecoverySnapshot();
            return Results.Json(new { error = "machine_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        // A route failure returns its own result without publishing an attach event.
        var routeFailure = await EnsureMachineControlRouteAsync(http, auth, homeDir, claims.AccountId, machineId).ConfigureAwait(false);
        if (routeFailure is not null)
        {
            await RevokeIssuedRightsAsync().ConfigureAwait(false);
            RestoreInterruptedRecoverySnapshot();
            return routeFailure;
        }

        DaemonSpawnClient.DaemonSpawnResult spawn;
        try
        {
            // Grants and local execution authority are issued before the spawn only on a fresh
            // start. A recovery resume spawns with the payload as received.
            if (recoverySnapshot is null)
            {
                var readGrant = await http.RequestServices.GetRequiredService<ProjectIntelligenceReadGrantService>().IssueAsync(
                    new IssueProjectIntelligenceReadGrantRequest(ProjectId: projectId),
                    clientContext,
                    http.RequestAborted).ConfigureAwait(false);
                var clientAssertion = PayloadValue(spawnPayload, "dramenexClientAuthorityAssertion").DeserializeDurableValue<string>();
                IssueProjectIntelligenceSessionExecutionGrantResponse? sessionGrant = null;
                if (!string.IsNullOrWhiteSpace(clientAssertion))
                {
                    sessionGrant = await http.RequestServices.GetRequiredService<ProjectIntelligenceSessionExecutionGrantService>().IssueAsync(
                        new IssueProjectIntelligenceSessionExecutionGrantRequest(
                            clientAuthorityAssertion: clientAssertion,
                            ProjectId: projectId),
                        clientContext,
                        tunnelContext,
                        http.RequestAborted).ConfigureAwait(false);
                }
                // When no client assertion produced a session grant, both session execution grant
                // fields fall back to the read grant. For example, the SessionExecutionGrantId
                // field then equals readGrant.GrantId.
                var authority = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    [ProjectIntelligenceLocalExecutionAuthorityShape.ProtocolField] =
                        ProjectIntelligenceLocalExecutionAuthorityShape.Protocol,
                    [ProjectIntelligenceLocalExecutionAuthorityShape.ReadGrantIdField] = readGrant.GrantId,
                    [ProjectIntelligenceLocalExecutionAuthorityShape.ReadGrantField] =
                        readGrant.GrantJson.DeserializeDurableValue<ProjectIntelligenceReadGrant>(),
                    [ProjectIntelligenceLocalExecutionAuthorityShape.SessionExecutionGrantIdField] =
                        sessionGrant?.GrantId ?? readGrant.GrantId,
                    [ProjectIntelligenceLocalExecutionAuthorityShape.SessionExecutionGrantField] =
                        (sessionGrant?.GrantJson ?? readGrant.GrantJson)
                            .DeserializeDurableValue<ProjectIntelligenceSessionExecutionGrant>(),
                };
                // Written into spawnPayload before the spawn so the daemon receives the authority
                // with the spawn request.
                spawnPayload[ProjectIntelligenceLocalExecutionAuthorityShape.PayloadField] = authority;
                if (sessionGrant is not null)
                {
                    spawnPayload["dramenexSessionExecutionGrant"] = JsonSerializer.Serialize(new
                    {
                        actorType = ExecutionTaskAuthority.PublicActor,
                        grantId = sessionGrant.GrantId,
                        grant = sessionGrant.GrantJson.DeserializeDurableValue<ProjectIntelligenceSessionExecutionGrant>(),
                    });
                }
                else
                {
                    resumedWorkbenchReadGrant = readGrant;
                }
            }
            spawn = await SpawnOnSelectedEnvironmentAsync(http.RequestAborted).ConfigureAwait(false);
        }
        catch (DaemonRouteOperationCanceledException)
        {
            await RevokeIssuedRightsAsync().ConfigureAwait(false);
            RestoreInterruptedRecoverySnapshot();
            await controlEvents.PublishAttachReadyAsync(
                claims.AccountId,
                sessionId,
                false,
                ControlEventWorkspaceState.From(workspace),
                failure: ControlEventPublisher.ObservedFailure(
                    SessionControlErrorCode.OperationNotFound,
                    retryable: true,
                    "Execution environment operation was cancelled.")).ConfigureAwait(false);
            return Results.Json(
                new { error = "execution_environment_operation_cancelled" },
                statusCode: StatusCodes.Status409Conflict);
        }
        catch (DaemonRouteOperationUncertainException)
        {
            await controlEvents.PublishAttachReadyAsync(
                claims.AccountId,
                sessionId,
                false,
                ControlEventWorkspaceState.From(workspace),
                failure: ControlEventPublisher.ObservedFailure(
                    SessionControlErrorCode.OperationUncertain,
                    retryable: false,
                    "Execution environment reported an uncertain operation.")).ConfigureAwait(false);
            return Results.Json(
                new { error = "execution_environment_operation_uncertain" },
                statusCode: StatusCodes.Status409Conflict);
        }

        // Retryable only when the daemon answered 400. A StatusCode of 0 means no HTTP status was
        // observed and is reported as 502, for example 0 becomes 502 while 422 stays 422.
        if (!spawn.Success)
        {
            await RevokeIssuedRightsAsync().ConfigureAwait(false);
            RestoreInterruptedRecoverySnapshot();
            await controlEvents.PublishAttachReadyAsync(
                claims.AccountId,
                sessionId,
                false,
                ControlEventWorkspaceState.From(workspace),
                failure: ControlEventPublisher.ObservedFailure(
                    SessionControlErrorCode.CapabilityDenied,
                    retryable: spawn.StatusCode == StatusCodes.Status400BadRequest,
                    "Execution environment spawn failed.")).ConfigureAwait(false);
            return Results.Json(
                new { error = "daemon_spawn_failed" },
                statusCode: spawn.StatusCode == 0 ? StatusCodes.Status502BadGateway : spawn.StatusCode);
        }

        // Recovery path. The recovery is resolved with the new runtime session id only after the
        // spawn succeeded. CancellationToken.None keeps the commit from being abandoned once the
        // spawn has taken effect. A non-200 result returns the resolver's own body and status
        // unchanged and is retryable only on 504.
        if (recoverySnapshot is not null)
        {
            var result = await projectIntelligence.ResolveWorkbenchRecoveryBeforeEffectAsync(
                claims.AccountId,
                sessionId,
                recoverySnapshot.GrantIdentity,
                recoverySnapshot.RecoveryId,
                recoverySnapshot.IntentIdentity,
                recoverySnapshot.Effect,
                spawn.SessionId!,
                workspaceId,
                null,
                CancellationToken.None).ConfigureAwait(false);
            if (result.StatusCode != StatusCodes.Status200OK)
            {
                await controlEvents.PublishAttachReadyAsync(
                    claims.AccountId,
                    sessionId,
                    false,
                    ControlEventWorkspaceState.From(workspace),
                    failure: ControlEventPublisher.ObservedFailure(
                        SessionControlErrorCode.OperationUncertain,
                        retryable: result.StatusCode == StatusCodes.Status504GatewayTimeout,
                        "Workbench recovery commit failed.")).ConfigureAwait(false);
                return Results.Json(
                    result.Body,
                    statusCode: result.StatusCode);
            }
        }

        var leaseCap = await providerLeases.CapabilityAsync(clientContext, CancellationToken.None).ConfigureAwait(false);
        if (leaseCap.Response.Configured && !PayloadValue(spawnPayload, "disableRuntimeLlmLease").BooleanFlag())
        {
            // The provider comes from the first non-null of modelProvider, providerId, provider
            // and sourceProviderId. The model comes from modelName, then model.
            var providerId = providerLeases.ResolveProviderId(
                PayloadValue(spawnPayload, "modelProvider").StringValue() ??
                PayloadValue(spawnPayload, "providerId").StringValue() ??
                PayloadValue(spawnPayload, "provider").StringValue() ??
                PayloadValue(spawnPayload, "sourceProviderId").StringValue(),
                PayloadValue(spawnPayload, "modelName").StringValue() ??
                PayloadValue(spawnPayload, "model").StringValue());
            var workerLease = await providerLeases.IssueForWorkerAsync(
                clientContext,
                new IssueProviderCredentialLeaseRequest
                {
                    Scope = "worker",
                    ProviderId = providerId,
                    InstallationId = claims.InstallationId,
                    TargetIdentity = spawn.SessionId,
                    MachineId = spawn.MachineId,
                    ExecutionNodeId = machineId,
                    ExecutionEnvironmentId = environment.Id,
                    TaskId = $"spawn:{spawn.SessionId}",
                    SpawnId = spawn.SessionId,
                },
                CancellationToken.None).ConfigureAwait(false);
            // Recorded before the payload is touched so any later cleanup path revokes the lease.
            issuedLeases.Add(workerLease);
            spawnPayload["llmProxyUrl"] = $"http://127.0.0.1:{spawn.ApiPort}/ai/v1/chat/completions";
            spawnPayload["dramenexLeaseId"] = workerLease.LeaseId;
            spawnPayload["dramenexLeaseToken"] = workerLease.Token;
            // The same token is written under both dramenexLeaseToken and leaseToken.
            spawnPayload["leaseToken"] = workerLease.Token;
            spawnPayload["dramenexLeaseExpiresAt"] = workerLease.ExpiresAt;
            spawnPayload["dramenexTargetIdentity"] = workerLease.TargetIdentity;
            spawnPayload["dramenexLeaseProtocol"] = "provider-lease-v1";
        }

        // The order of this else-if chain matters. When execution grants are configured, none of
        // the paused-resume branches below run. The resume branch is picked only when no execution
        // grant is configured, the request is a paused resume, and a read grant was recorded.
        var grantCap = await executionGrants.CapabilityAsync(clientContext, CancellationToken.None).ConfigureAwait(false);
        if (grantCap.Response.Configured)
        {
            // The grant is scoped to the single spawned process and to exactly these three
            // capabilities.
            executionGrant = await executionGrants.IssueAsync(
                new Dramenex.Auth.IssueExecutionGrantRequest
                {
                    TargetMachineIdentity = spawn.MachineId,
                    TargetSessionIdentity = spawn.SessionId,
                    ExecutionEnvironmentId = environment.Id,
                    WorkspaceId = workspaceId,
                    ProcessIds = [spawn.ProcessId],
                    Capabilities = ["module.describe", "module.call", "supervisor.send_input"],
                },
                clientContext,
                CancellationToken.None).ConfigureAwait(false);
            spawnPayload["dramenexExecutionGrantId"] = executionGrant.GrantId;
            spawnPayload["dramenexExecutionGrant"] = executionGrant.GrantJson;
            spawnPayload["dramenexExecutionGrantExpiresAt"] = executionGrant.ExpiresAt;
        }
        else if (pausedResumeAdmission is null)
        {
            var executionGrantService = http.RequestServices.GetRequiredService<ProjectIntelligenceSessionExecutionGrantService>();
            var clientAssertion = PayloadValue(spawnPayload, "dramenexClientAuthorityAssertion").DeserializeDurableValue<string>();
            if (!string.IsNullOrWhiteSpace(clientAssertion))
            {
                var response = await executionGrantService.IssueAsync(
                    new IssueProjectIntelligenceSessionExecutionGrantRequest(
                        clientAssertion,
                        ProjectId: projectId),
                    clientContext,
                    tunnelContext,
                    CancellationToken.None).ConfigureAwait(false);
                spawnPayload["dramenexSessionExecutionGrant"] = JsonSerializer.Serialize(new
                {
                    actorType = ExecutionTaskAuthority.PublicActor,
                    grantId = response.GrantId,
                    grant = response.GrantJson.DeserializeDurableValue<ProjectIntelligenceSessionExecutionGrant>(),
                });
            }
        }
        else if (resumedWorkbenchReadGrant is not null)
        {
            var executionGrantService = http.RequestServices.GetRequiredService<ProjectIntelligenceSessionExecutionGrantService>();
            var readGrantService = http.RequestServices.GetRequiredService<ProjectIntelligenceReadGrantService>();
            var clientAssertion = PayloadValue(spawnPayload, "dramenexClientAuthorityAssertion").DeserializeDurableValue<string>();
            if (!string.IsNullOrWhiteSpace(clientAssertion))
            {
                var response = await executionGrantService.IssueAsync(
                    new IssueProjectIntelligenceSessionExecutionGrantRequest(
                        clientAssertion,
                        ProjectId: projectId),
                    clientContext,
                    tunnelContext,
                    CancellationToken.None).ConfigureAwait(false);
                spawnPayload["dramenexSessionExecutionGrant"] = JsonSerializer.Serialize(new
                {
                    actorType = ExecutionTaskAuthority.PublicActor,
                    grantId = response.GrantId,
                    grant = response.GrantJson.DeserializeDurableValue<ProjectIntelligenceSessionExecutionGrant>(),
                });
                resumedWorkbenchExecutionGrant = response;
            }
            var sessionExecutionGrant = spawnPayload.TryGetValue("dramenexSessionExecutionGrant", out var rawGrant) &&
                rawGrant is string json
                    ? TaskAttemptControlProtocol.ParseSessionExecutionGrant(json)
                    : null;
            // Takes "grantId" and falls back to "id". If the payload has no session grant string,
            // which happens when no client assertion was supplied above, or the parsed grant has
            // neither field, this throws
            // DaemonContractException("session_execution_grant_required") before any replace call.
            var sessionExecutionGrantId = sessionExecutionGrant?.Node("grantId")?.GetValue<string>() ??
                sessionExecutionGrant?.Node("id")?.GetValue<string>() ??
                throw new DaemonContractException("session_execution_grant_required");
            await readGrantService.ReplaceAsync(
                new IssueProjectIntelligenceReadGrantRequest(
                    ProjectId: projectId,
                    ReplaceGrantId: resumedWorkbenchReadGrant.GrantId,
                    Capabilities: [],
                    EffectSignals: [],
                    PinnedSourceSets: resumedWorkbenchReadGrant.PinnedSourceSets),
                clientContext,
                tunnelContext,
                CancellationToken.None).ConfigureAwait(false);
            await executionGrantService.ReplaceAsync(
                new ReplaceProjectIntelligenceSessionExecutionGrantRequest(
                    ProjectId: projectId,
                    GrantId: sessionExecutionGrantId,
                    sessionExecutionGrant!),
                clientContext,
                tunnelContext,
                CancellationToken.None).ConfigureAwait(false);
            await RevokeIssuedRightsAsync().ConfigureAwait(false);
            // The agent field travels as a JSON string. It is parsed, pendingSessionOpen is merged
            // in, and the result is reserialized so other agent keys are kept. A missing or
            // non-string value starts from an empty object.
            var agent = spawnPayload.TryGetValue("agent", out var rawAgentValue) && rawAgentValue is string agentJson
                ? JsonSerializer.Deserialize<Dictionary<string, object?>>(agentJson) ?? new Dictionary<string, object?>()
                : new Dictionary<string, object?>(StringComparer.Ordinal);
            agent["pendingSessionOpen"] = true;
            spawnPayload["agent"] = JsonSerializer.Serialize(agent);
            // Replaces the first spawn result. On failure the paused workbench is restored before
            // the failed attach is published.
            spawn = await SpawnOnSelectedEnvironmentAsync(http.RequestAborted).ConfigureAwait(false);
            if (!spawn.Success)
            {
                await RestoreResumedWorkbenchIfNeededAsync().ConfigureAwait(false);
                await controlEvents.PublishAttachReadyAsync(
                    claims.AccountId,
                    sessionId,
                    false,
                    ControlEventWorkspaceState.From(workspace),
                    failure: ControlEventPublisher.ObservedFailure(
                        SessionControlErrorCode.CapabilityDenied,
                        retryable: false,
                        "Execution environment spawn failed.")).ConfigureAwait(false);
                return Results.Json(
                    new { error = "daemon_spawn_failed" },
                    statusCode: spawn.StatusCode == 0 ? StatusCodes.Status502BadGateway : spawn.StatusCode);
            }
            var workspaceIntelligence = new Dramenex.ControlPlane.WorkspaceProjectIntelligenceService(
                projectIntelligence);
            var materialContext = await workspaceIntelligence.MaterializeSessionActivationCapsuleAsync(
                clientContext,
                projectId!,
                resumedWorkbenchReadGrant.GrantId,
                tunnelContext,
                sessionExecutionGrantId,
                CancellationToken.None).ConfigureAwait(false);
            var initialization = WorkbenchInitializationProtocol.Compose(
                materialContext.UpstreamSnapshot,
                materialContext.InitialPrompt);
            // RootElement is valid only while snapshotDocument is alive, so it is serialized into
            // spawnBody before disposal. The finally block disposes the document even when the
            // send throws.
            var snapshotDocument = JsonDocument.Parse(materialContext.UpstreamSnapshot);
            var spawnBody = JsonSerializer.Serialize(new
            {
                projectId,
                sessionId = spawn.SessionId,
                snapshot = snapshotDocument.RootElement,
            });
            // The lifecycle effect is reserved before the send. The returned lease supplies the
            // daemon path and the correlation for the send. Its operation id and idempotency space
            // key the later quarantine or commit, so both refer to the same reserved effect.
            var spawnLease = await store.ReserveWorkbenchLifecycleEffectAsync(
                claims.AccountId,
                new WorkbenchLifecycleEffect(
                    "SpawnSuccessor",
                    spawn.SessionId!,
                    spawnBody,
                    ControlCorrelationFactory.GeneratedOperationId()),
                http.RequestAborted).ConfigureAwait(false);
            HttpResponseMessage spawnResponse;
            try
            {
                spawnResponse = await DaemonRouteTransport.SendSnapshotAsync(
                        http,
                        auth,
                        homeDir,
                        claims.AccountId,
                        machineId,
                        spawnLease.Response.Path,
                        spawnBody,
                        30000,
                        spawnLease,
                        http.RequestAborted)
                    .ConfigureAwait(false);
            }
            finally
            {
                snapshotDocument.Dispose();
            }
            using var _ = spawnResponse;
            var spawnBodyText = await spawnResponse.Content.ReadAsStringAsync(http.RequestAborted).ConfigureAwait(false);
            // On a failed session open, the created successor session is quarantined under the
            // reserved operation id and idempotency space before any rights are revoked or the
            // paused state is restored. Only a 415 from the daemon is reported as retryable.
            if (!spawnResponse.IsSuccessStatusCode)
            {
                await projectIntelligence
                    .QuarantineSpawnSuccessorCreatedSession(
                        claims.AccountId,
                        codeSessionId: spawn.SessionId!,
                        operationId: ReplayCorrelationLease.OperationId(spawnLease),
                        businessIdempotencyKey: ReplayCorrelationLease.IdempotencySpace(spawnLease),
                        "code_daemon_session_open_failed")
                    .ConfigureAwait(false);
                await RestoreResumedWorkbenchIfNeededAsync().ConfigureAwait(false);
                await controlEvents.PublishAttachReadyAsync(
                    claims.AccountId,
                    sessionId,
                    false,
                    ControlEventWorkspaceState.From(workspace),
                    failure: ControlEventPublisher.ObservedFailure(
                        SessionControlErrorCode.CapabilityDenied,
                        retryable: (int)spawnResponse.StatusCode == StatusCodes.Status415UnsupportedMediaType,
                        "Execution environment session open failed.")).ConfigureAwait(false);
                return Results.Json(
                    new { error = "daemon_spawn_failed" },
                    statusCode: spawnResponse.StatusCode == 0 ? StatusCodes.Status502BadGateway : (int)spawnResponse.StatusCode);
            }

            // The commit carries the paused anchors captured at admission: cursor seq and next
            // action id both before the spawn and while paused, plus the paused event id. These
            // expected values are checked against the stored workbench state.
            await projectIntelligence
                .CompleteResumedSpawnSuccessorCommit(
                    claims.AccountId,
                    codeSessionId: spawn.SessionId!,
                    operationId: ReplayCorrelationLease.OperationId(spawnLease),
                    businessIdempotencyKey: ReplayCorrelationLease.IdempotencySpace(spawnLease),
                    expectedPausedBeforeSpawnCursorSeq: pausedResumeAdmission!.BeforeSpawnAnchor.CursorSeq,
                    expectedPausedBeforeSpawnNextActionId: pausedResumeAdmission.BeforeSpawnAnchor.NextActionId,
                    expectedPausedNextActionId: pausedResumeAdmission.ExpectedPausedNextActionId,
                    expectedPausedCursorSeq: pausedResumeAdmission.ExpectedPausedCursorSeq,
                    expectedPausedEventId: pausedResumeAdmission.ExpectedPausedEventId)
                .ConfigureAwait(false);
            // Cleared after the commit so the committed grant is no longer held as a right to
            // revoke.
            resumedWorkbenchExecutionGrant = null;
        }
        else if (pausedResumeAdmission is not null)
        {
            await RestoreResumedWorkbenchIfNeededAsync().ConfigureAwait(false);
            await controlEvents.PublishAttachReadyAsync(
                claims.AccountId,
                sessionId,
                false,
                ControlEventWorkspaceState.From(workspace),
                failure: ControlEventPublisher.ObservedFailure(
                    SessionControlErrorCode.OperationUncertain,
                    retryable: false,
                    "Execution environment could not revalidate execution authority.")).ConfigureAwait(false);
            const string message =
                "Daemon spawn uncertain: paused-workbench effect was not materialized.";
            SystemProtocolAuthority.RequireProjected(
                SystemProtocolAuthority.ProjectFailure(
                    SessionControlErrorCode.OperationUncertain,
                    SessionControlRetryPolicy.BeforeEffectSafe,
                    message));
            return Results.Json(
                SystemProtocolAuthority.FailureBody(message),
                statusCode: StatusCodes.Status409Conflict);
        }

        var git = spawnPayload.TryGetValue("git", out var rawGit) && rawGit is string gitJson
            ? JsonSerializer.Deserialize<Dictionary<string, object?>>(gitJson) ?? new Dictionary<string, object?>()
            : new Dictionary<string, object?>(StringComparer.Ordinal);
        var codeLibraryPins = PayloadValue(spawnPayload, PersistedCodeLibraryPins.PayloadField)
            .DeserializeDurableValue<PersistedCodeLibraryPins>();
        // The session row is written only after the spawn, and any recovery or resume commit, has
        // succeeded. MachineId falls back to spawn.DeviceId when the spawn reports no machine id.
        store.UpsertSession(new CellSessionRow
        {
            Id = sessionId,
            AccountId = claims.AccountId,
            WorkspaceId = workspaceId,
            RuntimeSessionId = spawn.SessionId,
            MachineId = spawn.MachineId ?? spawn.DeviceId,
            Status = "active",
            WorktreePath = git.TryGetValue("worktreePath", out var path) ? path as string : null,
            Branch = git.TryGetValue("branch", out var branch) ? branch as string : null,
            BaseBranch = git.TryGetValue("baseBranch", out var baseBranch) ? baseBranch as string : null,
            RequestedCodeLibraryPinsJson = codeLibraryPins.RequestedJson,
            EffectiveCodeLibraryPinsJson = codeLibraryPins.EffectiveJson,
            CodeLibraryCapabilityContractJson = codeLibraryPins.CapabilityContractJson,
        });
        recoveryDispatchClaimed = recoverySnapshot is not null;
        string? observedChangeId = null;
        var observedState = ControlEventWorkspaceState.From(workspace);
        // ConventionId falls back to workspaceId when the payload has no projectId. The observed
        // state prefers the preference compilation response, then the lifecycle response, and
        // otherwise keeps the pre-attach workspace state.
        try
        {
            var lifecycle = await http.RequestServices.GetRequiredService<WorkspaceLifecycleService>().AttachSessionAsync(
                new AttachCodeSessionRequest(
                    ConventionId: projectId ?? workspaceId,
                    WorkspaceId: workspaceId,
                    CodeSessionId: sessionId,
                    ClientOperationId: ControlCorrelationFactory.EffectiveOperationId(),
                    HostOs: workspace.HostOs,
                    RepoHash: workspace.RepoHash),
                claims.AccountId).ConfigureAwait(false);
            observedChangeId = lifecycle.ChangeId;
            observedState = lifecycle.PreferenceCompilation?.Response is { } preference
                ? ControlEventWorkspaceState.From(Dramenex.ControlPlane.WorkspaceProjectIntelligenceViewShape.Request(preference))
                : lifecycle.Response is { } response
                    ? ControlEventWorkspaceState.From(Dramenex.ControlPlane.WorkspaceProjectIntelligenceViewShape.Request(response))
                    : observedState;
        }
        catch (InvalidOperationException expected) when (expected.Message.StartsWith(
            Dramenex.ControlPlane.WorkspaceContinuationCanonicalizationDenial.Code,
            StringComparison.Ordinal))
        {
            await controlEvents.PublishAttachReadyAsync(
                claims.AccountId,
                sessionId,
                false,
                ControlEventWorkspaceState.From(workspace),
                failure: ControlEventPublisher.ObservedFailure(
                    SessionControlErrorCode.OperationUncertain,
                    retryable: false,
                    "Workspace continuation could not be canonicalized.")).ConfigureAwait(false);
            throw;
        }
        await controlEvents.PublishAttachReadyAsync(
            claims.AccountId,
            sessionId,
            true,
            observedState,
            changeId: observedChangeId).ConfigureAwait(false);

        // nodeId is the environment's machine id, while machineId is whatever the spawn reported.
        // The two are not required to match.
        return Results.Json(
            new
            {
                sessionId,
                status = "active",
                mode = "local-direct",
                nodeId = machineId,
                executionEnvironmentId = environment.Id,
                processId = spawn.ProcessId,
                apiPort = spawn.ApiPort,
                machineId = spawn.MachineId,
                activeSessionReplaced = true,
            });
    }

}
