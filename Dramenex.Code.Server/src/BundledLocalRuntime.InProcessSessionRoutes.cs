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

/// <summary>
/// Another version of MapDaemonCodeSessionRoutes' session-control routes, acting on an in-process
/// agent pool; the cell forwards these to the machine's daemon (AgentSessionRouteHandlers).
/// </summary>
internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Maps session-control routes for sessions that run in this process. Each handler verifies the
    /// Authorization header itself and returns 401 when no claims come back. Routes that need a
    /// live child look it up in CodeAgentSessionPool.Shared by session id and account. The rest act
    /// through the transient owner named by the runtime reference in http.Items.
    /// </summary>
    private static void MapInProcessCodeSessionRoutes(
        WebApplication app,
        ControlEventPublisher controlEvents)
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

        // This route never consults the pool and always goes to the transient owner, so it behaves
        // the same whether or not a child is live in this process.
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
                // The ?. operator also covers a null body, so a JSON null and a body without
                // permissionMode both get 400.
                if (string.IsNullOrWhiteSpace(body?.PermissionMode))
                {
                    return Results.BadRequest(new { error = "permissionMode is required" });
                }

                // As in every transient-owner route here, sessionId is not passed to the owner
                // control. The owner comes from the runtime reference, only the account id is
                // passed on, and sessionId appears only in the reply.
                var reference = (RuntimeExecutionReference?)http.Items[ExecutionAuthorityItemKeys.RuntimeExecutionReference];
                await controlEvents.PublishWithMaterializedAuthorityAsync(
                    ControlEventPublisher.MaterializeTransientAuthority(reference),
                    async transient => await new CodeAgentSessionTransientOwnerControl((PiumTransientExecutionOwner)transient!)
                        .RequestPermissionModeAsync(body.PermissionMode, body.ApprovalPolicy, body.SandboxMode)
                        .ConfigureAwait(false),
                    reference).ConfigureAwait(false);

                // nativeSocket is always "sent" once the publish returns, because the publish
                // result is not inspected.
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

                // The body is read and checked before the pool lookup, so a missing body gets 400
                // even for a session that is not live.
                var body = await http.Request.ReadFromJsonAsync<RunLlmAgentBody>(http.RequestAborted).ConfigureAwait(false);
                if (body is null)
                {
                    return Results.BadRequest(new { error = "Missing request body." });
                }

                // A pool miss gives 404 at once. A resume is tried only when a matched child's
                // send throws, never when the session is absent from the pool.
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
                    // The owner is identified by process id, the "pium-process-v1" kind and the
                    // child's pool slot, the same values abort uses.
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
                        // The team id comes from the request user's claims and is null when that
                        // claim is absent. The resume runs with the claims already verified above.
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
                        // This 500 covers a resume that returns anything other than a 200
                        // ObjectResult, and a resumed session that is still not found in the pool
                        // for this account.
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

                // The body is read as a raw JsonElement with no null or shape check here. Its
                // validation is left to AnswerAgentPermission, which always gets annotations: true
                // from this route.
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
                // The handler is not async, so the 401 is wrapped in Task.FromResult to match the
                // Task returned by ListPendingPermissions.
                var claims = auth.VerifyFromAuthorization(http.Request.Headers.Authorization.ToString());
                if (claims is null)
                {
                    return Task.FromResult(Results.Unauthorized());
                }

                // Pending permissions are listed by session and account. No body is read, even
                // though the route is POST.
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

                // Checkpoint listing goes through ListCodeSessionCheckpoints with the account id,
                // not through the transient owner.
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
                // The message field is sent on success too, so a client may see an owner message
                // alongside success = true.
                var payLoad = new
                {
                    success = result.Success,
                    sessionId,
                    checkpointCapabilities = result.Capabilities,
                    message = result.Message
                };
                // On failure the body is a problem document rather than payLoad, so
                // checkpointCapabilities is sent only on success. The same holds for the
                // environment and secret routes below.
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

                // The label may be null and is passed unchanged to AnyCheckpointAction.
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
                // Status and save-env both send result.Capabilities under environmentStatus.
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
                // Here the body is read after the token check, the reverse of the ci-runs routes
                // below.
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
                // On this route result.Capabilities holds the secret list and is sent as secrets.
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
                // Set and delete send only success, sessionId and message. Nothing from
                // result.Capabilities is returned.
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

                // revert-agent and revert-code make the same call with the same arguments, so the
                // route path alone does not pick a different revert.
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

        // This is the only GET in this group, and it reads nothing from the request except the
        // token and the runtime reference, as the MCP test route also does.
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
                // A null body, from a bare POST or a JSON null, is passed to ListCiRunsAsync as it
                // is.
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
                // In get, cancel, retry and watch, the body is read before the token is checked. A
                // request with a JSON null body gets 400 before any 401, and a non-JSON content
                // type makes ReadFromJsonAsync throw before either check. Every other route here
                // checks the token first.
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
                // Get sends the full ExternalAgentCiRuns under ciRuns. Cancel and retry send a
                // single ciRun instead.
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
                // The body goes to the owner as given. Its fields are not checked here.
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
                // Watch takes the same body type as get but replies with ExternalAgentCiEvents
                // under ciEvents rather than runs.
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
    }
}
