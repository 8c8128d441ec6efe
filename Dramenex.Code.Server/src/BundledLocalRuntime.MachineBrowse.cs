/*
 * HTTP handlers that let a signed-in client browse and change a machine's filesystem through that
 * machine's daemon. Every handler first authorizes the client for execution and then checks the
 * machine control route, in that order, because the route check needs the client's AccountId. Each
 * handler obtains an execution grant from executionAuthorizer for "files.read" or "files.write" on
 * the requested paths. The daemon RPC then runs in the grant's environment, scoped to the grant's
 * single allowed root, and it gets the resolved paths the authorizer returns instead of the raw
 * input. Grant denials go through ExecutionGrantDenied, and some I/O failures become fixed JSON
 * error codes.
 */
using Dramenex.Auth;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial class BundledLocalDataStoreHolder
    {
        /// <summary>
        /// Lists the roots the daemon reports for the machine's host environment. The daemon is
        /// called with the host's PersistentRoot, or "/" when that is null. Only afterwards does
        /// each returned root get its own browse context and a "files.read" grant. The grant result
        /// is discarded, so one denied root throws ExecutionGrantException and the whole listing is
        /// denied. An empty roots array returns ok with no roots. If there is not exactly one
        /// environment of kind "host", Single throws InvalidOperationException, which neither catch
        /// handles.
        /// </summary>
        internal async Task<IResult> MachineListBrowseRootsImpl(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId)
        {
            // A non-null failure is the ready-made HTTP response, and client is only used once it
            // is null.
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null)
                return failure;
            // The null-forgiving homeDir assumes the holder was initialized before requests
            // arrive. The check runs before any environment or daemon work, so an unroutable
            // machine fails without touching the stores.
            var machineAccessFailure = await EnsureMachineControlRouteAsync(http, auth, homeDir!, client.AccountId, machineId).ConfigureAwait(false);
            if (machineAccessFailure is not null)
                return machineAccessFailure;
            // The router comes from the request's service provider rather than a parameter, so it
            // is resolved once per request before the try block.
            var daemonRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();

            try
            {
                var environments = await environmentStore!.ListForMachineAsync(client.AccountId, machineId, http.RequestAborted).ConfigureAwait(false);
                var hostEnvironment = environments.Single(environment => environment.Kind == "host");
                // "filesystem.roots" takes an empty payload. The root argument here is the host
                // environment's persistent root, not a grant root, because no grant exists yet at
                // this point.
                var rootsResult = await InvokeDaemonMachineRpcAsync(daemonRouter, homeDir!, client.AccountId, machineId, hostEnvironment.Id, hostEnvironment.PersistentRoot ?? "/", "filesystem.roots", new { }, http.RequestAborted).ConfigureAwait(false);
                // A failed daemon call is returned as-is through DaemonMachineRpcFailure, before
                // any roots are parsed or authorized.
                if (!DaemonMachineRpcSucceeded(rootsResult))
                    return DaemonMachineRpcFailure(rootsResult);
                var roots = ParseMachineBrowseRoots(rootsResult.Json);
                foreach (var root in roots)
                {
                    // The browse context is keyed by account, machine, host environment and path.
                    // Its SessionId is what the per-root grant is attached to, so each root is
                    // authorized under its own context.
                    var browseContext = store!.EnsureMachineBrowseContext(client.AccountId, machineId, hostEnvironment.Id, root.Path);
                    await executionAuthorizer.AuthorizeAsync(client, machineId, browseContext.SessionId, "files.read", [root.Path], http.RequestAborted).ConfigureAwait(false);
                }
                return Results.Json(new { ok = true, roots = roots }, JsonOptions);
            }
            catch (ExecutionGrantException ex)
            {
                return ExecutionGrantDenied(ex);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // I/O, access and security exceptions from any step in the try become 503, which
                // the client sees as temporarily unavailable. The other browse handlers map I/O
                // errors to 403 instead.
                return Results.Json(new { ok = false, error = "browse_roots_unavailable", message = "The machine's filesystem roots are unavailable." }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        }

        /// <summary>
        /// Lists subdirectories of one path in the host environment. The browse context is keyed by
        /// the requested path itself, and its session carries the "files.read" grant. The response
        /// echoes the resolved path rather than body.Path, so a client can see how its input was
        /// normalized. The environment lookup and the context creation sit outside the try, so
        /// their exceptions are not mapped to the JSON errors below.
        /// </summary>
        internal async Task<IResult> MachineBrowseDirectoryImpl(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, BrowseDirectoryBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null)
                return failure;
            var machineAccessFailure = await EnsureMachineControlRouteAsync(http, auth, homeDir!, client.AccountId, machineId).ConfigureAwait(false);
            if (machineAccessFailure is not null)
                return machineAccessFailure;
            var daemonRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            // A null, empty or whitespace-only path is rejected with 400 before any store lookup
            // or daemon call.
            if (string.IsNullOrWhiteSpace(body.Path))
                return Results.Json(new { ok = false, error = "path_required" }, statusCode: StatusCodes.Status400BadRequest);

            var environments = await environmentStore!.ListForMachineAsync(client.AccountId, machineId, http.RequestAborted).ConfigureAwait(false);
            var hostEnvironmentId = environments.Single(environment => environment.Kind == "host").Id;
            var browseContext = store!.EnsureMachineBrowseContext(client.AccountId, machineId, hostEnvironmentId, body.Path);
            try
            {
                var authorization = await executionAuthorizer.AuthorizeAsync(client, machineId, browseContext.SessionId, "files.read", [body.Path], http.RequestAborted).ConfigureAwait(false);
                // Only one path was requested, so index 0 is the resolved form of body.Path.
                var resolved = authorization.ResolvedPaths[0];
                // The grant decides both the execution environment and the root the daemon is
                // scoped to. AllowedRoots.Single throws unless the grant holds exactly one root.
                var directoryResult = await InvokeDaemonMachineRpcAsync(daemonRouter, homeDir!, client.AccountId, machineId, authorization.Grant.ExecutionEnvironmentId, authorization.Grant.AllowedRoots.Single(), "listDirectory", new { path = resolved }, http.RequestAborted).ConfigureAwait(false);
                if (!DaemonMachineRpcSucceeded(directoryResult))
                    return DaemonMachineRpcFailure(directoryResult);
                var directories = ParseMachineBrowseDirectories(directoryResult.Json);
                // "directories" is what the parser extracted from the daemon's JSON, sent under
                // the resolved path.
                return Results.Json(new { ok = true, path = resolved, directories }, JsonOptions);
            }
            catch (ExecutionGrantException ex)
            {
                return ExecutionGrantDenied(ex);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Results.Json(new { ok = false, error = "directory_unavailable", message = "This folder cannot be opened." }, statusCode: StatusCodes.Status403Forbidden);
            }
        }

        /// <summary>
        /// Creates one named folder under ParentPath. When the body names a session, that session
        /// must exist for this account and is used directly. When it does not, the host
        /// environment's browse context for ParentPath supplies the session, but only after a
        /// writer lease is taken on its project. The name is trimmed before it is sent. The
        /// response returns the path the daemon reports, not one built here.
        /// </summary>
        internal async Task<IResult> MachineCreateDirectoryImpl(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, CreateDirectoryBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null)
                return failure;
            var machineAccessFailure = await EnsureMachineControlRouteAsync(http, auth, homeDir!, client.AccountId, machineId).ConfigureAwait(false);
            if (machineAccessFailure is not null)
                return machineAccessFailure;
            var daemonRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            // The parent path and the name are both checked before any store access. A name that
            // fails IsSafeDirectoryName gets the same error code as a missing parent.
            if (string.IsNullOrWhiteSpace(body.ParentPath) || !IsSafeDirectoryName(body.Name))
                return Results.Json(new { ok = false, error = "invalid_directory_name" }, statusCode: StatusCodes.Status400BadRequest);
            // A supplied session that is unknown for this account returns 404. This check runs
            // before the lease branch, so a bad SessionId never takes a lease.
            if (!string.IsNullOrWhiteSpace(body.SessionId) && store!.FindSession(client.AccountId, body.SessionId) is null)
                return Results.Json(new { ok = false, error = "execution_target_not_found" }, statusCode: StatusCodes.Status404NotFound);

            if (string.IsNullOrWhiteSpace(body.SessionId))
            {
                var environments = await environmentStore!.ListForMachineAsync(client.AccountId, machineId, http.RequestAborted).ConfigureAwait(false);
                var hostEnvironmentId = environments.Single(environment => environment.Kind == "host").Id;
                var browseContext = store!.EnsureMachineBrowseContext(client.AccountId, machineId, hostEnvironmentId, body.ParentPath);

                // The lease covers the browse context's project in the host environment for
                // WriterLeaseDurationMs, and both out values are discarded. If another writer
                // holds it, the request fails with 409 and no RPC is sent.
                if (!coordinationStore!.TryAcquireWriterLease(client.AccountId, browseContext.ProjectId, hostEnvironmentId, false, WriterLeaseDurationMs, out _, out _))
                    return Results.Json(new { error = "machine_browse_busy" }, statusCode: StatusCodes.Status409Conflict);

                // The record is copied with the browse session filled in, so the authorization
                // below always receives a non-blank SessionId.
                body = body with { SessionId = browseContext.SessionId };
            }

            try
            {
                // The grant is checked for "files.write" on the parent only. The new name is not
                // part of the authorized paths and relies on the earlier IsSafeDirectoryName
                // check.
                var authorization = await executionAuthorizer.AuthorizeAsync(client, machineId, body.SessionId, "files.write", [body.ParentPath], http.RequestAborted).ConfigureAwait(false);
                var createResult = await InvokeDaemonMachineRpcAsync(daemonRouter, homeDir!, client.AccountId, machineId, authorization.Grant.ExecutionEnvironmentId, authorization.Grant.AllowedRoots.Single(), "createDirectory", new { parentPath = authorization.ResolvedPaths[0], name = body.Name.Trim() }, http.RequestAborted).ConfigureAwait(false);
                if (!DaemonMachineRpcSucceeded(createResult))
                    return DaemonMachineRpcFailure(createResult);
                // A successful createDirectory result is assumed to carry Json with a "path"
                // property. If it is missing, GetProperty throws KeyNotFoundException, which is
                // not caught here.
                var path = createResult.Json!.Value.GetProperty("path").GetString();
                return Results.Json(new { ok = true, path = path }, JsonOptions);
            }
            catch (ExecutionGrantException ex)
            {
                return ExecutionGrantDenied(ex);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // I/O and access errors map to 403 with a fixed message that does not include the
                // exception text.
                return Results.Json(new { ok = false, error = "directory_create_failed", message = "The folder could not be created here." }, statusCode: StatusCodes.Status403Forbidden);
            }
        }
        /// <summary>
        /// Deletes one path. Unlike the browse handlers, this one uses the caller's SessionId as
        /// given and first resolves the machine's "filesystem" execution target. That result is
        /// discarded; the call only matters for the ExecutionTargetException it may throw, which
        /// ToHttpResult turns into a response. The blank check uses the raw path, and the trimmed
        /// path is what gets authorized.
        /// </summary>
        internal async Task<IResult> MachineDeletePathImpl(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, DeletePathBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null)
                return failure;
            // The property pattern "is { }" matches only a non-null result, so this is the same
            // early return as the other handlers.
            if (await EnsureMachineControlRouteAsync(http, auth, homeDir!, client.AccountId, machineId).ConfigureAwait(false) is { } machineAccessFailure)
                return machineAccessFailure;
            if (string.IsNullOrWhiteSpace(body.Path))
                return Results.Json(new { ok = false, error = "path_required" }, statusCode: StatusCodes.Status400BadRequest);

            try
            {
                await http.RequestServices.GetRequiredService<ExecutionTargetRegistry>()
                    .ResolveAsync(client.AccountId, machineId, "filesystem", http.RequestAborted).ConfigureAwait(false);
                // "files.write" is required here even though deletion is the only effect, and the
                // daemon receives the resolved path.
                var authorization = await executionAuthorizer.AuthorizeAsync(client, machineId, body.SessionId, "files.write", [body.Path.Trim()], http.RequestAborted).ConfigureAwait(false);
                var daemonResult = await InvokeDaemonMachineRpcAsync(
                        http.RequestServices.GetRequiredService<DaemonControlRouter>(),
                        homeDir!,
                        client.AccountId,
                        machineId,
                        authorization.Grant.ExecutionEnvironmentId,
                        authorization.Grant.AllowedRoots.Single(),
                        "deletePath",
                        new Dramenex.Daemon.Sessions.DeletePathRequest(authorization.ResolvedPaths[0]),
                        http.RequestAborted)
                    .ConfigureAwait(false);
                // DaemonMachineRpcResult turns both success and failure into the response. There
                // is no I/O catch, so such exceptions propagate out of the handler.
                return DaemonMachineRpcResult(daemonResult);
            }
            catch (ExecutionTargetException ex)
            {
                return ExecutionTargetRegistry.ToHttpResult(ex);
            }
            catch (ExecutionGrantException ex)
            {
                return ExecutionGrantDenied(ex);
            }
        }
        /// <summary>
        /// Renames FromPath to ToPath. Both trimmed paths are authorized in a single "files.write"
        /// call, so both must pass under the same grant and its one allowed root. ResolvedPaths[0]
        /// and [1] are passed to the daemon as source and destination in request order.
        /// </summary>
        internal async Task<IResult> MachineRenamePathImpl(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, RenamePathBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null)
                return failure;
            if (await EnsureMachineControlRouteAsync(http, auth, homeDir!, client.AccountId, machineId).ConfigureAwait(false) is { } machineAccessFailure)
                return machineAccessFailure;
            // Either path being blank rejects the request with 400 before target resolution.
            if (string.IsNullOrWhiteSpace(body.FromPath) || string.IsNullOrWhiteSpace(body.ToPath))
                return Results.Json(new { ok = false, error = "path_required" }, statusCode: StatusCodes.Status400BadRequest);

            try
            {
                await http.RequestServices.GetRequiredService<ExecutionTargetRegistry>()
                    .ResolveAsync(client.AccountId, machineId, "filesystem", http.RequestAborted).ConfigureAwait(false);
                var authorization = await executionAuthorizer.AuthorizeAsync(client, machineId, body.SessionId, "files.write", [body.FromPath.Trim(), body.ToPath.Trim()], http.RequestAborted).ConfigureAwait(false);
                var daemonResult = await InvokeDaemonMachineRpcAsync(
                        http.RequestServices.GetRequiredService<DaemonControlRouter>(),
                        homeDir!,
                        client.AccountId,
                        machineId,
                        authorization.Grant.ExecutionEnvironmentId,
                        authorization.Grant.AllowedRoots.Single(),
                        "renamePath",
                        new Dramenex.Daemon.Sessions.RenamePathRequest(authorization.ResolvedPaths[0], authorization.ResolvedPaths[1]),
                        http.RequestAborted)
                    .ConfigureAwait(false);
                return DaemonMachineRpcResult(daemonResult);
            }
            catch (ExecutionTargetException ex)
            {
                // Target-resolution failures are mapped by the registry itself, so status codes
                // stay consistent with other callers of ExecutionTargetRegistry.
                return ExecutionTargetRegistry.ToHttpResult(ex);
            }
            catch (ExecutionGrantException ex)
            {
                return ExecutionGrantDenied(ex);
            }
        }
        /// <summary>
        /// Copies FromPath to ToPath, shaped like the rename handler. Both paths, including the
        /// source that is only read, must pass a "files.write" grant.
        /// </summary>
        internal async Task<IResult> MachineCopyPathImpl(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, CopyPathBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null)
                return failure;
            if (await EnsureMachineControlRouteAsync(http, auth, homeDir!, client.AccountId, machineId).ConfigureAwait(false) is { } machineAccessFailure)
                return machineAccessFailure;
            if (string.IsNullOrWhiteSpace(body.FromPath) || string.IsNullOrWhiteSpace(body.ToPath))
                return Results.Json(new { ok = false, error = "path_required" }, statusCode: StatusCodes.Status400BadRequest);

            try
            {
                await http.RequestServices.GetRequiredService<ExecutionTargetRegistry>()
                    .ResolveAsync(client.AccountId, machineId, "filesystem", http.RequestAborted).ConfigureAwait(false);
                // Example: FromPath " a/x " and ToPath "b/x" are authorized as "a/x" and "b/x",
                // and the daemon copies ResolvedPaths[0] to ResolvedPaths[1].
                var authorization = await executionAuthorizer.AuthorizeAsync(client, machineId, body.SessionId, "files.write", [body.FromPath.Trim(), body.ToPath.Trim()], http.RequestAborted).ConfigureAwait(false);
                var daemonResult = await InvokeDaemonMachineRpcAsync(
                        http.RequestServices.GetRequiredService<DaemonControlRouter>(),
                        homeDir!,
                        client.AccountId,
                        machineId,
                        authorization.Grant.ExecutionEnvironmentId,
                        authorization.Grant.AllowedRoots.Single(),
                        "copyPath",
                        new Dramenex.Daemon.Sessions.CopyPathRequest(authorization.ResolvedPaths[0], authorization.ResolvedPaths[1]),
                        http.RequestAborted)
                    .ConfigureAwait(false);
                return DaemonMachineRpcResult(daemonResult);
            }
            catch (ExecutionTargetException ex)
            {
                return ExecutionTargetRegistry.ToHttpResult(ex);
            }
            catch (ExecutionGrantException ex)
            {
                return ExecutionGrantDenied(ex);
            }
        }

        /// <summary>
        /// Returns the daemon's stat result for one path. It follows the delete handler's sequence
        /// but asks only for "files.read", so a read-only grant is enough.
        /// </summary>
        internal async Task<IResult> MachineStatPathImpl(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, StatPathBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure is not null)
                return failure;
            if (await EnsureMachineControlRouteAsync(http, auth, homeDir!, client.AccountId, machineId).ConfigureAwait(false) is { } machineAccessFailure)
                return machineAccessFailure;
            if (string.IsNullOrWhiteSpace(body.Path))
                return Results.Json(new { ok = false, error = "path_required" }, statusCode: StatusCodes.Status400BadRequest);

            try
            {
                await http.RequestServices.GetRequiredService<ExecutionTargetRegistry>()
                    .ResolveAsync(client.AccountId, machineId, "filesystem", http.RequestAborted).ConfigureAwait(false);
                // Trimming before authorization means "  src " and "src" resolve to the same path.
                var authorization = await executionAuthorizer.AuthorizeAsync(client, machineId, body.SessionId, "files.read", [body.Path.Trim()], http.RequestAborted).ConfigureAwait(false);
                var daemonResult = await InvokeDaemonMachineRpcAsync(
                        http.RequestServices.GetRequiredService<DaemonControlRouter>(),
                        homeDir!,
                        client.AccountId,
                        machineId,
                        authorization.Grant.ExecutionEnvironmentId,
                        authorization.Grant.AllowedRoots.Single(),
                        "statPath",
                        new Dramenex.Daemon.Sessions.StatPathRequest(authorization.ResolvedPaths[0]),
                        http.RequestAborted)
                    .ConfigureAwait(false);
                return DaemonMachineRpcResult(daemonResult);
            }
            catch (ExecutionTargetException ex)
            {
                return ExecutionTargetRegistry.ToHttpResult(ex);
            }
            catch (ExecutionGrantException ex)
            {
                return ExecutionGrantDenied(ex);
            }
        }
    }
}
