/*
 * Validates a workflow graph given as JSON into an execution plan, and supplies the per-node
 * helpers an executor calls while it runs that plan. TryCreatePlan checks node ids, edges and
 * ports, then requires one root, no cycles and every node reachable. It orders the nodes
 * topologically and checks that each input binding points to an earlier node or to a single
 * earlier variable declaration. At run time ResolveInput reads dotted paths from the trigger, the
 * incoming value, instance data, variables or earlier node results, then checks the result against
 * the node's inputSchema. SelectBranchPort picks the outgoing port of condition and switch nodes,
 * MakeNodeResult builds the records kept in the node-results object, and BuildVariables derives
 * variables from those records.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// Holds no mutable state: each method works only on the JSON passed in, so callers own the plan,
/// the node results and the runtime data between calls.
/// </summary>
internal static class WorkflowVNextGraphExecution
{
    /// <summary>
    /// Upper bound on the entries in one node's inputBindings object; ValidateInputBindings reports
    /// every entry past the 32nd.
    /// </summary>
    private const int MaxBindings = 32;
    /// <summary>
    /// Maximum number of dot-separated segments in a binding or switch path; for binding references
    /// the root counts, so "$.nodes.a.output.b" uses four.
    /// </summary>
    private const int MaxPathSegments = 18;
    /// <summary>
    /// Recursion limit for ValidateInputSchemaValue; each step into properties, items or a
    /// composition branch adds one level.
    /// </summary>
    private const int MaxInputSchemaDepth = 32;
    /// <summary>
    /// Per-match limit for schema pattern checks, so a costly pattern ends in a diagnostic instead
    /// of stalling validation.
    /// </summary>
    private static readonly TimeSpan InputSchemaRegexTimeout = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Port used for edges that name none, and the only port that ordinary node kinds accept.
    /// </summary>
    private const string SuccessPort = "success";

    /// <summary>
    /// Directed connection between two node ids; Port names which outcome of From leads to To.
    /// </summary>
    internal sealed record Edge(string From, string To, string Port);

    /// <summary>
    /// Validated graph built by TryCreatePlan. Nodes keeps document order, and TopologicalOrder
    /// lists the same elements root first. After TryCreatePlan, RootNodeIds holds one id and
    /// TerminalNodeIds lists nodes without outgoing edges. Incoming and Outgoing have an entry,
    /// possibly empty, for every node id, so a lookup by a known id never misses.
    /// </summary>
    internal sealed record Plan(
        IReadOnlyList<JsonElement> Nodes,
        IReadOnlyList<Edge> Edges,
        IReadOnlyList<JsonElement> TopologicalOrder,
        IReadOnlyList<string> RootNodeIds,
        IReadOnlyList<string> TerminalNodeIds,
        IReadOnlyDictionary<string, JsonElement> NodesById,
        IReadOnlyDictionary<string, IReadOnlyList<Edge>> Incoming,
        IReadOnlyDictionary<string, IReadOnlyList<Edge>> Outgoing);

    /// <summary>
    /// Run data that branch selection reads: the trigger payload, the results object keyed by node
    /// id, and optional input, variables, graph nodes and instance data. A non-null Input takes
    /// precedence over the input argument passed alongside the state.
    /// </summary>
    internal sealed record RuntimeState(
        JsonNode? Trigger,
        JsonObject Nodes,
        JsonNode? Input = null,
        JsonObject? Variables = null,
        IReadOnlyDictionary<string, JsonElement>? GraphNodes = null,
        JsonObject? Instance = null);

    /// <summary>
    /// Returns the smallest maxConcurrency declared on any parallel node, so the tightest limit
    /// governs the run. A parallel node without a readable integer counts as 1, and the result is
    /// never below 1. Limits of 4 and 2 give 2, a limit of 0 gives 1, and a graph with no parallel
    /// nodes gives 1.
    /// </summary>
    public static int MaxParallelConcurrency(Plan plan)
    {
        var values = plan.Nodes
            .Where(node => TryString(node, "kind", out var kind) && kind == "parallel")
            .Select(node => node.TryGetProperty("parallel", out var parallel)
                && parallel.ValueKind == JsonValueKind.Object
                && parallel.TryGetProperty("maxConcurrency", out var value)
                && value.TryGetInt32(out var max)
                    ? max
                    : 1)
            .ToArray();
        return values.Length == 0 ? 1 : Math.Max(1, values.Min());
    }

    /// <summary>
    /// True when every parallel join with joinPolicy first-success sits in a simple diamond. Its
    /// forkNodeId must name a fork or fork-join node with at least two success edges. Each branch
    /// node needs exactly one incoming edge, from the fork, and one outgoing success edge, to the
    /// join. The join's incoming edges must be exactly those branch edges. A graph with no such
    /// join returns true.
    /// </summary>
    public static bool SupportsFirstSuccessShape(Plan plan) =>
        plan.Nodes.Where(node => TryString(node, "kind", out var kind)
                && kind == "parallel"
                && IsParallelRole(node, "join")
                && HasParallelString(node, "joinPolicy", "first-success"))
            .All(join =>
            {
                // The shape fails if the join has no parallel object or forkNodeId, or if that id
                // names an unknown node or one that is not a fork.
                if (!join.TryGetProperty("parallel", out var semantics)
                    || !TryString(semantics, "forkNodeId", out var forkId)
                    || !plan.NodesById.TryGetValue(forkId, out var fork)
                    || !IsParallelRole(fork, "fork", "fork-join"))
                    return false;
                var joinId = ReadId(join);
                // Branch starts are the fork's success targets; edges on other ports are not
                // branches. Edge identities are unique, so each target appears once.
                string[] starts = [.. plan.Outgoing[forkId]
                    .Where(edge => edge.Port == SuccessPort)
                    .Select(edge => edge.To)];
                // For example, a fork with success edges to A and B needs the join to have exactly
                // two incoming success edges, one from A and one from B.
                if (starts.Length < 2 || plan.Incoming[joinId].Count != starts.Length ||
                    plan.Incoming[joinId].Any(edge => edge.Port != SuccessPort || !starts.Contains(edge.From, StringComparer.Ordinal)))
                    return false;
                // Each branch must be a single node, so a longer chain between fork and join fails
                // the shape.
                foreach (var start in starts)
                {
                    if (plan.Incoming[start].Count != 1 || plan.Incoming[start][0].From != forkId
                        || plan.Outgoing[start].Count != 1 || plan.Outgoing[start][0].To != joinId ||
                        plan.Outgoing[start][0].Port != SuccessPort)
                        return false;
                }

                return true;
            });

    /// <summary>
    /// Recognises a fork or fork-join parallel node that declares the first-success join policy.
    /// </summary>
    private static bool IsFirstSuccessForkNode(JsonElement node) =>
        TryString(node, "kind", out var kind) && kind == "parallel"
        && IsParallelRole(node, "fork", "fork-join")
        && HasParallelString(node, "joinPolicy", "first-success");

    /// <summary>
    /// True only when node.parallel is an object whose named property is a string exactly equal to
    /// the expected value.
    /// </summary>
    private static bool HasParallelString(JsonElement node, string name, string expected) =>
        node.TryGetProperty("parallel", out var semantics)
        && semantics.ValueKind == JsonValueKind.Object
        && TryString(semantics, name, out var value)
        && value == expected;

    /// <summary>
    /// Compares node.parallel.role ordinally against the given roles; a missing or non-string role
    /// never matches.
    /// </summary>
    private static bool IsParallelRole(JsonElement node, params string[] roles) =>
        node.TryGetProperty("parallel", out var semantics)
        && semantics.ValueKind == JsonValueKind.Object
        && TryString(semantics, "role", out var role)
        && roles.Contains(role, StringComparer.Ordinal);

    /// <summary>
    /// Throws instead of returning an empty id, since nodes accepted by TryCreatePlan always have a
    /// non-blank string id.
    /// </summary>
    private static string ReadId(JsonElement node) => TryString(node, "id", out var id)
        ? id
        : throw new InvalidOperationException("graph_node_id_invalid");

    /// <summary>
    /// Validates the graph and builds a Plan, stopping at the first problem with a single error
    /// code. The checks run in order: node shape and unique ids, the node-count budget, edges and
    /// their ports, a single root, acyclicity by Kahn's algorithm, binding references against
    /// topological position, and reachability.
    /// </summary>
    public static bool TryCreatePlan(JsonElement graph, out Plan plan, out string error)
    {
        // The out values are set up front so every early return leaves them assigned; plan stays
        // null whenever false is returned.
        plan = null!;
        error = null!;
        if (graph.ValueKind != JsonValueKind.Object
            || !graph.TryGetProperty("nodes", out var nodes)
            || nodes.ValueKind != JsonValueKind.Array)
        {
            error = "graph_nodes_missing";
            return false;
        }

        var nodeList = new List<JsonElement>();
        var byId = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var node in nodes.EnumerateArray())
        {
            // Each node must be an object with a non-blank string id; ids compare ordinally, so
            // "A" and "a" are different nodes.
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty("id", out var idValue)
                || idValue.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(idValue.GetString()))
            { error = "graph_node_id_invalid"; return false; }
            var id = idValue.GetString()!;
            // Elements are cloned so the plan stays usable after the caller disposes the
            // JsonDocument that owns graph.
            if (!byId.TryAdd(id, node.Clone())) { error = "graph_node_id_duplicate"; return false; }
            nodeList.Add(node.Clone());
        }

        // A graph with zero nodes gets the same error as one with too many.
        if (nodeList.Count < 1 || nodeList.Count > WorkflowVNextRunnerCapabilities.MaxNodes)
        { error = "graph_node_budget_exceeded"; return false; }

        var edges = new List<Edge>();
        var edgeIdentities = new HashSet<string>(StringComparer.Ordinal);
        // A graph without an edges property is accepted here; it can pass the later checks only
        // with a single node, because otherwise every node is a root.
        if (graph.TryGetProperty("edges", out var edgesValue))
        {
            if (edgesValue.ValueKind != JsonValueKind.Array) { error = "graph_edges_invalid"; return false; }
            foreach (var edge in edgesValue.EnumerateArray())
            {
                // Both ends must name existing nodes, and self-loops are refused; longer cycles
                // are caught by the topological sort.
                if (edge.ValueKind != JsonValueKind.Object || !TryString(edge, "from", out var from)
                    || !TryString(edge, "to", out var to) || !byId.ContainsKey(from) || !byId.ContainsKey(to) || from == to)
                { error = "graph_edge_invalid"; return false; }
                // An edge without a string port uses success, which ordinary nodes accept and
                // condition and human-approval nodes do not.
                var port = TryString(edge, "port", out var configuredPort) ? configuredPort : SuccessPort;
                if (string.IsNullOrWhiteSpace(port) || !IsPortAllowed(byId[from], port))
                { error = "graph_edge_port_invalid"; return false; }
                // The identity joins from, to and port with the unit separator character, so one
                // pair of nodes may be linked once per port, such as a condition's true and false
                // edges to the same node.
                var identity = $"{from}\u001F{to}\u001F{port}";
                if (!edgeIdentities.Add(identity))
                { error = "graph_edge_duplicate"; return false; }
                edges.Add(new Edge(from, to, port));
            }
        }

        // Every node gets an incoming and an outgoing list, even an empty one, so later code can
        // index these dictionaries directly.
        var incomingLists = byId.Keys.ToDictionary(id => id, _ => new List<Edge>(), StringComparer.Ordinal);
        var outgoingLists = byId.Keys.ToDictionary(id => id, _ => new List<Edge>(), StringComparer.Ordinal);
        foreach (var edge in edges) { incomingLists[edge.To].Add(edge); outgoingLists[edge.From].Add(edge); }

        // No root means every node has a predecessor, which implies a cycle; more than one root is
        // refused as several starting points.
        var roots = byId.Keys.Where(id => incomingLists[id].Count == 0).ToArray();
        if (roots.Length == 0) { error = "graph_cycle"; return false; }
        if (roots.Length != 1) { error = "graph_not_linear"; return false; }

        // Kahn's algorithm: a node is queued once all its predecessors have been emitted. With
        // edges R to A, R to B and A to B, the order is R, A, B, because B waits for both R and A.
        var indegree = incomingLists.ToDictionary(pair => pair.Key, pair => pair.Value.Count, StringComparer.Ordinal);
        var ready = new Queue<string>(roots.OrderBy(id => id, StringComparer.Ordinal));
        var order = new List<string>(nodeList.Count);
        while (ready.TryDequeue(out var id))
        {
            order.Add(id);
            foreach (var edge in outgoingLists[id])
                if (--indegree[edge.To] == 0) ready.Enqueue(edge.To);
        }
        // Nodes on a cycle never reach indegree zero, so the order comes up short of the node
        // count.
        if (order.Count != nodeList.Count) { error = "graph_cycle"; return false; }
        // Position of each id in the topological order, used to require that a referenced node
        // runs before the node that binds to it.
        var orderIndex = order.Select((id, index) => (id, index)).ToDictionary(value => value.id, value => value.index, StringComparer.Ordinal);

        foreach (var id in order)
        {
            var node = byId[id];
            // Extension nodes are skipped here, in line with ResolveInput, which hands them the
            // incoming value without reading their bindings.
            if (TryString(node, "kind", out var nodeKind) && nodeKind == "workflow-extension-node")
                continue;
            if (!node.TryGetProperty("inputBindings", out var bindings) || bindings.ValueKind != JsonValueKind.Object)
                continue;
            foreach (var binding in bindings.EnumerateObject())
            {
                if (binding.Value.ValueKind != JsonValueKind.String
                    || !TryParseBindingReference(binding.Value.GetString(), out var root, out _, out var referencedNode))
                { error = "input_binding_invalid"; return false; }
                // A $.nodes reference must name a node placed earlier in the topological order;
                // referencing itself or a later node fails. An earlier position does not require a
                // path through the graph to the binding node.
                if (root == "nodes")
                {
                    if (referencedNode is null || !byId.ContainsKey(referencedNode) || orderIndex[referencedNode] >= orderIndex[id])
                    { error = "input_binding_reference_invalid"; return false; }
                }
                // A $.vars reference must match exactly one variable node whose variable property
                // equals the first segment after vars, and that node must come earlier. "$.vars"
                // with no name finds no declaration and fails, and so does a name declared twice.
                if (root == "vars")
                {
                    var variableName = GetFirstPathSegment(binding.Value.GetString(), "vars");
                    var declarationIds = byId.Where(pair => TryString(pair.Value, "kind", out var kind)
                            && kind == "variable"
                            && TryString(pair.Value, "variable", out var declaredName)
                            && declaredName == variableName)
                        .Select(pair => pair.Key)
                        .ToArray();
                    if (declarationIds.Length != 1 || orderIndex[declarationIds[0]] >= orderIndex[id])
                    { error = "input_binding_reference_invalid"; return false; }
                }
            }
        }

        // Breadth-first walk from the root over outgoing edges of every port; any node that is not
        // reached fails the plan.
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        var frontier = new Queue<string>(roots);
        while (frontier.TryDequeue(out var id))
            if (reachable.Add(id))
                foreach (var edge in outgoingLists[id]) frontier.Enqueue(edge.To);
        if (reachable.Count != nodeList.Count) { error = "graph_unreachable_node"; return false; }

        // Terminal ids are the nodes with no outgoing edges on any port.
        plan = new Plan(
            nodeList,
            edges,
            order.Select(id => byId[id]).ToArray(),
            roots,
            byId.Keys.Where(id => outgoingLists[id].Count == 0).ToArray(),
            byId,
            incomingLists.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<Edge>)pair.Value, StringComparer.Ordinal),
            outgoingLists.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<Edge>)pair.Value, StringComparer.Ordinal));
        return true;
    }

    /// <summary>
    /// Produces diagnostics for a node's inputBindings without resolving them. Absent bindings
    /// yield none, and a non-object yields one. Each entry is checked for its position in the
    /// count, a valid name and a parseable reference string. Unlike TryCreatePlan, this does not
    /// check whether referenced nodes or variables exist or come earlier.
    /// </summary>
    public static IReadOnlyList<WorkflowDiagnostic> ValidateInputBindings(JsonElement node, string path)
    {
        if (!node.TryGetProperty("inputBindings", out var bindings))
            return [];
        if (bindings.ValueKind != JsonValueKind.Object)
            return [Error("invalid_input_bindings",
                "inputBindings must map input names to typed graph references.", path + "/inputBindings")];

        var diagnostics = new List<WorkflowDiagnostic>();
        var count = 0;
        foreach (var property in bindings.EnumerateObject())
        {
            // The count includes entries that fail other checks, so the 33rd entry is reported
            // whatever its content.
            count++;
            // Names follow the IsPathSegment rules, so a binding name such as "user.id" or "1st"
            // is rejected; each failing entry is reported once and then skipped.
            if (count > MaxBindings || !IsPathSegment(property.Name) || property.Value.ValueKind != JsonValueKind.String)
            {
                diagnostics.Add(Error("invalid_input_binding",
                    "inputBindings allow at most 32 named values.", path + "/inputBindings/" + property.Name));
                continue;
            }

            var reference = property.Value.GetString();
            if (!TryParseBindingReference(reference, out _, out _, out _))
            {
                diagnostics.Add(Error("invalid_input_binding",
                    "Each input binding must use a bounded $.input, $.instance, $.trigger, $.vars, or $.nodes reference.",
                    path + "/inputBindings/" + property.Name));
            }
        }

        return diagnostics;
    }

    /// <summary>
    /// Builds the input object a node receives. Extension nodes get a copy of the incoming value
    /// and skip schema checks. Without inputBindings, the value comes from the incoming value or an
    /// empty object; with bindings, each entry is read from its source by path into a new object.
    /// Both of those results go through ValidateResolvedInputSchema, which may throw.
    /// </summary>
    public static JsonNode? ResolveInput(JsonElement node, JsonNode? trigger,
        JsonObject nodeResults, JsonNode? incomingValue, JsonObject? instance = null,
        IReadOnlyDictionary<string, JsonElement>? graphNodes = null, JsonElement? graph = null)
    {
        if (TryString(node, "kind", out var extensionNodeKind)
            && extensionNodeKind == "workflow-extension-node")
            return incomingValue?.DeepClone();
        if (!node.TryGetProperty("inputBindings", out var bindings))
        {
            // Agents without providerInputBindings start from an empty object rather than the
            // previous node's value; every other kind receives a copy of the incoming value.
            return TryString(node, "kind", out var kind) && kind == "agent"
                && !node.TryGetProperty("providerInputBindings", out _) ?
                ValidateResolvedInputSchema(node, new JsonObject())
                : ValidateResolvedInputSchema(node, incomingValue?.DeepClone());
        }
        // Runtime problems throw with short codes; TryCreatePlan normally rejects these shapes
        // before execution.
        if (bindings.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("invalid_input_bindings");

        var resolved = new JsonObject();
        foreach (var binding in bindings.EnumerateObject())
        {
            // References are parsed again here. Root selects the source, and expression is the
            // dotted path below it, which for nodes begins with the node id.
            if (binding.Value.ValueKind != JsonValueKind.String
                || !TryParseBindingReference(binding.Value.GetString(),
                    out var root, out var expression, out var referencedNodeId)) throw new InvalidOperationException("invalid_input_binding");
                // A binding named auth, on a node that WorkflowVNextInputSecretService describes
                // as a direct HTTP input binding, becomes a fixed secret-handle object, so the
                // referenced value is not copied into the input. The lookup runs only when graph
                // is supplied as an object.
                if (string.Equals(binding.Name, "auth", StringComparison.Ordinal) && graph.HasValue
                && graph.Value.ValueKind == JsonValueKind.Object
                && WorkflowVNextInputSecretService.TryDescribeDirectHttpInputBinding(
                    graph.Value, node, out _))
            {
                resolved[binding.Name] = new JsonObject
                {
                    ["kind"] = "secret-handle",
                    ["handle"] = "wf_input_binding"  
                };
                continue;
            }
            // The sources are the trigger, the whole node-results object, the incoming value,
            // instance data or an empty object, and variables rebuilt from variable-node outputs
            // for each binding that uses them.
            var source = root switch
            {
                "trigger" => trigger,
                "nodes" => nodeResults,
                "input" => incomingValue,
                "instance" => instance ?? new JsonObject(),
                "vars" => BuildVariables(graphNodes, nodeResults),
                _ => throw new InvalidOperationException("invalid_input_binding")
            };
            // A missing property, or a step through a non-object, throws; a property that exists
            // with a JSON null value resolves to null.
            if (!TryReadPath(source, expression, out var value))
                throw new InvalidOperationException("input_binding_value_missing");
            // A JsonNode can belong to only one parent, so each value is deep-cloned before it is
            // added; this also keeps the node results from being changed through the input.
            resolved[binding.Name] = value?.DeepClone();
        }
        return ValidateResolvedInputSchema(node, resolved);
    }

    /// <summary>
    /// Checks a resolved input against the node's inputSchema and returns it unchanged when it
    /// passes. TypeScript nodes use WorkflowVNextTypeScriptSchemas plus a plaintext-credential scan
    /// and fail with one generic diagnostic. Other nodes use ValidateInputSchemaValue and fail with
    /// all their distinct diagnostics at once.
    /// </summary>
    private static JsonNode? ValidateResolvedInputSchema(JsonElement node, JsonNode? resolved)
    {
        if (!node.TryGetProperty("inputSchema", out var schema))
            return resolved;
        if (schema.ValueKind != JsonValueKind.Object)
            throw new WorkflowVNextValidationException([Error(
                "invalid_node_input_schema", "Node inputSchema must be a bounded JSON Schema object.",
                "/node/inputSchema")]);

        // The node is serialized and parsed again so the JsonElement-based validators can read it;
        // a null input is checked as the JSON literal null.
        using var document = JsonDocument.Parse(resolved?.ToJsonString() ?? "null");
        if (node.TryGetProperty("codeLanguage", out var codeLanguage)
            && codeLanguage.ValueKind == JsonValueKind.String
            && codeLanguage.GetString() == "typescript")
        {
            if (!WorkflowVNextTypeScriptSchemas.Matches(schema, document.RootElement)
                || HasPlaintextCredential(document.RootElement))
            {
                throw new WorkflowVNextValidationException([Error(
                    "typescript_input_schema_mismatch",
                    "Resolved TypeScript input does not match its declared schema.",
                    "/node/input")]);
            }
            return resolved;
        }
        var diagnostics = new List<WorkflowDiagnostic>();
        ValidateInputSchemaValue(schema, document.RootElement, "/node/input", diagnostics);
        // A code is reported once per path. A string that fails both minLength and pattern
        // produces two invalid_input_constraint entries at one path, and only the first, the
        // minLength message, is kept.
        var uniqueDiagnostics = diagnostics.DistinctBy(item => (item.Code, item.Path)).ToArray();
        if (uniqueDiagnostics.Length != 0)
            throw new WorkflowVNextValidationException(uniqueDiagnostics);
        return resolved;
    }

    /// <summary>
    /// Checks a node's output against its outputSchema, always with the TypeScript schema matcher,
    /// and throws when it does not match or holds a string that looks like a plaintext secret.
    /// Nodes without an outputSchema are not checked.
    /// </summary>
    internal static void ValidateNodeOutputSchema(JsonElement node, JsonNode? output)
    {
        if (!node.TryGetProperty("outputSchema", out var schema))
            return;
        if (schema.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("typescript_output_schema_invalid");
        using var document = JsonDocument.Parse(output?.ToJsonString() ?? "null");
        if (!WorkflowVNextTypeScriptSchemas.Matches(schema, document.RootElement)
            || HasPlaintextCredential(document.RootElement))
            throw new InvalidOperationException("typescript_output_schema_mismatch");
    }

    /// <summary>
    /// Recurses through arrays and object values looking for any string that WorkflowVNextInputs
    /// flags; property names are not inspected.
    /// </summary>
    private static bool HasPlaintextCredential(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => WorkflowVNextInputs.LooksLikePlaintextSecret(value.GetString() ?? string.Empty),
        JsonValueKind.Array => value.EnumerateArray().Any(HasPlaintextCredential),
        JsonValueKind.Object => value.EnumerateObject().Any(property => HasPlaintextCredential(property.Value)),
        _ => false
    };

    /// <summary>
    /// Validates one value against a subset of JSON Schema, adding diagnostics instead of throwing
    /// so that problems at every path are gathered. It reads anyOf, oneOf, type, enum, const,
    /// required, additionalProperties false, properties, items, minItems, maxItems, minLength,
    /// maxLength, pattern, minimum and maximum; other keywords are ignored.
    /// </summary>
    private static void ValidateInputSchemaValue(
        JsonElement schema, JsonElement value, string path,
        List<WorkflowDiagnostic> diagnostics, int depth = 0)
    {
        // Reported as a schema error at the current path; nothing below this depth is checked.
        if (depth >= MaxInputSchemaDepth)
        {
            diagnostics.Add(Error("invalid_node_input_schema",
                "Node inputSchema exceeds the supported nesting depth.", path));
            return;
        }

        // When both keywords are present they are evaluated independently, and the rest of the
        // schema still applies on top of them.
        foreach (var keyword in new[] { "anyOf", "oneOf" })
        {
            if (!schema.TryGetProperty(keyword, out var branches))
                continue;
            if (branches.ValueKind != JsonValueKind.Array || branches.GetArrayLength() == 0)
            {
                diagnostics.Add(Error("invalid_node_input_schema",
                    "Node inputSchema contains an invalid composition.", path));
                continue;
            }
            var matches = 0;
            foreach (var branch in branches.EnumerateArray())
            {
                // Each branch gets its own list, so branch failures never reach the caller and
                // only the match count matters. For oneOf with branches type string and type
                // string with maxLength 5, the value "abc" matches both, so matches is 2 and oneOf
                // fails.
                var branchDiagnostics = new List<WorkflowDiagnostic>();
                if (branch.ValueKind == JsonValueKind.Object)
                    ValidateInputSchemaValue(branch, value, path, branchDiagnostics, depth + 1);
                else
                    branchDiagnostics.Add(Error("invalid_node_input_schema",
                        "Node inputSchema contains an invalid composition branch.", path));
                if (branchDiagnostics.Count == 0)
                    matches++;
            }
            if (keyword == "oneOf" && matches != 1
                || keyword == "anyOf" && matches == 0)
                diagnostics.Add(Error("invalid_input_type",
                    "Resolved node input does not match its declared schema composition.", path));
        }

        var types = ReadSchemaTypes(schema);
        // A type keyword that is neither a string nor an array of names yields no types and is
        // reported as unsupported, as is any name outside the seven listed types.
        if (schema.TryGetProperty("type", out _)
            && (types.Count == 0 || types.Any(type => type is not
                ("object" or "string" or "number" or "array"
                or "boolean" or "integer" or "null"))))
            diagnostics.Add(Error("invalid_node_input_schema",
                "Node inputSchema declares an unsupported value type.", path));
        // A type array passes when any listed type matches, so ["string","null"] accepts both "x"
        // and null.
        if (types.Count > 0 && !types.Any(type => MatchesSchemaType(type, value)))
            diagnostics.Add(Error("invalid_input_type",
                "Resolved node input does not match its declared schema type.", path));
        // Values are compared structurally with JsonNode.DeepEquals. An empty enum array accepts
        // nothing, and an enum that is not an array is ignored.
        if (schema.TryGetProperty("enum", out var enumValues)
            && enumValues.ValueKind == JsonValueKind.Array
            && !enumValues.EnumerateArray().Any(item => JsonNode.DeepEquals(
                JsonNode.Parse(item.GetRawText()),
                JsonNode.Parse(value.GetRawText()))))
            diagnostics.Add(Error("invalid_input_enum",
                "Resolved node input is outside its declared enum.", path));
        if (schema.TryGetProperty("const", out var constantValue)
            && !JsonNode.DeepEquals(
                JsonNode.Parse(constantValue.GetRawText()),
                JsonNode.Parse(value.GetRawText())))
            diagnostics.Add(Error("invalid_input_const",
                "Resolved node value differs from its declared constant.", path));

        // Object keywords apply only when the value is an object; for any other kind of value,
        // required and properties are skipped.
        if (value.ValueKind == JsonValueKind.Object)
        {
            if (schema.TryGetProperty("required", out var required)
                && required.ValueKind == JsonValueKind.Array)
                foreach (var name in required.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString()!))
                    if (!value.TryGetProperty(name, out _))
                        diagnostics.Add(Error("missing_required_input",
                            $"Required node input '{name}' is missing.", path + "/" + name));

            // Only a literal false closes the object; if the schema also has no properties object,
            // every field is reported as unknown.
            var additionalClosed = schema.TryGetProperty("additionalProperties", out var additional)
                && additional.ValueKind == JsonValueKind.False;
            var hasProperties = schema.TryGetProperty("properties", out var properties)
                && properties.ValueKind == JsonValueKind.Object;
            if (additionalClosed)
                foreach (var property in value.EnumerateObject())
                    if (!hasProperties || !properties.TryGetProperty(property.Name, out _))
                        diagnostics.Add(Error("unknown_input_field",
                            $"Unknown node input '{property.Name}'.", path + "/" + property.Name));
            // Declared properties are validated only when present in the value; a missing property
            // is caught only through required.
            if (schema.TryGetProperty("properties", out properties)
                && properties.ValueKind == JsonValueKind.Object)
                foreach (var property in properties.EnumerateObject())
                    if (value.TryGetProperty(property.Name, out var nested))
                        ValidateInputSchemaValue(property.Value, nested,
                            path + "/" + property.Name, diagnostics, depth + 1);
        }

        // With an object items schema, each element is validated with its index added to the path,
        // such as /node/input/tags/0; without one, only the length bounds apply.
        if (value.ValueKind == JsonValueKind.Array
            && schema.TryGetProperty("items", out var items)
            && items.ValueKind == JsonValueKind.Object)
        {
            if (schema.TryGetProperty("minItems", out var minItems)
                && minItems.TryGetInt32(out var minimum)
                && value.GetArrayLength() < minimum)
                diagnostics.Add(Error("invalid_input_constraint",
                    "Resolved node input has fewer than minItems.", path));
            if (schema.TryGetProperty("maxItems", out var maxItems)
                && maxItems.TryGetInt32(out var maximum)
                && value.GetArrayLength() > maximum)
                diagnostics.Add(Error("invalid_input_constraint",
                    "Resolved node input has more than maxItems.", path));
            var index = 0;
            foreach (var item in value.EnumerateArray())
                ValidateInputSchemaValue(items, item, $"{path}/{index++}", diagnostics, depth + 1);
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            if (schema.TryGetProperty("minItems", out var minimum)
                && minimum.TryGetInt32(out var resolvedMinimum)
                && value.GetArrayLength() < resolvedMinimum)
                diagnostics.Add(Error("invalid_input_constraint",
                    "Resolved node input has fewer than minItems.", path));
            if (schema.TryGetProperty("maxItems", out var maximum)
                && maximum.TryGetInt32(out var resolvedMaximum)
                && value.GetArrayLength() > resolvedMaximum)
                diagnostics.Add(Error("invalid_input_constraint",
                    "Resolved node input has more than maxItems.", path));
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            // Every string is scanned for plaintext credentials, whether or not the schema has any
            // string keywords.
            var text = value.GetString() ?? string.Empty;
            if (WorkflowVNextInputs.LooksLikePlaintextSecret(text))
                diagnostics.Add(Error("plaintext_secret_rejected",
                    "Node input cannot contain plaintext credentials.", path));
            // Lengths count UTF-16 code units, so a character outside the Basic Multilingual Plane
            // counts as two.
            if (schema.TryGetProperty("minLength", out var minLength)
                && minLength.TryGetInt32(out var minimumLength)
                && text.Length < minimumLength)
                diagnostics.Add(Error("invalid_input_constraint",
                    "Resolved node input is shorter than minLength.", path));
            if (schema.TryGetProperty("maxLength", out var maxLength)
                && maxLength.TryGetInt32(out var maximumLength)
                && text.Length > maximumLength)
                diagnostics.Add(Error("invalid_input_constraint",
                    "Resolved node input is longer than maxLength.", path));
            if (schema.TryGetProperty("pattern", out var pattern)
                && pattern.ValueKind == JsonValueKind.String)
            {
                try
                {
                    // Regex.IsMatch finds a match anywhere in the text, so pattern "b" accepts
                    // "abc" unless the pattern is anchored. Timeouts and malformed patterns become
                    // diagnostics instead of exceptions.
                    if (!Regex.IsMatch(text, pattern.GetString() ?? string.Empty,
                            RegexOptions.CultureInvariant, InputSchemaRegexTimeout))
                        diagnostics.Add(Error("invalid_input_constraint",
                            "Resolved node input does not match its declared pattern.", path));
                }
                catch (RegexMatchTimeoutException)
                {
                    diagnostics.Add(Error("invalid_input_constraint",
                        "Resolved node input pattern validation exceeded its time limit.", path));
                }
                catch (ArgumentException)
                {
                    diagnostics.Add(Error("invalid_input_constraint",
                        "Node input pattern is invalid.", path));
                }
            }
        }
        if (value.ValueKind == JsonValueKind.Number)
        {
            // A number that cannot be read as a finite double is reported, and its bounds are
            // skipped.
            if (!value.TryGetDouble(out var number) || !double.IsFinite(number))
            {
                diagnostics.Add(Error("invalid_input_type",
                    "Resolved node input contains a non-finite number.", path));
                return;
            }
            // Bounds are inclusive: with minimum 1, the value 1 passes and 0.5 fails.
            if (schema.TryGetProperty("minimum", out var minimum)
                && minimum.TryGetDouble(out var lower) && number < lower)
                diagnostics.Add(Error("invalid_input_constraint",
                    "Resolved node input is below its declared minimum.", path));
            if (schema.TryGetProperty("maximum", out var maximum)
                && maximum.TryGetDouble(out var upper) && number > upper)
                diagnostics.Add(Error("invalid_input_constraint",
                    "Resolved node input is above its declared maximum.", path));
        }
    }

    /// <summary>
    /// Turns type into a list: a string gives one name, an array gives its string items, and
    /// anything else gives none.
    /// </summary>
    private static IReadOnlyList<string> ReadSchemaTypes(JsonElement schema)
    {
        if (!schema.TryGetProperty("type", out var type))
            return [];
        if (type.ValueKind == JsonValueKind.String && type.GetString() is { } single)
            return [single];
        return type.ValueKind == JsonValueKind.Array
            ? [.. type.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()!)]
            : [];
    }

    /// <summary>
    /// Integer requires a number readable as a 64-bit integer. Names not listed match anything,
    /// since unsupported names are reported separately.
    /// </summary>
    private static bool MatchesSchemaType(string type, JsonElement value) => type switch
    {
        "object" => value.ValueKind == JsonValueKind.Object,
        "array" => value.ValueKind == JsonValueKind.Array,
        "string" => value.ValueKind == JsonValueKind.String,
        "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
        "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
        "number" => value.ValueKind == JsonValueKind.Number,
        "null" => value.ValueKind == JsonValueKind.Null,
        _ => true
    };

    /// <summary>
    /// Builds the object that condition expressions read, with trigger, input, instance, vars and
    /// nodes keys, all deep-cloned so evaluation cannot change run state. A trigger that is not an
    /// object is wrapped, so a trigger of 5 becomes {"value":5} and a missing trigger becomes
    /// {"value":null}.
    /// </summary>
    public static JsonObject CreateConditionContext(JsonNode? trigger, JsonObject nodeResults,
        JsonNode? input = null, JsonObject? variables = null, JsonObject? instance = null) => new()
        {
            ["trigger"] = trigger?.DeepClone() as JsonObject
                ?? new JsonObject { ["value"] = trigger?.DeepClone() },
            ["input"] = input?.DeepClone(),
            ["instance"] = instance?.DeepClone() ?? new JsonObject(),
            ["vars"] = variables?.DeepClone() ?? new JsonObject(),
            ["nodes"] = nodeResults.DeepClone()
        };
    /// <summary>
    /// Maps each variable node's declared name to a copy of the output stored in its node result.
    /// Nodes with no result, a non-object result or no output property are skipped. A result built
    /// by MakeNodeResult with hasOutput set keeps a null output as a variable whose value is null.
    /// When two nodes declare one name, the node enumerated last wins.
    /// </summary>
    public static JsonObject BuildVariables(
        IReadOnlyDictionary<string, JsonElement>? graphNodes, JsonObject nodeResults)
    {
        var variables = new JsonObject();
        if (graphNodes is null)
            return variables;
        foreach (var node in graphNodes)
        {
            if (!TryString(node.Value, "kind", out var kind) || kind != "variable"
                || !TryString(node.Value, "variable", out var name)
                || !nodeResults.TryGetPropertyValue(node.Key, out var result)
                || result is not JsonObject resultObject
                || !resultObject.TryGetPropertyValue("output", out var output))
                continue;
            variables[name] = output?.DeepClone();
        }
        return variables;
    }

    /// <summary>
    /// Chooses the outgoing port for a branching node. Condition nodes are evaluated by
    /// WorkflowVNextConditions against CreateConditionContext. Any other kind must be a switch,
    /// whose value is resolved from its path and compared with each case in order. Failures throw
    /// instead of falling back to a port.
    /// </summary>
    public static string SelectBranchPort(JsonElement node, JsonNode? input,
        RuntimeState state)
    {
        var kind = TryString(node, "kind", out var value) ? value : string.Empty;
        if (kind == "condition")
        {
            // The context is serialized and parsed again because the evaluator reads a
            // JsonElement; the document is disposed when the method returns.
            using var document = JsonDocument.Parse(CreateConditionContext(
                state.Trigger, state.Nodes, state.Input ?? input, state.Variables,
                state.Instance).ToJsonString());
            var decision = WorkflowVNextConditions.Evaluate(node.GetProperty("condition"), document.RootElement);
            // A decision that carries a reason counts as an evaluation failure, even if it also
            // names a port.
            return decision.Reason is null ? decision.Port : throw new InvalidOperationException("condition_evaluation_failed");
        }

        if (kind != "switch" || !node.TryGetProperty("switch", out var configuration)
            || configuration.ValueKind != JsonValueKind.Object
            || !configuration.TryGetProperty("value", out var reference)
            || reference.ValueKind != JsonValueKind.Object
            || !TryString(reference, "path", out var path)
            || !TryResolveSwitchPath(path, input, state, out var actual))
            throw new InvalidOperationException("switch_value_invalid");
        if (!configuration.TryGetProperty("cases", out var cases) || cases.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("switch_cases_invalid");
        // The first case whose value structurally equals the resolved value wins, so later
        // duplicates are never chosen. A null case value parses to a null node and matches a path
        // that resolved to null.
        foreach (var branch in cases.EnumerateArray())
        {
            if (branch.ValueKind != JsonValueKind.Object
                || !branch.TryGetProperty("value", out var caseValue)
                || !TryString(branch, "port", out var port))
                throw new InvalidOperationException("switch_case_invalid");
            if (JsonNode.DeepEquals(actual, JsonNode.Parse(caseValue.GetRawText())))
                return port;
        }
        // With no matching case, defaultPort is required; a switch without one throws at run time,
        // not when the plan is built.
        return TryString(configuration, "defaultPort", out var defaultPort)
            ? defaultPort : throw new InvalidOperationException("switch_default_port_missing");
    }

    /// <summary>
    /// Only the condition and switch kinds count as branch nodes here.
    /// </summary>
    public static bool IsBranchNode(JsonElement node) =>
        TryString(node, "kind", out var kind)
        && (kind == "condition" || kind == "switch");

    /// <summary>
    /// Decides which ports an edge may leave a node on. failure, cancel and timeout are accepted
    /// for every kind. Condition and human-approval nodes use true and false, human-choice nodes
    /// use their choice ids, foreach nodes also use success, switch nodes use their case ports or
    /// defaultPort, and every other kind uses only success.
    /// </summary>
    public static bool IsPortAllowed(JsonElement node, string port)
    {
        var kind = TryString(node, "kind", out var value) ? value : string.Empty;
        if (port is "failure" or "cancel" or "timeout")
            return true;
        if (kind == "condition")
            return port is "true" or "false";
        if (kind == "human-approval")
            return port is "true" or "false";
        if (kind == "human-choice")
            return node.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array
                && choices.EnumerateArray().Any(choice => TryString(choice, "id", out var id) && id == port);
        if (kind == "foreach")
            return port is SuccessPort or "failure";
        if (kind == "switch")
        {
            if (!node.TryGetProperty("switch", out var switchConfig) || switchConfig.ValueKind != JsonValueKind.Object)
                return false;
            if (TryString(switchConfig, "defaultPort", out var defaultPort) && defaultPort == port)
                return true;
            return switchConfig.TryGetProperty("cases", out var cases) && cases.ValueKind == JsonValueKind.Array
                && cases.EnumerateArray().Any(item => TryString(item, "port", out var itemPort) && itemPort == port);
        }
        return port == SuccessPort;
    }

    /// <summary>
    /// Builds the record stored under a node's id in the node results. Output is left out when null
    /// unless hasOutput is set; this matters because BuildVariables and $.nodes output paths need
    /// the output property to exist. Error appears only when one is given, and values are
    /// deep-cloned so the record owns its nodes.
    /// </summary>
    public static JsonObject MakeNodeResult(JsonNode? output, string outcome = "success",
        JsonNode? error = null, bool hasOutput = false)
    {
        var result = new JsonObject { ["outcome"] = outcome };
        if (output is not null || hasOutput) result["output"] = output?.DeepClone();
        if (error is not null) result["error"] = error.DeepClone();
        return result;
    }

    /// <summary>
    /// Resolves a switch path to a value. It first accepts references that
    /// WorkflowValues.TryParseReference understands, then the bare prefixes input, input.,
    /// trigger., nodes., vars. and instance.; missing vars and instance fall back to empty objects.
    /// Any other path leaves relative null and fails, which SelectBranchPort reports as
    /// switch_value_invalid.
    /// </summary>
    private static bool TryResolveSwitchPath(string path, JsonNode? input,
        RuntimeState state, out JsonNode? value)
    {
        value = null;
        // Bare input paths keep this root, the input argument, and do not read state.Input.
        JsonNode? root = input;
        string? relative = null;
        if (WorkflowValues.TryParseReference(path, out var kind, out var inputPath))
        {
            // state.Input takes precedence over the argument; an unrecognised kind reads from the
            // input argument.
            root = kind switch
            {
                "input" => state.Input ?? input,
                "trigger" => state.Trigger,
                "nodes" => state.Nodes,
                "vars" => state.Variables ?? new JsonObject(),
                "instance" => state.Instance ?? new JsonObject(),
                _ => input
            };
            relative = inputPath ?? string.Empty;
            // If the nodes path still begins with "nodes.", that prefix is dropped so the path is
            // read relative to the node-results object.
            if (kind == "nodes" && relative.StartsWith("nodes.", StringComparison.Ordinal))
                relative = relative[6..];
        }
        else if (path.StartsWith("input.", StringComparison.Ordinal)) relative = path[6..];
        else if (path == "input") relative = string.Empty;
        else if (path.StartsWith("trigger.", StringComparison.Ordinal))
        {
            root = state.Trigger;
            relative = path[8..];
        }
        else if (path.StartsWith("nodes.", StringComparison.Ordinal))
        {
            root = state.Nodes;
            relative = path[6..];
        }
        else if (path.StartsWith("vars.", StringComparison.Ordinal))
        {
            root = state.Variables ?? new JsonObject();
            relative = path[5..];
        }
        else if (path.StartsWith("instance.", StringComparison.Ordinal))
        {
            root = state.Instance ?? new JsonObject();
            relative = path[9..];
        }

        return relative is not null && TryReadPath(root, relative, out value);
    }

    /// <summary>
    /// Walks a dotted path through nested objects. An empty path returns the root itself, even when
    /// it is null, and paths over 18 segments or with an invalid segment fail. Arrays cannot be
    /// indexed, so "a.b" on {"a":{"b":1}} gives 1 while "a.0" on {"a":[1]} fails.
    /// </summary>
    private static bool TryReadPath(JsonNode? root, string path, out JsonNode? value)
    {
        value = root;
        if (string.IsNullOrEmpty(path)) return true;
        var parts = path.Split('.');
        if (parts.Length > MaxPathSegments || parts.Any(part => !IsPathSegment(part)))
        {
            value = null;
            return false;
        }

        foreach (var part in parts)
        {
            // A property holding JSON null is found with a null value; any further segment then
            // fails, because null is not an object.
            if (value is not JsonObject parent || !parent.TryGetPropertyValue(part, out value))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Parses "$." references. The trigger, input, instance and vars roots take any valid path or
    /// none, so "$.trigger" reads the whole trigger. Node references must take the form
    /// "$.nodes.&lt;id&gt;.output" and keep the id in the path: "$.nodes.fetch.output.body" gives
    /// root nodes, nodeId fetch and path "fetch.output.body", while "$.nodes.fetch" is rejected.
    /// </summary>
    private static bool TryParseBindingReference(string? text,
        out string root, out string? path, out string? nodeId)
    {
        root = string.Empty;
        path = null;
        nodeId = null;
        if (string.IsNullOrWhiteSpace(text)
            || !text.StartsWith("$.", StringComparison.Ordinal)) return false;
        var reference = text[2..];
        var parts = reference.Split('.');
        if (parts.Length > MaxPathSegments || parts.Length == 0
            || parts.Any(part => !IsPathSegment(part))) return false;
        if (parts[0] is "trigger" or "input" or "instance" or "vars")
        {
            root = parts[0];
            path = string.Join('.', parts.Skip(1));
            return true;
        }
        if (parts.Length >= 3 && parts[0] == "nodes" && parts[2] == "output")
        {
            root = "nodes";
            nodeId = parts[1];
            path = string.Join('.', parts.Skip(1));
            return true;
        }
        return false;
    }

    /// <summary>
    /// A segment is 1 to 128 ASCII characters: a letter or underscore, then letters, digits,
    /// hyphens or underscores. Node ids that break this rule cannot be referenced from bindings.
    /// </summary>
    private static bool IsPathSegment(string value) =>
        value.Length is > 0 and <= 128
            && (char.IsAsciiLetter(value[0]) || value[0] == '_')
            && value.All(character => char.IsAsciiLetterOrDigit(character)
                || character == '-' || character == '_');

    /// <summary>
    /// Returns the segment after the root, so "$.vars.count.total" with root vars gives count; a
    /// reference without "$." or without a second segment gives null.
    /// </summary>
    private static string? GetFirstPathSegment(string? reference, string expectedRoot)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return null;
        var parts = reference.StartsWith("$.", StringComparison.Ordinal)
            ? reference[2..].Split('.')
            : [];
        return parts.Length >= 2 && parts[0] == expectedRoot ? parts[1] : null;
    }

    /// <summary>
    /// Succeeds only for string-valued properties; a missing property or any other value kind gives
    /// false and an empty string.
    /// </summary>
    private static bool TryString(JsonElement source, string name, out string value)
    {
        if (source.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            && property.GetString() is { } text)
        {
            value = text;
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Every diagnostic built in this class uses the error severity.
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path)
        => new(code, message, "error", path);
}
