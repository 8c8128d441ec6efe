/*
 * Decides whether a finished background task can be replayed and hands the replay to a matching
 * handler. Resolve is the one gate used by CanRetry, Decorate and ReplayAsync. It admits only
 * failed, cancelled or interrupted tasks with a non-blank producer kind. It then picks the first
 * handler whose producer kind matches ordinally and whose CanReplay accepts the task.
 */
namespace Dramenex.Code.Server;

internal sealed class BackgroundTaskReplayRegistry
{
    private static readonly IReadOnlySet<string> RetryableTerminalStates = new HashSet<string>(StringComparer.Ordinal)
    {
        BackgroundTaskStates.Failed,
        BackgroundTaskStates.Cancelled,
        BackgroundTaskStates.Interrupted
    };

    private readonly IBackgroundTaskReplayHandler[] _handlers;

    public BackgroundTaskReplayRegistry(IEnumerable<IBackgroundTaskReplayHandler> handlers)
    {
        // The handler order is fixed here, and it decides which handler wins when several match.
        _handlers = handlers.ToArray();
    }

    public bool CanRetry(BackgroundTaskSnapshot task)
    {
        return Resolve(task) is not null;
    }

    public BackgroundTaskSnapshot Decorate(BackgroundTaskSnapshot task)
    {
        return task with { CanRetry = CanRetry(task) };
    }

    public async Task<BackgroundTaskSnapshot?> ReplayAsync(
        string accountId,
        BackgroundTaskSnapshot task,
        CancellationToken cancellationToken)
    {
        var handler = Resolve(task);
        // A null result means no handler qualified; otherwise the handler's own result is passed
        // through.
        return handler is null
            ? null
            : await handler.ReplayAsync(accountId, task, cancellationToken).ConfigureAwait(false);
    }

    private IBackgroundTaskReplayHandler? Resolve(BackgroundTaskSnapshot task)
    {
        if (!RetryableTerminalStates.Contains(task.State) || string.IsNullOrWhiteSpace(task.ProducerKind))
        {
            return null;
        }

        return _handlers.FirstOrDefault(handler =>
            string.Equals(handler.ProducerKind, task.ProducerKind, StringComparison.Ordinal) &&
            handler.CanReplay(task));
    }
}
