namespace Dramenex.Code.Server;

/// <summary>A timer due for an instance or run: a schedule fire, a durable wait or a retry.</summary>
internal sealed record WorkflowVNextInspectionTimer(
    string Kind,
    string Id,
    string? RunId,
    string? NodeId,
    long DueAt);
