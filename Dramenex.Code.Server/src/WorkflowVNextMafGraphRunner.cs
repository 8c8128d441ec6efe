/*
 * Compiles a JSON workflow graph into a workflow from Microsoft.Agents.AI.Workflows and runs it in
 * process, with checkpoints kept in a store built on the database context factory. ExecuteAsync
 * checks the run identity and picks one of three compile paths from the dispatcher's plan: a
 * straight chain of executors, a condition feeding two log branches, or a single coordinator
 * executor that drives a whole graph. It then hashes the identity into a session id and streams
 * the run's events, turning failure and pending-request events into exceptions that carry short
 * codes and collecting completed terminal executors into the output envelope.
 * ExecuteInitializedRunAsync maps those exceptions to run outcomes, and HasCheckpointAsync repeats
 * the same identity checks and session id to look for a saved checkpoint.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Workflow;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Broker;
using Microsoft.EntityFrameworkCore;
using Microsoft.Agents.AI.Workflows;

namespace Dramenex.Code.Server;
internal sealed partial class WorkflowVNextMafGraphRunner
{
    /// <summary>
    /// Source of database contexts for each checkpoint store built by ExecuteAsync and
    /// HasCheckpointAsync.
    /// </summary>
    private IDbContextFactory<CellDbContext> _contextFactory;

    /// <summary>
    /// Property names inside the JSON envelope objects passed between executors; ExecuteAsync reads
    /// each terminal executor's result under PayloadProperty.
    /// </summary>
    private const string PayloadProperty = "dramenex_payload";
    private const string BranchProperty = "dramenex_condition_branch";
    private const string SelectedPortProperty = "dramenex_selected_port";
    private const string TriggerProperty = "dramenex_trigger_input";
    private const string NodesProperty = "dramenex_node_results";

    public WorkflowVNextMafGraphRunner(IDbContextFactory<CellDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Compiles, runs and waits for the whole workflow, returning an envelope around the terminal
    /// result; every failure leaves as an InvalidOperationException whose message is a short code.
    /// </summary>
    public async Task<JsonNode> ExecuteAsync(WorkflowVNextMafRunRequest request, WorkflowVNextMafNodeHandler nodeHandler, CancellationToken cancellationToken)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (nodeHandler is null) throw new ArgumentNullException(nameof(nodeHandler));
        // The identity must be complete: account, run, source kind and owner must be non-blank,
        // and ExecutionSourceId, falling back to VersionId, must be non-blank. A
        // "published-version" source also needs a VersionId, while a "draft-snapshot" source must
        // have none. For example, a draft-snapshot request with ExecutionSourceId "s1" and
        // VersionId "v1" is rejected.
        if (string.IsNullOrWhiteSpace(request.AccountId)
            || string.IsNullOrWhiteSpace(request.RunId)
            || string.IsNullOrWhiteSpace(request.ExecutionSourceKind)
            || string.IsNullOrWhiteSpace(request.ExecutionSourceId ?? request.VersionId)
            || request.ExecutionSourceKind == "published-version" && string.IsNullOrWhiteSpace(request.VersionId)
            || request.ExecutionSourceKind == "draft-snapshot" && request.VersionId is not null
            || string.IsNullOrWhiteSpace(request.ExecutionOwner))
        {
            throw new InvalidOperationException("maf_run_identity_invalid");
        }
        // The graph is compiled before anything touches the checkpoint store, so a graph that is
        // invalid or too large fails without creating a store or a run.
        var plan = CompileWorkflow(request.Graph, request, nodeHandler);
        // The same identity always hashes to the same session id, so the store and the run below
        // address the same checkpoints on every attempt of this run.
        var sessionId = CreateStableSessionId(request.AccountId, request.RunId, request.ExecutionSourceKind, request.ResolvedExecutionSourceId);
        var store = new WorkflowVNextMafCheckpointStore(_contextFactory, request.AccountId, request.RunId, request.ExecutionSourceKind, request.ResolvedExecutionSourceId, request.ExecutionOwner, sessionId);
        // The await using disposes the streaming run on every exit from this method, including the
        // throws inside the event loop.
        await using var nativeRun = await InProcessExecution
            .RunStreamingAsync(plan.Workflow, CreateEnvelope(request.Input), CheckpointManager.CreateJson(store), sessionId, cancellationToken)
            .ConfigureAwait(false);
        var results = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        await foreach (var evt in nativeRun.WatchStreamAsync(cancellationToken).ConfigureAwait(false))
        {
            if (evt is WorkflowErrorEvent error)
            {
                throw new InvalidOperationException(SafeMafFailureCode(error.Exception));
            }
            if (evt is ExecutorFailedEvent failed)
            {
                throw new InvalidOperationException(SafeMafFailureCode(failed.Data));
            }
            // A finished super step that still has pending requests would wait on input this
            // runner cannot supply. The run is therefore cancelled first and then rejected with a
            // code.
            if (evt is SuperStepCompletedEvent superStep && superStep.CompletionInfo?.HasPendingRequests == true)
            {
                await nativeRun.CancelRunAsync().ConfigureAwait(false);
                throw new InvalidOperationException("maf_vnext_human_request_unsupported");
            }
            // Only executors registered as terminals in the compiled plan contribute output. Their
            // executor ids are mapped back to graph node ids, or to "graph" for the coordinator
            // path, so the result keys are node ids rather than hashed executor ids.
            if (evt is ExecutorCompletedEvent completed
                && completed.ExecutorId is not null
                && plan.TerminalNodeIdsByExecutorId.TryGetValue(completed.ExecutorId, out var nodeId)
                && completed.Data is JsonObject envelope
                && envelope.TryGetPropertyValue(PayloadProperty, out var payload))
            {
                // The payload is copied by serialising and reparsing it. A JsonNode that still
                // belongs to the executor's envelope already has a parent and could not be placed
                // in the new JsonObject built below. If the same terminal completes twice, the
                // later payload replaces the earlier one.
                results[nodeId] = payload is null ? null : JsonNode.Parse(payload.ToJsonString());
            }
        }
        // A run whose event stream ends without any terminal executor completing with a payload
        // produces no output and counts as a failure.
        if (results.Count == 0)
        {
            throw new InvalidOperationException("graph_terminal_output_missing");
        }
        // One terminal result is the run's output; several are keyed by their node ids.
        return CreateEnvelope(results.Count == 1
            ? results.Values.Single()
            : new JsonObject(results.Select(pair => new KeyValuePair<string, JsonNode?>(pair.Key, pair.Value))));
    }

    /// <summary>
    /// Runs a run that its caller already created and owns, and reports the terminal state the
    /// caller records: succeeded with the output, outcome-unknown, or failed with the error code.
    /// A lost lease and the caller's own cancellation are thrown, not reported.
    /// </summary>
    public async Task<WorkflowVNextMafRunOutcome> ExecuteInitializedRunAsync(
        WorkflowVNextMafRunRequest request,
        WorkflowVNextMafNodeHandler nodeHandler,
        CancellationToken executionCancellationToken,
        CancellationToken cancellationToken)
    {
        // The linked source cancels the run when either the execution token or the caller's token
        // fires.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(executionCancellationToken, cancellationToken);
        try
        {
            var envelope = await ExecuteAsync(request, nodeHandler, linked.Token).ConfigureAwait(false);
            // ExecuteAsync always returns a JsonObject built by CreateEnvelope, so the cast holds,
            // and ReadPayload takes the output back out of the envelope.
            return new WorkflowVNextMafRunOutcome("succeeded", ReadPayload((JsonObject)envelope), null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            and not WorkflowVNextExecutionLeaseLostException
            && WorkflowVNextRunDispatcher.FailureOutcome(exception) == "outcome-unknown")
        {
            return new WorkflowVNextMafRunOutcome("outcome-unknown", null, WorkflowVNextRunDispatcher.ExecutionError(exception));
        }
        catch (InvalidOperationException exception) when (exception is not WorkflowVNextExecutionLeaseLostException)
        {
            return new WorkflowVNextMafRunOutcome("failed", null, WorkflowVNextRunDispatcher.ExecutionError(exception));
        }
    }

    /// <summary>
    /// Only a code-shaped message (lowercase letters, digits and underscores) leaves the runner;
    /// anything else is reported as maf_execution_failed.
    /// </summary>
    private static string SafeMafFailureCode(object? failure)
    {
        // An ExecutorFailedEvent carries its failure as an object; when that object is not an
        // Exception the message is null and the generic code is used. As an example,
        // "graph_node_id_invalid" passes through unchanged, while "Timeout after 30s" fails the
        // character check and a 121-character message fails the length check.
        var message = (failure as Exception)?.Message;
        return message is { Length: > 0 and <= 120 } && message.All(ch => ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
            ? message
            : "maf_execution_failed";
    }

    /// <summary>
    /// Reports whether the store already holds a checkpoint for this run identity. It applies the
    /// same identity rules and the same session id derivation as ExecuteAsync, so the answer
    /// concerns exactly the checkpoints a later ExecuteAsync call would resume from.
    /// </summary>
    public async Task<bool> HasCheckpointAsync(WorkflowVNextMafRunRequest request, CancellationToken cancellationToken)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.AccountId) || string.IsNullOrWhiteSpace(request.RunId) || string.IsNullOrWhiteSpace(request.ExecutionSourceKind) || string.IsNullOrWhiteSpace(request.ExecutionSourceId ?? request.VersionId) || request.ExecutionSourceKind == "published-version" && string.IsNullOrWhiteSpace(request.VersionId) || request.ExecutionSourceKind == "draft-snapshot" && request.VersionId is not null || string.IsNullOrWhiteSpace(request.ExecutionOwner))
        {
            throw new InvalidOperationException("maf_run_identity_invalid");
        }
        var sessionId = CreateStableSessionId(request.AccountId, request.RunId, request.ExecutionSourceKind, request.ResolvedExecutionSourceId);
        var store = new WorkflowVNextMafCheckpointStore(_contextFactory, request.AccountId, request.RunId, request.ExecutionSourceKind, request.ResolvedExecutionSourceId, request.ExecutionOwner, sessionId);
        return await store.GetLatestCheckpointInfoAsync(cancellationToken).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Rejects anything that is not a JSON object, and any graph whose raw UTF-8 text exceeds
    /// MaxGraphBytes, before the dispatcher parses it. Each plan shape the dispatcher returns has
    /// its own compiler, and any other shape is refused with a code.
    /// </summary>
    internal static CompiledGraph CompileWorkflow(JsonElement graph, WorkflowVNextMafRunRequest request, WorkflowVNextMafNodeHandler nodeHandler)
    {
        if (graph.ValueKind != JsonValueKind.Object || Encoding.UTF8.GetByteCount(graph.GetRawText()) > WorkflowVNextRunnerCapabilities.MaxGraphBytes)
        {
            throw new InvalidOperationException("graph_invalid_or_too_large");
        }
        var dispatcherPlan = WorkflowVNextRunDispatcher.GetExecutionPlan(graph);
        return dispatcherPlan switch
        {
            WorkflowVNextRunDispatcher.LinearPlan linear => CompileLinear(linear, request, nodeHandler),
            WorkflowVNextRunDispatcher.ConditionBranchPlan branch => CompileConditionBranch(branch, request, nodeHandler),
            WorkflowVNextRunDispatcher.GraphPlan graphPlan => CompileGraph(graphPlan.Graph, request, nodeHandler),
            _ => throw new InvalidOperationException("graph_not_supported_by_vnext_maf"),
        };
    }

    /// <summary>
    /// Each part is prefixed with its length so that different splits cannot collide. Account "ab"
    /// with run "c" gives "2:ab1:c…", while account "a" with run "bc" gives "1:a2:bc…". The result
    /// is "wmaf_" followed by 64 lowercase hex characters.
    /// </summary>
    internal static string CreateStableSessionId(string accountId, string runId, string versionId)
    {
        var input = $"{accountId.Length}:{accountId}{runId.Length}:{runId}{versionId.Length}:{versionId}";
        return "wmaf_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    }

    internal static string CreateStableSessionId(string accountId, string runId, string sourceKind, string sourceId)
    {
        // A published-version source uses the three-part hash with sourceId in the version slot,
        // so its id equals CreateStableSessionId(accountId, runId, sourceId). Every other kind
        // also hashes the kind name, so a draft snapshot and a published version sharing an id
        // still get different sessions.
        if (string.Equals(sourceKind, "published-version", StringComparison.Ordinal))
        {
            return CreateStableSessionId(accountId, runId, sourceId);
        }
        var input = $"{accountId.Length}:{accountId}{runId.Length}:{runId}{sourceKind.Length}:{sourceKind}{sourceId.Length}:{sourceId}";
        return "wmaf_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    }

    /// <summary>
    /// A configured session id is used verbatim when it is non-blank and at most 200 characters
    /// long; an empty or whitespace id, or a longer one, is rejected rather than replaced by the
    /// derived id. Only a null configuration falls back to the stable hash.
    /// </summary>
    internal static string ResolveSessionId(WorkflowVNextMafRunRequest request)
    {
        var configured = request.CheckpointSessionId;
        if (configured is null)
        {
            return CreateStableSessionId(request.AccountId, request.RunId, request.ExecutionSourceKind, request.ResolvedExecutionSourceId);
        }
        if (string.IsNullOrWhiteSpace(configured) || configured.Length > 200)
        {
            throw new InvalidOperationException("maf_checkpoint_session_invalid");
        }
        return configured;
    }

    /// <summary>
    /// A blank node id is refused, since it would give every such node the same executor id.
    /// </summary>
    internal static string CreateStableExecutorId(string nodeId)
    {
        if (string.IsNullOrWhiteSpace(nodeId))
        {
            throw new InvalidOperationException("graph_node_id_invalid");
        }
        // Hashing gives each node a fixed-length executor id that is stable across runs whatever
        // characters the node id contains. The result is "dramenex_vnext_" plus 64 hex characters.
        return "dramenex_vnext_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(nodeId))).ToLowerInvariant();
    }

    /// <summary>
    /// Compiles a chain with one executor per node, each edge leading from one node to the next.
    /// The empty check also guarantees that bindings[0] and bindings[^1] exist below.
    /// </summary>
    private static CompiledGraph CompileLinear(WorkflowVNextRunDispatcher.LinearPlan plan, WorkflowVNextMafRunRequest request, WorkflowVNextMafNodeHandler nodeHandler)
    {
        if (plan.Nodes.Count == 0 || plan.Nodes.Count > WorkflowVNextRunnerCapabilities.MaxNodes)
        {
            throw new InvalidOperationException("graph_not_linear");
        }
        // A wait node cannot be expressed as a plain executor chain, so a chain containing one is
        // rebuilt as a graph plan and run by the coordinator instead.
        if (plan.Nodes.Any(node => ReadNodeKind(node) == "wait"))
        {
            return CompileLinearWithWaits(plan, request, nodeHandler);
        }
        // Select runs lazily until ToArray, so validation and binding alternate node by node. An
        // invalid node throws after the nodes before it have already been bound.
        var bindings = plan.Nodes
            .Select(node =>
            {
                ValidateLinearNode(node);
                return BindNode(node, request, nodeHandler);
            })
            .ToArray();
        var start = BindStart();
        // The start executor feeds the first node, and the loop links each node to the next. For
        // bindings A, B, C this adds start→A, A→B and B→C.
        var builder = new WorkflowBuilder(start).AddEdge(start, bindings[0]);
        for (var index = 0; index < bindings.Length - 1; index++)
        {
            builder = builder.AddEdge(bindings[index], bindings[index + 1]);
        }
        // Only the last node produces workflow output, and it is the single entry in the terminal
        // map.
        var terminal = bindings[^1];
        var workflow = builder.WithOutputFrom(terminal).WithName("dramenex-vnext-linear").Build(validateOrphans: true);
        return new CompiledGraph(
            workflow,
            new Dictionary<string, string>(StringComparer.Ordinal) { [terminal.Id] = ReadNodeId(plan.Nodes[^1]) },
            new GraphExecutionState());
    }

    /// <summary>
    /// Rewrites a linear plan that contains waits into a graph plan with the same order, so the
    /// coordinator executes it. The nodes are cloned so they stay usable independently of the
    /// document they came from.
    /// </summary>
    private static CompiledGraph CompileLinearWithWaits(WorkflowVNextRunDispatcher.LinearPlan plan, WorkflowVNextMafRunRequest request, WorkflowVNextMafNodeHandler nodeHandler)
    {
        var nodes = plan.Nodes.Select(node => node.Clone()).ToArray();
        foreach (var node in nodes)
        {
            // Wait nodes get the graph-level wait check, and all other nodes keep the stricter
            // linear rules.
            if (ReadNodeKind(node) == "wait")
            {
                ValidateGraphNode(node, request.Graph);
            }
            else
            {
                ValidateLinearNode(node);
            }
        }
        // ToDictionary throws on a repeated node id, so a linear plan with duplicate ids cannot
        // reach the coordinator.
        var nodesById = nodes.ToDictionary(ReadNodeId, node => node, StringComparer.Ordinal);
        var outgoingByNode = nodes.ToDictionary(ReadNodeId, _ => new List<WorkflowVNextGraphExecution.Edge>(), StringComparer.Ordinal);
        var incomingByNode = nodes.ToDictionary(ReadNodeId, _ => new List<WorkflowVNextGraphExecution.Edge>(), StringComparer.Ordinal);
        var edges = new List<WorkflowVNextGraphExecution.Edge>(Math.Max(0, nodes.Length - 1));
        // Consecutive nodes are joined by "success" edges. For nodes a, w, b this yields a→w and
        // w→b, each recorded in the outgoing list of its source node and the incoming list of its
        // target node.
        for (var index = 0; index < nodes.Length - 1; index++)
        {
            var edge = new WorkflowVNextGraphExecution.Edge(
                ReadNodeId(nodes[index]),
                ReadNodeId(nodes[index + 1]),
                "success");
            edges.Add(edge);
            outgoingByNode[edge.From].Add(edge);
            incomingByNode[edge.To].Add(edge);
        }
        var incomingEdges = incomingByNode.ToDictionary(pair => pair.Key, static pair => (IReadOnlyList<WorkflowVNextGraphExecution.Edge>)pair.Value, StringComparer.Ordinal);
        var outgoingEdges = outgoingByNode.ToDictionary(pair => pair.Key, static pair => (IReadOnlyList<WorkflowVNextGraphExecution.Edge>)pair.Value, StringComparer.Ordinal);
        // The node array is passed twice. The first node's id and the last node's id are each
        // passed as a single-element list, matching the chain's single entry and single exit.
        var transformPlan = new WorkflowVNextGraphExecution.Plan(
            nodes,
            edges,
            nodes,
            new[] { ReadNodeId(nodes[0]) },
            new[] { ReadNodeId(nodes[^1]) },
            nodesById,
            incomingEdges,
            outgoingEdges);
        // Each wait node maps to the id of the node that follows it in the chain, or to null when
        // the wait is last. For a, w, b the map holds w→b; for a, w it holds w→null.
        var linearWaitContinuationNodeIds = new Dictionary<string, string?>(StringComparer.Ordinal);
        for (var index = 0; index < nodes.Length; index++)
        {
            if (ReadNodeKind(nodes[index]) == "wait")
            {
                linearWaitContinuationNodeIds[ReadNodeId(nodes[index])] = index + 1 < nodes.Length
                    ? ReadNodeId(nodes[index + 1])
                    : null;
            }
        }
        return CompileGraph(transformPlan, request, nodeHandler, linearWaitContinuationNodeIds);
    }

    /// <summary>
    /// Compiles a condition with two log branches. Both edges leave the condition, and the
    /// IsTrueBranch and IsFalseBranch predicates decide which log receives the condition's
    /// JsonObject output.
    /// </summary>
    private static CompiledGraph CompileConditionBranch(WorkflowVNextRunDispatcher.ConditionBranchPlan plan, WorkflowVNextMafRunRequest request, WorkflowVNextMafNodeHandler nodeHandler)
    {
        if (!WorkflowVNextRunDispatcher.IsSupportedCondition(plan.Condition)) throw new InvalidOperationException("condition_not_supported_by_vnext_executor");
        if (!WorkflowVNextRunDispatcher.IsValidLogNode(plan.TrueLog) || !WorkflowVNextRunDispatcher.IsValidLogNode(plan.FalseLog)) throw new InvalidOperationException("log_not_supported_by_vnext_executor");
        var condition = BindCondition(plan.Condition, request, nodeHandler);
        var trueLog = BindNode(plan.TrueLog, request, nodeHandler);
        var falseLog = BindNode(plan.FalseLog, request, nodeHandler);
        var start = BindStart();
        var workflow = new WorkflowBuilder(start)
            .AddEdge(start, condition)
            .AddEdge<JsonObject>(condition, trueLog, IsTrueBranch)
            .AddEdge<JsonObject>(condition, falseLog, IsFalseBranch)
            .WithOutputFrom(trueLog, falseLog)
            .WithName("dramenex-vnext-condition")
            .Build(validateOrphans: true);
        // Both logs are terminals, so whichever branch runs supplies the single result returned by
        // ExecuteAsync.
        return new CompiledGraph(
            workflow,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [trueLog.Id] = ReadNodeId(plan.TrueLog),
                [falseLog.Id] = ReadNodeId(plan.FalseLog),
            },
            new GraphExecutionState());
    }

    /// <summary>
    /// The whole graph runs inside one coordinator executor placed after the start executor. Node
    /// budget and node shapes are checked first, and each node is checked against the full request
    /// graph.
    /// </summary>
    private static CompiledGraph CompileGraph(WorkflowVNextGraphExecution.Plan plan, WorkflowVNextMafRunRequest request, WorkflowVNextMafNodeHandler nodeHandler, IReadOnlyDictionary<string, string?>? linearWaitContinuationNodeIds = null)
    {
        if (plan.Nodes.Count == 0 || plan.Nodes.Count > WorkflowVNextRunnerCapabilities.MaxNodes)
        {
            throw new InvalidOperationException("graph_node_budget_exceeded");
        }
        foreach (var node in plan.Nodes)
        {
            ValidateGraphNode(node, request.Graph);
        }
        var start = BindStart();
        // One execution state object is shared by the coordinator closure and the returned
        // CompiledGraph.
        var graphExecution = new GraphExecutionState();
        var coordinator = BindGraphCoordinator(plan, request, nodeHandler, graphExecution, linearWaitContinuationNodeIds);
        var workflow = new WorkflowBuilder(start)
            .AddEdge(start, coordinator)
            .WithOutputFrom(coordinator)
            .WithName("dramenex-vnext-graph")
            .Build(validateOrphans: true);
        return new CompiledGraph(
            workflow,
            new Dictionary<string, string>(StringComparer.Ordinal) { [coordinator.Id] = "graph" },
            graphExecution);
    }

    /// <summary>
    /// Binds a closure that hands every incoming envelope to RunEnvelopeAsync together with the
    /// plan, the shared state, the node handler and any wait continuations. The executor id is a
    /// fixed string, not a hash of a node id.
    /// </summary>
    private static ExecutorBinding BindGraphCoordinator(WorkflowVNextGraphExecution.Plan plan, WorkflowVNextMafRunRequest request, WorkflowVNextMafNodeHandler nodeHandler, GraphExecutionState graphExecution, IReadOnlyDictionary<string, string?>? linearWaitContinuationNodeIds)
    {
        const string executorId = "dramenex_vnext_graph_coordinator";
        Func<JsonObject, CancellationToken, ValueTask<JsonObject>> coordinator = (message, cancellationToken) =>
            RunEnvelopeAsync(request, plan, graphExecution, message, nodeHandler, linearWaitContinuationNodeIds, cancellationToken);
        return coordinator.BindAsExecutor(executorId);
    }

    /// <summary>
    /// Returns quietly when a node's kind is one the graph coordinator accepts, checking the
    /// configuration of kinds that carry one. An unrecognised kind throws
    /// "node_not_supported_by_vnext_executor".
    /// </summary>
    private static void ValidateGraphNode(JsonElement node, JsonElement graph)
    {
        var kind = ReadNodeKind(node);
        if (kind is "map" or "business-validation" or "log" or "workflow-extension-node")
        {
            ValidateLinearNode(node);
            return;
        }
        if (kind is "condition" or "human-approval" or "human-choice")
        {
            return;
        }
        if (kind == "wait")
        {
            if (!WorkflowVNextRunDispatcher.IsSupportedWaitNode(node))
            {
                throw new InvalidOperationException("wait_not_supported_by_vnext_executor");
            }
            return;
        }
        if (kind == "switch")
        {
            // A switch needs a "switch" object whose "value.path" is a non-blank string, whose
            // "cases" is an array and whose "defaultPort" is a string. A missing or mistyped
            // property rejects the node.
            if (!node.TryGetProperty("switch", out var rule)
                || rule.ValueKind != JsonValueKind.Object
                || !rule.TryGetProperty("value", out var value)
                || value.ValueKind != JsonValueKind.Object
                || !value.TryGetProperty("path", out var path)
                || path.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(path.GetString())
                || !rule.TryGetProperty("cases", out var cases)
                || cases.ValueKind != JsonValueKind.Array
                || !rule.TryGetProperty("defaultPort", out var defaultPort)
                || defaultPort.ValueKind != JsonValueKind.String)
            {
                throw new InvalidOperationException("switch_not_supported_by_vnext_executor");
            }
            return;
        }
        if (kind == "agent")
        {
            // Since && binds tighter than ||, a "completion" property is checked only when it is
            // present: it must then be a string listed in CompletionModes. Independently, the
            // resolved completion must be "sync" and the node must be a provider completion or a
            // workflow agent.
            if (node.TryGetProperty("completion", out var completion)
                && (completion.ValueKind != JsonValueKind.String
                    || !WorkflowVNextAgents.CompletionModes.Contains(completion.GetString() ?? string.Empty))
                || WorkflowVNextAgents.ResolveCompletion(node) != "sync"
                || !(WorkflowVNextAgents.IsProviderCompletion(node) || WorkflowVNextAgents.IsWorkflowAgent(node)))
            {
                throw new InvalidOperationException("agent_node_not_supported_by_vnext_executor");
            }
            return;
        }
        if (kind == "sdk-action")
        {
            // The operation must be a string listed in SdkOperations, so a missing operation, a
            // non-string value or an unknown name is rejected.
            if (!node.TryGetProperty("operation", out var sdkOperation)
                || sdkOperation.ValueKind != JsonValueKind.String
                || sdkOperation.GetString() is not { } operation
                || !WorkflowVNextDataflow.SdkOperations.Contains(operation))
            {
                throw new InvalidOperationException("sdk_action_not_supported_by_vnext_executor");
            }
            return;
        }
        if (kind is "sub-workflow" or "emit-event")
        {
            return;
        }
        if (kind is "mcp-tool" or "filesystem" or "target-command" or "command" or "notify" or "http-request")
        {
            return;
        }
        if (kind == "foreach")
        {
            // A foreach node must name its body node with a non-blank "foreach.bodyNodeId" string.
            if (!node.TryGetProperty("foreach", out var rule)
                || rule.ValueKind != JsonValueKind.Object
                || !rule.TryGetProperty("bodyNodeId", out var body)
                || body.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(body.GetString()))
            {
                throw new InvalidOperationException("foreach_node_invalid");
            }
            return;
        }
        if (kind == "parallel")
        {
            var diagnostics = new List<WorkflowDiagnostic>();
            // Diagnostics are only counted, not reported, so any diagnostic at all rejects the
            // node with one code.
            WorkflowVNextContract.ValidateParallelConfig(
                node,
                "/nodes/parallel",
                diagnostics);
            if (diagnostics.Count > 0)
            {
                throw new InvalidOperationException("parallel_node_not_supported_by_vnext_executor");
            }
            return;
        }
        if (kind == "retry")
        {
            // The retry subgraph is resolved before the policy check, and its return value is
            // discarded.
            WorkflowVNextRetrySubgraph.Resolve(graph, node);
            // The policy must be a JSON object whose maxAttempts reads as a 32-bit integer between
            // 1 and 20 inclusive. For example 3 passes, while 0, 21 or 2.5 are rejected.
            if (WorkflowVNextRetry.ResolvePolicy(node) is not { ValueKind: JsonValueKind.Object } retryPolicy
                || !retryPolicy.TryGetProperty("maxAttempts", out var maximum)
                || !maximum.TryGetInt32(out var attempts)
                || attempts < 1
                || attempts > 20)
            {
                throw new InvalidOperationException("retry_node_invalid");
            }
            return;
        }
        // Any kind the control node executor reports as supported passes without further checks
        // here.
        if (WorkflowVNextControlNodeExecutor.Supports(kind))
        {
            return;
        }
        throw new InvalidOperationException("node_not_supported_by_vnext_executor");
    }

    /// <summary>
    /// True only for a parallel node whose "parallel.role" is exactly "join"; a "fork-join" role
    /// does not count as a join.
    /// </summary>
    private static bool IsJoinNode(JsonElement node) =>
        ReadNodeKind(node) == "parallel"
        && node.TryGetProperty("parallel", out var parallel)
        && parallel.ValueKind == JsonValueKind.Object
        && parallel.TryGetProperty("role", out var role)
        && role.ValueKind == JsonValueKind.String
        && role.GetString() == "join";

    /// <summary>
    /// Falls back to "all" when the parallel object or its "joinPolicy" string is missing. The node
    /// kind is not checked here.
    /// </summary>
    private static string ReadJoinPolicy(JsonElement node) =>
        node.TryGetProperty("parallel", out var parallel)
        && parallel.ValueKind == JsonValueKind.Object
        && parallel.TryGetProperty("joinPolicy", out var policy)
        && policy.ValueKind == JsonValueKind.String
            ? policy.GetString() ?? "all"
            : "all";

    /// <summary>
    /// Falls back to "declaration" when the parallel object or its "resultOrdering" string is
    /// missing. Like the join policy, the node kind is not checked.
    /// </summary>
    private static string ReadResultOrdering(JsonElement node) =>
        node.TryGetProperty("parallel", out var parallel)
        && parallel.ValueKind == JsonValueKind.Object
        && parallel.TryGetProperty("resultOrdering", out var ordering)
        && ordering.ValueKind == JsonValueKind.String
            ? ordering.GetString() ?? "declaration"
            : "declaration";

    /// <summary>
    /// True for a parallel node whose role is "fork" or "fork-join", so a fork-join node counts as
    /// a fork but not as a join.
    /// </summary>
    private static bool IsForkNode(JsonElement node) =>
        ReadNodeKind(node) == "parallel"
        && node.TryGetProperty("parallel", out var parallel)
        && parallel.ValueKind == JsonValueKind.Object
        && parallel.TryGetProperty("role", out var role)
        && role.ValueKind == JsonValueKind.String
        && role.GetString() is "fork" or "fork-join";
}
