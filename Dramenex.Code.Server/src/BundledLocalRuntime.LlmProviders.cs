/*
 * Serves the local API's LLM model catalog and settings endpoints, and opens control contexts on
 * machines and execution environments. Every handler authorizes the caller first and reports
 * failures as JSON bodies with an error code and an HTTP status. The model endpoints probe
 * provider accounts for model lists, or read and write a provider's user-defined models. The two
 * control-context endpoints follow the same order: check the machine control route, settle on a
 * root path, have the daemon ensure the workspace there, get a control context from the store, and
 * take a writer lease on its project.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Sodium;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Dramenex.Auth;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Dramenex.Wire;
using Dramenex.Daemon;
using Dramenex.Cell.Db;
using Dramenex.Extensions.Broker;
using Dramenex.LiteRt;
using Dramenex.Roaming;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

// LLM provider model catalog and machine control context endpoints.
internal static partial class BundledLocalRuntime
{
    private sealed partial class BundledLocalClientRouteApplication
    {
        /// <summary>
        /// Works in two modes. With no integration id, it probes every installed provider route and
        /// merges their models. With an id, it resolves that single integration and probes only its
        /// credential profile.
        /// </summary>
        internal async Task<IResult> getLocalApiLlmProviders(
            HttpContext http,
            DeviceAuthService auth,
            ManagedCliProxyAccountService managedCliProxyAccounts,
            string? integration_account_id,
            string? integrationAccountId,
            string? machine_id,
            string? machineId,
            bool? refresh)
        {
            var (err, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (err != null) return err;

            // Snake_case query values win over camelCase ones. For example,
            // integration_account_id="a" with integrationAccountId="b" gives "a".
            var integration = integration_account_id ?? integrationAccountId;
            var targetMachineId = machine_id ?? machineId;
            if (string.IsNullOrWhiteSpace(integration))
            {
                var routes = store.ListProviderRoutesByInstalledProvider(claims.AccountId, targetMachineId);
                if (routes.Count == 0)
                {
                    // Having no installed provider route counts as a missing provider account, the
                    // same 409 the single-account path returns for a missing profile.
                    return Results.Json(new { error = "llm_provider_account_required" }, statusCode: StatusCodes.Status409Conflict);
                }

                // Probes for all routes run concurrently. A route whose credential cannot be found
                // becomes an empty entry with an error, so the other routes still contribute
                // models.
                var allProbes = await Task.WhenAll(routes.Select(async route =>
                {
                    var credential = store.GetLlmCredentialProfile(claims.AccountId, route.IntegrationAccountId);
                    // For managed providers the stored profile is replaced by one from the managed
                    // proxy service. The requested machine is used if given, otherwise the
                    // profile's own machine.
                    if (credential != null && ManagedCliProxyAccountService.IsManagedProvider(credential.Provider))
                    {
                        credential = await managedCliProxyAccounts.ResolveLlmCredentialProfileAsync(
                                claims.AccountId,
                                route.IntegrationAccountId,
                                targetMachineId ?? credential.MachineId,
                                http.RequestAborted)
                            .ConfigureAwait(false);
                    }
                    if (credential == null)
                    {
                        return (Models: (IReadOnlyList<ServedModelOption>)Array.Empty<ServedModelOption>(), CanListModels: false, Error: "Provider account is unavailable.", UsageLimit: (ProviderUsageLimitStatus?)null);
                    }
                    // The probe gets CancellationToken.None rather than http.RequestAborted, so it
                    // is not cancelled when the client disconnects; only the managed-profile
                    // lookup above uses the request token.
                    return await ProbeProviderModelCatalogAsync(credential, llmProviders, refresh == true, CancellationToken.None);
                }));
                // Models from all probes are flattened and passed through the de-duplication
                // helper before anything is filtered or counted.
                var allModelOptions = DeduplicateServedModelOptions(allProbes.SelectMany(probe => probe.Models));
                var allVisibleModelOptions = allModelOptions.Where(model => model.Listable).ToArray();
                // In aggregate mode the 502 depends on listable models. Probes that return only
                // non-listable models still end in failure here.
                if (allVisibleModelOptions.Length == 0)
                {
                    // Distinct drops repeated messages. Two unavailable accounts yield "Provider
                    // account is unavailable." once, not twice.
                    var errors = allProbes.Select(probe => probe.Error).Where(error => error != null).Distinct();
                    return Results.Json(new
                    {
                        error = "llm_provider_models_failed",
                        error_message = string.Join(" ", errors),
                    }, statusCode: StatusCodes.Status502BadGateway);
                }
                // Item2 is the CanListModels element of each probe tuple.
                return Results.Json(new
                {
                    models = allVisibleModelOptions,
                    all_models = allModelOptions,
                    can_list_models = allProbes.All(probe => probe.Item2),
                    authentication_required = allProbes.Any(probe => probe.Error != null),
                    usage_limit = (object?)null,
                }, JsonOptions);
            }

            // Only the first element of the resolver's result is used, as the service id. The
            // managed re-resolution below runs only when that id is non-null.
            var serviceId = ResolveIntegrationForModel(store, claims.AccountId, integration, null, targetMachineId).Item1;
            var profile = store.GetLlmCredentialProfile(claims.AccountId, serviceId);
            if (profile != null && serviceId != null && ManagedCliProxyAccountService.IsManagedProvider(profile.Provider))
            {
                profile = await managedCliProxyAccounts.ResolveLlmCredentialProfileAsync(
                        claims.AccountId,
                        serviceId,
                        targetMachineId ?? profile.MachineId,
                        http.RequestAborted)
                    .ConfigureAwait(false);
            }
            if (profile == null)
            {
                return Results.Json(new { error = "llm_provider_account_required" }, statusCode: StatusCodes.Status409Conflict);
            }

            // refresh == true turns a missing refresh parameter into false.
            var (modelOptions, listable, error, usageLimit) = await ProbeProviderModelCatalogAsync(profile, llmProviders, refresh == true, CancellationToken.None);
            // Unlike aggregate mode, this check counts all options, listable or not. A provider
            // that returns only non-listable models still gets a 200 with an empty models array.
            if (modelOptions.Count == 0)
            {
                return Results.Json(new
                {
                    error = "llm_provider_models_failed",
                    error_message = error ?? "No models available for this provider.",
                }, statusCode: StatusCodes.Status502BadGateway);
            }
            // An error that comes with models is reported as authentication_required plus the
            // error text, not as a failure.
            var authRequired = error != null;
            var visibleModelOptions = modelOptions.Where(model => model.Listable).ToArray();
            return Results.Json(new
            {
                models = visibleModelOptions,
                all_models = modelOptions,
                can_list_models = listable,
                authentication_required = authRequired,
                error,
                usage_limit = usageLimit,
            }, JsonOptions);
        }

        /// <summary>
        /// Returns the provider's built-in models, the user's saved models, and their merge. It
        /// authorizes without using claims, so nothing here depends on the account.
        /// </summary>
        internal IResult getLocalApiLlmProviderModels(HttpContext http, DeviceAuthService auth, string providerId)
        {
            var authFailure = Authorize(http, auth, "code:session");
            if (authFailure != null) return authFailure;
            var provider = llmProviders.FindProvider(providerId);
            if (provider is null) return Results.Json(new { error = "provider_not_found" }, statusCode: StatusCodes.Status404NotFound);
            var userModels = llmProviders.ReadUserModels(provider.Id);
            return Results.Json(new { hardcoded = provider.Models, user = userModels, merged = MergeModels(provider.Models, userModels) }, JsonOptions);
        }

        internal async Task<IResult> putLocalApiLlmProviderModels(
            HttpContext http,
            DeviceAuthService auth,
            string providerId)
        {
            var (authFailure, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (authFailure != null) return authFailure;
            var provider = llmProviders.FindProvider(providerId);
            if (provider is null) return Results.Json(new { error = "provider_not_found" }, statusCode: StatusCodes.Status404NotFound);
            // An absent body, or a body whose Models is null, is written as an empty array.
            var body = await http.Request.ReadFromJsonAsync<SetProviderModelsBody>(JsonOptions);
            if (!llmProviders.WriteUserModels(provider.Id, body?.Models ?? Array.Empty<string>()))
                return Results.Json(new { error = "provider_models_write_failed", detail = $"Could not save models for provider '{provider.Id}'." }, statusCode: StatusCodes.Status500InternalServerError);
            // The list is read back after the write, so the response shows what was stored rather
            // than echoing the request.
            var userModels = llmProviders.ReadUserModels(provider.Id);
            // The invalidation task is discarded and not awaited, so the response does not wait
            // for other clients to be notified.
            _ = controlEvents.InvalidateAccountAsync(
                claims.AccountId,
                "entities",
                new { kind = "provider-models", id = providerId, scope = "settings" });
            return Results.Json(new { ok = true, models = userModels, merged = MergeModels(provider.Models, userModels) }, JsonOptions);
        }

        /// <summary>
        /// Each step here depends on the one before. The canonical root feeds the daemon RPC, a
        /// successful workspace ensure comes before the context is stored, and the lease needs the
        /// context's ProjectId.
        /// </summary>
        internal async Task<IResult> postLocalApiMachinesByMachineIdControlContext(
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            DeviceAuthDatabase authDatabase,
            DaemonControlRouter daemonRouter,
            string machineId)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure != null) return failure;
            // A non-null result from the route check is returned unchanged. Null means the machine
            // can be controlled and the handler continues.
            var controlRoute = await EnsureMachineControlRouteAsync(http, auth, homeDir, client.AccountId, machineId)
                .ConfigureAwait(false);
            if (controlRoute != null) return controlRoute;
            var root = await authDatabase.GetMachineProjectRootAsync(client.AccountId, machineId, http.RequestAborted)
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(root))
            {
                return Results.Json(new { error = "machine_project_root_missing" }, statusCode: StatusCodes.Status409Conflict);
            }
            // From here on only canonicalRoot is used, for both the daemon RPC and the stored
            // context.
            if (!ExecutionTargetPathPolicy.TryNormalizeAbsolute(root, out var canonicalRoot))
            {
                return Results.Json(new { error = "machine_project_root_invalid" }, statusCode: StatusCodes.Status409Conflict);
            }
            // Single needs exactly one environment of kind "host" on the machine. None or several
            // throws InvalidOperationException instead of producing a JSON error.
            var hostEnvironmentId = (await environmentStore.ListForMachineAsync(
                    client.AccountId,
                    machineId,
                    http.RequestAborted)
                .ConfigureAwait(false))
                .Single(environment => environment.Kind == "host")
                .Id;
            // The daemon gets a workspace.ensure call with an empty payload, aimed at the host
            // environment and root. A non-null result from the validator is that step's failure
            // response, using the error code passed last.
            var health = await ValidateWorkspaceEnsureAsync(
                    () => InvokeDaemonMachineRpcAsync(
                        daemonRouter,
                        homeDir,
                        client.AccountId,
                        machineId,
                        hostEnvironmentId,
                        canonicalRoot,
                        "workspace.ensure",
                        new { },
                        http.RequestAborted),
                    http.RequestAborted,
                    "machine_project_root_unavailable")
                .ConfigureAwait(false);
            if (health != null) return health;
            // The returned context supplies the project, workspace and session ids echoed in the
            // response.
            var context = store.EnsureMachineControlContext(
                client.AccountId,
                machineId,
                hostEnvironmentId,
                canonicalRoot);
            // The lease is keyed by account, project and host environment. If it cannot be
            // acquired, the context stays stored but the caller gets 409 machine_control_busy.
            if (!coordinationStore.TryAcquireWriterLease(
                    client.AccountId,
                    context.ProjectId,
                    hostEnvironmentId,
                    false,
                    WriterLeaseDurationMs,
                    out _,
                    out _))
            {
                return Results.Json(new { error = "machine_control_busy" }, statusCode: StatusCodes.Status409Conflict);
            }
            return Results.Json(new
            {
                projectId = context.ProjectId,
                workspaceId = context.WorkspaceId,
                sessionId = context.SessionId,
                root = context.Root,
            }, JsonOptions);
        }

        /// <summary>
        /// Does the same as the machine endpoint but for a named execution environment. Non-host
        /// environments get a root confined by the path policy under their persistent "workspaces"
        /// directory.
        /// </summary>
        internal async Task<IResult> postLocalApiExecutionEnvironmentsByEnvironmentIdControlContext(
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            DeviceAuthDatabase authDatabase,
            DaemonControlRouter daemonRouter,
            string executionEnvironmentId,
            ExecutionEnvironmentControlContextBody body)
        {
            var (failure, client) = AuthorizeClientExecution(http, auth, policy);
            if (failure != null) return failure;
            ExecutionEnvironmentSnapshot environment;
            try
            {
                environment = await environmentStore.ResolveAsync(
                        client.AccountId,
                        executionEnvironmentId,
                        http.RequestAborted)
                    .ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException from resolution becomes a 404. Any other
                // exception propagates.
                return Results.Json(new { error = "execution_environment_not_found" }, statusCode: StatusCodes.Status404NotFound);
            }
            // Browser environments, and any environment without a machine, cannot be driven
            // through the daemon and are rejected with 409.
            if (environment.Kind == "browser" ||
                string.IsNullOrWhiteSpace(environment.MachineId))
            {
                return Results.Json(
                    new { error = "daemon_backed_environment_required" },
                    statusCode: StatusCodes.Status409Conflict);
            }
            // The comparison is ordinal, so "Running" or "running " fails this check and the
            // actual state is returned with the error.
            if (!string.Equals(
                    environment.LifecycleState,
                    "running",
                    StringComparison.Ordinal))
            {
                return Results.Json(
                    new
                    {
                        error = "execution_environment_not_running",
                        state = environment.LifecycleState,
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }

            var machineId = environment.MachineId;
            var controlRoute = await EnsureMachineControlRouteAsync(http, auth, homeDir, client.AccountId, machineId)
                .ConfigureAwait(false);
            if (controlRoute != null) return controlRoute;

            var requestedRoot = body.Root;
            string root;
            if (environment.Kind == "host")
            {
                // For host environments an explicit root in the body takes precedence. Only when
                // it is blank does the machine's stored project root apply.
                var machineRoot = string.IsNullOrWhiteSpace(requestedRoot)
                    ? await authDatabase.GetMachineProjectRootAsync(
                            client.AccountId,
                            machineId,
                            http.RequestAborted)
                        .ConfigureAwait(false)
                    : requestedRoot;
                if (string.IsNullOrWhiteSpace(machineRoot))
                {
                    return Results.Json(new { error = "machine_project_root_missing" }, statusCode: StatusCodes.Status409Conflict);
                }
                if (!ExecutionTargetPathPolicy.TryNormalizeAbsolute(machineRoot, out root))
                {
                    return Results.Json(new { error = "machine_project_root_invalid" }, statusCode: StatusCodes.Status409Conflict);
                }
            }
            else
            {
                // Non-host environments need a persistent root before any workspace path can be
                // derived.
                if (string.IsNullOrWhiteSpace(environment.PersistentRoot))
                {
                    return Results.Json(new { error = "execution_environment_not_reconciled" }, statusCode: StatusCodes.Status409Conflict);
                }
                // The base workspace root comes from the path policy applied to "workspaces"
                // against the persistent root. A policy failure here is an environment problem
                // (409), not a caller error.
                if (!ExecutionTargetPathPolicy.TryResolveWithin(
                        environment.PersistentRoot,
                        "workspaces",
                        out var workspaceRoot))
                {
                    return Results.Json(new { error = "execution_environment_root_invalid" }, statusCode: StatusCodes.Status409Conflict);
                }
                // With no requested root, the workspace base itself becomes the root.
                if (string.IsNullOrWhiteSpace(requestedRoot))
                {
                    root = workspaceRoot;
                }
                else if (!ExecutionTargetPathPolicy.TryResolveWithin(workspaceRoot, requestedRoot, out root))
                {
                    return Results.Json(new { error = "root_not_allowed" }, statusCode: StatusCodes.Status400BadRequest);
                }
            }

            // Unlike the machine endpoint, the RPC targets this environment's id rather than the
            // machine's host environment.
            var health = await ValidateWorkspaceEnsureAsync(
                    () => InvokeDaemonMachineRpcAsync(
                        daemonRouter,
                        homeDir,
                        client.AccountId,
                        machineId,
                        environment.Id,
                        root,
                        "workspace.ensure",
                        new { },
                        http.RequestAborted),
                    http.RequestAborted,
                    "execution_environment_root_unavailable")
                .ConfigureAwait(false);
            if (health != null) return health;

            var context = store.EnsureMachineControlContext(
                client.AccountId,
                machineId,
                environment.Id,
                root);
            // The lease is keyed by this environment's id, so the busy result is specific to the
            // environment and not to the whole machine.
            if (!coordinationStore.TryAcquireWriterLease(
                    client.AccountId,
                    context.ProjectId,
                    environment.Id,
                    false,
                    WriterLeaseDurationMs,
                    out _,
                    out _))
            {
                return Results.Json(new { error = "execution_environment_control_busy" }, statusCode: StatusCodes.Status409Conflict);
            }
            // The response also includes the environment and machine ids, since the caller
            // supplied only the environment id.
            return Results.Json(new
            {
                executionEnvironmentId = environment.Id,
                machineId,
                projectId = context.ProjectId,
                workspaceId = context.WorkspaceId,
                sessionId = context.SessionId,
                root = context.Root,
            }, JsonOptions);
        }
    }
}
