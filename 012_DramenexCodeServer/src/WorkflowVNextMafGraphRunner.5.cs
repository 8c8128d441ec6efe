using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Dramenex.Wire;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextMafGraphRunner
{
	private sealed partial class dxt
	{
		internal void recordCompletion(JsonElement node, JsonNode? output, bool recordCompletion = true)
		{
			var id = WorkflowVNextMafGraphRunner.ReadNodeId(node);
			// A port recorded earlier, such as one set by the first-success fork, is kept and not
			// recomputed.
			if (!selectedPorts.ContainsKey(id))
			{
				var state = new WorkflowVNextGraphExecution.RuntimeState(
					trigger,
					nodeResults,
					outputs.GetValueOrDefault(id),
					WorkflowVNextGraphExecution.BuildVariables(atbk.plan.NodesById, nodeResults),
					atbk.plan.NodesById,
					instance);
				selectedPorts[id] = WorkflowVNextGraphExecution.IsBranchNode(node)
					? WorkflowVNextGraphExecution.SelectBranchPort(node, output, state)
					: "success";
			}
			var port = selectedPorts[id];
			var fallback = IsJoinNode(node) && port == "failure"
				? "failed"
				: port switch { "failure" => "failed", "cancel" => "cancelled", "timeout" => "timed-out", _ => "success" };
			var outcome = completedOutcomes.GetValueOrDefault(id, fallback);
			// On a failure, cancel or timeout port, an "outcome" string inside the output
			// overrides the derived outcome.
			if (output is JsonObject outputObject &&
				port is "failure" or "cancel" or "timeout" &&
				outputObject["outcome"] is JsonValue outcomeValue &&
				outcomeValue.TryGetValue<string>(out var routingOutcome))
				outcome = routingOutcome;
			JsonNode? error = null;
			if (output is JsonObject errorOutputObject && errorOutputObject["error"] is { } error1 && outcome != "success")
				error = error1.DeepClone();
			// A recorded completion error replaces any error taken from the output.
			if (completedErrors.TryGetValue(id, out var completedError))
				error = completedError.DeepClone();
			var committedOutput = outcome == "success" ? ProjectSuccessfulNodeOutput(node, output) : output?.DeepClone();
			// This stores a separate clone because a JsonNode can have only one parent, and
			// committedOutput also goes into nodeResults.
			outputs[id] = committedOutput?.DeepClone();
			nodeOutcomes[id] = outcome;
			if (error is not null)
				nodeErrors[id] = error;
			nodeResults[id] = WorkflowVNextGraphExecution.MakeNodeResult(
				committedOutput, nodeOutcomes[id], error, outcome == "success");
			pending.Remove(id);
			finished.Add(id);
			if (recordCompletion)
				completionOrder.Add(id);
			if (atbk.plan.TerminalNodeIds.Contains(id, StringComparer.Ordinal))
				terminalOutputs[id] = committedOutput?.DeepClone();
			// Finishing a foreach body also finishes its foreach node. It takes the item output on
			// success, or the body's port, outcome and error otherwise.
			if (foreachBodyOutputs.TryRemove(id, out var bodyOutput))
			{
				var (foreachNodeId, itemOutput) = bodyOutput;
				if (outcome == "success")
				{
					outputs[foreachNodeId] = itemOutput.DeepClone();
					selectedPorts[foreachNodeId] = "success";
					nodeOutcomes[foreachNodeId] = "success";
					nodeResults[foreachNodeId] = WorkflowVNextGraphExecution.MakeNodeResult(itemOutput, "success", null, false);
					if (atbk.plan.TerminalNodeIds.Contains(foreachNodeId, StringComparer.Ordinal))
						terminalOutputs[foreachNodeId] = itemOutput.DeepClone();
				}
				else
				{
					selectedPorts[foreachNodeId] = port;
					nodeOutcomes[foreachNodeId] = outcome;
					nodeErrors[foreachNodeId] = error?.DeepClone() ?? new JsonObject { ["code"] = "foreach_body_failed" };
					nodeResults[foreachNodeId] = WorkflowVNextGraphExecution.MakeNodeResult(
						itemOutput, outcome, nodeErrors[foreachNodeId], false);
				}
				pending.Remove(foreachNodeId);
				finished.Add(foreachNodeId);
				// The foreach node is always appended, whatever the recordCompletion flag says.
				completionOrder.Add(foreachNodeId);
			}
		}

		internal void recordInvocationOutput(WorkflowVNextMafNodeInvocation invocation, JsonNode output)
		{
			var foreachNodeId = pif(invocation.Node);

			// The invocation must be the body registered for an existing foreach node. A body id
			// set earlier must name that same foreach node.
			if (string.IsNullOrWhiteSpace(foreachNodeId) ||
				!atbk.plan.NodesById.TryGetValue(foreachNodeId, out var foreachNode) ||
				!string.Equals(ReadNodeId(foreachNode), foreachNodeId, StringComparison.Ordinal) ||
				!foreachBodies.TryGetValue(foreachNodeId, out var expectedBodyId) ||
				!string.Equals(expectedBodyId, invocation.NodeId, StringComparison.Ordinal) ||
				(!string.IsNullOrEmpty(invocation.ForeachBodyNodeId) &&
				 !string.Equals(invocation.ForeachBodyNodeId, foreachNodeId, StringComparison.Ordinal)))
				throw new InvalidOperationException("foreach_attempt_body_identity_invalid");

			// Both arrays must have the same length. A missing "outcome" is accepted, but a
			// present one must be exactly "success".
			if (output is not JsonObject outputObject ||
				!outputObject.TryGetPropertyValue("output", out var foreachOutput) ||
				!outputObject.TryGetPropertyValue("bodyOutput", out var bodyOutput) ||
				bodyOutput is not JsonArray bodyArray ||
				!outputObject.TryGetPropertyValue("itemResults", out var itemResults) ||
				itemResults is not JsonArray itemArray ||
				bodyArray.Count != itemArray.Count ||
				(outputObject.TryGetPropertyValue("outcome", out var outcome) &&
				 !(outcome is JsonValue outcomeValue &&
				   outcomeValue.TryGetValue<string>(out var outcomeText) &&
				   string.Equals(outcomeText, "success", StringComparison.Ordinal))))
				throw new InvalidOperationException("foreach_attempt_body_output_invalid");

			// The invocation changes only after both checks pass.
			invocation.ForeachBodyNodeId = foreachNodeId;
			invocation.ForeachBodyOutput = bodyArray.DeepClone();
		}

		internal async Task runFirstSuccessFork(JsonElement fork)
		{
			var state = new dyb();
			state.atco = this;
			if (!TryGetDirectFirstSuccessBranches(atbk.plan, fork, out var group))
				return;
			if (ReadJoinPolicy(group.Join) != "first-success")
				return;
			state.forkId = ReadNodeId(fork);
			var waiting = new Queue<JsonElement>(group.Branches);
			// The limit is at least 1 and at most the number of branches. For example,
			// MaxConcurrency 0 with 3 branches runs 1 at a time, and 8 with 3 branches runs 3.
			var maxConcurrency = Math.Max(1, Math.Min(atbk.request.MaxConcurrency, group.Branches.Count));
			using (state.cancelLosers = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
			{
				state.running = new List<(JsonElement, CancellationTokenSource, Task<GraphNodeResult>)>();
				var completedResults = new List<GraphNodeResult>();
				state.winner = null;
				Exception? executionControlFailure = null;
				while (state.running.Count < maxConcurrency && waiting.TryDequeue(out var next))
					state.atcr(next);

				while (state.running.Count > 0)
				{
					var completedTask = await Task.WhenAny(state.running.Select(item => item.Item3)).ConfigureAwait(false);
					var entry = state.running.First(item => item.Item3 == completedTask);
					state.running.Remove(entry);
					var result = await completedTask.ConfigureAwait(false);
					completedResults.Add(result);
					var branchId = ReadNodeId(entry.Item1);
					completionOrder.Add(branchId);
					// Run-control failures are a held run, a lost lease, an unknown outcome, or
					// cancellation of the run itself. Only the first is kept, and the other
					// branches are cancelled.
					if (result.Error is WorkflowVNextRunHeldException or WorkflowVNextExecutionLeaseLostException ||
						(result.Error is not null && WorkflowVNextRunDispatcher.FailureOutcome(result.Error) == "outcome-unknown") ||
						(result.Error is OperationCanceledException && cancellationToken.IsCancellationRequested))
					{
						executionControlFailure ??= result.Error;
						state.cancelLosers.Cancel();
					}
					else if (result.Error is null && result.WaitId is null && result.SubworkflowRunId is null &&
						selectedPorts.GetValueOrDefault(branchId, "success") == "success")
					{
						state.winner ??= branchId;
						state.cancelLosers.Cancel();
					}
					// New branches start only while there is no winner and no control failure. Any
					// branch still queued after that is marked skipped below.
					if (state.winner is null && executionControlFailure is null && waiting.TryDequeue(out var queued))
						state.atcr(queued);
					entry.Item2.Dispose();
				}

				state.branchOrder = group.Branches.Select(ReadNodeId).ToArray();
				foreach (var result in completedResults.OrderBy(state.atct))
				{
					var branchId = ReadNodeId(result.Work.Node);
					// Control-failure results are not recorded here; the rethrow at the end
					// reports them.
					if (result.Error is WorkflowVNextRunHeldException or WorkflowVNextExecutionLeaseLostException ||
						(result.Error is not null && WorkflowVNextRunDispatcher.FailureOutcome(result.Error) == "outcome-unknown") ||
						(result.Error is OperationCanceledException && cancellationToken.IsCancellationRequested))
						continue;
					if (result.Error is null)
					{
						if (!string.IsNullOrEmpty(result.WaitId))
						{
							pending.Remove(branchId);
							suspendedWaits[branchId] = result.WaitId;
						}
						else if (!string.IsNullOrEmpty(result.SubworkflowRunId))
						{
							pending.Remove(branchId);
							suspendedSubworkflows[branchId] = result.SubworkflowRunId;
						}
						else
						{
							// This passes false because the branch id was already added to
							// completionOrder when its task finished.
							recordCompletion(result.Work.Node, result.Output, false);
						}
					}
					else
					{
						// Cancellation after a winner counts as "cancelled" and is not treated as
						// a failure.
						var outcome = result.Error is OperationCanceledException && state.winner is not null
							? "cancelled"
							: WorkflowVNextRunDispatcher.FailureOutcome(result.Error);
						var error = WorkflowVNextRunDispatcher.ExecutionError(result.Error);
						// The port is set here so that recordCompletion keeps it and does not
						// recompute it.
						selectedPorts[branchId] = outcome == "cancelled" ? "cancel" : outcome == "timed-out" ? "timeout" : "failure";
						nodeOutcomes[branchId] = outcome;
						nodeErrors[branchId] = error;
						nodeResults[branchId] = WorkflowVNextGraphExecution.MakeNodeResult(null, outcome, error, false);
						pending.Remove(branchId);
						finished.Add(branchId);
					}
				}

				if (state.winner is not null)
				{
					foreach (var loserId in group.Branches.Select(ReadNodeId).Where(state.atcu))
					{
						cancelledWaitNodeIds.Add(loserId);
						if (suspendedWaits.Remove(loserId, out var waitId))
							cancelledWaitIds.Add(waitId);
						if (suspendedSubworkflows.Remove(loserId, out var subworkflowRunId))
							cancelledSubworkflowRunIds.Add(subworkflowRunId);
						// A loser already recorded as cancelled keeps its existing result and
						// error.
						if (nodeOutcomes.GetValueOrDefault(loserId) != "cancelled")
						{
							pending.Remove(loserId);
							finished.Add(loserId);
							nodeOutcomes[loserId] = "cancelled";
							nodeResults[loserId] = WorkflowVNextGraphExecution.MakeNodeResult(null, "cancelled", null, false);
						}
					}
				}

				while (waiting.TryDequeue(out var skipped))
				{
					var skippedId = ReadNodeId(skipped);
					pending.Remove(skippedId);
					finished.Add(skippedId);
					nodeOutcomes[skippedId] = "skipped";
					nodeResults[skippedId] = WorkflowVNextGraphExecution.MakeNodeResult(null, "skipped", null, false);
				}

				// This throws only after every finished branch and every skipped branch has been
				// recorded.
				if (executionControlFailure is not null)
					throw executionControlFailure;
			}
		}
	}
}
