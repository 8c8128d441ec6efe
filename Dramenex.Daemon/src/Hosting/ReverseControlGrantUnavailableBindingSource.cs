/*
 * Binding source that never resolves a binding. Each call returns an Unavailable resolution with
 * the ReverseControlGrantUnavailable reason, whatever scope is passed.
 */
using Dramenex.Daemon.Sessions.Isolation;

namespace Dramenex.Daemon.Hosting;

/// <summary>Fail-closed placeholder used only inside the explicit native-worker host leaf.</summary>
public sealed class ReverseControlGrantUnavailableBindingSource : IDurableNativeExecutionBindingSource
{
    public Task<DurableNativeExecutionBindingResolution> ResolveAsync(
        DurableNativeExecutionTargetScope authenticatedScope,
        CancellationToken cancellationToken)
    {
        // A cancelled token throws here instead of returning the unavailable result.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(DurableNativeExecutionBindingResolution.Unavailable(
            DurableNativeExecutionBindingReason.ReverseControlGrantUnavailable));
    }
}
