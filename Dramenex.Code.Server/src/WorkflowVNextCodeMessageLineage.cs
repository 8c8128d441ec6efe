namespace Dramenex.Code.Server;

/// <summary>
/// The lineage a workflow-event session message is stored with: the correlation id of the event
/// chain and the id of the event that caused the message.
/// </summary>
internal sealed record WorkflowVNextCodeMessageLineage(string? CorrelationId, string CausationId);
