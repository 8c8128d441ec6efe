namespace Dramenex.Code.Server;

/// <summary>
/// Limits of the graph runner. MaxNodes = 10 is the value the checkpoint store's comment states
/// (24 checkpoints = 10 * 2 + 4).
/// </summary>
internal static class WorkflowVNextRunnerCapabilities
{
    public const int MaxNodes = 10;
    // A graph the runner takes fits in one portable workflow file.
    public const int MaxGraphBytes = Dramenex.Contracts.Workflow.WorkflowVNextPortable.MaxFileBytes;
}
