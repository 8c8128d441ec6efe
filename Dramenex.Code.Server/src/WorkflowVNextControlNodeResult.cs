/*
 * Record holding a control node's output, outcome (default "success"), optional error, selected
 * port and suspension flag.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextControlNodeResult(
    JsonNode? Output,
    string Outcome = "success",
    JsonNode? Error = null,
    string? SelectedPort = null,
    bool Suspended = false);
