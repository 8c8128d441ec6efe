/*
 * Watch probes report their kind and title and return a poll result.
 */
namespace Dramenex.CodeAgent.Watch;

public interface IWatchProbe
{
    string Kind { get; }

    string Title { get; }

    Task<WatchPoll> PollAsync(CancellationToken ct);
}

public enum WatchState
{
    Pending,
    Running,
    Succeeded,
    Failed,
    Canceled,
}
