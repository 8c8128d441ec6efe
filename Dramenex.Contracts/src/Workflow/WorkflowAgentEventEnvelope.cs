/*
 * Immutable event record: Data holds the payload as a JsonElement, while provenance is carried as
 * a raw JSON string.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowAgentEventEnvelope(
    string EventId,
    string Type,
    int SchemaVersion,
    long Cursor,
    long OccurredAt,
    string AccountId,
    WorkflowAgentEventSubject Subject,
    string Producer,
    JsonElement Data,
    string? CorrelationId,
    string? CausationId,
    string ProvenanceJson);
