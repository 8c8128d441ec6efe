/*
 * Only the session id is required; the other string fields default to empty rather than null.
 */
namespace Dramenex.Roaming;

/// <summary>Top-level descriptor of a bundle archive.</summary>
public sealed record ResumeBundleManifest
{
    /// <summary>
    /// Defaults to 1 when an initializer leaves it unset.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public required string SessionId { get; init; }

    public string ProjectId { get; init; } = string.Empty;

    public string ProjectTitle { get; init; } = string.Empty;

    public string AccountId { get; init; } = string.Empty;

    public string SourceMachineId { get; init; } = string.Empty;

    public string Head { get; init; } = string.Empty;

    public long CreatedAt { get; init; }
}
