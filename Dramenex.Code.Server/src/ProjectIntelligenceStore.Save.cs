/*
 * Validates and stores one new revision of a project intelligence record inside a database
 * transaction, and records the outcome under the caller's idempotency key. Cheap argument,
 * authorization and shape checks run first, then the payload is canonicalized and digested. The
 * write itself runs under a transaction, a workflow write fence and a per-account lock. An
 * existing receipt for the key is replayed or rejected, and otherwise the payload goes through
 * kind-specific checks and normalization. The previous current row is then retired, the new row,
 * an outbox event and a receipt are added, and the transaction commits. Database failures at each
 * write point go to ResolveConcurrentWriteAsync, which may return a stored outcome; if it returns
 * null, the original exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    /// <summary>
    /// Validation failures come back as results rather than exceptions. Before the revision check
    /// they carry the expected revision, and after it they carry the current one.
    /// trustedSessionCompletion must agree with the idempotency key prefix, and
    /// maintenanceOperation and workbenchLaunchSnapshot only add checks when they are non-null.
    /// </summary>
    private async Task<ProjectIntelligenceWriteResult> SaveCoreAsync(
        AuthorizedAccountContext actor,
        ProjectIntelligenceRevisionTransition transition,
        JsonElement payload,
        string idempotencyKey,
        bool trustedSessionCompletion,
        ProjectIntelligenceMaintenanceOperationContext? maintenanceOperation,
        WorkbenchLaunchSnapshot? workbenchLaunchSnapshot,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(transition);
        // Authorization runs before any validation, so an unauthorized caller gets whatever Demand
        // raises rather than a validation result.
        actor.Demand("projects.manage");
        // A null scope is checked here against an empty project ID, and it is rejected later as
        // scope_required.
        actor.DemandResource(Dramenex.Auth.AuthorizationResource.ForProject(actor.AccountId, transition.Scope?.ProjectId ?? string.Empty));
        // A null key has to be handled before the prefix test below dereferences it. Empty,
        // whitespace and over-200-character keys fall through to the check that adds the same
        // issue code.
        if (idempotencyKey == null) return InvalidResult(transition.ExpectedRevision, new[] { new ProjectIntelligenceValidationIssue("invalid_idempotency_key", "idempotencyKey", "An idempotency key of 1 to 200 characters is required.") });
        // The prefix and the trusted flag must match in both directions. A trusted completion
        // needs the reserved prefix, and an untrusted caller may not use it; for example,
        // trusted=false with a prefixed key gives reserved_idempotency_key.
        if (idempotencyKey.StartsWith(SessionCompletionIdempotencyKeyPrefix, StringComparison.Ordinal) != trustedSessionCompletion) return InvalidResult(transition.ExpectedRevision, new[] { new ProjectIntelligenceValidationIssue("reserved_idempotency_key", "idempotencyKey", trustedSessionCompletion ? "A selected-work completion write requires its reserved idempotency key." : "This idempotency key prefix is reserved for typed selected-work completion.") });
        // Issues from the transition are collected first, and the checks below append to this
        // list, so the caller sees every shape problem in one result.
        var issues = new List<ProjectIntelligenceValidationIssue>(ProjectIntelligenceValidation.ValidateRevisionTransition(transition).Issues);
        // This returns immediately, unlike its neighbours, because later lines read
        // Scope.AccountId and Scope.ProjectId.
        if (transition.Scope == null) return InvalidResult(transition.ExpectedRevision, new[] { new ProjectIntelligenceValidationIssue("scope_required", "scope", "Account and project scope are required.") });
        if (string.IsNullOrWhiteSpace(actor.AccountId)) AddIssue(issues, "account_required", "accountId", "An authorized account context is required.");
        if (string.IsNullOrWhiteSpace(actor.PrincipalId)) AddIssue(issues, "principal_required", "principalId", "An authorized principal is required to record authorship.");
        else if (actor.PrincipalId.Length > 200) AddIssue(issues, "principal_too_long", "principalId", "The authorized principal ID exceeds the storage limit.");
        if (!string.IsNullOrWhiteSpace(transition.RecordId) && transition.RecordId.Length > 200) AddIssue(issues, "record_id_too_long", "recordId", "The record ID exceeds the storage limit.");
        if (!string.Equals(transition.Scope.AccountId, actor.AccountId, StringComparison.Ordinal)) AddIssue(issues, "account_mismatch", "scope/accountId", "The record scope must match the authorized account.");
        if (string.IsNullOrWhiteSpace(idempotencyKey) || idempotencyKey.Length > 200) AddIssue(issues, "invalid_idempotency_key", "idempotencyKey", "An idempotency key of 1 to 200 characters is required.");
        if (payload.ValueKind != JsonValueKind.Object) AddIssue(issues, "payload_object_required", "payload", "The revision payload must be a JSON object.");
        if (issues.Count > 0) return InvalidResult(transition.ExpectedRevision, issues);
        string requestDigest;
        string canonicalPayload;
        // The canonical text is what gets measured, digested and stored. The 65536 limit counts
        // UTF-8 bytes, not characters.
        try {
            canonicalPayload = CanonicalJson(payload);
            var measuredBytes = Encoding.UTF8.GetByteCount(canonicalPayload);
            if (measuredBytes > 65536) return InvalidResult(transition.ExpectedRevision, new[] { new ProjectIntelligenceValidationIssue("payload_too_large", "payload", "The payload exceeds 65536 UTF-8 bytes.") });
            // The digest covers both the transition and the canonical payload, so reusing a key
            // with different content is detected at the receipt lookup.
            requestDigest = DigestRequest(transition, canonicalPayload);
        } catch (JsonException) {
            // A JsonException from canonicalization or digesting is reported as a validation
            // issue, not thrown.
            return InvalidResult(transition.ExpectedRevision, new[] { new ProjectIntelligenceValidationIssue("invalid_payload_json", "payload", "The revision payload is not valid JSON.") });
        }

        // The project lookup filters on both account and ID, so a project ID belonging to another
        // account yields project_not_found. This happens before any transaction is opened.
        await using var database = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var project = await database.Projects.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == actor.AccountId && row.Id == transition.Scope.ProjectId, cancellationToken).ConfigureAwait(false);
        if (project == null) return new ProjectIntelligenceWriteResult(false, "project_not_found", transition.ExpectedRevision);

        // The transaction opens first, then the fence, then the account lock, so every read and
        // write below happens under all three.
        await using var transaction = await database.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await ProjectIntelligenceWorkflowWriteFence.DemandAsync(database, actor, project.Id, cancellationToken);
        // A failure to take the lock gives ResolveConcurrentWriteAsync a chance to answer for this
        // key and digest. A null answer rethrows the original database error.
        try { await DomainEventOutbox.AcquireAccountLockAsync(database, actor.AccountId, cancellationToken).ConfigureAwait(false); }
        catch (DbException) {
            var resolved = await ResolveConcurrentWriteAsync(database, transaction, actor.AccountId, project.Id, transition, idempotencyKey, requestDigest, cancellationToken).ConfigureAwait(false);
            if (resolved != null) return resolved;
            throw;
        }
        // The receipt is read only after the lock is held, so two requests with the same key
        // cannot both miss it and write.
        var prior = await database.ProjectIntelligenceIdempotencyReceipts.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == actor.AccountId && row.ProjectId == project.Id && row.IdempotencyKey == idempotencyKey, cancellationToken).ConfigureAwait(false);
        if (prior != null) {
            // If the same key was used with a different digest, nothing is written and the current
            // revision is reported, or 0 when the record does not exist.
            if (!string.Equals(prior.RequestDigest, requestDigest, StringComparison.Ordinal)) {
                var hit = await CurrentRevisionAsync(database, actor.AccountId, project.Id, transition.RecordKind, transition.RecordId, cancellationToken).ConfigureAwait(false);
                return new ProjectIntelligenceWriteResult(false, "idempotency_key_reused", hit?.Revision ?? 0);
            }
            // If the same key comes with the same digest, the stored outcome is returned before
            // any parsing, so a retry is not validated or applied again.
            return await ReplayAsync(database, prior, cancellationToken).ConfigureAwait(false);
        }

        // ParseRevision appends its problems to issues and returns null when the payload cannot be
        // read as the record kind.
        var parsed = ParseRevision(transition.RecordKind, payload, issues);
        if (parsed == null) return InvalidResult(transition.ExpectedRevision, issues);
        // A trusted completion must be a work item whose ExecutionStatus, or Status when
        // ExecutionStatus is null, equals "achieved". For example, a null ExecutionStatus with
        // Status "achieved" passes.
        if (trustedSessionCompletion && (parsed.Value is not ProjectIntelligenceWorkItemRevision completedWorkItem || (completedWorkItem.ExecutionStatus ?? completedWorkItem.Status) != "achieved")) return InvalidResult(transition.ExpectedRevision, new[] { new ProjectIntelligenceValidationIssue("session_completion_work_item_required", "executionStatus", "A trusted session-completion write must achieve its selected work item.") });
        ValidatePayloadIdentityAndScope(parsed, transition, actor.AccountId, issues);
        // Each maintenance metadata check fires only when the parsed value has that type.
        // Mismatches are appended rather than returned, so all of them are reported together
        // below.
        if (maintenanceOperation != null && parsed.Value is ProjectIntelligenceAreaRevision areaOperation && (maintenanceOperation.RecordKind != "area" || areaOperation.AreaId != maintenanceOperation.WorkItemId || areaOperation.OperationId != maintenanceOperation.OperationId || areaOperation.MaintenanceActionType != maintenanceOperation.ActionType || !Equals(areaOperation.Source, maintenanceOperation.Source))) AddIssue(issues, "maintenance_operation_payload_mismatch", "payload", "Area operation metadata must match its receipt context.");
        // Unlike the other kinds, this check does not compare RecordKind but does compare
        // UndoOfOperationId, all with ordinal string comparison.
        if (maintenanceOperation != null && parsed.Value is ProjectIntelligenceWorkItemRevision operationWorkItem && (!string.Equals(operationWorkItem.OperationId, maintenanceOperation.OperationId, StringComparison.Ordinal) || !string.Equals(operationWorkItem.MaintenanceActionType, maintenanceOperation.ActionType, StringComparison.Ordinal) || !string.Equals(operationWorkItem.WorkItemId, maintenanceOperation.WorkItemId, StringComparison.Ordinal) || !Equals(operationWorkItem.Source, maintenanceOperation.Source) || !string.Equals(operationWorkItem.UndoOfOperationId, maintenanceOperation.UndoOfOperationId, StringComparison.Ordinal))) AddIssue(issues, "maintenance_operation_payload_mismatch", "payload", "The maintenance receipt context must match the canonical work-item operation metadata.");
        if (maintenanceOperation != null && parsed.Value is ProjectIntelligenceFeatureRevision featureOperation && (maintenanceOperation.RecordKind != "feature" || featureOperation.FeatureId != maintenanceOperation.WorkItemId || featureOperation.OperationId != maintenanceOperation.OperationId || featureOperation.MaintenanceActionType != maintenanceOperation.ActionType || !Equals(featureOperation.Source, maintenanceOperation.Source))) AddIssue(issues, "maintenance_operation_payload_mismatch", "payload", "Feature operation metadata must match its receipt context.");
        if (maintenanceOperation != null && parsed.Value is ProjectIntelligenceWorkStepRevision stepOperation && (maintenanceOperation.RecordKind != "work_step" || stepOperation.StepId != maintenanceOperation.WorkItemId || stepOperation.OperationId != maintenanceOperation.OperationId || stepOperation.MaintenanceActionType != maintenanceOperation.ActionType || !Equals(stepOperation.Source, maintenanceOperation.Source))) AddIssue(issues, "maintenance_operation_payload_mismatch", "payload", "Step operation metadata must match its receipt context.");
        // The workbench check compares WorkbenchId, OperationId and Source but not the action
        // type.
        if (maintenanceOperation != null && parsed.Value is ProjectIntelligenceWorkbenchPlanRevision workbenchOperation && (maintenanceOperation.RecordKind != "workbench_plan" || workbenchOperation.WorkbenchId != maintenanceOperation.WorkItemId || workbenchOperation.OperationId != maintenanceOperation.OperationId || !Equals(workbenchOperation.Source, maintenanceOperation.Source))) AddIssue(issues, "maintenance_operation_payload_mismatch", "payload", "Workbench operation metadata must match its receipt context.");
        if (issues.Count > 0) return InvalidResult(transition.ExpectedRevision, issues);
        if (maintenanceOperation != null) {
            // Only these five revision types carry a source. Any other parsed type yields null and
            // is rejected as maintenance_source_required.
            var maintenanceSource = parsed.Value switch { ProjectIntelligenceAreaRevision value => value.Source, ProjectIntelligenceWorkItemRevision value => value.Source, ProjectIntelligenceFeatureRevision value => value.Source, ProjectIntelligenceWorkStepRevision value => value.Source, ProjectIntelligenceWorkbenchPlanRevision value => value.Source, _ => null };
            if (maintenanceSource == null) return InvalidResult(transition.ExpectedRevision, new[] { new ProjectIntelligenceValidationIssue("maintenance_source_required", "source", "A maintenance write must retain its persisted source message.") });
            // The source must also resolve within this account and project before a maintenance
            // write may proceed.
            if (!await ProjectIntelligenceMaintenanceSourceBelongsToProjectAsync(maintenanceSource, actor.AccountId, database, project.Id, cancellationToken)) return InvalidResult(transition.ExpectedRevision, new[] { new ProjectIntelligenceValidationIssue("maintenance_source_not_found", "source", "The source message must be persisted in the same account, session, and project.") });
        }
        // The scope is serialized once, limited to MaxCorrectionFieldLength UTF-8 bytes, and
        // stored as ScopeJson on the new row.
        var serializedScope = JsonSerializer.Serialize(parsed.Scope, JsonOptions);
        if (Encoding.UTF8.GetByteCount(serializedScope) > MaxCorrectionFieldLength) return InvalidResult(transition.ExpectedRevision, new[] { new ProjectIntelligenceValidationIssue("scope_too_large", "scope", "The serialized scope exceeds the storage limit.") });
        // When no current row exists, the current revision is 0, so the first write of a record
        // must send ExpectedRevision 0.
        var current = await CurrentRowAsync(database, actor.AccountId, project.Id, transition.RecordKind, transition.RecordId, cancellationToken).ConfigureAwait(false);
        var currentRevision = current?.Revision ?? 0;
        // This block applies to a work item with a workflow source written by a non-workflow
        // actor. A client performing a work.undo maintenance operation with an UndoOfOperationId
        // skips it.
        if (parsed.Value is ProjectIntelligenceWorkItemRevision sourceWorkItem && sourceWorkItem.Source?.Kind == "workflow" && !actor.IsWorkflow && (!actor.IsClient || maintenanceOperation == null || maintenanceOperation.ActionType != "work.undo" || maintenanceOperation.UndoOfOperationId == null))
        {
            var currentWorkItem = current == null ? null : Deserialize<ProjectIntelligenceWorkItemRevision>(current.PayloadJson);
            // Inside the block, only a client whose current row already has the same Source may
            // write. Every other case is rejected, including a non-client actor and a record that
            // does not exist yet.
            if (!actor.IsClient || currentWorkItem == null || currentWorkItem.Source != sourceWorkItem.Source) return InvalidResult(transition.ExpectedRevision, new[] { new ProjectIntelligenceValidationIssue("workflow_source_principal_required", "source", "Only the scoped workflow adapter can originate or change workflow provenance.") });
        }
        // A stale expected revision is stored as a receipt and committed rather than returned as
        // invalid. A retry with the same key and digest then replays the conflict; for example,
        // current 3 against expected 2 gives revision_conflict with revision 3.
        if (currentRevision != transition.ExpectedRevision) {
            var conflict = new ProjectIntelligenceWriteResult(false, "revision_conflict", currentRevision);
            var conflictResult = AttachMaintenanceReceipt(conflict, maintenanceOperation, current == null ? null : Map(current));
            try {
                await SaveReceiptAsync(database, actor.AccountId, project.Id, idempotencyKey, requestDigest, conflictResult, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return conflictResult;
            } catch (DbUpdateException) {
                var resolved = await ResolveConcurrentWriteAsync(database, transaction, actor.AccountId, project.Id, transition, idempotencyKey, requestDigest, cancellationToken).ConfigureAwait(false);
                if (resolved != null) return resolved;
                throw;
            }
        }
        // The launch snapshot is checked only after the revision matches, against the current row
        // and the parsed value.
        if (workbenchLaunchSnapshot != null) {
            var launchSnapshotIssues = await ValidateWorkbenchLaunchSnapshotAsync(database, current, parsed.Value, transition, actor.AccountId, workbenchLaunchSnapshot, cancellationToken).ConfigureAwait(false);
            if (launchSnapshotIssues.Count > 0) return InvalidResult(currentRevision, launchSnapshotIssues);
        }

        // A workbench plan is replaced by its normalized form, and the stored payload is
        // re-canonicalized from it and size-checked again. requestDigest still reflects the
        // payload as submitted.
        if (parsed.Value is ProjectIntelligenceWorkbenchPlanRevision workbenchPlan) {
            var normalizationIssues = new List<ProjectIntelligenceValidationIssue>();
            var normalized = await NormalizeWorkbenchAsync(database, current, workbenchPlan, normalizationIssues, maintenanceOperation?.ActionType, cancellationToken).ConfigureAwait(false);
            if (normalizationIssues.Count > 0) return InvalidResult(currentRevision, normalizationIssues);
            parsed = parsed with { Value = normalized };
            canonicalPayload = CanonicalJson(JsonSerializer.SerializeToElement(normalized, JsonOptions));
            if (Encoding.UTF8.GetByteCount(canonicalPayload) > 65536) return InvalidResult(currentRevision, new[] { new ProjectIntelligenceValidationIssue("payload_too_large", "payload", "The workbench plan exceeds the storage limit.") });
        }

        if (transition.RecordKind == "work_item" && parsed.Value is ProjectIntelligenceWorkItemRevision displayedWorkItem)
        {
            // Only the existing row's display code matters here; it is null when there is no
            // current row or the row has no code.
            string? currentDisplayCode = current == null ? null : Deserialize<ProjectIntelligenceWorkItemRevision>(current.PayloadJson).DisplayCode;
            // A caller may never introduce a display code: not on creation, not as a change, and
            // not on a legacy item that has none. Omitting the code is always allowed.
            if (current == null && displayedWorkItem.DisplayCode != null)
                return InvalidResult(currentRevision, new[] { new ProjectIntelligenceValidationIssue("work_display_code_server_assigned", "displayCode", "Work-item display codes are assigned by the server when a canonical task is created.") });
            if (current != null && currentDisplayCode != null && displayedWorkItem.DisplayCode != null && !string.Equals(displayedWorkItem.DisplayCode, currentDisplayCode, StringComparison.Ordinal))
                return InvalidResult(currentRevision, new[] { new ProjectIntelligenceValidationIssue("work_display_code_immutable", "displayCode", "A canonical work-item display code cannot be changed.") });
            if (current != null && currentDisplayCode == null && displayedWorkItem.DisplayCode != null)
                return InvalidResult(currentRevision, new[] { new ProjectIntelligenceValidationIssue("work_display_code_server_assigned", "displayCode", "A legacy work item without a display code receives one from the server on its next revision.") });
            // The ?? means a code is allocated only when the current row has none. If the
            // payload's code differs from the assigned one, which includes the payload omitting
            // it, the assigned code is substituted.
            if ((currentDisplayCode ?? await AllocateNextWorkDisplayCodeAsync(database, actor.AccountId, project.Id, cancellationToken).ConfigureAwait(false)) is var assignedDisplayCode && !string.Equals(displayedWorkItem.DisplayCode, assignedDisplayCode, StringComparison.Ordinal))
            {
                var assignedWorkItem = displayedWorkItem with { DisplayCode = assignedDisplayCode };
                // The substituted item is validated again, and its issues replace those on parsed.
                parsed = parsed with { Value = assignedWorkItem, Issues = ProjectIntelligenceValidation.Validate(assignedWorkItem).Issues };
                canonicalPayload = CanonicalJson(JsonSerializer.SerializeToElement(assignedWorkItem, JsonOptions));
                if (Encoding.UTF8.GetByteCount(canonicalPayload) > 65536) return InvalidResult(currentRevision, new[] { new ProjectIntelligenceValidationIssue("payload_too_large", "payload", "The payload exceeds 65536 UTF-8 bytes.") });
            }
        }

        // An undo succeeds only if the receipt stored under the maintenance prefix plus
        // UndoOfOperationId shows status applied with undo available for this record ID. The
        // current row must also still carry the undone operation's ID, meaning nothing was written
        // after it.
        if (maintenanceOperation?.ActionType == "work.undo" && current != null) {
            var restoredWorkItem = Deserialize<ProjectIntelligenceWorkItemRevision>(current.PayloadJson);
            var undoTargetKey = MaintenanceIdempotencyPrefix + maintenanceOperation.UndoOfOperationId;
            var previousUndo = await database.ProjectIntelligenceIdempotencyReceipts.AsNoTracking().SingleOrDefaultAsync(
                row => row.AccountId == actor.AccountId && row.ProjectId == project.Id && row.IdempotencyKey == undoTargetKey, cancellationToken).ConfigureAwait(false);
            var previousUndoReceipt = string.IsNullOrWhiteSpace(previousUndo?.ResultJson) ? null : JsonSerializer.Deserialize<ProjectIntelligenceWriteResult>(previousUndo.ResultJson, JsonOptions)?.MaintenanceReceipt;
            var previousUndoSucceeded = previousUndoReceipt?.Status == "applied" && previousUndoReceipt.UndoAvailable && previousUndoReceipt.Target is { } priorUndoTarget && string.Equals(priorUndoTarget.WorkItemId, transition.RecordId, StringComparison.Ordinal);
            if (!previousUndoSucceeded || !string.Equals(restoredWorkItem.OperationId, maintenanceOperation.UndoOfOperationId, StringComparison.Ordinal)) {
                // An undo that fails these conditions is committed as an undo_conflict receipt, in
                // the same way as a revision conflict, so retries replay it.
                var conflict = AttachMaintenanceReceipt(new ProjectIntelligenceWriteResult(false, "undo_conflict", currentRevision), maintenanceOperation, Map(current));
                await SaveReceiptAsync(database, actor.AccountId, project.Id, idempotencyKey, requestDigest, conflict, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return conflict;
            }
        }

        var freshnessIssues = new List<ProjectIntelligenceValidationIssue>();
        // Estimate freshness is derived from the current row. Issues stop the write, and a changed
        // value is re-canonicalized and size-checked.
        var freshValue = NormalizeEstimateFreshness(current, parsed.Value, freshnessIssues);
        if (freshnessIssues.Count > 0) return InvalidResult(currentRevision, freshnessIssues);
        if (!Equals(freshValue, parsed.Value)) {
            parsed = parsed with { Value = freshValue };
            // Serializing through object makes System.Text.Json use the runtime type, so
            // properties of the concrete revision type are kept.
            canonicalPayload = CanonicalJson(JsonSerializer.SerializeToElement<object>(freshValue, JsonOptions));
            if (Encoding.UTF8.GetByteCount(canonicalPayload) > 65536) return InvalidResult(currentRevision, new[] { new ProjectIntelligenceValidationIssue("payload_too_large", "payload", "The payload exceeds 65536 UTF-8 bytes.") });
        }

        List<ProjectIntelligenceValidationIssue> referenceIssues;
        try {
            // References are checked in the database after all normalization, so they see the
            // final value, including an assigned display code.
            referenceIssues = await ValidateReferencesAsync(database, actor.AccountId, project.Id, parsed, cancellationToken).ConfigureAwait(false);
            // Work items also go through workbench admission, which appends to the same issue
            // list.
            if (parsed.Value is ProjectIntelligenceWorkItemRevision admittedWorkItem)
                await ValidateWorkbenchAdmissionAsync(database, admittedWorkItem, referenceIssues, cancellationToken).ConfigureAwait(false);
        } catch (NullReferenceException) {
            // A missing nested value that surfaces as a NullReferenceException during these checks
            // is reported as invalid_record_payload.
            referenceIssues = new List<ProjectIntelligenceValidationIssue>(1) { new ProjectIntelligenceValidationIssue("invalid_record_payload", "payload", "The record contains a missing nested value.") };
        }
        if (referenceIssues.Count > 0) return InvalidResult(currentRevision, referenceIssues);

        // Reserving the display code is the last check before writing. A non-null return is the
        // collision issue to report.
        if (parsed.Value is ProjectIntelligenceWorkItemRevision incomingWorkItem && incomingWorkItem.DisplayCode is { } incomingDisplayCode)
        {
            var displayCodeCollision = await ReserveWorkDisplayCodeAsync(database, actor.AccountId, project.Id, incomingDisplayCode, incomingWorkItem.WorkItemId, cancellationToken).ConfigureAwait(false);
            if (displayCodeCollision != null) return InvalidResult(currentRevision, new[] { displayCodeCollision });
        }
        // The old row's IsCurrent flag is saved on its own before the new row is added, so the
        // flag change reaches the database first. A failure here is resolved like the other
        // concurrent writes.
        if (current != null) {
            current.IsCurrent = false;
            try { await database.SaveChangesAsync(cancellationToken).ConfigureAwait(false); }
            catch (DbUpdateException) {
                var resolved = await ResolveConcurrentWriteAsync(database, transaction, actor.AccountId, project.Id, transition, idempotencyKey, requestDigest, cancellationToken).ConfigureAwait(false);
                if (resolved != null) return resolved;
                throw;
            }
        }
        // One millisecond Unix timestamp is shared by the revision row, the outbox event and the
        // receipt.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The row ID is a random GUID with a prefix. Revision takes NextRevision, and
        // PredecessorRevision is null exactly when ExpectedRevision is 0, meaning this is the
        // first revision.
        var record = new CellProjectIntelligenceRecordRevision {
            Id = $"pirev_{Guid.NewGuid():N}", AccountId = actor.AccountId, ProjectId = project.Id,
            RecordKind = transition.RecordKind, RecordId = transition.RecordId, Revision = transition.NextRevision,
            PredecessorRevision = transition.ExpectedRevision == 0 ? null : transition.ExpectedRevision,
            IsCurrent = true, ScopeJson = serializedScope, PayloadJson = canonicalPayload,
            CreatedAt = now, CreatedBy = actor.PrincipalId, IdempotencyKey = idempotencyKey
        };
        database.ProjectIntelligenceRevisions.Add(record);
        // The event is staged through the same database context under the same idempotency key,
        // and names the project, record, revision and predecessor.
        var eventRow = await DomainEventOutbox.StageAsync(database, new DomainEventStageRequest(
            actor.AccountId, RevisionEventType, transition.RecordKind, transition.RecordId, Producer,
            JsonSerializer.Serialize(new { projectId = project.Id, recordKind = transition.RecordKind, recordId = transition.RecordId, revision = transition.NextRevision, predecessorRevision = record.PredecessorRevision }, JsonOptions),
            IdempotencyKey: idempotencyKey, OccurredAt: now), cancellationToken).ConfigureAwait(false);
        var view = Map(record);
        // The accepted result carries the new revision, the event row's ID and the mapped view.
        // The receipt stores this full result so a replay returns it unchanged.
        var acceptedResult = new ProjectIntelligenceWriteResult(true, "accepted", record.Revision, eventRow.Id, false, view);
        acceptedResult = AttachMaintenanceReceipt(acceptedResult, maintenanceOperation, view);
        var receipt = CreateReceipt(actor.AccountId, project.Id, idempotencyKey, requestDigest, acceptedResult, now);
        database.ProjectIntelligenceIdempotencyReceipts.Add(receipt);
        // One SaveChangesAsync persists the pending revision row and receipt, then the commit
        // makes the whole write visible together. A DbUpdateException is resolved or rethrown as
        // above.
        try {
            await database.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return acceptedResult;
        } catch (DbUpdateException) {
            var resolved = await ResolveConcurrentWriteAsync(database, transaction, actor.AccountId, project.Id, transition, idempotencyKey, requestDigest, cancellationToken).ConfigureAwait(false);
            if (resolved != null) return resolved;
            throw;
        }
    }
}
