/*
 * Decides from a workflow version's graph JSON whether a run may go to the provider dispatcher.
 * The graph must be a single-node "job" graph whose node is a valid provider-completion agent, and
 * the run's trigger kind must match the trigger the graph declares. CanDispatchProvider parses the
 * JSON and chains IsProviderGraph with IsAuthorizedFiniteTrigger. IsAuthorizedFiniteTrigger relies
 * on IsSupportedTrigger to check the shape of schedule and event triggers.
 * HasSupportedEventTrigger exposes the event check on its own.
 */
using System.Linq;
using System.Text.Json;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal static class WorkflowVNextDispatchRouting
{
    /// <summary>
    /// The provider dispatcher takes a run when its version's graph is a provider job graph and
    /// the run's trigger kind is one the graph authorizes. Unparseable JSON is false.
    /// </summary>
    public static bool CanDispatchProvider(string triggerKind, string graphJson)
    {
        try
        {
            // The document is disposed when this block ends, which is why every JsonElement taken
            // from it is used only inside the try.
            using var document = JsonDocument.Parse(graphJson);
            return IsProviderGraph(document.RootElement) && IsAuthorizedFiniteTrigger(document.RootElement, triggerKind);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static bool HasSupportedEventTrigger(JsonElement graph)
    {
        return IsSupportedTrigger(graph, "event");
    }

    private static bool IsAuthorizedFiniteTrigger(JsonElement graph, string triggerKind)
    {
        // With no string trigger.kind in the graph, no run trigger kind is authorized.
        if (!graph.TryGetProperty("trigger", out var trigger)
            || trigger.ValueKind != JsonValueKind.Object
            || !trigger.TryGetProperty("kind", out var declaredKind)
            || declaredKind.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var declared = declaredKind.GetString();
        // The run's kind must match the declared kind. For example, a "service-event" run against
        // a graph declaring "event" passes only if the event source checks pass, while a "manual"
        // run against a "schedule" graph fails. A "sub-workflow" run is accepted for any of the
        // three declared kinds that the runner capabilities support, with the same shape checks a
        // direct run of that kind would get.
        return triggerKind switch
        {
            "manual" => declared == "manual",
            "schedule" => declared == "schedule" && IsSupportedTrigger(graph, "schedule"),
            "event" or "service-event" => declared == "event" && HasSupportedEventTrigger(graph),
            "sub-workflow" => declared is "manual" or "event" or "schedule"
                && WorkflowVNextRunnerCapabilities.SupportsTrigger(declared)
                && (declared != "event" || HasSupportedEventTrigger(graph))
                && (declared != "schedule" || IsSupportedTrigger(graph, "schedule")),
            _ => false
        };
    }

    /// <summary>
    /// A provider graph is a single-node "job" graph whose node is a provider-completion agent (a
    /// workflow-agent node runs through the graph dispatcher). Edges may be absent, but if present they must
    /// be an array of exactly ProviderEdgeCount items.
    /// </summary>
    public static bool IsProviderGraph(JsonElement graph)
    {
        // Because && binds tighter than ||, the last clause fails only when an "edges" property
        // exists and is not an array of ProviderEdgeCount items.
        if (graph.ValueKind != JsonValueKind.Object
            || !graph.TryGetProperty("executionProfile", out var profile)
            || profile.ValueKind != JsonValueKind.String
            || profile.GetString() != "job"
            || !graph.TryGetProperty("nodes", out var nodes)
            || nodes.ValueKind != JsonValueKind.Array
            || nodes.GetArrayLength() != WorkflowVNextRunnerCapabilities.ProviderNodeCount
            || graph.TryGetProperty("edges", out var edges)
            && (edges.ValueKind != JsonValueKind.Array || edges.GetArrayLength() != WorkflowVNextRunnerCapabilities.ProviderEdgeCount))
        {
            return false;
        }

        var node = nodes[0];
        // Only the presence of these fields is tested, so a node that carries any of them is
        // rejected even when the value is null or empty.
        if (new[] { "projectId", "project", "workspaceId", "workspace", "targetId", "machine", "target", "sessionId" }
            .Any(field => node.TryGetProperty(field, out _)))
        {
            return false;
        }

        // The checks short-circuit in order, so the prompt length is measured only after the
        // prompt is known to be non-blank. A prompt longer than ProviderMaxPromptLength rejects
        // the graph.
        if (WorkflowVNextAgents.StringProp(node, "kind") != WorkflowVNextRunnerCapabilities.ProviderNodeKind
            || !WorkflowVNextAgents.IsProviderCompletion(node)
            || WorkflowVNextAgents.ResolveCompletion(node) != WorkflowVNextRunnerCapabilities.ProviderCompletion
            || string.IsNullOrWhiteSpace(WorkflowVNextAgents.StringProp(node, "id"))
            || string.IsNullOrWhiteSpace(WorkflowVNextAgents.StringProp(node, "providerAccountId"))
            || string.IsNullOrWhiteSpace(WorkflowVNextAgents.StringProp(node, "model"))
            || string.IsNullOrWhiteSpace(WorkflowVNextAgents.StringProp(node, "prompt"))
            || WorkflowVNextAgents.StringProp(node, "prompt").Length > WorkflowVNextRunnerCapabilities.ProviderMaxPromptLength)
        {
            return false;
        }

        // The agent's own node validation is the final gate, and any diagnostic it adds under
        // "/nodes/0" rejects the graph.
        var diagnostics = new List<WorkflowDiagnostic>();
        WorkflowVNextAgents.ValidateNode(node, "/nodes/0", diagnostics);
        return diagnostics.Count == 0;
    }

    private static bool IsSupportedTrigger(JsonElement graph, string expectedKind)
    {
        if (!graph.TryGetProperty("trigger", out var trigger) || trigger.ValueKind != JsonValueKind.Object
            || !trigger.TryGetProperty("kind", out var kind) || kind.ValueKind != JsonValueKind.String || kind.GetString() != expectedKind)
        {
            return false;
        }

        // A manual trigger needs nothing beyond its kind.
        if (expectedKind == "manual")
        {
            return true;
        }

        if (expectedKind == "schedule")
        {
            // Only the presence of a "schedule" object is required here, and its contents are not
            // inspected.
            return trigger.TryGetProperty("schedule", out var schedule) && schedule.ValueKind == JsonValueKind.Object;
        }

        // Every other expected kind is checked as an event trigger, which needs a source object
        // with a string kind and a non-blank string id.
        if (!trigger.TryGetProperty("source", out var source) || source.ValueKind != JsonValueKind.Object
            || !source.TryGetProperty("kind", out var sourceKindElement) || sourceKindElement.ValueKind != JsonValueKind.String
            || !source.TryGetProperty("id", out var sourceId) || sourceId.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(sourceId.GetString()))
        {
            return false;
        }
        var sourceKind = sourceKindElement.GetString()!;
        // An MCP source needs a non-blank collection and providerAccountId, one of four
        // observation modes that the graph's profile supports, and a known changeKind. A missing
        // executionProfile counts as "job", and a missing changeKind is looked up as the empty
        // string. It does not need eventType or schemaVersion.
        if (sourceKind == "mcp")
        {
            var observation = WorkflowVNextAgents.StringProp(source, "observation");
            return !string.IsNullOrWhiteSpace(WorkflowVNextAgents.StringProp(source, "collection"))
                && !string.IsNullOrWhiteSpace(WorkflowVNextAgents.StringProp(source, "providerAccountId"))
                && observation is "native_event" or "cursor_delta" or "snapshot" or "hash"
                && WorkflowVNextProfiles.SourceSupportsProfile(
                    observation,
                    WorkflowVNextAgents.StringProp(graph, "executionProfile") ?? "job")
                && WorkflowVNextMcpSources.ChangeKinds.Contains(WorkflowVNextAgents.StringProp(source, "changeKind") ?? "");
        }
        // The remaining source kinds need a non-blank eventType and a schemaVersion that fits in
        // an Int32 and is positive. For example, 1.5 fails TryGetInt32 and 0 fails the range
        // check.
        if (sourceKind is not ("extension" or "code" or "workflow")
            || !source.TryGetProperty("eventType", out var type) || type.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(type.GetString())
            || !source.TryGetProperty("schemaVersion", out var schemaVersionElement)
            || schemaVersionElement.ValueKind != JsonValueKind.Number
            || !schemaVersionElement.TryGetInt32(out var schemaVersion)
            || schemaVersion <= 0)
        {
            return false;
        }

        // Code producer identity and schema are part of the shared event contract,
        // not an operator-supplied allow-list.
        if (sourceKind == "code")
        {
            // Only this source id, the three listed event types and schema version 1 are accepted.
            return sourceId.GetString() == "app.dramenex-code"
                && type.GetString() is "execution.updated" or "message.ingested"
                    or "conversation.updated"
                && schemaVersion == 1;
        }
        // An extension source passes once the shared checks hold. A workflow source also needs an
        // id starting with "wver_", compared ordinally, and an event type that the catalog
        // recognizes.
        return sourceKind != "workflow"
            || sourceId.GetString()!.StartsWith("wver_", StringComparison.Ordinal)
            && WorkflowVNextEventSourceCatalog.IsWorkflowEventType(type.GetString()!);
    }
}
