/*
 * Carries what is needed to invoke one workflow node: the account and run identity, the node's
 * JSON, its input, and optional graph context such as node maps, outgoing ports and join inputs.
 * Settable properties in the body hold what the invocation produces, such as the selected port,
 * outcome, error, and scheduled wait or subworkflow ids.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

/// <summary>
/// Optional parameters left unset default to a first attempt and a "published-version" source kind.
/// </summary>
internal sealed record WorkflowVNextMafNodeInvocation(string AccountId,
    string RunId,
    string VersionId,
    string ExecutionOwner,
    string NodeId,
    JsonElement Node,
    JsonNode? Input,
    JsonNode? TriggerInput = null,
    JsonObject? NodeResults = null,
    string? IncomingPort = null,
    int AttemptNumber = 1,
    IReadOnlySet<string>? AvailableOutcomePorts = null,
    bool IsJoinInput = false,
    IReadOnlyDictionary<string, JsonElement>? GraphNodes = null,
    JsonObject? InstanceInput = null,
    IReadOnlyDictionary<string, IReadOnlySet<string>>? GraphOutgoingPorts = null,
    IReadOnlySet<string>? GraphJoinInputs = null,
    JsonElement? Graph = null,
    JsonNode? GraphRunInput = null,
    string ExecutionSourceKind = "published-version",
    string? ExecutionSourceId = null,
    bool JoinFailed = false) {
    public string? SelectedPort { get; set; }
    public string? CompletedOutcome { get; set; }
    public JsonNode? CompletedError { get; set; }
    public string? GraphContinuationNodeId { get; set; }
    public JsonNode? GraphIncomingInput { get; set; }
    /// <summary>
    /// Kept beside GraphIncomingInput because a null JsonNode can also stand for a JSON null input.
    /// </summary>
    public bool HasGraphIncomingInput { get; set; }
    /// <summary>
    /// Init-only, unlike most neighbours, so these edges stay fixed once the record is built.
    /// </summary>
    public IReadOnlyList<WorkflowVNextGraphExecution.Edge>? GraphActiveIncomingEdges { get; init; }
    public string? ForeachBodyNodeId { get; set; }
    public JsonNode? ForeachBodyOutput { get; set; }
    public string? ScheduledGraphWaitId { get; set; }
    public bool LinearWaitContinuation { get; init; }
    public string? LinearWaitContinuationNodeId { get; init; }
    public string? ScheduledSubworkflowRunId { get; set; }
    internal WorkflowVNextNativeControllerContext? NativeController { get; set; }
}
