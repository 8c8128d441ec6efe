/*
 * Returns the stored receipt of a project maintenance operation and rechecks whether its undo
 * still applies. After the permission checks, blank account or project IDs, a malformed operation
 * ID, a missing project or no stored result all give null. The receipt is read from the
 * idempotency receipt saved under the operation's prefixed key. When it offers undo for a work
 * item, the item's current revision decides whether undo stays on.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    public async Task<ProjectIntelligenceMaintenanceOperationReceipt?> GetMaintenanceOperationAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string operationId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Both permission demands run before any input checks, so they apply even to input that
        // later yields null.
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        if (string.IsNullOrWhiteSpace(actor.AccountId)
            || string.IsNullOrWhiteSpace(projectId)
            || !ProjectIntelligenceMaintenanceRequestValidation.IsOperationId(operationId))
            return null;
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        if (!await ProjectExistsAsync(db, actor.AccountId, projectId, cancellationToken).ConfigureAwait(false))
            return null;
        // Only receipts stored under this prefixed key match, not other idempotency keys of the
        // same project.
        var idempotencyKey = MaintenanceIdempotencyPrefix + operationId;
        var existing = await db.ProjectIntelligenceIdempotencyReceipts
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == actor.AccountId
                && item.ProjectId == projectId
                && item.IdempotencyKey == idempotencyKey, cancellationToken)
            .ConfigureAwait(false);
        if (existing?.ResultJson is null) return null;

        try
        {
            var stored = JsonSerializer.Deserialize<ProjectIntelligenceWriteResult>(
                existing.ResultJson,
                JsonOptions);
            var durableReceipt = stored?.MaintenanceReceipt;
            // A null receipt, one without undo, or one without a target is returned exactly as
            // stored.
            if (durableReceipt is not { UndoAvailable: true } available || available.Target is null)
                return durableReceipt;

            var target = available.Target;
            var current = await db.ProjectIntelligenceRevisions
                .AsNoTracking()
                .SingleOrDefaultAsync(item => item.AccountId == actor.AccountId
                    && item.ProjectId == projectId
                    && item.RecordKind == "work_item"
                    && item.RecordId == target.WorkItemId
                    && item.IsCurrent, cancellationToken)
                .ConfigureAwait(false);
            // With no current revision of the target work item, nothing is left to undo.
            if (current is null)
                return available with { UndoAvailable = false };

            var work = Deserialize<ProjectIntelligenceWorkItemRevision>(current.PayloadJson);
            // Undo stays on only while the current revision came from this same operation: receipt
            // "op-1" against a current revision from "op-2" gives false.
            return available with
            {
                UndoAvailable = string.Equals(
                    work.OperationId,
                    available.OperationId,
                    StringComparison.Ordinal),
            };
        }
        catch (JsonException)
        {
            // Unreadable stored JSON reaches callers as corrupt data rather than as a parse error.
            throw new InvalidDataException("A durable Project Intelligence maintenance receipt is invalid.");
        }
    }
}
