/*
 * Immutable positional record of string identifiers and types; Payload and Cursor are optional
 * JSON values, CreatedAt a long.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record SupervisorSourceEvent(
    string Id,
    string ActivationId,
    string InstanceId,
    string EventType,
    string SourceEventType,
    JsonElement? Payload,
    JsonElement? Cursor,
    string DeliveryKey,
    string HandlerRunId,
    long CreatedAt);
