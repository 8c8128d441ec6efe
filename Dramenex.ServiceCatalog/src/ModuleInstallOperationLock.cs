/*
 * Immutable record describing one module operation, serialized with System.Text.Json under fixed
 * camelCase names; string fields that are missing from the JSON read as empty rather than null.
 */
using System;
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

public sealed record ModuleInstallOperationLock
{
    [JsonPropertyName("operationId")]
    public string OperationId { get; init; } = "";

    [JsonPropertyName("moduleId")]
    public string ModuleId { get; init; } = "";

    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("operationKind")]
    public string OperationKind { get; init; } = "";

    /// <summary>
    /// Left at the default DateTimeOffset when absent from the JSON.
    /// </summary>
    [JsonPropertyName("startedAt")]
    public DateTimeOffset StartedAt { get; init; }

    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; init; }
}
