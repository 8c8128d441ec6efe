/*
 * Declares immutable record types for workflow debugging: snapshots of a node's attempt, JSON
 * values tagged with a redaction string, and boundary results pairing a hold flag with a session.
 */
namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Input, Output and Error are each nullable, so a snapshot may leave any of them absent.
/// </summary>
public sealed record WorkflowVNextDebugNodeSnapshot(string NodeId, string NodeKind, int AttemptNumber, string Phase, string Status, string State, string AttemptState, System.Text.Json.JsonElement? Input, System.Text.Json.JsonElement? Output, System.Text.Json.JsonElement? Error, string Redaction, long ObservedAt);

public sealed record WorkflowVNextDebugSafeValue(System.Text.Json.JsonElement? Value, string Redaction);

public sealed record WorkflowVNextDebugBoundaryResult(bool Hold, string Status, WorkflowVNextDebugSession Session, string? EventId = null);
