/*
 * Chooses how a daemon control request reaches a machine: a daemon that resolves on this host is
 * called through the loopback proxy, and any other is reached through RemoteDaemonControlBroker
 * with a payload built by the same BuildPayload. Public posts first pass a guard that refuses
 * maintenance proof and acknowledgement routes with a 403. The guard also catches encoded and
 * dot-segment variants of those routes, and it runs before any network call. Those routes are
 * reachable only through PostAuthenticatedMaintenanceJsonAsync, which demands an exact path and
 * uses the broker alone. ForwardPostAsync wraps PostJsonAsync and turns its reply and two failure
 * kinds into HTTP results.
 */
namespace Dramenex.Code.Server;

using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

internal sealed class DaemonControlRouter {
    private readonly RemoteDaemonControlBroker _remote;

    public DaemonControlRouter(RemoteDaemonControlBroker remote) {
        _remote = remote;
    }

    /// <summary>
    /// A machine is reachable when it has a local endpoint under homeDir or an active remote
    /// session for the account; IsLocal checks only the first.
    /// </summary>
    public bool IsReachable(string homeDir, string accountId, string machineId) {
        return BundledLocalRuntime.TryResolveLocalDaemonEndpoint(homeDir, machineId, out _)
            || _remote.IsActive(accountId, machineId);
    }

    public bool IsLocal(string homeDir, string machineId) {
        return BundledLocalRuntime.TryResolveLocalDaemonEndpoint(homeDir, machineId, out _);
    }

