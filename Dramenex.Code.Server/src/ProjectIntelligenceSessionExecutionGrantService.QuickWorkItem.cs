/*
 * Checks the caller's session execution grant through ValidateAsync, then records a Quick
 * work-item proposal by one of two paths chosen by delivery style. The "quick" path builds an
 * operation id from project, session and turn, and looks up the current record for it. It then
 * calls UpsertQuickAsync. The "managed" path reads the project's current work-item revisions and
 * keeps the Quick roots that belong to this session, account and workspace. It then passes the
 * single root whose objective matches to the same upsert.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

#pragma warning disable S101
internal sealed partial class ProjectIntelligenceSessionExecutionGrantService
{
    public async Task<ProjectIntelligenceSessionExecutionStatusResponse> PersistQuickWorkItemAsync(
        DeviceAuthClaims machine,
        string? grantToken,
        string? sessionId,
        ProjectIntelligenceQuickWorkItemRequest request,
        CancellationToken cancellationToken)
    {
        var scope = await ValidateAsync(machine, grantToken, sessionId, cancellationToken).ConfigureAwait(false);
        var objective = NormalizeRedacted(request.Objective, 2000, "objective");
        var turnId = BoundedId(request.TurnId, "turn_id_required");
        // Trimming and lower-casing accept inputs such as " Managed " or "QUICK". A null style
        // also fails the check below and throws.
        var style = request.DeliveryStyle?.Trim().ToLowerInvariant();
        if (style is not ("quick" or "managed"))
        {
            throw Error("invalid_delivery_style", "Quick proposals accept only Quick or Managed delivery style.");
        }

        if (style == "managed")
        {
            await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // Take(201) fetches one row past the 200 limit, so an oversized set is caught without
            // counting every row. Exactly 201 rows triggers the error.
            var candidates = await context.ProjectIntelligenceRevisions
                .AsNoTracking()
                .Where(row => row.AccountId == scope.AccountId
                    && row.ProjectId == scope.ProjectId
                    && row.RecordKind == "work_item"
                    && row.IsCurrent)
                .Take(201)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            if (candidates.Count > 200)
            {
                throw Error("quick_candidate_set_too_large", "The session Quick roots exceed the bounded candidate limit.");
            }

            var rows = new List<(CellProjectIntelligenceRecordRevision Row, ProjectIntelligenceWorkItemRevision Work)>();
            foreach (var row in candidates)
            {
                var work = TryDeserializeWork(row.PayloadJson);
                // A current row that fails to deserialize, disagrees with its own id, revision or
                // stored scope, or fails validation aborts the whole request instead of being
                // skipped.
                if (work is null || work.WorkItemId != row.RecordId || work.Revision != row.Revision
                    || work.Scope != Deserialize<ProjectIntelligenceScope>(row.ScopeJson)
                    || work.Scope.AccountId != scope.AccountId
                    || work.Scope.ProjectId != scope.ProjectId
                    || !ProjectIntelligenceValidation.Validate(work).IsValid)
                {
                    throw Error("invalid_current_work_item", "A current work-item record could not be validated for this session.");
                }
                // A Quick root is recognized by the "quick_" prefix and an operation id equal to
                // its work-item id. Ownership must match the validated session, account and
                // workspace.
                if (work.WorkItemId.StartsWith("quick_", StringComparison.Ordinal)
                    && work.OperationId == work.WorkItemId
                    && work.OwnerSessionId == scope.SessionId
                    && work.OwnerId == scope.AccountId
                    && work.WorkspaceId == scope.WorkspaceId)
                {
                    rows.Add((row, work));
                }
            }

            // Finding no root is not an error. It returns a success response with "no_quick_root"
            // and a count of 0.
            if (rows.Count == 0)
            {
                return new ProjectIntelligenceSessionExecutionStatusResponse(true, "no_quick_root", 0);
            }

            // Each root's scope and objective are compared with the session scope identity and the
            // normalized objective through LegacyObjectiveEquivalenceKey. Both zero and several
            // matches throw.
            var candidate = rows.Where(pair => LegacyObjectiveEquivalenceKey(pair.Work.Scope, pair.Work.Objective) == LegacyObjectiveEquivalenceKey(scope.ScopeIdentity, objective)).ToArray();
            if (candidate.Length != 1)
            {
                throw Error("quick_root_ambiguous", "The current session has no unique Quick root matching this objective.");
            }
            var selected = candidate[0];
            // The selected root's own work-item id, row and payload are passed on, with the style
            // set to "managed".
            return await UpsertQuickAsync(scope, selected.Work.WorkItemId, objective, "managed", selected.Row, selected.Work, cancellationToken).ConfigureAwait(false);
        }
        // The id comes from project, session and turn rather than being freshly generated, so the
        // lookup below searches by it.
        var operationId = StableHashId("quick", scope.ProjectId, scope.SessionId, turnId);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var current = await FindCurrentWorkAsync(db, scope, operationId, cancellationToken).ConfigureAwait(false);
        var revision = current?.Item1;
        var currentWork = current?.Item2;
        // If no current record exists, a null revision and work go to the upsert. A record owned
        // by another operation is rejected.
        if (currentWork is not null && currentWork.OperationId != operationId)
        {
            throw Error("quick_owner_mismatch", "The current Quick record is not owned by this operation.");
        }
        return await UpsertQuickAsync(scope, operationId, objective, "quick", revision, currentWork, cancellationToken).ConfigureAwait(false);
    }
}
#pragma warning restore S101
