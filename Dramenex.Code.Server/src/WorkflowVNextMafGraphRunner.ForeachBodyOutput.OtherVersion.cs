/*
 * Checks a foreach body invocation against the plan and its registered body, then checks the shape
 * of its output, and only when both pass stores the body array on the invocation.
 */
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
		internal void recordInvocationOutput(WorkflowVNextMafNodeInvocation invocation, JsonNode output)
		{
			var foreachNodeId = pif(invocation.Node);

			// Throws unless the foreach node is in the plan under its own id, its registered body
			// is this invocation's node, and any body id already set matches.
			if (string.IsNullOrWhiteSpace(foreachNodeId) ||
				!atbk.plan.NodesById.TryGetValue(foreachNodeId, out var foreachNode) ||
				!string.Equals(ReadNodeId(foreachNode), foreachNodeId, StringComparison.Ordinal) ||
				!foreachBodies.TryGetValue(foreachNodeId, out var expectedBodyId) ||
				!string.Equals(expectedBodyId, invocation.NodeId, StringComparison.Ordinal) ||
				(!string.IsNullOrEmpty(invocation.ForeachBodyNodeId) &&
				 !string.Equals(invocation.ForeachBodyNodeId, foreachNodeId, StringComparison.Ordinal)))
				throw new InvalidOperationException("foreach_attempt_body_identity_invalid");

			// An absent outcome passes, but a present one must be the string success. The arrays
			// must match in length, e.g. three body outputs for three item results.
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

			invocation.ForeachBodyNodeId = foreachNodeId;
			// The deep clone keeps later edits to output from changing the stored array.
			invocation.ForeachBodyOutput = bodyArray.DeepClone();
		}
	}
}
