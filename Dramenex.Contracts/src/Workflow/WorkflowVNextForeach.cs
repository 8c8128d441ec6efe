/*
 * Checks, normalizes and runs the foreach control node of a workflow graph. NormalizeConfig
 * reduces a node's foreach settings to one canonical config, with defaults filled in.
 * ValidateGraph and ValidateControl turn bad settings and graph cycles into diagnostics.
 * ExecuteAsync turns the collection into work with ResolveItems, runs batches in order with one or
 * more workers each, and records every item as a node-attempt row plus a checkpoint in an
 * InMemoryForeachStore. Item side effects are fenced through the store's effect claims under
 * ItemKey, so a rerun with the same store reuses finished items, and Join folds the ordered rows
 * into one step outcome and aggregated output.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>Typed foreach control family for bounded collection iteration.</summary>
public static class WorkflowVNextForeach
{
    /// <summary>
    /// The value of a node's "kind" that marks it as foreach, the name of the property holding its
    /// settings, and the fallback node id wherever a node has no "id".
    /// </summary>
    public const string NodeKind = "foreach";
    /// <summary>
    /// NormalizeConfig writes these defaults when a setting is missing or is not one of the allowed
    /// values below; ValidateControl reports the bad value instead.
    /// </summary>
    public const string DefaultMode = "sequential";
    public const string DefaultItemBinding = "item";
    public const string DefaultIndexBinding = "index";
    public const string DefaultItemErrorPolicy = "abort";
    public const string DefaultAggregation = "collect";
    /// <summary>
    /// Upper bounds that ValidateControl enforces for maxIterations and maxItems. MaxItems also
    /// caps batchSize there, and ResolveItems uses it as both the clamp ceiling and the fallback
    /// for maxItems.
    /// </summary>
    public const int MaxIterations = 1000;
    public const int MaxItems = 1000;

    /// <summary>
    /// The allowed-value sets compare ordinally, so casing must match exactly: "Parallel" is not a
    /// mode and falls back to sequential in NormalizeConfig.
    /// </summary>
    public static readonly IReadOnlySet<string> Modes = new HashSet<string>(new[] { "sequential", "parallel" }, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> ItemErrorPolicies = new HashSet<string>(new[] { "abort", "continue", "collect" }, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> AggregationKinds = new HashSet<string>(new[] { "collect", "first", "count", "concat" }, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> ItemTypes = new HashSet<string>(new[] { "string", "number", "boolean", "object", "array" }, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> Controls = new HashSet<string>(new[] { "proceed", "break", "continue" }, StringComparer.Ordinal);
    /// <summary>
    /// Kinds a loop body may not have. A body node whose kind is missing, or is not in this set, is
    /// treated as an action.
    /// </summary>
    private static readonly HashSet<string> ControlBodyKinds = new(new[] { "foreach", "retry", "condition", "wait", "human-approval", "human-choice", "parallel" }, StringComparer.Ordinal);
    /// <summary>
    /// Outcomes counted as item failures: by the abort stop in ExecuteAsync, by Join and
    /// AggregateFailures, and as finished indexes in PersistCheckpoint. "success" and "skipped" are
    /// not in it.
    /// </summary>
    private static readonly HashSet<string> FailureOutcomes = new(new[] { "failed", "timed-out", "denied", "outcome-unknown" }, StringComparer.Ordinal);
    /// <summary>
    /// An identifier that starts with an ASCII letter, followed by letters, digits or underscores:
    /// "row_2" passes, while "_row" and "2row" do not.
    /// </summary>
    private static readonly Regex BindingName = new("^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Ordinal match, so a kind of "Foreach" is not a foreach node.
    /// </summary>
    public static bool IsNodeKind(string kind) => string.Equals(kind, NodeKind, StringComparison.Ordinal);

    /// <summary>
    /// Idempotency key for one item's effect: run "r1", node "loop", index 2 and the default
    /// attempt give "r1:loop:2:1". Callers in this class pass no attempt number, so their keys
    /// always end in ":1".
    /// </summary>
    public static string ItemKey(string runId, string foreachNodeId, int index, int attemptNumber = 1)
        => $"{runId}:{foreachNodeId}:{index}:{attemptNumber}";

    /// <summary>
    /// Builds a canonical config object from a node's "foreach" property. Missing or unrecognized
    /// enumerations fall back to defaults, unknown properties are dropped, and a node without an
    /// object "foreach" still yields a full config. ResolveItems, ExecuteAsync and RunItemAsync
    /// read only this result, so any setting they need must be copied here.
    /// </summary>
    public static JsonElement NormalizeConfig(JsonElement node)
    {
        // When the node or its foreach value is not an object, this is a default (Undefined)
        // element. Every read below therefore checks for Object before calling TryGetProperty,
        // which throws on other kinds.
        var foreach_ = node.ValueKind == JsonValueKind.Object && node.TryGetProperty(NodeKind, out var foreach__) && foreach__.ValueKind == JsonValueKind.Object
            ? foreach__
            : default;
        var mode = foreach_.ValueKind == JsonValueKind.Object ? StringProp(foreach_, "mode") : null;
        if (mode is null || !Modes.Contains(mode)) mode = DefaultMode;
        var itemErrorPolicy = foreach_.ValueKind == JsonValueKind.Object ? StringProp(foreach_, "itemErrorPolicy") : null;
        if (itemErrorPolicy is null || !ItemErrorPolicies.Contains(itemErrorPolicy)) itemErrorPolicy = DefaultItemErrorPolicy;

        var aggregation = foreach_.ValueKind == JsonValueKind.Object && foreach_.TryGetProperty("aggregation", out var agg__) && agg__.ValueKind == JsonValueKind.Object
            ? agg__
            : default;
        var aggregationKind = aggregation.ValueKind == JsonValueKind.Object ? StringProp(aggregation, "kind") : null;
        if (aggregationKind is null || !AggregationKinds.Contains(aggregationKind)) aggregationKind = DefaultAggregation;
        var itemType = aggregation.ValueKind == JsonValueKind.Object ? StringProp(aggregation, "itemType") : null;
        // An unknown itemType is dropped rather than defaulted, so the written aggregation then
        // has no itemType at all.
        if (itemType is not null && !ItemTypes.Contains(itemType)) itemType = null;

        var failureAggregation = foreach_.ValueKind == JsonValueKind.Object ? StringProp(foreach_, "failureAggregation") : null;
        // Falls back to "first" when the value is missing or is not in
        // WorkflowVNext.FailureAggregations.
        if (failureAggregation is null || !WorkflowVNext.FailureAggregations.Contains(failureAggregation)) failureAggregation = "first";

        // An integer maxConcurrency is clamped to 1..64 in either mode, so 100 becomes 64 and 0
        // becomes 1. Without one, sequential gets 1, while parallel gets nothing and writes no
        // property, which ExecuteAsync then reads as a concurrency of 1.
        var maxConcurrency = foreach_.ValueKind == JsonValueKind.Object && TryGetInt(foreach_, "maxConcurrency", out var mc)
            ? Math.Clamp(mc, 1, 64)
            : (mode == "parallel" ? null : (int?)1);
        // Checkpointing stays on unless the node sets checkpoint to the literal false; a string
        // "false" or a number leaves it on.
        var checkpoint = !foreach_.ValueKind.Equals(JsonValueKind.Object) || !foreach_.TryGetProperty("checkpoint", out var cp) || cp.ValueKind != JsonValueKind.False;

        // The inner using block disposes the writer, which flushes its buffered JSON into the
        // stream before ToArray reads it. Reading before that could yield a truncated document.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // A missing collection or bodyNodeId is written as an empty string, not omitted.
            writer.WriteString("collection", foreach_.ValueKind == JsonValueKind.Object ? StringProp(foreach_, "collection") ?? "" : "");
            // Blank or whitespace-only bindings fall back to the defaults. Names are not checked
            // against BindingName here; only ValidateControl does that.
            writer.WriteString("itemBinding", foreach_.ValueKind == JsonValueKind.Object && !string.IsNullOrWhiteSpace(StringProp(foreach_, "itemBinding")) ? StringProp(foreach_, "itemBinding")! : DefaultItemBinding);
            writer.WriteString("indexBinding", foreach_.ValueKind == JsonValueKind.Object && !string.IsNullOrWhiteSpace(StringProp(foreach_, "indexBinding")) ? StringProp(foreach_, "indexBinding")! : DefaultIndexBinding);
            writer.WriteString("mode", mode);
            if (maxConcurrency.HasValue) writer.WriteNumber("maxConcurrency", maxConcurrency.Value);
            // batchSize and maxTimeMs are kept only when positive. maxIterations and maxItems are
            // written as given, with no range check: ResolveItems clamps maxItems, and
            // ExecuteAsync compares maxIterations with the batch count.
            if (foreach_.ValueKind == JsonValueKind.Object && TryGetInt(foreach_, "batchSize", out var batchSize) && batchSize > 0) writer.WriteNumber("batchSize", batchSize);
            if (foreach_.ValueKind == JsonValueKind.Object && TryGetInt(foreach_, "maxIterations", out var maxIterations)) writer.WriteNumber("maxIterations", maxIterations);
            if (foreach_.ValueKind == JsonValueKind.Object && TryGetInt(foreach_, "maxItems", out var maxItems)) writer.WriteNumber("maxItems", maxItems);
            if (foreach_.ValueKind == JsonValueKind.Object && TryGetInt(foreach_, "maxTimeMs", out var maxTimeMs) && maxTimeMs > 0) writer.WriteNumber("maxTimeMs", maxTimeMs);
            writer.WriteString("bodyNodeId", foreach_.ValueKind == JsonValueKind.Object ? StringProp(foreach_, "bodyNodeId") ?? "" : "");
            writer.WriteString("itemErrorPolicy", itemErrorPolicy);
            writer.WriteString("failureAggregation", failureAggregation!);
            writer.WriteBoolean("checkpoint", checkpoint);
            // aggregation is always written with a kind, so later readers always find an
            // aggregation object with one.
            writer.WritePropertyName("aggregation");
            writer.WriteStartObject();
            writer.WriteString("kind", aggregationKind);
            if (itemType is not null) writer.WriteString("itemType", itemType);
            writer.WriteEndObject();
            // Each of the three condition values is copied verbatim, and only when it is an
            // object; any other value is dropped.
            if (foreach_.ValueKind == JsonValueKind.Object && foreach_.TryGetProperty("breakWhen", out var breakWhen) && breakWhen.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("breakWhen");
                breakWhen.WriteTo(writer);
            }
            if (foreach_.ValueKind == JsonValueKind.Object && foreach_.TryGetProperty("continueWhen", out var continueWhen) && continueWhen.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("continueWhen");
                continueWhen.WriteTo(writer);
            }
            if (foreach_.ValueKind == JsonValueKind.Object && foreach_.TryGetProperty("until", out var until) && until.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("until");
                until.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        // Cloning the root lets the returned element outlive the disposed document.
        using var doc = JsonDocument.Parse(stream.ToArray());
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Adds diagnostics for every foreach node in a graph, plus a single error when the edges form
    /// any directed cycle. A non-object graph yields nothing. Node paths take the form
    /// {path}/nodes/{i}/foreach, where i is the entry's array position.
    /// </summary>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object) return;

        // The id map is filled in a full first pass, so a body reference can point at a node later
        // in the array. With duplicate ids the last entry wins, and entries without a string id
        // are left out.
        var nodeMap = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (graph.TryGetProperty("nodes", out var nodes) && nodes.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in nodes.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                var id = StringProp(entry, "id");
                if (id is not null) nodeMap[id] = entry;
            }
            // index advances for every array entry, non-objects included, so each path matches the
            // entry's real position.
            var index = 0;
            foreach (var node in nodes.EnumerateArray())
            {
                var nodePath = $"{path}/nodes/{index}";
                index++;
                if (node.ValueKind == JsonValueKind.Object && StringProp(node, "kind") == NodeKind)
                {
                    ValidateControl(node, nodePath + "/foreach", diagnostics, nodeMap);
                }
            }
        }

        // The cycle check covers all nodes and edges, not only foreach nodes. Any loop in the
        // graph is therefore reported, and the check still runs when the nodes property is
        // missing.
        var edges = graph.TryGetProperty("edges", out var edgesProp) && edgesProp.ValueKind == JsonValueKind.Array ? (JsonElement?)edgesProp : null;
        if (HasDirectedCycle(nodes, edges))
        {
            diagnostics.Add(Error("unbounded_loop_cycle", "Collection iteration cannot be implemented as an unbounded graph cycle. Use a foreach node with maxItems and maxIterations.", path + "/edges"));
        }
    }

    /// <summary>
    /// Checks one foreach node's settings and adds one error per problem, stopping early only when
    /// the foreach object is missing or not an object. When byId is non-empty, it also checks that
    /// the body node exists and is not a control node; without it those checks are skipped. Output
    /// and schema declarations are compared against EffectiveOutputShape.
    /// </summary>
    public static void ValidateControl(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics, IReadOnlyDictionary<string, JsonElement>? byId = null)
    {
        // A missing property and an explicit JSON null both count as missing; any other non-object
        // is reported as invalid.
        if (!node.TryGetProperty(NodeKind, out var control) || control.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            diagnostics.Add(Error("missing_foreach", "foreach nodes require a foreach control object.", path));
            return;
        }
        if (control.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_foreach", "foreach must be an object.", path));
            return;
        }

        if (string.IsNullOrWhiteSpace(StringProp(control, "collection")))
        {
            diagnostics.Add(Error("missing_foreach_collection", "foreach.collection is required.", path + "/collection"));
        }

        // The body checks stop at the first hit, in this order: blank, self reference, unknown id,
        // then control kind.
        var body = StringProp(control, "bodyNodeId");
        if (string.IsNullOrWhiteSpace(body))
        {
            diagnostics.Add(Error("missing_foreach_body", "foreach.bodyNodeId is required so iteration targets an explicit action.", path + "/bodyNodeId"));
        }
        else if (string.Equals(body, StringProp(node, "id"), StringComparison.Ordinal))
        {
            diagnostics.Add(Error("foreach_self_body", "A foreach node cannot use itself as the loop body.", path + "/bodyNodeId"));
        }
        else if (byId is not null && byId.Count > 0)
        {
            if (!byId.TryGetValue(body, out var bodyNode))
            {
                diagnostics.Add(Error("unknown_foreach_body", $"foreach.bodyNodeId '{body}' does not match a node id.", path + "/bodyNodeId"));
            }
            else if (ControlBodyKinds.Contains(StringProp(bodyNode, "kind") ?? ""))
            {
                diagnostics.Add(Error("foreach_body_not_action", "foreach.bodyNodeId must reference an action, not another control node.", path + "/bodyNodeId"));
            }
        }

        // maxItems and maxIterations are both required and must be integers in 1..1000. A decimal,
        // or a value beyond Int32, reads as missing, because TryGetInt accepts only values that
        // fit an int.
        if (!TryGetInt(control, "maxItems", out var maxItems))
        {
            diagnostics.Add(Error("missing_maxItems", "foreach.maxItems is required so collection iteration stays bounded.", path + "/maxItems"));
        }
        else if (maxItems < 1 || maxItems > MaxItems)
        {
            diagnostics.Add(Error("invalid_maxItems", $"maxItems must be between 1 and {MaxItems}.", path + "/maxItems"));
        }

        if (!TryGetInt(control, "maxIterations", out var maxIterations))
        {
            diagnostics.Add(Error("missing_maxIterations", "foreach.maxIterations is required so loops stay bounded.", path + "/maxIterations"));
        }
        else if (maxIterations < 1 || maxIterations > MaxIterations)
        {
            diagnostics.Add(Error("invalid_maxIterations", $"maxIterations must be between 1 and {MaxIterations}.", path + "/maxIterations"));
        }

        var mode = StringProp(control, "mode");
        if (mode is not null && !Modes.Contains(mode))
        {
            diagnostics.Add(Error("unknown_foreach_mode", "foreach.mode must be sequential or parallel.", path + "/mode"));
        }
        // An absent mode is checked as sequential. Parallel needs maxConcurrency in 1..64.
        // Sequential accepts it absent, and only reports values above 1.
        if ((mode ?? DefaultMode) == "parallel")
        {
            if (!TryGetInt(control, "maxConcurrency", out var maxConcurrency))
            {
                diagnostics.Add(Error("missing_maxConcurrency", "parallel foreach requires maxConcurrency so fan-out stays bounded.", path + "/maxConcurrency"));
            }
            else if (maxConcurrency < 1 || maxConcurrency > 64)
            {
                diagnostics.Add(Error("invalid_maxConcurrency", "maxConcurrency must be between 1 and 64.", path + "/maxConcurrency"));
            }
        }
        else if (TryGetInt(control, "maxConcurrency", out var sequentialMaxConcurrency) && sequentialMaxConcurrency > 1)
        {
            diagnostics.Add(Error("invalid_foreach_concurrency", "sequential foreach cannot set maxConcurrency greater than 1.", path + "/maxConcurrency"));
        }

        // Both settings are optional, but once present they must be integers in range, so a
        // batchSize of 1001 or a maxTimeMs of 0 is reported.
        if (control.TryGetProperty("batchSize", out _) && (!TryGetInt(control, "batchSize", out var batchSize) || batchSize < 1 || batchSize > MaxItems))
        {
            diagnostics.Add(Error("invalid_foreach_batchSize", $"batchSize must be between 1 and {MaxItems}.", path + "/batchSize"));
        }
        if (control.TryGetProperty("maxTimeMs", out _) && (!TryGetInt(control, "maxTimeMs", out var maxTimeMs) || maxTimeMs < 1))
        {
            diagnostics.Add(Error("invalid_foreach_maxTimeMs", "maxTimeMs must be a positive integer.", path + "/maxTimeMs"));
        }

        var itemErrorPolicy = StringProp(control, "itemErrorPolicy");
        if (itemErrorPolicy is not null && !ItemErrorPolicies.Contains(itemErrorPolicy))
        {
            diagnostics.Add(Error("unknown_foreach_item_error_policy", "itemErrorPolicy must be abort, continue, or collect.", path + "/itemErrorPolicy"));
        }
        var failureAggregation = StringProp(control, "failureAggregation");
        if (failureAggregation is not null && !WorkflowVNext.FailureAggregations.Contains(failureAggregation))
        {
            diagnostics.Add(Error("unknown_failure_aggregation", "failureAggregation must be first or all.", path + "/failureAggregation"));
        }

        // A binding that is present but not a string reads as null here and is not checked.
        var itemBinding = StringProp(control, "itemBinding");
        if (itemBinding is not null && !BindingName.IsMatch(itemBinding))
        {
            diagnostics.Add(Error("invalid_foreach_binding", "itemBinding must be a simple identifier.", path + "/itemBinding"));
        }
        var indexBinding = StringProp(control, "indexBinding");
        if (indexBinding is not null && !BindingName.IsMatch(indexBinding))
        {
            diagnostics.Add(Error("invalid_foreach_binding", "indexBinding must be a simple identifier.", path + "/indexBinding"));
        }
        // Equal bindings would collide when BindingContext writes both as properties of one
        // object.
        if (itemBinding is not null && indexBinding is not null && itemBinding == indexBinding)
        {
            diagnostics.Add(Error("invalid_foreach_binding", "itemBinding and indexBinding must be distinct.", path + "/indexBinding"));
        }

        // A JSON null checkpoint is reported too, since only true or false pass.
        if (control.TryGetProperty("checkpoint", out var checkpoint) && checkpoint.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            diagnostics.Add(Error("invalid_foreach_checkpoint", "checkpoint must be a boolean.", path + "/checkpoint"));
        }

        // A property found by TryGetProperty is never Undefined, so only objects pass these three
        // checks, and JSON null is reported.
        if (control.TryGetProperty("breakWhen", out var breakWhen) && breakWhen.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object))
        {
            diagnostics.Add(Error("invalid_foreach_breakWhen", "breakWhen must be a condition object.", path + "/breakWhen"));
        }
        if (control.TryGetProperty("continueWhen", out var continueWhen) && continueWhen.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object))
        {
            diagnostics.Add(Error("invalid_foreach_continueWhen", "continueWhen must be a condition object.", path + "/continueWhen"));
        }
        if (control.TryGetProperty("until", out var until) && until.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object))
        {
            diagnostics.Add(Error("invalid_foreach_until", "until must be a condition object.", path + "/until"));
        }

        // A missing or null aggregation is reported; anything else, non-objects included, goes on
        // to ValidateAggregation.
        if (!control.TryGetProperty("aggregation", out var aggregationValue) || aggregationValue.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            diagnostics.Add(Error("missing_foreach_aggregation", "foreach.aggregation is required so output stays typed.", path + "/aggregation"));
        }
        else
        {
            ValidateAggregation(aggregationValue, path + "/aggregation", diagnostics);
        }

        // A declared output must agree with what the aggregation produces. Cardinalities are
        // compared after WorkflowValues.NormalizeCardinality, and valueType goes through
        // IsForeachOutputTypeAssignable. These errors point at the node's own output, which is why
        // TrimForeach drops the /foreach suffix.
        if (node.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Object)
        {
            var expectedCardinality = StringProp(output, "cardinality");
            var shape = EffectiveOutputShape(node);
            if (shape is not null && expectedCardinality is not null && WorkflowValues.NormalizeCardinality(expectedCardinality) != WorkflowValues.NormalizeCardinality(shape.Cardinality))
            {
                diagnostics.Add(Error("invalid_foreach_output_type", $"{StringProp(aggregationValue, "kind")} foreach output cardinality must be {shape.Cardinality}.", TrimForeach(path) + "/output/cardinality"));
            }
            var valueType = StringProp(output, "valueType");
            var expectedValueType = shape?.MetadataValueType;
            if (expectedValueType is not null && valueType is not null && !IsForeachOutputTypeAssignable(valueType, expectedValueType))
            {
                diagnostics.Add(Error("invalid_foreach_output_type", $"{StringProp(aggregationValue, "kind")} foreach output valueType must be compatible with {expectedValueType}.", TrimForeach(path) + "/output/valueType"));
            }
        }

        // responseSchema is used when it is an object, and outputSchema only when it is not. The
        // diagnostic path names whichever key was used.
        var schemaKey = "responseSchema";
        var schema = default(JsonElement);
        if (node.TryGetProperty("responseSchema", out var rs) && rs.ValueKind == JsonValueKind.Object)
        {
            schema = rs;
        }
        else if (node.TryGetProperty("outputSchema", out var os) && os.ValueKind == JsonValueKind.Object)
        {
            schemaKey = "outputSchema";
            schema = os;
        }
        if (schema.ValueKind == JsonValueKind.Object)
        {
            ValidateOutputSchema(node, schema, TrimForeach(path) + "/" + schemaKey, diagnostics);
        }
    }

    /// <summary>
    /// Derives what a foreach node's aggregation outputs: count gives an integer with cardinality
    /// one, first gives the item type with cardinality optional, collect gives an array of many
    /// whose element type is itemType, and concat gives an array of many. A missing kind means
    /// collect. An unknown kind, or a node without an object foreach, returns null, which turns off
    /// the output and schema checks that rely on this shape.
    /// </summary>
    public static WorkflowVNextForeachOutputShape? EffectiveOutputShape(JsonElement node)
    {
        if (!node.TryGetProperty(NodeKind, out var foreach_) || foreach_.ValueKind != JsonValueKind.Object) return null;
        // When aggregation is absent or not an object, the default element makes StringProp return
        // null, so kind takes its default and itemType is null.
        var aggregation = foreach_.TryGetProperty("aggregation", out var agg) && agg.ValueKind == JsonValueKind.Object ? agg : default;
        var kind = StringProp(aggregation, "kind") ?? DefaultAggregation;
        var itemType = StringProp(aggregation, "itemType");
        return kind switch
        {
            "count" => new WorkflowVNextForeachOutputShape("integer", "one", false, null, "number"),
            "first" => new WorkflowVNextForeachOutputShape(itemType, "optional", true, null, itemType),
            DefaultAggregation => new WorkflowVNextForeachOutputShape("array", "many", false, itemType, itemType),
            "concat" => new WorkflowVNextForeachOutputShape("array", "many", false, null, "array"),
            _ => null,
        };
    }

    /// <summary>
    /// Both names go through WorkflowValues.NormalizeValueType first. A declared number accepts an
    /// expected integer, but a declared integer against an expected number fails unless
    /// normalization makes them equal.
    /// </summary>
    private static bool IsForeachOutputTypeAssignable(string declared, string expected)
    {
        var left = WorkflowValues.NormalizeValueType(declared);
        var right = WorkflowValues.NormalizeValueType(expected);
        return left == right || (left == "number" && right == "integer");
    }

    /// <summary>
    /// Checks that a JSON Schema's top-level types fit the aggregation's runtime output. It adds at
    /// most one error for the overall type and one for collect's items.type. A schema that names no
    /// type, directly or through anyOf or oneOf, is not checked.
    /// </summary>
    private static void ValidateOutputSchema(JsonElement node, JsonElement schema, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var expected = EffectiveOutputShape(node);
        if (expected is null) return;
        var shapes = CollectSchemaTypes(schema);
        if (shapes.Count == 0) return;
        // A non-null shape from EffectiveOutputShape already proves that foreach is an object, so
        // TryGetProperty never meets a non-object foreach here.
        var aggregation = node.TryGetProperty(NodeKind, out var foreach_) && foreach_.TryGetProperty("aggregation", out var agg)
            ? StringProp(agg, "kind") ?? DefaultAggregation
            : DefaultAggregation;
        // first needs at least one non-null type, every non-null type assignable to the item type,
        // and null allowed, since its output is null when no item succeeds. With itemType string,
        // {"type":["string","null"]} passes and {"type":"string"} fails.
        var compatible = aggregation switch
        {
            DefaultAggregation or "concat" => shapes.All(type => type == "array"),
            "count" => shapes.All(type => type is "integer" or "number"),
            "first" =>
                shapes.Where(type => type != "null").Any() &&
                shapes.Where(type => type != "null").All(type => IsForeachOutputTypeAssignable(type, expected.ValueType ?? "")) &&
                (shapes.Contains("null") || AllowsNull(schema)),
            _ => true,
        };
        if (!compatible)
        {
            diagnostics.Add(Error("invalid_foreach_output_schema", $"{aggregation} aggregation outputSchema does not describe the runtime output type.", path));
        }
        // For collect with a declared itemType, a string items.type must be assignable to it.
        // items given as a type array, or without a type, is not checked.
        if (aggregation == DefaultAggregation && schema.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Object &&
            expected.ItemType is not null &&
            items.TryGetProperty("type", out var itemType) &&
            itemType.ValueKind == JsonValueKind.String &&
            !IsForeachOutputTypeAssignable(itemType.GetString()!, expected.ItemType))
        {
            diagnostics.Add(Error("invalid_foreach_output_schema", "collect aggregation outputSchema.items.type must match aggregation.itemType.", path + "/items/type"));
        }
    }

    /// <summary>
    /// True when the schema's type is "null" or an array containing "null", or when any object
    /// branch of anyOf or oneOf allows null, searched recursively.
    /// </summary>
    private static bool AllowsNull(JsonElement schema)
    {
        if (schema.TryGetProperty("type", out var type))
        {
            if (type.ValueKind == JsonValueKind.String && type.GetString() == "null") return true;
            if (type.ValueKind == JsonValueKind.Array && type.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && item.GetString() == "null")) return true;
        }
        foreach (var key in new[] { "anyOf", "oneOf" })
        {
            if (schema.TryGetProperty(key, out var branches) && branches.ValueKind == JsonValueKind.Array && branches.EnumerateArray().Any(branch => branch.ValueKind == JsonValueKind.Object && AllowsNull(branch))) return true;
        }
        return false;
    }

    /// <summary>
    /// Gathers every string type name from type and, recursively, from the anyOf and oneOf
    /// branches, so {"anyOf":[{"type":"string"},{"type":["null"]}]} gives {string, null}. A
    /// non-object schema contributes nothing.
    /// </summary>
    private static HashSet<string> CollectSchemaTypes(JsonElement schema)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (schema.ValueKind != JsonValueKind.Object) return result;
        if (schema.TryGetProperty("type", out var type))
        {
            if (type.ValueKind == JsonValueKind.String && type.GetString() is { } single) result.Add(single);
            else if (type.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in type.EnumerateArray())
                {
                    if (entry.ValueKind == JsonValueKind.String && entry.GetString() is { } value) result.Add(value);
                }
            }
        }
        foreach (var key in new[] { "anyOf", "oneOf" })
        {
            if (schema.TryGetProperty(key, out var branches) && branches.ValueKind == JsonValueKind.Array)
            {
                foreach (var branch in branches.EnumerateArray()) result.UnionWith(CollectSchemaTypes(branch));
            }
        }
        return result;
    }

    /// <summary>
    /// An unknown kind is reported, but checking continues. count needs no itemType and returns
    /// early. Every other kind, a missing or unknown one included, needs an itemType from
    /// ItemTypes, and concat needs exactly array, because it flattens each item's array output.
    /// </summary>
    public static void ValidateAggregation(JsonElement aggregation, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (aggregation.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_foreach_aggregation", "aggregation must be an object.", path));
            return;
        }
        var kind = StringProp(aggregation, "kind");
        if (kind is null || !AggregationKinds.Contains(kind))
        {
            diagnostics.Add(Error("unknown_foreach_aggregation", "aggregation.kind must be collect, first, count, or concat.", path + "/kind"));
        }
        if (kind == "count") return;
        var itemType = StringProp(aggregation, "itemType");
        if (itemType is null || !ItemTypes.Contains(itemType))
        {
            diagnostics.Add(Error("invalid_foreach_item_type", "aggregation.itemType must be string, number, boolean, object, or array.", path + "/itemType"));
        }
        if (kind == "concat" && itemType is not "array")
        {
            diagnostics.Add(Error("invalid_foreach_aggregation", "concat aggregation requires itemType array.", path + "/itemType"));
        }
    }

    /// <summary>
    /// Turns collection elements into ordered work items, keeping at most maxItems (clamped to
    /// 1..1000, and 1000 when absent). Each item gets the id {foreachNodeId}:{index} and the batch
    /// index index / batchSize. Elements are cloned so the work items outlive the caller's
    /// documents.
    /// </summary>
    public static IReadOnlyList<ForeachItemWork> ResolveItems(JsonElement node, IReadOnlyList<JsonElement> collectionItems)
    {
        var config = NormalizeConfig(node);
        var foreachNodeId = StringProp(node, "id") ?? NodeKind;
        var bodyNodeId = StringProp(config, "bodyNodeId");
        // Without a body node id, the items target a synthetic id: the foreach id plus ":item".
        if (string.IsNullOrWhiteSpace(bodyNodeId)) bodyNodeId = foreachNodeId + ":item";
        // NormalizeConfig always writes both bindings, so these fallbacks only guard the read.
        var itemBinding = StringProp(config, "itemBinding") ?? DefaultItemBinding;
        var indexBinding = StringProp(config, "indexBinding") ?? DefaultIndexBinding;
        var maxItems = TryGetInt(config, "maxItems", out var mi) ? Math.Clamp(mi, 1, MaxItems) : MaxItems;
        // With batchSize 3, indexes 0-2 form batch 0 and index 7 falls in batch 2. The default of
        // 1 gives each item its own batch, so even parallel mode then runs one item at a time.
        var batchSize = TryGetInt(config, "batchSize", out var bs) && bs > 0 ? bs : 1;
        var items = collectionItems ?? Array.Empty<JsonElement>();
        var result = new List<ForeachItemWork>();
        // Stops at the shorter of the collection and maxItems, so 1500 elements with no maxItems
        // yield 1000 items; the rest are never iterated.
        for (var index = 0; index < items.Count && index < maxItems; index++)
        {
            result.Add(new ForeachItemWork(
                $"{foreachNodeId}:{index}",
                bodyNodeId,
                index,
                index / batchSize,
                items[index].Clone(),
                itemBinding,
                indexBinding));
        }
        return result;
    }

    /// <summary>
    /// Sorts by index, then by item id ordinally, giving one stable order whatever order parallel
    /// workers finished in.
    /// </summary>
    public static IReadOnlyList<ForeachItemResultRow> OrderResults(IEnumerable<ForeachItemResultRow> results)
        => results.OrderBy(item => item.Index).ThenBy(item => item.ItemId, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Creates a store, optionally seeded with records, that callers can pass to ExecuteAsync.
    /// </summary>
    public static InMemoryForeachStore CreateStore(IEnumerable<JsonElement>? seed = null) => new(seed);

    /// <summary>
    /// Runs the loop and returns the step result. A null collection fails at once, and more batches
    /// than maxIterations fail before any item runs. Batches run one after another; inside a batch,
    /// workers take items from a shared counter. The first stop (break or until, an abort failure,
    /// the time limit or cancellation) cancels joinCts. Unstarted items are then recorded as
    /// skipped or timed out, and Join builds the result. A later call with the same store and runId
    /// reuses finished items and the saved startedAt.
    /// </summary>
    public static async Task<ForeachExecutionResult> ExecuteAsync(
        string runId,
        JsonElement node,
        IReadOnlyList<JsonElement>? collectionItems,
        Func<ForeachItemWork, CancellationToken, Task<ForeachItemEvalResult>> executeItem,
        InMemoryForeachStore? store = null,
        string? fencingToken = null,
        CancellationToken cancellationToken = default,
        Func<string>? idFactory = null,
        Func<long>? now = null)
    {
        // Without a store, a fresh in-memory store is used, so nothing carries over between calls.
        // Ids default to wattempt_f1, wattempt_f2 and so on, and the clock defaults to Unix
        // milliseconds.
        var attemptStore = store ?? new InMemoryForeachStore(null);
        var nextId = idFactory ?? SequentialIds("wattempt_f");
        var clock = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var config = NormalizeConfig(node);

        if (collectionItems is null)
        {
            // Returns before any attempt row is written, so the result carries no item rows and no
            // checkpoint.
            return FailClosed("failed", TypedError("validation", "invalid_foreach_collection_type"), Array.Empty<ForeachItemResultRow>(), attemptStore, runId, "invalid_foreach_collection_type");
        }

        var items = ResolveItems(node, collectionItems);
        // Reusing startedAt from a saved checkpoint keeps the maxTimeMs budget running across
        // resumed calls instead of restarting it.
        var checkpoint = attemptStore.GetCheckpoint(runId, StringProp(node, "id") ?? NodeKind);
        var startedAt = checkpoint is { } cp && TryGetInt64(cp, "startedAt", out var savedStarted) ? savedStarted : clock();
        int? maxTimeMs = TryGetInt(config, "maxTimeMs", out var mt) ? mt : null;

        // Batch indexes run contiguously from zero, so the last item's batch index plus one is the
        // number of batches. For example, 10 items with batchSize 3 give batches 0..3, a count of
        // 4, which fails against maxIterations 3. With no maxIterations in the config there is no
        // cap.
        var batchCount = items.Count == 0 ? 0 : items[^1].BatchIndex + 1;
        if (TryGetInt(config, "maxIterations", out var cap) && batchCount > cap)
        {
            return FailClosed("failed", TypedError("validation", "foreach_max_iterations"), Array.Empty<ForeachItemResultRow>(), attemptStore, runId, "foreach_max_iterations");
        }

        var mode = StringProp(config, "mode") ?? DefaultMode;
        var maxConcurrency = TryGetInt(config, "maxConcurrency", out var mc) ? mc : 1;
        // Sequential mode always uses one worker, whatever maxConcurrency says. Parallel mode uses
        // maxConcurrency, or 1 when none is configured, capped at the item count.
        var workers = mode == "parallel" ? Math.Min(maxConcurrency, Math.Max(items.Count, 0)) : 1;
        // Rows are stored by item index, so each slot is written only by the worker that took that
        // item.
        var results = new ForeachItemResultRow?[items.Count];
        // All workers share stopReason: break sets it only when it is unset, while a time stop or
        // an abort failure overwrites it.
        var stopReason = default(string?);
        // Linked to the caller's token, so caller cancellation also stops the workers, and
        // cancelling this source ends the loop without touching the caller's token.
        using var joinCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        async Task RunBatchAsync(ForeachItemWork[] batchItems)
        {
            // Each batch starts its own set of workers and is awaited in full, so items of one
            // batch never overlap the next batch.
            var workerCount = Math.Max(Math.Min(workers, batchItems.Length), 0);
            var nextIndex = 0;
            async Task WorkerAsync()
            {
                while (!joinCts.IsCancellationRequested)
                {
                    // The deadline is checked before each pick; this check does not interrupt an
                    // item that is already running.
                    if (maxTimeMs is { } deadline && clock() - startedAt >= deadline)
                    {
                        stopReason = "foreach_max_time";
                        joinCts.Cancel();
                        break;
                    }
                    // Interlocked hands out each batch position exactly once across concurrent
                    // workers, and a worker leaves when the positions run out.
                    var i = Interlocked.Increment(ref nextIndex) - 1;
                    if (i >= batchItems.Length) break;
                    var work = batchItems[i];
                    var row = await RunItemAsync(work, runId, node, config, attemptStore, executeItem, fencingToken, clock, nextId, startedAt, joinCts.Token);
                    results[work.Index] = row;
                    // The checkpoint is rewritten after every item, so a resumed run sees progress
                    // up to the latest finished item.
                    PersistCheckpoint(attemptStore, runId, StringProp(node, "id") ?? NodeKind, startedAt, results, items.Count);
                    // until is evaluated again here against a fresh binding context. RunItemAsync
                    // has already turned a matching breakWhen or until into control break.
                    if (row.Control == "break" || MatchedCondition(ObjectProp(config, "until"), work))
                    {
                        stopReason ??= "break";
                        joinCts.Cancel();
                        break;
                    }
                    // Only the abort policy stops on a failure outcome. Under continue and collect
                    // the loop keeps going, and Join weighs the failures afterwards.
                    if ((StringProp(config, "itemErrorPolicy") ?? DefaultItemErrorPolicy) == DefaultItemErrorPolicy && FailureOutcomes.Contains(row.Outcome ?? ""))
                    {
                        stopReason = "item_failed";
                        joinCts.Cancel();
                        break;
                    }
                }
            }
            await Task.WhenAll(Enumerable.Range(0, workerCount).Select(_ => WorkerAsync()));
        }

        var itemErrorPolicy = StringProp(config, "itemErrorPolicy") ?? DefaultItemErrorPolicy;
        // Batches run in ascending batch order.
        var batches = items.GroupBy(item => item.BatchIndex).OrderBy(group => group.Key);
        foreach (var batch in batches)
        {
            // A stop inside the previous batch leaves all later batches unstarted.
            if (joinCts.IsCancellationRequested) break;
            // The time limit is also checked between batches, before a new batch starts.
            if (maxTimeMs is { } deadline && clock() - startedAt >= deadline)
            {
                stopReason = "foreach_max_time";
                joinCts.Cancel();
                break;
            }
            var batchItems = batch.ToArray();
            await RunBatchAsync(batchItems);
        }

        // Durable SKIPPED rows for unstarted items after a stop, so replay and store
        // queries reflect the bounded outcome.
        for (var index = 0; index < items.Count; index++)
        {
            if (results[index] is null)
            {
                // A caller cancellation that no item reported is the stop reason of the step.
                stopReason ??= cancellationToken.IsCancellationRequested ? "cancelled" : null;
                // The skip reason follows the stop. foreach_max_time records timed-out. break
                // records skipped with foreach_break. Any other stop, or no stop, records skipped
                // with foreach_remaining_skipped. All three get effect status skipped.
                results[index] = SkipItem(items[index], runId, node, attemptStore, clock, nextId, fencingToken,
                    stopReason == "foreach_max_time" ? "foreach_max_time" : stopReason == "break" ? "foreach_break" : "foreach_remaining_skipped",
                    stopReason == "foreach_max_time" ? "timed-out" : "skipped");
            }
        }

        var foreachNodeId = StringProp(node, "id") ?? NodeKind;
        // Every slot is filled by now, so the null filter only narrows the type.
        var ordered = OrderResults(results.Where(item => item is not null)!);
        // This final checkpoint sets finished to true and also counts the skipped rows.
        PersistCheckpoint(attemptStore, runId, foreachNodeId, startedAt, results, items.Count, finished: true);
        return Join(config, ordered, stopReason, attemptStore, runId, foreachNodeId);
    }

    /// <summary>
    /// Runs one item under effect fencing and returns its row. The order is: reuse a finished
    /// attempt, skip on continueWhen, claim the effect, mark the attempt running, run executeItem
    /// if time remains, check the output type, complete the effect, write the final attempt, then
    /// apply breakWhen or until.
    /// </summary>
    private static async Task<ForeachItemResultRow> RunItemAsync(
        ForeachItemWork work,
        string runId,
        JsonElement node,
        JsonElement config,
        InMemoryForeachStore store,
        Func<ForeachItemWork, CancellationToken, Task<ForeachItemEvalResult>> executeItem,
        string? fencingToken,
        Func<long> now,
        Func<string> nextId,
        long startedAt,
        CancellationToken cancellationToken)
    {
        var foreachNodeId = StringProp(node, "id") ?? NodeKind;
        var key = ItemKey(runId, foreachNodeId, work.Index);
        // The earlier attempt for this item is found by foreach id and index among all of the
        // run's rows.
        var existing = store.ListByRun(runId).FirstOrDefault(row => StringProp(row, "foreachNodeId") == foreachNodeId && IntProp(row, "itemIndex") == work.Index);

        if (existing.ValueKind == JsonValueKind.Object)
        {
            var existingKey = StringProp(existing, "effectStatus");
            var existingState = StringProp(existing, "state");
            var existingOutcome = StringProp(existing, "outcome");
            // An attempt whose effect completed, or that reached a terminal state with success, is
            // returned as it is and flagged as reused, so executeItem is not called again.
            if (existingKey == "completed" || (existingState is not null && WorkflowVNext.TerminalRunStates.Contains(existingState) && existingOutcome == "success"))
            {
                return AttemptToRow(existing) with { Reused = true };
            }
        }

        using var context = BindingContext(work);
        // continueWhen is tested against the item and index only, before the claim, so a skipped
        // item never runs and its effect stays unclaimed.
        if (MatchedCondition(ObjectProp(config, "continueWhen"), work, context.RootElement))
        {
            return AttemptToRow(UpsertAttempt(store, existing.ValueKind == JsonValueKind.Object ? StringProp(existing, "id")! : nextId(), runId, node, work, now, fencingToken, key, StateForOutcome("skipped"), "skipped", "skipped", null, null, "continue"));
        }

        // Fence the body side effect inside the existing effect ledger so replay cannot re-run it.
        var claim = store.ClaimEffect(key, fencingToken);
        // Another attempt already completed this key, so its stored output and control are
        // returned, flagged as reused, without writing an attempt row.
        if (claim.Status == "already-completed")
        {
            return new ForeachItemResultRow(work.Id, work.BodyNodeId, work.Index, work.BatchIndex, "success", claim.Output, null, "completed", true, claim.Control ?? "proceed");
        }
        // A stale fencing token means the claim was refused. The item is recorded as denied with a
        // policy error, which counts as a failure and stops an abort loop.
        if (claim.Status == "stale-fencing")
        {
            return AttemptToRow(UpsertAttempt(store, existing.ValueKind == JsonValueKind.Object ? StringProp(existing, "id")! : nextId(), runId, node, work, now, fencingToken, key, "denied", "denied", "skipped", TypedError("denied", "stale_fencing_token"), null, "proceed"));
        }

        // A non-terminal earlier attempt is resumed under its id; a terminal or absent one gets a
        // fresh id.
        var attemptId = existing.ValueKind == JsonValueKind.Object && !WorkflowVNext.TerminalRunStates.Contains(StringProp(existing, "state") ?? "")
            ? StringProp(existing, "id")!
            : nextId();
        // The attempt is marked running with effect status claimed before the body runs, so the
        // store shows the claim while executeItem is in flight.
        UpsertAttempt(store, attemptId, runId, node, work, now, fencingToken, key, "running", null, "claimed", null, null);

        int? maxTimeMs = TryGetInt(config, "maxTimeMs", out var mt) ? mt : null;
        // The body runs only when the loop is not cancelled and the time budget since startedAt is
        // not used up; otherwise the attempt ends as timed-out at the bottom.
        if (!cancellationToken.IsCancellationRequested && (maxTimeMs is null || now() - startedAt < maxTimeMs))
        {
            ForeachItemEvalResult evaluated;
            try
            {
                evaluated = await executeItem(work, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                evaluated = new ForeachItemEvalResult("timed-out", null, TypedError("timeout", "foreach_max_time"), null);
            }
            catch (Exception ex)
            {
                evaluated = new ForeachItemEvalResult("failed", null, TypedError("execution", "foreach_item_failed", ex.Message), null);
            }

            // A missing or unrecognized control counts as proceed. A successful item that asks to
            // continue is recorded as skipped, which aggregation then leaves out.
            var control = evaluated.Control is not null && Controls.Contains(evaluated.Control) ? evaluated.Control : "proceed";
            var outcome = evaluated.Outcome;
            if (control == "continue" && outcome == "success") outcome = "skipped";

            var effectStatus = "claimed";
            var output = evaluated.Output;
            // NormalizeConfig always writes aggregation with a kind, so both reads find it.
            var itemType = config.TryGetProperty("aggregation", out var agg) ? StringProp(agg, "itemType") : null;
            var aggKind = config.TryGetProperty("aggregation", out var agg2) ? StringProp(agg2, "kind") : DefaultAggregation;
            var error = evaluated.Error;
            // Unless the kind is count, a success must match aggregation.itemType, or it becomes a
            // validation failure with no output. MatchesItemType rejects a null output and a
            // missing itemType, so with no itemType every non-count success fails here.
            if (outcome == "success" && aggKind != "count" && !MatchesItemType(output, itemType))
            {
                outcome = "failed";
                error = TypedError("validation", "invalid_foreach_item_type");
                output = null;
            }
            else if (outcome == "success")
            {
                // Completing stores the output under the key. When another writer completed first,
                // its output replaces this one, so every reader of the key sees the same value.
                var completed = store.CompleteEffect(key!, fencingToken, output, control);
                if (completed.Status == "already-completed")
                {
                    output = completed.Output;
                    effectStatus = "completed";
                }
                else if (completed.Status == "stale-fencing")
                {
                    // Losing the fence at completion records the item as denied, the same as a
                    // refusal at claim time.
                    return AttemptToRow(UpsertAttempt(store, attemptId, runId, node, work, now, fencingToken, key, "denied", "denied", "skipped", TypedError("denied", "stale_fencing_token"), null, "proceed"));
                }
                else
                {
                    effectStatus = "completed";
                }
            }
            // Outcomes other than success never complete the effect, so their effect status stays
            // claimed.
            var row = AttemptToRow(UpsertAttempt(store, attemptId, runId, node, work, now, fencingToken, key, StateForOutcome(outcome), outcome, effectStatus, error, output, control));
            // breakWhen and until see only the item and index bindings, not the output. A match
            // keeps the recorded row but returns it with control break, which stops the loop in
            // the worker.
            if (MatchedCondition(ObjectProp(config, "breakWhen"), work, context.RootElement) || MatchedCondition(ObjectProp(config, "until"), work, context.RootElement))
            {
                return row with { Control = "break" };
            }
            return row;
        }

        // Reached when time ran out or the loop was cancelled before the body started; control
        // defaults to proceed.
        return AttemptToRow(UpsertAttempt(store, attemptId, runId, node, work, now, fencingToken, key, "timed-out", "timed-out", "skipped", TypedError("timeout", "foreach_max_time")));
    }

    /// <summary>
    /// Records an item that never ran after a stop. An item whose effect already completed is
    /// returned as reused instead of being overwritten. Otherwise the existing attempt id is
    /// reused, or a new one taken. The row gets the given outcome, effect status skipped, and an
    /// error whose code is the reason, with category timeout for timed-out and cancelled otherwise.
    /// </summary>
    private static ForeachItemResultRow SkipItem(
        ForeachItemWork work,
        string runId,
        JsonElement node,
        InMemoryForeachStore store,
        Func<long> now,
        Func<string> nextId,
        string? fencingToken,
        string reason,
        string outcome)
    {
        var foreachNodeId = StringProp(node, "id") ?? NodeKind;
        var key = ItemKey(runId, foreachNodeId, work.Index);
        var existing = store.ListByRun(runId).FirstOrDefault(row => StringProp(row, "foreachNodeId") == foreachNodeId && IntProp(row, "itemIndex") == work.Index);
        if (existing.ValueKind == JsonValueKind.Object && StringProp(existing, "effectStatus") == "completed")
        {
            return AttemptToRow(existing) with { Reused = true };
        }
        var attemptId = existing.ValueKind == JsonValueKind.Object ? StringProp(existing, "id")! : nextId();
        return AttemptToRow(UpsertAttempt(store, attemptId, runId, node, work, now, fencingToken, key, StateForOutcome(outcome), outcome, "skipped", TypedError(outcome == "timed-out" ? "timeout" : "cancelled", reason)));
    }

    /// <summary>
    /// Writes the full node-attempt record for an item under the given id, hands it to store.Upsert
    /// and returns it. createdAt is carried over from the stored record with that id. finishedAt is
    /// set when the state is terminal or an outcome is given, so a running row has none.
    /// </summary>
    private static JsonElement UpsertAttempt(
        InMemoryForeachStore store,
        string id,
        string runId,
        JsonElement node,
        ForeachItemWork work,
        Func<long> now,
        string? fencingToken,
        string key,
        string state,
        string? outcome,
        string effectStatus,
        JsonElement? error,
        JsonElement? output = null,
        string? control = null)
    {
        var existing = store.Get(id);
        var createdAt = existing is { } row && TryGetInt64(row, "createdAt", out var ct) ? ct : now();
        long? finishedAt = WorkflowVNext.TerminalRunStates.Contains(state) || outcome is not null ? now() : null;

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("contract", "dramenex.workflow.vnext");
            writer.WriteNumber("contractVersion", 1);
            writer.WriteString("recordKind", "node-attempt");
            writer.WriteString("id", id);
            writer.WriteString("runId", runId);
            // nodeId names the body node, while foreachNodeId and parentNodeId both name the loop.
            writer.WriteString("nodeId", work.BodyNodeId);
            // attemptNumber is always 1, matching the key that ItemKey builds here.
            writer.WriteNumber("attemptNumber", 1);
            writer.WriteString("state", state);
            if (outcome is not null) writer.WriteString("outcome", outcome);
            writer.WriteNumber("createdAt", createdAt);
            if (finishedAt is { } finished) writer.WriteNumber("finishedAt", finished);
            writer.WriteString("foreachNodeId", StringProp(node, "id") ?? NodeKind);
            writer.WriteString("itemId", work.Id);
            writer.WriteString("parentNodeId", StringProp(node, "id") ?? NodeKind);
            writer.WriteString("idempotencyKey", key);
            if (fencingToken is not null) writer.WriteString("fencingToken", fencingToken);
            if (effectStatus is not null) writer.WriteString("effectStatus", effectStatus);
            writer.WriteNumber("itemIndex", work.Index);
            writer.WriteNumber("batchIndex", work.BatchIndex);
            writer.WriteString("itemBinding", work.ItemBinding);
            writer.WriteString("indexBinding", work.IndexBinding);
            // control is always present and defaults to proceed.
            writer.WriteString("control", control ?? "proceed");
            if (error is { } errValue)
            {
                writer.WritePropertyName("error");
                errValue.WriteTo(writer);
            }
            if (output is { } outValue)
            {
                writer.WritePropertyName("output");
                outValue.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        using var doc = JsonDocument.Parse(stream.ToArray());
        var attempt = doc.RootElement.Clone();
        store.Upsert(attempt);
        return attempt;
    }

    /// <summary>
    /// Stores a checkpoint listing every index whose row has finished: a completed effect, success,
    /// skipped, or a failure outcome. nextIndex is the highest such index plus one, capped at
    /// total. With parallel gaps it can pass unfinished items: finished {0, 2} of 4 gives nextIndex
    /// 3, while completedIndexes still shows that 1 is missing.
    /// </summary>
    private static void PersistCheckpoint(InMemoryForeachStore store, string runId, string foreachNodeId, long startedAt, ForeachItemResultRow?[] results, int total, bool finished = false)
    {
        var completed = new List<int>();
        for (var index = 0; index < results.Length; index++)
        {
            var row = results[index];
            if (row is null) continue;
            if (row.EffectStatus == "completed" || row.Outcome == "success" || row.Outcome == "skipped" || FailureOutcomes.Contains(row.Outcome ?? ""))
            {
                completed.Add(index);
            }
        }
        var nextIndex = completed.Count == 0 ? 0 : completed.Max() + 1;
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("foreachNodeId", foreachNodeId);
            writer.WriteNumber("startedAt", startedAt);
            writer.WriteNumber("nextIndex", Math.Min(nextIndex, total));
            writer.WriteBoolean("finished", finished);
            writer.WriteNumber("total", total);
            writer.WritePropertyName("completedIndexes");
            writer.WriteStartArray();
            foreach (var index in completed) writer.WriteNumberValue(index);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        using var doc = JsonDocument.Parse(stream.ToArray());
        store.PutCheckpoint(runId, foreachNodeId, doc.RootElement.Clone());
    }

    /// <summary>
    /// Folds the ordered rows into one step result: the aggregated output, an error, the rows, the
    /// latest checkpoint, and copies of this loop's attempt rows. Failures are rows whose outcome
    /// is in FailureOutcomes; skipped rows count as neither failures nor successes.
    /// </summary>
    private static ForeachExecutionResult Join(JsonElement config, IReadOnlyList<ForeachItemResultRow> ordered, string? stopReason, InMemoryForeachStore store, string runId, string foreachNodeId)
    {
        var aggregation = ObjectProp(config, "aggregation");
        var output = AggregateOutput(aggregation, ordered);
        var failures = ordered.Where(item => FailureOutcomes.Contains(item.Outcome ?? "")).ToArray();
        var successes = ordered.Where(item => item.Outcome == "success").ToArray();
        var itemErrorPolicy = StringProp(config, "itemErrorPolicy") ?? DefaultItemErrorPolicy;
        var checkpoint = store.GetCheckpoint(runId, foreachNodeId);
        var attempts = store.ListByRun(runId).Where(row => StringProp(row, "foreachNodeId") == foreachNodeId).Select(item => item.Clone()).ToArray();

        // A time stop returns timed-out with the flag set, even when items failed or none
        // succeeded.
        if (stopReason == "foreach_max_time")
        {
            return new ForeachExecutionResult(
                "timed-out",
                output,
                TypedError("timeout", "foreach_max_time"),
                ordered,
                checkpoint,
                attempts,
                true,
                stopReason);
        }

        // A caller cancellation is the step's outcome, whatever the item error policy.
        if (stopReason == "cancelled")
        {
            return new ForeachExecutionResult(
                "cancelled",
                output,
                TypedError("cancelled", "cancelled"),
                ordered,
                checkpoint,
                attempts,
                successes.Length > 0,
                stopReason);
        }

        // Precedence in Join: a time stop wins, then a cancellation, then the continue policy,
        // then any failure, then success. Under continue the step succeeds even with failed items,
        // and the flag before stopReason is true when any item failed.
        if (itemErrorPolicy == "continue")
        {
            return new ForeachExecutionResult(
                "success",
                output,
                failures.Length == 0 ? null : AggregateFailures(failures, StringProp(config, "failureAggregation") ?? "first"),
                ordered,
                checkpoint,
                attempts,
                failures.Length > 0,
                stopReason);
        }

        // Under abort or collect, any failure gives the step the outcome of the first failed row
        // in index order, such as timed-out or denied. stopReason becomes item_failed when nothing
        // else stopped the loop.
        if (failures.Length > 0)
        {
            return new ForeachExecutionResult(
                failures[0].Outcome ?? "failed",
                output,
                AggregateFailures(failures, StringProp(config, "failureAggregation") ?? "first"),
                ordered,
                checkpoint,
                attempts,
                successes.Length > 0,
                stopReason ?? "item_failed");
        }

        // No failures means success, including a run ended by break, whose stopReason stays break.
        return new ForeachExecutionResult("success", output, null, ordered, checkpoint, attempts, false, stopReason);
    }

    /// <summary>
    /// count gives the number of successes; first gives the earliest success's output, or null when
    /// there is none; concat flattens successful array outputs; collect writes one slot per row,
    /// null for any row that did not succeed, so positions match item indexes. For example, rows
    /// success "a", failed, success "c" collect to ["a",null,"c"], and outputs [1,2] and [3] concat
    /// to [1,2,3].
    /// </summary>
    private static JsonElement? AggregateOutput(JsonElement? aggregation, IReadOnlyList<ForeachItemResultRow> ordered)
    {
        var kind = aggregation.HasValue ? StringProp(aggregation.Value, "kind") : DefaultAggregation;
        if (kind == "count")
        {
            var count = ordered.Count(item => item.Outcome == "success");
            // Formatting and parsing the count gives a detached element of kind Number.
            return JsonDocument.Parse(count.ToString()).RootElement.Clone();
        }
        if (kind == "first")
        {
            var first = ordered.FirstOrDefault(item => item.Outcome == "success");
            return first?.Output is { } output ? output.Clone() : null;
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var item in ordered)
            {
                if (kind == "concat")
                {
                    if (item.Outcome == "success" && item.Output is { } output && output.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var element in output.EnumerateArray()) element.WriteTo(writer);
                    }
                    continue;
                }
                if (item.Outcome == "success" && item.Output is { } value)
                {
                    value.WriteTo(writer);
                }
                else
                {
                    writer.WriteNullValue();
                }
            }
            writer.WriteEndArray();
        }
        using var doc = JsonDocument.Parse(stream.ToArray());
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// With policy first, or a single failure, the first failed row's error is returned as it is,
    /// or a generic execution error when that row has none. With all and several failures, the
    /// first error's other fields are kept, code becomes foreach_items_failed, and details hold the
    /// count, the first code, and the failed indexes as a comma-separated string, so failures at 1
    /// and 4 give "1,4".
    /// </summary>
    private static JsonElement? AggregateFailures(IReadOnlyList<ForeachItemResultRow> failures, string aggregation)
    {
        if (failures.Count == 0) return null;
        var first = failures[0].Error ?? TypedError("execution", "foreach_item_failed");
        if (aggregation != "all" || failures.Count == 1) return first;

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var property in first.EnumerateObject())
            {
                if (property.Name is not ("code" or "details")) property.WriteTo(writer);
            }
            writer.WriteString("code", "foreach_items_failed");
            writer.WritePropertyName("details");
            writer.WriteStartObject();
            writer.WriteNumber("failedCount", failures.Count);
            writer.WriteString("firstCode", first.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String ? code.GetString() : "foreach_item_failed");
            writer.WriteString("itemIndexes", string.Join(",", failures.Select(item => item.Index)));
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        using var doc = JsonDocument.Parse(stream.ToArray());
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Builds a failed result before any item ran: no output, no checkpoint, the flag false, and
    /// every attempt row the store holds for the run, not only this loop's rows.
    /// </summary>
    private static ForeachExecutionResult FailClosed(string outcome, JsonElement error, IReadOnlyList<ForeachItemResultRow> results, InMemoryForeachStore store, string runId, string reason)
    {
        return new ForeachExecutionResult(
            outcome,
            null,
            error,
            results,
            null,
            store.ListByRun(runId),
            false,
            reason);
    }

    /// <summary>
    /// Maps a stored attempt record to a result row. A missing index or batch reads as 0, output
    /// and error are cloned when present, control defaults to proceed, and the ninth argument is
    /// true exactly when the effect completed.
    /// </summary>
    private static ForeachItemResultRow AttemptToRow(JsonElement row)
    {
        var itemId = StringProp(row, "itemId") ?? "";
        var nodeId = StringProp(row, "nodeId") ?? "";
        var index = IntProp(row, "itemIndex") ?? 0;
        var batch = IntProp(row, "batchIndex") ?? 0;
        var outcome = StringProp(row, "outcome");
        var output = row.TryGetProperty("output", out var out_) ? (JsonElement?)out_.Clone() : null;
        var error = row.TryGetProperty("error", out var err) ? (JsonElement?)err.Clone() : null;
        var effectStatus = StringProp(row, "effectStatus");
        return new ForeachItemResultRow(
            itemId,
            nodeId,
            index,
            batch,
            outcome,
            output,
            error,
            effectStatus,
            effectStatus == "completed",
            StringProp(row, "control") ?? "proceed");
    }

    /// <summary>
    /// A null or non-object condition never matches. Without a supplied context, a binding context
    /// is built here and disposed; a supplied context stays owned by the caller. The match itself
    /// comes from WorkflowVNextConditions.Evaluate.
    /// </summary>
    private static bool MatchedCondition(JsonElement? condition, ForeachItemWork work, JsonElement? context = null)
    {
        if (condition is not { ValueKind: JsonValueKind.Object } cond) return false;
        using var document = context is null ? BindingContext(work) : null;
        var values = context ?? document!.RootElement;
        return WorkflowVNextConditions.Evaluate(cond, values).Matched;
    }

    /// <summary>
    /// Builds the condition input: the item under its binding and the index under its binding, plus
    /// copies under item and index when custom names are used. Bindings row and i at index 3 give
    /// {"row":...,"i":3,"item":...,"index":3}. The caller owns the returned document and must
    /// dispose it.
    /// </summary>
    private static JsonDocument BindingContext(ForeachItemWork work)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WritePropertyName(work.ItemBinding);
            work.Item.WriteTo(writer);
            writer.WriteNumber(work.IndexBinding, work.Index);
            if (work.ItemBinding != DefaultItemBinding)
            {
                writer.WritePropertyName(DefaultItemBinding);
                work.Item.WriteTo(writer);
            }
            if (work.IndexBinding != DefaultIndexBinding) writer.WriteNumber(DefaultIndexBinding, work.Index);
            writer.WriteEndObject();
        }
        return JsonDocument.Parse(stream.ToArray());
    }

    /// <summary>
    /// Compares JSON value kinds only, so number accepts decimals too. A null value or a missing
    /// itemType never matches.
    /// </summary>
    private static bool MatchesItemType(JsonElement? value, string? itemType)
    {
        if (itemType is null || value is not { } element) return false;
        return itemType switch
        {
            "string" => element.ValueKind == JsonValueKind.String,
            "number" => element.ValueKind == JsonValueKind.Number,
            "boolean" => element.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "object" => element.ValueKind == JsonValueKind.Object,
            "array" => element.ValueKind == JsonValueKind.Array,
            _ => false,
        };
    }

    /// <summary>
    /// Depth-first search over an adjacency map built from node ids and edge sources; reaching a
    /// node that is still on the current path means a cycle. Edges without from or to are ignored,
    /// edges whose target is not a node still count, and a self-edge from a to a is a cycle.
    /// Recursion depth grows with the longest path.
    /// </summary>
    private static bool HasDirectedCycle(JsonElement nodes, JsonElement? edges)
    {
        var adj = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (nodes.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in nodes.EnumerateArray())
            {
                var id = StringProp(entry, "id");
                if (id is not null) adj[id] = new List<string>();
            }
        }
        if (edges is { ValueKind: JsonValueKind.Array } array)
        {
            foreach (var entry in array.EnumerateArray())
            {
                var from = StringProp(entry, "from");
                var to = StringProp(entry, "to");
                if (from is null || to is null) continue;
                if (!adj.TryGetValue(from, out var list))
                {
                    list = new List<string>();
                    adj[from] = list;
                }
                list.Add(to);
            }
        }
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        bool Visit(string id)
        {
            // Finished nodes are skipped, so each node is explored fully only once.
            if (visited.Contains(id)) return false;
            if (!visiting.Add(id)) return true; // back edge: cycle
            if (adj.TryGetValue(id, out var next))
            {
                foreach (var n in next) if (Visit(n)) return true;
            }
            visiting.Remove(id);
            visited.Add(id);
            return false;
        }
        foreach (var id in adj.Keys)
        {
            if (Visit(id)) return true;
        }
        return false;
    }

    /// <summary>
    /// Maps an outcome to an attempt state: success becomes succeeded, while suppressed and any
    /// unlisted outcome become failed.
    /// </summary>
    private static string StateForOutcome(string outcome) => outcome switch
    {
        "success" => "succeeded",
        "cancelled" => "cancelled",
        "skipped" => "skipped",
        "timed-out" => "timed-out",
        "denied" => "denied",
        "outcome-unknown" => "outcome-unknown",
        "suppressed" => "failed",
        _ => "failed",
    };

    /// <summary>
    /// Builds a detached error object. Only timeout and unavailable errors are retryable, and
    /// denied errors name policy as their source. The message is included only when it is non-blank
    /// and not flagged by LooksSecret, and is cut to 500 characters.
    /// </summary>
    private static JsonElement TypedError(string category, string code, string? message = null)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("category", category);
            writer.WriteString("code", code);
            writer.WriteBoolean("retryable", category is "timeout" or "unavailable");
            writer.WriteString("source", category == "denied" ? "policy" : "runtime");
            writer.WriteString("redaction", "none-required");
            if (!string.IsNullOrWhiteSpace(message) && !LooksSecret(message))
            {
                writer.WriteString("message", message.Length > 500 ? message[..500] : message);
            }
            writer.WriteEndObject();
        }
        using var doc = JsonDocument.Parse(stream.ToArray());
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// A case-insensitive substring test, so a message containing any of these words, even inside a
    /// longer word such as tokenizer, is left out of errors.
    /// </summary>
    private static bool LooksSecret(string value)
        => value.Contains("secret", StringComparison.OrdinalIgnoreCase)
           || value.Contains("token", StringComparison.OrdinalIgnoreCase)
           || value.Contains("password", StringComparison.OrdinalIgnoreCase)
           || value.Contains("authorization", StringComparison.OrdinalIgnoreCase)
           || value.Contains("cookie", StringComparison.OrdinalIgnoreCase)
           || value.Contains("credential", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each generator keeps its own counter, starting at 1, and Interlocked keeps ids distinct when
    /// parallel workers ask at the same moment.
    /// </summary>
    private static Func<string> SequentialIds(string prefix)
    {
        var n = 0;
        return () => prefix + Interlocked.Increment(ref n);
    }

    /// <summary>
    /// /graph/nodes/2/foreach becomes /graph/nodes/2; other paths pass through unchanged.
    /// </summary>
    private static string TrimForeach(string path) => path.EndsWith("/foreach", StringComparison.Ordinal) ? path[..^"/foreach".Length] : path;

    private static JsonElement? ObjectProp(JsonElement document, string name)
        => document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? value : null;

    /// <summary>
    /// Accepts only JSON numbers that fit an Int32: 5 passes, while 5.5, 3000000000 and the string
    /// "5" fail, each leaving value at 0.
    /// </summary>
    private static bool TryGetInt(JsonElement document, string name, out int value)
    {
        value = 0;
        return document.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out value);
    }

    private static bool TryGetInt64(JsonElement document, string name, out long value)
    {
        value = 0;
        return document.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out value);
    }

    /// <summary>
    /// Returns null for a missing or non-string property and for any non-object element, a default
    /// one included, so callers can pass elements they have not checked.
    /// </summary>
    private static string? StringProp(JsonElement document, string name)
        => document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Reads an Int32 from an object property. It gives null when the element is not an object, the
    /// property is missing, or the number does not fit.
    /// </summary>
    private static int? IntProp(JsonElement document, string name)
        => document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out var value) && value.TryGetInt32(out var text)
            ? text
            : null;

    /// <summary>
    /// Every diagnostic from this class has severity error.
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
}
