/*
 * Two helpers for releasing resources in a way that can be retried. NativeLinuxRetryableDisposal
 * runs a proof callback once, then disposes its list, forgetting each resource only after it is
 * disposed successfully, so a failed call can be repeated to finish the rest.
 * NativeLinuxStartupRollbackRetirement holds at most one resource awaiting disposal and keeps it
 * until disposal succeeds.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Dramenex.NativeProcessIsolation;

internal sealed class NativeLinuxRetryableDisposal
{
    private readonly List<IDisposable> _resources;
    private readonly Action<IDisposable> _dispose;

    private bool _started;
    private bool _completed;

    internal NativeLinuxRetryableDisposal(
        IDisposable?[] resources,
        Action<IDisposable>? dispose = null)
    {
        ArgumentNullException.ThrowIfNull(resources);
        // Null entries are copied in as they are and skipped during disposal.
        _resources = new List<IDisposable>(resources!);
        _dispose = dispose ?? (static resource => resource.Dispose());
    }

    internal bool IsStarted => _started;
    internal bool IsCompleted => _completed;

    internal void ThrowIfStarted(object owner)
    {
        // Throws ObjectDisposedException once disposal has begun, even if it has not finished.
        ObjectDisposedException.ThrowIf(_started || _completed, owner);
    }

    internal void AddResourcesBeforeStart(IDisposable?[] resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        if (_started || _completed)
        {
            throw new InvalidOperationException(
                "native_bounded_stdio_resources_already_being_disposed");
        }

        _resources.AddRange(resources!);
    }

    internal void DisposeAfterProof(Action establishProof)
    {
        ArgumentNullException.ThrowIfNull(establishProof);
        if (_completed)
        {
            return;
        }

        // The proof runs only before the first disposal attempt. If it throws, _started stays
        // false and no resource is touched, so a later call runs it again.
        if (!_started)
        {
            establishProof();
            _started = true;
        }

        List<Exception>? failures = null;
        for (var index = 0; index < _resources.Count; index++)
        {
            IDisposable? resource = _resources[index];
            if (resource is null)
            {
                continue;
            }

            try
            {
                _dispose(resource);
                // The slot is cleared only after success, so a retry disposes just the resources
                // that failed before.
                _resources[index] = null!;
            }
            catch (Exception exception)
                when (exception is not OutOfMemoryException
                    and not StackOverflowException
                    and not AccessViolationException)
            {
                (failures ??= []).Add(exception);
            }
        }

        // One failure is rethrown with its original stack and several are wrapped together; either
        // way _completed stays false, so the call can be retried.
        if (failures is { Count: 1 })
        {
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        }

        if (failures is { Count: > 1 })
        {
            throw new AggregateException(
                "native_bounded_stdio_resource_disposal_failed_retry_required",
                failures);
        }

        _completed = true;
    }
}

internal sealed class NativeLinuxStartupRollbackRetirement
{
    private IDisposable? _pending;

    internal bool HasPending => _pending is not null;

    internal void Retain(IDisposable retiringResource)
    {
        ArgumentNullException.ThrowIfNull(retiringResource);
        // Only one pending resource is held, so retaining a second one before the first is
        // disposed throws.
        if (_pending is not null)
        {
            throw new InvalidOperationException(
                "native_bounded_stdio_retiring_scope_already_retained");
        }

        _pending = retiringResource;
    }

    internal bool TryDisposePending()
    {
        IDisposable? pending = _pending;
        if (pending is null)
        {
            return false;
        }

        pending.Dispose();
        // The slot is cleared only after Dispose returns, so if Dispose throws the resource stays
        // pending for another attempt.
        _pending = null;
        return true;
    }
}
