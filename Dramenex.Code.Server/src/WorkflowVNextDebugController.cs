/*
 * Wraps the store's three debug operations so that each returned debug snapshot also carries the
 * run's current inspection and its per-node debug snapshots. Each public method first reads,
 * inspects or writes the debug snapshot through the store. It then passes that snapshot to
 * WithExecutionStateAsync, which makes two more store reads and merges their results into a copy
 * of it.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextDebugController
{
    private readonly WorkflowVNextStore _store;

    public WorkflowVNextDebugController(WorkflowVNextStore store)
    {
        _store = store;
    }

    public async Task<WorkflowVNextDebugSnapshot> GetAsync(string accountId, string runId, CancellationToken cancellationToken = default)
    {
        var snapshot = await _store.GetDebugAsync(accountId, runId, cancellationToken);
        return await WithExecutionStateAsync(accountId, runId, snapshot, cancellationToken);
    }

    public async Task<WorkflowVNextDebugSnapshot> InspectAsync(string accountId, string runId, CancellationToken cancellationToken = default)
    {
        var snapshot = await _store.InspectDebugAsync(accountId, runId, cancellationToken: cancellationToken);
        return await WithExecutionStateAsync(accountId, runId, snapshot, cancellationToken);
    }

    public async Task<WorkflowVNextDebugSnapshot> ExecuteAsync(
        string accountId,
        string runId,
        WorkflowVNextDebugWrite write,
        CancellationToken cancellationToken = default)
    {
        // The write is applied before the execution state is read, so the attached inspection and
        // nodes are read after the write has completed.
        var snapshot = await _store.ExecuteDebugAsync(accountId, runId, write, cancellationToken);
        return await WithExecutionStateAsync(accountId, runId, snapshot, cancellationToken);
    }

    private async Task<WorkflowVNextDebugSnapshot> WithExecutionStateAsync(string accountId, string runId, WorkflowVNextDebugSnapshot snapshot, CancellationToken cancellationToken)
    {
        var inspection = await _store.InspectRunAsync(accountId, runId, cancellationToken);
        var nodes = await _store.GetDebugNodeSnapshotsAsync(accountId, runId, cancellationToken);
        // The with expression returns a new record, replacing whatever Inspection and Nodes the
        // store had set and keeping every other property of the snapshot.
        return snapshot with { Inspection = inspection, Nodes = nodes };
    }
}
