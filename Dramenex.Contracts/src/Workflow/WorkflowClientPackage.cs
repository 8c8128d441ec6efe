using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// The workflow-client package's commands, the vNext client operation each one is composed onto,
/// which of them mutate, and the guest-view checks: requests are scanned for secrets and host
/// paths, results lose private and secret fields, and a result that still leaks is refused.
/// </summary>
public static class WorkflowClientPackage
{
    public static readonly IReadOnlyDictionary<string, string> CommandToOperation = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["save"] = "saveWorkflowDraft",
        ["publish"] = "publishWorkflowVersion",
        ["createInstance"] = "createWorkflowInstance",
        ["run"] = "runWorkflowNow",
        ["status"] = "getWorkflowStatusBySlug",
        ["catalogs"] = "listWorkflowCatalogs",
        ["cancel"] = "cancelWorkflowRun",
        ["services"] = "listWorkflowServices",
        ["timers"] = "listWorkflowTimers",
        ["humanTasks"] = "listWorkflowHumanTasks",
        ["logs"] = "listWorkflowLogs",
        ["debug"] = "inspectWorkflow",
        ["revisions"] = "listWorkflowVersions",
        ["inputs"] = "validateWorkflowDocument",
        ["pause"] = "pauseWorkflowInstance",
        ["runs"] = "listWorkflowInstanceRuns",
    };

    /// <summary>Every command: the composed ones plus events and replay, which read the event log.</summary>
    public static readonly IReadOnlySet<string> Commands = new HashSet<string>(CommandToOperation.Keys.Append("events").Append("replay"), StringComparer.Ordinal);

    private static readonly HashSet<string> Mutating = new(StringComparer.Ordinal) { "save", "publish", "createInstance", "run", "cancel", "pause" };

    private static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly HashSet<string> PrivateKeys = new(StringComparer.Ordinal) { "privatePayload", "rawEvent", "rawResponse", "rawBody" };

    public static bool IsMutating(string command) => Mutating.Contains(command);

    /// <summary>The first secret, secret-named field or host path in a request, depth first.</summary>
    public static WorkflowVNextClientBoundary? ScanValue(JsonElement value, string path)
    {
        var prefix = path == "/" ? "" : path;
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                var text = value.GetString();
                if (WorkflowVNextClient.LooksLikeSecret(text))
                    return new WorkflowVNextClientBoundary("secret_in_request", "Secret material cannot be sent to the workflow client.", path);
                return text is not null && HostPath.IsMatch(text)
                    ? new WorkflowVNextClientBoundary("host_path_forbidden", "Host paths cannot be sent to the workflow client.", path)
                    : null;
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in value.EnumerateArray())
                    if (ScanValue(item, $"{prefix}/{index++}") is { } found) return found;
                return null;
            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                {
                    if (WorkflowVNextClient.IsSecretFieldName(property.Name))
                        return new WorkflowVNextClientBoundary("secret_in_request", $"Field '{property.Name}' cannot be sent to the workflow client.", prefix + "/" + property.Name);
                    if (ScanValue(property.Value, prefix + "/" + property.Name) is { } found) return found;
                }
                return null;
            default:
                return null;
        }
    }

    /// <summary>A copy without private payload and secret-named fields, at any depth.</summary>
    public static JsonNode Sanitize(JsonNode node)
    {
        var copy = node.DeepClone();
        Strip(copy);
        return copy;
    }

    private static void Strip(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var name in obj.Select(pair => pair.Key).ToList())
                {
                    if (PrivateKeys.Contains(name) || WorkflowVNextClient.IsSecretFieldName(name)) obj.Remove(name);
                    else Strip(obj[name]);
                }
                break;
            case JsonArray array:
                foreach (var item in array) Strip(item);
                break;
        }
    }

    /// <summary>Raw vNext endpoints, secrets or host paths left anywhere in a serialized result.</summary>
    public static bool LooksLikeLeak(string serialized)
        => serialized.Contains("/vnext/", StringComparison.Ordinal)
            || WorkflowVNextClient.LooksLikeSecret(serialized)
            || Regex.IsMatch(serialized, @"[A-Za-z]:\\\\|file://|""/(?:home|Users|root)/", RegexOptions.CultureInvariant);
}
