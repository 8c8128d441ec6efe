/*
 * Serves the HTTP handlers for account bootstrap, the machine list (listing, ordering, lookup,
 * removal), launch witnesses, LLM and storage provider catalogs, and memory settings and code
 * notes. Each handler authorizes the caller first and returns the denial result as is. Only then
 * does it call the auth, store and registry services. Handlers share the instance fields `store`,
 * `homeDir`, `controlEvents`, `environmentStore`, `coordinationStore`, `llmProviders`,
 * `storageProviders` and `JsonOptions`. Machine responses all go through `BuildMachineViews`, and
 * the bootstrap and list paths first reconcile host membership when the enrollment service is
 * registered. Service exceptions are mapped to JSON bodies with an `error` code and an HTTP
 * status.
 */
using System.Buffers.Binary;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.CodeAgent.Memory;
using Dramenex.Contracts;
using Dramenex.Daemon;
using Dramenex.Roaming;
using Dramenex.ServiceCatalog;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Broker;
using Dramenex.NativeProcessIsolation;
using Dramenex.LiteRt;
using Dramenex.PlatformServices;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Hosting;
using Dramenex.Wire;
using Dramenex.ControlPlane;
using ModelContextProtocol.Server;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial class EndpointRoutes
    {
        /// <summary>
        /// Builds the account bootstrap payload. The caller is authorized, then the local runtime
        /// is brought up if this host holds membership, and finally the display name and machine
        /// views are combined through `store.GetAccountBootstrap`.
        /// </summary>
        internal async Task<IResult> GetAccountBootstrapAsync(HttpContext http, BrowserSessionService browserSessions, DeviceAuthService auth, AccountAuthorizationPolicy policy, IOptions<DeviceAuthOptions> authOptions)
        {
            // These headers stop browsers and intermediaries from caching the account data in the
            // response.
            http.Response.Headers.CacheControl = "no-store";
            http.Response.Headers.Pragma = "no-cache";
            // A missing or whitespace Authorization header takes the browser-session path; any
            // other value takes the native bearer path. Both paths require "account.read".
            var authorized = string.IsNullOrWhiteSpace(http.Request.Headers.Authorization)
                ? await AuthorizeBrowserRequestAsync(http, browserSessions, authOptions.Value, "account.read", http.RequestAborted).ConfigureAwait(false)
                : AuthorizeNativeAccountRequest(http, auth, policy, "account.read");
            // A non-null `Denied` means authorization failed, and `Context` is only read after
            // this check.
            if (authorized.Denied is not null)
            {
                return authorized.Denied;
            }

            try
            {
                // `GetService` returns null when a service is not registered, so the reconcile and
                // runtime steps run only when both services exist.
                var daemonSupervisor = http.RequestServices.GetService<CellDaemonHostedService>();
                var enrollment = http.RequestServices.GetService<BundledLocalMachineEnrollmentService>();
                if (daemonSupervisor is not null && enrollment is not null)
                {
                    var activation = await enrollment
                        .ReconcileActiveHostMembershipAsync(authorized.Context.AccountId, http.RequestAborted)
                        .ConfigureAwait(false);
                    // The runtime is started only when reconciliation found an active membership.
                    // If `EnsureRuntimeAsync` returns false, the handler gives a 503 that the
                    // client can retry instead of a bootstrap without a runtime.
                    if (activation.Found &&
                        !await daemonSupervisor
                            .EnsureRuntimeAsync(authorized.Context.AccountId, http.RequestAborted)
                            .ConfigureAwait(false))
                    {
                        return Results.Json(new { error = "daemon_start_failed", message = "The local machine runtime did not become ready. Retry this screen." }, statusCode: 503);
                    }
                }

                var accountDisplayName = await auth
                    .GetAccountDisplayNameAsync(authorized.Context, http.RequestAborted)
                    .ConfigureAwait(false);
                var machines = await auth.ListMachinesAsync(authorized.Context, http.RequestAborted).ConfigureAwait(false);
                // Machine views are built from the auth service's machine list for the authorized
                // account, resolved under `homeDir`.
                return Results.Json(
                    store.GetAccountBootstrap(
                        authorized.Context.AccountId,
                        BuildMachineViews(homeDir, authorized.Context.AccountId, machines.Machines, http.RequestServices.GetRequiredService<RemoteDaemonControlBroker>()),
                        3,
                        accountDisplayName),
                    JsonOptions);
            }
            catch (AccountAuthorizationException exception)
            {
                // An authorization failure raised after the initial check still maps to 403. Every
                // other exception, including cancellation, falls to the 503 `bootstrap_failed`
                // branch below.
                return Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: 403);
            }
            catch (Exception exception)
            {
                return Results.Json(new { error = "bootstrap_failed", message = exception.Message }, statusCode: 503);
            }
        }
        /// <summary>
        /// Lists machines for callers holding either the code read scope or the workflow-designer
        /// read scope. Only `DeviceAuthException` is mapped here (to 401); other exceptions
        /// propagate.
        /// </summary>
        internal async Task<IResult> ListMachinesAsync(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy authorization)
        {
            var (error, claims) = AccountResourceReadAuthorization.AuthorizeCodeOrWorkflowDesignerRead(http, auth, authorization, "machines:read", "machines.read");
            if (error is not null)
            {
                return error;
            }

            try
            {
                var enrollment = http.RequestServices.GetService<BundledLocalMachineEnrollmentService>();
                if (enrollment is not null)
                {
                    // Reconciling before listing lets the list reflect this host's current
                    // membership. The handler skips this step when the enrollment service is
                    // absent.
                    await enrollment.ReconcileActiveHostMembershipAsync(claims.AccountId, http.RequestAborted)
                        .ConfigureAwait(false);
                }

                // The raw Authorization header string is forwarded, so the auth service authorizes
                // the listing itself.
                var response = await auth
                    .ListMachinesAsync(http.Request.Headers.Authorization.ToString(), http.RequestAborted)
                    .ConfigureAwait(false);
                return Results.Json(
                    BuildMachineViews(homeDir, claims.AccountId, response.Machines, http.RequestServices.GetRequiredService<RemoteDaemonControlBroker>()),
                    JsonOptions);
            }
            catch (DeviceAuthException exception)
            {
                return Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: 401);
            }
        }
        /// <summary>
        /// Replaces the account's machine priority order with the ordered ID list in the body.
        /// </summary>
        internal async Task<IResult> SetMachineOrderAsync(MachineOrderBody body, HttpContext http, DeviceAuthService auth)
        {
            var (error, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (error is not null)
            {
                return error;
            }

            // Rejects a null list, any blank ID, or duplicates compared ordinally. For example,
            // ["a","b","a"] has 2 distinct IDs against a count of 3 and returns 400. ["A","a"]
            // passes because the comparison is case-sensitive.
            if (body.MachineIds is null ||
                body.MachineIds.Any(string.IsNullOrWhiteSpace) ||
                body.MachineIds.Distinct(StringComparer.Ordinal).Count() != body.MachineIds.Count)
            {
                return Results.Json(new
                {
                    error = "invalid_machine_order",
                    message = "Machine order must contain unique machine IDs."
                }, statusCode: 400);
            }

            try
            {
                var updated = await auth.SetMachinePriorityOrderAsync(
                    http.Request.Headers.Authorization.ToString(),
                    body.MachineIds,
                    http.RequestAborted).ConfigureAwait(false);
                // Clients are told the machine entities changed only when the auth service
                // accepted the new order.
                if (updated)
                {
                    controlEvents.InvalidateAccountAsync(claims.AccountId, "entities", new { entityType = "machine", reason = "priority-order" });
                }

                // A false result means the order did not apply, so the handler returns 409 and
                // asks the client to refresh before trying again.
                return updated
                    ? Results.Ok(new { updated = true })
                    : Results.Json(new
                    {
                        error = "machine_order_stale",
                        message = "Refresh machines and try arranging them again."
                    }, statusCode: 409);
            }
            catch (DeviceAuthException exception)
            {
                return Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: 403);
            }
        }
        /// <summary>
        /// Returns one machine by ID. It lists all the account's machines and keeps the first
        /// non-revoked entry whose ID matches ordinally, so a revoked or unknown ID gives 404.
        /// </summary>
        internal async Task<IResult> GetMachineAsync(HttpContext http, DeviceAuthService auth, string machineId)
        {
            var (error, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (error is not null)
            {
                return error;
            }

            try
            {
                var response = await auth
                    .ListMachinesAsync(http.Request.Headers.Authorization.ToString(), http.RequestAborted)
                    .ConfigureAwait(false);
                var caller = response.Machines.FirstOrDefault(candidate =>
                    !candidate.RevokedAtMs.HasValue &&
                    string.Equals(candidate.MachineId, machineId, StringComparison.Ordinal));
                if (caller is null)
                {
                    return Results.Json(new { error = "machine_not_found" }, statusCode: 404);
                }

                // The same view builder used for lists runs on a one-element array. `Single`
                // expects exactly one view back.
                var machine = BuildMachineViews(
                        homeDir,
                        claims.AccountId,
                        new[] { caller },
                        http.RequestServices.GetRequiredService<RemoteDaemonControlBroker>()).Single();
                return Results.Json(machine, JsonOptions);
            }
            catch (DeviceAuthException exception)
            {
                return Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: 401);
            }
        }
        /// <summary>
        /// Removes a machine by two independent routes: revoking its credential through the auth
        /// service, and disconnecting its local runtime profile when one resolves under `homeDir`.
        /// </summary>
        internal async Task<IResult> RemoveMachineAsync(string machineId, HttpContext http, DeviceAuthService auth)
        {
            var (error, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (error is not null)
            {
                return error;
            }

            string token = http.Request.Headers.Authorization.ToString();
            string runtimeHome;
            LocalMachineView _;
            // The runtime is resolved before revocation, and revocation is attempted whether or
            // not a local runtime was found.
            bool runtimeFound = TryResolveMachineRuntime(homeDir, machineId, out runtimeHome, out _);
            bool credentialRevoked = await auth
                .RevokeMachineAsync(token, machineId, http.RequestAborted)
                .ConfigureAwait(false);
            // Because of the short-circuit, `Disconnect` is called only when a runtime home was
            // resolved.
            bool profileDisconnected = runtimeFound &&
                LocalDaemonProbe.Disconnect(runtimeHome, machineId);
            // Account-side cleanup runs only after the credential was actually revoked. A local
            // disconnect on its own does not trigger it.
            if (credentialRevoked)
            {
                var environments = await environmentStore
                    .ListForMachineAsync(claims.AccountId, machineId, http.RequestAborted)
                    .ConfigureAwait(false);
                foreach (var environment in environments)
                {
                    // Each environment bound to the machine is reconciled against an empty set of
                    // session IDs.
                    store.ReconcileExecutionEnvironmentSessions(
                        claims.AccountId,
                        environment.Id,
                        Array.Empty<string>());
                }

                var daemonSupervisor = http.RequestServices.GetService<CellDaemonHostedService>();
                if (daemonSupervisor is not null)
                {
                    // `StopRuntimeAsync` is keyed by the account ID alone, not by the machine ID.
                    await daemonSupervisor.StopRuntimeAsync(claims.AccountId).ConfigureAwait(false);
                }

                var machineCredentials = http.RequestServices.GetService<BundledLocalMachineCredentialRegistry>();
                if (machineCredentials is not null)
                {
                    await machineCredentials.RemoveAsync(claims.AccountId, machineId, http.RequestAborted).ConfigureAwait(false);
                }
            }

            // Either a revocation or a local disconnect counts as a removal. In that case one
            // invalidation event is raised and the handler returns 200 with `daemonDisconnected`
            // set to true. When neither happened, it returns 404.
            if (credentialRevoked || profileDisconnected)
            {
                controlEvents.InvalidateAccountAsync(claims.AccountId, "entities", new { entityType = "machine", entityId = machineId, reason = "removed" });
            }
            return credentialRevoked || profileDisconnected
                ? Results.Ok(new { removed = true, machineId, daemonDisconnected = true })
                : Results.Json(new { error = "machine_not_found" }, statusCode: 404);
        }
        /// <summary>
        /// Lists launch witnesses recorded for the caller's account, filtered by the given session
        /// and machine IDs. Each witness is projected into a camel-cased JSON object.
        /// </summary>
        internal IResult ListLaunchWitnesses(HttpContext http, DeviceAuthService auth, string session_id, string machine_id)
        {
            var (error, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (error is not null)
            {
                return error;
            }
            // `CreatedAt` holds Unix milliseconds and is rendered as a round-trip ISO 8601 string.
            // For example, 0 becomes "1970-01-01T00:00:00.0000000+00:00".
            var witnesses = coordinationStore
                .ListLaunchWitnesses(claims.AccountId, session_id, machine_id)
                .Select(w => new
                {
                    id = w.EventId,
                    timestamp = DateTimeOffset.FromUnixTimeMilliseconds(w.CreatedAt).ToString("O"),
                    sessionId = w.SessionId,
                    machineId = w.MachineId,
                    requestedMachineId = w.RequestedMachineId,
                    cwd = w.Cwd,
                    workspaceId = w.WorkspaceId,
                    projectId = w.ProjectId,
                    environmentId = w.EnvironmentId,
                    stage = w.Stage,
                    workItemContextId = w.WorkItemContextId
                })
                .ToArray();
            return Results.Json(new { witnesses }, JsonOptions);
        }
        /// <summary>
        /// Returns the LLM provider catalog to code or workflow-designer readers. The claims are
        /// discarded because the catalog does not depend on the account.
        /// </summary>
        internal IResult ListLlmProviders(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy authorization)
        {
            var (error, _) = AccountResourceReadAuthorization.AuthorizeCodeOrWorkflowDesignerRead(http, auth, authorization, "integrations:read", "integrations.read");
            if (error is not null)
            {
                return error;
            }
            // Execution hosts depend on whether native LiteRT is available. Authorization
            // constraints depend on whether the Android CLI proxy installation is present.
            return Results.Json(new
            {
                providers = llmProviders.ListProviders(),
                families = llmProviders.ListFamilies().Select(BundledLocalRuntime.ProjectProviderFamily).ToArray(),
                executionHosts = BundledLocalRuntime.BuildProviderExecutionHosts(nativeLiteRtAvailable),
                authorizationConstraints = BundledLocalRuntime.BuildProviderAuthorizationConstraints(
                    Dramenex.Daemon.ManagedDependencies.AndroidCliProxyInstallation.IsAvailable),
                diagnostics = llmProviders.ListDiagnostics(),
            }, JsonOptions);
        }
        /// <summary>
        /// Delegates entirely to `ConnectProviderAuthorizationAsync`. Here the injected
        /// `llmProviders` parameter is passed, not the field of the same name that the catalog
        /// handler uses.
        /// </summary>
        internal async Task<IResult> AuthorizeProviderAsync(HttpContext http, DeviceAuthService auth, BundledLocalMachineCredentialRegistry machineCredentials, InstalledLlmProviderRegistry llmProviders, string providerId, string methodId)
        {
            var authorized =
                await BundledLocalRuntime.ConnectProviderAuthorizationAsync(
                    http,
                    auth,
                    machineCredentials,
                    store,
                    llmProviders,
                    providerId,
                    methodId).ConfigureAwait(false);
            return authorized;
        }
        internal IResult ListStorageProviders(HttpContext http, DeviceAuthService auth)
        {
            var denied = Authorize(http, auth, "code:session");
            // `Authorize` yields null on success, so `??` returns the storage provider list only
            // for an authorized caller.
            return denied ?? Results.Json(new
            {
                providers = storageProviders.ListProviders(),
            }, JsonOptions);
        }
        /// <summary>
        /// Returns the memory provider settings stored for the caller's account.
        /// </summary>
        internal IResult GetMemorySettings(HttpContext http, DeviceAuthService auth)
        {
            var (error, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (error is not null)
            {
                return error;
            }

            return Results.Json(store.GetMemoryProviderSettings(claims.AccountId), JsonOptions);
        }
        /// <summary>
        /// Saves a free-text code note to account memory. It accepts either an interactive session
        /// scope or a daemon scope.
        /// </summary>
        internal async Task<IResult> SaveMemoryCodeNoteAsync(HttpContext http, DeviceAuthService auth, AccountMemoryService memory)
        {
            var (error, claims) = AuthorizeWithAnyScope(http, auth, "code:session", "code:daemon");
            if (error is not null)
            {
                return error;
            }

            LocalMemoryCodeNoteBody? body;
            try
            {
                // The body is read manually so that malformed JSON becomes a 400 `invalid_json`
                // response.
                body = await http.Request.ReadFromJsonAsync<LocalMemoryCodeNoteBody>(JsonOptions, http.RequestAborted)
                    .ConfigureAwait(false);
            }
            catch (JsonException)
            {
                return Results.Json(new { error = "invalid_json", message = "Request body must be valid JSON." }, statusCode: 400);
            }

            // A null body, or text that normalizes to null, returns `missing_text`.
            var content = NormalizeOptionalString(body?.Text);
            if (content is null)
            {
                return Results.Json(new { error = "missing_text", message = "Text is required." }, statusCode: 400);
            }

            // A workspace ID is optional. When one is given, it must name a workspace of this
            // account, or the handler returns 404 before anything is written.
            if (!string.IsNullOrWhiteSpace(body?.WorkspaceId) &&
                store.FindWorkspace(claims.AccountId, body.WorkspaceId) is null)
            {
                return Results.Json(new { error = "workspace_not_found" }, statusCode: 404);
            }

            try
            {
                var result = await memory.SaveCodeNoteAsync(
                    claims.AccountId,
                    content,
                    body?.WorkspaceId,
                    body?.SessionId,
                    body?.EntityType,
                    http.RequestAborted).ConfigureAwait(false);
                // `saved` is true only for the "indexed" or "pending" statuses. The ID, provider
                // and error text are scrubbed by `MemorySecretFilter` and trimmed, and a blank ID
                // is returned as null.
                return Results.Json(new
                {
                    saved = result.Status is "indexed" or "pending",
                    id = string.IsNullOrWhiteSpace(result.Id) ? null : MemorySecretFilter.Scrub(result.Id).Trim(),
                    provider = MemorySecretFilter.Scrub(result.Provider).Trim(),
                    status = result.Status,
                    error = result.Error is null ? null : MemorySecretFilter.Scrub(result.Error).Trim()
                }, JsonOptions);
            }
            catch (InvalidOperationException exception)
            {
                // An `InvalidOperationException` from the memory service maps to 503, and an
                // `ArgumentException` maps to 400.
                return Results.Json(new { error = "memory_unavailable", message = exception.Message }, statusCode: 503);
            }
            catch (ArgumentException exception)
            {
                return Results.Json(new { error = "invalid_memory_note", message = exception.Message }, statusCode: 400);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The catch-all excludes `OperationCanceledException`, so an aborted request
                // propagates instead of being reported as a 500 write failure.
                return Results.Json(new { error = "memory_write_failed", message = exception.Message }, statusCode: 500);
            }
        }
    }
}
