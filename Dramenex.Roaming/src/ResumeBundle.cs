namespace Dramenex.Roaming;

/// <summary>
/// In-memory form of a resume bundle: the manifest, the session, the message log, and the
/// directory the bundle was unpacked/will be packed from.
/// </summary>
public sealed record ResumeBundle
{
    public required ResumeBundleManifest Manifest { get; init; }

    public required ResumeBundleSession Session { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so equal messages in separate lists make
    /// bundles unequal.
    /// </summary>
    public required IReadOnlyList<ResumeBundleMessage> Messages { get; init; }

    /// <summary>Directory these files load from / were written to.</summary>
    public required string BundleDirectory { get; init; }
}
