/*
 * Registers the HTTP and WebSocket routes that let an authorized account list, view, drive and
 * stream browser sessions on one of its machines through that machine's daemon. Most routes share
 * a local pipeline that reads the JSON body, authorizes the client and the execution grant, and
 * resolves the machine and session from the query string. It then makes sure a control route
 * exists for the machine, applies any local-trust or control-lease gate, and forwards the body
 * with account context. The control route issues and revokes the leases that the lease-gated
 * routes later validate. The stream routes reserve a relay plan before asking the daemon to push
 * frames, and the two socket routes hand accepted connections to that same relay.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Dramenex.Analytics;
using Dramenex.Auth;
using Dramenex.Code;
using Dramenex.ControlPlane;
using Dramenex.NativeProcessIsolation;
using Dramenex.CodeAgent;
using Dramenex.Daemon;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Broker;
using Dramenex.LiteRt;
using Dramenex.PlatformServices;
using Dramenex.Roaming;
using Dramenex.ServiceCatalog;
using Dramenex.Contracts;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// The lease store and frame relay are shared by every route registered here. Leases issued by
    /// /api/browser/control are what the lease-gated forwarding routes validate. Relay plans
    /// created by /api/browser/streams are what the ingest and view sockets and
    /// /api/browser/streams/continue later look up by stream id. homeDir is passed to every
    /// locality check and daemon call so they all resolve machines against the same home.
    /// </summary>
    public static void MapBrowserControlRoutes(
        WebApplication app,
        string homeDir,
        RemoteControlLeaseStore controlLeases,
        BrowserFrameStreamRelay relay)
    {
        // Shared forwarding pipeline whose checks run in a fixed order. The body is parsed first,
        // so malformed JSON yields 400 before any auth work. Next come client auth, target lookup,
        // the execution grant for the given operation, route registration, the trust and lease
        // gates, and the frame-locality check. Only a request that passes every step reaches the
        // daemon, with timeoutMs bounding that final call.
        async Task<IResult> ForwardBrowserAsync(
            HttpContext http,
            DeviceAuthService auth,
            string daemonApiPath,
            JsonElement? bodyOverride = null,
            int timeoutMs = 60_000,
            string operation = "browser.view",
            bool requiresControlLease = false,
            bool requiresTrustedLocalClient = false)
        {
            JsonElement body;
            try
            {
                // Precedence is an explicit override, then the request body, then an empty object,
                // so later ReadOptionalString calls always see a JSON value.
                body = bodyOverride
                    ?? await ReadJsonBodyOrEmptyAsync(http).ConfigureAwait(false)
                    ?? JsonSerializer.SerializeToElement(new { }, JsonOptions);
            }
            catch (JsonException)
            {
                return Results.Json(new { ok = false, error = "invalid_json" }, statusCode: 400);
            }
            var policy = http.RequestServices.GetRequiredService<AccountAuthorizationPolicy>();
            var grantAuthorizer = http.RequestServices.GetRequiredService<MachineExecutionGrantAuthorizer>();
            // A non-null authError ends the request here; past this point client is treated as
            // non-null, which is why later uses carry the null-forgiving operator.
            var (authError, client) = AuthorizeClientExecution(http, auth, policy);
            if (authError is not null) return authError;
            // The snake_case query key wins and camelCase is only a fallback, so ?machineId=m1
            // works when machine_id is absent or blank.
            var machineId = http.Request.Query["machine_id"].ToString();
            if (string.IsNullOrWhiteSpace(machineId))
            {
                machineId = http.Request.Query["machineId"].ToString();
            }
            var sessionId = http.Request.Query["session_id"].ToString();
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                sessionId = http.Request.Query["sessionId"].ToString();
            }
            // A missing machine or session is reported as 404 execution_target_not_found rather
            // than 400, the same shape as an unknown target.
            if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(sessionId))
            {
                return Results.NotFound(new { error = "execution_target_not_found" });
            }
            try
            {
                // The grant is checked per operation ("browser.view" or "browser.control") against
                // the coordination store with the writer lease duration. A denial surfaces as
                // ExecutionGrantException and is turned into the shared denial response.
                await grantAuthorizer.AuthorizeBrowserAsync(
                        client!,
                        machineId,
                        sessionId,
                        operation,
                        http.RequestServices.GetRequiredService<CellCoordinationStore>(),
                        WriterLeaseDurationMs,
                        http.RequestAborted)
                    .ConfigureAwait(false);
            }
            catch (ExecutionGrantException ex)
            {
                return ExecutionGrantDenied(ex);
            }
            // Runs only after the grant check, so a control route is registered only for callers
            // already allowed to act on this machine; a non-null result is returned as the error.
            var registerFailure = await EnsureMachineControlRouteAsync(
                    http,
                    auth,
                    homeDir,
                    client!.AccountId,
                    machineId)
                .ConfigureAwait(false);
            if (registerFailure is not null) return registerFailure;
            var controlRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            // Routes flagged as needing a trusted local client pass only when the target machine
            // is local to homeDir and the HTTP caller itself is a trusted local client. Otherwise
            // they get 501 rather than 403.
            if (requiresTrustedLocalClient &&
                (!controlRouter.IsLocal(homeDir, machineId) || !RelayWebSocketEndpoint.IsTrustedLocalClient(http)))
            {
                return Results.Json(
                    new { ok = false, error = "remote_control_consent_unavailable" },
                    statusCode: StatusCodes.Status501NotImplemented);
            }
            if (requiresControlLease)
            {
                // Lease-gated routes first repeat the local-and-trusted requirement, then look for
                // a control token in the body.
                if (!controlRouter.IsLocal(homeDir, machineId) || !RelayWebSocketEndpoint.IsTrustedLocalClient(http))
                {
                    return Results.Json(
                        new { ok = false, error = "remote_control_consent_unavailable" },
                        statusCode: StatusCodes.Status501NotImplemented);
                }
                // A blank browserSessionId fails before Validate is called. Otherwise the token
                // must match the scope of account, machine, session and browser session, together
                // with the clientId as read from the body, which may be null. Any failure returns
                // 403 browser_control_lease_required.
                var browserSessionId = ReadOptionalString(body, "browserSessionId")
                                       ?? ReadOptionalString(body, "browser_session_id");
                var token = ReadOptionalString(body, "controlToken")
                            ?? ReadOptionalString(body, "control_token");
                if (string.IsNullOrWhiteSpace(browserSessionId) ||
                    !controlLeases.Validate(
                        token,
                        new RemoteControlLeaseScope(client!.AccountId, machineId, sessionId, browserSessionId),
                        ReadOptionalString(body, "clientId") ?? ReadOptionalString(body, "client_id")))
                {
                    return Results.Json(
                        new { ok = false, error = "browser_control_lease_required" },
                        statusCode: StatusCodes.Status403Forbidden);
                }
            }
            // Frame capture is served only for machines local to homeDir; a remote target gets 501
            // regardless of the other flags, after auth and lease checks have already passed.
            if (daemonApiPath == "/browser/frame" && !controlRouter.IsLocal(homeDir, machineId))
            {
                return Results.Json(
                    new
                    {
                        error = "browser_frame_remote_unavailable",
                        message = "Remote browser frames are unavailable until the bounded frame relay is enabled."
                    },
                    statusCode: StatusCodes.Status501NotImplemented);
            }
            // The account, machine and session are added into the body sent to the daemon, and the
            // daemon's reply is returned as this route's result.
            var forwardedBody = BuildBrowserForwardBody(body, client!.AccountId, machineId, sessionId);
            return await controlRouter.ForwardPostAsync(
                    homeDir,
                    client.AccountId,
                    machineId,
                    daemonApiPath,
                    sessionId,
                    forwardedBody,
                    timeoutMs,
                    http.RequestAborted)
                .ConfigureAwait(false);
        }

        // Read-only routes use "browser.view" with shorter timeouts: 15 seconds for session
        // listing and 30 for tabs, snapshot and frame. Tab listing is a POST so it can carry a
        // body.
        app.MapGet("/api/browser/sessions", async (HttpContext http, DeviceAuthService auth) =>
            await ForwardBrowserAsync(
                    http,
                    auth,
                    "/browser/sessions/list",
                    operation: "browser.view",
                    timeoutMs: 15_000)
                .ConfigureAwait(false));
        // Opening a session is a control operation gated on a trusted local caller but not on a
        // lease, and uses the default 60-second timeout.
        app.MapPost("/api/browser/sessions", async (HttpContext http, DeviceAuthService auth) =>
            await ForwardBrowserAsync(
                    http,
                    auth,
                    "/browser/sessions/open",
                    operation: "browser.control",
                    requiresTrustedLocalClient: true)
                .ConfigureAwait(false));
        app.MapPost("/api/browser/tabs", async (HttpContext http, DeviceAuthService auth) =>
            await ForwardBrowserAsync(
                    http,
                    auth,
                    "/browser/tabs/list",
                    operation: "browser.view",
                    timeoutMs: 30_000)
                .ConfigureAwait(false));
        // Every mutating route from here on needs a valid control lease. Public paths do not
        // always mirror daemon paths: /api/browser/back maps to /browser/history/back,
        // /api/browser/tabs/open to /browser/tabs/new and /api/browser/close to
        // /browser/tabs/close.
        app.MapPost("/api/browser/viewport", async (HttpContext http, DeviceAuthService auth) =>
            await ForwardBrowserAsync(
                    http,
                    auth,
                    "/browser/viewport",
                    operation: "browser.control",
                    requiresControlLease: true)
                .ConfigureAwait(false));
        app.MapPost("/api/browser/tabs/open", async (HttpContext http, DeviceAuthService auth) =>
            await ForwardBrowserAsync(
                    http,
                    auth,
                    "/browser/tabs/new",
                    operation: "browser.control",
                    requiresControlLease: true)
                .ConfigureAwait(false));
        app.MapPost("/api/browser/navigate", async (HttpContext http, DeviceAuthService auth) =>
            await ForwardBrowserAsync(
                    http,
                    auth,
                    "/browser/navigate",
                    operation: "browser.control",
                    requiresControlLease: true)
                .ConfigureAwait(false));
        app.MapPost("/api/browser/back", async (HttpContext http, DeviceAuthService auth) =>
            await ForwardBrowserAsync(
                    http,
                    auth,
                    "/browser/history/back",
                    operation: "browser.control",
                    requiresControlLease: true)
                .ConfigureAwait(false));
        app.MapPost("/api/browser/forward", async (HttpContext http, DeviceAuthService auth) =>
            await ForwardBrowserAsync(
                    http,
                    auth,
                    "/browser/history/forward",
                    operation: "browser.control",
                    requiresControlLease: true)
                .ConfigureAwait(false));
        app.MapPost("/api/browser/reload", async (HttpContext http, DeviceAuthService auth) =>
            await ForwardBrowserAsync(
                    http,
                    auth,
                    "/browser/reload",
                    operation: "browser.control",
                    requiresControlLease: true)
                .ConfigureAwait(false));
        app.MapPost("/api/browser/close", async (HttpContext http, DeviceAuthService auth) =>
            await ForwardBrowserAsync(
                    http,
                    auth,
                    "/browser/tabs/close",
                    operation: "browser.control",
                    requiresControlLease: true)
                .ConfigureAwait(false));
        app.MapPost("/api/browser/snapshot", async (HttpContext http, DeviceAuthService auth) =>
            await ForwardBrowserAsync(
                    http,
                    auth,
                    "/browser/snapshot",
                    operation: "browser.view",
                    timeoutMs: 30_000)
                .ConfigureAwait(false));
        // Although this is a view operation, ForwardBrowserAsync rejects it with 501 for any
        // machine that is not local.
        app.MapPost("/api/browser/frame", async (HttpContext http, DeviceAuthService auth) =>
            await ForwardBrowserAsync(
                    http,
                    auth,
                    "/browser/frame",
                    operation: "browser.view",
                    timeoutMs: 30_000)
                .ConfigureAwait(false));
        // Click, key and scroll input are all lease-gated control operations forwarded to the
        // daemon path of the same name.
        app.MapPost(
            "/api/browser/input/click",
            async (HttpContext http, DeviceAuthService auth) =>
                await ForwardBrowserAsync(
                        http,
                        auth,
                        "/browser/input/click",
                        operation: "browser.control",
                        requiresControlLease: true)
                    .ConfigureAwait(false));
        app.MapPost(
            "/api/browser/input/key",
            async (HttpContext http, DeviceAuthService auth) =>
                await ForwardBrowserAsync(
                        http,
                        auth,
                        "/browser/input/key",
                        operation: "browser.control",
                        requiresControlLease: true)
                    .ConfigureAwait(false));
        app.MapPost(
            "/api/browser/input/scroll",
            async (HttpContext http, DeviceAuthService auth) =>
                await ForwardBrowserAsync(
                        http,
                        auth,
                        "/browser/input/scroll",
                        operation: "browser.control",
                        requiresControlLease: true)
                    .ConfigureAwait(false));

        // Hands control of a browser session to the user or the agent. For the user it issues a
        // lease whose token the lease-gated routes then require; for the agent it revokes the
        // scope's lease.
        app.MapPost(
            "/api/browser/control",
            async (HttpContext http, DeviceAuthService auth) => {
                var body = await ReadJsonBodyOrEmptyAsync(http).ConfigureAwait(false)
                           ?? JsonSerializer.SerializeToElement(new { }, JsonOptions);
                // This variant authorizes the client and resolves machineId and sessionId in one
                // call for the "browser.control" operation.
                var (authError, client, machineId, sessionId) = await AuthorizeClientExecutionAsync(
                        http,
                        auth,
                        "browser.control")
                    .ConfigureAwait(false);
                if (authError is not null)
                {
                    return authError;
                }
                var browserSessionId = ReadOptionalString(body, "browserSessionId")
                                       ?? ReadOptionalString(body, "browser_session_id");
                var owner = ReadOptionalString(body, "owner");
                // A missing owner is accepted and treated as the user. A present owner must be
                // "user" or "agent" in any case, so "Agent" passes and "admin" fails. A blank
                // browserSessionId also returns 400 browser_control_owner_required.
                if ((owner is not null &&
                     !string.Equals(owner, "user", StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(owner, "agent", StringComparison.OrdinalIgnoreCase)) ||
                    string.IsNullOrWhiteSpace(browserSessionId))
                {
                    return Results.Json(new { ok = false, error = "browser_control_owner_required" }, statusCode: StatusCodes.Status400BadRequest);
                }
                var registerFailure = await EnsureMachineControlRouteAsync(
                        http,
                        auth,
                        homeDir,
                        client!.AccountId,
                        machineId)
                    .ConfigureAwait(false);
                if (registerFailure is not null)
                {
                    return registerFailure;
                }
                var controlRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
                // Changing control always requires a local machine and a trusted local caller,
                // whichever owner is requested.
                if (!controlRouter.IsLocal(homeDir, machineId) ||
                    !RelayWebSocketEndpoint.IsTrustedLocalClient(http))
                {
                    return Results.Json(
                        new { ok = false, error = "remote_control_consent_unavailable" },
                        statusCode: StatusCodes.Status501NotImplemented);
                }
                // Defaults to "browser-client" when the body names no client; the lease is issued
                // for this id.
                var clientId = ReadOptionalString(body, "clientId")
                               ?? ReadOptionalString(body, "client_id")
                               ?? "browser-client";
                // The lease scope matches the one that ForwardBrowserAsync rebuilds when
                // validating, down to the browser session.
                var scope = new RemoteControlLeaseScope(
                    client.AccountId,
                    machineId,
                    sessionId,
                    browserSessionId);
                // Only a user handover issues a lease. An agent handover gets none, so
                // controlLeaseId is sent as null.
                var lease = string.Equals(owner, "agent", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : controlLeases.Issue(scope, clientId);
                // The owner sent to the daemon is normalized to lowercase "agent" or "user", so an
                // absent owner is forwarded as "user".
                var controlRequest = JsonSerializer.SerializeToElement(new
                {
                    browserSessionId,
                    owner = string.Equals(owner, "agent", StringComparison.OrdinalIgnoreCase) ? "agent" : "user",
                    controlLeaseId = lease?.Token
                }, JsonOptions);
                var forwardedBody = BuildBrowserForwardBody(controlRequest, client.AccountId, machineId, sessionId);
                var result = await controlRouter.PostJsonAsync(
                        homeDir,
                        client.AccountId,
                        machineId,
                        "/browser/control",
                        sessionId,
                        forwardedBody,
                        60_000,
                        http.RequestAborted)
                    .ConfigureAwait(false);
                // The handover counts as done only if the call succeeds and the reply is a
                // browser-control response for this browserSessionId. On failure a freshly issued
                // lease is revoked so no token outlives it. The status is 502 when the daemon
                // answered but with the wrong content, otherwise the daemon's own status.
                if (!result.Success || !IsBrowserControlResponse(result.Json, browserSessionId!))
                {
                    if (lease is not null) controlLeases.Revoke(scope);
                    return Results.Json(
                        new
                        {
                            ok = false,
                            error = ReadOptionalString(result.Json, "error") ?? "browser_control_failed"
                        },
                        statusCode: result.Success ? StatusCodes.Status502BadGateway : result.StatusCode);
                }
                // After a successful agent handover the scope's lease is revoked, so a token
                // issued earlier to a user client stops validating.
                if (lease is null)
                {
                    controlLeases.Revoke(scope);
                }
                // The daemon's object reply is copied into a mutable node so fields can be added;
                // a non-object reply becomes an empty object.
                var envelope = result.Json is { ValueKind: JsonValueKind.Object } daemonEnvelope
                    ? JsonNode.Parse(daemonEnvelope.GetRawText())?.AsObject() ?? []
                    : [];
                envelope["ok"] = true;
                // Only user handovers return a token and expiry, which the client must send back
                // as controlToken on lease-gated calls.
                if (lease is not null)
                {
                    envelope["controlToken"] = lease.Token;
                    envelope["controlExpiresAt"] = lease.ExpiresAt;
                }
                return Results.Json(envelope, JsonOptions);
            });

        // Starts a frame stream for one tab. The relay reserves the stream and its URLs first,
        // then the daemon is told where to push frames, and the viewer URL is returned to the
        // client.
        app.MapPost("/api/browser/streams", async (HttpContext http, DeviceAuthService auth) =>
        {
            var body = await ReadJsonBodyOrEmptyAsync(http).ConfigureAwait(false)
                ?? JsonSerializer.SerializeToElement(new { }, JsonOptions);
            // Unlike the forwarding helper, this route also rejects a JSON body that is not an
            // object, such as an array or string.
            if (body.ValueKind != JsonValueKind.Object)
            {
                return Results.Json(new { ok = false, error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
            }
            var (authError, client, machineId, sessionId) =
                await AuthorizeClientExecutionAsync(http, auth, "browser.view").ConfigureAwait(false);
            if (authError is not null)
            {
                return authError;
            }

            var browserSessionId = ReadOptionalString(body, "browserSessionId")
                ?? ReadOptionalString(body, "browser_session_id");
            var tabId = ReadOptionalString(body, "tabId") ?? ReadOptionalString(body, "tab_id");
            // Without a client id a random one like "browser-" plus 32 hex digits is generated, so
            // anonymous callers never share an id.
            var clientId = ReadOptionalString(body, "clientId")
                ?? ReadOptionalString(body, "client_id")
                ?? $"browser-{Guid.NewGuid():N}";
            if (string.IsNullOrWhiteSpace(browserSessionId) || string.IsNullOrWhiteSpace(tabId))
            {
                return Results.Json(new { ok = false, error = "browser_session_and_tab_required" }, statusCode: StatusCodes.Status400BadRequest);
            }
            var controlRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            var isLocalExecution = controlRouter.IsLocal(homeDir, machineId);
            // Both WebSocket bases must be buildable, one for viewers and one for the daemon's
            // ingest. configError holds the message of whichever call failed and is returned with
            // 503.
            if (!RelayWebSocketEndpoint.TryBuildViewer(http, isLocalExecution, out var viewerWsBase, out var configError)
                || !RelayWebSocketEndpoint.TryBuild(
                    http,
                    isLocalExecution,
                    out var ingestWsBase,
                    out configError))
            {
                return Results.Json(new { ok = false, error = configError }, statusCode: 503);
            }
            // The relay may already hold an active stream for this scope. That case returns 409
            // with the existing streamId and viewerAction "continue_required", which is the id
            // /api/browser/streams/continue expects.
            var plan = relay.CreateStartPlan(
                client!.AccountId,
                machineId,
                sessionId,
                browserSessionId,
                tabId,
                clientId,
                viewerWsBase,
                ingestWsBase);
            if (plan.Conflict)
            {
                return Results.Json(new
                    {
                        ok = false,
                        error = "browser_stream_active_elsewhere",
                        streamId = plan.StreamId,
                        viewerAction = "continue_required"
                    }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
            }

            // The daemon receives the relay's ingest URL as relayUrl; the view URL is never sent
            // to the daemon.
            var forwardedBody = JsonSerializer.SerializeToElement(new
            {
                browserSessionId,
                tabId,
                relayUrl = plan.IngestUrl,
                clientId
            }, JsonOptions);
            var forwardedWithContext = BuildBrowserForwardBody(forwardedBody, client.AccountId, machineId, sessionId);
            var result = await controlRouter.PostJsonAsync(
                    homeDir,
                    client.AccountId,
                    machineId,
                    "/browser/streams/start",
                    sessionId,
                    forwardedWithContext,
                    60_000,
                    http.RequestAborted)
                .ConfigureAwait(false);
            // If the daemon call fails or replies without ok, the plan is stopped so the
            // reservation does not block later starts. Without an error field, a transport failure
            // with status 504 reports "daemon_loopback_http_504", while a success reply without ok
            // reports browser_stream_start_failed with 502.
            if (!result.Success || !JsonOk(result.Json))
            {
                relay.Stop(client.AccountId, plan.StreamId);
                var error = ReadOptionalString(result.Json, "error")
                    ?? (result.Success ? "browser_stream_start_failed" : $"daemon_loopback_http_{result.StatusCode}");
                return Results.Json(new { ok = false, error }, statusCode: result.Success ? StatusCodes.Status502BadGateway : result.StatusCode);
            }

            return Results.Json(new
            {
                ok = true,
                streamId = plan.StreamId,
                browserSessionId,
                tabId,
                url = plan.ViewUrl,
                expiresAt = plan.ExpiresAt
            }, JsonOptions);
        });

        // Takes over a stream that conflicted. The stream must belong to this account and match
        // machine, session, browser session and tab exactly, and the relay must actually stop it.
        // Any mismatch returns the same 404, so callers cannot tell which field was wrong.
        app.MapPost("/api/browser/streams/continue", async (HttpContext http, DeviceAuthService auth) =>
        {
            var body = await ReadJsonBodyOrEmptyAsync(http).ConfigureAwait(false)
                ?? JsonSerializer.SerializeToElement(new { }, JsonOptions);
            var (authError, client, machineId, sessionId) =
                await AuthorizeClientExecutionAsync(http, auth, "browser.view").ConfigureAwait(false);
            if (authError is not null)
            {
                return authError;
            }

            var streamId = ReadOptionalString(body, "streamId") ?? ReadOptionalString(body, "stream_id");
            var browserSessionId = ReadOptionalString(body, "browserSessionId")
                ?? ReadOptionalString(body, "browser_session_id");
            var tabId = ReadOptionalString(body, "tabId") ?? ReadOptionalString(body, "tab_id");
            if (string.IsNullOrWhiteSpace(streamId) ||
                string.IsNullOrWhiteSpace(browserSessionId) ||
                string.IsNullOrWhiteSpace(tabId))
            {
                return Results.Json(new { ok = false, error = "browser_stream_scope_required" }, statusCode: StatusCodes.Status400BadRequest);
            }
            var binding = relay.GetExecutionBinding(client!.AccountId, streamId);
            if (binding is null ||
                !string.Equals(binding.MachineId, machineId, StringComparison.Ordinal) ||
                !string.Equals(binding.SessionId, sessionId, StringComparison.Ordinal) ||
                !string.Equals(binding.BrowserSessionId, browserSessionId, StringComparison.Ordinal) ||
                !string.Equals(binding.TabId, tabId, StringComparison.Ordinal) ||
                !relay.Stop(client.AccountId, streamId))
            {
                return Results.Json(new { ok = false, error = "browser_stream_not_found" }, statusCode: StatusCodes.Status404NotFound);
            }
            // The relay side is already stopped at this point; the daemon is then told to stop
            // pushing frames, and its reply is returned as is.
            var controlRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            var forwardedBody = JsonSerializer.SerializeToElement(new
            {
                browserSessionId,
                tabId
            }, JsonOptions);
            var forwardedRequest = BuildBrowserForwardBody(forwardedBody, client.AccountId, machineId, sessionId);
            return await controlRouter.ForwardPostAsync(
                    homeDir,
                    client.AccountId,
                    machineId,
                    "/browser/streams/stop",
                    sessionId,
                    forwardedRequest,
                    60_000,
                    http.RequestAborted)
                .ConfigureAwait(false);
        });

        // Endpoint the daemon connects to in order to push frames. There is no account auth here;
        // the stream id and the token query value (an empty string when absent) are passed to the
        // relay to decide.
        app.Map(
            "/api/browser/streams/{id}/ws",
            async (HttpContext http, string id) =>
            {
                if (!http.WebSockets.IsWebSocketRequest)
                {
                    http.Response.StatusCode = StatusCodes.Status400BadRequest;
                    await http.Response.WriteAsJsonAsync(new { ok = false, error = "websocket_required" }, JsonOptions).ConfigureAwait(false);
                    return;
                }
                // The socket is disposed when RunIngestAsync returns, so the relay must finish
                // with it before completing.
                using var socket = await http.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
                await relay.RunIngestAsync(
                        id,
                        http.Request.Query["token"].ToString(),
                        socket,
                        http.RequestAborted)
                    .ConfigureAwait(false);
            });

        // Viewer endpoint, following the same pattern as ingest: plain HTTP gets 400
        // websocket_required, and otherwise the accepted socket and token go to RunViewerAsync.
        app.Map(
            "/api/browser/streams/{id}/view",
            async (HttpContext http, string id) =>
            {
                if (!http.WebSockets.IsWebSocketRequest)
                {
                    http.Response.StatusCode = StatusCodes.Status400BadRequest;
                    await http.Response.WriteAsJsonAsync(new { ok = false, error = "websocket_required" }, JsonOptions).ConfigureAwait(false);
                    return;
                }
                using var socket = await http.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
                await relay.RunViewerAsync(
                        id,
                        http.Request.Query["token"].ToString(),
                        socket,
                        http.RequestAborted)
                    .ConfigureAwait(false);
            });
    }
}
