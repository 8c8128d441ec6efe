using System.Text.Json;
using Dramenex.Extensions.Abstractions;

namespace Dramenex.Code.Server;

/// <summary>
/// What the map of projects, sessions and integrations (BundledLocalRuntime.2.Projects) and its handler
/// classes (.29 EndpointHandlers, .31 AccountRouteHandlers, .LlmProviders BundledLocalClientRouteApplication)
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

    private sealed partial class BundledLocalClientRouteApplication(
        string homeDir,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        CellCoordinationStore coordinationStore,
        ExecutionEnvironmentStore environmentStore,
        ControlEventPublisher controlEvents);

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
}
