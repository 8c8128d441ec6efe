/*
 * Event envelope record: identity, type and schema version, time, cursor, account, subject,
 * producer, correlation and causation ids, and a raw JSON payload.
 */
namespace Dramenex.Extensions.Abstractions.Events;

public sealed record ExtensionEventEnvelope(
    string EventId,
    string Type,
    uint SchemaVersion,
    ulong OccurredAt,
    ulong Cursor,
    string AccountId,
    string SubjectKind,
    string SubjectId,
    string Producer,
    string CorrelationId,
    string CausationId,
    string DataJson);
