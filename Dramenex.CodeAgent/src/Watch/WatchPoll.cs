/*
 * Pairs a probe state with summary text; Succeeded, Failed and Canceled are terminal.
 */
namespace Dramenex.CodeAgent.Watch;

public sealed record WatchPoll(WatchState State, string Summary)
{
    public bool IsTerminal => State is WatchState.Succeeded or WatchState.Failed or WatchState.Canceled;
}
