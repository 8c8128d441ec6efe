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
        // A session that does not own the work item, a terminal item, or an item with no steps
        // leaves everything unchanged without an error.
        if (revision.OwnerSessionId != scope.SessionId
            || IsTerminal(revision.ExecutionStatus ?? revision.Status)
            || revision.Steps.Count == 0)
        {
            return;
        }
        // Every current step in the project is loaded, and steps are matched by id in memory
        // below. ToDictionary throws if two current rows share a RecordId.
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
        // Walking revision.Steps keeps the work item's step order, and the FirstOrDefault
        // selections below rely on that order. One missing step aborts the whole update.
        foreach (var id in revision.Steps)
        {
            if (!byId.TryGetValue(id.StepId, out var stepRow))
            {
                throw Error("invalid_current_checkpoint", "A canonical work step is missing or no longer current.");
            }
            var step = Deserialize<ProjectIntelligenceWorkStepRevision>(stepRow.PayloadJson);
            // The payload must name this work item and step, stay in the grant's account and
            // project, and match the scope stored on the row.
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
        if (target is not { } selected || selected.Revision is null)
        {
            return;
        }
        // The new revision is stacked on the row that was read. For example, a row at revision 4
        // gives revision 5 with predecessor 4.
        var next = selected.Revision with
        {
            Revision = selected.Row.Revision + 1,
            PredecessorRevision = selected.Row.Revision,
            ExecutionStatus = executionStatus,
        };
        // The id depends only on the session, work item, step and next revision, so repeating the
        // same transition from the same revision produces the same id.
        var result = await WriteTypedAsync(
            scope.IssuingClient, selected.Row, next,
            StableHashId("pi_exec_step", scope.SessionId, revision.WorkItemId, selected.Revision.StepId, (selected.Row.Revision + 1).ToString()),
            cancellationToken).ConfigureAwait(false);
        // A revision conflict means the step row changed after it was read. It is tolerated rather
        // than reported as a failed save.
        if (!result.Ok && result.Code != "revision_conflict")
        {
            throw Error("checkpoint_update_failed", "The current checkpoint progress update did not save.");
        }
    }

    /// <summary>
    /// Returns the selected work-item and step revisions for a recovery
    /// session grant.
    /// </summary>
    public async Task<ProjectIntelligenceSelectedWorkItemReadResponse?> ReadSelectedWorkItemForRecoveryAsync(
        DeviceAuthClaims machine,
        string grantToken,
        string sessionId,
        CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // requireRunning is false so that recovery can read items that are not running.
        var (scope, workItem) = await AssertSessionAsync(
            db, machine, grantToken, sessionId, requireRunning: false, cancellationToken).ConfigureAwait(false);
        // Only recovery, recovery-resume and inactive-workspace-resume grants may use this read.
        if (scope.Purpose != ProjectIntelligenceSessionExecutionGrant.RecoveryPurpose
            && scope.Purpose != ProjectIntelligenceSessionExecutionGrant.RecoveryResumePurpose
            && scope.Purpose != ProjectIntelligenceSessionExecutionGrant.InactiveWorkspaceResumePurpose)
        {
            throw Error("execution_grant_wrong_session", "Recovery work-item reads require a recovery session.");
        }
        var stepRows = await db.ProjectIntelligenceRevisions
            .AsNoTracking()
            .Where(row => row.AccountId == scope.AccountId
                && row.ProjectId == scope.ProjectId
                && row.RecordKind == "work_step"
                && row.IsCurrent)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var byStep = new Dictionary<string, (
                CellProjectIntelligenceRecordRevision Row,
                ProjectIntelligenceWorkStepRevision Payload
            )>(StringComparer.Ordinal);
        // The owning work item id is only in the payload, so filtering happens after deserializing
        // each row.
        foreach (var row in stepRows)
        {
            var payload = Deserialize<ProjectIntelligenceWorkStepRevision>(row.PayloadJson);
            if (payload.WorkItemId != workItem.WorkItemId)
            {
                continue;
            }
            byStep[row.RecordId] = (row, payload);
        }
        ProjectIntelligenceLeaseRecord? selectedStepLease = null;
        var hasStepRows = byStep.Count > 0;
        // A step lease is looked up only for a running or blocked item that has steps, and only a
        // lease of kind "step" is returned.
        if ((workItem.ExecutionStatus ?? workItem.Status) is "running" or "blocked" && hasStepRows)
        {
            var selected = await ReadSelectedLease(
                db, scope.AccountId, scope.ProjectId, scope.SessionId,
                cancellationToken).ConfigureAwait(false);
            if (selected is not null
                && string.Equals(selected.Kind, "step", StringComparison.Ordinal))
            {
                selectedStepLease = selected;
            }
        }
        var evidenceRows = await db.ProjectIntelligenceRevisions
            .AsNoTracking()
            .Where(row => row.AccountId == scope.AccountId
                && row.ProjectId == scope.ProjectId
                && row.RecordKind == "work_step_qa_evidence"
                && row.IsCurrent)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var evidenceByStep = new Dictionary<string, ProjectIntelligenceWorkStepQaEvidenceRecord?>(
            StringComparer.Ordinal);
        foreach (var row in evidenceRows)
        {
            var payload = Deserialize<ProjectIntelligenceWorkStepQaEvidenceRevision>(row.PayloadJson);
            if (payload.WorkItemId != workItem.WorkItemId)
            {
                continue;
            }
            // Evidence is keyed by the payload's StepId, and a later row for the same step
            // replaces an earlier one.
            evidenceByStep[payload.StepId] = new ProjectIntelligenceWorkStepQaEvidenceRecord(
                new ProjectIntelligenceRecord(
                    row.RecordId,
                    row.Revision,
                    row.PredecessorRevision,
                    row.ContentHash,
                    DeserializeJson(row.ScopeJson),
                    row.CreatedAtMs,
                    DeserializeJson(row.PayloadJson),
                    row.AccountId,
                    row.ProjectId,
                    row.ConflictClass,
                    null),
                payload);
        }
        var steps = new List<ProjectIntelligenceWorkStepRecord>();
        // The steps come out in dictionary order, not in the work item's step order.
        foreach (var entry in byStep)
        {
            var row = entry.Value.Row;
            steps.Add(new ProjectIntelligenceWorkStepRecord(
                new ProjectIntelligenceRecord(
                    row.RecordId,
                    row.Revision,
                    row.PredecessorRevision,
                    row.ContentHash,
                    entry.Value.Payload.Scope,
                    row.CreatedAtMs,
                    entry.Value.Payload,
                    row.AccountId,
                    row.ProjectId,
                    row.ConflictClass,
                    null),
                evidenceByStep.TryGetValue(row.RecordId, out var evidence) ? evidence : null));
        }
        return new ProjectIntelligenceSelectedWorkItemReadResponse(
            scope.AccountId,
            scope.ProjectId,
            scope.SessionId,
            new ProjectIntelligenceWorkItemRecord(
                new ProjectIntelligenceRecord(
                    workItem.RecordId,
                    workItem.Revision,
                    workItem.PredecessorRevision,
                    workItem.ContentHash,
                    workItem.Scope,
                    workItem.CreatedAtMs,
                    workItem,
                    scope.AccountId,
                    scope.ProjectId,
                    "item.status",
                    null)),
            steps,
            selectedStepLease,
            scope.Purpose,
            scope.WorkbenchPolicy);
    }
}
