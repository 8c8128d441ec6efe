namespace Dramenex.ServiceCatalog;

/// <summary>Captured deployment logs.</summary>
/// <param name="Text">Log text.</param>
/// <param name="Truncated">Indicates truncation.</param>
/// <param name="FetchedAt">Capture timestamp.</param>
public sealed record ModuleTargetDeploymentLogs(
    string Text,
    bool Truncated,
    DateTimeOffset FetchedAt);
