using System.Text.Json;

namespace Dramenex.CodeAgent;

/// <summary>
/// <c>workflow/event</c> envelope carried by the provider-neutral turn context.
/// Brokers populate it from advertised subscription delivery only; this is
/// intentionally typed instead of a free-form metadata dictionary.
/// </summary>
public sealed record WorkflowEventContext(
    string DeliveryId,
    string SubscriptionId,
    string TurnId,
    string AccountId,
    string MachineId,
    WorkflowEventTargetContext Target,
    WorkflowEventEnvelopeContext Event);

/// <summary>
/// Destination identifiers for the delivery; all are plain strings and nothing here validates them.
/// </summary>
public sealed record WorkflowEventTargetContext(
    string SessionId,
    string ProjectId,
    string WorkspaceId,
    string ExecutionEnvironmentId,
    string TargetId,
    string AgentId);

/// <summary>
/// Data is a JsonElement, which stays readable only while its backing JsonDocument is undisposed,
/// unless it was cloned.
/// </summary>
public sealed record WorkflowEventEnvelopeContext(
    string EventId,
    string Type,
    int SchemaVersion,
    long Cursor,
    long OccurredAt,
    string AccountId,
    WorkflowEventSubjectContext Subject,
    string Producer,
    JsonElement Data,
    string CorrelationId,
    string CausationId,
    string ProvenanceJson);

public sealed record WorkflowEventSubjectContext(string Kind, string Id);
