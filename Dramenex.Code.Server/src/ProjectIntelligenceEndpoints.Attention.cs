/*
 * Serves two project-intelligence endpoints: one builds a list of items needing the caller's
 * attention, the other records a human decision on an AI review finding. Both first authorize the
 * caller for the project and return the authorization failure unchanged. The attention list merges
 * pending apply-approval human tasks, proposed findings whose evidence has newer conversation
 * records, and at most one prompt to restore file scope, capped at 100 entries. The review
 * endpoint either hands editor-selection approvals to the maintenance service or checks an
 * operation receipt against the stored one, then writes the approval inside a database
 * transaction.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal static partial class ProjectIntelligenceEndpoints
{
    internal static async Task<IResult> ListAttentionAsync(HttpContext http, DeviceAuthService auth, IDbContextFactory<CellDbContext> factory, WorkflowVNextStore flows, ProjectIntelligenceStore store, string projectId, CancellationToken ct)
    {
        var (actor, failure) = Authorize(http, auth, projectId, "projects.read");
        if (failure is not null) return failure;
        var values = new List<object>();
        await using (var db = await factory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            var tasks = new List<(string Title, string TaskId, string RunId)>();
            // Only pending "pi_apply_approval" tasks with a run id and a string "summary" in an
            // object input become attention items. The summary is used as the title, and the run
            // id is carried into the link.
            foreach (var task in await flows.ListHumanTasksAsync(projectId, actor.AccountId, string.Empty, names: ["pi_apply_approval"], statuses: ["pending"], limit: 100, ct: ct).ConfigureAwait(false))
                if (!string.IsNullOrWhiteSpace(task.RunId) && task.Input.ValueKind == JsonValueKind.Object && task.Input.TryGetProperty("summary", out var summary) && summary.ValueKind == JsonValueKind.String)
                    tasks.Add((summary.GetString() ?? "Apply AI-reviewed Project Intelligence proposal", task.TaskId, task.RunId));

            // Proposed findings are kept only if their payload has an "evidence" array with at
            // least one string entry; non-string entries are dropped.
            var findings = (await store.ListLatestReviewFindingsAsync(projectId, actor.AccountId, null, ["proposed"], ct).ConfigureAwait(false))
                .Select(item => new { item, evidence = item.Payload.TryGetProperty("evidence", out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Select(entry => entry.GetString()).OfType<string>().ToArray() : [] })
                .Where(item => item.evidence.Length > 0).ToArray();
            var paths = findings.SelectMany(item => item.evidence).Distinct().ToArray();
            var latest = new Dictionary<string, System.Text.Json.JsonElement>();
            if (paths.Length > 0)
            {
                // Evidence paths are matched to this caller's sessions in this project by exact
                // path, and the matching session ids are used to fetch active conversation record
                // revisions.
                var ids = await db.Sessions.AsNoTracking().Where(row => row.AccountId == actor.AccountId && row.ProjectId == projectId && row.Path != null && paths.Contains(row.Path!)).Select(row => row.Id).ToArrayAsync(ct).ConfigureAwait(false);
                var revisions = await store.LatestRecordRevisionsBySubjectPathAsync(projectId, actor.AccountId, null, ProjectIntelligenceStore.ConversationRecordKind, ids, ["active"], ct).ConfigureAwait(false);
                latest = revisions.ToDictionary(item => item.RecordId, item => item.Payload);
            }
            foreach (var item in findings)
            {
                // Evidence entries missing from the dictionary, or lacking a parsable
                // "recordedAtUtc", count as DateTimeOffset.MinValue. A finding is flagged only
                // when some revision was recorded at or after the finding's creation. For example,
                // a finding created at 10:00 with evidence recorded at 10:05 is flagged as stale.
                var best = item.evidence.Max(path => latest.TryGetValue(path, out var revision) && revision.TryGetProperty("recordedAtUtc", out var value) && value.TryGetDateTimeOffset(out var date) ? date : DateTimeOffset.MinValue);
                if (item.item.CreatedAtUtc <= best)
                    tasks.Add(("Review stale AI finding: " + (item.item.Payload.TryGetProperty("title", out var title) ? title.GetString() : item.item.FindingId), item.item.FindingId, item.item.FindingId));
            }
            // DistinctBy keeps the first entry for each task id, so human tasks added earlier win
            // over stale-finding entries with the same id.
            foreach (var task in tasks.DistinctBy(item => item.TaskId).Take(100))
                values.Add(new { title = task.Title, taskId = task.TaskId, runId = task.RunId, href = "/workflows?view=human-tasks&taskId=" + Uri.EscapeDataString(task.TaskId) + "&attempt=0&runId=" + Uri.EscapeDataString(task.RunId) });

            // The starting scope is the paths of the caller's active, unarchived sessions with a
            // non-empty path.
            var selected = new HashSet<string>(await db.Sessions.AsNoTracking().Where(row => row.AccountId == actor.AccountId && row.ProjectId == projectId && row.Active && !row.Archived && row.Path != null && row.Path != "").Select(row => row.Path!).ToArrayAsync(ct).ConfigureAwait(false));
            foreach (var item in findings)
            {
                // Only findings whose "operation" equals the file record kind reduce the scope.
                // Removals build up across findings.
                if (!item.item.Payload.TryGetProperty("operation", out var operation) || operation.GetString() != ProjectIntelligenceStore.FileRecordKind) continue;
                var current = (item.item.Payload.TryGetProperty("current", out var value) ? value.GetString() : null) ?? "";
                // A path is removed when it equals "current" or lies beneath it. With current
                // "src", "src/a.cs" goes but "srcx" stays. A missing "current" becomes "", which
                // only matches paths starting with "/".
                selected.RemoveWhere(path => path == current || path.StartsWith(current + "/", StringComparison.Ordinal));
                // If the scope was already empty, the first file-operation finding triggers this
                // entry. The loop stops after adding one entry.
                if (selected.Count == 0)
                {
                    values.Add(new { title = "Restore file scope for file-deletion finding", taskId = item.item.FindingId, address = "editor-selection", href = "/workflows?view=editor-selection&findingId=" + Uri.EscapeDataString(item.item.FindingId) + "&projectId=" + Uri.EscapeDataString(projectId) });
                    break;
                }
            }
        }
        // Up to 100 tasks plus one restore entry can be collected, so the list is trimmed to 100
        // again here.
        return Results.Json(values.Take(100), JsonOptions);
    }

    internal static async Task<IResult> ReviewFindingAsync(HttpContext http, DeviceAuthService auth, ProjectIntelligenceStore store, ProjectIntelligenceMaintenanceService maintenance, IDbContextFactory<CellDbContext> factory, string projectId, string findingId, JsonElement body, CancellationToken ct)
    {
        // The extra role list accompanies the "review" permission.
        var (actor, failure) = Authorize(http, auth, projectId, "review", ["ai-finding", "user-approval", "operation-story"]);
        if (failure is not null) return failure;
        try
        {
            var finding = await store.GetReviewFindingRevisionAsync(projectId, actor.AccountId, null, findingId, ct).ConfigureAwait(false);
            if (finding is null) return Results.NotFound();
            // Only the three final states are accepted. Any other value, or a missing "state",
            // returns 400.
            var finalState = body.TryGetProperty("state", out var stateValue) && stateValue.GetString() is "approved" or "rejected" or "force-passed";
            if (!finalState) return Results.Json(new { error = "state_required" }, statusCode: 400);
            var state = stateValue.GetString()!;
            var surface = GetOptional(body, "surface");
            var editorRoles = new HashSet<string>(StringComparer.Ordinal) { "ai-finding", "user-approval", "operation-story" };
            // The editor path is taken only when "roles" is an array of distinct strings, each one
            // of the three editor roles. Any other surface or roles shape falls through to the
            // receipt-checked path below.
            if (surface == "editor-selection" && body.TryGetProperty("roles", out var rolesValue) && rolesValue.ValueKind == JsonValueKind.Array && rolesValue.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String && editorRoles.Contains(item.GetString()!)) && rolesValue.EnumerateArray().Select(item => item.GetString()!).Distinct(StringComparer.Ordinal).Count() == rolesValue.GetArrayLength())
            {
                var acknowledged = GetOptional(body, "overrideAcknowledged") is "coupling_overwhelm";
                // Correlation and idempotency keys default to fresh prefixed GUIDs in "N" format.
                // Non-string file entries become "". A non-integer or negative occlusion count
                // becomes 0. The override is passed only for the exact value "coupling_overwhelm".
                // The maintenance result is returned as-is, without the receipt checks below.
                var approval = await maintenance.ApproveEditorReviewFindingAsync(new { projectId, sessionId = GetOptional(body, "sessionId"), findingId, finding.FindingRevisionId, state, correlationId = GetOptional(body, "correlationId") ?? ("corr_" + Guid.NewGuid().ToString("N")), idempotencyKey = GetOptional(body, "idempotencyKey") ?? ("idem_" + Guid.NewGuid().ToString("N")), roles = rolesValue.EnumerateArray().Select(item => item.GetString()!).ToArray(), files = body.TryGetProperty("files", out var filesValue) && filesValue.ValueKind == JsonValueKind.Array ? filesValue.EnumerateArray().Select(item => item.GetString() ?? "").ToArray() : [], occlusionsAcknowledged = Math.Max(0, body.TryGetProperty("occlusionsAcknowledged", out var count) && count.TryGetInt32(out var parsed) ? parsed : 0), overrideAcknowledged = acknowledged ? "coupling_overwhelm" : null }, actor, ct).ConfigureAwait(false);
                return Results.Json(approval, JsonOptions);
            }
            if (!IsHashed(finding.FindingRevisionHash)) return Results.Json(new { error = "finding_revision_hash_required" }, statusCode: 400);
            if (!body.TryGetProperty("operationReceipt", out var receiptValue) || receiptValue.ValueKind != JsonValueKind.Object) return Results.Json(new { error = "operation_receipt_required" }, statusCode: 400);
            var receiptId = GetOptional(receiptValue, "operationId") ?? "";
            // The receipt must name the operation id derived from this project and finding.
            // Malformed or missing receipts get 400, while mismatches with the stored receipt
            // below get 409.
            if (receiptId != ProjectIntelligenceWorkflowService.FindingReviewOperationId(projectId, findingId)) return Results.Json(new { error = "operation_receipt_required" }, statusCode: 400);
            // A missing or non-integer "establishedAtUtc" becomes 0, which then has to equal the
            // stored value.
            var established = receiptValue.TryGetProperty("establishedAtUtc", out var establishedValue) && establishedValue.TryGetInt64(out var parsedEstablished) ? parsedEstablished : 0;
            var receipt = await store.GetMaintenanceOperationReceiptAsync(projectId, actor.AccountId, null, receiptId, ct).ConfigureAwait(false);
            // A missing stored receipt fails the first comparison through the null-conditional
            // access. The receipt must be tied to this finding, to its current revision hash, and
            // to the exact establishment time the client sent.
            if (receipt?.MaintenanceSourceKind != ProjectIntelligenceMaintenanceSourceKind.Finding
                || receipt.MaintenanceSourceId != findingId
                || receipt.MaintenanceRunRevisionHash != finding.FindingRevisionHash
                || receipt.OperationId != receiptId
                || receipt.EstablishedAtUtc != established) return Results.Json(new { error = "operation_receipt_required" }, statusCode: 409);
            // Binds the decision to the finding revision, the state and the receipt, so a
            // different state or receipt yields a different hash.
            var finalHash = ProjectIntelligenceWorkflowService.HashCanonical(new { findingId, findingRevision = finding.FindingRevisionId, state, operationReceiptId = receipt.ReceiptId });
            // Builds a JSON array text. The comma is emitted only when both gates are present,
            // giving ["wethaal-proposal-gate","filesystem-transaction-precommit"]; with neither
            // present it is [].
            var gates = "["
                + (body.TryGetProperty("wethaalGate", out var wethaal) && wethaal.ValueKind == JsonValueKind.Object ? "\"wethaal-proposal-gate\"" : "")
                + (!string.Equals(ProjectIntelligenceStore.LogicalRootFor(projectId, actor.AccountId), null, StringComparison.Ordinal) ? (body.TryGetProperty("wethaalGate", out var gate) && gate.ValueKind == JsonValueKind.Object ? "," : "") + "\"filesystem-transaction-precommit\"" : "")
                + "]";
            // The gates text is parsed back so the serialized record holds a real array rather
            // than a string.
            var workflow = JsonSerializer.Serialize(new { kind = ProjectIntelligenceStore.FindingApprovalRecordKind, subject = new { scopeHash = ProjectIntelligenceStore.ScopeHash(projectId, actor.AccountId, null), findingId, findingRevisionId = finding.FindingRevisionId, findingRevisionHash = finding.FindingRevisionHash, operationReceiptId = receipt.ReceiptId, operationReceiptHash = receipt.ReceiptHash }, state, finalHash, humanAssertion = "explicit-finding-approval", requiredGates = JsonDocument.Parse(gates).RootElement, operationReceipt = new { operationId = receipt.OperationId, establishedAtUtc = receipt.EstablishedAtUtc } });
            ProjectIntelligenceWriteResult result;
            await using (var db = await factory.CreateDbContextAsync(ct).ConfigureAwait(false))
            await using (var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false))
            {
                // The idempotency key is "finding-review-" plus the finding id plus the client
                // key, or "legacy" when none is sent. Only "approved" advances the AI edit branch;
                // "rejected" and "force-passed" retain it.
                result = await store.CompleteApprovalTransactionAsync(
                    db, actor, projectId, ProjectIntelligenceStore.FindingApprovalRecordKind, findingId,
                    findingId, finding.FindingRevisionId, finding.FindingRevisionHash, state, finalHash,
                    receipt.ReceiptId, receipt.ReceiptHash, workflow, "test.projects.project-intelligence.finding-review", "finding-review-" + findingId + "-" + (body.TryGetProperty("idempotencyKey", out var idem) ? idem.GetString() : "legacy"),
                    "wethaal-proposal-gate", "finding-approval-" + ProjectIntelligenceStore.HashRevision(workflow), state == "approved" ? "ai_edit_branch_advanced" : "ai_edit_branch_retained", gates, ct).ConfigureAwait(false);
                // Commit runs only after the store call returns. If it throws, the transaction is
                // disposed uncommitted and the exception reaches the handlers below.
                await tx.CommitAsync(ct).ConfigureAwait(false);
            }
            // The catch clauses also cover the editor path. The filtered clause must stay before
            // the general InvalidOperationException clause, which maps every other such failure to
            // "finding_revision_changed".
            return Results.Json(result, JsonOptions);
        }
        catch (ArgumentException) { return Results.Json(new { error = "invalid_approval" }, statusCode: 400); }
        catch (InvalidOperationException exception) when (exception.Message == "idempotency_key_reused") { return Results.Json(new { error = exception.Message }, statusCode: 409); }
        catch (InvalidOperationException) { return Results.Json(new { error = "finding_revision_changed" }, statusCode: 409); }
    }
}
