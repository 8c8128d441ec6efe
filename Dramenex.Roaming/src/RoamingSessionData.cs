namespace Dramenex.Roaming;

/// <summary>
/// The native CLI's session store as seen by roaming: the full session
/// snapshot, the session's messages, the source workspace directory, and
/// project/account/source-machine metadata.
/// </summary>
public sealed record RoamingSessionData
{
    /// <summary>Gets the full native session snapshot.</summary>
    public required ResumeBundleSession Session { get; init; }

    /// <summary>Gets the session's messages, in order.</summary>
    public required IReadOnlyList<ResumeBundleMessage> Messages { get; init; }

    /// <summary>Gets the source workspace directory (captured and snapshotted).</summary>
    public required string WorkspaceCwd { get; init; }

    /// <summary>Gets the Dramenex project id, when the session belongs to one.</summary>
    public string? ProjectId { get; init; }

    /// <summary>Gets the Dramenex project title, when the session belongs to one.</summary>
    public string? ProjectTitle { get; init; }

    /// <summary>Gets the signed-in account id at export time, when known.</summary>
    public string? AccountId { get; init; }

    /// <summary>Gets the source machine id the session was exported from, when known.</summary>
    public string? SourceMachineId { get; init; }
}
