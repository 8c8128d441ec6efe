/*
 * Plans and applies recovery commands against a JSON run history: retrying a failed node, retrying
 * a subtree, resuming from a checkpoint, cloning a run with new inputs, or replaying an event.
 * Preview checks the command's shape, then authority and instance state, then that the run ids
 * match, then scans clone inputs for secrets. It then sorts each graph node that has an id into a
 * rerun or skip row, derives side-effect risks from node kinds, attempts and receipts, and
 * requires explicit acknowledgement while any risk remains. Execute first looks up the command's
 * idempotency key in a recovery store and returns any stored result. Otherwise it previews and
 * writes new run, attempt, log and delivery records into the store, leaving the supplied history
 * untouched. All JSON reads go through lenient helpers that return null or empty when a property
 * is missing or has the wrong type.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// vNext recovery contract helpers.
/// </summary>
public static class WorkflowVNextRecovery
{
    public const string EventType = "dramenex.workflow.vnext.run.recovery";
    /// <summary>
    /// Authorize rejects any command whose capabilities array lacks this exact string, compared
    /// ordinally.
    /// </summary>
    public const string Capability = "recover";
    public const string CommandPrefix = "wrecov_";

    /// <summary>
    /// The five command kinds that ComputeAffectedNodes has branches for. CommandSet is built from
    /// this list, so a kind added here passes ValidateCommand, but ComputeAffectedNodes still
    /// returns unknown_recovery_command for it until it gets a branch.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands = new[] {
        "retry-failed-node", "retry-subtree", "resume-checkpoint", "clone-replay", "event-replay",
    };

    /// <summary>
    /// Ordinal lookup, so case matters: "Retry-Subtree" is rejected as an unknown command.
    /// </summary>
    public static readonly IReadOnlySet<string> CommandSet = new HashSet<string>(Commands, StringComparer.Ordinal);

    /// <summary>
    /// The five values that affected-node rows carry in Action. Only rerun, resume-incomplete and
    /// replay-event lead to new attempts in Execute; the two skip values only report.
    /// </summary>
    public static readonly IReadOnlyList<string> Actions = new[] {
        "rerun", "skip-completed", "skip-upstream", "resume-incomplete", "replay-event",
    };

    /// <summary>
    /// The five codes that RiskFor can return. A command acknowledges them through
    /// acknowledgedRisks, either by bare code or as "code:nodeId".
    /// </summary>
    public static readonly IReadOnlyList<string> RiskCodes = new[] {
        "missing-receipt", "missing-idempotency", "outcome-unknown", "claimed-receipt", "side-effect-without-key",
    };

    /// <summary>Node kinds that would have side effects on rerun.</summary>
    public static readonly IReadOnlySet<string> SideEffectNodeKinds = new HashSet<string>(
        new[] { "http-request", "notify", "emit-event", "mcp-tool", "filesystem", "target-command", "agent", "sub-workflow", "custom-code" }, StringComparer.Ordinal);

    /// <summary>
    /// Matched against both an attempt's state and its outcome, so an attempt with state "running"
    /// but outcome "timed-out" still counts as failed.
    /// </summary>
    public static readonly IReadOnlySet<string> FailedAttemptStates = new HashSet<string>(
        new[] { "failed", "timed-out", "denied", "outcome-unknown" }, StringComparer.Ordinal);

    /// <summary>
    /// Only an attempt's state is matched against this set; IsCompletedAttempt checks the outcome
    /// separately against the literals "success" and "skipped".
    /// </summary>
    public static readonly IReadOnlySet<string> CompletedAttemptStates = new HashSet<string>(
        new[] { "succeeded", "skipped" }, StringComparer.Ordinal);

    public static bool IsCommand(string? kind) => kind != null && CommandSet.Contains(kind);

    /// <summary>
    /// RiskFor returns null at once for any node whose kind is not in SideEffectNodeKinds, so only
    /// these kinds can ever require acknowledgement.
    /// </summary>
    public static bool IsSideEffectNodeKind(string? kind) => kind != null && SideEffectNodeKinds.Contains(kind);

    /// <summary>
    /// Case-insensitive and compiled once. It matches credential-shaped text such as known token
    /// prefixes, a PEM private-key header, or a bearer scheme followed by a token.
    /// ContainsSecretValue tests every string value in clone inputs against it.
    /// </summary>
    private static readonly Regex SecretShape = new(
        "sk_live_[A-Za-z0-9]+|ghp_[A-Za-z0-9]+|github_pat_[A-Za-z0-9_]+|gho_[A-Za-z0-9]+|xox[baprs]-|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\\s+[A-Za-z0-9._\\-]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    // ---- Helpers --------------------------------------------------------

    public static string? CommandIdempotencyKey(JsonElement command)
    {
        // A caller-supplied key is used exactly as given, so two different commands that share a
        // key resolve to the same stored result in Execute.
        var provided = StringProp(command, "idempotencyKey");
        if (!string.IsNullOrWhiteSpace(provided)) return provided;
        // Missing parts become empty strings and a missing nodeId becomes "*". For example, runId
        // "r1", kind "retry-subtree", no nodeId and no cursor give "r1:retry-subtree:*:". An
        // eventCursor takes precedence over a deliveryKey for the last segment.
        var kind = StringProp(command, "kind") ?? "";
        var runId = StringProp(command, "runId") ?? "";
        var nodeId = StringProp(command, "nodeId") ?? "*";
        var cursor = StringProp(command, "eventCursor") ?? StringProp(command, "deliveryKey") ?? "";
        return $"{runId}:{kind}:{nodeId}:{cursor}";
    }

    // ---- Validation -----------------------------------------------------

    public static List<WorkflowDiagnostic> ValidateCommand(JsonElement command, string path = "/command")
    {
        // Collects every problem instead of stopping at the first one. The only early return is
        // for a non-object command, because none of the property checks can run on it.
        var diagnostics = new List<WorkflowDiagnostic>();
        if (command.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_recovery_command", "Recovery command must be an object.", path));
            return diagnostics;
        }

        // StringProp returns null for a non-string kind, so a numeric or missing kind becomes ""
        // and is reported as unknown.
        var kind = StringProp(command, "kind") ?? "";
        if (!IsCommand(kind))
        {
            diagnostics.Add(Error("unknown_recovery_command", "Unknown recovery command '" + kind + "'.", path + "/kind"));
        }
        if (string.IsNullOrWhiteSpace(StringProp(command, "runId")))
        {
            diagnostics.Add(Error("missing_recovery_run", "Recovery commands require runId.", path + "/runId"));
        }
        // RetryInRun also contains resume-checkpoint, so at this stage that kind must carry a
        // nodeId as well.
        if (RetryInRun.Contains(kind) && string.IsNullOrWhiteSpace(StringProp(command, "nodeId")))
        {
            diagnostics.Add(Error("missing_recovery_node", kind + " requires nodeId.", path + "/nodeId"));
        }
        // ObjectProp only accepts a JSON object, so inputs given as an array, string or null fail
        // this check.
        if (kind == "clone-replay" && !ObjectProp(command, "inputs").HasValue)
        {
            diagnostics.Add(Error("missing_recovery_inputs", "clone-replay requires new inputs.", path + "/inputs"));
        }
        if (kind == "event-replay")
        {
            if (string.IsNullOrWhiteSpace(StringProp(command, "deliveryKey")))
            {
                diagnostics.Add(Error("missing_recovery_delivery_key", "event-replay requires a delivery key so replay stays idempotent.", path + "/deliveryKey"));
            }
            // Either a string eventCursor or an events array is enough. Only their presence is
            // checked here, not their contents.
            if (StringProp(command, "eventCursor") == null &&
                !ArrayProp(command, "events", out _))
            {
                diagnostics.Add(Error("missing_recovery_event_cursor", "event-replay requires eventCursor or events.", path + "/eventCursor"));
            }
        }
        // acknowledgeRisk is optional; when it is present it must be a JSON boolean, because
        // AcknowledgementError reads it through BoolProp, which ignores other types.
        if (command.TryGetProperty("acknowledgeRisk", out var ack))
        {
            var kindJs = ack.ValueKind;
            if (kindJs != JsonValueKind.True && kindJs != JsonValueKind.False)
            {
                diagnostics.Add(Error("invalid_recovery_acknowledgement", "acknowledgeRisk must be a boolean.", path + "/acknowledgeRisk"));
            }
        }
        // A JSON null is accepted as an absent list. StringList later drops non-string or blank
        // entries, so their contents are not checked here.
        if (command.TryGetProperty("acknowledgedRisks", out var ackRisks))
        {
            var kindJs = ackRisks.ValueKind;
            if (kindJs != JsonValueKind.Array && kindJs != JsonValueKind.Undefined && kindJs != JsonValueKind.Null)
            {
                diagnostics.Add(Error("invalid_recovery_acknowledgement", "acknowledgedRisks must be an array of risk codes.", path + "/acknowledgedRisks"));
            }
        }

        return diagnostics;
    }

    public static WorkflowVNextRecoveryPreview Preview(JsonElement command, JsonElement history)
    {
        // All validation diagnostics are computed, but only the first one becomes the preview's
        // Error.
        var commandDiagnostics = ValidateCommand(command, "/command");
        if (commandDiagnostics.Count > 0)
        {
            // The checks run in a fixed order: shape, authority, run match, clone secrets,
            // affected nodes, acknowledgement. The first failure returns a preview with empty node
            // and risk lists.
            return FailPreview(command, history, commandDiagnostics[0]);
        }

        // Authorize runs before any graph work, so a caller without the capability or in the wrong
        // account gets no node listing.
        var authorityDiagnostic = Authorize(command, history);
        if (authorityDiagnostic is not null)
        {
            return FailPreview(command, history, authorityDiagnostic);
        }

        var commandRunId = StringProp(command, "runId");
        var historyRunId = StringProp(ObjectProp(history, "run"), "id");
        // The mismatch is reported only when both ids are present. A history without run.id
        // accepts any runId that passed validation.
        if (commandRunId != null && historyRunId != null && commandRunId != historyRunId)
        {
            return FailPreview(command, history, Error("recovery_run_mismatch", "Command runId does not match history run.", "/command/runId"));
        }

        // CloneInputSecretError returns null for every kind except clone-replay.
        var cloneSecretDiagnostic = CloneInputSecretError(command);
        if (cloneSecretDiagnostic is not null)
        {
            return FailPreview(command, history, cloneSecretDiagnostic);
        }

        var kind = StringProp(command, "kind");
        // Clone and event replays start a fresh run, so ComputeAffectedNodes ignores the origin's
        // attempts and receipts and treats each side-effect node as lacking a receipt.
        var newRun = kind == "clone-replay" || kind == "event-replay";
        var affectedResult = ComputeAffectedNodes(command, history, newRun);
        if (affectedResult.error is not null)
        {
            return FailPreview(command, history, affectedResult.error);
        }

        var affected = affectedResult.nodes;
        // Keeps the graph order of affected rows. These are the same three actions that Execute
        // turns into new attempts, so the two lists match.
        var rerunNodeIds = affected.Where(row => row.Action == "rerun" || row.Action == "resume-incomplete" || row.Action == "replay-event")
            .Select(row => row.NodeId).ToArray();
        var risks = CollectRisks(affected);
        // Risks come only from rows that would run again, so skipped nodes never need
        // acknowledgement.
        var ackError = AcknowledgementError(command, risks);
        var preserveAttemptIds = PreserveAttemptIds(history);
        // The origin run id prefers the history's run.id. For a new run, LinkedRunId is the
        // command's own linkedRunId, which can be null here; Execute then draws one from the
        // store.
        var linkedRunId = historyRunId ?? commandRunId;
        var outputLinked = newRun ? StringProp(command, "linkedRunId") : linkedRunId;

        // Unlike FailPreview, an acknowledgement failure returns the full affected list and risks,
        // so the caller can see which codes and nodes it has to acknowledge.
        if (ackError is not null)
        {
            return new WorkflowVNextRecoveryPreview(
                Ok: false,
                Command: kind ?? "",
                OriginRunId: linkedRunId,
                LinkedRunId: outputLinked,
                AffectedNodes: affected,
                RerunNodeIds: rerunNodeIds,
                PreserveAttemptIds: preserveAttemptIds,
                Risks: risks,
                RequiresAcknowledgement: true,
                HistoryImmutable: true,
                Error: ackError);
        }

        return new WorkflowVNextRecoveryPreview(
            Ok: true,
            Command: kind ?? "",
            OriginRunId: linkedRunId,
            LinkedRunId: outputLinked,
            AffectedNodes: affected,
            RerunNodeIds: rerunNodeIds,
            PreserveAttemptIds: preserveAttemptIds,
            Risks: risks,
            RequiresAcknowledgement: false,
            HistoryImmutable: true,
            Error: null);
    }

    public static WorkflowVNextRecoveryResult Execute(JsonElement command, JsonElement history, InMemoryRecoveryStore? store = null)
    {
        // Without a store, a fresh one is seeded from the history. Its idempotency and delivery
        // records then last only for this call, so repeat detection needs the caller to pass the
        // same store again.
        var ownStore = store ?? InMemoryRecoveryStore.FromHistory(history);
        var idempotencyKey = CommandIdempotencyKey(command);
        // The lookup comes before Preview. A repeated key returns the stored result with Reused
        // set, and no new records or ids are created.
        var reused = ownStore.GetCommand(idempotencyKey);
        if (reused is not null)
        {
            return reused with { Ok = true, Applied = true, Reused = true, HistoryImmutable = true };
        }

        // A failed preview writes nothing to the store and is not recorded under the idempotency
        // key, so the same command can be retried after the cause is fixed.
        var preview = Preview(command, history);
        if (!preview.Ok)
        {
            return new WorkflowVNextRecoveryResult(
                Ok: false,
                Applied: false,
                Reused: false,
                Command: preview.Command,
                OriginRunId: preview.OriginRunId,
                LinkedRunId: preview.LinkedRunId,
                LinkedAttemptIds: Array.Empty<string>(),
                AffectedNodes: preview.AffectedNodes,
                RerunNodeIds: preview.RerunNodeIds,
                PreserveAttemptIds: preview.PreserveAttemptIds,
                HistoryAttempts: ownStore.ListAttempts(),
                HistoryLogs: ownStore.ListLogs(),
                Risks: preview.Risks,
                HistoryImmutable: true,
                RecoveryCommandId: null,
                Error: preview.Error);
        }

        var originRunId = preview.OriginRunId;
        // In-run kinds keep attempts and the log on the origin run; only the two replay kinds
        // below replace linkedRunId with a new run.
        var linkedRunId = originRunId;
        var kind = StringProp(command, "kind");
        if (kind == "clone-replay")
        {
            // An explicit linkedRunId from the command is used as is; otherwise the store's
            // counter supplies one.
            linkedRunId = StringProp(command, "linkedRunId") ?? ownStore.NextRunId();
            var inputs = ObjectProp(command, "inputs");
            // The clone's run record also gets clonedFromRunId and a verbatim copy of the inputs
            // object. The inputs have already passed the secret scan in Preview.
            var cloneRun = RunRecord(linkedRunId, command, history, originRunId, kind, writer =>
            {
                writer.WriteString("clonedFromRunId", originRunId ?? "");
                if (inputs is { } inputsElement)
                {
                    writer.WritePropertyName("inputSnapshot");
                    inputsElement.WriteTo(writer);
                }
            });
            ownStore.PutRun(cloneRun);
        }
        else if (kind == "event-replay")
        {
            var deliveryKey = StringProp(command, "deliveryKey") ?? "";
            // Deduplication by delivery key comes on top of command-key idempotency. A second
            // command with a different idempotency key but the same deliveryKey reuses the earlier
            // linked run and attempts instead of creating new ones.
            var previousDelivery = ownStore.GetDelivery(deliveryKey);
            if (previousDelivery is { } prior)
            {
                var priorLinkedRunId = StringProp(prior, "linkedRunId");
                // These come back out of the record that DeliveryRecord wrote, through the same
                // property names: linkedRunId and linkedAttemptIds.
                var priorAttempts = StringList(prior, "linkedAttemptIds");
                var replayed = new WorkflowVNextRecoveryResult(
                    Ok: true,
                    Applied: true,
                    Reused: true,
                    Command: kind,
                    OriginRunId: originRunId,
                    LinkedRunId: priorLinkedRunId,
                    LinkedAttemptIds: priorAttempts,
                    AffectedNodes: preview.AffectedNodes,
                    RerunNodeIds: preview.RerunNodeIds,
                    PreserveAttemptIds: preview.PreserveAttemptIds,
                    HistoryAttempts: ownStore.ListAttempts(),
                    HistoryLogs: ownStore.ListLogs(),
                    Risks: preview.Risks,
                    HistoryImmutable: true,
                    RecoveryCommandId: null,
                    Error: null);
                // Storing the reused result under this command's key lets a later identical
                // command hit the fast path at the top of Execute.
                ownStore.PutCommand(idempotencyKey, replayed);
                return replayed;
            }

            linkedRunId = StringProp(command, "linkedRunId") ?? ownStore.NextRunId();
            var eventRun = RunRecord(linkedRunId, command, history, originRunId, kind, writer =>
            {
                writer.WriteString("deliveryKey", deliveryKey);
                var cursor = StringProp(command, "eventCursor");
                if (cursor != null) writer.WriteString("eventCursor", cursor);
            });
            ownStore.PutRun(eventRun);
        }

        // The command id is taken before any attempts, so each attempt record and the log entry
        // can point back to it through recoveryCommandId.
        var commandId = ownStore.NextCommandId();
        var linkedAttemptIds = new List<string>();
        var allNodes = IndexNodes(ObjectProp(history, "graph"));
        foreach (var row in preview.AffectedNodes)
        {
            // Skip rows only report; they create no attempts.
            if (row.Action is not ("rerun" or "resume-incomplete" or "replay-event"))
            {
                continue;
            }

            var attemptId = ownStore.NextAttemptId();
            // Replay rows are computed with empty attempt history, so they always get attempt
            // number 1. In-run rows continue from the latest attempt: a node whose latest
            // attemptNumber was 2 gets 3.
            var attemptNumber = row.NextAttemptNumber ?? 1;
            // Attempts of a clone or event replay belong to the new run; retries and resumes add
            // attempts to the origin run.
            var attemptRunId = (kind == "clone-replay" || kind == "event-replay") ? linkedRunId : originRunId;
            allNodes.TryGetValue(row.NodeId, out var node);
            // The node kind comes from the graph, not from the affected row. A node id missing
            // from the graph leaves node as default, and the attempt is then written without a
            // kind.
            var attempt = AttemptRecord(attemptId, attemptRunId ?? "", row.NodeId, attemptNumber, row.OriginalAttemptId, commandId, originRunId, StringProp(node, "kind"));
            ownStore.PutAttempt(attempt);
            linkedAttemptIds.Add(attemptId);
        }

        // One lifecycle log entry per applied command. The event kind is "run-queued" for
        // clone-replay, "trigger-received" for event-replay, and "retry-scheduled" for the three
        // in-run kinds.
        ownStore.PutLog(LogRecord(ownStore.NextLogId(), linkedRunId ?? "", originRunId, commandId,
            kind == "clone-replay" ? "run-queued" : kind == "event-replay" ? "trigger-received" : "retry-scheduled",
            preview.RerunNodeIds));

        // The delivery record is written only after the attempts exist, so it can list their ids
        // for later duplicate deliveries.
        if (kind == "event-replay")
        {
            var deliveryKey = StringProp(command, "deliveryKey") ?? "";
            ownStore.PutDelivery(deliveryKey, DeliveryRecord(deliveryKey, linkedRunId, originRunId, linkedAttemptIds));
        }

        // HistoryAttempts and HistoryLogs are read from the store after the writes above, so they
        // include the new records.
        var applied = new WorkflowVNextRecoveryResult(
            Ok: true,
            Applied: true,
            Reused: false,
            Command: kind ?? "",
            OriginRunId: originRunId,
            LinkedRunId: linkedRunId,
            LinkedAttemptIds: linkedAttemptIds,
            AffectedNodes: preview.AffectedNodes,
            RerunNodeIds: preview.RerunNodeIds,
            PreserveAttemptIds: preview.PreserveAttemptIds,
            HistoryAttempts: ownStore.ListAttempts(),
            HistoryLogs: ownStore.ListLogs(),
            Risks: preview.Risks,
            HistoryImmutable: true,
            RecoveryCommandId: commandId,
            Error: null);
        // Storing the result under the idempotency key lets a repeat of this command return it
        // without writing again.
        ownStore.PutCommand(idempotencyKey, applied);
        return applied;
    }

    /// <summary>
    /// Lets callers create one store and pass it to several Execute calls, so idempotency and
    /// delivery records are shared across them.
    /// </summary>
    public static InMemoryRecoveryStore CreateStore(JsonElement history) => InMemoryRecoveryStore.FromHistory(history);

    // ---- Affected selection & classification ---------------------------

    private static (IReadOnlyList<WorkflowVNextRecoveryAffectedNode> nodes, WorkflowDiagnostic? error) ComputeAffectedNodes(
        JsonElement command, JsonElement history, bool newRun)
    {
        // A history without a graph object yields default, which EnumerateObjects turns into an
        // empty list, leaving nothing to classify.
        var nodes = EnumerateObjects(ObjectProp(history, "graph") ?? default, "nodes");
        var edges = EnumerateObjects(ObjectProp(history, "graph") ?? default, "edges");
        // If two nodes share an id, the later one wins here.
        var nodeById = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var node in nodes)
        {
            var id = StringProp(node, "id");
            if (id is not null) nodeById[id] = node;
        }

        // Replay kinds look at the graph alone: emptying attempts and receipts makes every node
        // look as if it never ran.
        var attempts = newRun ? Array.Empty<JsonElement>() : EnumerateObjects(history, "attempts");
        var receipts = newRun ? Array.Empty<JsonElement>() : EnumerateObjects(history, "receipts");
        // latest holds the highest-numbered attempt for each node. receiptIndex holds the receipt
        // for each node, filled in from attempts where no explicit receipt exists.
        var latest = LatestAttempts(attempts);
        var receiptIndex = IndexReceipts(receipts, attempts);

        var kind = StringProp(command, "kind");
        var commandNodeId = StringProp(command, "nodeId");
        var affected = new List<WorkflowVNextRecoveryAffectedNode>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Each node id appears at most once in the result, and the first row pushed for it wins.
        // That is why each branch pushes its target node before the rest of the graph. Blank ids
        // are dropped.
        void Push(WorkflowVNextRecoveryAffectedNode row)
        {
            if (string.IsNullOrWhiteSpace(row.NodeId) || !seen.Add(row.NodeId)) return;
            affected.Add(row);
        }

        // Only the named node reruns. Every other node gets a skip row that says whether it lies
        // downstream of the failed node or not.
        if (kind == "retry-failed-node")
        {
            if (commandNodeId is null || !nodeById.TryGetValue(commandNodeId, out var failedNode))
            {
                return (Array.Empty<WorkflowVNextRecoveryAffectedNode>(),
                    Error("unknown_recovery_node", "Node '" + commandNodeId + "' is not in the graph.", "/command/nodeId"));
            }

            // The latest attempt must be failed by state or outcome. A node that never ran leaves
            // failedAttempt as default, and IsFailedAttempt then returns false.
            latest.TryGetValue(commandNodeId, out var failedAttempt);
            if (!IsFailedAttempt(failedAttempt))
            {
                return (Array.Empty<WorkflowVNextRecoveryAffectedNode>(),
                    Error("recovery_node_not_failed", "retry-failed-node requires a failed node attempt.", "/command/nodeId"));
            }

            receiptIndex.TryGetValue(commandNodeId, out var failedReceipt);
            Push(ClassifyRerun(failedNode, failedAttempt, failedReceipt, "failed-node", newRun));
            var failedDescendants = Descendants(commandNodeId, edges);
            foreach (var node in nodes)
            {
                var nodeId = StringProp(node, "id");
                if (nodeId is null || nodeId == commandNodeId) continue;
                latest.TryGetValue(nodeId, out var att);
                // Any node that is not a descendant is labelled "upstream", including siblings in
                // other branches. ClassifySkip still reports skip-completed for nodes whose latest
                // attempt completed.
                Push(ClassifySkip(node, att, failedDescendants.Contains(nodeId) ? "downstream" : "upstream"));
            }
        }
        else if (kind == "retry-subtree")
        {
            // retry-subtree reruns the named node and everything reachable from it, unless a node
            // both completed and has a completed receipt.
            if (commandNodeId is null || !nodeById.TryGetValue(commandNodeId, out _))
            {
                return (Array.Empty<WorkflowVNextRecoveryAffectedNode>(),
                    Error("unknown_recovery_node", "Node '" + commandNodeId + "' is not in the graph.", "/command/nodeId"));
            }

            // Descendants leaves out the start node unless a cycle leads back to it, so the node
            // is added explicitly.
            var subtree = Descendants(commandNodeId, edges);
            subtree.Add(commandNodeId);
            // The root comes first, then descendants in graph node order. Ids reachable only
            // through edges but missing from nodes are never added.
            var ordered = new List<string> { commandNodeId };
            foreach (var node in nodes)
            {
                var id = StringProp(node, "id");
                if (id is null || id == commandNodeId || !subtree.Contains(id)) continue;
                ordered.Add(id);
            }

            foreach (var id in ordered)
            {
                if (!nodeById.TryGetValue(id, out var node)) continue;
                latest.TryGetValue(id, out var attempt);
                receiptIndex.TryGetValue(id, out var receipt);
                // Both conditions are needed. A node whose attempt succeeded but which has no
                // receipt, or whose receipt status is "started", is rerun instead of skipped.
                if (IsCompletedAttempt(attempt) && IsCompletedReceipt(receipt))
                {
                    Push(ClassifySkip(node, attempt, "completed-receipt"));
                    continue;
                }

                // Subtree nodes with no attempt get attempt number 1 and no original attempt. The
                // root is labelled rerun and descendants resume-incomplete. RiskFor gets a default
                // attempt, so these rows carry no risk.
                if (attempt.ValueKind != JsonValueKind.Object)
                {
                    Push(new WorkflowVNextRecoveryAffectedNode(
                        NodeId: id,
                        Action: id == commandNodeId ? "rerun" : "resume-incomplete",
                        Reason: "never-ran",
                        Risk: RiskFor(node, default, receipt, newRun),
                        ReceiptStatus: ReceiptStatus(receipt),
                        OriginalAttemptId: null,
                        NextAttemptNumber: 1));
                    continue;
                }

                Push(ClassifyRerun(node, attempt, receipt, id == commandNodeId ? "subtree-root" : "subtree-descendant", newRun));
            }

            // Every node outside the subtree is reported as an upstream skip, whether or not it is
            // an ancestor of the root.
            foreach (var node in nodes)
            {
                var id = StringProp(node, "id");
                if (id is null || subtree.Contains(id)) continue;
                latest.TryGetValue(id, out var attempt);
                Push(ClassifySkip(node, attempt, "upstream"));
            }
        }
        else if (kind == "resume-checkpoint")
        {
            // For this kind the nodeId is optional in this method; when it is given it must name a
            // graph node.
            if (commandNodeId != null && !nodeById.ContainsKey(commandNodeId))
            {
                return (Array.Empty<WorkflowVNextRecoveryAffectedNode>(),
                    Error("unknown_recovery_node", "Node '" + commandNodeId + "' is not in the graph.", "/command/nodeId"));
            }

            // A checkpoint in the history takes precedence over one supplied in the command.
            var cp = ObjectProp(history, "checkpoint");
            var remainingIds = new HashSet<string>(
                RemainingFromCheckpoint(cp ?? ObjectProp(command, "checkpoint"), command, nodes, latest),
                StringComparer.Ordinal);
            foreach (var node in nodes)
            {
                var id = StringProp(node, "id");
                if (id is null) continue;
                latest.TryGetValue(id, out var attempt);
                receiptIndex.TryGetValue(id, out var receipt);
                // A node is resumed only if it is in the remaining set. Its next attempt number
                // continues from the latest attempt, or is 1 if it never ran.
                if (remainingIds.Contains(id))
                {
                    Push(new WorkflowVNextRecoveryAffectedNode(
                        NodeId: id,
                        Action: "resume-incomplete",
                        Reason: "checkpoint-remaining",
                        Risk: RiskFor(node, attempt, receipt, newRun),
                        ReceiptStatus: ReceiptStatus(receipt),
                        OriginalAttemptId: StringProp(attempt, "id"),
                        NextAttemptNumber: NextAttemptNumber(attempt)));
                }
                else
                {
                    // ClassifySkip treats the "checkpoint-complete" reason as completed, so these
                    // rows read skip-completed even when the node has no attempt at all.
                    Push(ClassifySkip(node, attempt, "checkpoint-complete"));
                }
            }
        }
        else if (kind == "clone-replay")
        {
            // Every graph node with an id reruns from attempt 1 in the new run. Any side-effect
            // node therefore carries missing-receipt, and a clone of such a graph needs
            // acknowledgement.
            foreach (var node in nodes)
            {
                var id = StringProp(node, "id");
                if (id is null) continue;
                Push(new WorkflowVNextRecoveryAffectedNode(
                    NodeId: id,
                    Action: "rerun",
                    Reason: "clone-new-run",
                    Risk: RiskFor(node, default, default, true),
                    ReceiptStatus: null,
                    OriginalAttemptId: null,
                    NextAttemptNumber: 1));
            }
        }
        else if (kind == "event-replay")
        {
            // Entry nodes are those no edge points to. With edges a→b and b→c, only a replays and
            // b and c are skipped; a node with no edges at all is also an entry.
            var start = StartNodes(nodes, edges);
            foreach (var node in nodes)
            {
                var id = StringProp(node, "id");
                if (id is null) continue;
                latest.TryGetValue(id, out var attempt);
                receiptIndex.TryGetValue(id, out var receipt);
                if (start.Contains(id))
                {
                    // Because newRun made latest and receiptIndex empty, the attempt and receipt
                    // here are default: OriginalAttemptId is null, NextAttemptNumber is 1, and
                    // side-effect entries carry missing-receipt.
                    Push(new WorkflowVNextRecoveryAffectedNode(
                        NodeId: id,
                        Action: "replay-event",
                        Reason: "event-entry",
                        Risk: RiskFor(node, attempt, receipt, true),
                        ReceiptStatus: ReceiptStatus(receipt),
                        OriginalAttemptId: StringProp(attempt, "id"),
                        NextAttemptNumber: NextAttemptNumber(attempt)));
                }
                else
                {
                    Push(ClassifySkip(node, attempt, "not-event-entry"));
                }
            }
        }
        else
        {
            return (Array.Empty<WorkflowVNextRecoveryAffectedNode>(),
                Error("unknown_recovery_command", "Unknown recovery command '" + kind + "'.", "/command/kind"));
        }

        return (affected, null);
    }

    private static WorkflowDiagnostic? Authorize(JsonElement command, JsonElement history)
    {
        // A missing instance or run becomes a default element, so every lookup on it below returns
        // null and its check is passed over.
        var instance = ObjectProp(history, "instance") ?? default;
        var run = ObjectProp(history, "run") ?? default;
        var actorCaps = StringList(command, "capabilities");
        if (!actorCaps.Contains(Capability, StringComparer.Ordinal))
        {
            return Error("recovery_unauthorized", "Recovery requires the recover capability.", "/capabilities");
        }

        var commandAccount = StringProp(command, "accountId");
        // The run's accountId wins over the instance's. A mismatch is raised only when both the
        // command and the history name an account.
        var scopedAccount = StringProp(run, "accountId") ?? StringProp(instance, "accountId");
        if (commandAccount != null && scopedAccount != null && commandAccount != scopedAccount)
        {
            return Error("recovery_account_mismatch", "Recovery cannot cross account boundaries.", "/accountId");
        }

        var commandInstance = StringProp(command, "instanceId");
        // The scope is run.instanceId if present, otherwise instance.id.
        var scopedInstance = StringProp(run, "instanceId") ?? StringProp(instance, "id");
        if (commandInstance != null && scopedInstance != null && commandInstance != scopedInstance)
        {
            return Error("recovery_instance_mismatch", "Recovery must target the current instance.", "/instanceId");
        }

        // Only a literal true blocks recovery. A missing flag, or a string such as "true", does
        // not.
        if (BoolProp(instance, "revoked") == true)
        {
            return Error("recovery_instance_revoked", "Revoked instances cannot recover runs.", "/instance");
        }

        if (BoolProp(instance, "archived") == true)
        {
            return Error("recovery_instance_archived", "Archived instances cannot recover runs.", "/instance");
        }

        // A command generation of 3 against an instance at 4 is rejected as stale. If either side
        // lacks a number that fits in a long, the check is passed over.
        var historyGeneration = Int64Prop(instance, "authorityGeneration") ?? Int64Prop(instance, "currentAuthorityGeneration");
        var commandGeneration = Int64Prop(command, "authorityGeneration");
        if (historyGeneration != null && commandGeneration != null && historyGeneration != commandGeneration)
        {
            return Error("recovery_stale_authority", "Recovery must use current authority generation.", "/authorityGeneration");
        }

        // The instance's desiredState wins over the run's state. With neither present, the state
        // checks below all pass.
        var desired = StringProp(instance, "desiredState") ?? StringProp(run, "state");
        var kind = StringProp(command, "kind");
        // Any state outside the kind's allow-list is denied, including states these lists do not
        // mention.
        if (kind == "clone-replay" && desired != null && !AllowedCloneStates.Contains(desired))
        {
            return Error("recovery_state_denied", "clone-replay is not allowed while the instance is " + desired + ".", "/instance/desiredState");
        }

        if (kind != null && RetryInRun.Contains(kind) && desired != null && !AllowedInRunStates.Contains(desired))
        {
            return Error("recovery_state_denied", kind + " is not allowed while the instance is " + desired + ".", "/instance/desiredState");
        }

        if (kind == "event-replay" && desired != null && !AllowedEventStates.Contains(desired))
        {
            return Error("recovery_state_denied", "event-replay is not allowed while the instance is " + desired + ".", "/instance/desiredState");
        }

        return null;
    }

    /// <summary>
    /// Kinds that act inside the origin run. The set is shared by the nodeId check in
    /// ValidateCommand and the state check in Authorize.
    /// </summary>
    private static readonly HashSet<string> RetryInRun = new(new[] { "retry-failed-node", "retry-subtree", "resume-checkpoint" }, StringComparer.Ordinal);
    /// <summary>
    /// In-run retries are allowed on a failed instance but not on a stopped or configured one.
    /// </summary>
    private static readonly HashSet<string> AllowedInRunStates = new(new[] { "running", "paused", "degraded", "failed", "awaiting-recovery" }, StringComparer.Ordinal);
    /// <summary>
    /// Cloning is the most permissive kind: it also allows stopped and configured instances, since
    /// it starts a separate run.
    /// </summary>
    private static readonly HashSet<string> AllowedCloneStates = new(new[] { "running", "paused", "degraded", "failed", "awaiting-recovery", "stopped", "configured" }, StringComparer.Ordinal);
    /// <summary>
    /// Event replay is the strictest kind: unlike in-run retries, it is denied for a failed
    /// instance.
    /// </summary>
    private static readonly HashSet<string> AllowedEventStates = new(new[] { "running", "paused", "degraded", "awaiting-recovery" }, StringComparer.Ordinal);

    /// <summary>
    /// Rerun rows carry the computed risk, the receipt status, and the next attempt number after
    /// the latest attempt, so Execute can continue numbering.
    /// </summary>
    private static WorkflowVNextRecoveryAffectedNode ClassifyRerun(JsonElement node, JsonElement attempt, JsonElement receipt, string reason, bool newRun)
    {
        return new WorkflowVNextRecoveryAffectedNode(
            NodeId: StringProp(node, "id") ?? "",
            Action: "rerun",
            Reason: reason,
            Risk: RiskFor(node, attempt, receipt, newRun),
            ReceiptStatus: ReceiptStatus(receipt),
            OriginalAttemptId: StringProp(attempt, "id"),
            NextAttemptNumber: NextAttemptNumber(attempt));
    }

    private static WorkflowVNextRecoveryAffectedNode ClassifySkip(JsonElement node, JsonElement attempt, string reason)
    {
        // The reason can force "completed" even when the attempt does not show it. Failed or
        // missing attempts under any other reason become skip-upstream, including nodes labelled
        // "downstream".
        var completed = IsCompletedAttempt(attempt) || reason == "completed-receipt" || reason == "checkpoint-complete";
        return new WorkflowVNextRecoveryAffectedNode(
            NodeId: StringProp(node, "id") ?? "",
            Action: completed ? "skip-completed" : "skip-upstream",
            Reason: reason,
            Risk: null,
            ReceiptStatus: null,
            OriginalAttemptId: StringProp(attempt, "id"),
            NextAttemptNumber: null);
    }

    /// <summary>
    /// Checks run in this order and the first match wins. Non-side-effect node: no risk. New run:
    /// missing-receipt. No attempt: none. Unknown outcome anywhere: outcome-unknown. Claimed or
    /// started receipt: claimed-receipt. A key with no, "none" or "skipped" receipt: none.
    /// Completed or acknowledged receipt: none. Otherwise the idempotency policy decides. For
    /// example, an http-request node with a failed attempt, receipt status "failed" and no key
    /// gives side-effect-without-key, or missing-idempotency if its policy is "required".
    /// </summary>
    private static string? RiskFor(JsonElement node, JsonElement attempt, JsonElement receipt, bool newRun)
    {
        if (!IsSideEffectNodeKind(StringProp(node, "kind"))) return null;
        if (newRun) return "missing-receipt";
        if (attempt.ValueKind != JsonValueKind.Object) return null;
        var status = ReceiptStatus(receipt);
        var outcome = StringProp(attempt, "outcome");
        var state = StringProp(attempt, "state");
        // An unknown outcome in the attempt's outcome, its state, or the receipt all produce the
        // same code. This check comes before the receipt checks, so an "outcome-unknown" receipt
        // never reports claimed-receipt.
        if (outcome == "outcome-unknown" || state == "outcome-unknown" || status == "outcome-unknown") return "outcome-unknown";
        if (status != null && UnsafeReceipts.Contains(status)) return "claimed-receipt";
        var key = NodeKey(node, attempt, receipt);
        if (key != null && (status == null || status == "none" || status == "skipped")) return null;
        if (status == "completed" || status == "acknowledged") return null;
        if (NodeIdempotencyPolicy(node) == "required" && key == null) return "missing-idempotency";
        if (key == null) return "side-effect-without-key";
        // Reached only when a key exists but the receipt status is something other than none,
        // skipped, completed or acknowledged, for example "failed".
        return "missing-receipt";
    }

    /// <summary>
    /// Receipt statuses taken to mean the side effect may already have happened. The
    /// outcome-unknown entry is caught earlier in RiskFor.
    /// </summary>
    private static readonly HashSet<string> UnsafeReceipts = new(new[] { "claimed", "started", "outcome-unknown" }, StringComparer.Ordinal);

    private static IReadOnlyList<WorkflowVNextRecoveryRisk> CollectRisks(IEnumerable<WorkflowVNextRecoveryAffectedNode> affected)
    {
        var risks = new List<WorkflowVNextRecoveryRisk>();
        foreach (var row in affected)
        {
            if (row.Risk is null) continue;
            // Skip rows already have null risk from ClassifySkip. This filter also keeps out any
            // risky row whose action is not one of the three run actions.
            if (row.Action is "rerun" or "resume-incomplete" or "replay-event")
            {
                risks.Add(new WorkflowVNextRecoveryRisk(row.Risk, row.NodeId, RiskMessage(row.Risk, row.NodeId)));
            }
        }

        return risks;
    }

    private static WorkflowDiagnostic? AcknowledgementError(JsonElement command, IReadOnlyList<WorkflowVNextRecoveryRisk> risks)
    {
        // With no risks, acknowledgement flags are not needed and are ignored.
        if (risks.Count == 0) return null;
        var ack = BoolProp(command, "acknowledgeRisk") == true;
        if (!ack)
        {
            return Error("recovery_risk_unacknowledged", "Recovery would rerun side effects without receipts or idempotency. Preview the affected nodes and acknowledge the risk.",
                "/command/acknowledgeRisk");
        }

        // Each risk must be covered by its bare code, which covers that code on every node, or by
        // "code:nodeId" for that node only. With a missing-receipt risk on n2, either
        // "missing-receipt" or "missing-receipt:n2" passes. The first risk left uncovered is
        // reported.
        var acknowledged = new HashSet<string>(StringList(command, "acknowledgedRisks"), StringComparer.Ordinal);
        foreach (var risk in risks)
        {
            var riskId = risk.Code + ":" + risk.NodeId;
            if (!acknowledged.Contains(risk.Code) && !acknowledged.Contains(riskId))
            {
                return Error("recovery_risk_unacknowledged", $"Risk '{risk.Code}' on '{risk.NodeId}' was not explicitly acknowledged.",
                    "/command/acknowledgedRisks");
            }
        }

        return null;
    }

    private static List<string> RemainingFromCheckpoint(JsonElement? checkpoint, JsonElement command,
        IReadOnlyList<JsonElement> nodes, Dictionary<string, JsonElement> latest)
    {
        // Sources in order of precedence: an explicit non-empty list on the command, then one on
        // the checkpoint, and only then a list derived from history.
        var remaining = StringList(command, "remainingNodeIds");
        if (remaining is { Count: > 0 }) return remaining.ToList();

        if (checkpoint is { } cp)
        {
            var fromCheckpoint = StringList(cp, "remainingNodeIds");
            if (fromCheckpoint is { Count: > 0 }) return fromCheckpoint.ToList();
        }

        // Completed node ids from the attempt history.
        var completed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (nodeId, attempt) in latest)
        {
            if (IsCompletedAttempt(attempt)) completed.Add(nodeId);
        }

        if (checkpoint is { } cp2)
        {
            foreach (var id in StringList(cp2, "completedNodeIds"))
            {
                completed.Add(id);
            }
        }

        // The result follows graph node order, and nodes without an id are dropped.
        return nodes.Select(n => StringProp(n, "id")).Where(id => id != null && !completed.Contains(id!)).Cast<string>().ToList();
    }

    private static Dictionary<string, JsonElement> LatestAttempts(IReadOnlyList<JsonElement> attempts)
    {
        var latest = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var attempt in attempts)
        {
            var nodeId = StringProp(attempt, "nodeId");
            if (nodeId is null) continue;
            if (latest.TryGetValue(nodeId, out var prior))
            {
                // A missing or non-integer attemptNumber counts as 0. Ties keep the earlier entry,
                // so for numbers 1, 2, 2 the first attempt numbered 2 is kept.
                if ((IntProp(attempt, "attemptNumber") ?? 0) <= (IntProp(prior, "attemptNumber") ?? 0)) continue;
            }

            latest[nodeId] = attempt;
        }

        return latest;
    }

    private static Dictionary<string, JsonElement> IndexReceipts(IReadOnlyList<JsonElement> receipts, IReadOnlyList<JsonElement> attempts)
    {
        var index = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Explicit receipts come first; if a node has several, the last in the list wins.
        foreach (var receipt in receipts)
        {
            var nodeId = StringProp(receipt, "nodeId");
            if (nodeId is not null) index[nodeId] = receipt;
        }

        foreach (var attempt in attempts)
        {
            var nodeId = StringProp(attempt, "nodeId");
            // Attempts fill only nodes that still lack a receipt, and the first attempt in list
            // order that has one wins. A nested receipt object is preferred over one built from
            // effectStatus.
            if (nodeId is null || index.ContainsKey(nodeId)) continue;
            if (ObjectProp(attempt, "receipt") is { } nested)
            {
                index[nodeId] = nested;
                continue;
            }

            var status = StringProp(attempt, "effectStatus");
            if (status is null) continue;
            var key = StringProp(attempt, "idempotencyKey");
            // Builds a minimal receipt from the attempt's effectStatus and idempotencyKey, so
            // RiskFor and IsCompletedReceipt can read it like an explicit receipt.
            index[nodeId] = WriteObject(writer =>
            {
                writer.WriteString("nodeId", nodeId);
                writer.WriteString("status", status);
                if (key != null) writer.WriteString("idempotencyKey", key);
            });
        }

        return index;
    }

    private static HashSet<string> Descendants(string start, IReadOnlyList<JsonElement> edges)
    {
        // Builds an adjacency list from edges. Edges missing either end are ignored.
        var outgoing = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var edge in edges)
        {
            var from = StringProp(edge, "from");
            var to = StringProp(edge, "to");
            if (from is null || to is null) continue;
            if (!outgoing.TryGetValue(from, out var list))
            {
                list = new List<string>();
                outgoing[from] = list;
            }

            list.Add(to);
        }

        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Depth-first walk from the start's direct children. visited stops repeat visits on
        // cycles, and the start itself appears only if an edge leads back to it.
        var stack = new Stack<string>(outgoing.GetValueOrDefault(start) ?? new List<string>());
        while (stack.Count > 0)
        {
            var next = stack.Pop();
            if (!visited.Add(next)) continue;
            foreach (var down in outgoing.GetValueOrDefault(next) ?? new List<string>())
            {
                stack.Push(down);
            }
        }

        return visited;
    }

    private static HashSet<string> StartNodes(IReadOnlyList<JsonElement> nodes, IReadOnlyList<JsonElement> edges)
    {
        // Any node that is the target of an edge is not an entry, even when the edge's source is
        // not in the graph.
        var targets = new HashSet<string>(StringComparer.Ordinal);
        foreach (var edge in edges)
        {
            var to = StringProp(edge, "to");
            if (to != null) targets.Add(to);
        }

        var starts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in nodes)
        {
            var id = StringProp(node, "id");
            if (id != null && !targets.Contains(id)) starts.Add(id);
        }

        return starts;
    }

    private static bool IsFailedAttempt(JsonElement attempt)
    {
        // A missing attempt (default element) is never failed, which is why retry-failed-node
        // rejects a node that never ran.
        if (attempt.ValueKind != JsonValueKind.Object) return false;
        var state = StringProp(attempt, "state");
        var outcome = StringProp(attempt, "outcome");
        return (state != null && FailedAttemptStates.Contains(state)) || (outcome != null && FailedAttemptStates.Contains(outcome));
    }

    private static bool IsCompletedAttempt(JsonElement attempt)
    {
        if (attempt.ValueKind != JsonValueKind.Object) return false;
        var state = StringProp(attempt, "state");
        var outcome = StringProp(attempt, "outcome");
        // The state uses "succeeded" while the outcome uses "success"; both spellings count as
        // completed here.
        return (state != null && CompletedAttemptStates.Contains(state)) || outcome == "success" || outcome == "skipped";
    }

    private static bool IsCompletedReceipt(JsonElement receipt)
    {
        var status = ReceiptStatus(receipt);
        // Unlike RiskFor, "skipped" counts as a completed receipt here.
        return status == "completed" || status == "acknowledged" || status == "skipped";
    }

    private static string? ReceiptStatus(JsonElement receipt)
    {
        if (receipt.ValueKind != JsonValueKind.Object) return null;
        return StringProp(receipt, "status");
    }

    private static int NextAttemptNumber(JsonElement attempt)
    {
        // A node that never ran starts at 1. Otherwise the latest attemptNumber plus one, with a
        // missing number counting as 0, so 0 + 1 = 1.
        if (attempt.ValueKind != JsonValueKind.Object) return 1;
        return (IntProp(attempt, "attemptNumber") ?? 0) + 1;
    }

    private static string? NodeIdempotencyPolicy(JsonElement node)
    {
        // Only policies found in WorkflowVNextHttp.IdempotencyPolicies are returned; any other
        // string counts as no policy, so RiskFor cannot see it as "required".
        var policy = StringProp(ObjectProp(node, "idempotency"), "policy");
        return policy != null && WorkflowVNextHttp.IdempotencyPolicies.Contains(policy) ? policy : null;
    }

    private static string? NodeKey(JsonElement node, JsonElement attempt, JsonElement receipt)
    {
        // Precedence for a node's key: receipt idempotencyKey, receipt operationKey, attempt
        // idempotencyKey, then the node's configured idempotency.key.
        return StringProp(receipt, "idempotencyKey")
            ?? StringProp(receipt, "operationKey")
            ?? StringProp(attempt, "idempotencyKey")
            ?? StringProp(ObjectProp(node, "idempotency"), "key");
    }

    /// <summary>
    /// Lowercase fragments matched as substrings. Property names are compared with underscores and
    /// hyphens removed, so "api_key" and "Private-Key" both match.
    /// </summary>
    private static readonly string[] SecretKeys = new[] { "secret", "token", "password", "authorization", "cookie", "credential", "apikey", "privatekey" };

    private static WorkflowDiagnostic? CloneInputSecretError(JsonElement command)
    {
        if (StringProp(command, "kind") != "clone-replay") return null;
        var inputs = ObjectProp(command, "inputs");
        // Inputs that are not an object were already rejected by ValidateCommand, so only object
        // inputs reach the scan.
        if (inputs is { } ins && ContainsSecretValue(ins))
        {
            return Error("secret_in_recovery_input", "Clone/replay inputs cannot contain plaintext secrets.", "/command/inputs");
        }

        return null;
    }

    private static bool ContainsSecretValue(JsonElement value)
    {
        switch (value.ValueKind)
        {
            // A string value is flagged if it fits SecretShape or contains any fragment from
            // SecretKeys, ignoring case. Even "reset password" is flagged. Values are not stripped
            // of underscores or hyphens.
            case JsonValueKind.String:
            {
                var text = value.GetString() ?? "";
                if (SecretShape.IsMatch(text)) return true;
                var lower = text.ToLowerInvariant();
                return SecretKeys.Any(part => lower.Contains(part, StringComparison.Ordinal));
            }
            case JsonValueKind.Array:
                // Arrays and objects are searched recursively at any depth.
                return value.EnumerateArray().Any(ContainsSecretValue);
            case JsonValueKind.Object:
            {
                foreach (var prop in value.EnumerateObject())
                {
                    // A secret-like property name is enough to reject the inputs, whatever its
                    // value; otherwise the value is checked recursively.
                    var lower = prop.Name.ToLowerInvariant().Replace("_", "", StringComparison.Ordinal)
                        .Replace("-", "", StringComparison.Ordinal);
                    if (SecretKeys.Any(part => lower.Contains(part, StringComparison.Ordinal))) return true;
                    if (ContainsSecretValue(prop.Value)) return true;
                }

                return false;
            }
            // Numbers, booleans and nulls are never flagged.
            default:
                return false;
        }
    }

    /// <summary>
    /// Node lists and risks are empty on failure, but the attempt ids to preserve are still
    /// reported. The origin falls back to the command's runId when the history has no run.id.
    /// </summary>
    private static WorkflowVNextRecoveryPreview FailPreview(JsonElement command, JsonElement history, WorkflowDiagnostic diagnostic)
    {
        return new WorkflowVNextRecoveryPreview(
            Ok: false,
            Command: StringProp(command, "kind") ?? "",
            OriginRunId: StringProp(ObjectProp(history, "run"), "id") ?? StringProp(command, "runId"),
            LinkedRunId: null,
            AffectedNodes: Array.Empty<WorkflowVNextRecoveryAffectedNode>(),
            RerunNodeIds: Array.Empty<string>(),
            PreserveAttemptIds: PreserveAttemptIds(history),
            Risks: Array.Empty<WorkflowVNextRecoveryRisk>(),
            RequiresAcknowledgement: diagnostic.Code == "recovery_risk_unacknowledged",
            HistoryImmutable: true,
            Error: diagnostic);
    }

    /// <summary>
    /// Lists every attempt id in the history in order, including for replay kinds that ignore
    /// attempts when classifying nodes.
    /// </summary>
    private static IReadOnlyList<string> PreserveAttemptIds(JsonElement history)
    {
        return EnumerateObjects(history, "attempts")
            .Select(row => StringProp(row, "id"))
            .Where(id => id is not null)
            .Cast<string>()
            .ToArray();
    }

    private static Dictionary<string, JsonElement> IndexNodes(JsonElement? graph)
    {
        var index = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // A null graph gives an empty index, so lookups in Execute fail and the new attempts are
        // written without a kind.
        if (graph is not { } g) return index;
        foreach (var node in EnumerateObjects(g, "nodes"))
        {
            var id = StringProp(node, "id");
            if (id is not null) index[id] = node;
        }

        return index;
    }

    /// <summary>
    /// New runs always start queued. The command's account and instance take precedence over the
    /// origin run's, and the extra callback appends kind-specific fields last.
    /// </summary>
    private static JsonElement RunRecord(string id, JsonElement command, JsonElement history, string? originRunId, string? kind, Action<Utf8JsonWriter>? extra)
    {
        var run = ObjectProp(history, "run");
        return WriteObject(writer =>
        {
            writer.WriteString("id", id);
            writer.WriteString("recordKind", "run");
            writer.WriteString("state", "queued");
            writer.WriteString("originRunId", originRunId ?? "");
            writer.WriteString("recoveryCommand", kind);
            var account = StringProp(command, "accountId") ?? StringProp(run, "accountId");
            if (account != null) writer.WriteString("accountId", account);
            var instance = StringProp(command, "instanceId") ?? StringProp(run, "instanceId");
            if (instance != null) writer.WriteString("instanceId", instance);
            extra?.Invoke(writer);
        });
    }

    private static JsonElement AttemptRecord(string id, string runId, string nodeId, int attemptNumber,
        string? recoveryOfAttemptId, string commandId, string? originRunId, string? kind)
    {
        // Each recovery attempt starts queued with a null outcome and effectStatus "none".
        // recoveryOfAttemptId links it to the attempt it replaces, when there is one.
        return WriteObject(writer =>
        {
            writer.WriteString("contract", "dramenex.workflow.vnext");
            writer.WriteNumber("contractVersion", 1);
            writer.WriteString("recordKind", "node-attempt");
            writer.WriteString("id", id);
            writer.WriteString("runId", runId);
            writer.WriteString("nodeId", nodeId);
            writer.WriteNumber("attemptNumber", attemptNumber);
            writer.WriteString("state", "queued");
            writer.WriteNull("outcome");
            if (recoveryOfAttemptId != null) writer.WriteString("recoveryOfAttemptId", recoveryOfAttemptId);
            writer.WriteString("recoveryCommandId", commandId);
            if (originRunId != null) writer.WriteString("originRunId", originRunId);
            writer.WriteString("effectStatus", "none");
            writer.WriteString("idempotencyKey", WorkflowVNextRetry.IdempotencyKey(runId, nodeId, nodeId, attemptNumber));
            if (kind != null) writer.WriteString("kind", kind);
        });
    }

    private static JsonElement LogRecord(string id, string runId, string? originRunId, string commandId, string eventKind, IReadOnlyList<string> rerunNodeIds)
    {
        // The message is built from the event kind, for example "recovery retry-scheduled". The
        // rerun node ids let the log entry be matched to the preview.
        return WriteObject(writer =>
        {
            writer.WriteString("id", id);
            writer.WriteString("runId", runId);
            if (originRunId != null) writer.WriteString("originRunId", originRunId);
            writer.WriteString("source", "lifecycle");
            writer.WriteString("eventKind", eventKind);
            writer.WriteString("level", "information");
            writer.WriteString("message", "recovery " + eventKind);
            writer.WriteString("recoveryCommandId", commandId);
            writer.WritePropertyName("rerunNodeIds");
            writer.WriteStartArray();
            foreach (var node in rerunNodeIds) writer.WriteStringValue(node);
            writer.WriteEndArray();
        });
    }

    private static JsonElement DeliveryRecord(string deliveryKey, string? linkedRunId, string? originRunId, IReadOnlyList<string> linkedAttemptIds)
    {
        // Execute reads these same fields back from the stored delivery when a duplicate delivery
        // key arrives.
        return WriteObject(writer =>
        {
            writer.WriteString("deliveryKey", deliveryKey);
            if (linkedRunId != null) writer.WriteString("linkedRunId", linkedRunId);
            if (originRunId != null) writer.WriteString("originRunId", originRunId);
            writer.WritePropertyName("linkedAttemptIds");
            writer.WriteStartArray();
            foreach (var attempt in linkedAttemptIds) writer.WriteStringValue(attempt);
            writer.WriteEndArray();
        });
    }

    private static string RiskMessage(string code, string nodeId)
    {
        // missing-receipt and any unrecognised code share the default message.
        return code switch
        {
            "outcome-unknown" => "Node '" + nodeId + "' ended outcome-unknown; rerunning may duplicate a side effect.",
            "claimed-receipt" => "Node '" + nodeId + "' has a claimed/started receipt; rerunning may duplicate a side effect.",
            "missing-idempotency" => "Node '" + nodeId + "' has no idempotency key for a safe retry.",
            "side-effect-without-key" => "Node '" + nodeId + "' is a side effect without an operation key.",
            _ => "Node '" + nodeId + "' has no side-effect receipt for a safe retry.",
        };
    }

    // ---- JSON helpers ---------------------------------------------------

    private static JsonElement WriteObject(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before the buffer is read; the inner
        // using block makes that happen before stream.ToArray.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            write(writer);
            writer.WriteEndObject();
        }

        using var document = JsonDocument.Parse(stream.ToArray());
        // Cloning gives an element that stays valid after the parsed document is disposed at the
        // end of this method.
        return document.RootElement.Clone();
    }

    private static IReadOnlyList<JsonElement> EnumerateObjects(JsonElement document, string name)
    {
        if (document.ValueKind != JsonValueKind.Object)
        {
            return Array.Empty<JsonElement>();
        }

        if (!document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<JsonElement>();
        }

        // Non-object entries are dropped, and each item is cloned so the list does not depend on
        // the source document staying alive.
        return value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).Select(item => item.Clone()).ToArray();
    }

    /// <summary>
    /// Used only as a presence test: whether the property exists and is an array.
    /// </summary>
    private static bool ArrayProp(JsonElement document, string name, out JsonElement value)
    {
        value = default;
        if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty(name, out var found) || found.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        value = found;
        return true;
    }

    private static JsonElement? ObjectProp(JsonElement? document, string name)
    {
        // Takes a nullable element so lookups can be chained, for example
        // StringProp(ObjectProp(history, "run"), "id"), with a null result at any step.
        if (document is not { ValueKind: JsonValueKind.Object }) return null;
        if (!document.Value.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object) return null;
        return value;
    }

    private static string? StringProp(JsonElement? document, string name)
    {
        if (document is not { ValueKind: JsonValueKind.Object }) return null;
        if (!document.Value.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
        return value.GetString();
    }

    private static IReadOnlyList<string> StringList(JsonElement document, string name)
    {
        if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        // Non-string and blank entries are dropped silently, so ["recover", 5, ""] yields just
        // "recover".
        return value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
            .Select(item => item.GetString()!).ToArray();
    }

    private static bool? BoolProp(JsonElement document, string name)
    {
        if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty(name, out var value)) return null;
        // Any value other than a JSON boolean reads as null, so callers test == true to treat
        // anything else as false.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    private static int? IntProp(JsonElement document, string name)
    {
        if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number) return null;
        // Numbers that are not whole or do not fit in an int, such as 1.5, read as null.
        return value.TryGetInt32(out var n) ? n : null;
    }

    private static long? Int64Prop(JsonElement document, string name)
    {
        if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number) return null;
        return value.TryGetInt64(out var n) ? n : null;
    }

    /// <summary>
    /// Every diagnostic this class creates has severity "error"; there are no warnings.
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
}
