/*
 * Registers the local runtime's HTTP routes for screen control, a loopback-only shared browser
 * vault, and native app listing and launch. Screen control POSTs build a request body and pass it
 * to ForwardScreenControlAsync. Two WebSocket routes hand an accepted socket to the
 * ScreenStreamLocalRelay, one through RunIngestAsync and one through RunViewerAsync. The vault
 * routes read and write one JSON document through SharedBrowserVaultFileStore. Native app routes
 * share a local helper that authorizes the client, resolves machine and session, checks an
 * execution grant, ensures a control route and then forwards a POST to the daemon.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using Dramenex.Auth;
using Dramenex.Daemon;
using Dramenex.Daemon.Mcp;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Broker;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Http;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Neither the auth nor the relay parameter is reached by the POST handlers, which take a
    /// DeviceAuthService as their own lambda parameter. Only the two WebSocket routes use the relay
    /// captured here.
    /// </summary>
    private static void MapScreenApiEndpoints(IEndpointRouteBuilder endpoints, Dramenex.Auth.DeviceAuthService auth, ScreenStreamLocalRelay relay)
    {
        // Each control route has no {id} segment, so the session id binds from the query string.
        // The shaper turns the caller's body into the daemon's shape before forwarding with a
        // 60000 ms timeout and the "screen.control" capability.
        endpoints.MapPost("/api/screen/click", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, string id) => await ForwardScreenControlAsync(http, auth, "/screen/click", await ShapeScreenClickBodyAsync(http, id), 60000, id, "screen.control", true));
        endpoints.MapPost("/api/screen/key", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, string id) => await ForwardScreenControlAsync(http, auth, "/screen/key", await ShapeScreenKeyBodyAsync(http, id), 60000, id, "screen.control", true));
        endpoints.MapPost("/api/screen/scroll", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, string id) => await ForwardScreenControlAsync(http, auth, "/screen/scroll", await ShapeScreenScrollBodyAsync(http, id), 60000, id, "screen.control", true));
        endpoints.MapPost("/api/screen/move", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, string id) => await ForwardScreenControlAsync(http, auth, "/screen/move", await ShapeScreenPointerBodyAsync(http, id, "move"), 60000, id, "screen.control", true));
        endpoints.MapPost("/api/screen/pointer", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, string id) => await ForwardScreenControlAsync(http, auth, "/screen/pointer", await ShapeScreenPointerBodyAsync(http, id, null), 60000, id, "screen.control", true));
        endpoints.MapPost("/api/screen/drag", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, string id) => await ForwardScreenControlAsync(http, auth, "/screen/drag", await ShapeScreenDragBodyAsync(http, id), 60000, id, "screen.control", true));
        // Focus carries no caller input, so its body is built here from the session id alone.
        endpoints.MapPost("/api/screen/focus", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, string id) => await ForwardScreenControlAsync(http, auth, "/screen/focus", JsonSerializer.SerializeToElement(new { session_id = id }, JsonOptions), 60000, id, "screen.control", true));
        endpoints.MapPost("/api/screen/navigate", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, string id) => await ForwardScreenControlAsync(http, auth, "/screen/navigate", await ShapeScreenNavigateBodyAsync(http, id), 60000, id, "screen.control", true));
        // A plain HTTP GET gets a 400 JSON error instead of an upgrade. The token comes from the
        // query string and is an empty string when that parameter is absent.
        endpoints.MapGet("/api/screen/{id}/stream/ingest", async (HttpContext http, string id) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
            {
                http.Response.StatusCode = StatusCodes.Status400BadRequest;
                await http.Response.WriteAsJsonAsync(new { success = false, error = "websocket_required" }, JsonOptions);
                return;
            }
            // The socket lives only for this request: it is disposed once RunIngestAsync returns
            // or the request is aborted.
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            await relay.RunIngestAsync(id, http.Request.Query["token"].ToString(), socket, http.RequestAborted);
        });
        endpoints.MapGet("/api/screen/{id}/ws", async (HttpContext http, string id) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
            {
                http.Response.StatusCode = StatusCodes.Status400BadRequest;
                await http.Response.WriteAsJsonAsync(new { success = false, error = "websocket_required" }, JsonOptions);
                return;
            }
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            await relay.RunViewerAsync(id, http.Request.Query["token"].ToString(), socket, http.RequestAborted);
        });
    }

    /// <summary>
    /// Both vault routes refuse any caller that is not on the loopback interface, returning 403
    /// before touching the store.
    /// </summary>
    private static void MapSharedBrowserVaultEndpoints(
        IEndpointRouteBuilder endpoints,
        SharedBrowserVaultFileStore vaultStore)
    {
        endpoints.MapGet("/api/browser-vault", async (HttpContext http) =>
        {
            if (!UpdateStatusEndpoints.IsLoopbackRequest(http))
                return Results.Json(new { error = "loopback_only" }, statusCode: StatusCodes.Status403Forbidden);

            try
            {
                var json = await vaultStore.ReadAsync(http.RequestAborted).ConfigureAwait(false);
                // A null read means nothing is stored yet. The caller then gets an empty version 1
                // document, so a client can treat first use like any other read. Otherwise the
                // stored text is returned as is, without parsing.
                return json is null
                    ? Results.Json(new { version = 1, updated_at = (string?)null, profiles = Array.Empty<object?>() }, JsonOptions)
                    : Results.Content(json, "application/json");
            }
            catch (Exception error)
            {
                return Results.Json(new { error = "vault_read_failed", message = error.Message }, statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        // The whole body replaces the stored document. There is no merge with what is already
        // saved.
        endpoints.MapPut("/api/browser-vault", async (HttpContext http) =>
        {
            if (!UpdateStatusEndpoints.IsLoopbackRequest(http))
                return Results.Json(new { error = "loopback_only" }, statusCode: StatusCodes.Status403Forbidden);

            try
            {
                // The body is read as text first, so the exact bytes the client sent are what gets
                // stored.
                using var reader = new StreamReader(http.Request.Body);
                var body = await reader.ReadToEndAsync(http.RequestAborted).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(body))
                    return Results.Json(new { error = "empty_body" }, statusCode: StatusCodes.Status400BadRequest);

                using var document = JsonDocument.Parse(body);
                // Only the top level is checked. "version" must be the integer 1 and "profiles"
                // must be an array; the contents of each profile are not validated.
                if (!document.RootElement.TryGetProperty("version", out var version)
                    || version.GetInt32() != 1
                    || !document.RootElement.TryGetProperty("profiles", out var profiles)
                    || profiles.ValueKind != JsonValueKind.Array)
                    return Results.Json(new { error = "invalid_vault_document" }, statusCode: StatusCodes.Status400BadRequest);

                // The original string is written rather than a re-serialized document, which keeps
                // field order and formatting intact.
                await vaultStore.WriteAsync(body, http.RequestAborted).ConfigureAwait(false);
                return Results.Json(new { success = true }, JsonOptions);
            }
            catch (JsonException error)
            {
                // This catch must stay before the general one, so malformed JSON gets a 400 rather
                // than a 500.
                return Results.Json(new { error = "invalid_json", message = error.Message }, statusCode: StatusCodes.Status400BadRequest);
            }
            catch (Exception error)
            {
                return Results.Json(new { error = "vault_write_failed", message = error.Message }, statusCode: StatusCodes.Status500InternalServerError);
            }
        });
    }

    /// <summary>
    /// The homeDir is captured by the local helper below and passed to both the route check and the
    /// daemon router.
    /// </summary>
    private static void MapNativeAppApiEndpoints(IEndpointRouteBuilder endpoints, Dramenex.Auth.DeviceAuthService auth, string homeDir)
    {
        endpoints.MapGet("/api/native-apps", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth) => await ForwardMachineExecutionRequestAsync(http, auth, "/native-apps/list", timeoutMs: 30_000));
        // Both spellings of the list path reach the same daemon endpoint.
        endpoints.MapGet("/api/native_apps", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth) => await ForwardMachineExecutionRequestAsync(http, auth, "/native-apps/list", timeoutMs: 30_000));
        // The override body holds only app_id, so machine_id and session_id for a launch must come
        // from the query string.
        endpoints.MapPost("/api/native-apps/{id}/run", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, string id) => await ForwardMachineExecutionRequestAsync(http, auth, "/native-apps/launch", JsonSerializer.SerializeToElement(new { app_id = id }, JsonOptions), timeoutMs: 15_000));

        // Every request is forwarded as a POST, including the GET list routes.
        async Task<IResult> ForwardMachineExecutionRequestAsync(
            HttpContext http,
            Dramenex.Auth.DeviceAuthService auth,
            string daemonApiPath,
            JsonElement? bodyOverride = null,
            int timeoutMs = 30_000)
        {
            JsonElement? body = bodyOverride;
            // The request body is only read when Content-Length is positive. A request without
            // that header (for example a chunked one) leaves the body null, and the ids must then
            // come from the query.
            if (body is null && http.Request.ContentLength is > 0)
            {
                try
                {
                    using var payload = await JsonDocument.ParseAsync(http.Request.Body);
                    // Clone is needed because the JsonDocument is disposed at the end of this
                    // block, which would make its root element unusable.
                    body = payload.RootElement.Clone();
                }
                catch (JsonException)
                {
                    return Results.Json(new { success = false, error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }
            }

            var authorizer = http.RequestServices.GetRequiredService<Dramenex.Auth.AccountAuthorizationPolicy>();
            var grants = http.RequestServices.GetRequiredService<MachineExecutionGrantAuthorizer>();
            var (authFailure, client) = AuthorizeClientExecution(http, auth, authorizer);
            if (authFailure is not null)
                return authFailure;

            // The snake_case name wins over camelCase, and the body wins over the query. For
            // example, a body with machineId "m1" and a query machine_id "m2" resolves to "m1". An
            // absent query value yields an empty string, not null.
            var machineId = ReadOptionalString(body, "machine_id")
                ?? ReadOptionalString(body, "machineId")
                ?? http.Request.Query["machine_id"].ToString();
            var sessionId = ReadOptionalString(body, "session_id")
                ?? ReadOptionalString(body, "sessionId")
                ?? http.Request.Query["session_id"].ToString();
            // A missing or blank machine or session id gives 404 rather than 400.
            if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(sessionId))
                return Results.NotFound(new { error = "execution_target_not_found" });

            try
            {
                // The grant is checked for "screen.use" with an empty list as the fifth argument.
                // A denial surfaces as an ExecutionGrantException, which is mapped to a response
                // below.
                await grants.AuthorizeAsync(
                    client!,
                    machineId,
                    sessionId,
                    "screen.use",
                    [],
                    http.RequestAborted).ConfigureAwait(false);
            }
            catch (ExecutionGrantException denied)
            {
                return ExecutionGrantDenied(denied);
            }

            // This runs only after authorization and the grant check, so no route is set up for a
            // caller who would be refused.
            var routingProblem = await EnsureMachineControlRouteAsync(http, auth, homeDir, client!.AccountId, machineId).ConfigureAwait(false);
            if (routingProblem is not null)
                return routingProblem;

            var router = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            // The router's result is returned directly, so daemon status codes and bodies reach
            // the caller unchanged by this helper.
            return await router.ForwardPostAsync(
                homeDir,
                client.AccountId,
                machineId,
                daemonApiPath,
                sessionId,
                body,
                timeoutMs,
                http.RequestAborted).ConfigureAwait(false);
        }
    }
}
