using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

// Another version's recovery read (its records, columns and grant purposes are not in this build);
// nothing calls it, so it stays out of the build.
internal sealed partial class ProjectIntelligenceSessionExecutionGrantService
{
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
