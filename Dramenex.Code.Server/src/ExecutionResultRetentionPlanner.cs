namespace Dramenex.Code.Server;

/// <summary>
/// Plans the retention of execution results under one policy, from the output lifecycle facts.
/// AddExecutionFoundation registers it; no caller in the first commit calls a member of it yet.
/// </summary>
internal sealed class ExecutionResultRetentionPlanner(IExecutionOutputLifecycleAuthority lifecycle, ExecutionResultRetentionPolicy policy)
{
    public IExecutionOutputLifecycleAuthority Lifecycle { get; } = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
    public ExecutionResultRetentionPolicy Policy { get; } = policy ?? throw new ArgumentNullException(nameof(policy));
}
