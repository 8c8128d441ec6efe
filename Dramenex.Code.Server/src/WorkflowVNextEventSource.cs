using System.Text.Json;

namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextEventSource(
    string Kind,
    string Id,
    string EventType,
    int SchemaVersion,
    string Scope,
    string DisplayName,
    string ProducerKind,
    string ProducerId,
    string? PackageDigest = null,
    JsonElement? PayloadSchema = null);
