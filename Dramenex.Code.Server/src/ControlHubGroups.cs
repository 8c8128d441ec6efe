/*
 * Builds the SignalR group names shared by ControlHub and ControlEventPublisher, each a fixed
 * prefix followed by colon-joined ids. The plain builders accept any strings; TryResource and
 * TryResourceFromScope check kind and id and return null when they fail.
 */
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>
/// Group names are the entire fanout security boundary. Both account and device originate
/// from the authenticated principal, never from client-supplied query/body fields.
/// </summary>
internal static class ControlHubGroups
{
    public static string Account(string accountId)
        => "account:" + accountId;

    public static string Device(string accountId, string deviceId)
        => "device:" + accountId + ":" + deviceId;

    public static string WorkflowAccountNotificationDevice(string accountId, string sourceDeviceId, string workflowDeviceId)
        => $"workflow-account-notification:{accountId}:{sourceDeviceId}:{workflowDeviceId}";

    public static string Machine(string accountId, string machineId)
        => "machine:" + accountId + ":" + machineId;

    public static string Application(string accountId, string applicationId)
        => "app:" + accountId + ":" + applicationId;

    /// <summary>
    /// Unchecked; hub and publisher code reach it only through TryResource.
    /// </summary>
    public static string Resource(string accountId, string kind, string id)
        => $"resource:{accountId}:{kind}:{id}";

    /// <summary>
    /// Resource kinds accepted by the strictly validated resource constructor. Clients cannot
    /// supply account IDs, prefixes, or traversal strings; their own account is always prepended.
    /// </summary>
    public static readonly HashSet<string> ResourceKinds = new(StringComparer.Ordinal)
    {
        "project", "workspace", "execution", "conversation", "workflow-run", "machine"
    };

    /// <summary>
    /// Requires a non-blank account, kind and id, a kind listed in ResourceKinds, and an id of at
    /// most 200 characters without ':' or '/'. ("A", "project", "p1") gives
    /// "resource:A:project:p1", while id "x:y" gives null.
    /// </summary>
    public static string? TryResource(string? accountId, string? kind, string? id)
    {
        if (String.IsNullOrWhiteSpace(accountId)
            || String.IsNullOrWhiteSpace(kind)
            || String.IsNullOrWhiteSpace(id)
            || !ResourceKinds.Contains(kind)
            || id.Contains(':', StringComparison.Ordinal)
            || id.Contains('/', StringComparison.Ordinal)
            || id.Length > 200)
            return null;
        return Resource(accountId, kind, id);
    }

    public static string? TryResourceFromScope(string? accountId, object? scope)
    {
        if (scope is null) return null;
        // The scope must serialize to a JSON object, since TryGetProperty throws for other kinds.
        var json = scope as JsonElement? ?? JsonSerializer.SerializeToElement(scope);
        static string? Value(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // Order sets priority: the first key that passes TryResource wins, so a scope with both
        // projectId and executionId yields only the project group, and workflowRunId is preferred
        // over runId.
        foreach (var (kind, value) in new[]
        {
            ("project", Value(json, "projectId")), ("workspace", Value(json, "workspaceId")),
            ("execution", Value(json, "executionId")), ("conversation", Value(json, "conversationId")),
            ("workflow-run", Value(json, "workflowRunId") ?? Value(json, "runId")), ("machine", Value(json, "machineId"))
        })
        {
            var resource = TryResource(accountId, kind, value);
            if (resource is not null) return resource;
        }
        // Fallback: entityType serves as the kind and must itself be in ResourceKinds, so an
        // entityType such as "integration" yields null.
        return TryResource(accountId, Value(json, "entityType"), Value(json, "entityId"));
    }
}
