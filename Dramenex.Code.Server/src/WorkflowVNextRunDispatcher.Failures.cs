using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

/// <summary>
/// How the run dispatcher reads a node's failure: the outcome it records (failed, timed-out,
/// cancelled, outcome-unknown) and the error document, and which wait nodes it can run.
/// </summary>
internal sealed partial class WorkflowVNextRunDispatcher
{
    /// <summary>An SDK action names its own outcome; otherwise the exception's kind decides.</summary>
    public static string FailureOutcome(Exception exception) => exception switch
    {
        WorkflowVNextOutcomeUnknownException => "outcome-unknown",
        WorkflowVNextSdkActionException { Outcome: { Length: > 0 } outcome } => outcome,
        TimeoutException => "timed-out",
        OperationCanceledException => "cancelled",
        _ => "failed",
    };

    /// <summary>
    /// The SDK action's mapped error document, or the failure's code and category. Only a
    /// code-shaped message is kept; any other text becomes node_execution_failed.
    /// </summary>
    public static JsonObject ExecutionError(Exception exception)
    {
        if (exception is WorkflowVNextSdkActionException { Error.ValueKind: JsonValueKind.Object } sdk)
            return JsonNode.Parse(sdk.Error.GetRawText())!.AsObject();
        var message = exception.Message;
        var code = message is { Length: > 0 and <= 120 } && message.All(ch => ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
            ? message
            : "node_execution_failed";
        return new JsonObject { ["code"] = code, ["category"] = FailureOutcome(exception) };
    }

    /// <summary>A wait node needs its "wait" settings object.</summary>
    public static bool IsSupportedWaitNode(JsonElement node) =>
        Kind(node) == "wait"
        && node.TryGetProperty("wait", out var wait)
        && wait.ValueKind == JsonValueKind.Object;
}
