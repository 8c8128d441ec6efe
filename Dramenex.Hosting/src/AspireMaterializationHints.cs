namespace Dramenex.Hosting;

/// <summary>
/// Materialization hints for cell components.
/// </summary>
public static class AspireMaterializationHints
{
    /// <summary>
    /// Returned by CellCompositionPlanner.ResolveMaterializationHint. Server is also the fallback
    /// for unrecognised cells.
    /// </summary>
    public const string Server = "server";
    public const string LocalClient = "local-client";
    public const string TargetWorker = "target-worker";
}
