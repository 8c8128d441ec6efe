/*
 * Checks persisted workflow run records and graph fragments before the published-workflow runtime
 * acts on them. Two identity records accept a run as either a published-version run or a
 * draft-debug snapshot run. A resolver turns a retry node's target into an ordered chain of action
 * nodes. A projector checks client-facing artifact JSON against native artifact records. A
 * registry keeps one linked cancellation source per dispatching run. Every check throws, or
 * returns false, on any shape it does not accept.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal readonly record struct WorkflowVNextPublishedRunIdentity(string InstanceId, string VersionId)
{
    public static WorkflowVNextPublishedRunIdentity Require(CellWorkflowVNextRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // The draft case is tested first so it gets its own message before the general
        // published-version check.
        if (string.Equals(run.ExecutionSourceKind, "draft-snapshot", StringComparison.Ordinal))
            throw new InvalidOperationException("Draft-snapshot workflow runs are not supported by the published workflow runtime.");
        if (!string.Equals(run.ExecutionSourceKind, "published-version", StringComparison.Ordinal))
            throw new InvalidOperationException("The workflow run does not identify a published-version execution source.");

        var instanceId = run.InstanceId;
        var versionId = run.VersionId;
        // "winst_a1" passes, "winst_" fails the minimum length of 7, and "winst_a-b" fails because
        // '-' is not an ASCII letter or digit.
        if (instanceId is null || !HasIdentity(instanceId, "winst_", minimumLength: 7) ||
            versionId is null || !HasIdentity(versionId, "wver_", minimumLength: 6))
        {
            throw new InvalidOperationException("The published workflow run is missing a valid instance or version identity.");
        }
        // A published run may carry no draft source id, and its execution source id must equal the
        // version id.
        if (run.DraftExecutionSourceId is not null ||
            !string.Equals(run.ExecutionSourceId, versionId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The published workflow run has an inconsistent execution source identity.");
        }

        return new WorkflowVNextPublishedRunIdentity(instanceId, versionId);
    }

    /// <summary>
    /// Length must lie between the minimum and 200, and everything after the prefix must be ASCII
    /// letters or digits; IndexOfAnyExcept returns -1 when no other character appears.
    /// </summary>
    private static bool HasIdentity(string value, string prefix, int minimumLength) =>
        value.Length >= minimumLength &&
        value.Length <= 200 &&
        value.StartsWith(prefix, StringComparison.Ordinal) &&
        value.AsSpan(prefix.Length).IndexOfAnyExcept(
            "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789") < 0;
}

internal readonly record struct WorkflowVNextDraftExecutionIdentity(string DraftExecutionSourceId)
{
    public static WorkflowVNextDraftExecutionIdentity Require(CellWorkflowVNextRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var id = run.DraftExecutionSourceId;
        // A draft run needs kind draft-snapshot, trigger draft-debug, no instance or version, and
        // an execution source id equal to the snapshot id.
        if (!string.Equals(run.ExecutionSourceKind, "draft-snapshot", StringComparison.Ordinal) ||
            !string.Equals(run.TriggerKind, "draft-debug", StringComparison.Ordinal) ||
            run.InstanceId is not null || run.VersionId is not null ||
            string.IsNullOrWhiteSpace(id) ||
            !HasIdentity(id, "wdsnap_", minimumLength: 8) ||
            !string.Equals(run.ExecutionSourceId, id, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The workflow run does not identify a valid draft-debug snapshot.");
        }

        return new WorkflowVNextDraftExecutionIdentity(id);
    }

    /// <summary>
    /// Unlike the published check, this one limits length to 64 and tests only the prefix, not the
    /// characters after it.
    /// </summary>
    private static bool HasIdentity(string value, string prefix, int minimumLength) =>
        value.Length >= minimumLength &&
        value.Length <= 64 &&
        value.StartsWith(prefix, StringComparison.Ordinal);
}

internal static class WorkflowVNextRetrySubgraph
{
    internal const int MaxNodes = 16;
    /// <summary>
    /// Only nodes of these kinds may be retry targets or members of a retried chain.
    /// </summary>
    private static readonly HashSet<string> ActionKinds = new(StringComparer.Ordinal)
    {
        "sdk-action", "mcp-tool", "filesystem", "target-command", "command",
        "notify", "http-request", "agent", "custom-code", "workflow-extension-node"
    };

    /// <summary>Resolves the durable, deterministic action spine reachable from a retry node.</summary>
    internal static Plan Resolve(JsonElement graph, JsonElement retryNode)
    {
        // A graph that cannot be turned into a plan is rejected the same way as an unsupported
        // retry shape.
        if (!WorkflowVNextGraphExecution.TryCreatePlan(graph, out var graphPlan, out _) || graphPlan is null)
            throw Unsupported();
        return Resolve(graphPlan, retryNode);
    }

    /// <summary>
    /// Resolves the retry target into a chain of action nodes. When targetNodeIds is
    /// present it must contain the entry node and form a chain linked by success edges
    /// starting at the entry; otherwise the single target node is used. Malformed,
    /// outside, cyclic, duplicate, or otherwise unsupported shapes are rejected.
    /// </summary>
    internal static Plan Resolve(WorkflowVNextGraphExecution.Plan graphPlan, JsonElement retryNode)
    {
        if (retryNode.ValueKind != JsonValueKind.Object ||
            !retryNode.TryGetProperty("kind", out var kind) ||
            kind.ValueKind != JsonValueKind.String ||
            kind.GetString() != "retry" ||
            !retryNode.TryGetProperty("retry", out var configuration) ||
            configuration.ValueKind != JsonValueKind.Object)
        {
            throw Unsupported();
        }

        string entryId;
        // An explicit targetNodeId takes precedence; otherwise the target comes from
        // WorkflowVNextRetry.ResolveTarget.
        if (configuration.TryGetProperty("targetNodeId", out var exactTarget))
        {
            if (exactTarget.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(exactTarget.GetString()))
                throw Unsupported();
            entryId = exactTarget.GetString()!;
        }
        else
        {
            entryId = Dramenex.Contracts.Workflow.WorkflowVNextRetry.ResolveTarget(retryNode).TargetNodeId!;
        }
        // Also catches a null id from the fallback resolver.
        if (string.IsNullOrWhiteSpace(entryId)) throw Unsupported();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (configuration.TryGetProperty("targetNodeIds", out var selected))
        {
            if (selected.ValueKind != JsonValueKind.Array)
                throw Unsupported();
            foreach (var item in selected.EnumerateArray())
            {
                // Each listed id must be a distinct non-blank string, and a duplicate rejects the
                // whole selection.
                if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()) || !seen.Add(item.GetString()!))
                    throw Unsupported();
            }
        }
        // A missing or empty targetNodeIds array falls back to the entry node alone.
        if (seen.Count == 0) seen.Add(entryId);
        if (seen.Count > MaxNodes) throw Unsupported();
        if (!seen.Contains(entryId)) throw Unsupported();
        // An id absent from the graph gets retry_target_not_found instead of the unsupported
        // error.
        if (!graphPlan.NodesById.TryGetValue(entryId, out var retryTarget))
            throw new InvalidOperationException("retry_target_not_found");
        foreach (var id in seen)
        {
            if (!graphPlan.NodesById.TryGetValue(id, out var candidate))
                throw new InvalidOperationException("retry_target_not_found");
            if (!IsAction(candidate)) throw Unsupported();
        }

        var ids = seen;
        // A single target skips all edge checks.
        if (ids.Count == 1)
            return new Plan(entryId, new[] { retryTarget });

        // Walk along success edges from the entry. With ids {A,B,C} and success edges A→B, B→C and
        // C→D, the walk emits A, B, C, then stops at C because its only success edge leaves the
        // set.
        var acyclicOrder = new List<JsonElement>(ids.Count);
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        var current = entryId;
        while (true)
        {
            // Reaching an already emitted node means the chain loops back, so the shape is
            // rejected.
            if (!ids.Contains(current) || !emitted.Add(current))
                throw Unsupported();
            var node = graphPlan.NodesById[current];
            acyclicOrder.Add(node);
            // A node with no incoming or outgoing entry in the plan is treated as having no edges.
            var incoming = graphPlan.Incoming.TryGetValue(current, out var incomingEdges)
                ? incomingEdges
                : Array.Empty<WorkflowVNextGraphExecution.Edge>();
            // The entry may have at most one incoming edge.
            if (current == entryId && incoming.Count > 1) throw Unsupported();
            // Every non-entry member may only be reached from inside the subgraph.
            if (current != entryId && incoming.Any(edge => !ids.Contains(edge.From))) throw Unsupported();
            // Edges between members must use the success port.
            if (incoming.Any(edge => ids.Contains(edge.From) && edge.Port != "success"))
                throw Unsupported();
            var outgoing = graphPlan.Outgoing.TryGetValue(current, out var outgoingEdges)
                ? outgoingEdges
                : Array.Empty<WorkflowVNextGraphExecution.Edge>();
            var internalOutgoing = outgoing.Where(edge => ids.Contains(edge.To)).ToArray();
            // The continuation inside the subgraph must be a single success edge.
            if (internalOutgoing.Any(edge => edge.Port != "success") || internalOutgoing.Length > 1)
                throw Unsupported();
            // Only success edges leaving the set are counted, so edges on other ports may leave
            // from any member.
            var external = outgoing.Where(edge => !ids.Contains(edge.To) &&
                edge.Port == "success").ToArray();
            if (internalOutgoing.Length == 0)
            {
                // The last member may continue to at most one node outside the set.
                if (external.Length <= 1) break;
                throw Unsupported();
            }
            // A middle member may not also branch out of the set on success.
            if (external.Length != 0) throw Unsupported();
            current = internalOutgoing[0].To;
        }
        // A listed id that the walk never reached, because it is not on the chain from the entry,
        // rejects the selection.
        if (emitted.Count != ids.Count) throw Unsupported();
        return new Plan(entryId, acyclicOrder);
    }

    private static bool IsAction(JsonElement node) =>
        node.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String &&
        kind.GetString() is { } nodeKind && ActionKinds.Contains(nodeKind);

    private static InvalidOperationException Unsupported() =>
        new("retry_subgraph_not_supported");

    internal sealed record Plan(string EntryNodeId, IReadOnlyList<JsonElement> Nodes)
    {
        /// <summary>
        /// One node means a plain single-node retry.
        /// </summary>
        public bool IsSubgraph => Nodes.Count > 1;
    }
}

internal static class WorkflowVNextReviewArtifacts
{
    /// <summary>Converts a trusted internal artifact array to the client contract and withholds URLs.</summary>
    internal static bool TryProject(JsonNode? value, IReadOnlyList<WorkflowVNextSessionTurnArtifact>? native, out IReadOnlyList<WorkflowVNextSessionTurnArtifact> projected)
    {
        projected = Array.Empty<WorkflowVNextSessionTurnArtifact>();
        // More than 32 items on either side, a non-array value or a null native list fails, and
        // projected stays empty.
        if (value is not JsonArray array || native is null || array.Count > 32 || native.Count > 32) return false;
        var output = new List<WorkflowVNextSessionTurnArtifact>();
        var references = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in array)
        {
            // Any key outside the six allowed ones rejects the whole array.
            if (item is not JsonObject artifact ||
                artifact.Any(pair => pair.Key is not ("ref" or "name" or "size" or "mediaType" or "width" or "height")))
            {
                return false;
            }
            // Each ref must be a string and appear only once in the array.
            if (artifact["ref"] is not JsonValue referenceValue ||
                !referenceValue.TryGetValue<string>(out var reference) ||
                reference is null || !references.Add(reference))
                return false;
            // Exactly one native artifact must carry that ref; none or several reject the array.
            var matches = native.Where(itemValue => itemValue.Ref == reference).ToArray();
            if (matches.Length != 1) return false;
            var expected = matches[0];
            // Name, size and mediaType are always compared; width and height are compared only
            // when the client object has them.
            if (!Equal(artifact["name"], expected.Name) || !Equal(artifact["size"], expected.Size) ||
                !Equal(artifact["mediaType"], expected.MediaType) ||
                (artifact.ContainsKey("width") && !Equal(artifact["width"], expected.Width)) ||
                (artifact.ContainsKey("height") && !Equal(artifact["height"], expected.Height))) return false;
            // The output is built from the native record, not from the JSON values, with its Url
            // cleared.
            output.Add(expected with { Url = null });
        }
        projected = output;
        return true;
    }

    private static bool Equal<T>(JsonNode? node, T expected) =>
        JsonNode.DeepEquals(node, JsonSerializer.SerializeToNode(expected));
}

internal sealed class WorkflowVNextRunCancellationSignals
{
    /// <summary>
    /// Holds one cancellation source per run id while that run is dispatching.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CancellationTokenSource> active = new(StringComparer.Ordinal);

    /// <summary>Registers a cancellation lease linked to the parent dispatching lease.</summary>
    internal RunCancellationLease Register(string runId, CancellationToken dispatcherToken)
    {
        // Cancelling the dispatcher token also cancels this run's token.
        var source = CancellationTokenSource.CreateLinkedTokenSource(dispatcherToken);
        // A second registration for a running id is refused; its new source is disposed and the
        // existing lease stays in place.
        if (!active.TryAdd(runId, source))
        {
            source.Dispose();
            throw new InvalidOperationException("workflow_run_already_dispatching");
        }
        return new RunCancellationLease(this, runId, source);
    }

    internal bool Cancel(string runId)
    {
        if (!active.TryGetValue(runId, out var source)) return false;
        // Returns false when the run is not registered or its source was disposed between lookup
        // and cancel.
        try { source.Cancel(); } catch (ObjectDisposedException) { return false; }
        return true;
    }
    private void Remove(string runId, CancellationTokenSource source)
    {
        // Removes the entry only if it still holds this same source, so a later registration under
        // the same id is not removed.
        active.TryRemove(new KeyValuePair<string, CancellationTokenSource>(runId, source));
        source.Dispose();
    }

    internal sealed class RunCancellationLease(
        WorkflowVNextRunCancellationSignals owner,
        string runId,
        CancellationTokenSource source) : IDisposable
    {
        internal CancellationToken Token => source.Token;
        /// <summary>
        /// Disposing the lease removes and disposes the source, after which reading Token throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose() => owner.Remove(runId, source);
    }
}
