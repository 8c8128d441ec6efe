using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextHumanTaskNodeResult(
    bool Suspended,
    JsonNode? Output = null,
    string? SelectedPort = null,
    string? TaskId = null);
