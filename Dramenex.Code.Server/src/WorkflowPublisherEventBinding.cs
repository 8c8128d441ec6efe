namespace Dramenex.Code.Server;

/// <summary>
/// An installed package's declared workflow event as the publisher-event authority resolves it:
/// the package and its exact content digest, the event type with its schema version, and the
/// scope the events are published in.
/// </summary>
internal sealed record WorkflowPublisherEventBinding(
    string PackageId,
    string PackageDigest,
    string EventType,
    int SchemaVersion,
    string Scope);
