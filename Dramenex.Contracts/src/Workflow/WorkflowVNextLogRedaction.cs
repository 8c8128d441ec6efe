namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Redaction shape for workflow error-log fields.
/// </summary>
public sealed record WorkflowVNextLogRedaction(string Message, System.Text.Json.JsonElement? Fields, string Redaction);
