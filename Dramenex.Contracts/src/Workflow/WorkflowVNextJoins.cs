/*
 * Validates workflow join nodes and executes their merge of incoming branch results into one typed
 * output. NormalizeConfig turns a node's raw join object into a canonical config with defaults
 * filled in, and the expected output schema and Merge both read that config. Merge matches caller
 * inputs to declared branches, type-checks and orders them, fails when any blocking branch exists,
 * and otherwise dispatches to one merge strategy; failures come back as JoinExecutionResult values
 * carrying a typed error object. ValidateGraph and ValidateControl report problems as
 * WorkflowDiagnostic entries without stopping, so one pass can surface many errors. Only readonly
 * lookup sets are shared between calls.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextJoins
{
    /// <summary>
    /// Serves two roles: the node "kind" value that ValidateGraph looks for, and the property name
    /// under which the node holds its join control object.
    /// </summary>
    public const string NodeKind = "join";
    /// <summary>
    /// NormalizeConfig substitutes these defaults when a setting is absent or outside its allowed
    /// set, so a misspelled merge runs as "branch" at execution time even though ValidateControl
    /// reports it.
    /// </summary>
    public const string DefaultMerge = "branch";
    public const string DefaultPartialPolicy = "reject";
    public const string DefaultResultOrdering = "declaration";
    /// <summary>
    /// ValidateControl reports a join that declares more branches than this; Merge itself does not
    /// check the count.
    /// </summary>
    public const int MaxBranches = 64;

    /// <summary>
    /// Each kind has its own case in BuildOutput and its own row in ExpectedOutputSchemaFromConfig.
    /// </summary>
    public static readonly IReadOnlySet<string> MergeKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "branch", "key", "index", "union", "collect", "first", "reducer"
    };

    /// <summary>
    /// NormalizeStatus maps every incoming status onto one of these five, and the merge code
    /// compares rows only against them.
    /// </summary>
    public static readonly IReadOnlySet<string> BranchStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "success", "skipped", "failed", "timed-out", "missing"
    };

    public static readonly IReadOnlySet<string> PartialPolicies = new HashSet<string>(StringComparer.Ordinal)
    {
        "reject", "explicit"
    };

    /// <summary>
    /// Of these, concat is the only operator ImpliedReducerType does not cover, so it is the only
    /// one that needs an itemType to fix its result.
    /// </summary>
    public static readonly IReadOnlySet<string> ReducerOperators = new HashSet<string>(StringComparer.Ordinal)
    {
        "sum", "min", "max", "count", "concat", "product", "all", "any"
    };

    /// <summary>
    /// Used for join.itemType, branch schema valueType and output valueType; output checks also
    /// accept "schema" as a known name.
    /// </summary>
    public static readonly IReadOnlySet<string> ValueTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "string",
        "number",
        "boolean",
        "object",
        "array"
    };

    public static readonly IReadOnlySet<string> Cardinalities = new HashSet<string>(StringComparer.Ordinal)
    {
        "one", "many"
    };

    /// <summary>
    /// Rows with these statuses block the join whether or not the branch is required.
    /// </summary>
    private static readonly HashSet<string> FailureStatuses = new(StringComparer.Ordinal) { "failed", "timed-out" };
    /// <summary>
    /// A cancelled branch counts as skipped, so it blocks only when the branch is required.
    /// </summary>
    private static readonly HashSet<string> SkipAliases = new(StringComparer.Ordinal) { "skipped", "cancelled" };
    private static readonly HashSet<string> FailAliases = new(StringComparer.Ordinal) { "failed", "denied", "outcome-unknown", "suppressed" };

    public static bool IsNodeKind(string kind)
    {
        return string.Equals(kind, NodeKind, StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads only the node's join object; a non-object node or join yields a config made entirely
    /// of defaults with an empty branches array. Ordinal comparison means "Key" is not "key" and
    /// falls back to "branch".
    /// </summary>
    public static JsonElement NormalizeConfig(JsonElement node)
    {
        // Left as default when absent; every later read of raw is guarded by has.
        JsonElement raw = default;
        var has = node.ValueKind == JsonValueKind.Object
            && node.TryGetProperty(NodeKind, out raw)
            && raw.ValueKind == JsonValueKind.Object;
        string? merge = has ? StringProp(raw, "merge") : null;
        merge = merge is not null && MergeKinds.Contains(merge) ? merge : DefaultMerge;
        string? partialPolicy = has ? StringProp(raw, "partialPolicy") : null;
        partialPolicy = partialPolicy is not null && PartialPolicies.Contains(partialPolicy)
            ? partialPolicy
            : DefaultPartialPolicy;
        string? ordering = has ? StringProp(raw, "resultOrdering") : null;
        ordering = ordering is not null && WorkflowVNext.ResultOrderings.Contains(ordering)
            ? ordering
            : DefaultResultOrdering;
        string? aggregation = has ? StringProp(raw, "failureAggregation") : null;
        aggregation = aggregation is not null && WorkflowVNext.FailureAggregations.Contains(aggregation)
            ? aggregation
            : "first";
        string? itemType = has ? StringProp(raw, "itemType") : null;
        // An invalid itemType is dropped, not defaulted, so ExpectedOutputSchemaFromConfig later
        // falls back to "object" for merges that would use it.
        itemType = itemType is not null && ValueTypes.Contains(itemType) ? itemType : null;

        return JsonWrite(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("merge", merge);
            writer.WriteString("partialPolicy", partialPolicy);
            writer.WriteString("resultOrdering", ordering);
            writer.WriteString("failureAggregation", aggregation);
            if (itemType is not null)
            {
                writer.WriteString("itemType", itemType);
            }
            // Written only when non-blank, so a key merge without a usable key reaches MergeByKey
            // with null and fails with missing_join_key.
            if (has && !string.IsNullOrWhiteSpace(StringProp(raw, "key")))
            {
                writer.WriteString("key", StringProp(raw, "key"));
            }
            // The reducer object is copied as it stands; its operator is checked only in
            // ValidateReducer and, at run time, in MergeReducer.
            if (has && raw.TryGetProperty("reducer", out var reducer) && reducer.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("reducer");
                reducer.WriteTo(writer);
            }
            // Always emitted, even when empty, so Materialize can rely on an array being present.
            writer.WritePropertyName("branches");
            writer.WriteStartArray();
            if (has && raw.TryGetProperty("branches", out var declared) && declared.ValueKind == JsonValueKind.Array)
            {
                var index = 0;
                foreach (var branch in declared.EnumerateArray())
                {
                    // The running position is passed so a branch without its own integer index
                    // keeps its declaration position.
                    WriteNormalizedBranch(writer, branch, index++, itemType);
                }
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Runs the node through NormalizeConfig first, so missing or unknown settings are judged by
    /// their defaults.
    /// </summary>
    public static JoinOutputSchema ExpectedOutputSchema(JsonElement node)
    {
        return ExpectedOutputSchemaFromConfig(NormalizeConfig(node));
    }

    /// <summary>
    /// True only when the node declares an output object and both its declared types and the
    /// runtime result's types equal the schema derived from the config. A node with no output
    /// object never matches.
    /// </summary>
    public static bool VisualPortsMatchRuntime(JsonElement node, JoinExecutionResult result)
    {
        var expected = ExpectedOutputSchema(node);
        if (node.ValueKind != JsonValueKind.Object
            || !node.TryGetProperty("output", out var output)
            || output.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        return StringProp(output, "valueType") == expected.ValueType
               && StringProp(output, "cardinality") == expected.Cardinality
               && result.ValueType == expected.ValueType
               && result.Cardinality == expected.Cardinality;
    }

    /// <summary>
    /// Works in two passes over nodes: first collects every object node with a string id, then
    /// validates each node whose kind is join against that map. Non-object graphs or a missing
    /// nodes array produce no diagnostics.
    /// </summary>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        if (!graph.TryGetProperty("nodes", out var nodesArr) || nodesArr.ValueKind != JsonValueKind.Array)
        {
            return;
        }
        // A later node with the same id replaces an earlier one; nodes without a string id cannot
        // be named by a branch.
        var byId = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var node in nodesArr.EnumerateArray())
        {
            if (node.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var id = StringProp(node, "id");
            if (id is not null)
            {
                byId[id] = node;
            }
        }
        var index = 0;
        foreach (var node in nodesArr.EnumerateArray())
        {
            // The index advances before any skip, so the diagnostic path always matches the node's
            // position in the array.
            var nodePath = $"{path}/nodes/{index}";
            index++;
            if (node.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            if (StringProp(node, "kind") != NodeKind)
            {
                continue;
            }
            // The "/join" suffix points branch and control diagnostics inside the join object;
            // TrimJoin removes it for output diagnostics, which belong to the node.
            ValidateControl(node, nodePath + "/join", diagnostics, byId);
        }
    }

    /// <summary>
    /// Adds every problem it finds and returns early only when the join object is absent or not an
    /// object. Without byId, or with an empty one, branch nodeIds are not checked against known
    /// nodes.
    /// </summary>
    public static void ValidateControl(
        JsonElement node,
        string path,
        List<WorkflowDiagnostic> diagnostics,
        IReadOnlyDictionary<string, JsonElement>? byId = null)
    {
        // A missing or null join gets missing_join; any other non-object kind gets invalid_join.
        if (!node.TryGetProperty(NodeKind, out var join) || join.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "missing_join",
                "join nodes require a join control object.",
                "error",
                path));
            return;
        }
        if (join.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "invalid_join",
                "join must be an object.",
                "error",
                path));
            return;
        }

        var merge = StringProp(join, "merge");
        // Unlike NormalizeConfig, which defaults a missing merge to "branch", validation requires
        // it to be stated.
        if (string.IsNullOrWhiteSpace(merge))
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "missing_join_merge",
                "join.merge is required so branch combination stays typed.",
                "error",
                path + "/merge"));
        }
        else if (!MergeKinds.Contains(merge))
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "unknown_join_merge",
                "join.merge must be branch, key, index, union, collect, first, or reducer.",
                "error",
                path + "/merge"));
        }

        // These three settings are optional; each is reported only when present as a string
        // outside its allowed set.
        var partialPolicy = StringProp(join, "partialPolicy");
        if (partialPolicy is not null && !PartialPolicies.Contains(partialPolicy))
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "unknown_join_partial_policy",
                "partialPolicy must be reject or explicit.",
                "error",
                path + "/partialPolicy"));
        }

        var ordering = StringProp(join, "resultOrdering");
        if (ordering is not null && !WorkflowVNext.ResultOrderings.Contains(ordering))
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "unknown_result_ordering",
                "resultOrdering must be declaration or stable-id.",
                "error",
                path + "/resultOrdering"));
        }

        var aggregation = StringProp(join, "failureAggregation");
        if (aggregation is not null && !WorkflowVNext.FailureAggregations.Contains(aggregation))
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "unknown_failure_aggregation",
                "failureAggregation must be first or all.",
                "error",
                path + "/failureAggregation"));
        }

        if (merge == "key" && string.IsNullOrWhiteSpace(StringProp(join, "key")))
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "missing_join_key",
                "key merge requires join.key so records identity is explicit.",
                "error",
                path + "/key"));
        }

        // A reducer object is validated only for reducer merges; for any other merge, a non-null
        // reducer is itself an error.
        if (merge == "reducer")
        {
            ValidateReducer(ObjectProp(join, "reducer"), path + "/reducer", diagnostics, StringProp(join, "itemType"));
        }
        else if (join.TryGetProperty("reducer", out var strayReducer)
                 && strayReducer.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "invalid_join_reducer",
                "reducer is only valid when join.merge is reducer.",
                "error",
                path + "/reducer"));
        }

        var itemType = StringProp(join, "itemType");
        // Collect, union, first and index need an item type, as does a reducer whose operator does
        // not fix its own result type. Operators that do fix it, or a reducer naming its own
        // itemType, waive the requirement.
        if (NeedsItemType(merge, ObjectProp(join, "reducer")))
        {
            // For merge "collect" with no itemType and no reducer object, the first clause holds,
            // ImpliedReducerType(null) is false, and the merge is not reducer, so the error is
            // raised at path/itemType.
            if ((itemType is null || !ValueTypes.Contains(itemType))
                && !ImpliedReducerType(ObjectProp(join, "reducer") is { } r ? StringProp(r, "operator") : null)
                && !(merge == "reducer"
                     && ObjectProp(join, "reducer") is { } ri
                     && StringProp(ri, "itemType") is { } reducerItemType
                     && ValueTypes.Contains(reducerItemType)))
            {
                diagnostics.Add(new WorkflowDiagnostic(
                    "missing_join_item_type",
                    "join.itemType is required so published output stays typed.",
                    "error",
                    path + "/itemType"));
            }
        }
        else if (itemType is not null && !ValueTypes.Contains(itemType))
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "invalid_join_item_type",
                "itemType must be string, number, boolean, object, or array.",
                "error",
                path + "/itemType"));
        }

        // Key merges group object records, so a stated itemType other than "object" is reported
        // even when it is a valid value type.
        if (merge == "key" && itemType is not null && itemType != "object")
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "invalid_join_item_type",
                "key merge itemType must be object.",
                "error",
                path + "/itemType"));
        }

        // Per-branch checks run only when the count is between one and MaxBranches; outside that
        // range only the count error is reported.
        if (!join.TryGetProperty("branches", out var branches)
            || branches.ValueKind != JsonValueKind.Array
            || branches.GetArrayLength() < 1)
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "missing_join_branches",
                "join.branches must declare at least one incoming branch.",
                "error",
                path + "/branches"));
        }
        else if (branches.GetArrayLength() > MaxBranches)
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "invalid_join_branches",
                $"join.branches cannot exceed {MaxBranches}.",
                "error",
                path + "/branches"));
        }
        else
        {
            // One set spans all branches of this join, so a repeated branch id is reported at its
            // second occurrence.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var index = 0;
            foreach (var branch in branches.EnumerateArray())
            {
                ValidateBranch(
                    branch,
                    $"{path}/branches/{index}",
                    diagnostics,
                    byId,
                    StringProp(node, "id"),
                    seen,
                    merge,
                    itemType);
                index++;
            }
        }

        // A missing output object ends validation here, since there is nothing to compare.
        if (!node.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "missing_join_output",
                "join nodes require output.valueType and output.cardinality so visual ports match runtime types.",
                "error",
                TrimJoin(path) + "/output"));
            return;
        }
        // Output types are compared only for a known merge, against the schema NormalizeConfig
        // would yield for the same node. For example, merge "collect" with partialPolicy
        // "explicit" expects object/many, so a declared valueType "string" is reported.
        if (merge is not null && MergeKinds.Contains(merge))
        {
            var expected = ExpectedOutputSchemaFromConfig(NormalizeConfig(node));
            var cardinality = StringProp(output, "cardinality");
            var valueType = StringProp(output, "valueType");
            if (cardinality is not null && cardinality != expected.Cardinality)
            {
                diagnostics.Add(new WorkflowDiagnostic(
                    "invalid_join_output_type",
                    $"join output cardinality must be {expected.Cardinality} for merge '{merge}'.",
                    "error",
                    TrimJoin(path) + "/output/cardinality"));
            }
            if (valueType is not null && valueType != expected.ValueType)
            {
                diagnostics.Add(new WorkflowDiagnostic(
                    "invalid_join_output_type",
                    $"join output valueType must be {expected.ValueType} for merge '{merge}'.",
                    "error",
                    TrimJoin(path) + "/output/valueType"));
            }
            // Unknown names are reported separately from mismatches, so one bad cardinality can
            // yield both diagnostics.
            if (cardinality is not null && !Cardinalities.Contains(cardinality))
            {
                diagnostics.Add(new WorkflowDiagnostic("unknown_cardinality", "output.cardinality must be one or many.", "error", TrimJoin(path) + "/output/cardinality"));
            }
            if (valueType is not null && !ValueTypes.Contains(valueType) && valueType != "schema")
            {
                diagnostics.Add(new WorkflowDiagnostic("unknown_value_type", "output.valueType must be a join value type.", "error", TrimJoin(path) + "/output/valueType"));
            }
        }
    }

    /// <summary>
    /// Sorts by index then branch id by default; "stable-id" sorts by branch id first. Rows (b,0)
    /// and (a,1) come out b,a by default and a,b under stable-id.
    /// </summary>
    public static IReadOnlyList<JoinPartialValue> OrderBranches(IEnumerable<JoinPartialValue> results, string? ordering = null)
    {
        return (ordering == "stable-id")
            ? results.OrderBy(item => item.BranchId, StringComparer.Ordinal).ThenBy(item => item.Index).ToArray()
            : results.OrderBy(item => item.Index).ThenBy(item => item.BranchId, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Builds rows from the declared branches, then either fails on blocking rows, fails when a
    /// merge that needs a value has no successful branch, or builds the merged output. The returned
    /// result always carries the expected value type and cardinality, and a partial record for
    /// every row.
    /// </summary>
    public static JoinExecutionResult Merge(JsonElement node, IEnumerable<JoinBranchInput>? inputs = null)
    {
        var config = NormalizeConfig(node);
        // A null input list counts as empty, so every declared branch becomes missing and any
        // required branch blocks.
        var rows = Materialize(config, inputs ?? Array.Empty<JoinBranchInput>());
        var schema = ExpectedOutputSchemaFromConfig(config);
        // Rows are already ordered, so blocking[0] is the first blocking branch in result order,
        // and it decides the outcome and reason.
        var blocking = rows.Where(IsBlocking).ToArray();
        var partials = rows.Select(ToPartial).ToArray();
        if (blocking.Length > 0)
        {
            var first = blocking[0];
            return new JoinExecutionResult(
                OutcomeFor(first.Status),
                Output: null,
                Error: AggregateFailures(blocking, StringProp(config, "failureAggregation") ?? "first"),
                partials,
                Partial: true,
                Reason: ReasonFor(first),
                schema.ValueType,
                schema.Cardinality);
        }
        var merge = StringProp(config, "merge") ?? DefaultMerge;
        var reducerOp = config.TryGetProperty("reducer", out var reducerCfg) ? StringProp(reducerCfg, "operator") : null;
        // First and non-count reducers need at least one successful branch; if every branch is
        // optional and skipped, the join fails with missing_join_value rather than emitting
        // nothing.
        var emitsPreviousSuccess = merge == "first" || (merge == "reducer" && reducerOp != "count");
        if (emitsPreviousSuccess && rows.All(row => row.Status != "success"))
        {
            return FailClosed(rows, schema, "missing_join_value");
        }
        try
        {
            var value = BuildOutput(config, rows, schema);
            // Only skipped rows mark a successful join as partial; an optional branch that is
            // missing does not.
            var skipped = rows.Any(row => row.Status == "skipped");
            return new JoinExecutionResult(
                "success",
                value,
                Error: null,
                partials,
                Partial: skipped,
                Reason: skipped ? "optional_branch_skipped" : null,
                schema.ValueType,
                schema.Cardinality);
        }
        catch (JoinMergeException ex)
        {
            // Only JoinMergeException is turned into a failed result with its code; any other
            // exception leaves Merge.
            return FailClosed(rows, schema, ex.Code);
        }
    }

    /// <summary>
    /// Produces one row per declared branch, in the configured order; inputs whose branch id is not
    /// declared are ignored.
    /// </summary>
    private static List<JoinRow> Materialize(JsonElement config, IEnumerable<JoinBranchInput> inputs)
    {
        // A later input with the same branch id replaces an earlier one; blank ids are dropped, so
        // a branch declared without an id always ends up missing.
        var byId = new Dictionary<string, JoinBranchInput>(StringComparer.Ordinal);
        foreach (var item in inputs)
        {
            if (!string.IsNullOrWhiteSpace(item.BranchId))
            {
                byId[item.BranchId] = item;
            }
        }
        var rows = new List<JoinRow>();
        if (!config.TryGetProperty("branches", out var branches) || branches.ValueKind != JsonValueKind.Array)
        {
            return rows;
        }
        var merge = StringProp(config, "merge") ?? DefaultMerge;
        var joinItemType = StringProp(config, "itemType");
        var index = 0;
        foreach (var branch in branches.EnumerateArray())
        {
            var branchId = StringProp(branch, "id") ?? string.Empty;
            byId.TryGetValue(branchId, out var input);
            var status = input is null ? "missing" : NormalizeStatus(input.Status);
            // Cloned so the rows do not depend on the caller's JSON documents staying alive.
            JsonElement? value = input?.Value?.Clone();
            JsonElement? error = input?.Error?.Clone();
            // A branch's own schema valueType wins over the join itemType; a schema object without
            // valueType turns type checking off for that branch.
            var schemaType = branch.TryGetProperty("schema", out var schema) && schema.ValueKind == JsonValueKind.Object
                ? StringProp(schema, "valueType")
                : joinItemType;
            // A successful row whose value does not fit the item type becomes a failed row with a
            // validation error and no value, which then blocks the join. With itemType "number"
            // under union, [1,"x"] fails while [1,2] or 3 pass. Count reducers skip this check
            // since they ignore values.
            if (status == "success" && schemaType is not null && !MatchesJoinItem(value, schemaType, merge))
            {
                var reducerOp = config.TryGetProperty("reducer", out var reducer) ? StringProp(reducer, "operator") : null;
                if (merge != "reducer" || reducerOp != "count")
                {
                    status = "failed";
                    error = TypedError("validation", "invalid_join_item_type");
                    value = null;
                }
            }
            // MatchesJoinItem passes every branch-merge value, so this second check applies the
            // exact type there. A success with no value also fails here, since MatchesItemType
            // treats a null value as a mismatch.
            if (status == "success" && merge == DefaultMerge && schemaType is not null && !MatchesItemType(value, schemaType))
            {
                status = "failed";
                error = TypedError("validation", "invalid_join_item_type");
                value = null;
            }
            // Branches are required unless "required" is literally false.
            var required = !branch.TryGetProperty("required", out var requiredEl) || requiredEl.ValueKind != JsonValueKind.False;
            // A declared integer index overrides position; NormalizeConfig has already written one
            // for every branch.
            var rowIndex = TryGetInt(branch, "index", out var idx)
                ? idx
                : index;
            rows.Add(new JoinRow(
                BranchId: branchId,
                NodeId: StringProp(branch, "nodeId") ?? input?.NodeId,
                Index: rowIndex,
                Required: required,
                Status: status,
                Value: value,
                Error: error,
                SchemaType: schemaType));
            index++;
        }
        var ordering = StringProp(config, "resultOrdering") ?? DefaultResultOrdering;
        return ordering == "stable-id"
            ? rows.OrderBy(item => item.BranchId, StringComparer.Ordinal).ThenBy(item => item.Index).ToList()
            : rows.OrderBy(item => item.Index).ThenBy(item => item.BranchId, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// With a normalized config, each of the seven merge kinds reaches its own case. Strategies may
    /// throw JoinMergeException, which Merge turns into a failed result.
    /// </summary>
    private static JsonElement? BuildOutput(JsonElement config, List<JoinRow> rows, JoinOutputSchema schema)
    {
        var merge = StringProp(config, "merge") ?? DefaultMerge;
        var explicitPartials = StringProp(config, "partialPolicy") == "explicit";
        switch (merge)
        {
            case DefaultMerge:
                return MergeByBranch(rows, explicitPartials);
            case "collect":
                return MergeCollect(rows, explicitPartials);
            case "union":
                return MergeUnion(rows, explicitPartials);
            case "first":
                return MergeFirst(rows);
            case "index":
                return MergeByIndex(rows);
            case "key":
                return MergeByKey(rows, StringProp(config, "key"));
            case "reducer":
                return MergeReducer(rows, ObjectProp(config, "reducer"), schema);
            default:
                return null;
        }
    }

    /// <summary>
    /// Writes an object keyed by branch id. With explicit partials every row is written as a
    /// partial record; otherwise only successful rows with a value appear, so an optional skipped
    /// branch is simply absent.
    /// </summary>
    private static JsonElement MergeByBranch(List<JoinRow> rows, bool explicitPartials)
    {
        return JsonWrite(writer =>
        {
            writer.WriteStartObject();
            foreach (var row in rows)
            {
                if (explicitPartials)
                {
                    writer.WritePropertyName(row.BranchId);
                    WritePartial(writer, ToPartial(row));
                }
                else if (row.Status == "success" && row.Value is { } value)
                {
                    writer.WritePropertyName(row.BranchId);
                    value.WriteTo(writer);
                }
            }
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Writes one array element per row in row order, following the same explicit-partials rule as
    /// MergeByBranch; array values are kept whole, not flattened.
    /// </summary>
    private static JsonElement MergeCollect(List<JoinRow> rows, bool explicitPartials)
    {
        return JsonWrite(writer =>
        {
            writer.WriteStartArray();
            foreach (var row in rows)
            {
                if (explicitPartials)
                {
                    WritePartial(writer, ToPartial(row));
                }
                else if (row.Status == "success" && row.Value is { } value)
                {
                    value.WriteTo(writer);
                }
            }
            writer.WriteEndArray();
        });
    }

    /// <summary>
    /// Flattens array values one level and keeps the first occurrence of each item by canonical
    /// form. Values [1,2] and [2,3] give [1,2,3]; objects differing only in property order count as
    /// one item. With explicit partials it behaves like MergeCollect.
    /// </summary>
    private static JsonElement MergeUnion(List<JoinRow> rows, bool explicitPartials)
    {
        if (explicitPartials)
        {
            return MergeCollect(rows, explicitPartials: true);
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return JsonWrite(writer =>
        {
            writer.WriteStartArray();
            foreach (var row in rows)
            {
                if (row.Status != "success" || row.Value is not { } value)
                {
                    continue;
                }
                if (value.ValueKind != JsonValueKind.Array)
                {
                    WriteUnique(writer, value, seen);
                    continue;
                }
                foreach (var item in value.EnumerateArray())
                {
                    WriteUnique(writer, item, seen);
                }
            }
            writer.WriteEndArray();
        });
    }

    /// <summary>
    /// Returns the value of the first successful row in row order; a successful row without a value
    /// yields a null output.
    /// </summary>
    private static JsonElement? MergeFirst(List<JoinRow> rows)
    {
        var first = rows.FirstOrDefault(row => row.Status == "success");
        return first?.Value?.Clone();
    }

    /// <summary>
    /// Zips branch values by position: an array contributes its items, a single value counts as a
    /// one-item sequence, and a non-successful row contributes nothing. Branch A with [1,2] and
    /// branch B with "x" give [{A:1,B:"x"},{A:2,B:partial}].
    /// </summary>
    private static JsonElement MergeByIndex(List<JoinRow> rows)
    {
        var sequences = rows.Select(row =>
            {
                if (row.Status != "success" || row.Value is not { } value)
                {
                    return Array.Empty<JsonElement>();
                }
                return value.ValueKind == JsonValueKind.Array
                    ? value.EnumerateArray().Select(item => item.Clone()).ToArray()
                    : [value.Clone()];
            })
            .ToArray();
        // The longest sequence sets the number of output objects; no rows gives an empty array.
        var maxLen = sequences.Length == 0 ? 0 : sequences.Max(list => list.Length);
        return JsonWrite(writer =>
        {
            writer.WriteStartArray();
            for (var index = 0; index < maxLen; index++)
            {
                writer.WriteStartObject();
                for (var branchIndex = 0; branchIndex < rows.Count; branchIndex++)
                {
                    var row = rows[branchIndex];
                    writer.WritePropertyName(row.BranchId);
                    var sequence = sequences[branchIndex];
                    if (row.Status == "success" && index < sequence.Length)
                    {
                        sequence[index].WriteTo(writer);
                    }
                    else
                    {
                        // A successful branch that ran out of items is reported as missing with a
                        // join_index_missing error; other rows keep their own status and error.
                        WritePartial(
                            writer,
                            ToPartial(row with
                            {
                                Status = row.Status == "success" ? "missing" : row.Status,
                                Value = null,
                                Error = row.Status == "success" ? TypedError("validation", "join_index_missing") : row.Error
                            }));
                    }
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        });
    }

    /// <summary>
    /// Groups object records from every successful branch by the canonical form of their key
    /// property, keeping groups in first-seen order. Each group is written as key plus a values
    /// object mapping branch id to that branch's record.
    /// </summary>
    private static JsonElement MergeByKey(List<JoinRow> rows, string? keyName)
    {
        if (string.IsNullOrWhiteSpace(keyName))
        {
            throw new JoinMergeException("missing_join_key");
        }
        var groups = new Dictionary<string, (JsonElement Key, Dictionary<string, JsonElement> Values)>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var row in rows)
        {
            if (row.Status != "success" || row.Value is not { } value)
            {
                continue;
            }
            // An array value supplies each of its items as a record and an object supplies itself;
            // other kinds fail with invalid_join_schema.
            var records = RecordsFrom(value);
            var seenInBranch = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in records)
            {
                // Every record must be an object that has the key property, or the whole merge
                // fails.
                if (record.ValueKind != JsonValueKind.Object || !record.TryGetProperty(keyName, out var keyValue))
                {
                    throw new JoinMergeException("join_missing_key_value");
                }
                // Keys compare by canonical JSON, so 1 and "1" form separate groups while objects
                // differing only in property order form one.
                var identity = Canonical(keyValue);
                // Within one branch a key may appear once; across branches repeats are the point
                // of the merge.
                if (!seenInBranch.Add(identity))
                {
                    throw new JoinMergeException("join_key_conflict");
                }
                if (!groups.TryGetValue(identity, out var group))
                {
                    group = (keyValue.Clone(), new Dictionary<string, JsonElement>(StringComparer.Ordinal));
                    groups[identity] = group;
                    order.Add(identity);
                }
                group.Values[row.BranchId] = record.Clone();
            }
        }
        return JsonWrite(writer =>
        {
            writer.WriteStartArray();
            foreach (var identity in order)
            {
                var group = groups[identity];
                writer.WriteStartObject();
                writer.WritePropertyName("key");
                group.Key.WriteTo(writer);
                writer.WritePropertyName("values");
                writer.WriteStartObject();
                foreach (var pair in group.Values)
                {
                    writer.WritePropertyName(pair.Key);
                    pair.Value.WriteTo(writer);
                }
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        });
    }

    /// <summary>
    /// Reduces successful rows to one value. A missing reducer object counts as count; a reducer
    /// without an operator reaches the numeric switch and fails with unknown_join_reducer.
    /// </summary>
    private static JsonElement MergeReducer(List<JoinRow> rows, JsonElement? reducer, JoinOutputSchema schema)
    {
        var op = reducer is { } r ? StringProp(r, "operator") : "count";
        var successes = rows.Where(row => row.Status == "success").ToArray();
        // Count is handled before the empty check, so zero successful branches give 0 rather than
        // an error.
        if (op == "count")
        {
            return JsonNumber(successes.Length);
        }
        if (successes.Length == 0)
        {
            throw new JoinMergeException("missing_join_value");
        }
        if (op == "all")
        {
            // A value counts as true only if it is JSON true; [true, 1] gives false for all and
            // true for any.
            return JsonBool(successes.All(row => row.Value is { } value && value.ValueKind == JsonValueKind.True));
        }
        if (op == "any")
        {
            return JsonBool(successes.Any(row => row.Value is { } value && value.ValueKind == JsonValueKind.True));
        }
        if (op == "concat")
        {
            // The schema decides the concat mode: in array mode every successful value must be an
            // array, and items are appended in row order.
            if (schema.ValueType == "array")
            {
                return JsonWrite(writer =>
                {
                    writer.WriteStartArray();
                    foreach (var row in successes)
                    {
                        if (row.Value is not { ValueKind: JsonValueKind.Array } array)
                        {
                            throw new JoinMergeException("invalid_join_item_type");
                        }
                        foreach (var item in array.EnumerateArray())
                        {
                            item.WriteTo(writer);
                        }
                    }
                    writer.WriteEndArray();
                });
            }
            else
            {
                // String concat appends string values as their text and other values using the
                // element's own string form; a row without a value adds nothing.
                return JsonString(string.Concat(successes.Select(row => row.Value is { } v && v.ValueKind == JsonValueKind.String ? v.GetString() : row.Value?.ToString() ?? "")));
            }
        }
        // Numeric operators need every successful value to be a number that reads as a double.
        var numbers = successes.Select(row =>
        {
            if (row.Value is not { ValueKind: JsonValueKind.Number } value || !value.TryGetDouble(out var number))
            {
                throw new JoinMergeException("invalid_join_item_type");
            }
            return number;
        }).ToArray();
        // Values 2 and 3.5 give sum 5.5, product 7, min 2 and max 3.5; product starts from 1.
        var result = op switch
        {
            "sum" => numbers.Sum(),
            "product" => numbers.Aggregate(1d, (product, value) => product * value),
            "min" => numbers.Min(),
            "max" => numbers.Max(),
            _ => throw new JoinMergeException("unknown_join_reducer")
        };
        return JsonNumber(result);
    }

    /// <summary>
    /// Records are cloned so group values stay valid after the source element is gone.
    /// </summary>
    private static IEnumerable<JsonElement> RecordsFrom(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            return value.EnumerateArray().Select(item => item.Clone());
        }
        if (value.ValueKind == JsonValueKind.Object)
        {
            return [value.Clone()];
        }
        throw new JoinMergeException("invalid_join_schema");
    }

    /// <summary>
    /// Reports shape problems with one declared branch. seen collects ids across this join's
    /// branches and is filled here.
    /// </summary>
    private static void ValidateBranch(
        JsonElement branch,
        string path,
        List<WorkflowDiagnostic> diagnostics,
        IReadOnlyDictionary<string, JsonElement>? byId,
        string? joinId,
        HashSet<string> seen,
        string? merge,
        string? itemType)
    {
        if (branch.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(new WorkflowDiagnostic("invalid_join_branch", "Each join branch must be an object.", "error", path));
            return;
        }
        var id = StringProp(branch, "id");
        if (string.IsNullOrWhiteSpace(id))
        {
            diagnostics.Add(new WorkflowDiagnostic("missing_join_branch_id", "Each join branch requires id.", "error", path + "/id"));
        }
        else if (!seen.Add(id))
        {
            diagnostics.Add(new WorkflowDiagnostic("duplicate_join_branch", "Duplicate join branch id '" + id + "'.", "error", path + "/id"));
        }
        // nodeId checks stop at the first failure: blank, then self-reference, then, when a
        // non-empty node map exists, an unknown id.
        var nodeId = StringProp(branch, "nodeId");
        if (string.IsNullOrWhiteSpace(nodeId))
        {
            diagnostics.Add(new WorkflowDiagnostic("missing_join_branch_node", "Each join branch requires nodeId.", "error", path + "/nodeId"));
        }
        else if (string.Equals(nodeId, joinId, StringComparison.Ordinal))
        {
            diagnostics.Add(new WorkflowDiagnostic("join_self_branch", "A join node cannot list itself as an incoming branch.", "error", path + "/nodeId"));
        }
        else if (byId is { Count: > 0 } && !byId.ContainsKey(nodeId))
        {
            diagnostics.Add(new WorkflowDiagnostic("unknown_join_branch", "join branch nodeId '" + nodeId + "' does not match a node id.", "error", path + "/nodeId"));
        }
        if (branch.TryGetProperty("required", out var requiredEl)
            && requiredEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            diagnostics.Add(new WorkflowDiagnostic("invalid_join_branch_required", "branch.required must be a boolean.", "error", path + "/required"));
        }
        // An index that is present must be an integer that fits in int and is not negative; 1.5 or
        // -1 is reported.
        if (branch.TryGetProperty("index", out _))
        {
            if (!TryGetInt(branch, "index", out var idx) || idx < 0)
            {
                diagnostics.Add(new WorkflowDiagnostic("invalid_join_branch_index", "branch.index must be a non-negative integer.", "error", path + "/index"));
            }
        }
        if (branch.TryGetProperty("schema", out var schema) && schema.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
        {
            // A non-object schema ends the branch checks, since its fields cannot be read.
            if (schema.ValueKind != JsonValueKind.Object)
            {
                diagnostics.Add(new WorkflowDiagnostic("invalid_join_branch_schema", "branch.schema must be an object.", "error", path + "/schema"));
                return;
            }
            var valueType = StringProp(schema, "valueType");
            var cardinality = StringProp(schema, "cardinality");
            if (valueType is not null && !ValueTypes.Contains(valueType))
            {
                diagnostics.Add(new WorkflowDiagnostic("invalid_join_branch_schema", "branch.schema.valueType must be a join value type.", "error", path + "/schema/valueType"));
            }
            if (cardinality is not null && !Cardinalities.Contains(cardinality))
            {
                diagnostics.Add(new WorkflowDiagnostic("invalid_join_branch_schema", "branch.schema.cardinality must be one or many.", "error", path + "/schema/cardinality"));
            }
            // Branch merges keep each branch under its own key, so only they may use a different
            // type per branch.
            if (itemType is not null && valueType is not null && valueType != itemType && merge != DefaultMerge)
            {
                diagnostics.Add(new WorkflowDiagnostic("invalid_join_branch_schema", "branch.schema.valueType must match join.itemType.", "error", path + "/schema/valueType"));
            }
            // Key merge branches may also be arrays, since RecordsFrom accepts an array of
            // objects.
            if (merge == "key" && valueType is not null && valueType is not ("object" or "array"))
            {
                diagnostics.Add(new WorkflowDiagnostic("invalid_join_branch_schema", "key merge branches must be object or array of objects.", "error", path + "/schema/valueType"));
            }
            if (merge == "first" && cardinality == "many")
            {
                diagnostics.Add(new WorkflowDiagnostic("invalid_join_branch_schema", "first merge branch cardinality must be one.", "error", path + "/schema/cardinality"));
            }
        }
    }

    /// <summary>
    /// Checks that a reducer merge has a reducer object with a known operator, then checks the
    /// operator against the effective item type. Stops after the first two failures, since the
    /// later checks need a known operator.
    /// </summary>
    private static void ValidateReducer(
        JsonElement? reducer,
        string path,
        List<WorkflowDiagnostic> diagnostics,
        string? joinItemType)
    {
        if (reducer is not { ValueKind: JsonValueKind.Object } r)
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "missing_join_reducer",
                "reducer merge requires a reducer object with operator.",
                "error",
                path));
            return;
        }
        var op = StringProp(r, "operator");
        if (op is null || !ReducerOperators.Contains(op))
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "unknown_join_reducer",
                "reducer.operator must be sum, min, max, count, concat, product, all, or any.",
                "error",
                path + "/operator"));
            return;
        }
        // The reducer's own itemType wins over the join's, matching the waiver in ValidateControl.
        var reducerItemType = StringProp(r, "itemType") ?? joinItemType;
        if (!ImpliedReducerType(op))
        {
            if (reducerItemType is null || !ValueTypes.Contains(reducerItemType))
            {
                diagnostics.Add(new WorkflowDiagnostic(
                    "missing_join_item_type",
                    "reducer.itemType is required for this operator.",
                    "error",
                    path + "/itemType"));
            }
        }
        // For example, concat with itemType "number" is reported, while "string" or "array" pass.
        if (op == "concat" && reducerItemType is not null
            && reducerItemType is not ("string" or "array"))
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "invalid_join_reducer",
                "concat reducer requires itemType string or array.",
                "error",
                path + "/itemType"));
        }
        // The numeric operators are reported only when an itemType is stated and is not "number";
        // with none stated the number type is implied.
        if (op is "sum" or "min" or "max" or "product" && reducerItemType is not null && reducerItemType != "number")
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "invalid_join_reducer",
                op + " reducer requires itemType number.",
                "error",
                path + "/itemType"));
        }
    }

    /// <summary>
    /// Derives the output type from the normalized config: branch gives one object, key and index
    /// give many objects, union and collect give many items, first gives one item, and reducers
    /// give a number, boolean, string or array. A missing itemType falls back to "object".
    /// </summary>
    private static JoinOutputSchema ExpectedOutputSchemaFromConfig(JsonElement config)
    {
        var merge = StringProp(config, "merge") ?? DefaultMerge;
        var explicitPartials = StringProp(config, "partialPolicy") == "explicit";
        var itemType = StringProp(config, "itemType");
        if (merge == DefaultMerge)
        {
            return new JoinOutputSchema("object", "one");
        }
        if (merge is "key" or "index")
        {
            return new JoinOutputSchema("object", "many");
        }
        if (merge is "union" or "collect")
        {
            // With explicit partials every element is a partial record object, whatever the item
            // type.
            return explicitPartials
                ? new JoinOutputSchema("object", "many")
                : new JoinOutputSchema(itemType ?? "object", "many");
        }
        if (merge == "first")
        {
            return new JoinOutputSchema(itemType ?? "object", "one");
        }
        if (merge == "reducer")
        {
            var op = config.TryGetProperty("reducer", out var reducer) ? StringProp(reducer, "operator") : null;
            if (op == "count")
            {
                return new JoinOutputSchema("number", "one");
            }
            if (op is "all" or "any")
            {
                return new JoinOutputSchema("boolean", "one");
            }
            if (op == "concat")
            {
                // Concat output is "array" only for item type array; any other type, including
                // none, gives "string".
                var type = reducer.ValueKind == JsonValueKind.Object ? StringProp(reducer, "itemType") : null;
                type ??= itemType ?? "string";
                return new JoinOutputSchema(type == "array" ? "array" : "string", "one");
            }
            // Sum, min, max, product and any unknown operator all report a single number.
            return new JoinOutputSchema("number", "one");
        }
        return new JoinOutputSchema("object", "one");
    }

    /// <summary>
    /// True for merges that pass items through unchanged, and for reducers whose operator does not
    /// fix the result type; a reducer with no operator needs one.
    /// </summary>
    private static bool NeedsItemType(string? merge, JsonElement? reducer)
    {
        if (merge is "collect" or "union" or "first" or "index")
        {
            return true;
        }
        if (merge == "reducer")
        {
            var op = reducer is { } r ? StringProp(r, "operator") : null;
            return !ImpliedReducerType(op);
        }
        return false;
    }

    /// <summary>
    /// Concat and a missing operator are the only cases that return false here.
    /// </summary>
    private static bool ImpliedReducerType(string? op)
    {
        return op is "count" or "all" or "any" or "sum" or "min" or "max" or "product";
    }

    /// <summary>
    /// A failed or timed-out row always blocks; a missing or skipped row blocks only when the
    /// branch is required.
    /// </summary>
    private static bool IsBlocking(JoinRow row)
    {
        return FailureStatuses.Contains(row.Status)
               || (row.Required && row.Status is "missing" or "skipped");
    }

    /// <summary>
    /// Any status not listed, in practice "failed", maps to join_branch_failed.
    /// </summary>
    private static string? ReasonFor(JoinRow row)
    {
        return row.Status switch
        {
            "missing" => "missing_join_branch",
            "skipped" => "required_branch_skipped",
            "timed-out" => "join_branch_timed_out",
            _ => "join_branch_failed"
        };
    }

    /// <summary>
    /// Timed-out keeps its own outcome; every other blocking status reports as failed.
    /// </summary>
    private static string OutcomeFor(string status)
    {
        return status == "timed-out" ? "timed-out" : "failed";
    }

    /// <summary>
    /// Blank statuses count as missing, cancelled counts as skipped, and any unknown or differently
    /// cased value such as "Success" counts as failed.
    /// </summary>
    private static string NormalizeStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return "missing";
        }
        if (status is "success" or "timed-out" or "missing")
        {
            return status;
        }
        if (SkipAliases.Contains(status))
        {
            return "skipped";
        }
        if (FailAliases.Contains(status))
        {
            return "failed";
        }
        return "failed";
    }

    /// <summary>
    /// Returns the first blocking row's error, or for aggregation "all" with several rows a summary
    /// error. A row without an error, such as a required branch that never reported, gets an
    /// execution error built from its reason.
    /// </summary>
    private static JsonElement? AggregateFailures(IReadOnlyList<JoinRow> failures, string aggregation)
    {
        if (failures.Count == 0)
        {
            return null;
        }
        var first = failures[0].Error ?? TypedError("execution", ReasonFor(failures[0])!.Replace('-', '_'));
        if (aggregation != "all" || failures.Count == 1)
        {
            return first;
        }
        // For failing branches a and b the summary has failedCount 2 and branchIds "a,b", and
        // takes category, source and firstCode from the first error when that error has them as
        // strings.
        return JsonWrite(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("category", first.TryGetProperty("category", out var cat) && cat.ValueKind == JsonValueKind.String
                ? cat.GetString()!
                : "execution");
            writer.WriteString("code", "join_branches_failed");
            writer.WriteBoolean("retryable", false);
            writer.WriteString("source", first.TryGetProperty("source", out var src) && src.ValueKind == JsonValueKind.String
                ? src.GetString()!
                : "runtime");
            writer.WriteString("redaction", "none-required");
            writer.WritePropertyName("details");
            writer.WriteStartObject();
            writer.WriteNumber("failedCount", failures.Count);
            writer.WriteString("firstCode", first.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String
                ? code.GetString()!
                : "join_branch_failed");
            writer.WriteString("branchIds", string.Join(",", failures.Select(item => item.BranchId)));
            writer.WriteEndObject();
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Turns a reason code into a failed result with a validation error and no output, keeping
    /// every row's partial record.
    /// </summary>
    private static JoinExecutionResult FailClosed(List<JoinRow> rows, JoinOutputSchema schema, string reason)
    {
        return new JoinExecutionResult(
            "failed",
            Output: null,
            TypedError("validation", reason),
            rows.Select(ToPartial).ToArray(),
            Partial: true,
            Reason: reason,
            schema.ValueType,
            schema.Cardinality);
    }

    /// <summary>A branch as the join reports it: present when it delivered a value.</summary>
    private static JoinPartialValue ToPartial(JoinRow row) =>
        new(row.BranchId, row.Index, row.Value.HasValue, row.Status, row.Value, row.Error, row.NodeId);

    /// <summary>
    /// One declared branch after matching, status normalization and type checking; Value is null
    /// for any row that did not succeed.
    /// </summary>
    private sealed record JoinRow(
        string BranchId,
        string? NodeId,
        int Index,
        bool Required,
        string Status,
        JsonElement? Value,
        JsonElement? Error,
        string? SchemaType);

    /// <summary>
    /// Carries a reason code out of a merge strategy to Merge, which reports it as the failure
    /// reason.
    /// </summary>
    private sealed class JoinMergeException : Exception
    {
        public JoinMergeException(string code)
            : base(code)
        {
            Code = code;
        }

        public string Code { get; }
    }

    /// <summary>
    /// Non-object branches become an entry with empty id and nodeId and required true. A schema
    /// object is written when a value type is known or the branch had a schema object, so the join
    /// itemType is copied into branches that declare no schema.
    /// </summary>
    private static void WriteNormalizedBranch(Utf8JsonWriter writer, JsonElement branch, int index, string? itemType)
    {
        writer.WriteStartObject();
        writer.WriteString("id", branch.ValueKind == JsonValueKind.Object ? (StringProp(branch, "id") ?? string.Empty) : string.Empty);
        writer.WriteString("nodeId", branch.ValueKind == JsonValueKind.Object ? (StringProp(branch, "nodeId") ?? string.Empty) : string.Empty);
        var rowIndex = branch.ValueKind == JsonValueKind.Object && TryGetInt(branch, "index", out var declared)
            ? declared
            : index;
        writer.WriteNumber("index", rowIndex);
        writer.WriteBoolean(
            "required",
            branch.ValueKind != JsonValueKind.Object
            || !branch.TryGetProperty("required", out var reqEl)
            || reqEl.ValueKind != JsonValueKind.False);
        var schemaType = branch.ValueKind == JsonValueKind.Object
            && branch.TryGetProperty("schema", out var schema)
            && schema.ValueKind == JsonValueKind.Object
            ? StringProp(schema, "valueType")
            : itemType;
        if (schemaType is not null || (branch.ValueKind == JsonValueKind.Object && branch.TryGetProperty("schema", out var schemaEl) && schemaEl.ValueKind == JsonValueKind.Object))
        {
            writer.WritePropertyName("schema");
            writer.WriteStartObject();
            if (schemaType is not null)
            {
                writer.WriteString("valueType", schemaType);
            }
            var cardinality = branch.ValueKind == JsonValueKind.Object
                && branch.TryGetProperty("schema", out var schemaForCardinality)
                && schemaForCardinality.ValueKind == JsonValueKind.Object
                ? StringProp(schemaForCardinality, "cardinality")
                : null;
            if (cardinality is not null)
            {
                writer.WriteString("cardinality", cardinality);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes the record used for explicit partials and missing index cells; nodeId, value and
    /// error are left out when null.
    /// </summary>
    private static void WritePartial(Utf8JsonWriter writer, JoinPartialValue row)
    {
        writer.WriteStartObject();
        writer.WriteString("branchId", row.BranchId);
        writer.WriteNumber("index", row.Index);
        writer.WriteBoolean("present", row.Present);
        writer.WriteString("status", row.Status);
        if (row.NodeId is not null)
        {
            writer.WriteString("nodeId", row.NodeId);
        }
        if (row.Value is { } value)
        {
            writer.WritePropertyName("value");
            value.WriteTo(writer);
        }
        if (row.Error is { } error)
        {
            writer.WritePropertyName("error");
            error.WriteTo(writer);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// The first item with a given canonical form is written; later equal items are dropped.
    /// </summary>
    private static void WriteUnique(Utf8JsonWriter writer, JsonElement item, HashSet<string> seen)
    {
        var key = Canonical(item);
        if (!seen.Add(key))
        {
            return;
        }
        item.WriteTo(writer);
    }

    /// <summary>
    /// Object properties are sorted by name at every level while array order is kept, so two
    /// elements compare equal when their text matches after that sort.
    /// </summary>
    private static string Canonical(JsonElement element)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            WriteCanonical(writer, element);
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var prop in el.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(prop.Name);
                    WriteCanonical(writer, prop.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in el.EnumerateArray())
                {
                    WriteCanonical(writer, item);
                }
                writer.WriteEndArray();
                break;
            default:
                el.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// A null value never matches a stated type, and an unlisted type name matches nothing.
    /// </summary>
    private static bool MatchesItemType(JsonElement? value, string itemType)
    {
        if (itemType is null || value is not { } el)
        {
            return itemType is null;
        }
        return itemType switch
        {
            "string" => el.ValueKind == JsonValueKind.String,
            "number" => el.ValueKind == JsonValueKind.Number,
            "boolean" => el.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "object" => el.ValueKind == JsonValueKind.Object,
            "array" => el.ValueKind == JsonValueKind.Array,
            _ => false
        };
    }

    /// <summary>
    /// Branch and key merges accept any value here, since the former is checked exactly in
    /// Materialize and the latter by record shape in MergeByKey. Union and index also accept an
    /// array whose items all match, including an empty array.
    /// </summary>
    private static bool MatchesJoinItem(JsonElement? value, string itemType, string merge)
    {
        if (itemType is null)
        {
            return true;
        }
        if (merge == DefaultMerge || merge == "key")
        {
            return true;
        }
        if (merge is "union" or "index")
        {
            if (MatchesItemType(value, itemType))
            {
                return true;
            }
            return value is { ValueKind: JsonValueKind.Array } arr
                && arr.EnumerateArray().All(item => MatchesItemType(item, itemType));
        }
        return MatchesItemType(value, itemType);
    }

    /// <summary>
    /// Retryable only for timeout and unavailable categories, and the source is "policy" only for
    /// the denied category.
    /// </summary>
    private static JsonElement TypedError(string category, string code)
    {
        return JsonWrite(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("category", category);
            writer.WriteString("code", code);
            writer.WriteBoolean("retryable", category is "timeout" or "unavailable");
            writer.WriteString("source", category == "denied" ? "policy" : "runtime");
            writer.WriteString("redaction", "none-required");
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Writes with the callback, parses the bytes, and returns a clone of the root so the element
    /// stays usable after the document is disposed.
    /// </summary>
    private static JsonElement JsonWrite(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            write(writer);
        }
        using var doc = JsonDocument.Parse(stream.ToArray());
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Integral values within int range are written as integers, so 5.0 becomes 5 while 5.5 stays
    /// fractional.
    /// </summary>
    private static JsonElement JsonNumber(double value)
    {
        if (double.IsInteger(value) && value is >= int.MinValue and <= int.MaxValue)
        {
            return JsonWrite(writer => writer.WriteNumberValue((int)value));
        }
        return JsonWrite(writer => writer.WriteNumberValue(value));
    }

    private static JsonElement JsonBool(bool value)
    {
        return JsonWrite(writer => writer.WriteBooleanValue(value));
    }

    private static JsonElement JsonString(string value)
    {
        return JsonWrite(writer => writer.WriteStringValue(value));
    }

    private static JsonElement? ObjectProp(JsonElement document, string name)
    {
        return document.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Object
            ? property
            : null;
    }

    /// <summary>
    /// Fails for a missing property, a non-number, a fraction or a value outside int range, leaving
    /// value at 0.
    /// </summary>
    private static bool TryGetInt(JsonElement document, string name, out int value)
    {
        value = 0;
        return document.TryGetProperty(name, out var property)
               && property.ValueKind == JsonValueKind.Number
               && property.TryGetInt32(out value);
    }

    /// <summary>
    /// Returns null for a non-object document, a missing property or a non-string value, so callers
    /// can treat all of these alike.
    /// </summary>
    private static string? StringProp(JsonElement document, string name)
    {
        return document.ValueKind == JsonValueKind.Object
               && document.TryGetProperty(name, out var property)
               && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    /// <summary>
    /// "graph/nodes/3/join" becomes "graph/nodes/3"; paths without the suffix are returned
    /// unchanged.
    /// </summary>
    private static string TrimJoin(string path)
    {
        return path.EndsWith("/join", StringComparison.Ordinal)
            ? path[..^"/join".Length]
            : path;
    }

    private static WorkflowDiagnostic Error(string code, string message, string path)
    {
        return new WorkflowDiagnostic(code, message, "error", path);
    }
}