    public async Task<DaemonLoopbackApiProxy.ForwardJsonResponse> PostJsonAsync(
        string homeDir,
        string accountId,
        string machineId,
        string path,
        string? sessionId,
        JsonElement? body,
        int timeoutMs,
        CancellationToken cancellationToken = default) {
        // Device maintenance belongs to the Dramenex trust domain, not the
        // ordinary Daemon control domain advertised to clients. Loopback and
        // remote callers must use the Dramenex-signed helper instead of reaching
        // it as a public Daemon route or alias.
        if (IsMaintenanceRouteOrAlias(path)) {
            // The request is refused before the endpoint is resolved, so neither the local daemon
            // nor the broker sees it.
            var error = JsonSerializer.SerializeToElement(new {
                error = "server_only_maintenance_route",
            });
            return new DaemonLoopbackApiProxy.ForwardJsonResponse(false, 403, error, "{\"error\":\"server_only_maintenance_route\"}");
        }
        // A local endpoint takes priority; the broker is asked only when none resolves for this
        // machine.
        if (BundledLocalRuntime.TryResolveLocalDaemonEndpoint(homeDir, machineId, out var endpoint)) {
            return await DaemonLoopbackApiProxy.PostJsonAsync(
                    endpoint,
                    path,
                    sessionId,
                    body,
                    timeoutMs,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // The broker gets the merged payload as a JsonElement, so session keys are added the same
        // way as on the loopback path.
        var payload = DaemonLoopbackApiProxy.BuildPayload(sessionId, body);
        var payloadElement = JsonSerializer.SerializeToElement(payload);
        var response = await _remote.InvokeAsync(
                accountId,
                machineId,
                "POST",
                path,
                payloadElement,
                timeoutMs,
                cancellationToken)
            .ConfigureAwait(false);
        return new DaemonLoopbackApiProxy.ForwardJsonResponse(
            response.Success,
            response.StatusCode,
            response.Json,
            response.Text);
    }

    internal async Task<DaemonLoopbackApiProxy.ForwardJsonResponse> PostAuthenticatedMaintenanceJsonAsync(
        string accountId,
        string machineId,
        string path,
        JsonElement? body,
        int timeoutMs,
        CancellationToken cancellationToken = default) {
        // A blank account or machine id, or any path outside the exact allow list, throws instead
        // of returning an error response.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        if (!IsAuthenticatedMaintenancePath(path)) {
            throw new ArgumentException("maintenance_route_not_allowed", nameof(path));
        }
        // A maintenance proof or acknowledgement binds the operation rather
        // than the public session selectors. Pass no session id so the
        // selectors stay available on the wire body as sent.
        var payload = DaemonLoopbackApiProxy.BuildPayload(null, body);
        var payloadElement = JsonSerializer.SerializeToElement(payload);
        // No local endpoint lookup is made here, so maintenance calls travel only through the
        // broker.
        var response = await _remote.InvokeAsync(
                accountId,
                machineId,
                "POST",
                path,
                payloadElement,
                timeoutMs,
                cancellationToken)
            .ConfigureAwait(false);
        return new DaemonLoopbackApiProxy.ForwardJsonResponse(
            response.Success,
            response.StatusCode,
            response.Json,
            response.Text);
    }

    /// <summary>
    /// Exact, case-sensitive comparison against five routes; a trailing slash or a query string
    /// makes the path fail to match.
    /// </summary>
    internal static bool IsAuthenticatedMaintenancePath(string path) {
        // The canonical proof/acknowledgement endpoints must name their exact
        // route. Never canonicalize or match an alias here.
        return string.Equals(path, "/_control/native-process-termination/proof", StringComparison.Ordinal)
            || string.Equals(path, "/_control/native-live-scope/proof", StringComparison.Ordinal)
            || string.Equals(path, "/_control/native-process-termination/acknowledgement", StringComparison.Ordinal)
            || string.Equals(path, "/_control/native-at-start-cleanup/proof", StringComparison.Ordinal)
            || string.Equals(path, "/_control/native-at-start-cleanup/acknowledgement", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns true when the path, with its query or fragment removed, backslashes turned into
    /// slashes, empty and "." segments dropped and ".." resolved, equals a maintenance route at any
    /// of up to five percent-decoding stages.
    /// </summary>
    internal static bool IsMaintenanceRouteOrAlias(string path) {
        if (string.IsNullOrWhiteSpace(path)) {
            return false;
        }

        // No public Daemon family may alias maintenance into a protected route.
        // Decode before comparison, bounded to a few passes, so encoding the
        // same lexical path cannot restore the maintenance selector.
        var current = path;
        // "/_control/x/../native-live-scope/proof?a" normalizes to the proof route on the first
        // pass; "/_control/native-live-scope%2Fproof" is one segment at first, then decodes and
        // matches on the second pass.
        for (var attempt = 0; attempt < 5; attempt++) {
            var queryAt = current.IndexOfAny(['?', '#']);
            var lexicalPath = queryAt < 0 ? current : current[..queryAt];
            var segments = lexicalPath.Replace('\\', '/').Split('/');
            var normalized = new List<string>();
            foreach (var rawSegment in segments) {
                if (rawSegment.Length == 0 || rawSegment == ".") {
                    continue;
                }
                if (rawSegment == "..") {
                    // A ".." at the root is ignored rather than climbing above it.
                    if (normalized.Count > 0) {
                        normalized.RemoveAt(normalized.Count - 1);
                    }
                    continue;
                }
                normalized.Add(rawSegment);
            }
            var normalizedPath = "/" + string.Join('/', normalized);
            if (IsAuthenticatedMaintenancePath(normalizedPath)) {
                return true;
            }

            // The whole string is decoded, query included, so an encoded "?" becomes a real
            // separator on the next pass.
            var unescaped = Uri.UnescapeDataString(current);
            // When decoding changes nothing, every later pass would see the same string, so the
            // loop stops early.
            if (string.Equals(unescaped, current, StringComparison.Ordinal)) {
                break;
            }
            current = unescaped;
        }

        return false;
    }

    /// <summary>
    /// A parsed JSON reply keeps the daemon's status, a blank body becomes a success flag with that
    /// status, and any other text is passed on as application/json.
    /// </summary>
    public async Task<IResult> ForwardPostAsync(
        string homeDir,
        string accountId,
        string machineId,
        string path,
        string? sessionId,
        JsonElement? body,
        int timeoutMs,
        CancellationToken cancellationToken = default) {
        DaemonLoopbackApiProxy.ForwardJsonResponse response;
        try {
            response = await PostJsonAsync(
                    homeDir,
                    accountId,
                    machineId,
                    path,
                    sessionId,
                    body,
                    timeoutMs,
                    cancellationToken)
                .ConfigureAwait(false);
        } catch (InvalidOperationException invalid) when (invalid.Message == "daemon_unreachable") {
            // Only an InvalidOperationException with exactly this message maps to 503; any other
            // exception propagates to the caller.
            return Results.Json(new { error = "daemon_unreachable" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        } catch (TimeoutException) {
            // A cancellation from the loopback timeout token is not a TimeoutException, so it is
            // not caught here.
            return Results.Json(new { error = "daemon_request_timed_out" }, statusCode: StatusCodes.Status504GatewayTimeout);
        }
        if (response.Json is { } json) {
            return Results.Json(json, statusCode: response.StatusCode);
        }
        if (string.IsNullOrWhiteSpace(response.Text)) {
            return Results.Json(new { success = response.Success }, statusCode: response.StatusCode);
        }
        return Results.Text(response.Text, "application/json", statusCode: response.StatusCode);
    }
}
