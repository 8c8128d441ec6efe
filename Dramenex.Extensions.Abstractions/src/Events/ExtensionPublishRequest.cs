/*
 * Request to publish an event; unlike the envelope, it has no id, time, cursor, account or
 * producer.
 */
namespace Dramenex.Extensions.Abstractions.Events;

public sealed record ExtensionPublishRequest(
    string Type,
    uint SchemaVersion,
    string SubjectKind,
    string SubjectId,
    string DataJson,
    string CorrelationId,
    string CausationId);
