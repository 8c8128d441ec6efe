using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dramenex.Analytics.Db;
using Dramenex.Auth;
using Dramenex.Extensions.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// What the map of projects, sessions and integrations (BundledLocalRuntime.ProjectAndSessionRoutes) and its handler
/// classes (.SessionHandlers EndpointHandlers, .IntegrationHandlers AccountRouteHandlers, .LlmProviders BundledLocalClientRouteApplication)
/// use and that stood nowhere.
/// </summary>
internal static partial class BundledLocalRuntime
{
    private sealed partial class EndpointHandlers(
        BundledLocalDataStore store,
        ControlEventPublisher controlEvents,
        CellCoordinationStore coordinationStore);

    private sealed partial class AccountRouteHandlers(
        string homeDir,
        BundledLocalDataStore store,
        CellCoordinationStore coordinationStore,
        ExecutionEnvironmentStore environmentStore);

    /// <summary>
    /// The devices a live event goes to for a delivery target (ResolveDeliveryTarget): null means every
    /// device of the account. "activeDevice" picks the online device in front (foreground first, then the
    /// most recently active), "desktopsFirst" the online desktops; with no such device online, all devices.
    /// </summary>
    private static IReadOnlySet<string>? ChooseTargetDevices(
        IReadOnlyDictionary<string, DevicePresence> presence,
        string deliveryTarget)
    {
        var online = presence.Where(entry => entry.Value.Online).ToList();
        var chosen = deliveryTarget switch
        {
            "activeDevice" => online
                .OrderByDescending(entry => entry.Value.Foreground)
                .ThenByDescending(entry => entry.Value.LastActiveAtMs)
                .Take(1)
                .ToList(),
            "desktopsFirst" => online.Where(entry => IsDesktopPlatform(entry.Value.Platform)).ToList(),
            _ => [],
        };
        return chosen.Count == 0
            ? null
            : chosen.Select(entry => entry.Key).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>An imported message keeps its own createdAt when it has one, else the import time.</summary>
    private static long ImportMessageCreatedAt(ImportSessionMessageItem message, long now) =>
        message.CreatedAt is > 0 ? message.CreatedAt.Value : now;

    private static bool IsLocalLiteRtProvider(string? provider) =>
        string.Equals(provider, ReservedImplementationIds.LocalLiteRt, StringComparison.Ordinal);

    /// <summary>True for a missing or blank payload and for "{}"; anything else, unparsable text too, is not empty.</summary>
    private static bool IsEmptyJsonObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return true;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && !document.RootElement.EnumerateObject().Any();
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The analytics scope of a request (AnalyticsRollupReader's scope and scope id): the query's "scope"
    /// ("project" or "session", else the whole account) and "scopeId".
    /// </summary>
    private static (string Scope, string ScopeId) ReadScope(HttpContext http)
    {
        var scope = http.Request.Query["scope"].ToString();
        return (string.IsNullOrWhiteSpace(scope) ? "account" : scope.Trim(), http.Request.Query["scopeId"].ToString().Trim());
    }

    /// <summary>
    /// One analytics event a client posts (POST /v1/analytics/events): its kind as the analytics database
    /// counts it ("Usage", "ToolCallEnded", "AgentTurnEnded", ...), the session it belongs to and its measures.
    /// </summary>
    private sealed record AnalyticsEventBody(
        string? Kind,
        string? SessionId,
        string? MachineId,
        string? TurnId,
        string? AgentId,
        string? Model,
        string? Provider,
        string? ToolName,
        string? MessageType,
        bool? IsError,
        long? PromptTokens,
        long? CompletionTokens,
        long? TotalTokens,
        long? ReasoningTokens,
        long? CacheReadTokens,
        long? CacheWriteTokens,
        long? CostMicros,
        long? DurationMs,
        long? ProviderDurationMs,
        long? AtUnixMs);

    /// <summary>
    /// The analytics row of a posted event: account, project and workspace come from the caller's own
    /// session (another account's session is not found), the time from the body or the request clock.
    /// </summary>
    private static Task<AnalyticsEventRow> ResolveAnalyticsEventRequestAsync(HttpContext context, AccountActor actor, AnalyticsEventBody body)
    {
        var kind = NormalizeOptional(body.Kind) ?? throw DeviceAuthException.Validation("kind is required.", "kind_required");
        var sessionId = NormalizeOptional(body.SessionId) ?? throw DeviceAuthException.Validation("sessionId is required.", "session_id_required");
        var session = context.RequestServices.GetRequiredService<BundledLocalDataStore>().FindSession(actor.AccountId, sessionId)
            ?? throw DeviceAuthException.NotFound("Session was not found on this server.", "session_not_found");
        var at = body.AtUnixMs is > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(body.AtUnixMs.Value) : GetRequestClock(context).UtcNow;
        var provider = NormalizeOptional(body.Provider);
        return Task.FromResult(new AnalyticsEventRow
        {
            AccountId = actor.AccountId,
            SessionId = session.Id,
            ProjectId = session.ProjectId,
            WorkspaceId = session.WorkspaceId,
            MachineId = NormalizeOptional(body.MachineId),
            TurnId = NormalizeOptional(body.TurnId),
            AgentId = NormalizeOptional(body.AgentId),
            Kind = kind,
            Model = NormalizeOptional(body.Model),
            Provider = provider,
            ProviderIdentityKnown = provider is not null,
            ToolName = NormalizeOptional(body.ToolName),
            MessageType = NormalizeOptional(body.MessageType),
            IsError = body.IsError == true,
            PromptTokens = body.PromptTokens ?? 0,
            CompletionTokens = body.CompletionTokens ?? 0,
            TotalTokens = body.TotalTokens ?? (body.PromptTokens ?? 0) + (body.CompletionTokens ?? 0),
            ReasoningTokens = body.ReasoningTokens ?? 0,
            ReasoningTokensKnown = body.ReasoningTokens is not null,
            CacheReadTokens = body.CacheReadTokens ?? 0,
            CacheReadTokensKnown = body.CacheReadTokens is not null,
            CacheWriteTokens = body.CacheWriteTokens ?? 0,
            CacheWriteTokensKnown = body.CacheWriteTokens is not null,
            CostMicros = body.CostMicros ?? 0,
            CostKnown = body.CostMicros is not null,
            DurationMs = body.DurationMs,
            ProviderDurationMs = body.ProviderDurationMs,
            AtUnixMs = at.ToUnixTimeMilliseconds(),
            Day = at.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        });
    }

    /// <summary>The analytics database (Dramenex.Analytics.Db) as the map's handlers reach it.</summary>
    private sealed class RouteAnalyticsDb(IServiceProvider services)
    {
        public RouteAnalyticsEvents Events { get; } = new(services);
    }

    /// <summary>
    /// Appends go through the analytics write queue, whose writer stores them in a batch; with analytics
    /// disabled (no queue) or a full queue the event is not accepted.
    /// </summary>
    private sealed class RouteAnalyticsEvents(IServiceProvider services)
    {
        public Task<object> AppendAsync(AnalyticsEventRow row, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (services.GetService<AnalyticsWriteQueue>() is not { } queue)
                return Task.FromResult<object>(new { accepted = false, reason = "analytics_unavailable" });
            var dropped = queue.Dropped;
            queue.TryEnqueue(row);
            return Task.FromResult<object>(queue.Dropped == dropped
                ? new { accepted = true, kind = row.Kind, sessionId = row.SessionId, atUnixMs = row.AtUnixMs }
                : new { accepted = false, reason = "analytics_queue_full" });
        }

        /// <summary>
        /// The account's stored events in the request's window, newest first, each with its columns
        /// as a payload (sessionId, projectId, workspaceId, agent, model, provider, usage); none when
        /// analytics is disabled.
        /// </summary>
        public async Task<IReadOnlyList<AnalyticsEventRecord>> QueryAsync(AnalyticsRequest request, CancellationToken cancellationToken)
        {
            if (services.GetService<IDbContextFactory<AnalyticsDbContext>>() is not { } factory)
                return [];
            await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var start = request.StartUtc.ToUnixTimeMilliseconds();
            var end = request.EndUtc.ToUnixTimeMilliseconds();
            var rows = await db.Events.AsNoTracking()
                .Where(row => row.AccountId == request.AccountId && row.AtUnixMs >= start && row.AtUnixMs <= end)
                .OrderByDescending(row => row.AtUnixMs)
                .Take(request.Limit)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            return rows.Select(row => new AnalyticsEventRecord(
                row.Id,
                row.Kind,
                row.SessionId,
                DateTimeOffset.FromUnixTimeMilliseconds(row.AtUnixMs),
                new JsonObject
                {
                    ["sessionId"] = row.SessionId,
                    ["projectId"] = row.ProjectId,
                    ["workspaceId"] = row.WorkspaceId,
                    ["serverId"] = row.MachineId,
                    ["agent"] = row.AgentId,
                    ["model"] = row.Model,
                    ["source"] = row.Provider,
                    ["usage"] = new JsonObject
                    {
                        ["promptTokens"] = row.PromptTokens,
                        ["completionTokens"] = row.CompletionTokens,
                        ["totalTokens"] = row.TotalTokens,
                        ["costMicros"] = row.CostMicros,
                    },
                })).ToArray();
        }
    }

    private sealed record AnalyticsEventRecord(long EventId, string EventKind, string EntityId, DateTimeOffset ObservedUtc, JsonObject? PayloadJson);

    /// <summary>An analytics read's account, window (period "Nd", default 30d, or "all"), app filter and row cap.</summary>
    private sealed record AnalyticsRequest(string AccountId, string Period, DateTimeOffset StartUtc, DateTimeOffset EndUtc, string? AppQuery, int Limit);

    private static AnalyticsRequest ResolveAnalyticsRequest(HttpContext context, AccountActor actor, int queryLimit)
    {
        var period = NormalizeOptional(context.Request.Query["period"].ToString()) ?? "30d";
        var end = GetRequestClock(context).UtcNow;
        var start = period == "all"
            ? DateTimeOffset.UnixEpoch
            : end.AddDays(-(int.TryParse(period.TrimEnd('d'), out var days) && days > 0 ? days : 30));
        return new AnalyticsRequest(actor.AccountId, period, start, end, NormalizeOptional(context.Request.Query["app"].ToString()), queryLimit);
    }

    private static string? JsonValueAt(JsonNode? json, string path) => JsonValueAt(json?.ToJsonString(), path);

    private static string? Nullable(string? value) => NormalizeOptional(value);

    internal sealed partial record CreateProjectBody
    {
        /// <summary>The project part; a body that sends only its title and workspace reads as one.</summary>
        public ProjectCreateDraft? Project { get => field ?? (Title is null ? null : new ProjectCreateDraft(Title, Workspace)); init; }
    }

    /// <summary>The project bootstrap's device, canonical path, identity, project and workspace (POST /v1/projects/bootstrap).</summary>
    private sealed partial record BootstrapProjectBody
    {
        [JsonPropertyName("deviceId")] public string? DeviceId { get; init; }
        [JsonPropertyName("canonicalProjectPath")] public string? CanonicalProjectPath { get; init; }
        [JsonPropertyName("identity")] public ProjectBootstrapIdentity? Identity { get; init; }
        [JsonPropertyName("project")] public ProjectBootstrapDraft? Project { get; init; }
        [JsonPropertyName("workspace")] public BundledLocalDataStore.CreateWorkspaceInput? Workspace { get; init; }
    }

    /// <summary>The target of a project materialization: a machine, a root path on it and a freshness policy.</summary>
    private sealed partial record MaterializeWorkspaceBody
    {
        [JsonPropertyName("title")] public string? Title { get; init; }
        [JsonPropertyName("targetMachineId")] public string? TargetMachineId { get; init; }
        [JsonPropertyName("targetRootPath")] public string? TargetRootPath { get; init; }
        [JsonPropertyName("freshnessPolicy")] public string? FreshnessPolicy { get; init; }
    }

    /// <summary>A file task: what it moves (source) where (target), with its payload as JSON.</summary>
    private sealed class StartFileTaskBody
    {
        public string? Title { get; init; }
        public required string TaskKind { get; init; }
        public string? SourceType { get; init; }
        public string? SourceId { get; init; }
        public string? TargetType { get; init; }
        public string? TargetId { get; init; }
        public string? PayloadJson { get; init; }
    }

    /// <summary>
    /// The device a project bootstrap is for: the one the body names; else the caller's machine; else, when the
    /// account has a single active machine, that machine; else the calling device.
    /// </summary>
    private static async Task<string> InferProjectBootstrapDeviceIdAsync(HttpContext context, DeviceAuthService deviceAuth, string? deviceId)
    {
        var named = NormalizeOptional(deviceId);
        if (named is not null)
            return named;
        var actor = RequireAccount(context, deviceAuth);
        var machines = (await deviceAuth.ListMachinesForAccountAsync(actor.AccountId, context.RequestAborted)).Machines
            .Where(machine => machine.RevokedAtMs is null)
            .ToArray();
        return machines.FirstOrDefault(machine => machine.MachineId == actor.DeviceId || machine.PrincipalId == actor.DeviceId)?.MachineId
            ?? (machines.Length == 1 ? machines[0].MachineId : actor.DeviceId);
    }

    /// <summary>Bootstraps a project on the environment the body's workspace names (without the project state service).</summary>
    private static object BootstrapProject(this BundledLocalDataStore store, AccountActor actor, BootstrapProjectBody body) =>
        store.BootstrapProject(actor.AccountId, new BundledLocalDataStore.BootstrapProjectInput
        {
            ExecutionEnvironmentId = body.Workspace?.ExecutionEnvironmentId ?? body.ExecutionEnvironmentId,
            Cwd = body.CanonicalProjectPath ?? body.Cwd,
            Model = body.Workspace?.DefaultModel ?? body.Model,
        });

    private sealed record KvSetBody
    {
        public string? Key { get; init; }
        public string? Value { get; init; }
        public long? Size { get; init; }
        public bool? SyncToLan { get; init; }
    }
}
