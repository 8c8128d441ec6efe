using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

/// <summary>
/// The terminal state of a run the graph runner executed for its owner: "succeeded" with the
/// output, or "failed" / "outcome-unknown" with the error document.
/// </summary>
internal sealed record WorkflowVNextMafRunOutcome(string State, JsonNode? Output, JsonObject? Error);
