/*
 * Moves one step of a session-owned work item to a new execution status. It reads the current
 * work-item revision, then every current work-step row in the same account and project. It checks
 * each step the item lists against its row and picks one step by the requested status. It then
 * writes a successor revision of that step.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceSessionExecutionGrantService
{
    private enum WorkbenchGrantPath
    {
        Ordinary,
        Recovery,
        InactiveResume,
    }

    /// <summary>
    /// Moves the current step of the session's work item to the given
    /// execution status.
    /// </summary>
    private async Task UpdateCurrentExecutionStatusAsync(
        DeviceAuthClaims machine,
        string grantToken,
        string sessionId,
        ProjectIntelligenceSessionExecutionGrantScope scope,
        string executionStatus,
        CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await CurrentRowAsync(db, scope, "work_item", scope.WorkItemId, cancellationToken).ConfigureAwait(false);
        var revision = Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson);
        // The update is silently skipped in three cases: another session owns the item, the item
        // is terminal, or the item has no steps. Terminal is judged by the execution status,
        // falling back to the plain status when that is null.
        if (revision.OwnerSessionId != scope.SessionId
            || IsTerminal(revision.ExecutionStatus ?? revision.Status)
            || revision.Steps.Count == 0)
        {
            return;
        }
        // All current work_step rows are read untracked and indexed by record id; ToDictionary
        // throws if two rows share an id.
        var rows = await db.ProjectIntelligenceRevisions.AsNoTracking().Where(
                row => row.AccountId == scope.AccountId
                && row.ProjectId == scope.ProjectId
                && row.RecordKind == "work_step"
                && row.IsCurrent)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var byId = rows.ToDictionary(row => row.RecordId, StringComparer.Ordinal);
        var current = new List<(
                CellProjectIntelligenceRecordRevision Row,
                ProjectIntelligenceWorkStepRevision Revision
            )>();
        // Steps are walked in the item's own order, so FirstOrDefault below picks the earliest
        // matching step.
        foreach (var id in revision.Steps)
        {
            if (!byId.TryGetValue(id.StepId, out var stepRow))
            {
                throw Error("invalid_current_checkpoint", "A canonical work step is missing or no longer current.");
            }
            var step = Deserialize<ProjectIntelligenceWorkStepRevision>(stepRow.PayloadJson);
            // The payload must name this work item and step, and its scope must match both the
            // grant and the row's stored scope JSON; any mismatch aborts the whole update.
            if (step.WorkItemId != revision.WorkItemId || step.StepId != id.StepId
                || step.Scope.AccountId != scope.AccountId || step.Scope.ProjectId != scope.ProjectId
                || Deserialize<ProjectIntelligenceScope>(stepRow.ScopeJson) != step.Scope)
            {
                throw Error("invalid_current_checkpoint", "The current checkpoint identity or scope is invalid.");
            }
            current.Add((stepRow, step));
        }
        (CellProjectIntelligenceRecordRevision Row, ProjectIntelligenceWorkStepRevision Revision)? target = executionStatus switch
        {
            "running" => current.Any(item => item.Revision.ExecutionStatus == "running")
                ? null
                : current.FirstOrDefault(
                    item => item.Revision.ExecutionStatus is "proposed" or "ready" or "paused"),
            "paused" => current.FirstOrDefault(
                item => item.Revision.ExecutionStatus == "running"),
            "blocked" => current.FirstOrDefault(
                item => item.Revision.ExecutionStatus is "running" or "proposed"),
            _ => null,
        };
        // The switch above chooses the target by requested status. For "running", it takes the
        // first proposed, ready or paused step, but only if no step is already running. For
        // "paused", it takes the first running step. For "blocked", it takes the first running or
        // proposed step. Any other status selects nothing. FirstOrDefault on this tuple list
        // yields a default tuple whose Revision is null, hence the second check.
        if (target is not { } selected || selected.Revision is null)
        {
            return;
        }
        // The new revision chains to the row it replaces: a row at revision 4 yields revision 5
        // with predecessor 4.
        var next = selected.Revision with
        {
            Revision = selected.Row.Revision + 1,
            PredecessorRevision = selected.Row.Revision,
            ExecutionStatus = executionStatus,
        };
        // The write id is built from session, work item, step and the new revision number.
        var result = await WriteTypedAsync(
            scope.IssuingClient, selected.Row, next,
            StableHashId("pi_exec_step", scope.SessionId, revision.WorkItemId, selected.Revision.StepId, (selected.Row.Revision + 1).ToString()),
            cancellationToken).ConfigureAwait(false);
        // A revision_conflict means the row moved on meanwhile and is tolerated; any other failure
        // is raised.
        if (!result.Ok && result.Code != "revision_conflict")
        {
            throw Error("checkpoint_update_failed", "The current checkpoint progress update did not save.");
        }
    }
}
