using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// Planning side of the vNext run dispatcher: sorts a graph into one connected linear path, one
/// condition with two terminal log branches, or a general graph plan, and evaluates the nodes
/// that can be replayed without side effects.
/// </summary>
internal sealed partial class WorkflowVNextRunDispatcher
{
    internal abstract record ExecutionPlan;
    internal sealed record LinearPlan(IReadOnlyList<JsonElement> Nodes) : ExecutionPlan;
    internal sealed record ConditionBranchPlan(JsonElement Condition, JsonElement TrueLog, JsonElement FalseLog) : ExecutionPlan;
    internal sealed record GraphPlan(WorkflowVNextGraphExecution.Plan Graph) : ExecutionPlan;

    private static readonly HashSet<string> LogLevels = new(StringComparer.Ordinal) { "debug", "info", "warn", "error" };
    private static readonly HashSet<string> ConditionOps = new(StringComparer.Ordinal) { "eq", "neq", "exists", "not_exists" };

    /// <summary>Throws InvalidOperationException with the plan error when the graph is malformed.</summary>
    public static ExecutionPlan GetExecutionPlan(JsonElement graph)
    {
        if (!WorkflowVNextGraphExecution.TryCreatePlan(graph, out var plan, out var error))
            throw new InvalidOperationException(error);
        if (TryLinear(plan, out var ordered)) return new LinearPlan(ordered);
        if (plan.Nodes.Count == 3 && plan.Edges.Count == 2 && plan.RootNodeIds.Count == 1)
        {
            var condition = plan.NodesById[plan.RootNodeIds[0]];
            var outgoing = plan.Outgoing[plan.RootNodeIds[0]];
            var trueEdge = outgoing.FirstOrDefault(edge => edge.Port == "true");
            var falseEdge = outgoing.FirstOrDefault(edge => edge.Port == "false");
            if (Kind(condition) == "condition" && trueEdge is not null && falseEdge is not null && trueEdge.To != falseEdge.To
                && Kind(plan.NodesById[trueEdge.To]) == "log" && Kind(plan.NodesById[falseEdge.To]) == "log")
                return new ConditionBranchPlan(condition, plan.NodesById[trueEdge.To], plan.NodesById[falseEdge.To]);
        }
        return new GraphPlan(plan);
    }

    private static bool TryLinear(WorkflowVNextGraphExecution.Plan plan, out IReadOnlyList<JsonElement> ordered)
    {
        ordered = [];
        if (plan.RootNodeIds.Count != 1 || plan.Edges.Count != plan.Nodes.Count - 1
            || plan.Edges.Any(edge => edge.Port != "success")
            || plan.Nodes.Any(node => WorkflowVNextGraphExecution.IsBranchNode(node))
            // Only the kinds the linear compile takes make a linear plan; any other chain (custom
            // code, agents, actions) runs as a graph plan.
            || plan.Nodes.Any(node => Kind(node) is not ("map" or "business-validation" or "log" or "workflow-extension-node" or "wait")))
            return false;
        var path = new List<JsonElement>();
        var id = plan.RootNodeIds[0];
        while (true)
        {
            path.Add(plan.NodesById[id]);
            var next = plan.Outgoing[id];
            if (next.Count == 0) break;
            if (next.Count > 1 || plan.Incoming[next[0].To].Count != 1) return false;
            id = next[0].To;
        }
        if (path.Count != plan.Nodes.Count) return false;
        ordered = path;
        return true;
    }

    /// <summary>A trace-only log node: a known level and a non-blank static message.</summary>
    public static bool IsValidLogNode(JsonElement node) =>
        Kind(node) == "log"
        && node.TryGetProperty("level", out var level) && level.ValueKind == JsonValueKind.String && LogLevels.Contains(level.GetString()!)
        && node.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(message.GetString());

    /// <summary>Equals, not-equals, exists and not-exists on one operand.</summary>
    public static bool IsSupportedCondition(JsonElement node)
    {
        if (Kind(node) != "condition" || !node.TryGetProperty("condition", out var condition) || condition.ValueKind != JsonValueKind.Object)
            return false;
        var op = condition.TryGetProperty("op", out var opValue) && opValue.ValueKind == JsonValueKind.String ? opValue.GetString()! : "eq";
        return ConditionOps.Contains(op);
    }

    /// <summary>Evaluates the node's condition against its input; the reason is set when it cannot.</summary>
    public static WorkflowVNextConditions.Decision EvaluateCondition(JsonElement node, JsonNode? input)
    {
        if (!node.TryGetProperty("condition", out var condition) || condition.ValueKind != JsonValueKind.Object)
            return new WorkflowVNextConditions.Decision(false, "false", [], [], [], "invalid_condition");
        using var context = JsonDocument.Parse(WorkflowVNextGraphExecution.CreateConditionContext(null, new JsonObject(), input).ToJsonString());
        return WorkflowVNextConditions.Evaluate(condition, context.RootElement);
    }

    /// <summary>Replays a side-effect-free map node: identity, property or constant.</summary>
    public static JsonNode? ReplaySupportedNode(JsonElement node, JsonNode? input)
    {
        if (Kind(node) != "map" || !node.TryGetProperty("map", out var map) || map.ValueKind != JsonValueKind.Object
            || !map.TryGetProperty("kind", out var kind) || kind.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException("map_kind_unsupported");
        switch (kind.GetString())
        {
            case "identity":
                return input?.DeepClone();
            case "property":
                if (!map.TryGetProperty("property", out var property) || property.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(property.GetString()))
                    throw new InvalidOperationException("map_property_missing");
                return input is JsonObject value && value.TryGetPropertyValue(property.GetString()!, out var read) ? read?.DeepClone() : null;
            case "constant":
                return map.TryGetProperty("value", out var constant) ? JsonNode.Parse(constant.GetRawText()) : null;
            default:
                throw new InvalidOperationException("map_kind_unsupported");
        }
    }

    private static string Kind(JsonElement node) =>
        node.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String ? kind.GetString()! : "";
}
