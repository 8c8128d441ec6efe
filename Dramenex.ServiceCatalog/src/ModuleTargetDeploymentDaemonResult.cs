/*
 * Immutable result of a deployment daemon operation: success flag, status and message, plus
 * optional process, health and path details defaulting to null.
 */
namespace Dramenex.ServiceCatalog;

public sealed record ModuleTargetDeploymentDaemonResult(
    bool Ok,
    string Status,
    string Message,
    int? ProcessId = null,
    DateTimeOffset? StartedAt = null,
    string? LogPath = null,
    string? HealthStatus = null,
    DateTimeOffset? LastHealthCheckAt = null,
    string? DescriptorPath = null,
    string? PackageDirectory = null);
