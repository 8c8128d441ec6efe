/*
 * Immutable response for a log fetch: optional text, truncation flag, fetch time, message and log
 * path.
 */
namespace Dramenex.ServiceCatalog;

internal sealed record ModuleTargetDeploymentLogsResponse(
    bool Ok,
    string? Text = null,
    bool Truncated = false,
    DateTimeOffset? FetchedAt = null,
    string? Message = null,
    string? LogPath = null);
