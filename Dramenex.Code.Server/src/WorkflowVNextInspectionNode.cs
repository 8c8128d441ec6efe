using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Code.Server;

/// <summary>One node attempt of a run as inspection shows it; output is left out when null.</summary>
internal sealed record WorkflowVNextInspectionNode(
    string AttemptId,
    string NodeId,
    int AttemptNumber,
    string State,
    string? Outcome,
    JsonElement? Error,
    long CreatedAt,
    long? FinishedAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    JsonElement? SafeOutput = null);
