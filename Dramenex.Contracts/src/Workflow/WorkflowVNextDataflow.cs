/*
 * Checks a JSON workflow graph statically and appends error diagnostics to a caller-supplied list.
 * ValidateGraph indexes nodes by id, builds edge adjacency and reports a cycle. It then computes
 * dominator sets, so that references to variables and node outputs are accepted only from
 * producers that run before the consumer on every path. For each node it validates input-binding
 * references, wait bindings, switch configuration and edges, foreach collections and SDK operation
 * names. Reference checks resolve a value shape (types, list-ness, optionality, nullability,
 * schema) by walking trigger, run-input, instance, variable or node-output schemas; the result has
 * four states, and Unknown means no diagnostic.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextDataflow
{
    /// <summary>
    /// Parameter and port identifiers: a letter followed by up to 79 letters, digits, underscores
    /// or hyphens, so 80 characters at most.
    /// </summary>
    private static readonly Regex Name = new("^[A-Za-z][A-Za-z0-9_-]{0,79}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// One dot-separated reference segment. It may also start with an underscore and runs to 128
    /// characters; segments that start with a digit, such as array indexes, never match.
    /// </summary>
    private static readonly Regex PathSegment = new("^[A-Za-z_][A-Za-z0-9_-]{0,127}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Allowed values of "operation" on sdk-action nodes; lookup is ordinal, so case must match
    /// exactly.
    /// </summary>
    public static readonly IReadOnlySet<string> SdkOperations = new HashSet<string>(["mcp.invoke", "filesystem.read", "filesystem.write", "filesystem.list", "filesystem.create", "filesystem.delete", "target.command", "notification.send", "session.spawn", "session.run", "http.request", "capability.invoke", "project.intelligence", "result.read", "result.reference", "result.pin", "result.revoke"], StringComparer.Ordinal);
    /// <summary>
    /// Tells whether port is a custom outgoing port of the node whose id is source, and only the
    /// first node with that id is examined. A human-choice node with a choices array accepts a port
    /// that is a valid identifier and equals some choice id. Any other kind must be a switch with a
    /// switch object, and accepts its defaultPort or any case's port. A non-array nodes value, an
    /// unknown source, or a node of another kind yields false.
    /// </summary>
    public static bool IsDeclaredNodePort(JsonElement nodes, string source, string port) { if (source is null || nodes.ValueKind != JsonValueKind.Array) return false; foreach (var n in nodes.EnumerateArray()) if (Text(n, "id") == source) { if (Text(n, "kind") == "human-choice" && n.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array) return Name.IsMatch(port) && choices.EnumerateArray().Any(item => Text(item, "id") == port); if (Text(n, "kind") != "switch" || !n.TryGetProperty("switch", out var sw) || sw.ValueKind != JsonValueKind.Object) return false; if (Text(sw, "defaultPort") == port) return true; return sw.TryGetProperty("cases", out var cases) && cases.ValueKind == JsonValueKind.Array && cases.EnumerateArray().Any(item => Text(item, "port") == port); } return false; }

    /// <summary>
    /// Entry point; path is the prefix for diagnostic locations, so "/graph" yields locations like
    /// "/graph/nodes/3/inputBindings/x". Diagnostics are only appended, never cleared, and each one
    /// has severity "error".
    /// </summary>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // A graph without a nodes array is left entirely unchecked.
        if (!graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array) return;
        // Nodes that are not objects or lack a string id are left out of the index; a duplicated
        // id keeps its first node.
        var byId = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var n in nodes.EnumerateArray())
            if (n.ValueKind == JsonValueKind.Object && Text(n, "id") is { } id)
                byId.TryAdd(id, n);

        // Adjacency lists are keyed by every indexed id. Edges naming an unindexed endpoint are
        // dropped, and repeated edges appear repeatedly in both lists.
        var outgoing = byId.Keys.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        var incoming = byId.Keys.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        if (graph.TryGetProperty("edges", out var edges) && edges.ValueKind == JsonValueKind.Array)
            foreach (var e in edges.EnumerateArray())
                if (Text(e, "from") is { } from && Text(e, "to") is { } to && outgoing.TryGetValue(from, out var outs) && incoming.TryGetValue(to, out var ins))
                { outs.Add(to); ins.Add(from); }

        // Depth-first colouring: visiting holds the ids on the current recursion stack, and
        // visited holds every id ever entered. Reaching an id still on the stack means a back
        // edge.
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Any stops at the first cycle found, so at most one graph_cycle diagnostic is emitted
        // however many cycles exist.
        if (byId.Keys.Any(Visit))
            Add("graph_cycle", "Workflow edges contain a cycle; use bounded control nodes for iteration.", $"{path}/edges");

        bool Visit(string id)
        {
            // A node finished earlier returns false without being walked again, which keeps the
            // search linear in nodes plus edges.
            if (visiting.Contains(id)) return true; if (!visited.Add(id)) return false; visiting.Add(id);
            foreach (var next in outgoing[id]) if (Visit(next)) return true;
            // A node leaves the stack only on a clean exit; once a cycle is found the search is
            // abandoned anyway.
            visiting.Remove(id); return false;
        }

        void Add(string code, string message, string at) => diagnostics.Add(new WorkflowDiagnostic(code, message, "error", at));

        // Null when the graph has a cycle. Dominates then returns false, so every vars or nodes
        // reference that passes the earlier checks also gets input_dependency_missing.
        var dominators = BuildDominators(byId.Keys, incoming, outgoing);

        // i counts every array element, including skipped non-objects, so diagnostic indexes match
        // the original array positions.
        var i = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            var nodePath = $"{path}/nodes/{i++}";
            if (node.ValueKind != JsonValueKind.Object) continue;
            var id = Text(node, "id");
            // Extension nodes are exempt both from the reference syntax checks here and from the
            // inputSchema checks below.
            if (Text(node, "kind") != "workflow-extension-node" && node.TryGetProperty("inputBindings", out var inputBindings))
            {
                if (inputBindings.ValueKind != JsonValueKind.Object) Add("invalid_input_bindings", "inputBindings must map parameter names to typed references.", $"{nodePath}/inputBindings");
                else foreach (var binding in inputBindings.EnumerateObject())
                {
                    var at = $"{nodePath}/inputBindings/{binding.Name}";
                    if (!Name.IsMatch(binding.Name)) Add("invalid_binding_name", "Binding names must be parameter identifiers.", at);
                    // Non-string values still get the name check above; continue skips all
                    // reference checks for them.
                    if (binding.Value.ValueKind != JsonValueKind.String) { Add("invalid_input_reference", "Bindings require a typed trigger, instance, variable or node-output reference.", at); continue; }
                    var reference = binding.Value.GetString()!;
                    // Strip the "$." prefix and split; a reference without the prefix gives an
                    // empty array and fails the length check. Example: "$.nodes.fetch.output.body"
                    // becomes nodes, fetch, output, body.
                    var refPath = reference.StartsWith("$.", StringComparison.Ordinal) ? reference[2..].Split('.') : [];
                    // Up to 18 segments, each matching PathSegment; an empty segment from a
                    // doubled or trailing dot fails the pattern.
                    if (refPath.Length is < 1 or > 18 || refPath.Any(segment => !PathSegment.IsMatch(segment))) { Add("invalid_input_reference", "Bindings require bounded identifier paths.", at); continue; }
                    // The syntax is fine but the root form is not recognized; for example,
                    // "$.nodes.fetch.result" lacks the output segment.
                    if (!TryParseReference(reference, out var root, out var producer, out var bindingPath)) { Add("invalid_input_reference", "Bindings require a typed input, trigger, instance, variable or node-output reference.", at); continue; }
                    if (root == "vars")
                    {
                        var variable = producer!;
                        // Variables are looked up by their "variable" property, not by node id,
                        // across all indexed nodes.
                        var variableNodes = byId.Where(item => Text(item.Value, "kind") == "variable" && Text(item.Value, "variable") == variable).ToArray();
                        // Both zero producers and two nodes declaring the same variable fail here.
                        if (variableNodes.Length != 1) { Add("unknown_input_variable", "Variable references require one declared variable producer.", at); continue; }
                        // The producer must strictly dominate the consumer. Example: with edges
                        // A→B, A→C, B→D and C→D, the dominators of D are A and D. So D may read
                        // from A, but not from B or C, which each run on only one branch.
                        if (id is null || variableNodes[0].Key == id || !Dominates(dominators, variableNodes[0].Key, id)) { Add("input_dependency_missing", "Variable references must come from a producer guaranteed to run before this node on every incoming path.", at); continue; }
                        ValidateReferenceSchema(graph, node, at, root, variable, bindingPath, byId, incoming, Add);
                    }
                    else if (root == "nodes")
                    {
                        // Node-output references name the producer by id; the same strict
                        // dominance rule applies as for variables.
                        if (!byId.ContainsKey(producer!)) Add("unknown_input_producer", $"Binding references unknown node '{producer}'.", at);
                        else if (producer == id || id is null || !Dominates(dominators, producer!, id)) Add("input_dependency_missing", "Output references must come from a producer guaranteed to run before this node on every incoming path.", at);
                        else ValidateReferenceSchema(graph, node, at, root, producer, bindingPath, byId, incoming, Add);
                    }
                    else ValidateReferenceSchema(graph, node, at, root, null, bindingPath, byId, incoming, Add);
                }
            }

            // These four checks run for every object node; each helper ignores nodes whose kind or
            // configuration does not apply.
            if (Text(node, "kind") != "workflow-extension-node") ValidateInputSchemaBindings(graph, node, nodePath, byId, incoming, Add);
            if (Text(node, "kind") == "wait") ValidateWaitBinding(graph, node, nodePath, id, byId, incoming, dominators, Add);
            ValidateSwitchBindingTypes(graph, node, nodePath, byId, incoming, Add);
            ValidateForeachCollection(graph, node, nodePath, byId, incoming, Add);
            // A missing operation is looked up as an empty string, so it is reported too.
            if (Text(node, "kind") == "sdk-action" && !SdkOperations.Contains(Text(node, "operation") ?? "")) Add("unknown_sdk_operation", "SDK operation must be a registered workflow action.", $"{nodePath}/operation");
            if (Text(node, "kind") == "switch" && node.TryGetProperty("switch", out var switchConfig))
            {
                if (switchConfig.ValueKind != JsonValueKind.Object) Add("invalid_switch", "switch must be an object.", $"{nodePath}/switch");
                else
                {
                    // Only the operand's form is checked here; its resolved type is compared with
                    // the case values in ValidateSwitchBindingTypes.
                    if (!switchConfig.TryGetProperty("value", out var sourceValue) || sourceValue.ValueKind != JsonValueKind.Object || Text(sourceValue, "kind") != "property" || string.IsNullOrWhiteSpace(Text(sourceValue, "path"))) Add("invalid_switch_value", "switch.value requires a typed property operand.", $"{nodePath}/switch/value");
                    // ports collects the default port and every valid case port, so that
                    // duplicates, and later the outgoing edges, can be checked against it.
                    var ports = new HashSet<string>(StringComparer.Ordinal);
                    var typedCases = new List<System.Text.Json.Nodes.JsonNode?>();
                    var defaultPort = Text(switchConfig, "defaultPort");
                    // The default port is added only when valid, so an invalid default also makes
                    // edges that use it fail below.
                    if (defaultPort is null || !Name.IsMatch(defaultPort) || WorkflowVNext.NodePorts.Contains(defaultPort)) Add("invalid_switch_default", "switch.defaultPort must be a case identifier distinct from outcome ports.", $"{nodePath}/switch/defaultPort");
                    else ports.Add(defaultPort);
                    // At most 64 cases. An empty array, a missing property or a non-array each
                    // yield one diagnostic and skip the per-case checks.
                    if (!switchConfig.TryGetProperty("cases", out var cases) || cases.ValueKind != JsonValueKind.Array || cases.GetArrayLength() is < 1 or > 64) Add("invalid_switch_cases", "switch.cases requires between 1 and 64 scalar cases.", $"{nodePath}/switch/cases");
                    else
                    {
                        var caseIndex = 0;
                        foreach (var item in cases.EnumerateArray())
                        {
                        var at = $"{nodePath}/switch/cases/{caseIndex++}";
                        var port = Text(item, "port");
                        // ports.Add runs last, so a port equal to the default or to an earlier
                        // case is reported as a duplicate. A non-object case has no port and is
                        // reported here as well as for its value.
                        if (port is null || !Name.IsMatch(port) || WorkflowVNext.NodePorts.Contains(port) || !ports.Add(port)) Add("invalid_switch_port", "Each case port must be a unique identifier distinct from default/outcome ports.", $"{at}/port");
                        // JSON null counts as a scalar here; objects and arrays are rejected.
                        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("value", out var value) || value.ValueKind is JsonValueKind.Object or JsonValueKind.Array) Add("invalid_switch_case", "Case values must be typed scalars.", $"{at}/value");
                        else
                        {
                            // Parsing the raw text gives a comparable node, and
                            // JsonNode.DeepEquals then finds a duplicate of any earlier case
                            // value.
                            var typedValue = System.Text.Json.Nodes.JsonNode.Parse(value.GetRawText());
                            if (typedCases.Any(previous => System.Text.Json.Nodes.JsonNode.DeepEquals(previous, typedValue))) Add("duplicate_switch_case", "Switch case values must be unique.", $"{at}/value");
                            else typedCases.Add(typedValue);
                        }
                        }
                    }
                    if (graph.TryGetProperty("edges", out var switchEdges) && switchEdges.ValueKind == JsonValueKind.Array)
                    {
                        var portUses = new Dictionary<string, int>(StringComparer.Ordinal);
                        foreach (var edge in switchEdges.EnumerateArray()) if (Text(edge, "from") == id)
                        {
                            // An edge without a port is treated as the success port, which must
                            // then be a declared case or default port name to pass.
                            var edgePort = Text(edge, "port") ?? "success";
                            // Besides the switch's own ports, only failure, cancel and timeout are
                            // accepted.
                            if (!ports.Contains(edgePort) && edgePort is not "failure" and not "cancel" and not "timeout") Add("invalid_switch_edge", "Switch edges must use declared case/default ports or failure outcomes.", $"{path}/edges");
                            // Uses are counted per port, and each edge beyond the first on the
                            // same port adds another diagnostic, so three edges on one port give
                            // two.
                            portUses[edgePort] = portUses.GetValueOrDefault(edgePort) + 1;
                            if (portUses[edgePort] > 1) Add("switch_port_cardinality", "A switch port selects at most one outgoing edge.", $"{path}/edges");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs Kahn's topological sort, then a single forward pass that builds dominator sets. A
    /// node's set is itself plus the intersection of its parents' sets, and a node without parents
    /// has only itself. With two roots A and B both feeding C, C's set is just C, since neither
    /// root is on every path.
    /// </summary>
    private static Dictionary<string, HashSet<string>>? BuildDominators(IEnumerable<string> ids, IReadOnlyDictionary<string, List<string>> incoming, IReadOnlyDictionary<string, List<string>> outgoing)
    {
        var order = ids.ToArray();
        // indegree counts duplicate edges, matching the duplicate entries in outgoing, so each
        // decrement pairs with one incoming entry.
        var indegree = incoming.ToDictionary(pair => pair.Key, pair => pair.Value.Count, StringComparer.Ordinal);
        var queue = new Queue<string>(order.Where(id => indegree[id] == 0));
        var topological = new List<string>(order.Length);
        while (queue.TryDequeue(out var id))
        {
            topological.Add(id);
            foreach (var next in outgoing[id])
                if (--indegree[next] == 0) queue.Enqueue(next);
        }
        // Nodes on a cycle never reach indegree zero; returning null rather than partial sets
        // keeps Dominates false for all nodes.
        if (topological.Count != order.Length) return null;

        var dominators = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Topological order guarantees that every parent's set exists before its child's set is
        // computed.
        foreach (var id in topological)
        {
            var parents = incoming[id];
            // The first parent's set is copied, so the intersection below never modifies a
            // parent's stored set.
            var value = parents.Count == 0 ? new HashSet<string>(StringComparer.Ordinal) : new HashSet<string>(dominators[parents[0]], StringComparer.Ordinal);
            foreach (var parent in parents.Skip(1)) value.IntersectWith(dominators[parent]);
            value.Add(id);
            dominators[id] = value;
        }
        return dominators;
    }

    /// <summary>
    /// True only when producer is in consumer's set. A node dominates itself, so callers reject
    /// producer == consumer separately.
    /// </summary>
    private static bool Dominates(Dictionary<string, HashSet<string>>? dominators, string producer, string consumer) =>
        dominators is not null && dominators.TryGetValue(consumer, out var values) && values.Contains(producer);

    /// <summary>
    /// Splits a "$."-prefixed reference into root, producer name and the remaining property path.
    /// Examples: "$.trigger.user.id" gives trigger with path user, id; "$.vars.count" gives vars,
    /// producer count and an empty path; "$.nodes.a.output.total" gives nodes, producer a and path
    /// total. On false, root is empty and the outputs carry no meaning.
    /// </summary>
    private static bool TryParseReference(string reference, out string root, out string? producer, out string[] path)
    {
        root = string.Empty; producer = null; path = [];
        if (!reference.StartsWith("$.", StringComparison.Ordinal)) return false;
        var parts = reference[2..].Split('.');
        // Same segment rules as the inline check in ValidateGraph, repeated because the wait and
        // inputSchema callers reach this method directly.
        if (parts.Length is < 1 or > 18 || parts.Any(part => !PathSegment.IsMatch(part))) return false;
        root = parts[0];
        if (root is "trigger" or "input" or "instance") { path = parts.Skip(1).ToArray(); return true; }
        // vars needs a variable name; nodes needs an id plus the literal output segment.
        if (root == "vars" && parts.Length >= 2) { producer = parts[1]; path = parts.Skip(2).ToArray(); return true; }
        if (root == "nodes" && parts.Length >= 3 && parts[2] == "output") { producer = parts[1]; path = parts.Skip(3).ToArray(); return true; }
        return false;
    }

    /// <summary>
    /// Validates wait.untilBinding. A typed-error binding only names a producer node, which must
    /// dominate the wait. A reference binding also resolves the referenced value and requires a
    /// single, required, non-null integer with no oneOf/anyOf union. Unparseable references and
    /// other kinds are ignored here.
    /// </summary>
    private static void ValidateWaitBinding(JsonElement graph, JsonElement node, string nodePath, string? id, IReadOnlyDictionary<string, JsonElement> byId, IReadOnlyDictionary<string, List<string>> incoming, Dictionary<string, HashSet<string>>? dominators, Action<string, string, string> add)
    {
        if (!node.TryGetProperty("wait", out var wait) || wait.ValueKind != JsonValueKind.Object || !wait.TryGetProperty("untilBinding", out var binding) || binding.ValueKind != JsonValueKind.Object) return;
        var kind = Text(binding, "kind");
        if (kind == "typed-error")
        {
            var producer = Text(binding, "nodeId");
            if (producer is null || !byId.ContainsKey(producer)) add("unknown_input_producer", "Typed-error wait bindings require an existing node producer.", $"{nodePath}/wait/untilBinding/nodeId");
            else if (producer == id || id is null || !Dominates(dominators, producer, id)) add("input_dependency_missing", "Typed-error wait bindings must come from a producer guaranteed to run before the wait on every incoming path.", $"{nodePath}/wait/untilBinding/nodeId");
            return;
        }
        // The trigger, input and instance roots have no producer, so they skip straight to shape
        // resolution.
        if (kind != "reference" || Text(binding, "ref") is not { } reference || !TryParseReference(reference, out var root, out var producerId, out var path)) return;
        if (root == "vars")
        {
            var variable = producerId!;
            var variableNodes = byId.Where(item => Text(item.Value, "kind") == "variable" && Text(item.Value, "variable") == variable).ToArray();
            if (variableNodes.Length != 1) { add("unknown_input_variable", "Variable wait bindings require one declared variable producer.", $"{nodePath}/wait/untilBinding/ref"); return; }
            if (id is null || variableNodes[0].Key == id || !Dominates(dominators, variableNodes[0].Key, id)) { add("input_dependency_missing", "Variable wait bindings must come from a producer guaranteed to run before the wait on every incoming path.", $"{nodePath}/wait/untilBinding/ref"); return; }
        }
        else if (root == "nodes")
        {
            if (producerId is null || !byId.ContainsKey(producerId)) { add("unknown_input_producer", "Node-output wait bindings require an existing node producer.", $"{nodePath}/wait/untilBinding/ref"); return; }
            if (id is null || producerId == id || !Dominates(dominators, producerId, id)) { add("input_dependency_missing", "Node-output wait bindings must come from a producer guaranteed to run before the wait on every incoming path.", $"{nodePath}/wait/untilBinding/ref"); return; }
        }
        // The resolved shape is kept, unlike in ValidateReferenceSchema, because its type and
        // cardinality are checked below.
        var state = TryResolveReferenceShape(graph, node, root, producerId, path, byId, incoming, out var shape);
        if (state == SchemaPathState.Missing) { add("unknown_input_property", "The declared wait binding source schema does not contain this property.", $"{nodePath}/wait/untilBinding/ref"); return; }
        if (state == SchemaPathState.Invalid) { add("invalid_input_reference_path", "A wait binding cannot traverse a scalar or list; select an item explicitly first.", $"{nodePath}/wait/untilBinding/ref"); return; }
        // The union test runs whatever the state, since TryResolveSchemaPath may return a schema
        // even when it reports Unknown. The other checks need Known, and a shape with unknown
        // types passes the type part. Example: type ["integer","null"] is nullable and fails; type
        // "number" fails because its type set is not exactly integer.
        if (HasWaitBindingUnion(shape.Schema) || (state == SchemaPathState.Known && (shape.IsMany || shape.IsOptional || shape.IsNullable || (shape.TypeKnown && (shape.Types.Count != 1 || !shape.Types.Contains("integer")))))) add("wait_binding_type_mismatch", "Timestamp wait reference sources must be required scalar integers.", $"{nodePath}/wait/untilBinding/ref");
    }

    /// <summary>
    /// True for an object schema that declares oneOf or anyOf as an array, whatever the branches
    /// contain.
    /// </summary>
    private static bool HasWaitBindingUnion(JsonElement schema) => schema.ValueKind == JsonValueKind.Object && ((schema.TryGetProperty("oneOf", out var xor) && xor.ValueKind == JsonValueKind.Array) || (schema.TryGetProperty("anyOf", out var unionAny) && unionAny.ValueKind == JsonValueKind.Array));

    /// <summary>
    /// Reports only definite failures: a property absent from a closed schema, or a path that goes
    /// through a list or scalar. Known and Unknown results are silent.
    /// </summary>
    private static void ValidateReferenceSchema(JsonElement graph, JsonElement consumer, string diagnosticPath, string root, string? producer, IReadOnlyList<string> sourcePath, IReadOnlyDictionary<string, JsonElement> byId, IReadOnlyDictionary<string, List<string>> incoming, Action<string, string, string> add)
    {
        var state = TryResolveReferenceShape(graph, consumer, root, producer, sourcePath, byId, incoming, out _);
        if (state == SchemaPathState.Missing) add("unknown_input_property", "The declared source schema does not contain this property.", diagnosticPath);
        else if (state == SchemaPathState.Invalid) add("invalid_input_reference_path", "A property path cannot traverse a scalar or list; select an item explicitly first.", diagnosticPath);
    }

    /// <summary>
    /// Dispatches on the reference root to find the schema or descriptor that describes the source
    /// value, then resolves sourcePath within it. vars uses the first variable node with the
    /// matching variable name, and nodes uses the producer's output. An unindexed producer or an
    /// unknown root gives Unknown.
    /// </summary>
    private static SchemaPathState TryResolveReferenceShape(JsonElement graph, JsonElement consumer, string root, string? producer, IReadOnlyList<string> sourcePath, IReadOnlyDictionary<string, JsonElement> byId, IReadOnlyDictionary<string, List<string>> incoming, out ValueShape shape)
    {
        shape = ValueShape.Unknown!;
        if (root == "input") return TryResolveIncomingPathShape(graph, consumer, sourcePath, byId, incoming, out shape);
        JsonElement source;
        // Trigger and instance schemas both go through TryResolveSchemaPath, which reports Unknown
        // when the schema is absent or not an object.
        if (root == "trigger") source = TriggerSchema(graph);
        else if (root == "instance") source = graph.TryGetProperty("instanceInputSchema", out var instanceSchema) ? instanceSchema : default;
        else if (root == "vars" && producer is not null)
        {
            var variableNode = byId.Values.FirstOrDefault(node => Text(node, "kind") == "variable" && Text(node, "variable") == producer);
            return variableNode.ValueKind == JsonValueKind.Object ? TryResolveNodeOutputPathShape(variableNode, sourcePath, out shape) : SchemaPathState.Unknown;
        }
        else if (root == "nodes" && producer is not null && byId.TryGetValue(producer, out var producerNode))
        {
            // Foreach producers are special: their output is an aggregate list, but their body
            // node reads the current element instead.
            if (WorkflowVNextForeach.IsNodeKind(Text(producerNode, "kind")))
            {
                // While inside the bounded body, $.nodes.<foreach>.item refers to
                // the current collection element, not to the aggregated list
                // emitted only after the ordered/bounded iteration completes.
                var consumerId = Text(consumer, "id");
                var body = producerNode.TryGetProperty("foreach", out var foreachConfig) && foreachConfig.ValueKind == JsonValueKind.Object
                    ? Text(foreachConfig, "bodyNodeId") : null;
                // Only the node named by foreach.bodyNodeId gets element semantics; any other
                // consumer sees the aggregate output.
                if (consumerId is not null && body is not null && string.Equals(consumerId, body, StringComparison.Ordinal))
                    return TryResolveForeachBodyItemShape(graph, producerNode, sourcePath, byId, incoming, out shape);
            }
            return TryResolveNodeOutputPathShape(producerNode, sourcePath, out shape);
        }
        else return SchemaPathState.Unknown;
        return TryResolveSchemaPath(source, sourcePath, false, out shape);
    }

    /// <summary>
    /// The trigger payloadSchema wins. Otherwise the run input schema is used, then whatever
    /// WorkflowVNextInputs.MigrateManualInputSchema derives, and finally an undefined element.
    /// </summary>
    private static JsonElement TriggerSchema(JsonElement graph)
    {
        if (graph.TryGetProperty("trigger", out var trigger) && trigger.ValueKind == JsonValueKind.Object && trigger.TryGetProperty("payloadSchema", out var payload) && payload.ValueKind == JsonValueKind.Object) return payload;
        return graph.TryGetProperty("runInputSchema", out var legacy) && legacy.ValueKind == JsonValueKind.Object ? legacy : WorkflowVNextInputs.MigrateManualInputSchema(graph) ?? default;
    }

    /// <summary>
    /// Resolves a path within a producer node's output. Foreach nodes use their effective aggregate
    /// shape, and a map of kind first without a schema yields an optional, nullable value of
    /// unknown type. Otherwise the first object among the value-selection transform schema,
    /// responseSchema and outputSchema is walked; with none, the node's output descriptor alone
    /// decides.
    /// </summary>
    private static SchemaPathState TryResolveNodeOutputPathShape(JsonElement node, IReadOnlyList<string> path, out ValueShape shape)
    {
        shape = ValueShape.Unknown!;
        if (WorkflowVNextForeach.IsNodeKind(Text(node, "kind")))
        {
            // The aggregate output of a foreach is a list, so no property path may be taken
            // through it.
            if (path.Count > 0) return SchemaPathState.Invalid;
            if (WorkflowVNextForeach.EffectiveOutputShape(node) is { } foreachOutput)
            {
                var aggregateTypes = foreachOutput.ValueType is null ? new HashSet<string>(StringComparer.Ordinal) : new([WorkflowValues.NormalizeValueType(foreachOutput.ValueType)], StringComparer.Ordinal);
                shape = new ValueShape(aggregateTypes, aggregateTypes.Count > 0, foreachOutput.Cardinality == "many", foreachOutput.IsOptional, default, foreachOutput.ItemType is null ? null : new HashSet<string>([WorkflowValues.NormalizeValueType(foreachOutput.ItemType)], StringComparer.Ordinal));
                // Known only when the foreach declares a value type; without one the shape is
                // still returned but reports Unknown.
                return shape.TypeKnown ? SchemaPathState.Known : SchemaPathState.Unknown;
            }
        }
        // Covers map first with an empty path and no object outputSchema. The Known result lets
        // optional and nullable checks fire even though the types stay unknown.
        if (Text(node, "kind") == "map" && node.TryGetProperty("map", out var map) && Text(map, "kind") == "first" && path.Count == 0 && (!node.TryGetProperty("outputSchema", out var firstSchema) || firstSchema.ValueKind != JsonValueKind.Object))
        {
            shape = ValueShape.Unknown with { IsOptional = true, IsNullable = true };
            return SchemaPathState.Known;
        }
        var outputSchema = default(JsonElement);
        var declaredTransform = WorkflowVNextValueSelectionShapes.OutputSchema(node);
        if (declaredTransform is { } transformSchema) outputSchema = transformSchema;
        else if (node.TryGetProperty("responseSchema", out var responseSchema) && responseSchema.ValueKind == JsonValueKind.Object) outputSchema = responseSchema;
        else if (node.TryGetProperty("outputSchema", out var contractOutput) && contractOutput.ValueKind == JsonValueKind.Object) outputSchema = contractOutput;
        if (outputSchema.ValueKind != JsonValueKind.Object)
        {
            // With no schema, the descriptor cannot describe nested properties, so a non-empty
            // path is Unknown rather than Missing.
            if (path.Count != 0) return SchemaPathState.Unknown;
            shape = ShapeFromOutput(node);
            return shape.TypeKnown ? SchemaPathState.Known : SchemaPathState.Unknown;
        }
        // A descriptor declaring many or list forbids traversal even if the schema looks like an
        // object.
        if (path.Count > 0 && ShapeFromOutput(node) is { IsMany: true }) return SchemaPathState.Invalid;
        var firstTransform = Text(node, "kind") == "map" && node.TryGetProperty("map", out var firstConfig) && Text(firstConfig, "kind") == "first";
        // For map first, the resolved value and every property reached are optional.
        var state = TryResolveSchemaPath(outputSchema, path, firstTransform, out shape);
        // A transform schema that resolves to an untyped nullable value is treated as Known, so
        // nullability is enforced.
        if (declaredTransform is not null && state == SchemaPathState.Unknown && shape.IsNullable && !shape.TypeKnown) state = SchemaPathState.Known;
        // With no transform, the output descriptor refines the whole-output shape taken from the
        // schema; nested paths keep the schema's shape only.
        if (declaredTransform is null && path.Count == 0 && state is SchemaPathState.Known or SchemaPathState.Unknown)
            shape = ApplyOutputShape(node, shape);
        return state;
    }

    /// <summary>
    /// Resolves a reference that a foreach body node makes to its current element or index. The
    /// first path segment must be the item or index binding name. Item paths resolve through the
    /// item schema of the foreach's collection.
    /// </summary>
    private static SchemaPathState TryResolveForeachBodyItemShape(JsonElement graph, JsonElement producerNode, IReadOnlyList<string> sourcePath, IReadOnlyDictionary<string, JsonElement> byId, IReadOnlyDictionary<string, List<string>> incoming, out ValueShape shape)
    {
        shape = ValueShape.Unknown!;
        if (!producerNode.TryGetProperty("foreach", out var foreachConfig) || foreachConfig.ValueKind != JsonValueKind.Object) return SchemaPathState.Unknown;
        // An empty path denotes the binding scope itself, reported as a single required object.
        if (sourcePath.Count == 0) { shape = new ValueShape(new HashSet<string>(["object"], StringComparer.Ordinal), true, false, false, default, null, false); return SchemaPathState.Known; }
        // The default names item and index stay valid alongside configured names. A configured
        // name changes a default's meaning only when it collides with it; for example,
        // indexBinding "item" makes item the index.
        var roots = new Dictionary<string, bool>(StringComparer.Ordinal) { ["item"] = true, ["index"] = false };
        var itemBinding = Text(foreachConfig, "itemBinding"); if (string.IsNullOrWhiteSpace(itemBinding)) itemBinding = "item";
        var indexBinding = Text(foreachConfig, "indexBinding"); if (string.IsNullOrWhiteSpace(indexBinding)) indexBinding = "index";
        roots[itemBinding] = true; roots[indexBinding] = false;
        if (!roots.TryGetValue(sourcePath[0], out var isItem)) return SchemaPathState.Missing;
        // The index is a single required integer and cannot be traversed.
        if (!isItem) { if (sourcePath.Count > 1) return SchemaPathState.Invalid; shape = new ValueShape(new HashSet<string>(["integer"], StringComparer.Ordinal), true, false, false, default, null, false); return SchemaPathState.Known; }
        var itemPath = sourcePath.Skip(1).ToArray();
        var collection = Text(foreachConfig, "collection"); if (string.IsNullOrWhiteSpace(collection)) return SchemaPathState.Unknown;
        string[] collectionPath;
        // The collection is given as "input", as "input." followed by a dotted path, or as a JSON
        // pointer like "/orders/lines"; any other form gives Unknown.
        if (collection == "input") collectionPath = [];
        else if (collection.StartsWith("input.", StringComparison.Ordinal)) collectionPath = collection[6..].Split('.');
        else if (collection.StartsWith("/", StringComparison.Ordinal)) collectionPath = collection[1..].Split('/').Select(DecodePointerSegment).ToArray();
        else return SchemaPathState.Unknown;
        SchemaPathState collectionState;
        ValueShape collectionShape;
        if (collectionPath.Length == 0)
        {
            // With inputBindings present, the bare input is not a single incoming value, so its
            // shape is left Unknown.
            if (producerNode.TryGetProperty("inputBindings", out var bindings) && bindings.ValueKind == JsonValueKind.Object)
            {
                collectionState = SchemaPathState.Unknown;
                collectionShape = ValueShape.Unknown;
            }
            else collectionState = TryResolveIncomingPathShape(graph, producerNode, [], byId, incoming, out collectionShape);
        }
        else collectionState = TryResolveInputPathShape(graph, producerNode, collectionPath, byId, incoming, out collectionShape);
        JsonElement itemSchema = default;
        // Element schemas come only from an object items entry on a Known collection schema.
        if (collectionState == SchemaPathState.Known && collectionShape.Schema.ValueKind == JsonValueKind.Object && collectionShape.Schema.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Object)
            itemSchema = items;
        if (itemSchema.ValueKind == JsonValueKind.Object)
        {
            if (itemPath.Length > 0)
            {
                var itemShape = ShapeFromSchema(itemSchema, false);
                // Traversing into an element requires it to be object-typed: an array item, or any
                // declared type other than object, makes the path Invalid.
                if (itemShape.IsMany || (itemShape.TypeKnown && itemShape.Types.Count > 0 && itemShape.Types.Any(type => type != "object"))) return SchemaPathState.Invalid;
            }
            return TryResolveSchemaPath(itemSchema, itemPath, false, out shape);
        }
        if (itemPath.Length == 0)
        {
            // Without an item schema, a bare item reference still takes the element types recorded
            // on the collection shape, such as ItemTypes from a foreach output.
            if (collectionState == SchemaPathState.Known && collectionShape.ItemTypes is { Count: > 0 })
            {
                shape = new ValueShape(collectionShape.ItemTypes, true, false, false, default, null, false);
                return SchemaPathState.Known;
            }
            return SchemaPathState.Unknown;
        }
        // Without a schema, a property path on the element is Invalid only when some known element
        // type is not object.
        if (collectionState == SchemaPathState.Known && collectionShape.ItemTypes is { Count: > 0 } && collectionShape.ItemTypes.Any(type => type != "object")) return SchemaPathState.Invalid;
        return SchemaPathState.Unknown;
    }

    /// <summary>
    /// Builds a shape purely from the node's output descriptor, with no schema. A valueType of any,
    /// schema, json or none means the types are unknown; cardinality many or list means a list, and
    /// optional means optional.
    /// </summary>
    private static ValueShape ShapeFromOutput(JsonElement node)
    {
        if (!node.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Object) return ValueShape.Unknown;
        var valueType = Text(output, "valueType");
        var types = valueType is null or "any" or "schema" or "json" ? new HashSet<string>(StringComparer.Ordinal) : new HashSet<string>([WorkflowValues.NormalizeValueType(valueType)], StringComparer.Ordinal);
        return new ValueShape(types, types.Count > 0, Text(output, "cardinality") is "many" or "list", Text(output, "cardinality") == "optional", default);
    }

    /// <summary>
    /// Overlays the output descriptor on a schema-derived shape. Example: schema type integer with
    /// valueType number keeps integer, the narrower type. Cardinality one, item or optional forces
    /// a single value, many or list forces a list, and other values keep the schema's list-ness.
    /// Optional is the OR of both sources.
    /// </summary>
    private static ValueShape ApplyOutputShape(JsonElement node, ValueShape schemaShape)
    {
        if (!node.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Object) return schemaShape;
        var valueType = Text(output, "valueType");
        var types = valueType is null or "any" or "schema" or "json" ? schemaShape.Types : new HashSet<string>([WorkflowValues.NormalizeValueType(valueType)], StringComparer.Ordinal);
        if (schemaShape.Types.Contains("integer") && valueType == "number") types = schemaShape.Types;
        var cardinality = Text(output, "cardinality");
        return schemaShape with { Types = types, TypeKnown = types.Count > 0, IsMany = cardinality is "many" or "list" || (cardinality is not ("one" or "item" or "optional") && schemaShape.IsMany), IsOptional = cardinality == "optional" || schemaShape.IsOptional };
    }

    /// <summary>
    /// Checks bindings against the node's own inputSchema.properties. Each bound name must be
    /// declared, and for sources that resolve to a Known shape, cardinality, requiredness,
    /// nullability and types must fit. It also requires a binding for every required property, but
    /// only when inputBindings is an object.
    /// </summary>
    private static void ValidateInputSchemaBindings(JsonElement graph, JsonElement node, string nodePath, IReadOnlyDictionary<string, JsonElement> byId, IReadOnlyDictionary<string, List<string>> incoming, Action<string, string, string> add)
    {
        if (!node.TryGetProperty("inputSchema", out var inputSchema) || inputSchema.ValueKind != JsonValueKind.Object || !inputSchema.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Object) return;
        if (node.TryGetProperty("inputBindings", out var bindings) && bindings.ValueKind == JsonValueKind.Object)
        {
            foreach (var binding in bindings.EnumerateObject())
            {
                var at = $"{nodePath}/inputBindings/{binding.Name}";
                // Unlike the later checks, this one runs even for bindings whose reference is
                // malformed.
                if (!properties.TryGetProperty(binding.Name, out var destination)) { add("unknown_input_binding_property", "The input binding destination is not declared by inputSchema.properties.", at); continue; }
                // Bindings that are not strings, do not parse or do not resolve to a Known shape
                // are skipped; ValidateGraph reports their syntax errors.
                if (binding.Value.ValueKind != JsonValueKind.String || !TryParseReference(binding.Value.GetString()!, out var bindingRoot, out var producer, out var path) || TryResolveReferenceShape(graph, node, bindingRoot, producer, path, byId, incoming, out var source) != SchemaPathState.Known) continue;
                var expected = ShapeFromSchema(destination, false);
                // An untyped destination accepts anything, so no further checks apply.
                if (!expected.TypeKnown) continue;
                if (expected.IsMany != source.IsMany) { add("input_binding_cardinality_mismatch", "Input binding source cardinality must match the declared input property cardinality.", at); continue; }
                if (IsRequiredProperty(inputSchema, binding.Name) && source.IsOptional) add("input_binding_type_mismatch", "An optional source cannot satisfy a required input property.", at);
                if (source.IsNullable && !expected.IsNullable) add("input_binding_type_mismatch", "A nullable source cannot satisfy a non-null input property.", at);
                var expectedTypes = expected.Types;
                var actualTypes = source.Types;
                // For list destinations, element types are compared. The source element types come
                // from its ItemTypes or, failing that, from its schema's items.
                if (expected.IsMany && destination.TryGetProperty("items", out var expectedItems) && expectedItems.ValueKind == JsonValueKind.Object)
                {
                    expectedTypes = ShapeFromSchema(expectedItems, false).Types;
                    if (source.ItemTypes is { Count: > 0 }) actualTypes = source.ItemTypes;
                    else if (source.Schema.ValueKind == JsonValueKind.Object && source.Schema.TryGetProperty("items", out var sourceItems) && sourceItems.ValueKind == JsonValueKind.Object)
                        actualTypes = ShapeFromSchema(sourceItems, false).Types;
                }
                // Every source type must fit some destination type. Example: an integer source
                // into number passes; a number source into integer fails, and so does a
                // string-or-integer source into integer.
                if (actualTypes.Count > 0 && expectedTypes.Count > 0 && actualTypes.Any(actual => !expectedTypes.Any(expected => IsTypeAssignable(actual, expected))))
                    add("input_binding_type_mismatch", $"Input binding source type {string.Join(" or ", actualTypes)} is incompatible with declared type {string.Join(" or ", expectedTypes)}.", at);
            }
        }
        // bindings is undefined when inputBindings is absent or not an object, so the
        // missing-required checks are skipped then.
        if (inputSchema.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.Array)
            foreach (var item in required.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String && item.GetString() is { } requiredName && bindings.ValueKind == JsonValueKind.Object && !bindings.TryGetProperty(requiredName, out _))
                    add("missing_required_input_binding", "A required inputSchema property must have an input binding.", $"{nodePath}/inputBindings/{requiredName}");
    }

    /// <summary>
    /// Whether name appears as a string in the schema's top-level required array.
    /// </summary>
    private static bool IsRequiredProperty(JsonElement schema, string name) => schema.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.Array && required.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && item.GetString() == name);

    /// <summary>
    /// Resolves a path that begins with an input parameter name. If the consumer has inputBindings,
    /// the first segment must name a binding; its reference is followed and the rest of the path is
    /// resolved inside that shape. Otherwise the path is taken against the incoming edge data. An
    /// empty path is always Unknown.
    /// </summary>
    private static SchemaPathState TryResolveInputPathShape(JsonElement graph, JsonElement consumer, IReadOnlyList<string> path, IReadOnlyDictionary<string, JsonElement> byId, IReadOnlyDictionary<string, List<string>> incoming, out ValueShape shape)
    {
        shape = ValueShape.Unknown!;
        if (path.Count == 0) return SchemaPathState.Unknown;
        if (consumer.TryGetProperty("inputBindings", out var bindings) && bindings.ValueKind == JsonValueKind.Object)
        {
            if (!bindings.TryGetProperty(path[0], out var binding) || binding.ValueKind != JsonValueKind.String || !TryParseReference(binding.GetString()!, out var root, out var producer, out var referencePath)) return SchemaPathState.Unknown;
            var resolved = TryResolveReferenceShape(graph, consumer, root, producer, referencePath, byId, incoming, out shape);
            return path.Count == 1 ? resolved : TryResolveChildShape(shape, path.Skip(1).ToArray(), out shape);
        }
        return TryResolveIncomingPathShape(graph, consumer, path, byId, incoming, out shape);
    }

    /// <summary>
    /// Resolves data arriving over incoming edges. With no parents the run input schema is used,
    /// and with exactly one, that parent's output. With several, the first segment must name one
    /// parent; for example, parents a and b with path b, total reads total from b's output.
    /// Anything else is Unknown.
    /// </summary>
    private static SchemaPathState TryResolveIncomingPathShape(JsonElement graph, JsonElement consumer, IReadOnlyList<string> path, IReadOnlyDictionary<string, JsonElement> byId, IReadOnlyDictionary<string, List<string>> incoming, out ValueShape shape)
    {
        shape = ValueShape.Unknown!;
        var consumerId = Text(consumer, "id");
        // Parents are counted per edge, so two edges from the same node fall into the
        // several-parents case.
        var producers = consumerId is not null && incoming.TryGetValue(consumerId, out var parents) ? parents : [];
        if (producers.Count == 0) return TryResolveSchemaPath(RunInputSchema(graph), path, false, out shape);
        if (producers.Count == 1 && byId.TryGetValue(producers[0], out var producer)) return TryResolveNodeOutputPathShape(producer, path, out shape);
        if (path.Count > 0 && producers.Contains(path[0], StringComparer.Ordinal))
            return byId.TryGetValue(path[0], out var explicitProducer) ? TryResolveNodeOutputPathShape(explicitProducer, path.Skip(1).ToArray(), out shape) : SchemaPathState.Unknown;
        return SchemaPathState.Unknown;
    }

    /// <summary>
    /// Same fallback as TriggerSchema, without the trigger payload step.
    /// </summary>
    private static JsonElement RunInputSchema(JsonElement graph) => graph.TryGetProperty("runInputSchema", out var schema) && schema.ValueKind == JsonValueKind.Object ? schema : WorkflowVNextInputs.MigrateManualInputSchema(graph) ?? default;

    /// <summary>
    /// Walks the properties of a JSON Schema object segment by segment. Each container must not be
    /// a list and must allow object. A missing property is Missing only under additionalProperties
    /// false, otherwise Unknown. Once a segment is not in its parent's required array, everything
    /// below it is optional. Example: root requires a, and a has property b but no required list;
    /// path a, b gives b's type with IsOptional true.
    /// </summary>
    private static SchemaPathState TryResolveSchemaPath(JsonElement schema, IReadOnlyList<string> path, bool inheritedOptional, out ValueShape shape)
    {
        shape = ValueShape.Unknown!;
        if (schema.ValueKind != JsonValueKind.Object) return SchemaPathState.Unknown;
        if (path.Count == 0)
        {
            shape = ShapeFromSchema(schema, inheritedOptional);
            // An untyped schema still counts as Known when it declares properties.
            return shape.TypeKnown || schema.TryGetProperty("properties", out _) ? SchemaPathState.Known : SchemaPathState.Unknown;
        }
        var current = schema;
        var currentOptional = inheritedOptional;
        foreach (var segment in path)
        {
            if (current.ValueKind != JsonValueKind.Object) return SchemaPathState.Unknown;
            var container = ShapeFromSchema(current, currentOptional);
            if (container.IsMany) return SchemaPathState.Invalid;
            // A union such as object or string may still be traversed; the path is Invalid only
            // when no declared type is object.
            if (container.TypeKnown && container.Types.Count > 0 && container.Types.All(type => type != "object")) return SchemaPathState.Invalid;
            if (!current.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Object || !properties.TryGetProperty(segment, out var property))
                return current.TryGetProperty("additionalProperties", out var additional) && additional.ValueKind == JsonValueKind.False ? SchemaPathState.Missing : SchemaPathState.Unknown;
            var required = current.TryGetProperty("required", out var requiredArray) && requiredArray.ValueKind == JsonValueKind.Array && requiredArray.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && item.GetString() == segment);
            currentOptional |= !required;
            current = property;
        }
        shape = ShapeFromSchema(current, currentOptional);
        return shape.TypeKnown || (current.ValueKind == JsonValueKind.Object && current.TryGetProperty("properties", out _)) ? SchemaPathState.Known : SchemaPathState.Unknown;
    }

    /// <summary>
    /// Continues a path inside an already resolved shape, reusing its schema and carrying its
    /// optionality down.
    /// </summary>
    private static SchemaPathState TryResolveChildShape(ValueShape source, IReadOnlyList<string> path, out ValueShape shape)
    {
        shape = ValueShape.Unknown!;
        if (path.Count == 0) { shape = source; return source.TypeKnown ? SchemaPathState.Known : SchemaPathState.Unknown; }
        if (source.IsMany) return SchemaPathState.Invalid;
        if (source.Schema.ValueKind != JsonValueKind.Object) return SchemaPathState.Unknown;
        return TryResolveSchemaPath(source.Schema, path, source.IsOptional, out shape);
    }

    /// <summary>
    /// Derives a shape from one schema. "type" may be a string or an array, and "null" marks the
    /// shape nullable rather than adding a type; without a type, the inferred types of the non-null
    /// enum values are used. A shape is a list exactly when its types include array, and its
    /// element types come from an object items schema when that has any.
    /// </summary>
    private static ValueShape ShapeFromSchema(JsonElement schema, bool inheritedOptional)
    {
        var types = new HashSet<string>(StringComparer.Ordinal);
        var optional = inheritedOptional;
        var nullable = false;
        if (schema.ValueKind == JsonValueKind.Object && schema.TryGetProperty("type", out var type))
        {
            if (type.ValueKind == JsonValueKind.String)
            {
                if (type.GetString() is { } value)
                {
                    if (value == "null") nullable = true;
                    else types.Add(value);
                }
            }
            else if (type.ValueKind == JsonValueKind.Array)
                foreach (var item in type.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && item.GetString() is { } value)
                    {
                        if (value == "null") nullable = true;
                        else types.Add(value);
                    }
        }
        // A null in the enum does not set nullable here; only type null does.
        if (types.Count == 0 && schema.ValueKind == JsonValueKind.Object && schema.TryGetProperty("enum", out var enumerated) && enumerated.ValueKind == JsonValueKind.Array)
            foreach (var item in enumerated.EnumerateArray())
                if (item.ValueKind != JsonValueKind.Null)
                    types.Add(WorkflowValues.InferValueType(item));
        IReadOnlySet<string>? itemTypes = null;
        if (types.Contains("array") && schema.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Object)
        {
            var item = ShapeFromSchema(items, false);
            if (item.Types.Count > 0) itemTypes = item.Types;
        }
        return new ValueShape(types, types.Count > 0, types.Contains("array"), optional, schema, itemTypes, nullable);
    }

    /// <summary>
    /// For a switch whose value is a property operand, resolves the operand and, when its shape is
    /// Known, requires a single value. Each scalar case value's inferred type must then be
    /// assignable from some source type. Structural switch errors are reported in ValidateGraph
    /// instead.
    /// </summary>
    private static void ValidateSwitchBindingTypes(JsonElement graph, JsonElement node, string nodePath, IReadOnlyDictionary<string, JsonElement> byId, IReadOnlyDictionary<string, List<string>> incoming, Action<string, string, string> add)
    {
        if (Text(node, "kind") != "switch" || !node.TryGetProperty("switch", out var switchConfig) || switchConfig.ValueKind != JsonValueKind.Object || !switchConfig.TryGetProperty("value", out var value) || value.ValueKind != JsonValueKind.Object || Text(value, "kind") != "property") return;
        var propertyReference = Text(value, "path");
        if (string.IsNullOrWhiteSpace(propertyReference)) return;
        // Unlike binding references, the operand may omit the "$." prefix, so "input.status" and
        // "$.input.status" resolve alike.
        var reference = propertyReference.StartsWith("$.", StringComparison.Ordinal) ? propertyReference[2..].Split('.') : propertyReference.Split('.');
        // Needs at least a root and one more segment; a bare root such as "input" is ignored.
        if (reference.Length < 2 || reference.Any(part => !PathSegment.IsMatch(part))) return;
        var root = reference[0];
        SchemaPathState state;
        ValueShape source;
        // Input operands go through the consumer's bindings or incoming data; the other roots
        // resolve like binding references.
        if (root == "input") state = TryResolveInputPathShape(graph, node, reference.Skip(1).ToArray(), byId, incoming, out source);
        else if (root is "trigger" or "instance") state = TryResolveReferenceShape(graph, node, root, null, reference.Skip(1).ToArray(), byId, incoming, out source);
        else if (root == "vars" && reference.Length >= 2)
            state = TryResolveReferenceShape(graph, node, root, reference[1], reference.Skip(2).ToArray(), byId, incoming, out source);
        else if (root == "nodes" && reference.Length >= 3 && reference[2] == "output")
            state = TryResolveReferenceShape(graph, node, root, reference[1], reference.Skip(3).ToArray(), byId, incoming, out source);
        else return;
        if (state != SchemaPathState.Known) return;
        if (source.IsMany) add("input_binding_cardinality_mismatch", "Switch values must be one scalar; select an item or use a bounded collection operator first.", $"{nodePath}/switch/value/path");
        if (!node.TryGetProperty("switch", out switchConfig) || !switchConfig.TryGetProperty("cases", out var cases) || cases.ValueKind != JsonValueKind.Array) return;
        var caseIndex = 0;
        foreach (var item in cases.EnumerateArray())
        {
            var at = $"{nodePath}/switch/cases/{caseIndex++}/value";
            if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("value", out var typedValue) && typedValue.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Null))
            {
                var caseType = WorkflowValues.InferValueType(typedValue);
                // Calls IsTypeAssignable(source, case): an integer source matches number cases,
                // but a number source does not match a case inferred as integer. Null cases are
                // skipped above.
                if (source.TypeKnown && !source.Types.Any(sourceType => IsTypeAssignable(sourceType, caseType)))
                    add("input_binding_type_mismatch", $"Switch case values are {caseType}, but the selected source is {string.Join(" or ", source.Types)}.", at);
            }
        }
    }

    /// <summary>
    /// Only nodes whose kind is exactly foreach are checked, and a collection that resolves to a
    /// Known non-list shape is rejected. Any other result passes, as do unrecognised collection
    /// forms and the bare "input" form, whose empty path always resolves as Unknown.
    /// </summary>
    private static void ValidateForeachCollection(JsonElement graph, JsonElement node, string nodePath, IReadOnlyDictionary<string, JsonElement> byId, IReadOnlyDictionary<string, List<string>> incoming, Action<string, string, string> add)
    {
        if (Text(node, "kind") != "foreach" || !node.TryGetProperty("foreach", out var config) || config.ValueKind != JsonValueKind.Object || Text(config, "collection") is not { } collection) return;
        string[] path;
        if (collection == "input") path = [];
        else if (collection.StartsWith("input.", StringComparison.Ordinal)) path = collection[6..].Split('.');
        else if (collection.StartsWith("/", StringComparison.Ordinal)) path = collection[1..].Split('/').Select(DecodePointerSegment).ToArray();
        else return;
        if (TryResolveInputPathShape(graph, node, path, byId, incoming, out var shape) == SchemaPathState.Known && !shape.IsMany)
            add("foreach_collection_not_list", "foreach.collection must resolve to a schema-declared array/list.", $"{nodePath}/foreach/collection");
    }

    /// <summary>
    /// JSON Pointer unescaping; ~1 is replaced before ~0, so "~01" becomes "~1", not "/".
    /// </summary>
    private static string DecodePointerSegment(string value) =>
        value.Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal);

    /// <summary>
    /// Passes on an exact match or integer widening to number; nothing else converts.
    /// </summary>
    private static bool IsTypeAssignable(string source, string target) =>
        source == target || (source == "integer" && target == "number") || (source == "null" && target == "null");

    /// <summary>
    /// Outcome of resolving a reference. Unknown means there is not enough schema to decide and is
    /// never reported; Known means a shape was found; Missing means a closed schema lacks the
    /// property; Invalid means the path passes through a list or a non-object.
    /// </summary>
    private enum SchemaPathState { Unknown, Known, Missing, Invalid }

    /// <summary>
    /// Resolved description of a value. TypeKnown is false when no type was found, IsMany marks a
    /// list, and Schema is the schema element the shape came from, or undefined. ItemTypes lists a
    /// list's element types where known.
    /// </summary>
    private sealed record ValueShape(IReadOnlySet<string> Types, bool TypeKnown, bool IsMany, bool IsOptional, JsonElement Schema, IReadOnlySet<string>? ItemTypes = null, bool IsNullable = false)
    { public static ValueShape Unknown { get; } = new(new HashSet<string>(StringComparer.Ordinal), false, false, false, default); }

    /// <summary>
    /// String value of a named property on an object; null for non-objects, absent properties and
    /// non-string values.
    /// </summary>
    private static string? Text(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var raw) && raw.ValueKind == JsonValueKind.String ? raw.GetString() : null;
}
