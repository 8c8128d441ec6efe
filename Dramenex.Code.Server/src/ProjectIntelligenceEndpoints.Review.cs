/*
 * Dismisses a bug-category review finding by undoing the automatic Bug work item created from it.
 * The finding and its work item are loaded from the store and checked for revision and origin. The
 * maintenance service then applies a "work.undo" operation, or returns the receipt of an earlier
 * one. Only after an applied receipt is the finding rewritten as dismissed, and account listeners
 * are then invalidated.
 */
using System.Text.Json;
using ModelContextProtocol.Server;
using Dramenex.Auth;
using Dramenex.Contracts;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Contracts.Workflow;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using System.Runtime.ExceptionServices;
using Npgsql;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Dramenex.ControlPlane;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.DataProtection;
using ModelContextProtocol.Protocol;
using System.IO.Compression;

namespace Dramenex.Code.Server;

internal static partial class ProjectIntelligenceEndpoints
{
    private static async Task<IResult> ArchiveFindingAsync(HttpContext http, DeviceAuthService auth, string projectId, string findingId, JsonElement body, ProjectIntelligenceStore store, IDbContextFactory<CellDbContext> factory, ProjectIntelligenceMaintenanceService maintenance, CancellationToken ct)
    {
        var (actor, deny) = Authorize(http, auth, projectId, "projects.manage");
        if (deny is not null) return deny;
        // Besides the "projects.manage" permission, only a client principal may undo an automatic
        // Bug.
        if (!actor.IsClient) return Results.Json(new { error = "client_principal_required" }, statusCode: 403);
        var row = await store.GetAsync(actor, projectId, "review_finding", findingId, ct);
        var current = row is null ? null : JsonSerializer.Deserialize<ProjectIntelligenceReviewFindingRevision>(row.Payload, JsonOptions);
        // A missing finding, a non-bug finding, or one with no linked work item all answer 404
        // alike.
        if (current?.Category != "bug" || current.WorkItemId is not { } workItemId) return Results.NotFound();
        // Optimistic concurrency: a finding at revision 3 needs expectedRevision 3, and is later
        // written as revision 4 with predecessor 3.
        if (!body.TryGetProperty("expectedRevision", out var rev) || !rev.TryGetInt64(out var expected) || expected != current.Revision) return Results.Json(new { error = "revision_conflict" }, statusCode: 409);
        // A finding that is already dismissed returns success marked idempotent, without touching
        // the work item again.
        if (current.Status == "dismissed") return Results.Json(new { status = "dismissed", idempotent = true });
        var workRow = await store.GetAsync(actor, projectId, "work_item", workItemId, ct);
        var work = workRow is null ? null : JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(workRow.Payload, JsonOptions);
        await using var db = await factory.CreateDbContextAsync(ct);
        // The work item must be a workflow-sourced Bug with an operation id whose origin matches
        // this finding, or the undo is refused.
        if (work?.Kind != "bug" || work.Source?.Kind != "workflow" || work.OperationId is null ||
            !await ProjectIntelligenceStore.ReviewWorkOriginMatchesAsync(db, actor.AccountId, projectId, current, work, ct))
            return Results.Json(new { error = "finding_work_origin_mismatch" }, statusCode: 409);
        // The undo operation id depends only on the finding id, so a retry reuses the same
        // operation.
        var undoOperationId = $"pi-review-undo-{findingId}";
        ProjectIntelligenceMaintenanceOperationReceipt? receiptResult;
        // A retry after an earlier partial success finds the work already archived by this undo,
        // so it fetches that receipt instead of applying again.
        if (work.Archived && work.OperationId == undoOperationId && work.UndoOfOperationId is not null)
            receiptResult = await maintenance.GetReceiptAsync(actor, projectId, undoOperationId, ct);
        else
        {
            // A fresh undo is allowed only on an unarchived work item still at revision 1.
            if (work.Archived || work.Revision != 1) return Results.Json(new { error = "review_work_changed" }, statusCode: 409);
            receiptResult = await maintenance.ApplyAsync(actor, projectId, new(undoOperationId, work.Revision, work.Source,
                new("work.undo", null, workItemId, work.OperationId)), ct);
        }
        if (receiptResult is null) return Results.Json(new { error = "review_undo_receipt_missing" }, statusCode: 409);
        // Any receipt not in the "applied" state is returned as a 409 so the caller sees why.
        if (receiptResult.Status != "applied") return Results.Json(receiptResult, JsonOptions, statusCode: 409);
        var dismissed = current with { Revision = expected + 1, PredecessorRevision = expected, Status = "dismissed", Resolution = "User undid automatic Bug creation." };
        // The finding is written only after the undo is applied, under its own operation id
        // derived from the undo id.
        var result = await store.WriteAsync(actor, new("review_finding", findingId, current.Scope, expected, expected + 1),
            JsonSerializer.SerializeToElement(dismissed, JsonOptions), $"{undoOperationId}:finding", ct);
        if (!result.Ok) return Results.Json(result, JsonOptions, statusCode: 409);
        // Listeners are invalidated only after both the undo and the finding write succeed.
        await http.RequestServices.GetRequiredService<ControlEventPublisher>()
            .InvalidateAccountAsync(actor.AccountId, "project-intelligence", new { projectId }, ct);
        return Results.Json(receiptResult, JsonOptions);
    }
}
