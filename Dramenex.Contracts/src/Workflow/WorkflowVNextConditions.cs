/*
 * Checks and runs condition nodes in a JSON workflow graph. Validate makes one pass over nodes and
 * one over edges, adding diagnostics for malformed condition trees, wrong ports, too many
 * true/false edges and many-valued inputs. Only when at least one condition exists and the edges
 * form no cycle does it go on to reachability and branch-join checks. Evaluate and SelectBranch
 * run the recursive Eval against a context object whose trigger, vars, nodes, input and instance
 * sections are read through Resolved operands. Any path that reads an error's message resolves as
 * Forbidden and fails the condition. Comparisons go to WorkflowOperators when coercion is "auto"
 * and to the local strict helpers otherwise.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// All members are static and the class holds no mutable state, so calls from different threads
/// share only the compiled regex.
/// </summary>
public static class WorkflowVNextConditions
{
    /// <summary>
    /// One of the two ports a condition routes to. Evaluate and SelectBranch report FalsePort for
    /// invalid input as well as for a genuine non-match, so Reason is what tells them apart.
    /// </summary>
    public const string TruePort = "true";
    public const string FalsePort = "false";
    /// <summary>
    /// Shared by ValidateCondition and Eval. The root starts at depth 0 and the check is "greater
    /// than", so depths 0 to 16 are accepted and a seventeenth nested level (depth 17) is rejected.
    /// </summary>
    public const int MaximumConditionDepth = 16;
    /// <summary>
    /// Matches the dotted sequence error.message between word boundaries. For example
    /// "nodes.a.error.message" matches, while "error.messages" and "myerror.message" do not. It is
    /// applied to custom code, references and property paths.
    /// </summary>
    private static readonly Regex ErrorMessageRouting = new("\\berror\\.message\\b|\\.error\\.message\\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Port is "true" exactly when Matched is true. Evaluate leaves the three lists empty, while
    /// SelectBranch fills them with ordinally sorted node ids. Reason carries a failure code, or
    /// the sandbox's code for custom conditions.
    /// </summary>
    public sealed record Decision(
        bool Matched,
        string Port,
        IReadOnlyList<string> Selected,
        IReadOnlyList<string> Skipped,
        IReadOnlyList<string> Joins,
        string? Reason = null);

    /// <summary>
    /// Only appends to diagnostics and returns nothing. A graph that is not an object, or has no
    /// nodes array, returns with no diagnostics at all. path prefixes every diagnostic location,
    /// e.g. "{path}/nodes/3/condition".
    /// </summary>
    public static void Validate(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object) return;
        if (!graph.TryGetProperty("nodes", out var nodesValue) || nodesValue.ValueKind != JsonValueKind.Array) return;

        // These maps are keyed by node id. A repeated id overwrites the earlier entry, so later
        // checks and diagnostic paths refer to its last occurrence.
        var byId = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var kinds = new Dictionary<string, string>(StringComparer.Ordinal);
        var indexes = new Dictionary<string, int>(StringComparer.Ordinal);
        var conditionIds = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var node in nodesValue.EnumerateArray())
        {
            // index is advanced before any skip, so "at" and indexes[id] match the real array
            // position even when earlier entries are not objects or lack an id.
            var at = $"{path}/nodes/{index}";
            index++;
            if (node.ValueKind != JsonValueKind.Object) continue;
            var id = StringProp(node, "id");
            var kind = StringProp(node, "kind");
            // Nodes without a string id are dropped entirely. No edge can connect to them, and
            // they are never reported as unreachable.
            if (id is null) continue;
            byId[id] = node;
            if (kind is not null) kinds[id] = kind;
            indexes[id] = index - 1;
            if (kind == "condition")
            {
                conditionIds.Add(id);
                // A condition object is validated recursively from depth 0. A missing or null
                // "condition" raises nothing here, but any other non-object value is an error.
                if (node.TryGetProperty("condition", out var condition) && condition.ValueKind == JsonValueKind.Object)
                    ValidateCondition(condition, at + "/condition", diagnostics, 0);
                else if (HasValue(node, "condition"))
                    diagnostics.Add(Error("invalid_condition", "condition must be an object.", at + "/condition"));
            }
        }

        // When edges are absent, the default JsonElement has kind Undefined, so the edge loop
        // below is skipped.
        var edges = graph.TryGetProperty("edges", out var edgesValue) && edgesValue.ValueKind == JsonValueKind.Array ? edgesValue : default;
        // Every known id gets an empty adjacency list up front, so outgoing[from] and incoming[to]
        // can be indexed directly once both ends are known.
        var outgoing = byId.Keys.ToDictionary(id => id, _ => new List<(string To, string Port, int Ordinal)>(), StringComparer.Ordinal);
        var incoming = byId.Keys.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        var portCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var edgeIndex = 0;
        if (edges.ValueKind == JsonValueKind.Array)
        {
            foreach (var edge in edges.EnumerateArray())
            {
                var at = $"{path}/edges/{edgeIndex}";
                // ordinal counts every array entry, including skipped ones, so it stays equal to
                // the edge's index in the JSON.
                var ordinal = edgeIndex++;
                if (edge.ValueKind != JsonValueKind.Object) continue;
                var from = StringProp(edge, "from");
                var to = StringProp(edge, "to");
                // An edge naming an unknown node, or lacking from/to, is skipped silently and
                // takes no part in the cycle, reachability or join checks.
                if (from is null || to is null || !byId.ContainsKey(from) || !byId.ContainsKey(to)) continue;
                // hasPort tells an absent "port" apart from one present with a non-string value.
                // Both fall back to "success", but only an absent port is reported by that test
                // below.
                var hasPort = edge.TryGetProperty("port", out _);
                var port = StringProp(edge, "port") ?? "success";
                var kind = kinds.GetValueOrDefault(from);
                if (port is TruePort or FalsePort)
                {
                    // true/false ports are always allowed from condition and human-approval nodes.
                    // From a human-choice node they need a matching declared port. Any other
                    // source, including a node with no kind, gets invalid_port_for_node.
                    var allowed = kind is "condition" or "human-approval";
                    if (!allowed && (kind != "human-choice" || !WorkflowVNextDataflow.IsDeclaredNodePort(nodesValue, from, port)))
                        diagnostics.Add(Error("invalid_port_for_node", $"Port '{port}' requires a condition, approval or declared human choice.", at + "/port"));
                }
                else if (kind == "condition")
                {
                    // A condition may also emit failure, cancel or timeout. "success", whether
                    // explicit or defaulted, and any other name are rejected.
                    if (port == "success" || !hasPort)
                        diagnostics.Add(Error("invalid_condition_port", "Condition branches must use true or false ports. success is not a condition alias.", at + "/port"));
                    else if (port is not ("failure" or "cancel" or "timeout"))
                        diagnostics.Add(Error("invalid_condition_port", $"Condition nodes cannot emit port '{port}'.", at + "/port"));
                }
                var key = from + "\u001F" + port;
                portCounts[key] = portCounts.GetValueOrDefault(key) + 1;
                // The diagnostic fires on every extra edge. With three true edges out of c1, at
                // edge indexes 0, 1 and 2, errors are added at edges 1 and 2.
                if (kind == "condition" && port is TruePort or FalsePort && portCounts[key] > 1)
                    diagnostics.Add(Error("port_cardinality", $"Condition port '{port}' on '{from}' can have at most 1 outgoing edge.", at));
                // Edges are recorded even after a port diagnostic, so the later graph checks still
                // see them.
                outgoing[from].Add((to, port, ordinal));
                incoming[to].Add(from);
                // Reported when a source with a known kind yields many values (list output
                // cardinality, or a collect/foreach map) and the target condition has no
                // cardinality operator in its own map.
                if (kind is not null && kinds.GetValueOrDefault(to) == "condition" && ProducesMany(byId[from]) && !HasCardinalityOperator(byId[to]))
                    diagnostics.Add(Error("cardinality_mismatch", $"Condition '{to}' expects one value but '{from}' produces many. Use first, collect, foreach, or aggregate.", at));
            }
        }

        // Graphs without condition nodes skip the cycle, reachability and join checks.
        if (conditionIds.Count == 0) return;
        // A cycle is reported once at "{path}/edges", and the reachability and join checks are not
        // run.
        if (HasCycle(byId.Keys, outgoing))
        {
            diagnostics.Add(Error("graph_cycle", "Workflow edges contain a cycle.", path + "/edges"));
            return;
        }

        ValidateReachability(byId, kinds, indexes, conditionIds, outgoing, incoming, path, diagnostics);
        ValidateBranchJoins(byId, kinds, conditionIds, outgoing, incoming, path, diagnostics);
    }

    /// <summary>
    /// Evaluates a bare condition object without a graph, so the Selected, Skipped and Joins lists
    /// are empty.
    /// </summary>
    public static Decision Evaluate(JsonElement condition, JsonElement context)
    {
        var result = Eval(condition, context, 0);
        return new Decision(result.Matched, result.Matched ? TruePort : FalsePort, [], [], [], result.Reason);
    }

    public static Decision SelectBranch(JsonElement graph, string conditionNodeId, JsonElement context)
    {
        // The node is located by the first match on id. A missing node or a non-object "condition"
        // yields FalsePort with reason invalid_condition and no targets.
        if (!TryFindNode(graph, conditionNodeId, out var node) || !node.TryGetProperty("condition", out var condition) || condition.ValueKind != JsonValueKind.Object)
            return new Decision(false, FalsePort, [], [], [], "invalid_condition");

        var result = Eval(condition, context, 0);
        var port = result.Matched ? TruePort : FalsePort;
        var other = result.Matched ? FalsePort : TruePort;
        var selected = Targets(graph, conditionNodeId, port);
        var skipped = Targets(graph, conditionNodeId, other);
        // Reachable rebuilds adjacency from the raw graph. An edge whose target is not a listed
        // node still adds that target id to the set.
        var selectedReach = Reachable(graph, selected);
        var skippedReach = Reachable(graph, skipped);
        // Worked case: c has true→a and false→b, with a→j, b→j and j→k. If it matches,
        // selectedReach is {a,j,k} and skippedReach is {b,j,k}. Joins become [j,k], Selected [a]
        // and Skipped [b].
        var joins = selectedReach.Intersect(skippedReach, StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray();
        var joinSet = joins.ToHashSet(StringComparer.Ordinal);
        return new Decision(
            result.Matched,
            port,
            selectedReach.Where(id => !joinSet.Contains(id)).OrderBy(id => id, StringComparer.Ordinal).ToArray(),
            skippedReach.Where(id => !joinSet.Contains(id) && !selectedReach.Contains(id)).OrderBy(id => id, StringComparer.Ordinal).ToArray(),
            joins,
            result.Reason);
    }

    /// <summary>
    /// Reason is normally set on failure. A custom condition also passes the sandbox's Code through
    /// when it matches.
    /// </summary>
    private readonly record struct EvalResult(bool Matched, string? Reason);
    /// <summary>
    /// Combinators are tried in the order all, any, not. An object that carries both "all" and
    /// "any" arrays is evaluated as "all" only; ValidateCondition reports that shape instead.
    /// </summary>
    private static EvalResult Eval(JsonElement condition, JsonElement context, int depth)
    {
        // Each nested all/any/not level adds one to depth, so this cuts off runaway or hostile
        // nesting before recursion goes deeper.
        if (depth > MaximumConditionDepth) return new EvalResult(false, "invalid_condition");
        if (condition.ValueKind != JsonValueKind.Object) return new EvalResult(false, "invalid_condition");

        if (condition.TryGetProperty("all", out var prodAll) && prodAll.ValueKind == JsonValueKind.Array)
        {
            // An empty "all" does not match, unlike a vacuous truth. It fails with
            // invalid_condition.
            if (prodAll.GetArrayLength() == 0) return new EvalResult(false, "invalid_condition");
            foreach (var child in prodAll.EnumerateArray())
            {
                var r = Eval(child, context, depth + 1);
                // The first child that does not match stops the loop, and its result, including
                // its Reason, becomes the result of the whole group.
                if (!r.Matched) return r;
            }
            return new EvalResult(true, null);
        }
        if (condition.TryGetProperty("any", out var prodAny) && prodAny.ValueKind == JsonValueKind.Array)
        {
            if (prodAny.GetArrayLength() == 0) return new EvalResult(false, "invalid_condition");
            // Keeps the last non-null child reason. For child reasons null,
            // "unsupported_comparison", null, a failed "any" reports "unsupported_comparison".
            string? reason = null;
            foreach (var child in prodAny.EnumerateArray())
            {
                var r = Eval(child, context, depth + 1);
                if (r.Matched) return r;
                reason = r.Reason ?? reason;
            }
            return new EvalResult(false, reason);
        }
        if (condition.TryGetProperty("not", out var negation) && negation.ValueKind == JsonValueKind.Object)
        {
            var r = Eval(negation, context, depth + 1);
            // Matched is flipped but the child's Reason is kept unchanged.
            return new EvalResult(!r.Matched, r.Reason);
        }

        // A missing or non-string op is treated as equality.
        var op = StringProp(condition, "op") ?? "eq";
        if (op == "custom")
        {
            var code = StringProp(condition, "code");
            if (string.IsNullOrWhiteSpace(code)) return new EvalResult(false, "missing_condition_code");
            // The JsonObject is serialized and reparsed to obtain the JsonElement that the sandbox
            // request takes. The document is disposed when this method returns.
            var sandboxInput = BuildSandboxInput(condition, context);
            using var document = JsonDocument.Parse(sandboxInput.ToJsonString());
            var evaluated = SandboxedTypeScript.Evaluate(new SandboxedTypeScript.Request(code, document.RootElement, false, 500, null, null));
            if (!evaluated.Ok) return new EvalResult(false, evaluated.Code);
            // Only a JSON true counts as a match. Values such as 1, "true" or a non-empty object
            // do not.
            return new EvalResult(evaluated.Value is { ValueKind: JsonValueKind.True }, evaluated.Code);
        }

        // nulls defaults to "reject" and coercion to "none". caseSensitive stays true unless the
        // property is literally JSON false, so "caseSensitive": 0 is still case-sensitive.
        var nulls = StringProp(condition, "nulls") ?? "reject";
        var coercion = StringProp(condition, "coercion") ?? "none";
        var caseSensitive = !condition.TryGetProperty("caseSensitive", out var cs) || cs.ValueKind is not JsonValueKind.False;
        var left = ResolveLeft(condition, context);
        // exists and not_exists look only at the left side, so the right side is never resolved
        // for them.
        Resolved? right = op is "exists" or "not_exists" ? null : ResolveRight(condition, context);
        // A forbidden operand on either side fails the condition before any type check or
        // comparison.
        if (left.Forbidden || right?.Forbidden == true)
            return new EvalResult(false, "error_message_routing_forbidden");
        // Only lt/lte/gt/gte reach CanCompare. A mismatch such as a number against a string under
        // "none" coercion fails with unsupported_comparison instead of just comparing false.
        if (IsRelational(op) && !CanCompare(op, left, right, coercion))
            return new EvalResult(false, "unsupported_comparison");
        // These folded copies are used only on the "auto" path. The strict path folds its own
        // values after coercion.
        var leftOperand = ToOperatorValue(left, caseSensitive);
        var rightOperand = right is null ? null : ToOperatorValue(right.Value, caseSensitive);
        if (string.Equals(coercion, "auto", StringComparison.Ordinal))
            return new EvalResult(WorkflowOperators.Evaluate(op, leftOperand, rightOperand, nulls), null);
        return new EvalResult(EvaluateStrict(op, left, right, nulls, coercion, caseSensitive), null);
    }

    /// <summary>
    /// Compares without WorkflowOperators. It takes the unfolded resolved values and applies the
    /// null policy, coercion and case folding itself.
    /// </summary>
    private static bool EvaluateStrict(string op, Resolved left, Resolved? right, string nulls, string coercion, bool caseSensitive)
    {
        // Any present non-null value exists, including false, 0 and "".
        if (op == "exists") return !left.Missing && left.Value is { ValueKind: not JsonValueKind.Null };
        if (op == "not_exists") return left.Missing || left.Value is { ValueKind: JsonValueKind.Null };

        // A missing or null left side decides the outcome for every operator, neq included. It
        // matches only under nulls "match".
        if (left.Missing || left.Value is { ValueKind: JsonValueKind.Null })
            return string.Equals(nulls, "match", StringComparison.Ordinal);

        if (right is { Missing: true } || right is { Value.ValueKind: JsonValueKind.Null })
        {
            // The pattern reduces to op == "eq", so a missing or null right side matches only for
            // eq under nulls "match".
            return string.Equals(nulls, "match", StringComparison.Ordinal) && op is "eq" or "neq" && op == "eq";
        }

        // Both values are present here. right is null only for exists/not_exists, which returned
        // above.
        var leftValue = left.Value!.Value;
        var rightValue = right.GetValueOrDefault().Value.GetValueOrDefault();
        var converted = TryCoerce(ref leftValue, ref rightValue, coercion);
        // TryCoerce only ever returns true or false. A false result means the values cannot be
        // coerced, and the condition does not match.
        if (converted is false) return false;
        if (!caseSensitive)
        {
            // Folding runs after coercion, so values turned into strings by "string" coercion are
            // lowercased too.
            leftValue = Fold(leftValue);
            rightValue = Fold(rightValue);
        }
        return op switch
        {
            "eq" => EqualNone(leftValue, rightValue),
            "neq" => !EqualNone(leftValue, rightValue),
            "contains" => ContainsNone(leftValue, rightValue),
            "not_contains" => !ContainsNone(leftValue, rightValue),
            "starts_with" => Text(leftValue)?.StartsWith(Text(rightValue) ?? "", StringComparison.Ordinal) == true,
            "ends_with" => Text(leftValue)?.EndsWith(Text(rightValue) ?? "", StringComparison.Ordinal) == true,
            "lt" => TryCompareNone(leftValue, rightValue, out var a) && a < 0,
            "lte" => TryCompareNone(leftValue, rightValue, out var b) && b <= 0,
            "gt" => TryCompareNone(leftValue, rightValue, out var c) && c > 0,
            "gte" => TryCompareNone(leftValue, rightValue, out var d) && d >= 0,
            "in" => InNone(leftValue, rightValue),
            "not_in" => !InNone(leftValue, rightValue),
            _ => EqualNone(leftValue, rightValue)
        };
    }

    /// <summary>
    /// Mirrors Eval's structure but reports problems instead of stopping at the first one. It
    /// recurses with depth + 1 under the same MaximumConditionDepth limit.
    /// </summary>
    private static void ValidateCondition(JsonElement condition, string path, List<WorkflowDiagnostic> diagnostics, int depth)
    {
        if (depth > MaximumConditionDepth)
        {
            diagnostics.Add(Error("invalid_condition", "Condition nesting exceeds the sandbox limit.", path));
            return;
        }
        if (condition.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_condition", "condition must be an object.", path));
            return;
        }

        // A key counts only when it has the expected JSON type, so an "all" given as an object
        // counts as absent.
        var all = condition.TryGetProperty("all", out var allValue) && allValue.ValueKind == JsonValueKind.Array;
        var any = condition.TryGetProperty("any", out var anyValue) && anyValue.ValueKind == JsonValueKind.Array;
        var negated = condition.TryGetProperty("not", out var notValue) && notValue.ValueKind == JsonValueKind.Object;
        // Unlike Eval, the atomic form needs an explicit non-blank op. A condition relying on the
        // default eq is rejected here.
        var atomic = !string.IsNullOrWhiteSpace(StringProp(condition, "op"));
        // Exactly one form must be present. For example, {"op":"eq","not":{...}} counts 2 and is
        // rejected as a whole without checking its children.
        if ((all ? 1 : 0) + (any ? 1 : 0) + (negated ? 1 : 0) + (atomic ? 1 : 0) != 1)
        {
            diagnostics.Add(Error("invalid_condition", "A condition must be exactly one of op, all, any, or not.", path));
            return;
        }

        if (all)
        {
            // An empty array is reported, and the loop that follows then has no children to visit.
            if (allValue.GetArrayLength() < 1) diagnostics.Add(Error("invalid_condition", "all requires at least one child condition.", path + "/all"));
            var i = 0; foreach (var child in allValue.EnumerateArray()) ValidateCondition(child, $"{path}/all/{i++}", diagnostics, depth + 1);
            return;
        }
        if (any)
        {
            if (anyValue.GetArrayLength() < 1) diagnostics.Add(Error("invalid_condition", "any requires at least one child condition.", path + "/any"));
            var i = 0; foreach (var child in anyValue.EnumerateArray()) ValidateCondition(child, $"{path}/any/{i++}", diagnostics, depth + 1);
            return;
        }
        if (negated)
        {
            ValidateCondition(notValue, path + "/not", diagnostics, depth + 1);
            return;
        }

        var op = StringProp(condition, "op");
        // op is non-null here because atomic required it, and it must appear in one of the two
        // operator sets.
        if (!WorkflowVNext.ConditionOperators.Contains(op) && !WorkflowOperators.FilterOps.Contains(op))
            diagnostics.Add(Error("unknown_condition_op", $"Unknown condition operator '{op}'.", path + "/op"));
        // Inspects only the code, field and ref strings for legacy template syntax.
        if (LooksLikeLegacy(condition))
            diagnostics.Add(Error("legacy_template_reference", "Legacy {{ }} / ${ } templates are not executable references.", path));
        // Custom conditions return after the code checks, so their left/right operands are never
        // validated.
        if (op == "custom")
        {
            var code = StringProp(condition, "code");
            if (string.IsNullOrWhiteSpace(code))
            {
                diagnostics.Add(Error("missing_condition_code", "Custom conditions require sandboxed code.", path + "/code"));
                return;
            }
            var scanned = SandboxedTypeScript.Scan(code);
            if (!scanned.Ok) diagnostics.Add(Error(scanned.Code ?? "forbidden_construct", "Custom condition code is not allowed.", path + "/code"));
            // The same regex used at evaluation time is also run over the raw source, so code that
            // reads error.message is rejected before it ever reaches the sandbox.
            if (ErrorMessageRouting.IsMatch(code)) diagnostics.Add(Error("error_message_routing_forbidden", "Conditions cannot route by parsing TypedError.message.", path + "/code"));
            return;
        }
        // The left operand is required unless the op is exists/not_exists and none of left, field
        // or ref is present. A bare {"op":"exists"} therefore passes here and evaluates to false,
        // because the left side resolves as missing.
        ValidateOperand(ResolveDeclaredOperand(condition, "left"), path + "/left", diagnostics, op is not ("exists" or "not_exists") || condition.TryGetProperty("left", out _) || condition.TryGetProperty("field", out _) || condition.TryGetProperty("ref", out _));
        if (op is not ("exists" or "not_exists"))
            ValidateOperand(ResolveDeclaredOperand(condition, "right"), path + "/right", diagnostics, true);
        var leftPeek = PeekOperand(condition, "left");
        var rightPeek = PeekOperand(condition, "right");
        // Only pairs where both sides are literals can be type-checked statically. Pairs involving
        // references wait for CanCompare at run time.
        if (IsRelational(op) && leftPeek.Literal && rightPeek.Literal && !LiteralComparable(op, leftPeek, rightPeek))
            diagnostics.Add(Error("unsupported_comparison", $"Operator '{op}' cannot compare these operand types.", path));
    }

    /// <summary>
    /// A null or absent operand is reported only when require is set. A flat "value": null still
    /// arrives here wrapped as a literal object, not as null.
    /// </summary>
    private static void ValidateOperand(JsonElement? operand, string path, List<WorkflowDiagnostic> diagnostics, bool require)
    {
        if (operand is null || operand.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            if (require) diagnostics.Add(Error("invalid_condition_operand", "Condition operand is required.", path));
            return;
        }
        var value = operand.Value;
        if (value.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_condition_operand", "Operand must be an object.", path));
            return;
        }
        var kind = StringProp(value, "kind");
        if (kind is null || !WorkflowVNext.ConditionOperandKinds.Contains(kind))
        {
            diagnostics.Add(Error("invalid_condition_operand", "Operand kind must be literal, reference, property, typed-error, or outcome.", path + "/kind"));
            return;
        }
        // A literal's value may be JSON null; only a missing "value" key is an error.
        if (kind == "literal" && !value.TryGetProperty("value", out _))
            diagnostics.Add(Error("invalid_condition_operand", "literal operands require value.", path + "/value"));
        if (kind == "reference")
        {
            var reference = StringProp(value, "ref");
            // Both blank and unparseable references give invalid_reference. The message-routing
            // test applies only to a reference that parses.
            if (string.IsNullOrWhiteSpace(reference) || !WorkflowValues.TryParseReference(reference, out _, out _))
                diagnostics.Add(Error("invalid_reference", "References must select trigger, input, instance, vars or nodes paths.", path + "/ref"));
            else if (RoutesByMessage(reference))
                diagnostics.Add(Error("error_message_routing_forbidden", "Conditions cannot route by parsing TypedError.message.", path + "/ref"));
        }
        if (kind == "property")
        {
            // "path" takes precedence over "field" when both are strings.
            var fieldPath = StringProp(value, "path") ?? StringProp(value, "field");
            if (string.IsNullOrWhiteSpace(fieldPath)) diagnostics.Add(Error("invalid_condition_operand", "property operands require path.", path + "/path"));
            else if (RoutesByMessage(fieldPath)) diagnostics.Add(Error("error_message_routing_forbidden", "Conditions cannot route by parsing TypedError.message.", path + "/path"));
        }
        if (kind == "typed-error")
        {
            if (string.IsNullOrWhiteSpace(StringProp(value, "nodeId"))) diagnostics.Add(Error("invalid_condition_operand", "typed-error operands require nodeId.", path + "/nodeId"));
            var field = StringProp(value, "field");
            // message and details are rejected before the allow-list test, so they produce
            // error_message_routing_forbidden rather than unknown_error_field.
            if (string.IsNullOrWhiteSpace(field)) diagnostics.Add(Error("invalid_condition_operand", "typed-error operands require a comparable field.", path + "/field"));
            else if (string.Equals(field, "message", StringComparison.Ordinal) || string.Equals(field, "details", StringComparison.Ordinal))
                diagnostics.Add(Error("error_message_routing_forbidden", "Conditions cannot route by parsing TypedError.message.", path + "/field"));
            else if (!WorkflowVNext.TypedErrorComparableFields.Contains(field)) diagnostics.Add(Error("unknown_error_field", $"Typed errors cannot be compared on '{field}'.", path + "/field"));
        }
        // The kind checks do not return early, but each applies to one kind, so an operand gets at
        // most that kind's diagnostics.
        if (kind == "outcome" && string.IsNullOrWhiteSpace(StringProp(value, "nodeId")))
            diagnostics.Add(Error("invalid_condition_operand", "outcome operands require nodeId.", path + "/nodeId"));
    }

    /// <summary>
    /// Roots are nodes with no incoming edge that are conditions or can reach one, plus every
    /// condition node. Anything not reachable from them is reported. Example: with s→c→a and a
    /// separate x→y, the roots are {s,c}, and x and y are both reported unreachable.
    /// </summary>
    private static void ValidateReachability(Dictionary<string, JsonElement> byId, Dictionary<string, string> kinds, Dictionary<string, int> indexes, HashSet<string> conditionIds, Dictionary<string, List<(string To, string Port, int Ordinal)>> outgoing, Dictionary<string, List<string>> incoming, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // CanReach runs a full BFS per root and per condition, so cost grows with roots ×
        // conditions × graph size.
        var roots = byId.Keys.Where(id => incoming[id].Count == 0).Where(root => conditionIds.Contains(root) || conditionIds.Any(id => CanReach(root, id, outgoing))).ToHashSet(StringComparer.Ordinal);
        foreach (var condition in conditionIds) roots.Add(condition);
        var reached = Bfs(roots, outgoing);
        foreach (var id in byId.Keys)
            if (!reached.Contains(id)) diagnostics.Add(Error("unreachable_node", "Node '" + id + "' is not reachable from a condition-connected root.", $"{path}/nodes/{indexes[id]}"));
    }

    /// <summary>
    /// For each condition, nodes reachable from both the true and the false targets are joins.
    /// Traversal from those targets follows edges on every port, but failure/cancel/timeout edges
    /// of the condition itself are not starting points.
    /// </summary>
    private static void ValidateBranchJoins(Dictionary<string, JsonElement> byId, Dictionary<string, string> kinds, HashSet<string> conditionIds, Dictionary<string, List<(string To, string Port, int Ordinal)>> outgoing, Dictionary<string, List<string>> incoming, string path, List<WorkflowDiagnostic> diagnostics)
    {
        foreach (var conditionId in conditionIds)
        {
            var trueTargets = outgoing[conditionId].Where(edge => edge.Port == TruePort).Select(edge => edge.To).ToArray();
            var falseTargets = outgoing[conditionId].Where(edge => edge.Port == FalsePort).Select(edge => edge.To).ToArray();
            var selectedReach = Bfs(trueTargets, outgoing);
            var skippedReach = Bfs(falseTargets, outgoing);
            // shared holds both branches plus the condition itself. An edge into a join coming
            // from inside either branch, or from the condition directly, is not "unrelated".
            var shared = selectedReach.Union(skippedReach, StringComparer.Ordinal).Append(conditionId).ToHashSet(StringComparer.Ordinal);
            // Example: c has true→a and false→b, with a→j, b→j and also z→j. j is a join, z is
            // outside shared, so invalid_branch_join is reported for j.
            foreach (var join in selectedReach.Intersect(skippedReach, StringComparer.Ordinal))
            {
                if (kinds.GetValueOrDefault(join) == "parallel")
                    diagnostics.Add(Error("invalid_branch_join", "Condition true/false branches cannot join at a parallel node. Exclusive merges are sequential.", path + "/nodes"));
                else
                {
                    if (ProducesMany(byId[join]) && !HasCardinalityOperator(byId[join]))
                        diagnostics.Add(Error("invalid_branch_join", $"Join '{join}' cannot treat exclusive condition branches as a many-valued collection.", path + "/nodes/" + join));
                    foreach (var incomingNode in incoming[join])
                        if (!shared.Contains(incomingNode))
                        {
                            diagnostics.Add(Error("invalid_branch_join", $"Join '{join}' mixes a condition exclusive merge with an unrelated incoming node '{incomingNode}'.", path + "/nodes"));
                            // Stops after the first unrelated source, so each join gets at most
                            // one such diagnostic per condition.
                            break;
                        }
                }
            }
            // Only the direct true/false targets are tested for a parallel fork, not nodes deeper
            // in the branch.
            foreach (var branchNode in trueTargets.Concat(falseTargets))
                if (kinds.GetValueOrDefault(branchNode) == "parallel")
                    diagnostics.Add(Error("invalid_branch_join", "Condition ports cannot fan out into a parallel fork. That is 20-09.", path + "/edges"));
        }
    }

    /// <summary>
    /// The left side is taken from, in order: a "left" object, a "field" string read relative to
    /// trigger, then a "ref" string. If trigger is absent, the empty-object fallback makes any
    /// non-blank field resolve as missing.
    /// </summary>
    private static Resolved ResolveLeft(JsonElement condition, JsonElement context)
    {
        if (condition.TryGetProperty("left", out var left) && left.ValueKind == JsonValueKind.Object)
            return ResolveOperand(left, context);
        if (condition.TryGetProperty("field", out var field) && field.ValueKind == JsonValueKind.String)
            return ResolvePath(GetObject(context, "trigger") ?? EmptyObject(), field.GetString(), context);
        if (condition.TryGetProperty("ref", out var reference) && reference.ValueKind == JsonValueKind.String)
            return ResolveReference(reference.GetString(), context);
        return Resolved.MissingValue();
    }

    /// <summary>
    /// A flat "value" of any JSON type, null included, becomes a present value. The null policy is
    /// applied later in EvaluateStrict.
    /// </summary>
    private static Resolved ResolveRight(JsonElement condition, JsonElement context)
    {
        if (condition.TryGetProperty("right", out var right) && right.ValueKind == JsonValueKind.Object)
            return ResolveOperand(right, context);
        if (condition.TryGetProperty("value", out var value))
            return Resolved.Of(value);
        return Resolved.MissingValue();
    }

    private static Resolved ResolveOperand(JsonElement operand, JsonElement context)
    {
        // A missing kind is treated as literal. A literal without "value", or an unknown kind,
        // resolves as missing.
        var kind = StringProp(operand, "kind") ?? "literal";
        return kind switch
        {
            "literal" when operand.TryGetProperty("value", out var value) => Resolved.Of(value),
            "reference" => ResolveReference(StringProp(operand, "ref"), context),
            "property" => ResolveProperty(operand, context),
            "typed-error" => ResolveTypedError(StringProp(operand, "nodeId"), StringProp(operand, "field"), context),
            "outcome" => ResolveOutcome(StringProp(operand, "nodeId"), context),
            _ => Resolved.MissingValue()
        };
    }

    private static Resolved ResolveTypedError(string? nodeId, string? field, JsonElement context)
    {
        // A blank field, or "message", resolves as forbidden, which fails the whole condition in
        // Eval.
        if (string.IsNullOrWhiteSpace(field) || string.Equals(field, "message", StringComparison.Ordinal))
        {
            return Resolved.ForbiddenValue();
        }
        // A field outside TypedErrorComparableFields resolves as missing rather than forbidden.
        if (!WorkflowVNext.TypedErrorComparableFields.Contains(field)) return Resolved.MissingValue();
        // Without a nodeId this reads the context's top-level "error" object. With one, it reads
        // nodes[nodeId].error.
        var error = NodePart(context, nodeId, "error");
        if (error is null) return Resolved.MissingValue();
        return ResolvePath(error, field, context);
    }

    private static Resolved ResolveOutcome(string? nodeId, JsonElement context)
    {
        var value = NodePart(context, nodeId, "outcome");
        // Without a nodeId the top-level "outcome" is used only when it is an object. A node's own
        // outcome may be any JSON kind, such as a string.
        return value is null ? Resolved.MissingValue() : Resolved.Of(value.Value);
    }

    private static Resolved ResolveReference(string? text, JsonElement context)
    {
        if (string.IsNullOrWhiteSpace(text)) return Resolved.MissingValue();
        // The message-routing check comes before parsing, so even an unparseable reference that
        // mentions error.message is forbidden.
        if (RoutesByMessage(text)) return Resolved.ForbiddenValue();
        if (!WorkflowValues.TryParseReference(text, out var root, out var path)) return Resolved.MissingValue();
        // Only these five roots map to context sections. Each must be a JSON object, otherwise the
        // lookup is null and the value resolves as missing.
        var document = root switch
        {
            "trigger" => GetObject(context, "trigger"),
            "vars" => GetObject(context, "vars"),
            "nodes" => GetObject(context, "nodes"),
            "input" => GetObject(context, "input"),
            "instance" => GetObject(context, "instance"),
            _ => null
        };
        return ResolvePath(document, path, context);
    }

    /// <summary>
    /// Returns the base object for a property operand: a "from" or "ref" reference when given,
    /// otherwise trigger, or an empty object. A reference that resolves as missing or forbidden
    /// yields null, so the property then resolves as missing.
    /// </summary>
    private static JsonElement? RootFor(JsonElement operand, JsonElement context)
    {
        var reference = StringProp(operand, "from") ?? StringProp(operand, "ref");
        if (!string.IsNullOrWhiteSpace(reference)) return ResolveReference(reference, context).Value;
        return GetObject(context, "trigger") ?? EmptyObject();
    }

    private static Resolved ResolveProperty(JsonElement operand, JsonElement context)
    {
        var property = StringProp(operand, "path") ?? StringProp(operand, "field");
        // Without from/ref, a path starting with a context root is rerouted through a reference.
        // For example, "vars.count" becomes "$.vars.count", while "order.total" stays relative to
        // trigger and reads trigger.order.total.
        if (string.IsNullOrWhiteSpace(StringProp(operand, "from") ?? StringProp(operand, "ref")) && !string.IsNullOrWhiteSpace(property))
        {
            var first = property.Split('.', 2)[0];
            if (first is "input" or "instance" or "trigger" or "vars" or "nodes")
                return ResolveReference("$." + property, context);
        }
        return ResolvePath(RootFor(operand, context), property, context);
    }

    /// <summary>
    /// A blank path returns the source itself. Empty segments are dropped, so "a..b" reads the same
    /// as "a.b". Segments index only object properties, so "items.0" on an array resolves as
    /// missing.
    /// </summary>
    private static Resolved ResolvePath(JsonElement? source, string? path, JsonElement context)
    {
        if (source is null) return Resolved.MissingValue();
        if (string.IsNullOrWhiteSpace(path)) return Resolved.Of(source.Value);
        if (RoutesByMessage(path)) return Resolved.ForbiddenValue();
        var current = source.Value;
        foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            // "message" is blocked only when the current object looks like a typed error
            // (category, code and retryable all present). An ordinary object's message property
            // stays readable here.
            if (string.Equals(part, "message", StringComparison.Ordinal) && LooksLikeError(current))
                return Resolved.ForbiddenValue();
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(part, out current))
                return Resolved.MissingValue();
        }
        return Resolved.Of(current);
    }

    /// <summary>
    /// Returns the top-level section when nodeId is blank, otherwise nodes[nodeId][part]. It yields
    /// null when the node entry is not an object or lacks that part.
    /// </summary>
    private static JsonElement? NodePart(JsonElement context, string? nodeId, string part)
    {
        if (string.IsNullOrWhiteSpace(nodeId)) return GetObject(context, part);
        var nodes = GetObject(context, "nodes");
        return nodes?.TryGetProperty(nodeId, out var value) == true && value.ValueKind == JsonValueKind.Object &&
            value.TryGetProperty(part, out var found)
            ? found
            : null;
    }

    /// <summary>
    /// Builds the sandbox's input with error message and details stripped. The error comes from the
    /// named node, falling back to the top-level error. item is that error when present and a copy
    /// of trigger otherwise, and items is always empty.
    /// </summary>
    private static JsonObject BuildSandboxInput(JsonElement condition, JsonElement context)
    {
        var error = StripUnsafe(
            NodePart(context, StringProp(condition, "nodeId"), "error")
            ?? GetObject(context, "error"));
        var nodes = StripNodes(GetObject(context, "nodes"));
        return new JsonObject
        {
            ["item"] = error is null ? CloneObject(GetObject(context, "trigger")) : JsonNode.Parse(error.Value.GetRawText()),
            ["items"] = new JsonArray(),
            ["trigger"] = CloneObject(GetObject(context, "trigger")),
            ["vars"] = CloneObject(GetObject(context, "vars")),
            ["steps"] = nodes.DeepClone(),
            ["nodes"] = nodes,
            ["error"] = error is null ? null : JsonNode.Parse(error.Value.GetRawText()),
            ["outcome"] = NodePart(context, StringProp(condition, "nodeId"), "outcome") is { } outcome ? JsonNode.Parse(outcome.GetRawText()) : null
        };
    }

    /// <summary>
    /// A missing or non-object section becomes an empty object, so the sandbox always receives
    /// objects for trigger and vars.
    /// </summary>
    private static JsonNode CloneObject(JsonElement? value) =>
        value is null || value.Value.ValueKind != JsonValueKind.Object
            ? new JsonObject()
            : JsonNode.Parse(value.Value.GetRawText()) ?? new JsonObject();

    /// <summary>
    /// A non-object error, such as a string, is returned unchanged. Objects are rewritten without
    /// message and details.
    /// </summary>
    private static JsonElement? StripUnsafe(JsonElement? error)
    {
        if (error is null || error.Value.ValueKind != JsonValueKind.Object) return error;
        using var stream = new MemoryStream();
        // The writer must be disposed before ToArray: Utf8JsonWriter buffers its output and
        // flushes it only on Flush or Dispose.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var property in error.Value.EnumerateObject())
            {
                if (property.Name is "message" or "details") continue;
                writer.WritePropertyName(property.Name);
                property.Value.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        using var document = JsonDocument.Parse(stream.ToArray());
        // Clone detaches the element from the document, which is disposed when this method
        // returns.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Non-object node entries are copied as they are. For object entries, the top-level "message"
    /// is dropped and the nested error is passed through StripUnsafe.
    /// </summary>
    private static JsonNode StripNodes(JsonElement? nodes)
    {
        if (nodes is null || nodes.Value.ValueKind != JsonValueKind.Object) return new JsonObject();
        var result = new JsonObject();
        foreach (var property in nodes.Value.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Object) { result[property.Name] = JsonNode.Parse(property.Value.GetRawText()); continue; }
            var node = new JsonObject();
            foreach (var item in property.Value.EnumerateObject())
            {
                if (item.Name == "error")
                {
                    var error = StripUnsafe(item.Value);
                    if (error is not null) node["error"] = JsonNode.Parse(error.Value.GetRawText());
                }
                else if (item.Name != "message")
                    node[item.Name] = JsonNode.Parse(item.Value.GetRawText());
            }
            result[property.Name] = node;
        }
        return result;
    }

    private static bool EqualNone(JsonElement left, JsonElement right)
    {
        // true and false are different JsonValueKinds, so booleans are compared by value before
        // the kind check.
        if (IsBoolean(left) && IsBoolean(right)) return left.GetBoolean() == right.GetBoolean();
        if (left.ValueKind != right.ValueKind) return false;
        // Numbers go through WorkflowValues.TryGetNumber instead of raw text. If either conversion
        // fails, the comparison falls through to the raw-text test at the end.
        if (left.ValueKind == JsonValueKind.Number && WorkflowValues.TryGetNumber(left, out var a) && WorkflowValues.TryGetNumber(right, out var b)) return a == b;
        if (left.ValueKind == JsonValueKind.String) return string.Equals(left.GetString(), right.GetString(), StringComparison.Ordinal);
        if (left.ValueKind == JsonValueKind.Null) return true;
        // Objects and arrays are compared by raw JSON text, so {"a":1,"b":2} and {"b":2,"a":1} are
        // not equal, and differing whitespace also breaks equality.
        return string.Equals(left.GetRawText(), right.GetRawText(), StringComparison.Ordinal);
    }

    /// <summary>
    /// For an array left side, tests membership with EqualNone. For a string left side, tests for
    /// an ordinal substring, where a number needle uses its raw text, so "a5" contains 5. Any other
    /// left kind never contains anything.
    /// </summary>
    private static bool ContainsNone(JsonElement left, JsonElement right)
    {
        if (left.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in left.EnumerateArray()) if (EqualNone(item, right)) return true;
            return false;
        }
        if (left.ValueKind == JsonValueKind.String)
        {
            var needle = Text(right);
            return needle is not null && (Text(left) ?? "").Contains(needle, StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Membership of left in a right-hand array. A non-array right side never matches.
    /// </summary>
    private static bool InNone(JsonElement left, JsonElement right)
    {
        if (right.ValueKind != JsonValueKind.Array) return false;
        foreach (var item in right.EnumerateArray()) if (EqualNone(left, item)) return true;
        return false;
    }

    /// <summary>
    /// Only number–number and string–string pairs are ordered. Mixed kinds, booleans, null, arrays
    /// and objects are not comparable.
    /// </summary>
    private static bool TryCompareNone(JsonElement left, JsonElement right, out int comparison)
    {
        comparison = 0;
        if (left.ValueKind is JsonValueKind.Null or JsonValueKind.True or JsonValueKind.False or JsonValueKind.Array or JsonValueKind.Object ||
            right.ValueKind is JsonValueKind.Null or JsonValueKind.True or JsonValueKind.False or JsonValueKind.Array or JsonValueKind.Object) return false;
        if (left.ValueKind == JsonValueKind.Number && right.ValueKind == JsonValueKind.Number && WorkflowValues.TryGetNumber(left, out var a) && WorkflowValues.TryGetNumber(right, out var b)) { comparison = a.CompareTo(b); return true; }
        if (left.ValueKind == JsonValueKind.String && right.ValueKind == JsonValueKind.String) { comparison = string.Compare(left.GetString(), right.GetString(), StringComparison.Ordinal); return true; }
        return false;
    }

    /// <summary>
    /// "none", blank and unrecognized modes leave both values as they are. "number" only checks
    /// that both pass WorkflowValues.TryGetNumber and does not rewrite them. "string" rejects
    /// objects and arrays and replaces both sides with their Text form, e.g. 42 becomes "42".
    /// </summary>
    private static bool? TryCoerce(ref JsonElement left, ref JsonElement right, string coercion)
    {
        if (string.Equals(coercion, "none", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(coercion)) return true;
        if (string.Equals(coercion, "number", StringComparison.Ordinal))
            return WorkflowValues.TryGetNumber(left, out _) && WorkflowValues.TryGetNumber(right, out _);
        if (string.Equals(coercion, "string", StringComparison.Ordinal))
        {
            if (left.ValueKind is JsonValueKind.Object or JsonValueKind.Array ||
                right.ValueKind is JsonValueKind.Object or JsonValueKind.Array) return false;
            left = StringElement(Text(left) ?? "");
            right = StringElement(Text(right) ?? "");
            return true;
        }
        return true;
    }

    /// <summary>
    /// Lowercases with invariant culture. Non-string values pass through unchanged.
    /// </summary>
    private static JsonElement Fold(JsonElement value) => value.ValueKind == JsonValueKind.String ? StringElement((value.GetString() ?? "").ToLowerInvariant()) : value;
    /// <summary>
    /// Serializing produces a correctly quoted and escaped JSON string literal, and Clone keeps the
    /// element valid after the document is disposed.
    /// </summary>
    private static JsonElement StringElement(string value) { using var document = JsonDocument.Parse(JsonSerializer.Serialize(value)); return document.RootElement.Clone(); }

    /// <summary>
    /// Missing values, forbidden ones included, become null for WorkflowOperators.
    /// </summary>
    private static JsonElement? ToOperatorValue(Resolved resolved, bool caseSensitive)
        => resolved.Missing || resolved.Value is null ? null : caseSensitive ? resolved.Value : Fold(resolved.Value.Value);

    /// <summary>
    /// Lenient by design: whenever a side is missing or "auto" coercion applies, it returns true
    /// and leaves the outcome to the evaluators. For relational ops it checks coerced copies. For
    /// example, 10 against "9" is comparable under "string" coercion but not under "none".
    /// </summary>
    private static bool CanCompare(string op, Resolved left, Resolved? right, string coercion)
    {
        if (string.Equals(coercion, "auto", StringComparison.Ordinal)) return true;
        if (left.Missing || right is not { Missing: false, Value: { } r }) return true;
        if (left.Value is not { } l) return true;
        if (op is "in" or "not_in") return r.ValueKind == JsonValueKind.Array;
        if (op is "contains" or "not_contains") return l.ValueKind is JsonValueKind.Array or JsonValueKind.String;
        if (IsRelational(op))
        {
            var cl = l;
            var cr = r;
            TryCoerce(ref cl, ref cr, coercion);
            return TryCompareNone(cl, cr, out _);
        }
        if (l.ValueKind is JsonValueKind.Object or JsonValueKind.Array &&
            r.ValueKind is JsonValueKind.Object or JsonValueKind.Array) return op is "eq" or "neq";
        return true;
    }

    /// <summary>
    /// Validation-time counterpart of CanCompare. It ignores the condition's coercion setting, so
    /// literal 5 lt "6" is reported whatever coercion is set.
    /// </summary>
    private static bool LiteralComparable(string op, OperandPeek left, OperandPeek right)
    {
        if (left.Value is null || right.Value is null) return false;
        if (IsRelational(op)) return TryCompareNone(left.Value.Value, right.Value.Value, out _);
        if (op is "in" or "not_in") return right.Value.Value.ValueKind == JsonValueKind.Array;
        if (left.Value.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array &&
            right.Value.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False) return false;
        return true;
    }

    private readonly record struct OperandPeek(bool Literal, JsonElement? Value);
    private static OperandPeek PeekOperand(JsonElement condition, string side)
    {
        // A "right" object that is a literal takes precedence over a flat "value". Left operands
        // given through field or ref are never treated as literals.
        if (condition.TryGetProperty(side, out var operand) && operand.ValueKind == JsonValueKind.Object && StringProp(operand, "kind") == "literal" && operand.TryGetProperty("value", out var value))
            return new OperandPeek(true, value);
        if (side == "right" && condition.TryGetProperty("value", out var flat)) return new OperandPeek(true, flat);
        return new OperandPeek(false, null);
    }

    /// <summary>
    /// Forbidden always comes with Missing set, so code that tests only Missing treats a forbidden
    /// value as absent. Eval checks Forbidden first for that reason.
    /// </summary>
    private readonly record struct Resolved(bool Missing, JsonElement? Value, bool Forbidden)
    {
        public static Resolved MissingValue() => new(true, null, false);
        public static Resolved ForbiddenValue() => new(true, null, true);
        public static Resolved Of(JsonElement value) => new(false, value, false);
    }

    /// <summary>
    /// Turns the flat field/ref/value forms into operand objects so ValidateOperand can check every
    /// form the same way. When both are present, ref wins over field.
    /// </summary>
    private static JsonElement? ResolveDeclaredOperand(JsonElement condition, string side)
    {
        if (condition.TryGetProperty(side, out var operand) && operand.ValueKind == JsonValueKind.Object) return operand;
        if (side == "left")
        {
            if (condition.TryGetProperty("field", out _) || condition.TryGetProperty("ref", out _))
            {
                // Serializing a null string writes JSON null. A non-string ref therefore becomes
                // {"kind":"reference","ref":null}, which ValidateOperand reports as
                // invalid_reference.
                using var document = JsonDocument.Parse(condition.TryGetProperty("ref", out _)
                    ? "{\"kind\":\"reference\",\"ref\":" + JsonSerializer.Serialize(StringProp(condition, "ref")) + "}"
                    : "{\"kind\":\"property\",\"path\":" + JsonSerializer.Serialize(StringProp(condition, "field")) + "}");
                return document.RootElement.Clone();
            }
        }
        if (side == "right" && condition.TryGetProperty("value", out var value))
        {
            using var stream = new MemoryStream();
            // The writer is disposed inside its own block so its buffered output is flushed before
            // the stream is read.
            using (var writer = new Utf8JsonWriter(stream)) { writer.WriteStartObject(); writer.WriteString("kind", "literal"); writer.WritePropertyName("value"); value.WriteTo(writer); writer.WriteEndObject(); }
            using var document = JsonDocument.Parse(stream.ToArray()); return document.RootElement.Clone();
        }
        return null;
    }

    /// <summary>
    /// True when the node's output cardinality is a list per WorkflowValues.IsList, or its map kind
    /// is collect or foreach.
    /// </summary>
    private static bool ProducesMany(JsonElement node) => (node.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Object && WorkflowValues.IsList(output.TryGetProperty("cardinality", out var c) ? c.GetString() : null)) || (node.TryGetProperty("map", out var map) && map.ValueKind == JsonValueKind.Object && map.TryGetProperty("kind", out var kind) && kind.GetString() is "collect" or "foreach");
    private static bool HasCardinalityOperator(JsonElement node) => node.TryGetProperty("map", out var map) && map.ValueKind == JsonValueKind.Object && map.TryGetProperty("kind", out var kind) && WorkflowValues.CardinalityOperators.Contains(kind.GetString() ?? "");
    /// <summary>
    /// Returns the first object node with the given id, which matches the first-match rule
    /// SelectBranch relies on.
    /// </summary>
    private static bool TryFindNode(JsonElement graph, string id, out JsonElement node)
    {
        node = default;
        if (!graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array) return false;
        foreach (var value in nodes.EnumerateArray()) if (value.ValueKind == JsonValueKind.Object && StringProp(value, "id") == id) { node = value; return true; }
        return false;
    }

    /// <summary>
    /// Collects targets in edge order without checking that they exist. A missing port is treated
    /// as "success".
    /// </summary>
    private static IReadOnlyList<string> Targets(JsonElement graph, string from, string port)
    {
        var result = new List<string>();
        if (!graph.TryGetProperty("edges", out var edges) || edges.ValueKind != JsonValueKind.Array) return result;
        foreach (var edge in edges.EnumerateArray())
            if (edge.ValueKind == JsonValueKind.Object && StringProp(edge, "from") == from && (StringProp(edge, "port") ?? "success") == port) if (StringProp(edge, "to") is { } to) result.Add(to);
        return result;
    }

    /// <summary>
    /// Edges whose source is not a listed node are ignored. The ordinal counts only the edges that
    /// are kept.
    /// </summary>
    private static HashSet<string> Reachable(JsonElement graph, IEnumerable<string> starts)
    {
        var outgoing = new Dictionary<string, List<(string To, string Port, int Ordinal)>>(StringComparer.Ordinal);
        if (graph.TryGetProperty("nodes", out var nodes) && nodes.ValueKind == JsonValueKind.Array) foreach (var n in nodes.EnumerateArray()) if (StringProp(n, "id") is { } id) outgoing[id] = [];
        if (graph.TryGetProperty("edges", out var edges) && edges.ValueKind == JsonValueKind.Array)
        {
            var i = 0;
            foreach (var e in edges.EnumerateArray()) if (StringProp(e, "from") is { } from && StringProp(e, "to") is { } to && outgoing.ContainsKey(from)) outgoing[from].Add((to, StringProp(e, "port") ?? "success", i++));
        }
        return Bfs(starts, outgoing);
    }

    /// <summary>
    /// Start ids are themselves included in the result. seen ensures each id is expanded once, so
    /// cycles terminate, and ids without an adjacency entry are still added.
    /// </summary>
    private static HashSet<string> Bfs(IEnumerable<string> starts, Dictionary<string, List<(string To, string Port, int Ordinal)>> outgoing)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>(starts.Where(id => id is not null));
        while (queue.Count > 0) { var id = queue.Dequeue(); if (!seen.Add(id)) continue; if (outgoing.TryGetValue(id, out var edges)) foreach (var edge in edges) queue.Enqueue(edge.To); }
        return seen;
    }

    /// <summary>
    /// A node always reaches itself, since Bfs includes the start.
    /// </summary>
    private static bool CanReach(string from, string target, Dictionary<string, List<(string To, string Port, int Ordinal)>> outgoing) => Bfs([from], outgoing).Contains(target);
    /// <summary>
    /// Depth-first search with three states: 0 unvisited, 1 on the current path and 2 finished.
    /// Meeting a state-1 node means a back edge, i.e. a cycle. The recursion depth grows with the
    /// longest path.
    /// </summary>
    private static bool HasCycle(IEnumerable<string> ids, Dictionary<string, List<(string To, string Port, int Ordinal)>> outgoing)
    {
        var state = ids.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);
        bool Visit(string node) { if (state[node] == 1) return true; if (state[node] == 2) return false; state[node] = 1; foreach (var edge in outgoing[node]) if (state.ContainsKey(edge.To) && Visit(edge.To)) return true; state[node] = 2; return false; }
        return ids.Any(Visit);
    }

    /// <summary>
    /// Looks for legacy template syntax in the code, field and ref strings only.
    /// </summary>
    private static bool LooksLikeLegacy(JsonElement condition) => new[] { "code", "field", "ref" }.Select(name => StringProp(condition, name)).Any(value => value is not null && WorkflowValues.LooksLikeLegacyTemplate(value));
    private static bool RoutesByMessage(string? text) => !string.IsNullOrWhiteSpace(text) && ErrorMessageRouting.IsMatch(text);
    /// <summary>
    /// A value is treated as a typed error only when it is an object with category, code and
    /// retryable all present.
    /// </summary>
    private static bool LooksLikeError(JsonElement value) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty("category", out _) && value.TryGetProperty("code", out _) && value.TryGetProperty("retryable", out _);
    private static bool IsRelational(string op) => op is "lt" or "lte" or "gt" or "gte";
    private static bool IsBoolean(JsonElement value) => value.ValueKind is JsonValueKind.True or JsonValueKind.False;
    /// <summary>
    /// Strings give their value, and null or undefined give null. Every other kind uses
    /// JsonElement.ToString, which for numbers, objects and arrays is the raw JSON text.
    /// </summary>
    private static string? Text(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString() : value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : value.ToString();
    /// <summary>
    /// Returns the named property only when both the container and the value are JSON objects.
    /// </summary>
    private static JsonElement? GetObject(JsonElement document, string name) => document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? value : null;
    private static JsonElement EmptyObject() { using var document = JsonDocument.Parse("{}"); return document.RootElement.Clone(); }
    /// <summary>
    /// True only for a present property whose value is neither null nor undefined.
    /// </summary>
    private static bool HasValue(JsonElement obj, string name) => obj.TryGetProperty(name, out var value) && value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined;
    private static string? StringProp(JsonElement document, string name) => document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Every diagnostic built here has severity "error".
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
}
