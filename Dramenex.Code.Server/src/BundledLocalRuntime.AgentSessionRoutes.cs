/*
 * Maps the embedded runtime's HTTP routes for agent sessions, imports, memory packs and workflow
 * runs. Most agent-session control routes go to one shared AgentSessionRouteHandlers instance.
 * Import routes are forwarded through ProxyImportSessionRouteAsync, each with its own numeric
 * argument. The resume and workbench-recovery preview routes share one CodeSessionEndpoints
 * handler. Small helpers hash values, compare working directories and check whether a workbench
 * initial message exists. MergeMemoryPackBody builds the body sent to a daemon, putting
 * server-resolved ids first and dropping client fields that would repeat them.
 */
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
        // Session control goes to the daemon of the machine running the session (AgentSessionRouteHandlers).
        var sessions = new AgentSessionRouteHandlers(homeDir, store, llmProviders, coordinationStore, controlEvents, environmentStore);
        // The handler object is built once when the routes are mapped, not per request, so any
        // state it holds is shared by every session route below.
        app.MapPost("/v1/agent-sessions/{sessionId}/abort", sessions.AbortAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/permission-mode", sessions.SetPermissionModeAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/run", sessions.RunAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/permission/answer", sessions.AnswerPermissionAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/permission/pending", sessions.PendingPermissionAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/checkpoints/list", sessions.ListCheckpointsAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/checkpoints/capabilities", sessions.CheckpointCapabilitiesAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/checkpoints/save", sessions.SaveCheckpointAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/env/status", sessions.EnvironmentStatusAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/env/save-env", sessions.SaveEnvironmentAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/env/list-secrets", sessions.ListSecretsAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/env/set-secret", sessions.SetSecretAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/env/delete-secret", sessions.DeleteSecretAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/env/get-secret", sessions.GetSecretAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/checkpoints/revert-agent", sessions.RevertAgentCheckpointAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/checkpoints/revert-code", sessions.RevertCodeCheckpointAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/checkpoints/revert", sessions.RevertCheckpointAsync);
        // This is the only session route here mapped as GET; every other one, including the MCP
        // test route, is POST.
        app.MapGet("/v1/agent-sessions/{sessionId}/mcp/status", sessions.McpStatusAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/mcp/test", sessions.TestMcpAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/ci-runs/list", sessions.ListCiRunsAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/ci-runs/get", sessions.GetCiRunAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/ci-runs/cancel", sessions.CancelCiRunAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/ci-runs/retry", sessions.RetryCiRunAsync);
        app.MapPost("/v1/agent-sessions/{sessionId}/ci-runs/watch", sessions.WatchCiRunAsync);
        // A second handler serves resume. It takes the same stores as the session handlers except
        // the control event publisher.
        var codeSessions = new CodeSessionEndpoints(homeDir, store, llmProviders, coordinationStore, environmentStore);
        // This local function captures codeSessions, so the resume and recovery-preview routes
        // call the same ResumeCodeSessionAsync with identical parameter lists.
        Task<IResult> ResumeCodeSessionResult(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, ProviderCredentialLeaseService leases, ExecutionGrantService grants, string sessionId, ResumeCodeSessionBody body)
            => codeSessions.ResumeCodeSessionAsync(http, auth, policy, leases, grants, sessionId, body);

        app.MapPost(
            "/v1/import/scan",
            async (HttpContext http, DeviceAuthService auth) =>
            {
                // The numeric argument changes by route: 60_000 for scan and distill commit,
                // 30_000 for the start routes, and 10_000 for cancel and the run and distill
                // status routes.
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


        // The body is bound from JSON by [FromBody]. Route, auth and service parameters come from
        // the route and the DI container.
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
    /// Returns the lowercase hex SHA-256 of the UTF-8 bytes, which is always 64 characters. Null is
    /// hashed as an empty string, so null and "" give the same digest.
    /// </summary>
    private static string WorkbenchRecoveryValueDigest(string? value)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty))).ToLowerInvariant();

    /// <summary>
    /// Compares a requested working directory with the workspace's stored one after light
    /// normalization, not through filesystem resolution.
    /// </summary>
    internal static bool WorkbenchResumeCwdMatches(string? requested, string? workspaceCwd)
    {
        // A blank value on either side never matches, even when both sides are blank.
        if (string.IsNullOrWhiteSpace(requested) || string.IsNullOrWhiteSpace(workspaceCwd))
        {
            return false;
        }
        // Normalization trims whitespace, turns backslashes into forward slashes and drops
        // trailing slashes. For example, " C:\Repo\ " becomes "C:/Repo". A bare "/" becomes an
        // empty string.
        var left = requested.Trim().Replace('\\', '/').TrimEnd('/');
        var right = workspaceCwd.Trim().Replace('\\', '/').TrimEnd('/');
        // Case is ignored only when the workspace path has ':' as its second character, like a
        // drive letter. "c:/repo" matches "C:\Repo", but "/Repo" and "/repo" do not match.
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
        // Builds the id for message index 1 and keeps everything up to and including its last ':'.
        // Any index for the same work item then matches the prefix. If the id has no ':',
        // LastIndexOf gives -1, the prefix is empty, and every non-null LocalId in the session
        // counts.
        var localId = ProjectIntelligenceWorkbenchInitialMessage.CreateLocalId(workItemId, 1);
        var localPrefix = localId[..(localId.LastIndexOf(':') + 1)];
        // The context is created per call and disposed in the finally block, so it never outlives
        // this lookup.
        var context = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The database narrows rows by account, session and prefix, and only the LocalId
            // column is loaded, without change tracking.
            var candidates = await context.SessionMessages
                .AsNoTracking()
                .Where(row => row.AccountId == accountId && row.SessionId == sessionId && row.LocalId != null && row.LocalId.StartsWith(localPrefix))
                .Select(row => row.LocalId)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            // The prefix is checked again in memory with ordinal comparison, so the answer does
            // not depend on how the database evaluates StartsWith.
            return candidates.Any(candidate => candidate?.StartsWith(localPrefix, StringComparison.Ordinal) == true);
        }
        finally
        {
            // The context is disposed even when the query throws or is cancelled.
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
        // Map without a verb accepts any HTTP method. The catch-all {**subPath} passes the rest of
        // the path, including slashes, to the proxy.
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
        // workflowId, limit, offset and status are optional query-string values. They are passed
        // on unchanged and may be null when absent.
        app.MapGet(
            "/v1/workspaces/{workspaceId}/workflow-runs",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string workspaceId,
                string? workflowId,
                int? limit,
                int? offset,
                string? status) => await ListWorkflowRunsAsync(
                    http,
                    auth,
                    store,
                    environmentStore,
                    homeDir,
                    workspaceId,
                    workflowId,
                    limit,
                    offset,
                    status));

        // Only the workspace and run ids come from the route. Anything else the handler needs
        // comes from the HttpContext.
        app.MapPost(
            "/v1/workspaces/{workspaceId}/workflow-runs/{runId}/user-message",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string workspaceId,
                string runId) => await SendWorkflowRunUserMessageAsync(
                    http,
                    auth,
                    store,
                    environmentStore,
                    homeDir,
                    workspaceId,
                    runId));

        // Cancel uses the same parameters as user-message, and only the downstream method differs.
        app.MapPost(
            "/v1/workspaces/{workspaceId}/workflow-runs/{runId}/cancel",
            async (
                HttpContext http,
                DeviceAuthService auth,
                string workspaceId,
                string runId) => await CancelWorkflowRunAsync(
                    http,
                    auth,
                    store,
                    environmentStore,
                    homeDir,
                    workspaceId,
                    runId));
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
        // A blank machine id throws ArgumentException before anything is written, so a merged body
        // always carries a non-empty machineId.
        if (string.IsNullOrWhiteSpace(machineId))
        {
            throw new ArgumentException("A server-resolved machine id is required.", nameof(machineId));
        }

        // The object is written to a buffer and parsed back, so the caller gets a JsonElement
        // rather than raw bytes.
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            // executionEnvironmentId is always present. When it is null, the writer emits JSON
            // null.
            writer.WriteString("workspaceId", workspaceId);
            writer.WriteString("executionEnvironmentId", executionEnvironmentId);
            // cwd and memoryRoot are written only when the workspace has non-blank values;
            // otherwise the keys are left out.
            if (!string.IsNullOrWhiteSpace(workspace.Cwd))
            {
                writer.WriteString("cwd", workspace.Cwd);
            }
            if (!string.IsNullOrWhiteSpace(workspace.MemoryRoot))
            {
                writer.WriteString("memoryRoot", workspace.MemoryRoot);
            }
            writer.WriteString("machineId", machineId);
            // Extra entries come after the fixed fields. Entries with blank values are skipped.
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

            // A client body is merged only when it is a JSON object. Null, arrays and scalars add
            // nothing.
            if (body is { ValueKind: JsonValueKind.Object } b)
            {
                // Every extra key is reserved, including ones skipped for a blank value, so a
                // client field with that name is still dropped.
                var reserved = extra is null ? null : new HashSet<string>(extra.Keys, StringComparer.Ordinal);
                foreach (var p in b.EnumerateObject())
                {
                    // Client copies of the server-set fields are dropped in both camelCase and
                    // snake_case. For example, a body of {"machine_id":"m2","q":1} with machineId
                    // "m1" yields machineId "m1" and q 1.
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
                        // Properties that are kept are copied as they are, in the body's original
                        // order, after the server fields.
                        p.WriteTo(writer);
                    }
                }
            }

            writer.WriteEndObject();
        }

        using var doc = JsonDocument.Parse(ms.ToArray());
        // Clone copies the root out of the document so it stays valid after the using block
        // disposes the document.
        return doc.RootElement.Clone();
    }

}
