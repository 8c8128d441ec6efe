/*
 * Records describe a worker's binding to its store, authority and options, and the outcome of
 * resolving that binding. Each resolution pairs a status with a reason; the factories put a
 * binding only in the Ready case and leave it null for Pending and Unavailable.
 */
namespace Dramenex.Daemon.Sessions.Isolation;

using Dramenex.Contracts.Execution;

/// <summary>
/// The artifact collector, binding generation and isolation binding are optional and default to
/// null.
/// </summary>
public sealed record DurableNativeExecutionWorkerBinding(
    DurableNativeExecutionTargetScope Scope,
    string BindingId,
    IDurableNativeExecutionStore Store,
    IDurableNativeExecutionAuthority Authority,
    DurableNativeExecutionWorkerOptions Options,
    IDurableNativeExecutionArtifactCollector? ArtifactCollector = null,
    string? BindingGeneration = null,
    ExecutionNativeIsolationBinding? IsolationBinding = null);

public sealed record DurableNativeExecutionBindingResolution(
    DurableNativeExecutionBindingStatus Status,
    DurableNativeExecutionBindingReason Reason,
    DurableNativeExecutionWorkerBinding? Binding)
{
    public static DurableNativeExecutionBindingResolution Ready(DurableNativeExecutionWorkerBinding binding)
        => new(
            DurableNativeExecutionBindingStatus.Ready,
            DurableNativeExecutionBindingReason.Ready,
            binding);

    /// <summary>
    /// A caller may pass a more specific reason, but the status stays Pending either way.
    /// </summary>
    public static DurableNativeExecutionBindingResolution Pending(
        DurableNativeExecutionBindingReason reason = DurableNativeExecutionBindingReason.BindingPending)
        => new(DurableNativeExecutionBindingStatus.Pending, reason, Binding: null);

    public static DurableNativeExecutionBindingResolution Unavailable(
        DurableNativeExecutionBindingReason reason = DurableNativeExecutionBindingReason.BindingUnavailable)
        => new(DurableNativeExecutionBindingStatus.Unavailable, reason, Binding: null);
}

public sealed record DurableNativeExecutionWorkerReadiness(
    DurableNativeExecutionBindingStatus Status,
    DurableNativeExecutionBindingReason Reason)
{
    public bool IsReady
        => Status == DurableNativeExecutionBindingStatus.Ready;
}

/// <summary>
/// Value is carried whatever the readiness, so callers should check IsReady before relying on it.
/// </summary>
public sealed record DurableNativeExecutionHostResult<T>(
    DurableNativeExecutionWorkerReadiness Readiness,
    T Value)
{
    public bool IsReady
        => Readiness.IsReady;
}
