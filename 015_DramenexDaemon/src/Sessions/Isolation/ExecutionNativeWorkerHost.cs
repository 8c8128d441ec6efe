namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// The daemon's native execution worker for durable native work: whether a target scope can run
/// work here follows from the binding its binding source resolves.
/// </summary>
public sealed class ExecutionNativeWorkerHost
{
    private readonly IDurableNativeExecutionBindingSource _bindings;

    public ExecutionNativeWorkerHost(IDurableNativeExecutionBindingSource bindings) => _bindings = bindings;

    public async Task<DurableNativeExecutionWorkerReadiness> GetReadinessAsync(
        DurableNativeExecutionTargetScope scope,
        CancellationToken cancellationToken)
    {
        var resolution = await _bindings.ResolveAsync(scope, cancellationToken).ConfigureAwait(false);
        return new DurableNativeExecutionWorkerReadiness(resolution.Status, resolution.Reason);
    }
}
