/*
 * Tests a saved workflow draft against sample inputs in a single pass. Evaluate runs its checks
 * first: graph and node budgets, trigger and profile, sensitive input schemas, and the shape and
 * size of the inputs. Only when none of these fail does it evaluate the inputs through
 * WorkflowVNextInputs.EvaluateRun and ask WorkflowVNextRunDispatcher for an execution plan, which
 * it hands to the linear, condition-branch or graph evaluator. All evaluators share a trace
 * dictionary keyed by node id, whose records are replaced with `with` copies, along with a byte
 * budget, an evaluated count and the stopping node id, passed by ref. Every recorded value goes
 * through RedactElement and then FitTraceValue.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

// Bounded, non-durable Draft Tester for manual-trigger workflows. It accepts declared sample inputs,
// evaluates the supported node kinds of the same draft graph, and returns only a redacted inline trace.
// It never creates a workflow instance or workflow-execution owned dispatch envelope, and it has no
// product-runner branch.
internal static partial class WorkflowVNextDraftTester
{
    /// <summary>
    /// MaxRequestInputBytes caps the combined UTF-8 size of both sample input objects.
    /// MaxTraceValueBytes caps any single recorded value. MaxTraceBytes caps the sum of all
    /// recorded values, including the input snapshot.
    /// </summary>
    public const int MaxRequestInputBytes = 16 * 1024;
    public const int MaxTraceValueBytes = 8 * 1024;
    public const int MaxTraceBytes = 64 * 1024;
    /// <summary>
    /// These limits bound redaction and schema scanning. Deeper nesting and more than 512 visited
    /// nodes per value become "[omitted]". Objects keep at most 64 properties, arrays keep 32
    /// items, and strings keep 500 characters.
    /// </summary>
    private const int MaxRedactionDepth = 8;
    private const int MaxObjectProperties = 64;
    private const int MaxArrayItems = 32;
    private const int MaxTraceItems = 512;
    private const int MaxTraceTextLength = 500;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options are used
    /// both to serialize redacted values and to measure their byte size, so the budget counts what
    /// is actually recorded.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The graph and node limits are read from WorkflowVNextRunnerCapabilities rather than set
    /// here.
    /// </summary>
    public static int MaxGraphBytes => WorkflowVNextRunnerCapabilities.MaxGraphBytes;
    public static int MaxNodes => WorkflowVNextRunnerCapabilities.MaxNodes;

    public static WorkflowVNextDraftTestResult Evaluate(
        string definitionId,
        string draftId,
        int draftRevision,
        string etag,
        JsonElement graph,
        string? accountId,
        JsonNode? instanceInputs,
        JsonNode? runInputs,
        CancellationToken cancellationToken)
    {
        // ReadNodes returns an empty list for a non-object graph or a missing or non-array
        // "nodes", so the trace list is then empty.
        var nodes = ReadNodes(graph);
        // One RedactionState per call collects whether anything was stripped anywhere; it later
        // decides the "redacted" privacy value.
        var redaction = new RedactionState();
        // Every node starts as "not_started". Node ids must be unique, and nodes without an id all
        // share "unknown"; a repeated id is reported as a diagnostic.
        var traces = nodes.Select(node => NewTrace(node, "not_started", redaction)).ToList();
        // TryAdd keeps the first trace for a repeated id, so duplicates leave the dictionary
        // smaller than the list, which is what the next check detects.
        var traceById = new Dictionary<string, WorkflowVNextDraftTestNodeTrace>(StringComparer.Ordinal);
        foreach (var trace in traces) traceById.TryAdd(trace.NodeId, trace);
        var diagnostics = new List<WorkflowDiagnostic>();
        if (traceById.Count != traces.Count)
            diagnostics.Add(Error("invalid_draft_test_graph", "Draft test nodes must have unique ids.", "/nodes"));
        var branches = new List<WorkflowVNextDraftTestBranch>();
        // Holds the node where evaluation stopped. Evaluators set it before working on a node and
        // clear it after success, so a non-null value at the end names the failing node.
        string? currentNodeId = null;
        var evaluated = 0;
        var traceBytes = 0;

        // The size is measured on the raw JSON text as received, so whitespace counts toward the
        // budget.
        if (System.Text.Encoding.UTF8.GetByteCount(graph.GetRawText()) > MaxGraphBytes)
            diagnostics.Add(Error("dry_run_graph_budget_exceeded", $"Draft tests are limited to {MaxGraphBytes} graph bytes.", "/graph"));
        if (nodes.Count > MaxNodes)
            diagnostics.Add(Error("dry_run_node_budget_exceeded", $"Draft tests are limited to {MaxNodes} nodes.", "/nodes"));
        if (graph.ValueKind != JsonValueKind.Object)
            diagnostics.Add(Error("invalid_draft_test_graph", "The saved draft is not a workflow graph object.", "/graph"));
        // Trigger, profile and schema checks need object properties, so they run only for an
        // object graph; a non-object graph already has its own diagnostic.
        if (graph.ValueKind == JsonValueKind.Object)
        {
            // A missing trigger object or kind yields null, which fails this check just like any
            // other kind.
            var trigger = StringProp(graph, "trigger", "kind");
            if (trigger != "manual")
                diagnostics.Add(Error("dry_run_trigger_unsupported", "Draft tests support manual-trigger workflows only.", "/trigger/kind"));
            var profile = ReadString(graph, "executionProfile");
            if (profile != "job")
                diagnostics.Add(Error("dry_run_profile_unsupported", "Draft tests support the job execution profile only.", "/executionProfile"));
            // Secret, credential and resource-bearing input schemas block the test before any
            // sample value is read.
            diagnostics.AddRange(SensitiveInputSchemaDiagnostics(graph));
        }

        // Both inputs are measured as serialized JSON and summed; for example, 10 KB of instance
        // inputs plus 7 KB of run inputs is 17408 bytes, which exceeds 16384 and fails.
        var inputBytes = JsonNodeBytes(instanceInputs) + JsonNodeBytes(runInputs);
        if (inputBytes > MaxRequestInputBytes)
            diagnostics.Add(Error("dry_run_input_budget_exceeded", $"Sample inputs are limited to {MaxRequestInputBytes} bytes.", "/inputs"));
        if (instanceInputs is not null && instanceInputs is not JsonObject)
            diagnostics.Add(Error("invalid_instance_test_inputs", "Instance sample inputs must be a JSON object.", "/instanceInputs"));
        if (runInputs is not null && runInputs is not JsonObject)
            diagnostics.Add(Error("invalid_run_test_inputs", "Run sample inputs must be a JSON object.", "/runInputs"));

        var declaresInstanceInputs = graph.ValueKind == JsonValueKind.Object
                                     && graph.TryGetProperty("instanceInputSchema", out var instanceSchema)
                                     && instanceSchema.ValueKind == JsonValueKind.Object;
        // An empty instance input object is accepted even without a schema; only a non-empty one
        // is rejected.
        if (!declaresInstanceInputs && instanceInputs is JsonObject suppliedInstanceInputs && suppliedInstanceInputs.Count > 0)
            diagnostics.Add(Error("undeclared_instance_test_inputs", "This draft does not declare instance inputs.", "/instanceInputs"));

        JsonElement? inputSnapshot = null;
        JsonNode? mutableInput = null;
        // Input evaluation runs only if every earlier check passed, so the sample values are never
        // processed for a draft that is already blocked.
        if (diagnostics.Count == 0)
        {
            var evaluation = WorkflowVNextInputs.EvaluateRun(
                graph,
                ToElement(instanceInputs),
                ToElement(runInputs),
                accountId,
                ClosedWorkflowVNextInputAuthority.Instance);
            // If input evaluation itself redacted anything, the final privacy is reported as
            // "redacted" even if later redaction strips nothing.
            if (evaluation.Redaction == "redacted") redaction.Stripped = true;
            diagnostics.AddRange(evaluation.Diagnostics);
            if (evaluation.Ok && evaluation.Redacted is { } evaluatedInput)
            {
                // The clone detaches the snapshot from the evaluation's backing document, and a
                // separate mutable JsonNode tree is parsed for the evaluators to work on.
                inputSnapshot = evaluatedInput.Clone();
                mutableInput = JsonNode.Parse(evaluatedInput.GetRawText());
                if (mutableInput is not JsonObject)
                    diagnostics.Add(Error("invalid_draft_test_input_snapshot", "Draft tests require the evaluated workflow input snapshot to be a JSON object.", "/inputs"));
                // The input snapshot is the first value charged against the trace budget, so the
                // node traces share what remains of the 64 KB.
                if (!FitTraceValue(inputSnapshot, ref traceBytes))
                    diagnostics.Add(Error("dry_run_trace_budget_exceeded", "Trace budget exceeded while recording the input snapshot.", "/inputs"));
            }
        }

        // This covers an evaluation that produced no diagnostics but also no redacted input, so
        // the test never proceeds without an input object.
        if (diagnostics.Count == 0 && mutableInput is null)
            diagnostics.Add(Error("invalid_draft_test_input_snapshot", "Draft tests require a present JSON object input snapshot.", "/inputs"));
        if (diagnostics.Count == 0 && mutableInput is not null)
        {
            var current = mutableInput;
            cancellationToken.ThrowIfCancellationRequested();
            WorkflowVNextRunDispatcher.ExecutionPlan executionPlan;
            // Only these three exception types are turned into a topology diagnostic; any other
            // exception propagates out of Evaluate.
            try { executionPlan = WorkflowVNextRunDispatcher.GetExecutionPlan(graph); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException)
            {
                diagnostics.Add(Error("dry_run_topology_unsupported", "Draft tests support one connected linear path or one condition with two terminal log branches.", "/edges"));
                // An empty linear plan keeps the variable assigned. The diagnostic just added
                // stops every plan branch below from running.
                executionPlan = new WorkflowVNextRunDispatcher.LinearPlan([]);
            }
            // Exactly one of the three plan subtypes is matched by type; each check also requires
            // that no diagnostic was added so far.
            if (diagnostics.Count == 0 && executionPlan is WorkflowVNextRunDispatcher.ConditionBranchPlan conditionBranch)
            {
                EvaluateBranch(conditionBranch, current, traceById, diagnostics, branches, redaction, ref evaluated, ref traceBytes, ref currentNodeId, cancellationToken);
            }
            if (diagnostics.Count == 0 && executionPlan is WorkflowVNextRunDispatcher.LinearPlan linearPlan)
            {
                EvaluateLinear(linearPlan.Nodes, ref current, traceById, diagnostics, redaction, ref evaluated, ref traceBytes, ref currentNodeId, cancellationToken);
            }
            if (diagnostics.Count == 0 && executionPlan is WorkflowVNextRunDispatcher.GraphPlan graphPlan)
            {
                EvaluateGraph(graph, graphPlan.Graph, current, traceById, diagnostics, branches, redaction, ref evaluated, ref traceBytes, ref currentNodeId, cancellationToken);
            }
        }

        // This runs when evaluation never started on a node, i.e. a pre-check failed. Any node
        // named in a diagnostic path, by id or by array index such as "/nodes/2", is marked
        // unsupported. If several match, the last one becomes currentNodeId.
        if (diagnostics.Count > 0 && currentNodeId is null)
        {
            foreach (var node in nodes)
                if (diagnostics.Any(item => item.Path == "/nodes/" + NodeId(node) || item.Path == $"/nodes/{NodeIndex(nodes, node)}"))
                {
                    currentNodeId = NodeId(node);
                    traceById[currentNodeId] = traceById[currentNodeId] with { State = "unsupported" };
                }
        }

        // Traces are returned in graph order. Nodes sharing an id all map to the single surviving
        // trace for that id.
        var ordered = nodes.Select(node => traceById[NodeId(node)]).ToArray();
        // The status is "failed" if at least one node was evaluated before a diagnostic, "blocked"
        // if diagnostics exist but nothing ran, and "succeeded" otherwise.
        var status = diagnostics.Count > 0 ? evaluated > 0 ? "failed" : "blocked" : "succeeded";
        // The privacy value is "withheld" when no input snapshot was produced and nothing was
        // stripped.
        var privacy = redaction.Stripped ? "redacted" : inputSnapshot is null ? "withheld" : "none-required";
        return new WorkflowVNextDraftTestResult(
            "workflow-draft-test", definitionId, draftId, draftRevision, etag,
            status, privacy, currentNodeId, evaluated, inputSnapshot, ordered, branches, diagnostics);
    }

    /// <summary>
    /// Walks the planned nodes in order, feeding each node's output to the next. The first node
    /// that cannot be evaluated gets a failed or unsupported trace and a diagnostic, every later
    /// not-started node becomes skipped, and the method returns.
    /// </summary>
    private static void EvaluateLinear(
        IReadOnlyList<JsonElement> ordered,
        ref JsonNode current,
        IDictionary<string, WorkflowVNextDraftTestNodeTrace> traceById,
        ICollection<WorkflowDiagnostic> diagnostics,
        RedactionState redaction,
        ref int evaluated,
        ref int traceBytes,
        ref string? currentNodeId,
        CancellationToken cancellationToken)
    {
        foreach (var node in ordered)
        {
            // Cancellation is checked before every node, so a cancelled test throws rather than
            // returning a partial result.
            cancellationToken.ThrowIfCancellationRequested();
            var nodeId = NodeId(node);
            // "kind" takes precedence over "type". With neither present, the empty kind falls to
            // the default case and is reported as unsupported.
            var kind = ReadString(node, "kind") ?? ReadString(node, "type") ?? "";
            currentNodeId = nodeId;
            // ToValueElement turns a null node into a JSON null element, so a null working value
            // is still recorded as an input.
            var input = RedactElement(ToValueElement(current), redaction);
            if (!FitTraceValue(input, ref traceBytes))
            {
                FailNode(nodeId, "dry_run_trace_budget_exceeded", "Trace budget exceeded before this step.", traceById, diagnostics, "/nodes/" + nodeId);
                // Only nodes after this one that are still "not_started" change, so earlier
                // successes keep their state.
                MarkRemainingSkipped(ordered, nodeId, traceById);
                return;
            }
            JsonNode? next;
            string? detail = null;
            try
            {
                // Map nodes delegate to WorkflowVNextRunDispatcher.ReplaySupportedNode; besides them only
                // schema-backed validation nodes and trace-only log nodes are admitted.
                switch (kind)
                {
                    case "map":
                        // A map node computes its output from the current value through
                        // ReplaySupportedNode; certain InvalidOperationException messages from it
                        // are caught below.
                        next = WorkflowVNextRunDispatcher.ReplaySupportedNode(node, current);
                        break;
                    case "business-validation":
                        // Only validation.kind "schema" is admitted; a missing validation object
                        // also fails here.
                        if (StringProp(node, "validation", "kind") != "schema")
                        {
                            FailNode(nodeId, "dry_run_validation_unsupported", "Draft tests support schema business-validation nodes only.", traceById, diagnostics, "/nodes/" + nodeId);
                            MarkRemainingSkipped(ordered, nodeId, traceById);
                            return;
                        }
                        {
                            // A null working value is validated as the JSON literal null. The
                            // using block disposes the document before the next node runs.
                            using var document = System.Text.Json.JsonDocument.Parse(current?.ToJsonString() ?? "null");
                            var validated = WorkflowVNextInputs.ExecuteBusinessValidation(node, document.RootElement);
                            // A null result means the value did not satisfy the schema; the
                            // validated element is otherwise parsed into a fresh node tree.
                            if (validated is null)
                            {
                                FailNode(nodeId, "business_validation_failed", "The value does not match this validation schema.", traceById, diagnostics, "/nodes/" + nodeId);
                                MarkRemainingSkipped(ordered, nodeId, traceById);
                                return;
                            }
                            next = JsonNode.Parse(validated.Value.GetRawText());
                        }
                        break;
                    case "log":
                        if (!WorkflowVNextRunDispatcher.IsValidLogNode(node))
                        {
                            FailNode(nodeId, "dry_run_log_unsupported", "Trace-only log nodes require a valid level and a static message.", traceById, diagnostics, "/nodes/" + nodeId);
                            MarkRemainingSkipped(ordered, nodeId, traceById);
                            return;
                        }
                        // A log node passes a deep copy of the value through unchanged and records
                        // its redacted message as detail.
                        next = current?.DeepClone();
                        detail = "Trace-only · " + SafeText(ReadString(node, "message"), redaction);
                        break;
                    default:
                        traceById[nodeId] = traceById[nodeId] with { State = "unsupported", Input = input };
                        // The node kind is passed through SafeText before it is placed in the
                        // diagnostic message, the same as other draft text.
                        diagnostics.Add(Error("dry_run_node_unsupported", $"Node kind '{SafeText(kind, redaction)}' is outside the safe draft-test subset.", "/nodes/" + nodeId));
                        MarkRemainingSkipped(ordered, nodeId, traceById);
                        return;
                }
                var output = RedactElement(ToValueElement(next), redaction);
                // The output is charged to the same budget after the input. For example, with
                // 60000 bytes used, a 3000-byte input fits at 63000, but a following 3000-byte
                // output would reach 66000 and fail.
                if (!FitTraceValue(output, ref traceBytes))
                {
                    FailNode(nodeId, "dry_run_trace_budget_exceeded", "Trace budget exceeded while recording this step.", traceById, diagnostics, "/nodes/" + nodeId);
                    MarkRemainingSkipped(ordered, nodeId, traceById);
                    return;
                }
                traceById[nodeId] = traceById[nodeId] with
                {
                    State = "succeeded",
                    Input = input,
                    Output = output,
                    Detail = detail
                };
                evaluated++;
                current = next;
                // Clearing the stopping node id after each success means a finished walk leaves it
                // null.
                currentNodeId = null;
            }
            catch (InvalidOperationException ex) when (ex.Message is "map_property_missing" or "map_kind_unsupported" or "node_not_supported_by_vnext_executor")
            {
                // "map_property_missing" keeps its own code; the other two messages both become
                // "dry_run_map_unsupported". Any other InvalidOperationException message is not
                // caught here.
                var code = ex.Message == "map_property_missing" ? "map_property_missing" : "dry_run_map_unsupported";
                FailNode(nodeId, code, code == "map_property_missing" ? "The selected property is missing from the sample value." : "This map is not supported by the production runner or draft tester.", traceById, diagnostics, "/nodes/" + nodeId);
                MarkRemainingSkipped(ordered, nodeId, traceById);
                return;
            }
        }
    }

    /// <summary>
    /// A join qualifies only with policy "all", where a missing policy counts as "all". Other nodes
    /// qualify by kind, and "parallel" only as a fork or fork-join.
    /// </summary>
    private static bool IsSafeGraphNode(JsonElement node, bool isJoin)
    {
        if (isJoin) return ReadParallelJoinPolicy(node) == "all";
        var kind = ReadString(node, "kind") ?? ReadString(node, "type");
        return kind == "map" || kind == "business-validation" || kind == "condition" || kind == "switch" || kind == "log"
            || (kind == "parallel" && IsParallelFork(node));
    }

    /// <summary>
    /// Unlike IsSafeGraphNode, the kind is read only from "kind", not from the "type" fallback.
    /// </summary>
    private static bool IsParallelFork(JsonElement node)
        => ReadString(node, "kind") == "parallel"
           && StringProp(node, "parallel", "role") is "fork" or "fork-join";

    private static bool IsParallelJoin(JsonElement node)
        => ReadString(node, "kind") == "parallel" && StringProp(node, "parallel", "role") == "join";

    private static string ReadParallelJoinPolicy(JsonElement node)
        => StringProp(node, "parallel", "joinPolicy") ?? "all";

    /// <summary>
    /// Builds a join's input as {"branches":[...]}, one entry per distinct source node. Each entry
    /// has the source's outcome, defaulting to "skipped" when none is recorded, plus a deep copy of
    /// its output when one exists. With "stable-id", sources "b","a","b" become "a","b"; otherwise
    /// the first-seen edge order "b","a" is kept.
    /// </summary>
    private static JsonNode BuildSafeJoinInput(
        JsonElement join,
        IReadOnlyList<WorkflowVNextGraphExecution.Edge> incoming,
        IReadOnlyDictionary<string, JsonNode> outputs,
        IReadOnlyDictionary<string, string> outcomes)
    {
        var sources = incoming.Select(edge => edge.From).Distinct(StringComparer.Ordinal);
        IEnumerable<string> ordered;
        if (StringProp(join, "parallel", "resultOrdering") == "stable-id")
            ordered = sources.OrderBy(id => id, StringComparer.Ordinal);
        else
            ordered = sources;

        var branchResults = new JsonArray();
        foreach (var sourceId in ordered)
        {
            var outcome = outcomes.GetValueOrDefault(sourceId, "skipped");
            var result = new JsonObject { ["nodeId"] = sourceId, ["outcome"] = outcome };
            if (outputs.TryGetValue(sourceId, out var output)) result["output"] = output?.DeepClone();
            branchResults.Add(result);
        }
        return new JsonObject { ["branches"] = branchResults };
    }

    /// <summary>
    /// Records the branch only if the condition has both a "true" and a "false" outgoing edge. Any
    /// selected port other than "true" is treated as the false side.
    /// </summary>
    private static void AddConditionBranchTrace(
        string nodeId,
        string selectedPort,
        WorkflowVNextGraphExecution.Plan graph,
        ICollection<WorkflowVNextDraftTestBranch> branches)
    {
        var trueTarget = graph.Outgoing[nodeId].FirstOrDefault(edge => edge.Port == "true")?.To;
        var falseTarget = graph.Outgoing[nodeId].FirstOrDefault(edge => edge.Port == "false")?.To;
        if (trueTarget is null || falseTarget is null) return;
        var matched = selectedPort == "true";
        branches.Add(new WorkflowVNextDraftTestBranch(
            nodeId,
            matched,
            selectedPort,
            matched ? trueTarget : falseTarget,
            matched ? falseTarget : trueTarget));
    }

    /// <summary>
    /// Marks a node unsupported in the trace, the diagnostics, the graph node results and the
    /// outcome map together. The `??=` keeps the first blocked node as the stopping point.
    /// </summary>
    private static void BlockGraphNode(
        string nodeId,
        JsonElement? safeInput,
        string message,
        IDictionary<string, WorkflowVNextDraftTestNodeTrace> traceById,
        ICollection<WorkflowDiagnostic> diagnostics,
        JsonObject nodeResults,
        IDictionary<string, string> outcomes,
        ref string? currentNodeId)
    {
        traceById[nodeId] = traceById[nodeId] with
        {
            State = "unsupported",
            Input = safeInput,
            Detail = message,
            ErrorCode = "dry_run_node_unsupported"
        };
        diagnostics.Add(Error("dry_run_node_unsupported", message, "/nodes/" + nodeId));
        nodeResults[nodeId] = WorkflowVNextGraphExecution.MakeNodeResult(null, "unsupported", null, false);
        outcomes[nodeId] = "unsupported";
        currentNodeId ??= nodeId;
    }

    /// <summary>
    /// Handles the plan of one condition with two terminal log nodes. Both logs and the condition
    /// are validated before anything is charged to the budget. The chosen log is then recorded as
    /// succeeded and the other as skipped.
    /// </summary>
    private static void EvaluateBranch(
        WorkflowVNextRunDispatcher.ConditionBranchPlan branch,
        JsonNode current,
        IDictionary<string, WorkflowVNextDraftTestNodeTrace> traceById,
        ICollection<WorkflowDiagnostic> diagnostics,
        ICollection<WorkflowVNextDraftTestBranch> branches,
        RedactionState redaction,
        ref int evaluated,
        ref int traceBytes,
        ref string? currentNodeId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var conditionId = NodeId(branch.Condition);
        var trueLogId = NodeId(branch.TrueLog);
        var falseLogId = NodeId(branch.FalseLog);
        var trueLogValid = WorkflowVNextRunDispatcher.IsValidLogNode(branch.TrueLog);
        var falseLogValid = WorkflowVNextRunDispatcher.IsValidLogNode(branch.FalseLog);
        // When both logs are invalid, only the true log is reported, since it is checked first.
        if (!trueLogValid || !falseLogValid)
        {
            var invalid = !trueLogValid ? trueLogId : falseLogId;
            traceById[invalid] = traceById[invalid] with { State = "unsupported" };
            diagnostics.Add(Error("dry_run_log_unsupported", "Condition branches must end in valid trace-only log nodes.", "/nodes/" + invalid));
            return;
        }
        if (!WorkflowVNextRunDispatcher.IsSupportedCondition(branch.Condition))
        {
            traceById[conditionId] = traceById[conditionId] with { State = "unsupported" };
            diagnostics.Add(Error("dry_run_condition_unsupported", "Draft tests support equals, not-equals, exists, and not-exists on sample input properties.", "/nodes/" + conditionId));
            traceById[trueLogId] = traceById[trueLogId] with { State = "skipped", Detail = "Blocked by the unsupported condition." };
            traceById[falseLogId] = traceById[falseLogId] with { State = "skipped", Detail = "Blocked by the unsupported condition." };
            return;
        }
        currentNodeId = conditionId;
        // ToElement returns null for a null working value, and FitTraceValue accepts null without
        // charging any bytes.
        var input = RedactElement(ToElement(current), redaction);
        if (!FitTraceValue(input, ref traceBytes))
        {
            FailNode(conditionId, "dry_run_trace_budget_exceeded", "Trace budget exceeded before this condition.", traceById, diagnostics, "/nodes/" + conditionId);
            traceById[trueLogId] = traceById[trueLogId] with { State = "skipped" };
            traceById[falseLogId] = traceById[falseLogId] with { State = "skipped" };
            return;
        }
        var decision = WorkflowVNextRunDispatcher.EvaluateCondition(branch.Condition, current);
        // A non-null Reason means the condition could not be evaluated on this value, as opposed
        // to evaluating to false.
        if (decision.Reason is not null)
        {
            FailNode(conditionId, "condition_evaluation_failed", "The condition could not evaluate this sample value.", traceById, diagnostics, "/nodes/" + conditionId);
            traceById[trueLogId] = traceById[trueLogId] with { State = "skipped" };
            traceById[falseLogId] = traceById[falseLogId] with { State = "skipped" };
            return;
        }
        var selected = decision.Port == "true" ? branch.TrueLog : branch.FalseLog;
        var notSelected = decision.Port == "true" ? branch.FalseLog : branch.TrueLog;
        var selectedId = NodeId(selected);
        var notSelectedId = NodeId(notSelected);

        // The condition's recorded output is a small object holding the match flag and the port
        // taken. It goes through the same redaction and budget as every other value.
        var conditionOutput = JsonSerializer.SerializeToElement(
            new { branch = decision.Matched, port = decision.Port });
        var conditionOutputSafe = RedactElement(conditionOutput, redaction);
        if (!FitTraceValue(conditionOutputSafe, ref traceBytes))
        {
            FailNode(conditionId, "dry_run_trace_budget_exceeded", "Trace budget exceeded while recording this condition.", traceById, diagnostics, "/nodes/" + conditionId);
            traceById[trueLogId] = traceById[trueLogId] with { State = "skipped" };
            traceById[falseLogId] = traceById[falseLogId] with { State = "skipped" };
            return;
        }
        traceById[conditionId] = traceById[conditionId] with
        {
            State = "succeeded",
            Input = input,
            Output = conditionOutputSafe,
            Detail = decision.Matched ? "Condition matched; true path selected." : "Condition did not match; false path selected."
        };
        evaluated++;

        // The stopping point moves to the selected log, so a budget failure from here on names the
        // log rather than the condition.
        currentNodeId = selectedId;
        var logInput = RedactElement(ToElement(current), redaction);
        var logMessage = SafeText(ReadString(selected, "message"), redaction);
        if (!FitTraceValue(logInput, ref traceBytes) || !FitTraceValue(logInput, ref traceBytes))
        {
            FailNode(selectedId, "dry_run_trace_budget_exceeded", "Trace budget exceeded before recording the selected log.", traceById, diagnostics, "/nodes/" + selectedId);
            traceById[notSelectedId] = traceById[notSelectedId] with { State = "skipped", Detail = "This branch was not selected." };
            return;
        }
        // A log passes its input through unchanged, so the same redacted element serves as both
        // input and output.
        traceById[selectedId] = traceById[selectedId] with
        {
            State = "succeeded",
            Input = logInput,
            Output = logInput,
            Detail = "Trace-only · " + logMessage
        };
        evaluated++;
        // The branch record is added only after both the condition and the selected log succeeded.
        branches.Add(new WorkflowVNextDraftTestBranch(conditionId, decision.Matched, decision.Port, selectedId, notSelectedId));
        traceById[notSelectedId] = traceById[notSelectedId] with { State = "skipped", Detail = "This branch was not selected." };
        currentNodeId = null;
    }

    /// <summary>
    /// Collects sensitive-field diagnostics from the instance schema and from the run schema
    /// returned by MigrateManualInputSchema. The run schema's path is "/runInputSchema" if the
    /// graph has that property, and "/trigger/inputSchema" otherwise.
    /// </summary>
    private static IReadOnlyList<WorkflowDiagnostic> SensitiveInputSchemaDiagnostics(JsonElement graph)
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        if (graph.TryGetProperty("instanceInputSchema", out var instanceSchema))
            ScanSensitiveSchema(instanceSchema, "/instanceInputSchema", diagnostics, 0);
        if (WorkflowVNextInputs.MigrateManualInputSchema(graph) is { } manualSchema)
            ScanSensitiveSchema(manualSchema, graph.TryGetProperty("runInputSchema", out _) ? "/runInputSchema" : "/trigger/inputSchema", diagnostics, 0);
        return diagnostics;
    }

    private static void ScanSensitiveSchema(JsonElement schema, string path, ICollection<WorkflowDiagnostic> diagnostics, int depth)
    {
        // Non-object schemas and nesting beyond depth 8 are not scanned, and they produce no
        // diagnostic.
        if (depth > MaxRedactionDepth || schema.ValueKind != JsonValueKind.Object) return;
        var widget = StringProp(schema, "x-ui", "widget");
        var valueKind = StringProp(schema, "x-dramenex", "valueKind");
        var unmistakableSecret = schema.TryGetProperty("x-secret", out var secret) && secret.ValueKind == JsonValueKind.True;
        // Any one marker is enough: x-secret set to true, one of the listed widgets, or one of the
        // listed value kinds. The diagnostic points at the schema node's own path.
        if (unmistakableSecret || widget is "secret" or "secret-handle" or "provider-account" or "folder" or "resource-reference" or "resource"
            || valueKind is "secret-handle" or "provider-account" or "resource")
            diagnostics.Add(Error("dry_run_sensitive_input_unsupported", "Draft tests do not accept secret, provider-account, or authorized-resource inputs.", path));
        if (schema.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
            foreach (var property in properties.EnumerateObject())
            {
                // Property names are also checked against forbidden error fields and
                // plaintext-secret names. The scan then recurses into every property, even one
                // already flagged.
                if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name) || WorkflowVNextInputs.LooksLikePlaintextSecret(property.Name))
                    diagnostics.Add(Error("dry_run_sensitive_input_unsupported", "Draft tests do not accept secret or credential input fields.", path + "/properties/" + property.Name));
                ScanSensitiveSchema(property.Value, path + "/properties/" + property.Name, diagnostics, depth + 1);
            }
        if (schema.TryGetProperty("items", out var items)) ScanSensitiveSchema(items, path + "/items", diagnostics, depth + 1);
    }

    private static List<JsonElement> ReadNodes(JsonElement graph)
    {
        if (graph.ValueKind != JsonValueKind.Object || !graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
            return [];
        return nodes.EnumerateArray().ToList();
    }

    private static WorkflowVNextDraftTestNodeTrace NewTrace(JsonElement node, string state, RedactionState redaction)
    {
        var id = NodeId(node);
        var kind = ReadString(node, "kind") ?? ReadString(node, "type") ?? "unknown";
        return new(id, SafeText(ReadString(node, "name") ?? id, redaction), SafeText(kind, redaction), state, null, null, null, null);
    }

    /// <summary>
    /// Checks one value against both caps and charges it only if both pass. A 9000-byte value fails
    /// the 8192 per-value cap. With 62000 bytes used, a 4000-byte value fails the 65536 total, and
    /// traceBytes stays unchanged.
    /// </summary>
    private static bool FitTraceValue(JsonElement? value, ref int traceBytes)
    {
        if (value is null) return true;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value.Value, JsonOptions).Length;
        if (bytes > MaxTraceValueBytes || traceBytes + bytes > MaxTraceBytes) return false;
        traceBytes += bytes;
        return true;
    }

    private static JsonElement? RedactElement(JsonElement? value, RedactionState state)
    {
        if (value is not { } json) return null;
        // The value is parsed into a mutable tree and walked with a fresh Counter, so the 512-node
        // limit applies to each recorded value separately.
        var node = JsonNode.Parse(json.GetRawText());
        var redacted = RedactNode(node, state, 0, new Counter());
        return JsonSerializer.SerializeToElement(redacted, JsonOptions);
    }

    private static JsonNode? RedactNode(JsonNode? value, RedactionState state, int depth, Counter counter)
    {
        if (value is null) return null;
        // Past depth 8, or once 512 nodes of this value have been visited, the remaining subtree
        // becomes "[omitted]" and the value is marked stripped.
        if (depth > MaxRedactionDepth || counter.Value >= MaxTraceItems)
        {
            state.Stripped = true;
            return JsonValue.Create("[omitted]");
        }
        counter.Value++;
        if (value is JsonObject obj)
        {
            var copy = new JsonObject();
            var properties = 0;
            foreach (var (name, child) in obj)
            {
                // The counter rises before the name check, so dropped secret-like properties still
                // count toward the 64; the 65th property and all after it are dropped.
                if (properties++ >= MaxObjectProperties) { state.Stripped = true; break; }
                if (WorkflowVNextOutcomes.IsForbiddenErrorField(name) || WorkflowVNextInputs.LooksLikePlaintextSecret(name))
                {
                    state.Stripped = true;
                    continue;
                }
                copy[name] = RedactNode(child, state, depth + 1, counter);
            }
            return copy;
        }
        if (value is JsonArray array)
        {
            var copy = new JsonArray();
            foreach (var item in array.Take(MaxArrayItems)) copy.Add(RedactNode(item, state, depth + 1, counter));
            // Only the first 32 items are copied; a longer array sets the stripped flag.
            if (array.Count > MaxArrayItems) state.Stripped = true;
            return copy;
        }
        if (value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var text))
        {
            // A string containing a secret is replaced whole, not masked. A string over 500
            // characters is cut to its first 500. Non-string values are deep-copied unchanged.
            if (WorkflowVNextLogs.ContainsSecret(text))
            {
                state.Stripped = true;
                return JsonValue.Create("[redacted]");
            }
            if (text is not null && text.Length > MaxTraceTextLength)
            {
                state.Stripped = true;
                return JsonValue.Create(text[..MaxTraceTextLength]);
            }
        }
        return value.DeepClone();
    }

    /// <summary>
    /// Blank or null text becomes "". Text containing a secret becomes "[redacted]" and sets the
    /// stripped flag. Other text is cut to 500 characters.
    /// </summary>
    private static string SafeText(string? value, RedactionState state)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        if (WorkflowVNextLogs.ContainsSecret(value))
        {
            state.Stripped = true;
            return "[redacted]";
        }
        return value.Length <= MaxTraceTextLength ? value : value[..MaxTraceTextLength];
    }

    /// <summary>
    /// The trace is updated only if the id is known, but the diagnostic is always added. The method
    /// always returns false.
    /// </summary>
    private static bool FailNode(string nodeId, string code, string message, IDictionary<string, WorkflowVNextDraftTestNodeTrace> traceById, ICollection<WorkflowDiagnostic> diagnostics, string path)
    {
        if (traceById.TryGetValue(nodeId, out var trace))
            traceById[nodeId] = trace with { State = "failed", ErrorCode = code, Detail = message };
        diagnostics.Add(Error(code, message, path));
        return false;
    }

    /// <summary>
    /// For example, with order A, B, C and a failure at B, only C can become skipped. Nodes already
    /// in another state are left as they are.
    /// </summary>
    private static void MarkRemainingSkipped(IReadOnlyList<JsonElement> ordered, string currentNodeId, IDictionary<string, WorkflowVNextDraftTestNodeTrace> traceById)
    {
        var afterFailure = false;
        foreach (var node in ordered)
        {
            var id = NodeId(node);
            if (afterFailure && traceById[id].State == "not_started")
                traceById[id] = traceById[id] with { State = "skipped", Detail = "Skipped after an earlier step could not be evaluated." };
            if (id == currentNodeId) afterFailure = true;
        }
    }

    /// <summary>
    /// Nodes without a string id all share "unknown".
    /// </summary>
    private static string NodeId(JsonElement node) => ReadString(node, "id") ?? "unknown";
    /// <summary>
    /// Matches by id rather than by position, so for repeated ids the first index is returned; it
    /// returns -1 when no node matches.
    /// </summary>
    private static int NodeIndex(IReadOnlyList<JsonElement> nodes, JsonElement selected)
    {
        for (var i = 0; i < nodes.Count; i++) if (NodeId(nodes[i]) == NodeId(selected)) return i;
        return -1;
    }
    /// <summary>
    /// Re-parses the node's JSON text and clones the root so the element outlives the disposed
    /// document. A null node stays null here, unlike in ToValueElement.
    /// </summary>
    private static JsonElement? ToElement(JsonNode? node)
    {
        if (node is null) return null;
        using var document = JsonDocument.Parse(node.ToJsonString());
        return document.RootElement.Clone();
    }

    private static JsonElement ToValueElement(JsonNode? node)
        => JsonSerializer.SerializeToElement(node, JsonOptions);

    private static int JsonNodeBytes(JsonNode? node) => node is null ? 0 : System.Text.Encoding.UTF8.GetByteCount(node.ToJsonString());
    private static string? ReadString(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Reads one nested level, such as "trigger" then "kind"; a missing or non-object parent gives
    /// null.
    /// </summary>
    private static string? StringProp(JsonElement element, string objectName, string propertyName)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(objectName, out var child) ? ReadString(child, propertyName) : null;

    /// <summary>
    /// Every diagnostic built here has severity "error", and any diagnostic at all stops
    /// evaluation.
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string? path = null)
        => new(code, message, "error", path);

    /// <summary>
    /// One instance is shared across an entire Evaluate call. Stripped is only ever set to true,
    /// never reset.
    /// </summary>
    private sealed class RedactionState
    {
        public bool Stripped { get; set; }
    }

    /// <summary>
    /// A mutable box shares one visit count across all recursive RedactNode calls for a single
    /// value.
    /// </summary>
    private sealed class Counter { public int Value { get; set; } }
}
