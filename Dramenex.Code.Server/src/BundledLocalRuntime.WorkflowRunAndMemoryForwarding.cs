/*
 * Relays workflow-run and memory requests from an authenticated caller to the daemon on the
 * machine behind a running execution environment. Each handler first checks the "code:session"
 * scope, then resolves a workspace or session to an execution environment and its machine. It
 * requires that environment's state to be "running" and calls EnsureMachineControlRouteAsync
 * before building a JSON body with MergeMemoryPackBody or MergeExecutionEnvironmentBody. That body
 * is posted through DaemonControlRouter. The list handler unwraps the daemon's JSON itself, while
 * the run-action and memory handlers hand back whatever ForwardPostAsync returns. Thin wrappers
 * only fix the daemon path.
 */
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

internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Lists workflow runs for one workspace. The optional filters are not sent as they arrive:
    /// each one that is set becomes a string entry in the dictionary given to MergeMemoryPackBody.
    /// </summary>
    private static async Task<IResult> ListWorkflowRunsAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir,
        string workspaceId,
        string? slug,
        int? limit,
        int? offset,
        string? status)
    {
        // Authorization runs before any lookup, so a caller without the scope gets the denial
        // without learning whether the workspace exists.
        var (denied, claims) = AuthorizeWithClaims(http, auth, ["code:session"]);
        if (denied is not null)
        {
            return denied;
        }

        // The lookup is keyed by claims.AccountId, so a workspace owned by another account yields
        // the same 404 as one that does not exist.
        var workspace = store.FindWorkspace(claims.AccountId, workspaceId);
        if (workspace is null)
        {
            return Results.Json(new { error = "workspace_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        // The workspace exists but cannot be routed anywhere, so this is reported as a 409
        // conflict rather than a 404.
        if (string.IsNullOrWhiteSpace(workspace.ExecutionEnvironmentId))
        {
            return Results.Json(new { error = "execution_environment_required" }, statusCode: StatusCodes.Status409Conflict);
        }

        var environment = await environmentStore
            .FindAsync(claims.AccountId, workspace.ExecutionEnvironmentId, http.RequestAborted)
            .ConfigureAwait(false);
        if (environment is null)
        {
            return Results.Json(new { error = "execution_environment_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        // Only the exact ordinal string "running" passes; any other state, including "Running",
        // returns 409 and echoes the state back to the caller.
        if (!string.Equals(environment.LifecycleState, "running", StringComparison.Ordinal))
        {
            return Results.Json(
                new { error = "execution_environment_not_running", state = environment.LifecycleState },
                statusCode: StatusCodes.Status409Conflict);
        }

        var machineId = environment.MachineId;
        if (string.IsNullOrWhiteSpace(machineId))
        {
            return Results.Json(new { error = "machine_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        // A non-null result means the control route could not be set up, and that result is
        // returned to the caller unchanged.
        var routeFailure = await EnsureMachineControlRouteAsync(http, auth, homeDir, claims.AccountId, machineId).ConfigureAwait(false);
        if (routeFailure is not null)
        {
            return routeFailure;
        }

        var daemonRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(slug))
        {
            query["slug"] = slug;
        }
        // The pattern is false for null, zero and negatives, so those add no key. For example,
        // limit=25 adds "25" and limit=0 adds nothing. Invariant culture keeps the digits free of
        // locale formatting.
        if (limit is > 0)
        {
            query["limit"] = limit.Value.ToString(CultureInfo.InvariantCulture);
        }
        if (offset is > 0)
        {
            query["offset"] = offset.Value.ToString(CultureInfo.InvariantCulture);
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            query["status"] = status;
        }

        // The body argument is null because the list endpoint reads no request body. The filters
        // travel only through the query dictionary.
        var body = MergeMemoryPackBody(workspaceId, workspace, environment.Id, null, machineId, query);
        var response = await daemonRouter.PostJsonAsync(
            homeDir,
            claims.AccountId,
            machineId,
            "/workspaces/memory-pack/workflow-run/list",
            null,
            body,
            10000,
            http.RequestAborted).ConfigureAwait(false);
        // If the daemon call failed, its own status code is passed through. If it succeeded but
        // produced no JSON, the handler answers 502 instead.
        if (!response.Success || response.Json is not { } json)
        {
            return Results.Json(
                new { error = "workflow_history_unavailable" },
                statusCode: response.Success ? StatusCodes.Status502BadGateway : response.StatusCode);
        }

        // The daemon's JSON is re-serialized with the shared JsonOptions rather than being
        // streamed back as raw bytes.
        return Results.Json(json, JsonOptions);
    }

    /// <summary>
    /// Shared handler for actions on a single run. daemonSubPath is appended to
    /// "/workspaces/memory-pack/workflow-run/"; for example, "cancel" gives
    /// ".../workflow-run/cancel".
    /// </summary>
    private static async Task<IResult> ForwardWorkflowRunAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir,
        string workspaceId,
        string runId,
        string daemonSubPath)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth, ["code:session"]);
        if (denied is not null)
        {
            return denied;
        }

        // The body stays null unless the request declares a positive Content-Length.
        JsonElement? body = null;
        var workspace = store.FindWorkspace(claims.AccountId, workspaceId);
        if (workspace is null)
        {
            return Results.Json(new { error = "workspace_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        if (string.IsNullOrWhiteSpace(workspace.ExecutionEnvironmentId))
        {
            return Results.Json(new { error = "execution_environment_required" }, statusCode: StatusCodes.Status409Conflict);
        }

        var environment = await environmentStore
            .FindAsync(claims.AccountId, workspace.ExecutionEnvironmentId, http.RequestAborted)
            .ConfigureAwait(false);
        if (environment is null)
        {
            return Results.Json(new { error = "execution_environment_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        if (!string.Equals(environment.LifecycleState, "running", StringComparison.Ordinal))
        {
            return Results.Json(
                new { error = "execution_environment_not_running", state = environment.LifecycleState },
                statusCode: StatusCodes.Status409Conflict);
        }

        var machineId = environment.MachineId;
        if (string.IsNullOrWhiteSpace(machineId))
        {
            return Results.Json(new { error = "machine_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        var routeFailure = await EnsureMachineControlRouteAsync(http, auth, homeDir, claims.AccountId, machineId).ConfigureAwait(false);
        if (routeFailure is not null)
        {
            return routeFailure;
        }

        var daemonRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
        // The lifted comparison is false when ContentLength is null, so a body sent without a
        // Content-Length header is never read.
        if (http.Request.ContentLength > 0)
        {
            try
            {
                // Clone is required because RootElement becomes unusable once the using statement
                // disposes the document.
                using var document = await JsonDocument.ParseAsync(http.Request.Body);
                body = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                // Only malformed JSON maps to 400; other exceptions from reading the body
                // propagate.
                return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
            }
        }

        // The run id is added under both the camelCase and snake_case key, so both spellings are
        // present in the merged body.
        var merged = MergeMemoryPackBody(
            workspaceId,
            workspace,
            environment.Id,
            body,
            machineId,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["runId"] = runId,
                ["run_id"] = runId,
            });
        // The daemon's reply is returned as produced by ForwardPostAsync, with no reshaping here
        // as in the list handler. The numeric argument is 60000 here, against 10000 for listing.
        return await daemonRouter.ForwardPostAsync(
            homeDir,
            claims.AccountId,
            machineId,
            "/workspaces/memory-pack/workflow-run/" + daemonSubPath,
            null,
            merged,
            60000,
            http.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts the caller's message body for a run to the daemon's "user-message" path.
    /// </summary>
    private static Task<IResult> SendWorkflowRunUserMessageAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir,
        string workspaceId,
        string runId) =>
        ForwardWorkflowRunAsync(http, auth, store, environmentStore, homeDir, workspaceId, runId, "user-message");

    /// <summary>
    /// Posts to the daemon's "cancel" path. A body, if sent, is merged in as for any run action.
    /// </summary>
    private static Task<IResult> CancelWorkflowRunAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir,
        string workspaceId,
        string runId) =>
        ForwardWorkflowRunAsync(http, auth, store, environmentStore, homeDir, workspaceId, runId, "cancel");

    /// <summary>
    /// Shared handler for memory routes. Unlike the workflow handlers, it takes its target from
    /// "sessionId" and "workspaceId" inside the JSON body rather than from route values, so the
    /// body must be parsed before any lookup.
    /// </summary>
    private static async Task<IResult> ForwardMemoryRouteAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir,
        string daemonApiPath)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth, ["code:session"]);
        if (denied is not null)
        {
            return denied;
        }

        JsonElement? body = null;
        if (http.Request.ContentLength > 0)
        {
            try
            {
                using var document = await JsonDocument.ParseAsync(http.Request.Body);
                body = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
            }
        }

        var sessionId = ReadMemoryRouteString(body, "sessionId");
        var workspaceId = ReadMemoryRouteString(body, "workspaceId");
        CellSessionRow? session = null;
        // When a session id is given, the session must belong to the account. A workspace id sent
        // alongside it must match the session's workspace exactly, or the handler returns 409. If
        // no workspace id was sent, the session's workspace is used.
        if (sessionId is not null)
        {
            session = store.FindSession(claims.AccountId, sessionId);
            if (session is null)
            {
                return Results.Json(new { error = "session_not_found" }, statusCode: StatusCodes.Status404NotFound);
            }
            if (workspaceId is not null && !string.Equals(session.WorkspaceId, workspaceId, StringComparison.Ordinal))
            {
                return Results.Json(new { error = "session_workspace_mismatch" }, statusCode: StatusCodes.Status409Conflict);
            }
            workspaceId ??= session.WorkspaceId;
        }

        // With neither id supplied, the workspace stays null and no environment id can be found,
        // so the request ends in 409 execution_environment_required below.
        var workspace = workspaceId is null ? null : store.FindWorkspace(claims.AccountId, workspaceId);
        if (workspaceId is not null && workspace is null)
        {
            return Results.Json(new { error = "workspace_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        // The session's environment takes precedence over the workspace's. For example, if the
        // session points at environment A and its workspace at B, the request is routed to A.
        var executionEnvironmentId = session?.ExecutionEnvironmentId ?? workspace?.ExecutionEnvironmentId;
        if (string.IsNullOrWhiteSpace(executionEnvironmentId))
        {
            return Results.Json(new { error = "execution_environment_required" }, statusCode: StatusCodes.Status409Conflict);
        }

        var executionEnvironment = await environmentStore
            .FindAsync(claims.AccountId, executionEnvironmentId, http.RequestAborted)
            .ConfigureAwait(false);
        if (executionEnvironment is null)
        {
            return Results.Json(new { error = "execution_environment_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        if (!string.Equals(executionEnvironment.LifecycleState, "running", StringComparison.Ordinal))
        {
            return Results.Json(
                new { error = "execution_environment_not_running", state = executionEnvironment.LifecycleState },
                statusCode: StatusCodes.Status409Conflict);
        }

        var machineId = executionEnvironment.MachineId;
        if (string.IsNullOrWhiteSpace(machineId))
        {
            return Results.Json(new { error = "machine_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        var routeFailure = await EnsureMachineControlRouteAsync(http, auth, homeDir, claims.AccountId, machineId).ConfigureAwait(false);
        if (routeFailure is not null)
        {
            return routeFailure;
        }

        var daemonRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
        // No workspace can be resolved at this point only when a session supplied the environment
        // without a workspace id. In that case the body is built around the environment, machine
        // and session id. Otherwise the resolved workspace.Id is used and no extra query entries
        // are added.
        body = workspace is null
            ? MergeExecutionEnvironmentBody(executionEnvironment.Id, machineId, sessionId, body)
            : MergeMemoryPackBody(workspace.Id, workspace, executionEnvironment.Id, body, machineId, null);
        // The daemon path is the one fixed by the calling wrapper. The numeric argument 30000 lies
        // between the list and run-action values.
        return await daemonRouter.ForwardPostAsync(
            homeDir,
            claims.AccountId,
            machineId,
            daemonApiPath,
            null,
            body,
            30000,
            http.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>
    /// The memory read, search and context wrappers differ only in the daemon path they pass. All
    /// three resolve the target from the request body.
    /// </summary>
    private static Task<IResult> ReadMemoryAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir) =>
        ForwardMemoryRouteAsync(http, auth, store, environmentStore, homeDir, "/memory/read");

    private static Task<IResult> SearchMemoryAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir) =>
        ForwardMemoryRouteAsync(http, auth, store, environmentStore, homeDir, "/memory/search");

    private static Task<IResult> ReadMemoryContextAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir) =>
        ForwardMemoryRouteAsync(http, auth, store, environmentStore, homeDir, "/memory/context");

    /// <summary>
    /// The session-digest wrappers run, get, accept or reject a digest. They share the body-based
    /// target rules, so a sessionId in the body selects the session's environment.
    /// </summary>
    private static Task<IResult> RunSessionDigestAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir) =>
        ForwardMemoryRouteAsync(http, auth, store, environmentStore, homeDir, "/memory/session-digest/run");

    private static Task<IResult> GetSessionDigestAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir) =>
        ForwardMemoryRouteAsync(http, auth, store, environmentStore, homeDir, "/memory/session-digest/get");

    private static Task<IResult> AcceptSessionDigestAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir) =>
        ForwardMemoryRouteAsync(http, auth, store, environmentStore, homeDir, "/memory/session-digest/accept");

    private static Task<IResult> RejectSessionDigestAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir) =>
        ForwardMemoryRouteAsync(http, auth, store, environmentStore, homeDir, "/memory/session-digest/reject");
}
