/*
 * Forwards git diff, ripgrep and pseudo-terminal (PTY) requests from an authenticated client to
 * the daemon on a target machine. Every handler runs in the same order: authorize the client,
 * return any result that EnsureMachineControlRouteAsync produces, obtain an execution grant for a
 * capability over a working directory, then call InvokeDaemonMachineRpcAsync with the grant's
 * environment id and its single allowed root. The PTY handlers share PtySessions, keyed by
 * (account id, pty id). Start adds an entry after a successful daemon reply, while write, resize,
 * kill and input-ticket look that entry up and check who owns it, and kill removes it.
 * PtyInputTickets holds short-lived random tickets bound to a session.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Daemon.Sessions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial class MachineRouteHandlers
    {
        /// <summary>
        /// Always answers with a JSON object of success, diff and error. Status 400 covers a
        /// missing path or a path rejected against the workspace, 502 or the daemon's own status
        /// covers daemon failures, and 503 covers unexpected exceptions.
        /// </summary>
        internal async Task<IResult> HandleGitDiffAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, GitDiffBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null) return failure;
            var routedResult = await EnsureMachineControlRouteAsync(http, auth, homeDir, client!.AccountId, machineId).ConfigureAwait(false);
            if (routedResult is not null) return routedResult;
            var requestedPath = body.Path;
            // IsNullOrEmpty is used here, so a path of only spaces passes this check and is left
            // to TryResolveGitDiffTarget.
            if (string.IsNullOrEmpty(requestedPath)) return Results.Json(new { success = false, diff = (string?)null, error = "path_required" }, GitDiffJsonOptions, statusCode: 400);
            // A missing or blank cwd becomes "."; any other value is trimmed, so "  src " is sent
            // to the authorizer as "src".
            var workspaceRoot = string.IsNullOrWhiteSpace(body.Cwd) ? "." : body.Cwd.Trim();
            try
            {
                // Only one path is passed, so ResolvedPaths[0] is its resolved form. A denial
                // arrives as ExecutionGrantException. If the grant does not hold exactly one
                // allowed root, Single() throws, and the general catch below turns that into a
                // 503.
                var authorization = await executionAuthorizer.AuthorizeAsync(client!, machineId, body.SessionId, "files.read", new[] { workspaceRoot }, http.RequestAborted).ConfigureAwait(false);
                var root = authorization.ResolvedPaths[0];
                var allowedRoot = authorization.Grant.AllowedRoots.Single();
                // This check runs before any daemon call, so a rejected path never reaches the
                // machine. The resolved target and the resolved root are both sent in the request.
                if (!TryResolveGitDiffTarget(root, allowedRoot, requestedPath, out var resolved)) return Results.Json(new { success = false, diff = (string?)null, error = "path_outside_workspace" }, GitDiffJsonOptions, statusCode: 400);
                var router = http.RequestServices.GetRequiredService<DaemonControlRouter>();
                var nodeResult = await InvokeDaemonMachineRpcAsync(router, homeDir, client!.AccountId, machineId, authorization.Grant.ExecutionEnvironmentId, authorization.Grant.AllowedRoots.Single(), "git.diff", new GitDiffRequest(resolved, root), http.RequestAborted).ConfigureAwait(false);
                // The error text is chosen in order. First comes a string "error" property from
                // the daemon's JSON object; next, for a failed call, "daemon_loopback_http_" plus
                // the status, so 500 gives daemon_loopback_http_500; last, for a successful call
                // with no JSON, daemon_machine_rpc_empty_response. The status is 502 in that last
                // case and the daemon's status otherwise.
                if (!nodeResult.Success || nodeResult.Json is not { } successJson) return Results.Json(new { success = false, diff = (string?)null, error = nodeResult.Json is { ValueKind: JsonValueKind.Object } failing && failing.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String ? error.GetString() : !nodeResult.Success ? $"daemon_loopback_http_{nodeResult.StatusCode}" : "daemon_machine_rpc_empty_response" }, GitDiffJsonOptions, statusCode: nodeResult.Success ? 502 : nodeResult.StatusCode);
                var success = JsonSerializer.Deserialize<GitDiffResponse>(successJson, JsonOptions);
                // If the JSON deserializes to null, the reply is success false with null diff and
                // error. This reply uses the default status 200 even when the daemon reports
                // success false.
                return Results.Json(new { success = success?.Success ?? false, diff = success?.Diff, error = success?.Error }, GitDiffJsonOptions);
            }
            catch (ExecutionGrantException grantDenied)
            {
                return ExecutionGrantDenied(grantDenied);
            }
            catch (Exception ex)
            {
                // Any other exception, including one from Single() or from deserialization, is
                // reported as 503 with the exception message.
                return Results.Json(new { success = false, diff = (string?)null, error = ex.Message }, GitDiffJsonOptions, statusCode: 503);
            }
        }
        /// <summary>
        /// Passes the client's ripgrep argument list unchanged, together with the grant-resolved
        /// cwd, to the daemon's "ripgrep" method.
        /// </summary>
        internal async Task<IResult> HandleRipgrepAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, RipgrepBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null) return failure;
            var routedResult = await EnsureMachineControlRouteAsync(http, auth, homeDir, client!.AccountId, machineId).ConfigureAwait(false);
            if (routedResult is not null) return routedResult;
            var router = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            // Null args are treated as an empty list, so both null and [] end with args_required.
            // This check runs after routing but before any grant lookup.
            var args = body.Args ?? Array.Empty<string>();
            if (args.Count == 0) return Results.Json(new { success = false, error = "args_required" }, statusCode: 400);
            try
            {
                var authorization = await executionAuthorizer.AuthorizeAsync(client!, machineId, body.SessionId, "files.read", new[] { string.IsNullOrWhiteSpace(body.Cwd) ? "." : body.Cwd.Trim() }, http.RequestAborted).ConfigureAwait(false);
                var cwd = authorization.ResolvedPaths[0];
                var nodeResult = await InvokeDaemonMachineRpcAsync(router, homeDir, client!.AccountId, machineId, authorization.Grant.ExecutionEnvironmentId, authorization.Grant.AllowedRoots.Single(), "ripgrep", new RipgrepRequest(args, cwd), http.RequestAborted).ConfigureAwait(false);
                // The daemon result, whether success or failure, is turned into the HTTP reply by
                // DaemonMachineRpcResult.
                return DaemonMachineRpcResult(nodeResult);
            }
            catch (ExecutionGrantException grantDenied)
            {
                return ExecutionGrantDenied(grantDenied);
            }
            catch (Exception ex)
            {
                return Results.Json(new { success = false, error = ex.Message }, statusCode: 503);
            }
        }
        /// <summary>
        /// Starts a PTY on the machine and records it in PtySessions, so that later write, resize,
        /// kill and ticket calls can find it.
        /// </summary>
        internal async Task<IResult> HandlePtyStartAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, PtyStartBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null) return failure;
            var routedResult = await EnsureMachineControlRouteAsync(http, auth, homeDir, client!.AccountId, machineId).ConfigureAwait(false);
            if (routedResult is not null) return routedResult;
            var router = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            try
            {
                // The writer lease for the session is checked before the grant, so a caller
                // without the lease gets the lease failure and no grant lookup happens.
                var leaseFailure = EnsureSessionWriterLease(store, coordinationStore, client!.AccountId, body.SessionId);
                if (leaseFailure is not null) return leaseFailure;
                var authorization = await executionAuthorizer.AuthorizeAsync(client!, machineId, body.SessionId, "terminal.use", new[] { string.IsNullOrWhiteSpace(body.Cwd) ? "." : body.Cwd.Trim() }, http.RequestAborted).ConfigureAwait(false);
                var cwd = authorization.ResolvedPaths[0];
                var nodeResult = await InvokeDaemonMachineRpcAsync(router, homeDir, client!.AccountId, machineId, authorization.Grant.ExecutionEnvironmentId, authorization.Grant.AllowedRoots.Single(), "pty.start", new PtyStartRequest(cwd, body.Shell, body.Cols, body.Rows, body.SessionId, body.WorkspaceId, machineId, body.WindowId), http.RequestAborted).ConfigureAwait(false);
                if (!nodeResult.Success || nodeResult.Json is not { } successJson) return DaemonMachineRpcFailure(nodeResult);
                var success = JsonSerializer.Deserialize<PtyStartResponse>(successJson, JsonOptions);
                // A reply that reports failure or has no PtyId is still passed through unchanged,
                // but nothing is recorded. Later calls for that pty therefore get pty_not_found.
                if (success is null || !success.Success || string.IsNullOrWhiteSpace(success.PtyId)) return Results.Json(successJson, JsonOptions);
                // Each stored value prefers the daemon's reply and falls back to the request. The
                // shell falls back to body.Shell, then "default". Cols fall back to body.Cols or
                // 80, clamped to 1..500, so 1000 becomes 500. Rows fall back to body.Rows or 24,
                // clamped to 1..200. The grant's environment id and root are stored so that later
                // calls reuse them. An existing entry with the same key is overwritten.
                PtySessions[(client!.AccountId, success.PtyId)] = new ActiveDaemonPtySession(client!.AccountId, success.PtyId, authorization.Grant.ExecutionEnvironmentId, authorization.Grant.AllowedRoots.Single(), success.Cwd ?? cwd, success.Shell ?? body.Shell ?? "default", success.Cols ?? Math.Clamp(body.Cols ?? 80, 1, 500), success.Rows ?? Math.Clamp(body.Rows ?? 24, 1, 200), machineId, body.SessionId, body.WorkspaceId, body.WindowId);
                return Results.Json(successJson, JsonOptions);
            }
            catch (ExecutionGrantException grantDenied)
            {
                return ExecutionGrantDenied(grantDenied);
            }
            catch (Exception ex)
            {
                return Results.Json(new { success = false, error = ex.Message }, statusCode: 503);
            }
        }
        /// <summary>
        /// Only ExecutionGrantException is turned into a response inside this handler. Any other
        /// exception propagates to the caller.
        /// </summary>
        internal async Task<IResult> HandlePtyWriteAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, PtyWriteBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null) return failure;
            var routedResult = await EnsureMachineControlRouteAsync(http, auth, homeDir, client!.AccountId, machineId).ConfigureAwait(false);
            if (routedResult is not null) return routedResult;
            var router = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            // Null data is rejected, but an empty string is accepted and forwarded.
            if (string.IsNullOrWhiteSpace(body.PtyId) || body.Data is null) return Results.Json(new { success = false, error = "pty_id_and_data_required" }, statusCode: 400);
            // The key includes the caller's account id, so another account's pty id is never
            // found. IsOwnedBy also checks the machine, so a pty reached through a different
            // machine route gets a 404 as well.
            if (!PtySessions.TryGetValue((client!.AccountId, body.PtyId), out var session) || !session.IsOwnedBy(client.AccountId, machineId)) return Results.Json(new { success = false, error = "pty_not_found" }, statusCode: 404);
            try
            {
                var leaseFailure = EnsureSessionWriterLease(store, coordinationStore, client.AccountId, session.SessionId);
                if (leaseFailure is not null) return leaseFailure;
                // The grant is checked again on every write, against the cwd stored when the PTY
                // started rather than anything in the request.
                var authorization = await executionAuthorizer.AuthorizeAsync(client, machineId, session.SessionId, "terminal.use", new[] { session.Cwd }, http.RequestAborted).ConfigureAwait(false);
                // The fresh grant is compared with the stored session before the daemon is
                // contacted.
                EnsurePtyAuthorizationMatches(session, authorization);
                // The environment id and workspace root come from the stored session, not from the
                // new grant.
                var nodeResult = await InvokeDaemonMachineRpcAsync(router, homeDir, client.AccountId, machineId, session.ExecutionEnvironmentId, session.WorkspaceRoot, "pty.write", new PtyWriteRequest(body.PtyId, body.Data), http.RequestAborted).ConfigureAwait(false);
                return DaemonMachineRpcResult(nodeResult);
            }
            catch (ExecutionGrantException grantDenied)
            {
                return ExecutionGrantDenied(grantDenied);
            }
        }
        /// <summary>
        /// Issues a 30-second ticket tied to the client, the machine and the stored PTY session.
        /// The ticket is only created here; nothing in this handler consumes it.
        /// </summary>
        internal async Task<IResult> HandlePtyInputTicketAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, PtyInputTicketBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null) return failure;
            var routedResult = await EnsureMachineControlRouteAsync(http, auth, homeDir, client!.AccountId, machineId).ConfigureAwait(false);
            if (routedResult is not null) return routedResult;
            // Unlike the other PTY handlers, a missing pty id gets the same 404 pty_not_found as
            // an unknown or foreign pty.
            if (string.IsNullOrWhiteSpace(body.PtyId) || !PtySessions.TryGetValue((client!.AccountId, body.PtyId), out var session) || !session.IsOwnedBy(client.AccountId, machineId)) return Results.NotFound(new { error = "pty_not_found" });
            try
            {
                var leaseFailure = EnsureSessionWriterLease(store, coordinationStore, client.AccountId, session.SessionId);
                if (leaseFailure is not null) return leaseFailure;
                var authorization = await executionAuthorizer.AuthorizeAsync(client, machineId, session.SessionId, "terminal.use", new[] { session.Cwd }, http.RequestAborted).ConfigureAwait(false);
                EnsurePtyAuthorizationMatches(session, authorization);
                // Tickets whose ExpiresAt is at or before now are removed before a new one is
                // added. The map is swept only when a ticket is issued.
                foreach (var entry in PtyInputTickets) if (entry.Value.ExpiresAt <= DateTimeOffset.UtcNow) PtyInputTickets.TryRemove(entry.Key, out _);
                // 32 random bytes give a 64-character uppercase hexadecimal ticket, which also
                // serves as the map key.
                var value = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                var expiresAt = DateTimeOffset.UtcNow.AddSeconds(30);
                PtyInputTickets[value] = new PendingPtyInputTicket(client, machineId, session, expiresAt);
                // expiresAt is returned as Unix time in milliseconds, matching the 30 seconds set
                // above.
                return Results.Json(new { ticket = value, expiresAt = expiresAt.ToUnixTimeMilliseconds() });
            }
            catch (ExecutionGrantException grantDenied)
            {
                return ExecutionGrantDenied(grantDenied);
            }
        }
        /// <summary>
        /// Resizes a recorded PTY. The new size is stored on the session before the daemon is asked
        /// to apply it.
        /// </summary>
        internal async Task<IResult> HandlePtyResizeAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, PtyResizeBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null) return failure;
            var routedResult = await EnsureMachineControlRouteAsync(http, auth, homeDir, client!.AccountId, machineId).ConfigureAwait(false);
            if (routedResult is not null) return routedResult;
            var router = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            if (string.IsNullOrWhiteSpace(body.PtyId)) return Results.Json(new { success = false, error = "pty_id_required" }, statusCode: 400);
            if (!PtySessions.TryGetValue((client!.AccountId, body.PtyId), out var session) || !session.IsOwnedBy(client.AccountId, machineId)) return Results.Json(new { success = false, error = "pty_not_found" }, statusCode: 404);
            try
            {
                var leaseFailure = EnsureSessionWriterLease(store, coordinationStore, client.AccountId, session.SessionId);
                if (leaseFailure is not null) return leaseFailure;
                var authorization = await executionAuthorizer.AuthorizeAsync(client, machineId, session.SessionId, "terminal.use", new[] { session.Cwd }, http.RequestAborted).ConfigureAwait(false);
                EnsurePtyAuthorizationMatches(session, authorization);
                // The size is clamped the same way as at start, and missing values reset to the
                // defaults: a body with only Rows 300 gives 80 cols by 200 rows. The session keeps
                // the new size even if the daemon call below fails.
                session.Cols = Math.Clamp(body.Cols ?? 80, 1, 500);
                session.Rows = Math.Clamp(body.Rows ?? 24, 1, 200);
                var nodeResult = await InvokeDaemonMachineRpcAsync(router, homeDir, client.AccountId, machineId, session.ExecutionEnvironmentId, session.WorkspaceRoot, "pty.resize", new PtyResizeRequest(body.PtyId, session.Cols, session.Rows), http.RequestAborted).ConfigureAwait(false);
                return DaemonMachineRpcResult(nodeResult);
            }
            catch (ExecutionGrantException grantDenied)
            {
                return ExecutionGrantDenied(grantDenied);
            }
        }
        /// <summary>
        /// Sends a kill with the client's signal, passed unchanged, and forgets the PTY only after
        /// the daemon confirms it.
        /// </summary>
        internal async Task<IResult> HandlePtyKillAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, PtyKillBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null) return failure;
            var routedResult = await EnsureMachineControlRouteAsync(http, auth, homeDir, client!.AccountId, machineId).ConfigureAwait(false);
            if (routedResult is not null) return routedResult;
            var router = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            if (string.IsNullOrWhiteSpace(body.PtyId)) return Results.Json(new { success = false, error = "pty_id_required" }, statusCode: 400);
            var ptyKey = (client!.AccountId, body.PtyId);
            if (!PtySessions.TryGetValue(ptyKey, out var session) || !session.IsOwnedBy(client.AccountId, machineId)) return Results.Json(new { success = false, error = "pty_not_found" }, statusCode: 404);
            try
            {
                var leaseFailure = EnsureSessionWriterLease(store, coordinationStore, client.AccountId, session.SessionId);
                if (leaseFailure is not null) return leaseFailure;
                var authorization = await executionAuthorizer.AuthorizeAsync(client, machineId, session.SessionId, "terminal.use", new[] { session.Cwd }, http.RequestAborted).ConfigureAwait(false);
                EnsurePtyAuthorizationMatches(session, authorization);
                var nodeResult = await InvokeDaemonMachineRpcAsync(router, homeDir, client.AccountId, machineId, session.ExecutionEnvironmentId, session.WorkspaceRoot, "pty.kill", new PtyKillRequest(body.PtyId, body.Signal), http.RequestAborted).ConfigureAwait(false);
                // If the kill fails, the entry stays in PtySessions, so the same pty id can still
                // be found and killed again.
                if (DaemonMachineRpcSucceeded(nodeResult)) PtySessions.TryRemove(ptyKey, out _);
                return DaemonMachineRpcResult(nodeResult);
            }
            catch (ExecutionGrantException grantDenied)
            {
                return ExecutionGrantDenied(grantDenied);
            }
        }
    }
}
