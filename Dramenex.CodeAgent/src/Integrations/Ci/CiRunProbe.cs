/*
 * Adapts one CI run to the watch system. Each PollAsync fetches a fresh snapshot through the
 * provider adapter and counts the top-level jobs. It returns a WatchState with a one-line summary.
 * Only the adapter, repository and run id from construction are kept, so successive polls share no
 * state.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.CodeAgent.Watch;

namespace Dramenex.CodeAgent.Integrations.Ci;

public sealed class CiRunProbe : IWatchProbe
{
    private ICiRunsProviderAdapter _adapter;
    private string _repository;
    private string _runId;

    public CiRunProbe(ICiRunsProviderAdapter adapter, string repository, string runId)
    {
        _adapter = adapter;
        _repository = repository;
        _runId = runId;
    }

    public string Kind => $"ci-run-{_adapter.Provider}";

    public string Title => $"CI run #{_runId} - {_repository}";

    public async Task<WatchPoll> PollAsync(CancellationToken ct)
    {
        // A missing run throws run_not_found instead of being mapped to a watch state.
        CiRun snapshot = await _adapter.GetRunAsync(_repository, _runId, ct).ConfigureAwait(false) ??
            throw new CiRunOperationException("run_not_found", "CI run was not found.");
        // Nested jobs are ignored: three top-level jobs with one failed, plus two child jobs,
        // gives "1 of 3 job(s) failed."
        int failedTopLevel = snapshot.Jobs.Count(job => job.ParentId is null && job.Status == CiRunStatuses.Failed);
        int terminalTopLevel = snapshot.Jobs.Count(job => job.ParentId is null && CiRunStatuses.IsTerminal(job.Status));
        int totalTopLevel = snapshot.Jobs.Count(job => job.ParentId is null);
        // Running, waiting, queued or unknown runs use the default arm: running with 2 of 5 jobs
        // terminal gives "CI run running - 2/5 job(s) complete."
        string summary = snapshot.Status switch
        {
            CiRunStatuses.Succeeded => $"CI run passed - {totalTopLevel} job(s) succeeded.",
            CiRunStatuses.Failed => $"CI run failed - {failedTopLevel} of {totalTopLevel} job(s) failed.",
            CiRunStatuses.Cancelled => "CI run was cancelled.",
            CiRunStatuses.Skipped => "CI run was skipped.",
            _ => $"CI run {snapshot.Status} - {terminalTopLevel}/{totalTopLevel} job(s) complete."
        };
        return new WatchPoll(Map(snapshot.Status), summary);
    }

    /// <summary>
    /// Skipped is reported as Canceled, and Waiting, Queued, Unknown or any other string becomes
    /// Pending.
    /// </summary>
    private static WatchState Map(string status) => status switch
    {
        CiRunStatuses.Succeeded => WatchState.Succeeded,
        CiRunStatuses.Failed => WatchState.Failed,
        CiRunStatuses.Cancelled or CiRunStatuses.Skipped => WatchState.Canceled,
        CiRunStatuses.Running => WatchState.Running,
        _ => WatchState.Pending
    };
}
