/*
 * Carries session state for a bundle: only the metadata string is required, while agent state,
 * encryption key and kind may be null.
 */
namespace Dramenex.Roaming;

/// <summary>Session state carried in a bundle.</summary>
public sealed record ResumeBundleSession
{
    public required string Metadata { get; init; }

    public int MetadataVersion { get; init; }

    public string? AgentState { get; init; }

    public int AgentStateVersion { get; init; }

    public string? DataEncryptionKey { get; init; }

    public string? Kind { get; init; }
}
