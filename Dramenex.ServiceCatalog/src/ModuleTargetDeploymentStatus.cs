/*
 * Immutable record of a component's runtime state, with nullable fields for values that may not
 * exist yet, such as a process id or next retry time.
 */
namespace Dramenex.ServiceCatalog;

/// <summary>
/// Runtime status for a materialized module component:
/// lifecycle and check state.
/// </summary>
public sealed record ModuleTargetDeploymentStatus
{
    /// <summary>
    /// A new status reads "installed" unless an initializer sets another value.
    /// </summary>
    public string Status { get; init; } = "installed";
    public string Message { get; init; } = "";
    public int? ProcessId { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public string LogPath { get; init; } = "";
    public string HealthStatus { get; init; } = "";
    public DateTimeOffset? LastHealthCheckAt { get; init; }
    public string LastOperation { get; init; } = "";
    public string LastError { get; init; } = "";
    public DateTimeOffset? LastAttemptAt { get; init; }
    public int RetryCount { get; init; }
    public DateTimeOffset? NextRetryAt { get; init; }
    public string LogTail { get; init; } = "";
    public DateTimeOffset? LogFetchedAt { get; init; }
    /// <summary>
    /// Not nullable, so left unset it holds default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; }
}
