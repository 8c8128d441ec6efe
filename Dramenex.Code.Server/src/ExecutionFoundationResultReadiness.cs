
/*
 * A record of readiness flags for result handling, along with a list of missing prerequisites.
 */
namespace Dramenex.Code.Server;

public sealed record ExecutionFoundationResultReadiness(
    bool CollectorConfigured,
    bool ArtifactCollectionReady,
    bool ReuseReady,
    bool LifecycleReady,
    IReadOnlyList<string> MissingPrerequisites)
{
    /// <summary>
    /// Ignores CollectorConfigured and MissingPrerequisites, and is true only when the other three
    /// flags all hold.
    /// </summary>
    public bool Ready => ArtifactCollectionReady && ReuseReady && LifecycleReady;
}
