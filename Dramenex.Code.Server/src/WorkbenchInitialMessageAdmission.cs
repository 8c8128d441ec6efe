/*
 * Decides whether a machine-authenticated device may send the single initial message of a
 * workbench session. It returns the claimed machine id on success and null on any mismatch.
 * ResolveMachineIdAsync first checks the claims and the shape of the local id, then loads the
 * session policy from the local store. It then cross-checks the database session, workspace,
 * execution environment, current work item revision and idempotency receipt against that policy,
 * with every query scoped to the claims' account. Store InvalidOperationException and malformed
 * JSON also yield null instead of throwing.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal static class WorkbenchInitialMessageAdmission
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching for both payloads
    /// deserialized below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static async Task<string?> ResolveMachineIdAsync(
        DeviceAuthClaims claims,
        string sessionId,
        IReadOnlyList<string> localIds,
        BundledLocalDataStore sessions,
        IDbContextFactory<CellDbContext> contextFactory,
        CancellationToken cancellationToken)
    {
        // Only a machine principal with a machine id, sending exactly one local id that starts
        // with the workbench daemon prefix, gets past this point.
        if (claims.PrincipalKind != "machine" ||
            string.IsNullOrWhiteSpace(claims.MachineId) ||
            localIds.Count != 1 ||
            localIds[0]?.StartsWith("daemon:workbench:", StringComparison.Ordinal) != true)
        {
            return null;
        }

        WorkbenchSessionPolicy? policy;
        try { policy = sessions.GetWorkbenchSessionPolicy(claims.AccountId, sessionId); }
        catch (InvalidOperationException) { return null; }
        if (policy is null) return null;

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var session = await db.Sessions.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == claims.AccountId && row.Id == sessionId, cancellationToken).ConfigureAwait(false);
        // The session's tag must equal the dispatching tag built from a JSON array of the launch
        // marker, project and work item, so only a session still being dispatched for this exact
        // work item qualifies.
        var operationKey = JsonSerializer.Serialize(new[] { "pi-workbench-launch", policy.ProjectId, policy.WorkItemId });
        var expectedTag = BundledLocalDataStore.WorkflowSessionOperationTagPrefixFor(operationKey) + "dispatching";
        if (session is null || session.Archived || string.IsNullOrWhiteSpace(session.Metadata) || session.Kind != "code" ||
            session.ProjectId != policy.ProjectId || session.WorkspaceId != policy.WorkspaceId || session.Tag != expectedTag)
        {
            return null;
        }
        var workspace = await db.Workspaces.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == claims.AccountId && row.Id == policy.WorkspaceId, cancellationToken).ConfigureAwait(false);
        // The workspace must belong to the policy's project and use the same non-blank execution
        // environment as the session.
        if (workspace?.ProjectId != policy.ProjectId || string.IsNullOrWhiteSpace(session.ExecutionEnvironmentId) || workspace.ExecutionEnvironmentId != session.ExecutionEnvironmentId) return null;
        var environment = await db.ExecutionEnvironments.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == claims.AccountId && row.Id == session.ExecutionEnvironmentId, cancellationToken).ConfigureAwait(false);
        // A missing environment gives null, which never equals the non-blank machine id, so the
        // request is refused.
        if (environment?.MachineId != claims.MachineId) return null;
        var revision = await db.ProjectIntelligenceRevisions.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == claims.AccountId && row.ProjectId == policy.ProjectId && row.RecordKind == "work_item" && row.RecordId == policy.WorkItemId && row.IsCurrent, cancellationToken).ConfigureAwait(false);
        // A revision below 2 has no predecessor revision to admit from.
        if (revision is null || revision.Revision < 2) return null;
        ProjectIntelligenceWorkItemRevision? item;
        try { item = JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(revision.PayloadJson, JsonOptions); }
        catch (JsonException) { return null; }
        // For example, current revision 5 gives predecessor 4 and key
        // "pi-workbench-admission:{sessionId}:4". The revision's idempotency key and the expected
        // local id must both match these values.
        var predecessorRevision = revision.Revision - 1;
        var admissionKey = $"pi-workbench-admission:{sessionId}:{predecessorRevision}";
        if (item is null || item.Archived || item.WorkItemId != policy.WorkItemId || item.Revision != revision.Revision ||
            item.Scope.AccountId != claims.AccountId || item.Scope.ProjectId != policy.ProjectId ||
            (item.WorkspaceId is not null && item.WorkspaceId != policy.WorkspaceId) ||
            item.OwnerSessionId != sessionId || (item.ExecutionStatus ?? item.Status) != "running" ||
            revision.PredecessorRevision != predecessorRevision ||
            revision.IdempotencyKey != admissionKey ||
            localIds[0] != ProjectIntelligenceWorkbenchInitialMessage.CreateLocalId(policy.WorkItemId, predecessorRevision)) return null;

        var receipt = await db.ProjectIntelligenceIdempotencyReceipts.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == claims.AccountId && row.ProjectId == policy.ProjectId && row.IdempotencyKey == admissionKey, cancellationToken).ConfigureAwait(false);
        var json = receipt?.ResultJson;
        if (string.IsNullOrWhiteSpace(json)) return null;
        ProjectIntelligenceWriteResult? result;
        try { result = JsonSerializer.Deserialize<ProjectIntelligenceWriteResult>(json, JsonOptions); }
        catch (JsonException) { return null; }

        // The receipt is non-null here because json came from it. The stored result must report
        // success for the same revision, and the receipt status must equal its code.
        return result?.Ok == true && result.Revision == revision.Revision && receipt!.Status == result.Code ? claims.MachineId : null;
    }
}
