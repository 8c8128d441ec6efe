namespace Dramenex.PlatformServices.Update;

/// <summary>
/// Result of an update probe against the configured feed.
/// </summary>
internal sealed record UpdateProbeResult
{
    /// <summary>
    /// True when the configured feed advertises a newer version than the
    /// running build.
    /// </summary>
    public required bool UpdateAvailable { get; init; }

    /// <summary>The latest version on the feed. Empty when
    /// <see cref="UpdateAvailable"/> is false.</summary>
    public string LatestVersion { get; init; } = "";

    /// <summary>Zero result: the feed advertises the same version we're
    /// running. No-op.</summary>
    public static UpdateProbeResult UpToDate { get; } = new() { UpdateAvailable = false };

    /// <summary>Convenience constructor for the common positive case.</summary>
    public static UpdateProbeResult Available(string version)
        => new() { UpdateAvailable = true, LatestVersion = version };
}
