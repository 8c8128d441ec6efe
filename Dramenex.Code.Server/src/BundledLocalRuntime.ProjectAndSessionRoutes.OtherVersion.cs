using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    // Left out of the build (NotYetBuilt): handlers of the first commit's map (BundledLocalRuntime.ProjectAndSessionRoutes), moved
    // here unchanged, that repeat the handlers MapProjectAndSessionRoutes now routes their paths to: EndpointHandlers
    // (.SessionHandlers), AccountRouteHandlers (.IntegrationHandlers), the analytics and managed-provider handlers (.AnalyticsHandlers), the account defaults,
    // kv and analytics maps of .AccountDefaultsAndAnalyticsRoutes, HandleDeviceHeartbeat and StartCodeSessionAsync (.StartCodeSession).
    private static void MapProjectAndSessionRouteRepeats(
        WebApplication app,
        string homeDir,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        InstalledStorageProviderRegistry storageProviders,
        CellCoordinationStore coordinationStore,
        ExecutionEnvironmentStore environmentStore,
        ControlEventPublisher controlEvents)
    {
        app.MapPost("/v1/sessions", async (HttpContext context, DeviceAuthService deviceAuth, CreateSessionBody body) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            return Results.Json(
                store.CreateSession(actor.AccountId, body, ResolveRequestDeviceId(context), GetRequiredMachineHeader(context)),
                statusCode: StatusCodes.Status201Created);
        });

        app.MapPost("/v1/sessions/import", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            await deviceAuth.RequireAccountOrDeviceAsync(GetBearerToken(context), GetDeviceId(context));
            return Results.Problem(
                detail: "Session import must be completed on the source owner machine. This server can serve the package, but must not ignore or guess the original device and environment binding.",
                statusCode: StatusCodes.Status400BadRequest);
        });

        app.MapDelete("/v1/sessions/{sessionId}", async (HttpContext context, DeviceAuthService deviceAuth, string sessionId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            await blockIfCoordinationStoreActive.WaitIfActiveAsync(context.RequestAborted);
            var removedCodeSession = await codeCoreRuntimeObject.TryUnregisterSessionAsync(sessionId, context.RequestAborted);
            store.DeleteSession(actor.AccountId, sessionId);
            return Results.Ok(new
            {
                sessionId = NormalizeRequired(sessionId, nameof(sessionId)),
                removed = true,
                codeSessionRemoved = removedCodeSession,
            });
        });

        app.MapPost("/v1/sessions/{sessionId}/archive", async (HttpContext context, DeviceAuthService deviceAuth, string sessionId, ArchiveSessionBody body) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            return Results.Ok(store.SetSessionArchived(actor.AccountId, sessionId, body.Archived));
        });

        app.MapPatch("/v1/sessions/{sessionId}/metadata", async (HttpContext context, DeviceAuthService deviceAuth, string sessionId, UpdateSessionMetadataBody body) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            return Results.Ok(store.UpdateSessionMetadata(actor.AccountId, sessionId, body.Name, body.Visibility));
        });

        app.MapPatch("/v1/sessions/{sessionId}/agent-state", async (HttpContext context, DeviceAuthService deviceAuth, string sessionId, UpdateSessionAgentStateBody body) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            return Results.Ok(store.UpdateSessionAgentState(actor.AccountId, sessionId, body.State));
        });

        app.MapPost("/v1/sessions/{sessionId}/active", async (HttpContext context, DeviceAuthService deviceAuth, string sessionId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            return Results.Ok(store.SetSessionActive(actor.AccountId, sessionId));
        });

        app.MapPost("/v1/sessions/{sessionId}/attention", async (HttpContext context, DeviceAuthService deviceAuth, string sessionId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            return Results.Ok(store.ClearSessionAttention(actor.AccountId, sessionId));
        });

        app.MapPost("/v1/devices/self/heartbeat", async (
            HttpContext context,
            DeviceAuthService deviceAuth
        ) =>
        {
            var actor = await RequireRestAccountAsync(context, deviceAuth);
            var device = await deviceAuth.RecordDeviceHeartbeatAsync(actor.AccountId, actor.DeviceId);
            return Results.Ok(new RuntimeDeviceRegistrationResponse(device));
        });

        app.MapPost("/v1/sessions/{sessionId}/handoff", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string sessionId,
            SessionHandoffBody body,
            CancellationToken ct) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            return Results.Ok(await ForkSessionAsync(actor, sessionId, body, ct));
        });

        app.MapGet("/v1/integrations", (HttpContext context, DeviceAuthService deviceAuth, AccountAuthorizationPolicy accountAuthorization) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            OptionalAccountContextHasMachineContext(context, accountAuthorization);
            return Results.Ok(new
            {
                items = store.ListIntegrations(actor.AccountId),
            });
        });

        app.MapPost("/v1/integrations", async (HttpContext context, DeviceAuthService deviceAuth, CreateIntegrationBody body) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var integration = store.CreateIntegration(actor.AccountId, body);

            var normalizedRootUrl = NormalizeOptional(integration.RootUrl);
            if (normalizedRootUrl is not null && managedCliProxyBackend?.AccountBackend is { } managedCliBackend
                && string.Equals(normalizedRootUrl, managedCliBackend.BaseUrl, StringComparison.OrdinalIgnoreCase))
            {
                HttpResponseMessage? reachability = null;
                string? reachabilityError = null;
                try
                {
                    using var probe = new HttpClient(new System.Net.Http.SocketsHttpHandler
                    {
                        Proxy = null,
                        UseProxy = false,
                        ConnectCallback = async (ctx, ct) =>
                        {
                            var socket = new System.Net.Sockets.Socket(
                                System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                            try
                            {
                                await socket.ConnectAsync(
                                    new System.Net.DnsEndPoint("127.0.0.1", managedCliBackend.Port), ct);
                            }
                            catch
                            {
                                socket.Dispose(); throw;
                            }
                            return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
                        },
                    });
                    var probeUrl = normalizedRootUrl.TrimEnd('/') + "/v1/models";
                    using var probeReq = new HttpRequestMessage(HttpMethod.Get, probeUrl);
                    reachability = await probe.SendAsync(probeReq,
                        new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
                }
                catch (Exception ex)
                {
                    reachabilityError = ex.GetType().Name + ": " + ex.Message;
                }

                var reachabilityOk = reachability?.IsSuccessStatusCode == true;
                return Results.Json(new
                {
                    integration,
                    exclusiveBackend = new
                    {
                        providerId = managedCliBackend.ProviderId,
                        backendId = managedCliBackend.ProviderId,
                        baseUrl = managedCliBackend.BaseUrl,
                        port = managedCliBackend.Port,
                        reachable = reachabilityOk,
                    },
                }, RestJsonOptions.Default, statusCode: StatusCodes.Status201Created);
            }

            return Results.Json(new { integration }, RestJsonOptions.Default, statusCode: StatusCodes.Status201Created);
        });

        app.MapPatch("/v1/integrations/{id}", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string id,
            UpdateIntegrationBody body) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var integration = store.UpdateIntegration(actor.AccountId, id, body);

            var normalizedRootUrl = NormalizeOptional(integration.RootUrl);
            if (normalizedRootUrl is not null && managedCliProxyBackend?.AccountBackend is { } managedCliBackend
                && string.Equals(normalizedRootUrl, managedCliBackend.BaseUrl, StringComparison.OrdinalIgnoreCase))
            {
                HttpResponseMessage? reachability = null;
                string? reachabilityError = null;
                try
                {
                    using var probe = new HttpClient(new System.Net.Http.SocketsHttpHandler
                    {
                        Proxy = null,
                        UseProxy = false,
                        ConnectCallback = async (ctx, ct) =>
                        {
                            var socket = new System.Net.Sockets.Socket(
                                System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                            try
                            {
                                await socket.ConnectAsync(
                                    new System.Net.DnsEndPoint("127.0.0.1", managedCliBackend.Port), ct);
                            }
                            catch
                            {
                                socket.Dispose(); throw;
                            }
                            return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
                        },
                    });
                    var probeUrl = normalizedRootUrl.TrimEnd('/') + "/v1/models";
                    using var probeReq = new HttpRequestMessage(HttpMethod.Get, probeUrl);
                    reachability = await probe.SendAsync(probeReq,
                        new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
                }
                catch (Exception ex)
                {
                    reachabilityError = ex.GetType().Name + ": " + ex.Message;
                }

                var reachabilityOk = reachability?.IsSuccessStatusCode == true;
                return Results.Json(new
                {
                    integration,
                    exclusiveBackend = new
                    {
                        providerId = managedCliBackend.ProviderId,
                        backendId = managedCliBackend.ProviderId,
                        baseUrl = managedCliBackend.BaseUrl,
                        port = managedCliBackend.Port,
                        reachable = reachabilityOk,
                    },
                }, RestJsonOptions.Default);
            }

            return Results.Ok(new { integration });
        });

        app.MapDelete("/v1/integrations/{id}", async (HttpContext context, DeviceAuthService deviceAuth, string id) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            return Results.Ok(new { integrationId = id, deleted = store.DeleteIntegration(actor.AccountId, id) });
        });

        app.MapGet("/v1/account/defaults", (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var defaults = store.GetAccountDefaults(actor.AccountId);
            return Results.Ok(new
            {
                defaults,
                summaries = store.GetAccountDefaultsSummary(
                    actor.AccountId,
                    defaults.SelectedLlmProviderId,
                    defaults.SelectedLlmModelId),
            });
        });

        app.MapPut("/v1/account/defaults", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var body = await ReadOptionalJsonAsync<Dictionary<string, JsonElement>>(context.Request, context.RequestAborted) is { } values
                ? new AccountPreferenceDefaultsBody
                {
                    SelectedLlmProviderId = values.TryGetValue("selectedLlmProviderId", out var provider)
                        ? JsonString(provider)
                        : NormalizeOptional(HeaderValue(context.Request, "x-dramenex-provider-id")),
                    SelectedLlmModelId = values.TryGetValue("selectedLlmModelId", out var model)
                        ? JsonString(model)
                        : NormalizeOptional(HeaderValue(context.Request, "x-dramenex-model-id")),
                    SelectedBuiltInExecutionEnvironmentId = values.TryGetValue("selectedBuiltInExecutionEnvironmentId", out var value) ? JsonString(value) : null,
                    SelectedAgentId = values.TryGetValue("selectedAgentId", out var agent) ? JsonString(agent) : null,
                    DefaultSessionDetail = values.TryGetValue("defaultSessionDetail", out var detail) ? JsonString(detail) : null,
                    ProjectDesignerService = values.TryGetValue("projectDesignerService", out var projectDesignerService)
                        && projectDesignerService.ValueKind == JsonValueKind.Object
                        && projectDesignerService.TryGetProperty("serviceSlug", out var serviceSlug)
                        ? JsonString(serviceSlug)
                        : null,
                }
                : new AccountPreferenceDefaultsBody
                {
                    SelectedLlmProviderId = NormalizeOptional(HeaderValue(context.Request, "x-dramenex-provider-id")),
                    SelectedLlmModelId = NormalizeOptional(HeaderValue(context.Request, "x-dramenex-model-id")),
                };
            var defaults = store.UpdateAccountDefaults(
                actor.AccountId,
                body.SelectedBuiltInExecutionEnvironmentId,
                body.SelectedLlmProviderId,
                body.SelectedLlmModelId,
                body.SelectedAgentId,
                body.DefaultSessionDetail,
                body.ProjectDesignerService);
            return Results.Ok(new
            {
                defaults,
                summaries = store.GetAccountDefaultsSummary(
                    actor.AccountId,
                    defaults.SelectedLlmProviderId,
                    defaults.SelectedLlmModelId),
            });
        });

        app.MapGet("/v1/kv/{key}", (HttpContext context, DeviceAuthService deviceAuth, string key) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var value = store.GetKeyValue(actor.AccountId, key);
            return value is null
                ? Results.NotFound()
                : Results.Ok(new { key = NormalizeKvKey(key), value });
        });

        app.MapGet("/v1/kv", (HttpContext context, DeviceAuthService deviceAuth, string? prefix, int? limit) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            return Results.Ok(new
            {
                items = store.ListKeyValues(actor.AccountId, prefix, limit) ?? [],
            });
        });

        app.MapGet("/v1/analytics/summary", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            AdvanceEffectiveRequestClock(context);
            var request = ResolveAnalyticsRequest(context, actor);
            var summary = await analyticsDb.Summary.SummaryAsync(request, context.RequestAborted);
            return Results.Json(ApiAnalyticsSummary(summary), RestJsonOptions.Default);
        });

        app.MapGet("/v1/analytics/tools", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            AdvanceEffectiveRequestClock(context);
            var request = ResolveAnalyticsRequest(context, actor);
            var items = await analyticsDb.Summary.ToolUsageAsync(request, context.RequestAborted);
            return Results.Json(new
            {
                items = items.Select(item => new
                {
                    tool = item.ToolName,
                    count = item.Count,
                    totalAmount = item.TotalAmount,
                    durationMs = item.DurationMs,
                    failed = item.Failed,
                    source = item.Source,
                }),
            }, RestJsonOptions.Default);
        });

        app.MapGet("/v1/analytics/turns", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            AdvanceEffectiveRequestClock(context);
            var request = ResolveAnalyticsRequest(context, actor);
            var items = await analyticsDb.Summary.TurnsAsync(request, context.RequestAborted);
            return Results.Json(new
            {
                items = items.Select(item => new
                {
                    eventId = item.TurnId,
                    sessionId = item.SessionId,
                    projectId = item.ProjectId,
                    workspaceId = item.WorkspaceId,
                    durationMs = item.DurationMs,
                    command = item.CommandName,
                    source = item.Source,
                    timestamp = item.ObservedUtc.ToString("O"),
                    messageId = item.MessageId,
                }),
            }, RestJsonOptions.Default);
        });

        app.MapGet("/v1/analytics/heatmap", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            AdvanceEffectiveRequestClock(context);
            var request = ResolveAnalyticsRequest(context, actor);
            var items = await analyticsDb.Summary.HeatmapAsync(request, context.RequestAborted);
            return Results.Json(new { items = items.Select(item => new { x = item.Weekday, y = item.Hour, value = item.Value, date = item.Date }) }, RestJsonOptions.Default);
        });

        app.MapGet("/v1/analytics/home", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            AdvanceEffectiveRequestClock(context);
            var request = ResolveHomeAnalyticsRequest(context, actor);
            var summary = await analyticsDb.Summary.SummaryAsync(request, context.RequestAborted);
            var heatmap = await analyticsDb.Summary.HeatmapAsync(request, context.RequestAborted);
            var recentActivity = await analyticsDb.Summary.RecentActivityAsync(request, context.RequestAborted);
            return Results.Json(new
            {
                seenAt = request.StartUtc.ToString("O"),
                period = request.Period,
                summary = ApiAnalyticsHomeSummary(summary, request),
                recentActivity = recentActivity.Select(item => new
                {
                    id = item.SourceEventId,
                    kind = item.EventKind,
                    title = item.Title,
                    detail = item.Detail,
                    timeAgo = item.TimeAgo,
                    sessionId = item.SessionId,
                    agent = item.Agent,
                }),
                heatmap = new
                {
                    value = $"{heatmap.WeekdayCount(6)}{heatmap.WeekdayCount(0)}{heatmap.WeekdayCount(1)}{string.Join("", Enumerable.Range(7, 12).Select(hour => heatmap.HourCount(hour)))}",
                },
            }, RestJsonOptions.Default);
        });

        app.MapGet("/v1/analytics/daily", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            AdvanceEffectiveRequestClock(context);
            var request = ResolveAnalyticsRequest(context, actor);
            var rows = await analyticsDb.Summary.DailyAsync(request, context.RequestAborted);
            var currentLanguage = HeaderValue(context.Request, "x-dramenex-lang");
            return Results.Json(new
            {
                period = request.Period,
                items = rows.Select(row => ApiAnalyticsDailyRow(row, request, currentLanguage)),
            }, RestJsonOptions.Default);
        });

        app.MapGet("/v1/analytics/model-daily", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            AdvanceEffectiveRequestClock(context);
            var request = ResolveAnalyticsRequest(context, actor);
            var rows = await analyticsDb.Summary.ModelDailyAsync(request, context.RequestAborted);
            var currentLanguage = HeaderValue(context.Request, "x-dramenex-lang");
            return Results.Json(new
            {
                period = request.Period,
                items = rows.Select(row => new
                {
                    date = row.Date.ToString("yyyy-MM-dd"),
                    dateLabel = AnalyticsDateLabel(row.Date, request.Period, currentLanguage),
                    agent = row.Agent,
                    key = row.LocationKey,
                    model = ApiAnalyticsLocation(row.Agent, row.LocationKey),
                    tokens = row.TokenTotal,
                    cost = row.CostTotal,
                    input = row.InputTokens,
                    output = row.OutputTokens,
                    reasoning = row.ReasoningTokens,
                    cacheRead = row.CacheReadTokens,
                    cacheWrite = row.CacheWriteTokens,
                    source = row.Source,
                }),
            }, RestJsonOptions.Default);
        });

        app.MapGet("/v1/analytics/composition", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            AdvanceEffectiveRequestClock(context);
            var request = ResolveAnalyticsRequest(context, actor);
            var items = await analyticsDb.Summary.CompositionAsync(request, context.RequestAborted);
            return Results.Json(new
            {
                items = items.Select(item => new
                {
                    agent = item.ServerId ?? "",
                    model = ApiAnalyticsLocation(item.ServerId, item.LocationKey),
                    tokens = item.TokenTotal,
                    cost = Math.Round(item.CostTotal, 6),
                }),
            }, RestJsonOptions.Default);
        });

        app.MapGet("/v1/projects/{projectId}/analytics", async (HttpContext context, DeviceAuthService deviceAuth, string projectId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            AdvanceEffectiveRequestClock(context);
            if (!store.ProjectExists(actor.AccountId, projectId))
                return Results.Json(new { message = "Project not found." }, RestJsonOptions.Default, statusCode: StatusCodes.Status404NotFound);

            var request = ResolveAnalyticsRequest(context, actor, projectId: projectId);
            var summary = await analyticsDb.Summary.ProjectAnalyticsAsync(request, context.RequestAborted);
            return Results.Json(new
            {
                summary = ApiProjectAnalyticsSummary(summary, request),
                period = request.Period,
            }, RestJsonOptions.Default);
        });

        app.MapGet("/v1/analytics/agents", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            AdvanceEffectiveRequestClock(context);
            var request = ResolveAnalyticsRequest(context, actor);
            var catalog = await analyticsDb.Summary.AgentsAsync(request, context.RequestAborted);
            return Results.Json(new
            {
                period = request.Period,
                remoteLoaded = false,
                agents = ApiAnalyticsAgents(catalog),
            }, RestJsonOptions.Default);
        });

        app.MapGet("/v1/analytics/session/{sessionId}/breakdown", async (HttpContext context, DeviceAuthService deviceAuth, string sessionId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            await using var codeCoreScope = codeCoreRuntimeObject.Enter();
            AdvanceEffectiveRequestClock(context);
            if (await codeCoreRuntimeObject.GetSessionAsync(sessionId, context.RequestAborted) is not { } codeSession)
                return Results.Json(new { message = "Session not found." }, RestJsonOptions.Default, statusCode: StatusCodes.Status404NotFound);

            var request = ResolveAnalyticsRequest(context, actor, sessionId: codeSession.SessionId, projectId: codeSession.ProjectId);
            var breakdown = await analyticsDb.Summary.SessionBreakdownAsync(request, context.RequestAborted);
            return Results.Json(new
            {
                sessionId = codeSession.SessionId,
                period = request.Period,
                executionLocation = JsonClientOrchestrator.NormalizeNullable(breakdown.ExecutionLocation),
                harness = JsonClientOrchestrator.NormalizeNullable(breakdown.Harness),
                model = JsonClientOrchestrator.NormalizeNullable(breakdown.Model),
                usage = new
                {
                    promptTokens = breakdown.PromptTokens,
                    completionTokens = breakdown.CompletionTokens,
                    reasoningTokens = breakdown.ReasoningTokens,
                    cacheReadTokens = breakdown.CacheReadTokens,
                    cacheWriteTokens = breakdown.CacheWriteTokens,
                    totalTokens = breakdown.TotalTokens,
                    cost = breakdown.Cost,
                },
            }, RestJsonOptions.Default);
        });

        app.MapPost("/v1/agent-sessions", async (HttpContext context, StartCodeSessionBody? body) =>
            (await httpBoundaryAdapter.Wrap(() =>
                codeCoreRuntimeObject.ExecuteAgentSessionsApiAsync(CodeCoreRuntimeFacade.GetCodeCoreRequestActor(context, store).AccountId, () => StartAgentSessionApiAsync(context, body)))).ToResult());

        app.MapGet("/v1/integrations/{id}/managed-runtime", async (HttpContext context, DeviceAuthService deviceAuth, ManagedCliProxyAccountService managedCliProxyAccounts, string id) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var normalizedId = NormalizeRequired(id, nameof(id));
            var integration = store.GetIntegration(actor.AccountId, normalizedId);
            if (!IsManagedCliProxyIntegration(integration))
                throw DeviceAuthException.Validation("Integration is not a managed CLIProxyAPI runtime.", "managed_runtime_required");

            var observation = managedCliProxyAccounts.ObserveDbRuntime(normalizedId);
            var runtime = BuildManagedCliProxyRuntime(normalizedId, observation.HostRuntime, observation.GuestRuntime, observation.Contracts);
            return Results.Ok(new { ok = true, integration, runtime });
        });

        app.MapGet("/v1/llm/cliproxy/discovery", async (HttpContext context, DeviceAuthService deviceAuth, ManagedCliProxyAccountService managedCliProxyAccounts) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var loaded = await managedCliProxyAccounts.LoadAsync(actor.AccountId, context.RequestAborted);
            string? error = null;
            try
            {
                var managementKey = loaded.RequiresDbDisabledReconcile
                    ? managedCliProxyAccounts.ArmancioIntegration?.ResolveManagementKey() ?? loaded.Integration.ApiKey
                    : loaded.Integration.ApiKey;
                await managedCliProxyAccounts.RefreshProxyAccountsAsync(managementKey, context.RequestAborted);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            var providers = await managedCliProxyAccounts.BuildProvidersAsync(actor.AccountId, context.RequestAborted);
            return Results.Ok(new
            {
                ok = true,
                providers,
                error,
            });
        });

        app.MapPost("/v1/integrations/{id}/managed-runtime/restart", async (HttpContext context, DeviceAuthService deviceAuth, ManagedCliProxyAccountService managedCliProxyAccounts, string id) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var normalizedId = NormalizeRequired(id, nameof(id));
            var integration = store.GetIntegration(actor.AccountId, normalizedId);
            if (!IsManagedCliProxyIntegration(integration))
                throw DeviceAuthException.Validation("Integration is not a managed CLIProxyAPI runtime.", "managed_runtime_required");

            var operation = await managedCliProxyAccounts.RestartStaticAsync(normalizedId, context.RequestAborted);
            store.MarkIntegrationPublishState(actor.AccountId, normalizedId, "restarted");
            var refreshed = store.GetIntegration(actor.AccountId, normalizedId) ?? integration;
            return Results.Ok(new { ok = true, operation, integration = refreshed, runtime = refreshed.ManagedRuntime });
        });

        app.MapPost("/v1/integrations/{id}/managed-runtime/update", async (HttpContext context, DeviceAuthService deviceAuth, ManagedCliProxyAccountService managedCliProxyAccounts, string id) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var normalizedId = NormalizeRequired(id, nameof(id));
            var integration = store.GetIntegration(actor.AccountId, normalizedId);
            if (!IsManagedCliProxyIntegration(integration))
                throw DeviceAuthException.Validation("Integration is not a managed CLIProxyAPI runtime.", "managed_runtime_required");

            var operation = await managedCliProxyAccounts.UpdateStaticAsync(normalizedId, context.RequestAborted);
            store.MarkIntegrationPublishState(actor.AccountId, normalizedId, "updated");
            var refreshed = store.GetIntegration(actor.AccountId, normalizedId) ?? integration;
            return Results.Ok(new { ok = true, operation, integration = refreshed, runtime = refreshed.ManagedRuntime });
        });
    }

    // Moved unchanged from BundledLocalRuntime.AnalyticsHandlers: repeats the built StartCodeSessionAsync (.StartCodeSession).
    private static Task<IResult> StartCodeSessionAsync(
        HttpContext http,
        StartCodeSessionBody body)
    {
        // Delegates to the shared session start with null as the third argument.
        return StartSessionAsync(http, body, null);
    }
}
