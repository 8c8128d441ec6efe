/*
 * Checks the node graph of a workflow JSON document and adds error diagnostics to the caller's
 * list instead of throwing. Validate makes one pass over the nodes array. It records each usable
 * node id in first-seen order, along with that node's declared or inferred output shape, and it
 * checks variable names, reference strings, map settings and filter settings for each node. It
 * then checks the document's variable names and the trigger's filter and map. When edges exist, it
 * builds adjacency lists, flags list-to-single cardinality mismatches on each edge, and then
 * reports a cycle or any node not reached from a root.
 */
namespace Dramenex.Contracts.Workflow;

using System.Text.Json;


/// <summary>
/// Graph checks for workflow documents.
/// </summary>
public static class WorkflowGraph
{
    public static void Validate(JsonElement document, List<WorkflowDiagnostic> diagnostics)
    {
        // Without a nodes array nothing is checked, not even the document variables or the
        // trigger, because those checks come after this return.
        if (!document.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // A list keeps first-seen order, which later sets the key order of the adjacency maps, the
        // order of the cycle search and the order of unreachable_node reports.
        var nodeIds = new List<string>();
        var nodeKinds = new Dictionary<string, string>(StringComparer.Ordinal);
        // Maps each node id to the normalized (value type, cardinality) pair from ReadOutput,
        // which the edge loop compares.
        var outputs = new Dictionary<string, (string ValueType, string Cardinality)>(StringComparer.Ordinal);
        var index = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            var path = $"/nodes/{index}";
            // The index advances before any skip, so each path names the node's position in the
            // array even when earlier entries are ignored.
            index++;
            // Entries that are not objects or lack a string id are ignored entirely: they get no
            // output entry and no reference checks, and they cannot be an edge endpoint.
            if (node.ValueKind != JsonValueKind.Object
                || !node.TryGetProperty("id", out var idProp)
                || idProp.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var id = idProp.GetString();
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            // A repeated id is reported as duplicate_node_id by WorkflowContract; it joins the graph
            // once.
            if (!nodeIds.Contains(id))
            {
                nodeIds.Add(id);
            }

            var kind = node.TryGetProperty("kind", out var kindProp) ? kindProp.GetString() ?? "" : "";
            nodeKinds[id] = kind;
            // The variable field is checked only on variable nodes, and an absent or null name is
            // not reported here.
            if (kind == "variable")
            {
                var variableName = node.TryGetProperty("variable", out var variableProp) ? variableProp.GetString() : null;
                if (variableName != null && !WorkflowValues.VariableName.IsMatch(variableName))
                {
                    diagnostics.Add(Error(
                        "invalid_variable_name",
                        $"Variable '{variableName}' must match {WorkflowValues.VariableName}.",
                        path + "/variable"));
                }
            }

            var output = ReadOutput(node);
            // For a duplicate id the later node's output overwrites the earlier one, so edge
            // checks use the last declaration.
            outputs[id] = output;
            // Reference checks run for every usable node whatever its kind. The map and filter
            // checks below run only when the kind matches and that section is an object.
            ValidateReferences(node, path, diagnostics);
            if (kind == "map" && node.TryGetProperty("map", out var map) && map.ValueKind == JsonValueKind.Object)
            {
                ValidateMap(map, path + "/map", diagnostics);
            }

            if (kind == "filter" && node.TryGetProperty("filter", out var filter) && filter.ValueKind == JsonValueKind.Object)
            {
                ValidateFilter(filter, path + "/filter", diagnostics);
            }
        }

        if (document.TryGetProperty("variables", out var variables) && variables.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in variables.EnumerateObject())
            {
                // Keys of the document-level variables object must match the same pattern as
                // variable nodes, and the path is built from the raw key.
                if (!WorkflowValues.VariableName.IsMatch(prop.Name))
                {
                    diagnostics.Add(Error(
                        "invalid_variable_name",
                        $"Variable '{prop.Name}' must match {WorkflowValues.VariableName}.",
                        "/variables/" + prop.Name));
                }
            }
        }

        // The trigger's filter and map reuse the node validators, with fixed paths under /trigger.
        if (document.TryGetProperty("trigger", out var trigger) && trigger.ValueKind == JsonValueKind.Object)
        {
            if (trigger.TryGetProperty("filter", out var triggerFilter) && triggerFilter.ValueKind == JsonValueKind.Object)
            {
                ValidateFilter(triggerFilter, "/trigger/filter", diagnostics);
            }

            if (trigger.TryGetProperty("map", out var triggerMap) && triggerMap.ValueKind == JsonValueKind.Object)
            {
                ValidateMap(triggerMap, "/trigger/map", diagnostics);
            }
        }

        // A missing, non-array or empty edges value ends validation here, so the cardinality,
        // cycle and reachability checks are skipped.
        if (!document.TryGetProperty("edges", out var edges) || edges.ValueKind != JsonValueKind.Array || edges.GetArrayLength() == 0)
        {
            return;
        }

        // Each known node gets an empty list in both maps, and incoming also serves as the set of
        // known ids for the endpoint test below.
        var incoming = nodeIds.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        var outgoing = nodeIds.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        var edgeIndex = 0;
        foreach (var edge in edges.EnumerateArray())
        {
            var path = $"/edges/{edgeIndex}";
            edgeIndex++;
            if (edge.ValueKind != JsonValueKind.Object || !edge.TryGetProperty("from", out var fromProp) || !edge.TryGetProperty("to", out var toProp))
            {
                continue;
            }

            var from = fromProp.ValueKind == JsonValueKind.String ? fromProp.GetString() : null;
            var to = toProp.ValueKind == JsonValueKind.String ? toProp.GetString() : null;
            // Edges with a non-string or unknown endpoint are skipped without a diagnostic and add
            // no adjacency.
            if (from is null || to is null || !incoming.ContainsKey(from) || !incoming.ContainsKey(to))
            {
                continue;
            }

            // A repeated edge is added again. Later steps only test for empty incoming lists and
            // guard visits with state, so the repeat does not change the result.
            incoming[to].Add(from);
            outgoing[from].Add(to);
            // Example: a producer map node of kind "collect" with no output object reads as
            // ("object", "many"), and a consumer with no output reads as ("object", "one"). When
            // IsList accepts the first and not the second, and the consumer has no
            // cardinality-operator map kind, this edge is reported.
            if (outputs.TryGetValue(from, out var producer)
                && outputs.TryGetValue(to, out var consumer)
                && WorkflowValues.IsList(producer.Cardinality)
                && !WorkflowValues.IsList(consumer.Cardinality)
                && !HasCardinalityOperator(nodes, to))
            {
                diagnostics.Add(Error(
                    "cardinality_mismatch",
                    $"Node '{to}' expects {WorkflowValues.NormalizeCardinality(consumer.Cardinality)} " +
                    $"but '{from}' produces many. Use first, collect, foreach, or aggregate.",
                    path));
            }
        }

        if (HasCycle(nodeIds, outgoing))
        {
            diagnostics.Add(Error("graph_cycle", "Workflow edges contain a cycle.", "/edges"));
            // Returning after a cycle means the reachability walk only ever runs on an acyclic
            // graph.
            return;
        }

        // Roots are nodes with no incoming edge, and the breadth-first walk starts from all of
        // them at once.
        var roots = nodeIds.Where(id => incoming[id].Count == 0).ToArray();
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>(roots);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // A node can be queued once per parent. Add returns false for a repeat, so each node's
            // edges are expanded once.
            if (!reachable.Add(current))
            {
                continue;
            }

            foreach (var next in outgoing[current])
            {
                queue.Enqueue(next);
            }
        }

