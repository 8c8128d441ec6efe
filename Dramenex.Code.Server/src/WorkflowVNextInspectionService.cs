using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>The service activation of an instance as inspection shows it: states, health and its last event.</summary>
internal sealed record WorkflowVNextInspectionService(
    string ActivationId,
    string InstanceId,
    string VersionId,
    string DesiredState,
    string ObservedState,
    string Health,
    long EmittedEventCount,
    string? LastEventId,
    long? LastEventAt,
    long? NextRetryAt,
    JsonElement? LastError,
    long UpdatedAt);
