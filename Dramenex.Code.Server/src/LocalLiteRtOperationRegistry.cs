/*
 * Allows at most one running operation per account and machine pair, refusing a second start for
 * the same pair and letting another caller cancel the running one by naming its model. TryBegin
 * stores an entry holding the model id and its own cancellation source, and returns a handle.
 * Disposing that handle once removes the entry and disposes the source. Cancel only signals the
 * token and leaves the entry registered.
 */
namespace Dramenex.Code.Server;

using System.Collections.Concurrent;

internal sealed class LocalLiteRtOperationRegistry
{
    private readonly ConcurrentDictionary<(string AccountId, string MachineId), ActiveLocalLiteRtOperation> _active = new();

    public LocalLiteRtOperation? TryBegin(
        string accountId,
        string machineId,
        string modelId,
        CancellationToken requestAborted)
    {
        (string AccountId, string MachineId) key = (accountId, machineId);
        // The linked source fires when the request aborts or when Cancel is called, so the
        // handle's Token covers both cases.
        CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
        ActiveLocalLiteRtOperation operation = new(modelId, source);
        // TryAdd fails when the pair already has an entry; the unused source is then disposed and
        // null tells the caller the pair is busy.
        if (!_active.TryAdd(key, operation))
        {
            source.Dispose();
            return null;
        }

        return new LocalLiteRtOperation(this, key, operation);
    }

    public LocalLiteRtCancelResult Cancel(string accountId, string machineId, string modelId)
    {
        if (!_active.TryGetValue(new ValueTuple<string, string>(accountId, machineId), out ActiveLocalLiteRtOperation? operation))
        {
            return LocalLiteRtCancelResult.NoActiveOperation;
        }

        // The model must match exactly under ordinal comparison; a cancel naming another model
        // leaves the running operation untouched.
        if (!string.Equals(operation.ModelId, modelId, StringComparison.Ordinal))
        {
            return LocalLiteRtCancelResult.ModelMismatch;
        }

        // Cancel can race with Complete disposing the source; an ObjectDisposedException is
        // ignored and Cancelled is still returned.
        try
        {
            operation.Source.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        return LocalLiteRtCancelResult.Cancelled;
    }

    internal void Complete((string AccountId, string MachineId) key, ActiveLocalLiteRtOperation operation)
    {
        // The entry removed under the key has its source disposed; if the key is already gone, the
        // handle's own source is disposed instead.
        if (_active.TryRemove(key, out ActiveLocalLiteRtOperation? active))
        {
            active.Source.Dispose();
            return;
        }

        operation.Source.Dispose();
    }

    internal sealed record ActiveLocalLiteRtOperation(string ModelId, CancellationTokenSource Source);
}

internal sealed class LocalLiteRtOperation : IDisposable
{
    private readonly LocalLiteRtOperationRegistry _registry;
    private readonly (string AccountId, string MachineId) _key;
    private readonly LocalLiteRtOperationRegistry.ActiveLocalLiteRtOperation _operation;
    private int _disposed;

    public LocalLiteRtOperation(
        LocalLiteRtOperationRegistry registry,
        (string AccountId, string MachineId) key,
        LocalLiteRtOperationRegistry.ActiveLocalLiteRtOperation operation)
    {
        _registry = registry;
        _key = key;
        _operation = operation;
    }

    public CancellationToken Token => _operation.Source.Token;

    public void Dispose()
    {
        // Exchange makes Complete run only once, even when Dispose is called repeatedly or from
        // several threads.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _registry.Complete(_key, _operation);
        }
    }
}
