/*
 * Holds one machine's reported state for a module component: whether it is enabled, its status
 * text, any missing capabilities, deployment paths, control and daemon ports, process identity,
 * health checks, the last operation and error with retry scheduling, and a fetched log tail. Each
 * property is mapped to a camelCase JSON name. All properties are init-only, so a changed state is
 * a new instance, for example built with a `with` expression. A fresh or JSON-omitted state has an
 * empty MachineId, Enabled false and Status "disabled".
 */
using System.Collections.Generic;
using System;
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Record equality compares every property, but MissingCapabilities is compared by list reference,
/// not by its contents.
/// </summary>
public sealed record ModuleComponentTargetMachineState
{
    [JsonPropertyName("machineId")]
    public string MachineId { get; init; } = "";

    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; } = "disabled";

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("updatedAt")]
    public DateTimeOffset? UpdatedAt { get; init; }

    [JsonPropertyName("missingCapabilities")]
    public IReadOnlyList<string> MissingCapabilities { get; init; } = Array.Empty<string>();

    [JsonPropertyName("deploymentDirectory")]
    public string? DeploymentDirectory { get; init; }

    [JsonPropertyName("packageDirectory")]
    public string? PackageDirectory { get; init; }

    [JsonPropertyName("descriptorPath")]
    public string? DescriptorPath { get; init; }

    [JsonPropertyName("controlPort")]
    public int? ControlPort { get; init; }

    [JsonPropertyName("daemonLoopbackApiPort")]
    public int? DaemonLoopbackApiPort { get; init; }

    [JsonPropertyName("daemonResponsive")]
    public bool? DaemonResponsive { get; init; }

    [JsonPropertyName("processId")]
    public int? ProcessId { get; init; }

    /// <summary>
    /// Raw DateTime ticks (100-nanosecond units from year 1) kept as a long rather than a
    /// DateTimeOffset.
    /// </summary>
    [JsonPropertyName("processStartTimeUtcTicks")]
    public long? ProcessStartTimeUtcTicks { get; init; }

    [JsonPropertyName("startedAt")]
    public DateTimeOffset? StartedAt { get; init; }

    [JsonPropertyName("logPath")]
    public string? LogPath { get; init; }

    [JsonPropertyName("healthStatus")]
    public string? HealthStatus { get; init; }

    [JsonPropertyName("lastHealthCheckAt")]
    public DateTimeOffset? LastHealthCheckAt { get; init; }

    [JsonPropertyName("lastOperation")]
    public string? LastOperation { get; init; }

    [JsonPropertyName("lastError")]
    public string? LastError { get; init; }

    [JsonPropertyName("lastAttemptAt")]
    public DateTimeOffset? LastAttemptAt { get; init; }

    /// <summary>
    /// Not nullable, so it serializes as 0 when nothing has been retried.
    /// </summary>
    [JsonPropertyName("retryCount")]
    public int RetryCount { get; init; }

    [JsonPropertyName("nextRetryAt")]
    public DateTimeOffset? NextRetryAt { get; init; }

    [JsonPropertyName("logTail")]
    public string? LogTail { get; init; }

    [JsonPropertyName("logFetchedAt")]
    public DateTimeOffset? LogFetchedAt { get; init; }
}
