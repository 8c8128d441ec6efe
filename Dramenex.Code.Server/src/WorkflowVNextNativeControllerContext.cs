namespace Dramenex.Code.Server;

/// <summary>
/// Owns one native-process controller's cancellation decision. It owns no host,
/// connection, executor thread, or invocation thread. Worker-wide stop is
/// read from the definition host token supplied at construction.
/// </summary>
internal sealed class WorkflowVNextNativeControllerContext
{
    private readonly CancellationToken hostStopping;
    private readonly Func<CancellationToken, Task<WorkflowVNextNativeControllerObservation>> observeRun;
    private readonly bool detachAllowed;
    // 0 = attached, 1 = detached; the execution-id store is published before the flag.
    private int detached;
    private string? detachedExecutionId;

    internal WorkflowVNextNativeControllerContext(
        string controllerOwner,
        CancellationToken hostStopping,
        Func<CancellationToken, Task<WorkflowVNextNativeControllerObservation>> observeRun,
        bool detachAllowed,
        WorkflowVNextNativeAttachFacts? attach = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(controllerOwner);
        ArgumentNullException.ThrowIfNull(observeRun);
        ControllerOwner = controllerOwner;
        this.hostStopping = hostStopping;
        this.observeRun = observeRun;
        this.detachAllowed = detachAllowed;
        Attach = attach;
    }

    public string ControllerOwner { get; }

    /// <summary>
    /// Non-null for an attach-only controller: the attach facts this controller
    /// may re-open and wait on. Null on a fresh worker.
    /// </summary>
    public WorkflowVNextNativeAttachFacts? Attach { get; }

    /// <summary>True when this is an attach-only controller observing an existing Running execution.</summary>
    public bool AttachOnly => Attach is not null;

    /// <summary>True once the worker's definition host has stopped (not per-trigger cancellation).</summary>
    public bool HostStopping => hostStopping.IsCancellationRequested;

    public bool IsDetached => Volatile.Read(in detached) == 1;

    public string? DetachedExecutionId => Volatile.Read(ref detachedExecutionId);

    internal void MarkDetached(string executionId)
    {
        // A blank id throws before either write, so the flag is never set without an id. A repeat
        // call overwrites the id and leaves the flag at 1.
        ArgumentException.ThrowIfNullOrWhiteSpace(executionId);
        // The id is written before the flag, so a reader that sees IsDetached true and then reads
        // DetachedExecutionId gets this id, not null.
        Volatile.Write(ref detachedExecutionId, executionId);
        Volatile.Write(ref detached, 1);
    }

    /// <summary>
    /// Runs the run observation FIRST; if it fails, or the run is not the sole running
    /// effect, it decides ForwardCancel and the retained-binding fence is never consulted.
    /// The fence is read only on an already fully proven positive path, i.e. it can only
    /// turn a forward into a detach, never into anything else.
    /// </summary>
    internal async Task<WorkflowVNextNativeStopDisposition> DecideAsync(
        Func<CancellationToken, Task<bool>> retainedBindingIsCurrent,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(retainedBindingIsCurrent);
        WorkflowVNextNativeControllerObservation observation;
        try
        {
            observation = await observeRun(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return WorkflowVNextNativeStopDisposition.ForwardCancel;
        }

        // This is checked before detachAllowed and HostStopping, so a stale cancel is suppressed
        // even when detach is off or the host is still running.
        if (observation.Standing == WorkflowVNextNativeControllerStanding.Superseded)
        {
            return WorkflowVNextNativeStopDisposition.SuppressStaleCancel;
        }

        // Detach needs all four conditions. A per-trigger cancel while the host is running always
        // forwards.
        if (observation.Standing != WorkflowVNextNativeControllerStanding.Current
            || !detachAllowed
            || !observation.SoleRunningEffect
            || !HostStopping)
        {
            return WorkflowVNextNativeStopDisposition.ForwardCancel;
        }

        try
        {
            return await retainedBindingIsCurrent(cancellationToken).ConfigureAwait(false)
                ? WorkflowVNextNativeStopDisposition.Detach
                : WorkflowVNextNativeStopDisposition.ForwardCancel;
        }
        catch (Exception)
        {
            return WorkflowVNextNativeStopDisposition.ForwardCancel;
        }
    }
}