        foreach (var id in nodeIds)
        {
            if (!reachable.Contains(id))
            {
                diagnostics.Add(Error("unreachable_node", $"Node '{id}' is not reachable from a graph root.", $"/nodes/{nodeIds.IndexOf(id)}"));
            }
        }
    }

    /// <summary>
    /// An explicit output object wins, with a missing valueType defaulting to "object" and a
    /// missing cardinality defaulting to "one" before normalization. Otherwise a map node's map
    /// kind decides: collect and foreach give ("object", "many"), and any other kind gives
    /// ("object", "one").
    /// </summary>
    private static (string ValueType, string Cardinality) ReadOutput(JsonElement node)
    {
        if (node.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Object)
        {
            var valueType = output.TryGetProperty("valueType", out var valueTypeProp) ? valueTypeProp.GetString() : "object";
            var cardinality = output.TryGetProperty("cardinality", out var cardinalityProp) ? cardinalityProp.GetString() : "one";
            return (WorkflowValues.NormalizeValueType(valueType), WorkflowValues.NormalizeCardinality(cardinality));
        }

        if (node.TryGetProperty("kind", out var kindProp)
            && kindProp.GetString() == "map"
            && node.TryGetProperty("map", out var map)
            && map.ValueKind == JsonValueKind.Object)
        {
            var mapKind = map.TryGetProperty("kind", out var mapKindProp) ? mapKindProp.GetString() : null;
            return mapKind is "collect" or "foreach" ? ("object", "many") : mapKind == "first" ? ("object", "one") : ("object", "one");
        }

        return ("object", "one");
    }

    /// <summary>
    /// Scans the whole nodes array for an object with this id whose map.kind is in
    /// CardinalityOperators, and returns true at the first match, so with duplicate ids any one of
    /// them is enough. It runs once for each edge that would otherwise be flagged.
    /// </summary>
    private static bool HasCardinalityOperator(JsonElement nodes, string nodeId)
    {
        foreach (var node in nodes.EnumerateArray())
        {
            if (node.ValueKind != JsonValueKind.Object
                || !node.TryGetProperty("id", out var idProp)
                || idProp.GetString() != nodeId
                || !node.TryGetProperty("map", out var map)
                || map.ValueKind != JsonValueKind.Object
                || !map.TryGetProperty("kind", out var kindProp))
            {
                continue;
            }

            if (WorkflowValues.CardinalityOperators.Contains(kindProp.GetString() ?? ""))
            {
                return true;
            }
        }

        return false;
    }

    private static void ValidateMap(JsonElement map, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Each check below is independent, so one map can produce several diagnostics.
        var kind = map.TryGetProperty("kind", out var kindProp) ? kindProp.GetString() : null;
        if (kind == "property" && (!map.TryGetProperty("property", out var propProp) || propProp.ValueKind != JsonValueKind.String))
        {
            diagnostics.Add(Error("missing_map_property", "Property maps require a property path.", path + "/property"));
        }

        // Only the presence of value is tested, so any JSON value, including null, satisfies it.
        if (kind == "constant" && !map.TryGetProperty("value", out _))
        {
            diagnostics.Add(Error("missing_map_value", "Constant maps require a typed value.", path + "/value"));
        }

        // Expression and code maps are checked only for legacy templates, and only when code is a
        // string. A missing code field is not reported.
        if ((kind == "expression" || kind == "code") && map.TryGetProperty("code", out var codeProp) && codeProp.ValueKind == JsonValueKind.String)
        {
            var code = codeProp.GetString() ?? "";
            if (WorkflowValues.LooksLikeLegacyTemplate(code))
            {
                diagnostics.Add(Error("legacy_template_reference", "Legacy {{ }} / ${ } templates are not executable references.", path + "/code"));
            }
        }

        // These checks apply to any map kind that has a string property. A string starting with
        // '$' must parse as a reference, and the separate legacy-template test can report the same
        // string again.
        if (map.TryGetProperty("property", out var property) && property.ValueKind == JsonValueKind.String)
        {
            var propertyValue = property.GetString() ?? "";
            if (propertyValue.StartsWith('$')
                && !WorkflowValues.TryParseReference(propertyValue, out _, out _))
            {
                diagnostics.Add(Error("invalid_reference", "'" + propertyValue + "' is not a $trigger / $vars / $nodes reference.", path + "/property"));
            }

            if (WorkflowValues.LooksLikeLegacyTemplate(propertyValue))
            {
                diagnostics.Add(Error("legacy_template_reference", "Legacy {{ }} / ${ } templates are not executable references.", path + "/property"));
            }
        }
    }

    private static void ValidateFilter(JsonElement filter, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var op = filter.TryGetProperty("op", out var opProp) ? opProp.GetString() : null;
        // An absent op skips the op check, and an op that is present must be one of
        // WorkflowOperators.FilterOps.
        if (op is not null && !WorkflowOperators.FilterOps.Contains(op))
        {
            diagnostics.Add(Error("unknown_filter_op", "Unknown filter op '" + op + "'.", path + "/op"));
        }

        // A custom filter needs code as a string, so a missing field or a non-string value is
        // reported.
        if (op == "custom" && (!filter.TryGetProperty("code", out var code) || code.ValueKind != JsonValueKind.String))
        {
            diagnostics.Add(Error("missing_filter_code", "Custom filters require code.", path + "/code"));
        }

        if (filter.TryGetProperty("field", out var field) && field.ValueKind == JsonValueKind.String && WorkflowValues.LooksLikeLegacyTemplate(field.GetString() ?? ""))
        {
            diagnostics.Add(Error("legacy_template_reference", "Legacy {{ }} / ${ } templates are not executable references.", path + "/field"));
        }
    }

    private static void ValidateReferences(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Only the when, prompt and code fields of the node itself are checked, and only when they
        // hold strings. A value is parsed as a reference only if it starts with '$'.
        foreach (var field in new[] { "when", "prompt", "code" })
        {
            if (!node.TryGetProperty(field, out var value) || value.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var raw = value.GetString() ?? "";
            if (WorkflowValues.LooksLikeLegacyTemplate(raw))
            {
                diagnostics.Add(Error("legacy_template_reference", "Legacy {{ }} / ${ } templates are not executable references.", path + "/" + field));
            }

            if (raw.StartsWith('$') && !WorkflowValues.TryParseReference(raw, out _, out _))
            {
                diagnostics.Add(Error("invalid_reference", "'" + raw + "' is not a $trigger / $vars / $nodes reference.", path + "/" + field));
            }
        }
    }

    private static bool HasCycle(IReadOnlyList<string> ids, IReadOnlyDictionary<string, List<string>> outgoing)
    {
        // Three-state depth-first search: 0 means unvisited, 1 means on the current path, and 2
        // means fully explored. Meeting a node in state 1 is a back edge, so a cycle exists.
        var state = ids.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);

        bool Visit(string node)
        {
            // Example: with edges a→b and b→a, Visit(a) marks a as 1 and visits b, which is marked
            // 1; b's edge then reaches a while it is still 1, so the result is true.
            if (state[node] == 1)
            {
                return true;
            }

            if (state[node] == 2)
            {
                return false;
            }

            state[node] = 1;
            foreach (var next in outgoing[node])
            {
                if (Visit(next))
                {
                    return true;
                }
            }

            // Marking the node finished lets later searches skip it, so each node is expanded at
            // most once per call.
            state[node] = 2;
            return false;
        }

        // Starting from every id covers parts of the graph that are not connected, and Any stops
        // at the first cycle found. Recursion depth grows with the longest path.
        return ids.Any(Visit);
    }

    /// <summary>
    /// Every diagnostic from this class has the severity "error".
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
}
