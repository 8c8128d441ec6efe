using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Daemon.Sessions;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial class MachineRouteHandlers
    {
        /// <summary>
        /// Terminates or signals PTYs, proxied to the owning daemon, which matches by identity (the
        /// handler of BundledLocalRuntime.RuntimeMachineRoutes's other-version /api/runtime-machine/local/pty/cleanup,
        /// for POST /v1/machines/{machineId}/pty-cleanup).
        /// </summary>
        internal async Task<IResult> HandlePtyCleanupAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, PtyCleanupBody body)
        {
            var (authDenied, client) = AuthorizeClientExecution(http, auth, policy);
            if (authDenied is not null)
            {
                return authDenied;
            }

            var routeDenied = await EnsureMachineControlRouteAsync(http, auth, homeDir, client.AccountId, machineId).ConfigureAwait(false);
            if (routeDenied is not null)
            {
                return routeDenied;
            }
            var daemonRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();

            // A body with no selector is rejected with 400 before any session is read or
            // forwarded.
            if (!body.HasSelector)
            {
                return Results.Json(new { cleaned = false, count = false, error = "cleanup_selector_required" }, statusCode: StatusCodes.Status400BadRequest);
            }

            // Only PTYs owned by this account on this machine are considered, and the array
            // snapshot keeps later map removals from changing what is iterated.
            var cleanupSessions = PtySessions.Values
                .Where(session => session.IsOwnedBy(client.AccountId, machineId) && body.Matches(session))
                .ToArray();
            // Collects ids the daemons report as cleaned. The local map is changed only after
            // every group succeeds, so any early return leaves it untouched.
            var cleanedPtyIds = new List<string>();
            try
            {
                // One lease check, one authorization and one daemon call per (environment,
                // workspace root, session). Three PTYs in one session and workspace mean a single
                // RPC.
                foreach (var group in cleanupSessions.GroupBy(session => (session.ExecutionEnvironmentId, session.WorkspaceRoot, session.SessionId)))
                {
                    // The caller must hold the session's writer lease. The first group that fails
                    // ends the whole request, even if earlier groups were already forwarded.
                    var cleanupLeaseDenied = EnsureSessionWriterLease(store, coordinationStore, client.AccountId, group.Key.SessionId);
                    if (cleanupLeaseDenied is not null)
                    {
                        return cleanupLeaseDenied;
                    }

                    // The "terminal.use" grant is checked once for the working directories of
                    // every PTY in the group.
                    var authorization = await executionAuthorizer.AuthorizeAsync(
                        client,
                        machineId,
                        group.Key.SessionId,
                        "terminal.use",
                        group.Select(session => session.Cwd).ToArray(),
                        http.RequestAborted).ConfigureAwait(false);
                    // Each PTY is checked against the group's grant. Any ExecutionGrantException
                    // raised in this loop is turned into the grant-denied response below.
                    foreach (var session in group)
                    {
                        EnsurePtyAuthorizationMatches(session, authorization);
                    }
                    // The daemon gets the caller's own selectors plus the route machine id, not
                    // the local PTY list, and matches by identity itself.
                    var forwarded = await InvokeDaemonMachineRpcAsync(
                        daemonRouter,
                        homeDir,
                        client.AccountId,
                        machineId,
                        group.Key.ExecutionEnvironmentId,
                        group.Key.WorkspaceRoot,
                        "pty.cleanup",
                        new PtyCleanupRequest(body.PtyId, body.SessionId, body.WorkspaceId, machineId, body.WindowId, body.Signal),
                        http.RequestAborted,
                        60_000).ConfigureAwait(false);
                    if (!DaemonMachineRpcSucceeded(forwarded))
                    {
                        return DaemonMachineRpcResult(forwarded);
                    }
                    // A missing JSON payload or a null PtyIds list counts as nothing cleaned for
                    // this group.
                    var cleanup = forwarded.Json?.Deserialize<PtyCleanupResponse>(JsonOptions);
                    cleanedPtyIds.AddRange(cleanup?.PtyIds ?? []);
                }
            }
            catch (ExecutionGrantException ex)
            {
                return ExecutionGrantDenied(ex);
            }
            foreach (var ptyId in cleanedPtyIds)
            {
                // Entries are keyed by (account, ptyId), so one account can never remove another's
                // entry.
                PtySessions.TryRemove((client.AccountId, ptyId), out _);
            }

            // The count is the number of ids reported across all groups, which may include ids not
            // in the local map.
            return Results.Json(new PtyCleanupResponse(true, cleanedPtyIds.Count, cleanedPtyIds, null));
        }
    }
}
