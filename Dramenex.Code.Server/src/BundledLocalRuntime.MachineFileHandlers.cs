/*
 * Exposes HTTP handlers that let an authorized client list directories, read and write files,
 * start and stop filesystem watches, and query git status on a remote machine through its daemon.
 * Every handler runs the same chain: client execution authorization, then the machine control
 * route check, then body validation, then an execution-grant check for one path under the
 * "files.read" or "files.write" capability. The request then goes to the daemon through
 * InvokeDaemonMachineRpcAsync, using the grant's environment id and its single allowed root, and
 * the typed daemon response is reshaped into JSON. Watch and unwatch share the FileSystemWatches
 * map, keyed by account and watch id: a successful watch adds an entry, and a confirmed unwatch
 * removes it. Writes also require a session writer lease before the grant is checked.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Npgsql;
using Dramenex.CodeAgent;
using Dramenex.Cell.Db;
using Dramenex.Analytics.Db;
using Dramenex.Auth;
using Dramenex.Daemon;
using Dramenex.Daemon.Sessions;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Broker;
using Dramenex.Roaming;
using Sodium;
using ModelContextProtocol.AspNetCore.Authentication;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial class MachineRouteHandlers
    {
        /// <returns>A task that represents the asynchronous operation.</returns>
        internal async Task<IResult> HandleGetDirectoryTreeAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, GetDirectoryTreeBody body)
        {
            // AuthorizeClientExecution returns an error and a client together; the client is used
            // only after a null error, so every later step can rely on client.AccountId.
            var (error, client) = AuthorizeClientExecution(http, auth, policy);
            Microsoft.AspNetCore.Http.IResult result = error;
            if (result != null)
            {
                return result;
            }
            // The route check needs the account id from the step above, so it must come second;
            // any non-null result it produces is returned to the caller unchanged.
            IResult iResult = await EnsureMachineControlRouteAsync(http, auth, homeDir, client.AccountId, machineId).ConfigureAwait(continueOnCapturedContext: false);
            result = iResult;
            if (result != null)
            {
                return result;
            }
            // The router is resolved from the request's service provider on each call and is used
            // only for the single daemon RPC below.
            DaemonControlRouter daemonControlRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            // A null or whitespace path is rejected with 400 before any grant lookup, which also
            // guarantees that the Trim call below never sees null.
            if (string.IsNullOrWhiteSpace(body.Path))
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { success = false, error = "path_required" }, (JsonSerializerOptions?)null, null, 400);
            }
            try
            {
                // A single trimmed path is checked for the "files.read" capability within the
                // body's session, so only ResolvedPaths[0] is used; a denial surfaces as
                // ExecutionGrantException and is handled by the first catch.
                MachineOperationAuthorization scope = await executionAuthorizer.AuthorizeAsync(client, machineId, body.SessionId, "files.read", [body.Path.Trim()], http.RequestAborted).ConfigureAwait(continueOnCapturedContext: false);
                string text = scope.ResolvedPaths[0];
                // MaxDepth defaults to 2 and is clamped to 0..32, so 50 becomes 32 and -3 becomes
                // 0. AllowedRoots.Single() throws unless the grant holds exactly one root, and
                // that exception lands in the generic catch.
                DaemonLoopbackApiProxy.ForwardJsonResponse forwardJsonResponse = await InvokeDaemonMachineRpcAsync(daemonControlRouter, homeDir, client.AccountId, machineId, scope.Grant.ExecutionEnvironmentId, scope.Grant.AllowedRoots.Single(), "getDirectoryTree", new GetDirectoryTreeRequest(text, Math.Clamp(body.MaxDepth ?? 2, 0, 32)), http.RequestAborted, 60000).ConfigureAwait(continueOnCapturedContext: false);
                DaemonLoopbackApiProxy.ForwardJsonResponse forwarded = forwardJsonResponse;
                JsonElement? jsonElement;
                JsonElement jsonElement2;
                // Only a successful forward that carries a JSON body continues; anything else is
                // turned into a response by DaemonMachineRpcFailure.
                if (forwarded.Success && (jsonElement = forwarded.Json).HasValue)
                {
                    jsonElement2 = jsonElement.GetValueOrDefault();
                }
                else
                {
                    Microsoft.AspNetCore.Http.IResult obj = DaemonMachineRpcFailure(forwarded);
                    return obj;
                }
                JsonElement rpcResult = jsonElement2;
                // If the daemon returns JSON null, response is null, and the null-conditional
                // reads below then give success=false with a null tree and null error.
                GetDirectoryTreeResponse response = JsonSerializer.Deserialize<GetDirectoryTreeResponse>(rpcResult, JsonOptions);
                return Microsoft.AspNetCore.Http.Results.Json(new
                {
                    success = response?.Success ?? false, 
                    tree = response?.Tree, 
                    error = response?.Error
                }, JsonOptions);
            }
            catch (ExecutionGrantException error2)
            {
                return ExecutionGrantDenied(error2);
            }
            catch (Exception ex) when (ex is not ExecutionGrantException)
            {
                // The exception filter keeps grant denials out of this branch. No status code is
                // passed, so other failures go back with the default status, success=false and the
                // exception message.
                return Microsoft.AspNetCore.Http.Results.Json(new { success = false, error = ex.Message }, (JsonSerializerOptions?)null, null, null);
            }
        }

        /// <returns>A task that represents the asynchronous operation.</returns>
        internal async Task<IResult> HandleReadFileAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, ReadFileBody body)
        {
            // Follows the same authorization and route order as the directory tree handler; a
            // non-null result from either step ends the request.
            var (error, client) = AuthorizeClientExecution(http, auth, policy);
            Microsoft.AspNetCore.Http.IResult result = error;
            if (result != null)
            {
                return result;
            }
            result = await EnsureMachineControlRouteAsync(http, auth, homeDir, client.AccountId, machineId).ConfigureAwait(continueOnCapturedContext: false);
            if (result != null)
            {
                return result;
            }
            DaemonControlRouter daemonControlRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            // The same blank-path guard applies, returning path_required with 400.
            if (string.IsNullOrWhiteSpace(body.Path))
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { success = false, error = "path_required" }, (JsonSerializerOptions?)null, null, 400);
            }
            try
            {
                // Reads use the "files.read" capability for the trimmed path within the body's
                // session.
                MachineOperationAuthorization scope = await executionAuthorizer.AuthorizeAsync(client, machineId, body.SessionId, "files.read", [body.Path.Trim()], http.RequestAborted).ConfigureAwait(continueOnCapturedContext: false);
                // The resolved path, not the raw body path, is sent to the daemon and later passed
                // to BuildMachineFileReadResult.
                string requestedPath = scope.ResolvedPaths[0];
                DaemonLoopbackApiProxy.ForwardJsonResponse forwardJsonResponse = await InvokeDaemonMachineRpcAsync(daemonControlRouter, homeDir, client.AccountId, machineId, scope.Grant.ExecutionEnvironmentId, scope.Grant.AllowedRoots.Single(), "readFile", new ReadFileRequest(requestedPath), http.RequestAborted, 60000).ConfigureAwait(continueOnCapturedContext: false);
                DaemonLoopbackApiProxy.ForwardJsonResponse forwarded = forwardJsonResponse;
                JsonElement? jsonElement;
                JsonElement jsonElement2;
                if (forwarded.Success && (jsonElement = forwarded.Json).HasValue)
                {
                    jsonElement2 = jsonElement.GetValueOrDefault();
                }
                else
                {
                    Microsoft.AspNetCore.Http.IResult obj = DaemonMachineRpcFailure(forwarded);
                    return obj;
                }
                JsonElement rpcResult = jsonElement2;
                ReadFileResponse response = JsonSerializer.Deserialize<ReadFileResponse>(rpcResult, JsonOptions);
                // A false success flag and missing content both count as failure. The daemon's
                // error is passed through when present; otherwise file_read_failed is sent, with
                // no explicit status code.
                if (response?.Success != true || response.Content == null)
                {
                    return Microsoft.AspNetCore.Http.Results.Json(new { success = false, error = response?.Error ?? "file_read_failed" }, (JsonSerializerOptions?)null, null, null);
                }
                // The daemon sends file content as base64; the decoded bytes, the resolved path
                // and the daemon's modification time are turned into the fields returned below.
                // Malformed base64 throws FormatException, which reaches the bare catch.
                MachineFileReadResult machineFileReadResult = BuildMachineFileReadResult(requestedPath, Convert.FromBase64String(response.Content), response.ModifiedAt);
                return Microsoft.AspNetCore.Http.Results.Json(new
                {
                    success = true, 
                    content = machineFileReadResult.Content, 
                    encoding = machineFileReadResult.Encoding, 
                    isBinary = machineFileReadResult.IsBinary, 
                    size = machineFileReadResult.Size, 
                    modifiedAt = machineFileReadResult.ModifiedAt, 
                    hash = machineFileReadResult.Hash, 
                    mimeType = machineFileReadResult.MimeType, 
                    kind = machineFileReadResult.Kind
                }, JsonOptions);
            }
            catch (ExecutionGrantException error2)
            {
                return ExecutionGrantDenied(error2);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { success = false, error = "file_read_unavailable", message = "The file could not be read from this machine." }, (JsonSerializerOptions?)null, null, new int?(503));
            }
            catch
            {
                // Every other non-grant failure, including bad base64 from the daemon, becomes a
                // fixed 503 file_read_failed message.
                return Microsoft.AspNetCore.Http.Results.Json(new
                {
                    success = false, 
                    error = "file_read_failed", 
                    message = "The file could not be read."
                }, (JsonSerializerOptions?)null, null, new int?(503));
            }
        }

        /// <returns>A task that represents the asynchronous operation.</returns>
        internal async Task<IResult> HandleWriteFileAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, WriteFileBody body)
        {
            // Uses the same authorization, route and blank-path sequence as the read handlers.
            var (error, client) = AuthorizeClientExecution(http, auth, policy);
            Microsoft.AspNetCore.Http.IResult result = error;
            if (result != null)
            {
                return result;
            }
            IResult iResult = await EnsureMachineControlRouteAsync(http, auth, homeDir, client.AccountId, machineId).ConfigureAwait(continueOnCapturedContext: false);
            result = iResult;
            if (result != null)
            {
                return result;
            }
            DaemonControlRouter daemonControlRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            if (string.IsNullOrWhiteSpace(body.Path))
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { success = false, error = "path_required" }, (JsonSerializerOptions?)null, null, 400);
            }
            
            // Content is decoded before the lease or the grant is checked, so malformed input
            // fails with 400 and has no other effect.
            byte[] bytes;
            try
            {
                // Only "utf8", in any letter case, is taken as text; any other encoding value,
                // including null, means base64. Null content becomes an empty byte array. For
                // example, "UTF8" with "hi" and "base64" with "aGk=" both give the same two bytes.
                bytes = (string.Equals(body.Encoding, "utf8", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8.GetBytes(body.Content ?? string.Empty) : Convert.FromBase64String(body.Content ?? string.Empty));
            }
            catch
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { success = false, error = "invalid_content" }, (JsonSerializerOptions?)null, null, 400);
            }
            try
            {
                // The session writer lease is checked against store and coordinationStore before
                // the grant; any non-null result is returned as the response, and no RPC is sent.
                IResult iResult2 = EnsureSessionWriterLease(store, coordinationStore, client.AccountId, body.SessionId);
                if (iResult2 != null)
                {
                    return iResult2;
                }
                // Writes need the "files.write" capability instead of "files.read".
                MachineOperationAuthorization scope = await executionAuthorizer.AuthorizeAsync(client, machineId, body.SessionId, "files.write", [body.Path.Trim()], http.RequestAborted).ConfigureAwait(continueOnCapturedContext: false);
                string text = scope.ResolvedPaths[0];
                // Whatever the input encoding, the bytes are re-encoded as base64 for the daemon,
                // and ExpectedHash is forwarded as the client sent it.
                DaemonLoopbackApiProxy.ForwardJsonResponse forwardJsonResponse = await InvokeDaemonMachineRpcAsync(daemonControlRouter, homeDir, client.AccountId, machineId, scope.Grant.ExecutionEnvironmentId, scope.Grant.AllowedRoots.Single(), "writeFile", new WriteFileRequest(text, Convert.ToBase64String(bytes), body.ExpectedHash), http.RequestAborted, 60000).ConfigureAwait(continueOnCapturedContext: false);
                DaemonLoopbackApiProxy.ForwardJsonResponse forwarded = forwardJsonResponse;
                JsonElement? jsonElement;
                JsonElement jsonElement2;
                if (forwarded.Success && (jsonElement = forwarded.Json).HasValue)
                {
                    jsonElement2 = jsonElement.GetValueOrDefault();
                }
                else
                {
                    iResult2 = DaemonMachineRpcFailure(forwarded);
                    return iResult2;
                }
                JsonElement rpcResult = jsonElement2;
                // The reply reports success, hash, modification time, size and error from the
                // daemon; a null response gives success=false with null fields.
                WriteFileResponse response = JsonSerializer.Deserialize<WriteFileResponse>(rpcResult, JsonOptions);
                return Microsoft.AspNetCore.Http.Results.Json(new
                {
                    success = response?.Success ?? false, 
                    hash = response?.Hash, 
                    modifiedAt = response?.ModifiedAt, 
                    size = response?.Size, 
                    error = response?.Error
                }, JsonOptions);
            }
            catch (ExecutionGrantException error2)
            {
                return ExecutionGrantDenied(error2);
            }
            catch (Exception ex)
            {
                // Any other exception, including a failure of AllowedRoots.Single(), returns 503
                // with the exception message.
                return Microsoft.AspNetCore.Http.Results.Json(new { success = false, error = ex.Message }, (JsonSerializerOptions?)null, null, new int?(503));
            }
        }

        /// <returns>A task that represents the asynchronous operation.</returns>
        internal async Task<IResult> HandleFileWatchAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, FileWatchBody body)
        {
            // Starting a watch goes through the same client, route and blank-path checks as the
            // read and write handlers.
            var (error, client) = AuthorizeClientExecution(http, auth, policy);
            Microsoft.AspNetCore.Http.IResult result = error;
            if (result != null)
            {
                return result;
            }
            IResult iResult = await EnsureMachineControlRouteAsync(http, auth, homeDir, client.AccountId, machineId).ConfigureAwait(continueOnCapturedContext: false);
            result = iResult;
            if (result != null)
            {
                return result;
            }
            DaemonControlRouter daemonControlRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            if (string.IsNullOrWhiteSpace(body.Path))
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { success = false, error = "path_required" }, (JsonSerializerOptions?)null, null, 400);
            }
            try
            {
                // Watching uses the "files.read" capability; the resulting authorization is kept
                // whole because its grant data is stored with the watch.
                MachineOperationAuthorization authorization = await executionAuthorizer.AuthorizeAsync(client, machineId, body.SessionId, "files.read", [body.Path.Trim()], http.RequestAborted).ConfigureAwait(continueOnCapturedContext: false);
                // Recursive and MaxDepth are forwarded unchanged here; only the locally stored
                // depth below is capped.
                DaemonLoopbackApiProxy.ForwardJsonResponse forwardJsonResponse = await InvokeDaemonMachineRpcAsync(daemonControlRouter, homeDir, client.AccountId, machineId, authorization.Grant.ExecutionEnvironmentId, authorization.Grant.AllowedRoots.Single(), "fs.watch", new FileWatchRequest(authorization.ResolvedPaths[0], body.Recursive, body.MaxDepth), http.RequestAborted, 60000).ConfigureAwait(continueOnCapturedContext: false);
                DaemonLoopbackApiProxy.ForwardJsonResponse forwarded = forwardJsonResponse;
                JsonElement? jsonElement;
                JsonElement rpcResult;
                if (forwarded.Success && (jsonElement = forwarded.Json).HasValue)
                {
                    rpcResult = jsonElement.GetValueOrDefault();
                }
                else
                {
                    return DaemonMachineRpcFailure(forwarded);
                }
                FileWatchResponse response = JsonSerializer.Deserialize<FileWatchResponse>(rpcResult, JsonOptions);
                // A watch is recorded only when the daemon reports success and returns a non-blank
                // watch id; otherwise the daemon JSON is still returned, but nothing is tracked.
                if (response?.Success == true && !string.IsNullOrWhiteSpace(response.WatchId))
                {
                    // The entry is keyed by account and watch id, so equal ids under different
                    // accounts do not collide, and a repeated id overwrites. The root comes from
                    // Root, then Path, then the resolved path. The depth is MaxDepth if given,
                    // otherwise 32 when recursive and 0 when not, capped at 32: MaxDepth 100 gives
                    // 32, and a null MaxDepth with Recursive null gives 0.
                    FileSystemWatches[(client.AccountId, response.WatchId)] = new ActiveFileSystemWatch(client.AccountId, machineId, body.SessionId, response.WatchId, authorization.Grant.ExecutionEnvironmentId, authorization.Grant.AllowedRoots.Single(), response.Root ?? response.Path ?? authorization.ResolvedPaths[0], Math.Min((body.MaxDepth ?? (body.Recursive == true ? 32 : 0)), 32));
                }
                // The raw daemon JSON is returned without reshaping, so its fields reach the
                // client as the daemon named them.
                return Microsoft.AspNetCore.Http.Results.Json((rpcResult), JsonOptions);
            }
            catch (ExecutionGrantException error2)
            {
                return ExecutionGrantDenied(error2);
            }
            catch (Exception ex)
            {
                // Other exceptions, including a failure of AllowedRoots.Single(), return 400 with
                // the exception message.
                return Microsoft.AspNetCore.Http.Results.Json(new { success = false, error = ex.Message }, (JsonSerializerOptions?)null, null, 400);
            }
        }

        /// <returns>A task that represents the asynchronous operation.</returns>
        internal async Task<IResult> HandleFileUnwatchAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, FileUnwatchBody body)
        {
            var (error, client) = AuthorizeClientExecution(http, auth, policy);
            Microsoft.AspNetCore.Http.IResult result = error;
            if (result != null)
            {
                return result;
            }
            IResult iResult = await EnsureMachineControlRouteAsync(http, auth, homeDir, client.AccountId, machineId).ConfigureAwait(continueOnCapturedContext: false);
            result = iResult;
            if (result != null)
            {
                return result;
            }
            DaemonControlRouter daemonControlRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            // Unwatching needs only a watch id, and a blank id is rejected with 400 before the
            // registry lookup.
            if (string.IsNullOrWhiteSpace(body.WatchId))
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { success = false, error = "watch_id_required" }, (JsonSerializerOptions?)null, null, 400);
            }
            // The key has the same shape that HandleFileWatchAsync uses when it registers a watch.
            var t = (client.AccountId, watchId: body.WatchId);
            IResult iResult2;
            // The watch must exist under this account and pass IsOwnedBy for this account and
            // machine; otherwise the handler returns 404 watch_not_found without calling the
            // daemon.
            if (FileSystemWatches.TryGetValue(t, out var value) && value.IsOwnedBy(client.AccountId, machineId))
            {
                try
                {
                    // The grant is checked again with the session and root stored at watch time,
                    // not with values from this request.
                    MachineOperationAuthorization authorization = await executionAuthorizer.AuthorizeAsync(client, machineId, value.SessionId, "files.read", [value.Root], http.RequestAborted).ConfigureAwait(continueOnCapturedContext: false);
                    // The current grant must belong to the environment recorded on the watch. A
                    // mismatch is thrown as ExecutionGrantException, so the catch below reports it
                    // as a grant denial.
                    if (!string.Equals(value.ExecutionEnvironmentId, authorization.Grant.ExecutionEnvironmentId, StringComparison.Ordinal))
                    {
                        throw new ExecutionGrantException("invalid_execution_grant", "The filesystem watch is bound to a different execution environment.");
                    }
                    // The stored environment id and workspace root address the daemon, so the call
                    // reaches the same environment that created the watch.
                    DaemonLoopbackApiProxy.ForwardJsonResponse forwardJsonResponse = await InvokeDaemonMachineRpcAsync(daemonControlRouter, homeDir, client.AccountId, machineId, value.ExecutionEnvironmentId, value.WorkspaceRoot, "fs.unwatch", new FileUnwatchRequest(body.WatchId), http.RequestAborted, 60000).ConfigureAwait(continueOnCapturedContext: false);
                    DaemonLoopbackApiProxy.ForwardJsonResponse response = forwardJsonResponse;
                    // The entry is removed only after the daemon confirms; a failed unwatch leaves
                    // it in the registry.
                    if (DaemonMachineRpcSucceeded(response))
                    {
                        FileSystemWatches.TryRemove(t, out _);
                    }
                    // Success or failure, the daemon's response is shaped by
                    // DaemonMachineRpcResult.
                    return DaemonMachineRpcResult(response);
                }
                catch (ExecutionGrantException error2)
                {
                    // Only grant exceptions are caught here; any other exception leaves this
                    // handler.
                    return ExecutionGrantDenied(error2);
                }
            }
            else
            {
                iResult2 = Microsoft.AspNetCore.Http.Results.Json(new { success = false, error = "watch_not_found" }, (JsonSerializerOptions?)null, null, 404);
            }
            return iResult2;
        }

        /// <returns>A task that represents the asynchronous operation.</returns>
        internal async Task<IResult> HandleGitStatusAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, GitStatusBody body)
        {
            // Git status follows the same authorization and route order as the file handlers, but
            // it has no blank-path guard.
            var (error, client) = AuthorizeClientExecution(http, auth, policy);
            Microsoft.AspNetCore.Http.IResult result = error;
            if (result != null)
            {
                return result;
            }
            IResult iResult = await EnsureMachineControlRouteAsync(http, auth, homeDir, client.AccountId, machineId).ConfigureAwait(continueOnCapturedContext: false);
            result = iResult;
            if (result != null)
            {
                return result;
            }
            DaemonControlRouter daemonControlRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
            try
            {
                // A blank or missing Cwd becomes ".", which the authorizer resolves under
                // "files.read" like any other path.
                MachineOperationAuthorization scope = await executionAuthorizer.AuthorizeAsync(client, machineId, body.SessionId, "files.read", [(string.IsNullOrWhiteSpace(body.Cwd) ? "." : body.Cwd.Trim())], http.RequestAborted).ConfigureAwait(continueOnCapturedContext: false);
                string cwd = scope.ResolvedPaths[0];
                // The resolved working directory is the only argument sent to the daemon's
                // "git.status" call.
                DaemonLoopbackApiProxy.ForwardJsonResponse forwardJsonResponse = await InvokeDaemonMachineRpcAsync(daemonControlRouter, homeDir, client.AccountId, machineId, scope.Grant.ExecutionEnvironmentId, scope.Grant.AllowedRoots.Single(), "git.status", new GitStatusRequest(cwd), http.RequestAborted, 60000).ConfigureAwait(continueOnCapturedContext: false);
                DaemonLoopbackApiProxy.ForwardJsonResponse forwarded = forwardJsonResponse;
                JsonElement? jsonElement;
                JsonElement jsonElement2;
                if (forwarded.Success && (jsonElement = forwarded.Json).HasValue)
                {
                    jsonElement2 = jsonElement.GetValueOrDefault();
                }
                else
                {
                    Microsoft.AspNetCore.Http.IResult obj = DaemonMachineRpcFailure(forwarded);
                    return obj;
                }
                JsonElement rpcResult = jsonElement2;
                // untrackedNumstat defaults to an empty ordinal dictionary and workspaceScoped
                // defaults to false, so both keys always carry a value even when the daemon omits
                // them.
                GitStatusResponse response = JsonSerializer.Deserialize<GitStatusResponse>(rpcResult, JsonOptions);
                return Microsoft.AspNetCore.Http.Results.Json(new
                {
                    success = response?.Success ?? false, 
                    status = response?.Status, 
                    numstat = response?.Numstat, 
                    untrackedNumstat = response?.UntrackedNumstat ?? new Dictionary<string, string>(StringComparer.Ordinal), 
                    branches = response?.Branches, 
                    log = response?.Log, 
                    workspaceScoped = response?.WorkspaceScoped ?? false, 
                    error = response?.Error
                }, JsonOptions);
            }
            catch (ExecutionGrantException error2)
            {
                return ExecutionGrantDenied(error2);
            }
            catch (Exception ex)
            {
                // Non-grant exceptions return 503 with the exception message.
                return Microsoft.AspNetCore.Http.Results.Json(new { success = false, error = ex.Message }, (JsonSerializerOptions?)null, null, 503);
            }
        }
    }
}
