namespace Dramenex.Code.Server;

/// <summary>A write request sent to the workflow debugger.</summary>
internal sealed record WorkflowVNextDebugWrite(
    string Command,
    string? CommandId = null,
    string? DebuggerId = null,
    string? NodeId = null,
    string? NodeKind = null,
    string? HttpMethod = null,
    string? AttemptState = null,
    IReadOnlyList<string>? UnsafeTargets = null,
    bool AtDurableBoundary = true,
    bool InFlight = false,
    bool ConfirmSideEffects = false,
    string? ConfirmationToken = null,
    string? EffectStatus = null,
    bool ServiceActivation = false,
    int ParallelBranchCount = 1,
    int? GraphRevision = null,
    string? RunKind = null,
    bool InteractivePermission = false,
    System.Text.Json.Nodes.JsonNode? Values = null,
    System.Text.Json.Nodes.JsonNode? Variables = null,
    System.Text.Json.Nodes.JsonNode? Ports = null,
    string? Actor = null,
    int? ReplayAttemptNumber = null);
