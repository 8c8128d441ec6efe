/*
 * Applies maintenance operations to project-intelligence records and reports each outcome as a
 * receipt. The operations are creating, updating, archiving and undoing work items, creating and
 * updating features, and creating one general area. ApplyAsync and ApplyTriageAsync check
 * permissions and validate the request, then ApplyCoreAsync dispatches on the action type. Each
 * handler loads the prior revision, builds the next one with a record `with` copy, and writes it
 * through the store under the idempotency key "pi-maint:" plus the operation id. Once a work
 * create or update is applied, step records and a workbench queue entry are written under derived
 * operation ids. The receipt readers then report "in_progress" until those follow-up writes have
 * applied receipts.
 */
using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Auth;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceMaintenanceService(
    IDbContextFactory<CellDbContext> contextFactory,
    ProjectIntelligenceStore store)
{
    /// <summary>
    /// Each method that reads the database directly creates its own context from this factory,
    /// disposes it after one query and reads without tracking.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> db = contextFactory;
    /// <summary>
    /// Used for revisioned writes, current-record reads, receipt lookups and area listing. Exact
    /// older revisions are read straight from the database instead.
    /// </summary>
    private readonly ProjectIntelligenceStore store = store;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options serialize
    /// every payload and deserialize stored JSON, so written and read-back records match.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Entry for ordinary callers. Launch preferences are refused on this path because the flag is
    /// false.
    /// </summary>
    public Task<ProjectIntelligenceMaintenanceOperationReceipt> ApplyAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        CancellationToken cancellationToken = default)
        => ApplyCoreAsync(actor, projectId, request, allowTriageLaunchPreferences: false, cancellationToken);

    /// <summary>
    /// Triage entry: permissions are checked before the session-binding test, so only an authorized
    /// caller learns of a "source_session_mismatch". On a mismatch no write happens. ApplyCoreAsync
    /// repeats the same permission checks.
    /// </summary>
    public Task<ProjectIntelligenceMaintenanceOperationReceipt> ApplyTriageAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string sessionId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        return ProjectIntelligenceMaintenanceRequestValidation.IsSourceBoundToSession(request, sessionId)
            ? ApplyCoreAsync(actor, projectId, request, allowTriageLaunchPreferences: true, cancellationToken)
            : Task.FromResult(Rejected(request, "source_session_mismatch"));
    }

    /// <summary>
    /// Shared path with a fixed order: permissions, then request validation, then the
    /// launch-preference gate, then dispatch by action type. Only the first validation issue's code
    /// is reported, or "validation_failed" when the issue list is empty. An unknown action type
    /// returns "unsupported_action" without writing.
    /// </summary>
    private async Task<ProjectIntelligenceMaintenanceOperationReceipt> ApplyCoreAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        bool allowTriageLaunchPreferences,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        ProjectIntelligenceValidationResult validation = ProjectIntelligenceMaintenanceRequestValidation.Validate(request);
        if (!validation.IsValid)
            return Rejected(request, validation.Issues.FirstOrDefault()?.Code ?? "validation_failed");
        // Launch preferences are accepted only through ApplyTriageAsync, which passes true here.
        if (request.LaunchPreferences is not null && !allowTriageLaunchPreferences)
            return Rejected(request, "trusted_triage_launch_preferences_required");
        return request.Action.Type switch
        {
            "work.create" => await CreateAsync(actor, projectId, request, cancellationToken).ConfigureAwait(false),
            "work.update" => await UpdateAsync(actor, projectId, request, cancellationToken).ConfigureAwait(false),
            "work.archive" => await ArchiveAsync(actor, projectId, request, cancellationToken).ConfigureAwait(false),
            "work.undo" => await UndoAsync(actor, projectId, request, cancellationToken).ConfigureAwait(false),
            "feature.create" => await CreateFeatureAsync(actor, projectId, request, cancellationToken).ConfigureAwait(false),
            "feature.update" => await UpdateFeatureAsync(actor, projectId, request, cancellationToken).ConfigureAwait(false),
            "area.create" => await CreateGeneralAreaAsync(actor, projectId, request, cancellationToken).ConfigureAwait(false),
            _ => Rejected(request, "unsupported_action")
        };
    }

    /// <summary>
    /// The stored receipt can say "applied" while its step or queue writes are still missing.
    /// CompleteReceiptAsync downgrades it to "in_progress" in that case. An unknown operation id
    /// gives null.
    /// </summary>
    public async Task<ProjectIntelligenceMaintenanceOperationReceipt?> GetReceiptAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string operationId,
        CancellationToken cancellationToken = default)
    {
        ProjectIntelligenceMaintenanceOperationReceipt? receipt = await store.GetMaintenanceOperationAsync(
            actor,
            projectId,
            operationId,
            cancellationToken).ConfigureAwait(false);
        return receipt is null ? null : await CompleteReceiptAsync(actor, projectId, receipt, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes the reference lookup straight to the store with no extra checks here.
    /// </summary>
    public Task<ProjectIntelligenceMaintenanceWorkItemResolution?> ResolveWorkItemAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string reference,
        CancellationToken cancellationToken = default)
        => store.ResolveMaintenanceWorkItemAsync(actor, projectId, reference, cancellationToken);

    /// <summary>
    /// Returns null when the store finds no page. Otherwise each receipt is completed one after
    /// another, which adds database reads per receipt. The page's other fields are kept by the
    /// `with` copy.
    /// </summary>
    public async Task<ProjectIntelligenceMaintenanceOperationPage?> ListReceiptsAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string? sessionId,
        int limit,
        string? cursor,
        CancellationToken cancellationToken = default)
    {
        ProjectIntelligenceMaintenanceOperationPage? page = await store.ListMaintenanceReceiptsAsync(
            actor,
            projectId,
            sessionId,
            limit,
            cursor,
            cancellationToken).ConfigureAwait(false);
        if (page is null)
            return null;
        List<ProjectIntelligenceMaintenanceOperationReceipt> completed = new(page.Operations.Count);
        // Completion runs in page order, so the result list keeps the store's order.
        foreach (ProjectIntelligenceMaintenanceOperationReceipt receipt in page.Operations)
            completed.Add(await CompleteReceiptAsync(actor, projectId, receipt, cancellationToken).ConfigureAwait(false));
        return page with { Operations = completed };
    }

    /// <summary>
    /// The work id is derived from the operation id, so a retried request addresses the same record
    /// and the same idempotency key. For example, operation "op1" gives work "piw_op1" with steps
    /// "pis_op1_0", "pis_op1_1" and so on. When any estimate field is given, the source message
    /// must exist, because its time becomes the estimate's as-of time.
    /// </summary>
    private async Task<ProjectIntelligenceMaintenanceOperationReceipt> CreateAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        CancellationToken cancellationToken)
    {
        ProjectIntelligenceMaintenanceAction action = request.Action;
        string workId = "piw_" + request.OperationId;
        DateTimeOffset? estimateSourceTime = await LoadEstimateSourceTimeAsync(
            actor.AccountId, projectId, request, cancellationToken).ConfigureAwait(false);
        if (HasEstimateInput(action) && estimateSourceTime is null)
            return Rejected(request, "source_not_found");
        // Missing product ids become an empty list. The area id can stay null.
        ProjectIntelligenceScope scope = new(
            actor.AccountId,
            projectId,
            ProductIds: action.Scope?.ProductIds ?? [],
            AreaId: action.Scope?.AreaId);
        // Dependencies are resolved only when the action lists them. A null result means at least
        // one reference failed, and an empty list stays empty.
        IReadOnlyList<ProjectIntelligenceWorkDependencyReference>? resolvedDependencies = action.DependsOn is null
            ? null
            : await ResolveDependenciesAsync(
                actor, projectId, request, scope, action.WorkKind, workId, cancellationToken).ConfigureAwait(false);
        if (action.DependsOn is not null && resolvedDependencies is null)
            return Rejected(request, "work_dependency_not_current");
        // First revision, with no predecessor, and priority 3 when none is given. The step count,
        // queue flag and launch preferences are stored in the payload. CompleteReceiptAsync and
        // QueueAtTopAsync later read them back from the persisted record.
        ProjectIntelligenceWorkItemRevision work = new(
            workId, 1, null, scope, action.Title, action.WorkKind, "proposed", "manual", null,
            StepIdentities(request, workId, scope), "proposed", "unverified", null,
            OperationId: request.OperationId, Source: request.Source, MaintenanceActionType: action.Type,
            Estimate: HasEstimateInput(action) ? BuildEstimate(action, null, estimateSourceTime!.Value, request.Source) : null,
            DependsOn: resolvedDependencies,
            Description: action.Description, Priority: action.Priority ?? 3, Tags: action.Tags ?? [],
            MaintenanceStepCount: action.StepTitles?.Count ?? 0, MaintenanceQueueAtTop: action.QueueAtTop,
            MaintenanceLaunchPreferences: request.LaunchPreferences);
        // "estimate" is reported only when estimate input was given. "launchPreferences" is
        // appended when preferences were given, and "dependsOn" only for a non-empty dependency
        // list.
        string[] changed = HasEstimateInput(action)
            ? ["kind", "title", "description", "status", "priority", "tags", "estimate"]
            : ["kind", "title", "description", "status", "priority", "tags"];
        if (request.LaunchPreferences is not null)
            changed = [.. changed, "launchPreferences"];
        if (resolvedDependencies is { Count: > 0 })
            changed = [.. changed, "dependsOn"];
        // An expected revision of 0 with a target of 1 describes a record that is written for the
        // first time.
        ProjectIntelligenceMaintenanceOperationReceipt receipt = await WriteAsync(
            actor, request, work, expectedRevision: 0, changed, undoAvailable: true, cancellationToken).ConfigureAwait(false);
        // Steps and queueing are attempted only if this write came back "applied". Otherwise the
        // receipt passes through unchanged.
        return await FinishCreatedWorkAsync(
            actor, projectId, request, work, receipt, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads exactly the revision the caller expects and writes the result as ExpectedRevision + 1.
    /// A stale or unknown expected revision gives "work_item_revision_not_found". WorkItemId is
    /// read with the null-forgiving operator; no null check happens here.
    /// </summary>
    private async Task<ProjectIntelligenceMaintenanceOperationReceipt> UpdateAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        CancellationToken cancellationToken)
    {
        ProjectIntelligenceMaintenanceAction action = request.Action;
        ProjectIntelligenceWorkItemRevision? prior = await LoadWorkRevisionAsync(
            actor.AccountId, projectId, action.WorkItemId!, request.ExpectedRevision, cancellationToken).ConfigureAwait(false);
        if (prior is null)
            return Rejected(request, "work_item_revision_not_found");
        if (prior.Archived)
            return Rejected(request, "work_item_archived", prior);
        DateTimeOffset? estimateSourceTime = await LoadEstimateSourceTimeAsync(
            actor.AccountId, projectId, request, cancellationToken).ConfigureAwait(false);
        if (HasEstimateInput(action) && estimateSourceTime is null)
            return Rejected(request, "source_not_found", prior);
        // Scope changes only when the action carries one. A given scope with null product ids
        // clears them to empty, and its area id replaces the old one even when null.
        ProjectIntelligenceScope scope = action.Scope is null
            ? prior.Scope
            : prior.Scope with { ProductIds = action.Scope.ProductIds ?? [], AreaId = action.Scope.AreaId };
        // Passing the prior kind and id lets the resolver reject a dependency on the item itself.
        IReadOnlyList<ProjectIntelligenceWorkDependencyReference>? dependsOn = action.DependsOn is null
            ? prior.DependsOn
            : await ResolveDependenciesAsync(
                actor, projectId, request, scope, prior.Kind, prior.WorkItemId, cancellationToken).ConfigureAwait(false);
        if (action.DependsOn is not null && dependsOn is null)
            return Rejected(request, "work_dependency_not_current", prior);
        // Steps are kept unless step items are given. A null result means a referenced step was
        // not at its expected revision, so the update is rejected.
        IReadOnlyList<ProjectIntelligenceStepIdentity>? steps = action.StepItems is null
            ? prior.Steps
            : await ResolveStepItemsAsync(actor, projectId, request, prior, cancellationToken).ConfigureAwait(false);
        if (steps is null)
            return Rejected(request, "work_step_revision_not_current", prior);
        // Fields left null in the action keep their prior values, so this path cannot clear a
        // description. Kind and status are never changed here. The step count is taken from
        // StepItems, not carried over. MaintenanceQueueAtTop is set to false, so
        // CompleteReceiptAsync never waits for a queue receipt on an update, even though
        // FinishCreatedWorkAsync still queues when the action asks.
        ProjectIntelligenceWorkItemRevision updated = prior with
        {
            Revision = request.ExpectedRevision + 1,
            PredecessorRevision = request.ExpectedRevision,
            Title = action.Title ?? prior.Title,
            Description = action.Description ?? prior.Description,
            Priority = action.Priority ?? prior.Priority,
            Tags = action.Tags ?? prior.Tags,
            DependsOn = dependsOn,
            Estimate = HasEstimateInput(action)
                ? BuildEstimate(action, prior.Estimate, estimateSourceTime!.Value, request.Source)
                : prior.Estimate,
            Scope = scope,
            OperationId = request.OperationId,
            Source = request.Source,
            MaintenanceActionType = action.Type,
            UndoOfOperationId = null,
            MaintenanceStepCount = action.StepItems?.Count ?? 0,
            MaintenanceQueueAtTop = false,
            Steps = steps
        };
        // ChangedFields compares step identities, not titles. Renaming existing steps leaves Steps
        // equal, so "steps" is added whenever step items were sent, because their titles are
        // rewritten on the step records.
        List<string> changed = ChangedFields(prior, updated).ToList();
        if (action.StepItems is not null && !changed.Contains("steps", StringComparer.Ordinal))
            changed.Add("steps");
        // Nothing differs, so no write happens and the prior target is reported.
        if (changed.Count == 0)
            return Rejected(request, "no_effect", prior);
        // Undo is withheld when step items are sent, because step records are written separately
        // and an undo restores only the work item revision.
        ProjectIntelligenceMaintenanceOperationReceipt receipt = await WriteAsync(
            actor, request, updated, request.ExpectedRevision, changed,
            undoAvailable: action.StepItems is null, cancellationToken).ConfigureAwait(false);
        return await FinishCreatedWorkAsync(
            actor, projectId, request, updated, receipt, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps the requested step items, in request order, to step identities. Prior steps that are
    /// not listed drop out. An item without a StepId gets a new id built from its position; for
    /// example, operation "op2" at index 2 gives "pis_op2_2". An item with a StepId must already
    /// belong to the prior revision. Its step record must also be at the item's expected revision,
    /// on the same work item and in the same scope. Any miss returns null for the whole list.
    /// </summary>
    private async Task<IReadOnlyList<ProjectIntelligenceStepIdentity>?> ResolveStepItemsAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        ProjectIntelligenceWorkItemRevision prior,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<ProjectIntelligenceMaintenanceStepItem> requested = request.Action.StepItems;
        // A stored receipt for this operation id means it ran before, and its steps may already
        // have moved past the expected revision. In that case the exact expected revision is read
        // from history instead of the current record.
        bool replay = await store.GetMaintenanceOperationAsync(
            actor, projectId, request.OperationId, cancellationToken).ConfigureAwait(false) is not null;
        List<ProjectIntelligenceStepIdentity> result = new(requested.Count);
        for (int index = 0; index < requested.Count; index++)
        {
            ProjectIntelligenceMaintenanceStepItem item = requested[index];
            // A new step: its identity takes the prior work item's scope.
            if (item.StepId is null)
            {
                result.Add(new(
                    StepId: $"pis_{request.OperationId}_{index}",
                    WorkItemId: prior.WorkItemId,
                    Scope: prior.Scope));
                continue;
            }
            // SingleOrDefault throws if the prior revision lists the same step id twice.
            ProjectIntelligenceStepIdentity? identity = prior.Steps.SingleOrDefault(step => step.StepId == item.StepId);
            if (identity is null)
                return null;
            // On the replay path a missing ExpectedRevision throws. On the current-read path a
            // null expected revision never equals the step's revision, so the item fails below.
            ProjectIntelligenceWorkStepRevision? step = replay
                ? await ReadRevisionAsync<ProjectIntelligenceWorkStepRevision>(
                    actor, projectId, "work_step", item.StepId, item.ExpectedRevision!.Value, cancellationToken).ConfigureAwait(false)
                : await ReadCurrentAsync<ProjectIntelligenceWorkStepRevision>(
                    actor, projectId, "work_step", item.StepId, cancellationToken).ConfigureAwait(false);
            if (step is null || step.Revision != item.ExpectedRevision || step.WorkItemId != prior.WorkItemId ||
                !SameStepScope(step.Scope, identity.Scope))
                return null;
            result.Add(identity);
        }
        return result;
    }

    /// <summary>
    /// Compares account, project, workspace, area and product ids. Null product lists count as
    /// empty, and order matters, so ["a","b"] differs from ["b","a"].
    /// </summary>
    private static bool SameStepScope(ProjectIntelligenceScope a, ProjectIntelligenceScope b)
        => a.AccountId == b.AccountId && a.ProjectId == b.ProjectId &&
            a.WorkspaceId == b.WorkspaceId && a.AreaId == b.AreaId &&
            (a.ProductIds ?? []).SequenceEqual(b.ProductIds ?? [], StringComparer.Ordinal);

    /// <summary>
    /// Writes a copy of the expected revision with only Archived set, plus the operation metadata.
    /// An item that is already archived is rejected rather than rewritten. The archive can be
    /// undone.
    /// </summary>
    private async Task<ProjectIntelligenceMaintenanceOperationReceipt> ArchiveAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        CancellationToken cancellationToken)
    {
        ProjectIntelligenceWorkItemRevision? current = await LoadWorkRevisionAsync(
            actor.AccountId, projectId, request.Action.WorkItemId!, request.ExpectedRevision, cancellationToken).ConfigureAwait(false);
        if (current is null)
            return Rejected(request, "work_item_revision_not_found");
        if (current.Archived)
            return Rejected(request, "work_item_archived", current);
        ProjectIntelligenceWorkItemRevision updated = current with
        {
            Revision = request.ExpectedRevision + 1,
            PredecessorRevision = request.ExpectedRevision,
            Archived = true,
            OperationId = request.OperationId,
            Source = request.Source,
            MaintenanceActionType = request.Action.Type,
            UndoOfOperationId = null
        };
        return await WriteAsync(
            actor, request, updated, request.ExpectedRevision,
            ["archived"], undoAvailable: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Undo always writes a new revision on top of the expected one, never deletes. A revision with
    /// no predecessor, which is a freshly created item, is undone by archiving it. Otherwise the
    /// predecessor's content is copied forward; for example, current revision 3 with predecessor 2
    /// produces revision 4 holding revision 2's fields. The resulting revision cannot itself be
    /// undone.
    /// </summary>
    private async Task<ProjectIntelligenceMaintenanceOperationReceipt> UndoAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        CancellationToken cancellationToken)
    {
        ProjectIntelligenceWorkItemRevision? current = await LoadWorkRevisionAsync(
            actor.AccountId, projectId, request.Action.WorkItemId!, request.ExpectedRevision, cancellationToken).ConfigureAwait(false);
        if (current is null)
            return Rejected(request, "work_item_revision_not_found");
        ProjectIntelligenceWorkItemRevision undone;
        if (current.PredecessorRevision is null)
            undone = current with { Archived = true };
        else
        {
            ProjectIntelligenceWorkItemRevision? predecessor = await LoadWorkRevisionAsync(
                actor.AccountId, projectId, current.WorkItemId, current.PredecessorRevision.Value, cancellationToken).ConfigureAwait(false);
            if (predecessor is null)
                return Rejected(request, "undo_predecessor_not_found", current);
            // The current display code wins when present; the predecessor's is used only when the
            // current one is null.
            undone = predecessor with { DisplayCode = current.DisplayCode ?? predecessor.DisplayCode };
        }
        undone = undone with
        {
            Revision = request.ExpectedRevision + 1,
            PredecessorRevision = request.ExpectedRevision,
            OperationId = request.OperationId,
            Source = request.Source,
            MaintenanceActionType = request.Action.Type,
            UndoOfOperationId = request.Action.TargetOperationId
        };
        // The operation metadata set above is not compared by ChangedFields, so only real content
        // differences count. When there are none, the undo is rejected without writing.
        IReadOnlyList<string> changedFields = ChangedFields(current, undone);
        if (changedFields.Count == 0)
            return Rejected(request, "undo_no_effect", current);
        return await WriteAsync(
            actor, request, undone, request.ExpectedRevision,
            changedFields, undoAvailable: false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a work item revision as the transition expectedRevision → expectedRevision + 1 under
    /// the key "pi-maint:" plus the operation id. A receipt returned by the store is passed through
    /// as is. Otherwise one is built from the write result.
    /// </summary>
    private async Task<ProjectIntelligenceMaintenanceOperationReceipt> WriteAsync(
        AuthorizedAccountContext actor,
        ProjectIntelligenceMaintenanceOperationRequest request,
        ProjectIntelligenceWorkItemRevision work,
        long expectedRevision,
        IReadOnlyList<string> changedFields,
        bool undoAvailable,
        CancellationToken cancellationToken)
    {
        ProjectIntelligenceRevisionTransition transition = new(
            "work_item",
            work.WorkItemId,
            work.Scope,
            expectedRevision,
            expectedRevision + 1);
        ProjectIntelligenceMaintenanceOperationContext context = new(
            OperationId: request.OperationId,
            Source: request.Source,
            ActionType: request.Action.Type,
            WorkItemId: work.WorkItemId,
            ChangedFields: changedFields,
            UndoAvailable: undoAvailable,
            UndoOfOperationId: request.Action.Type == "work.undo"
                ? request.Action.TargetOperationId : null,
            RecordKind: "work_item");
        // Serialized with the same options that later deserialize stored payloads.
        JsonElement payload = JsonSerializer.SerializeToElement(work, JsonOptions);
        ProjectIntelligenceWriteResult result = await store.WriteAsync(
            actor, transition, payload, "pi-maint:" + request.OperationId, cancellationToken, context).ConfigureAwait(false);
        if (result.MaintenanceReceipt is not null)
            return result.MaintenanceReceipt;
        // The target comes from the record the store returned, not from the revision sent. It is
        // null when the store returned no work_item record.
        ProjectIntelligenceWorkItemRevision? persistedWork = result.Record?.RecordKind == "work_item"
            ? JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(result.Record.Payload.GetRawText(), JsonOptions)
            : null;
        // Status mapping: success gives "applied", a "revision_conflict" or "undo_conflict" code
        // gives "conflict", and any other failure gives "rejected".
        string status = result.Ok ? "applied" :
            result.Code is "revision_conflict" or "undo_conflict"
                ? "conflict" : "rejected";
        // A missing source reported as an issue is surfaced with the same code used by the
        // handlers' own source check.
        string code = result.Issues?.Any(issue => issue.Code == "maintenance_source_not_found") == true
            ? "source_not_found" : result.Code;
        // Undo is offered only when the write succeeded and the caller allowed it.
        return new ProjectIntelligenceMaintenanceOperationReceipt(
            request.OperationId, status, code, result.Revision, result.Replayed,
            request.Source, request.Action.Type, Target(persistedWork), changedFields,
            result.Ok && undoAvailable, context.UndoOfOperationId);
    }

    /// <summary>
    /// Reads one exact work item revision straight from the database, limited to the account and
    /// project. It returns null when the row is absent or the JSON is malformed. It also returns
    /// null when the payload's id or revision disagrees with the row's columns.
    /// SingleOrDefaultAsync throws if more than one row matches.
    /// </summary>
    private async Task<ProjectIntelligenceWorkItemRevision?> LoadWorkRevisionAsync(
        string accountId,
        string projectId,
        string workItemId,
        long revision,
        CancellationToken cancellationToken)
    {
        await using CellDbContext context = await db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        CellProjectIntelligenceRecordRevision? entity = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.ProjectId == projectId &&
                item.RecordKind == "work_item" && item.RecordId == workItemId &&
                item.Revision == revision, cancellationToken).ConfigureAwait(false);
        if (entity is null)
            return null;
        try
        {
            ProjectIntelligenceWorkItemRevision? work = JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(
                entity.PayloadJson, JsonOptions);
            return work is not null && work.WorkItemId == entity.RecordId && work.Revision == entity.Revision
                ? work : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A rejection reports the request's expected revision, replayed false, no changed fields and
    /// no undo. A null Action gives an empty action type.
    /// </summary>
    private static ProjectIntelligenceMaintenanceOperationReceipt Rejected(
        ProjectIntelligenceMaintenanceOperationRequest request,
        string code,
        ProjectIntelligenceWorkItemRevision? work = null)
        => new(request.OperationId, "rejected", code,
            request.ExpectedRevision, false, request.Source, request.Action?.Type ?? string.Empty,
            Target(work), Array.Empty<string>(), false);

    /// <summary>
    /// Builds the receipt target from a revision. Null tags and product ids become empty lists.
    /// </summary>
    private static ProjectIntelligenceMaintenanceTarget? Target(ProjectIntelligenceWorkItemRevision? work)
        => work is null ? null : new(
            work.WorkItemId, work.DisplayCode, work.Title, work.Kind, work.Priority, work.Tags ?? [],
            work.Archived, work.Scope.ProductIds ?? [], work.Scope.AreaId);

    /// <summary>
    /// Lists changed content fields in a fixed order of names. Strings and tag or product lists are
    /// compared ordinally. Step and dependency lists use element equality and are order-sensitive.
    /// Revision numbers, operation ids, source, display code and other maintenance metadata are not
    /// compared.
    /// </summary>
    private static IReadOnlyList<string> ChangedFields(
        ProjectIntelligenceWorkItemRevision before,
        ProjectIntelligenceWorkItemRevision after)
    {
        List<string> changed = [];
        if (!string.Equals(before.Title, after.Title, StringComparison.Ordinal))
            changed.Add("title");
        if (!string.Equals(before.Description, after.Description, StringComparison.Ordinal))
            changed.Add("description");
        if (before.Priority != after.Priority)
            changed.Add("priority");
        if (!Equals(before.Estimate, after.Estimate))
            changed.Add("estimate");
        if (!(before.Tags ?? []).SequenceEqual(after.Tags ?? [], StringComparer.Ordinal))
            changed.Add("tags");
        if (!(before.Steps ?? []).SequenceEqual(after.Steps ?? []))
            changed.Add("steps");
        if (!(before.DependsOn ?? []).SequenceEqual(after.DependsOn ?? []))
            changed.Add("dependsOn");
        if (before.Archived != after.Archived)
            changed.Add("archived");
        if (!string.Equals(before.Kind, after.Kind, StringComparison.Ordinal))
            changed.Add("kind");
        if (!string.Equals(before.Status, after.Status, StringComparison.Ordinal))
            changed.Add("status");
        if (!(before.Scope.ProductIds ?? []).SequenceEqual(after.Scope.ProductIds ?? [], StringComparer.Ordinal))
            changed.Add("scope/productIds");
        if (!string.Equals(before.Scope.AreaId, after.Scope.AreaId, StringComparison.Ordinal))
            changed.Add("scope/areaId");
        return changed;
    }

    /// <summary>
    /// Turns requested dependencies into references to the dependency's id and scope. It returns
    /// null as soon as any reference fails. A reference fails when it names the dependent itself,
    /// is missing, or is not a task, bug or release. It also fails when it is archived outside a
    /// replay, or when the store refuses its scope for this dependent kind. Duplicate references
    /// are kept.
    /// </summary>
    private async Task<IReadOnlyList<ProjectIntelligenceWorkDependencyReference>?> ResolveDependenciesAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        ProjectIntelligenceScope dependentScope,
        string dependentKind,
        string dependentId,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<ProjectIntelligenceMaintenanceDependency>? requested = request.Action.DependsOn;
        if (requested is null)
            return [];
        List<ProjectIntelligenceWorkDependencyReference> result = new(requested.Count);
        // On a replay the dependency may have moved on since the first run. An exact older
        // revision is then accepted, and an archived one is allowed.
        bool replay = await store.GetMaintenanceOperationAsync(
            actor, projectId, request.OperationId, cancellationToken).ConfigureAwait(false) is not null;
        foreach (ProjectIntelligenceMaintenanceDependency reference in requested)
        {
            if (reference.WorkItemId == dependentId)
                return null;
            ProjectIntelligenceWorkItemRevision? current = await ReadCurrentAsync<ProjectIntelligenceWorkItemRevision>(
                actor, projectId, "work_item", reference.WorkItemId,
                cancellationToken).ConfigureAwait(false);
            // The current revision must equal the requested revision. Only a replay falls back to
            // loading the requested revision from history.
            ProjectIntelligenceWorkItemRevision? candidate = current?.Revision == reference.WorkItemRevision
                ? current
                : replay
                    ? await LoadWorkRevisionAsync(
                        actor.AccountId, projectId, reference.WorkItemId, reference.WorkItemRevision, cancellationToken)
                        .ConfigureAwait(false)
                    : null;
            if (candidate is null ||
                candidate.Kind is not ("task" or "bug" or "release") ||
                (!replay && candidate.Archived) ||
                !ProjectIntelligenceStore.SupportsDependencyScope(candidate.Scope, dependentScope, dependentKind))
                return null;
            result.Add(new(candidate.WorkItemId, candidate.Scope));
        }
        return result;
    }

    /// <summary>
    /// Returns null both when the action has no estimate input and when the source message is not
    /// found. Callers tell these apart by checking HasEstimateInput. The join requires the message
    /// to belong to a session of this account and project. SingleOrDefaultAsync throws if several
    /// rows match.
    /// </summary>
    private async Task<DateTimeOffset?> LoadEstimateSourceTimeAsync(
        string accountId,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        CancellationToken cancellationToken)
    {
        if (!HasEstimateInput(request.Action))
            return default;
        await using CellDbContext context = await db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        long? createdAt = await context.SessionMessages.AsNoTracking()
            .Join(context.Sessions.AsNoTracking(),
                message => new { message.AccountId, message.SessionId },
                session => new { session.AccountId, SessionId = session.Id },
                (message, session) => new { message, session })
            .Where(item => item.message.AccountId == accountId &&
                item.session.ProjectId == projectId &&
                item.message.SessionId == request.Source.SessionId &&
                item.message.Id == request.Source.MessageId)
            .Select(item => (long?)item.message.CreatedAt)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        // CreatedAt is stored in Unix milliseconds.
        return createdAt.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(createdAt.Value) : default;
    }

    /// <summary>
    /// Either an estimated duration or an estimated cost counts as estimate input.
    /// </summary>
    private static bool HasEstimateInput(ProjectIntelligenceMaintenanceAction action) =>
        action.EstimateDurationMinutes is not null || action.EstimateCostUsd is not null;

    /// <summary>
    /// Minutes are converted to milliseconds and rounded away from zero. For example, 1.5 minutes
    /// gives 90000, and 0.00001 minutes gives 0.6 before rounding and so 1. A field the action
    /// leaves null keeps the prior estimate's value, which on create is null. AsOfUtc is the source
    /// message's time, not the current time.
    /// </summary>
    private static ProjectIntelligenceEstimate BuildEstimate(
        ProjectIntelligenceMaintenanceAction action,
        ProjectIntelligenceEstimate? prior,
        DateTimeOffset asOf,
        ProjectIntelligenceMaintenanceSource source) => new(
            Status: "recorded",
            RemainingDurationMilliseconds: action.EstimateDurationMinutes is { } minutes
                ? (long)decimal.Round(minutes * 60000M, 0, MidpointRounding.AwayFromZero)
                : prior?.RemainingDurationMilliseconds,
            RemainingCostUsd: action.EstimateCostUsd ?? prior?.RemainingCostUsd,
            Provenance: $"Triage planning estimate; source {source.SessionId}/{source.MessageId}",
            AsOfUtc: asOf,
            Confidence: "unknown");

    /// <summary>
    /// Only applied receipts of work.create, work.update or feature.create that have a target are
    /// checked; any other receipt is returned unchanged. The exact revision named in the receipt is
    /// loaded, and its payload supplies the expected step count and queue flag. Each step receipt
    /// "&lt;operation&gt;:step:&lt;index&gt;" must be applied, and, if queued, a queue receipt too.
    /// Otherwise the receipt reads "in_progress" with undo hidden.
    /// </summary>
    private async Task<ProjectIntelligenceMaintenanceOperationReceipt> CompleteReceiptAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationReceipt receipt,
        CancellationToken cancellationToken)
    {
        if (receipt.Status != "applied" || receipt.Target is null ||
            receipt.ActionType is not ("work.create"
                or "work.update"
                or "feature.create"))
        {
            return receipt;
        }
        string kind = receipt.ActionType == "feature.create"
            ? "feature"
            : "work_item";
        await using CellDbContext context = await db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // For features the target's WorkItemId field holds the feature id.
        CellProjectIntelligenceRecordRevision? entity = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == actor.AccountId && item.ProjectId == projectId &&
                item.RecordKind == kind && item.RecordId == receipt.Target.WorkItemId &&
                item.Revision == receipt.Revision, cancellationToken).ConfigureAwait(false);
        // The receipt names a revision that is not in the table, so it is reported as still in
        // progress.
        if (entity is null)
            return receipt with
            {
                Status = "in_progress",
                Code = "operation_record_unavailable",
                UndoAvailable = false
            };
        // Features write no steps, so their step count stays 0.
        int count = 0;
        bool queue = false;
        if (kind == "work_item")
        {
            ProjectIntelligenceWorkItemRevision? work = JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(entity.PayloadJson, JsonOptions);
            count = work?.MaintenanceStepCount ?? 0;
            queue = work?.MaintenanceQueueAtTop == true;
        }
        else
        {
            ProjectIntelligenceFeatureRevision? feature = JsonSerializer.Deserialize<ProjectIntelligenceFeatureRevision>(entity.PayloadJson, JsonOptions);
            queue = feature?.MaintenanceQueueAtTop == true;
        }
        for (int index = 0; index < count; index++)
        {
            ProjectIntelligenceMaintenanceOperationReceipt? step = await store.GetMaintenanceOperationAsync(
                actor, projectId, receipt.OperationId + ":step:" + index, cancellationToken).ConfigureAwait(false);
            if (step?.Status != "applied")
                return receipt with { Status = "in_progress", Code = "awaiting_step_receipt", UndoAvailable = false };
        }
        if (queue && !await HasAppliedQueueReceiptAsync(actor, projectId, receipt.OperationId, cancellationToken).ConfigureAwait(false))
            return receipt with { Status = "in_progress", Code = "awaiting_queue_receipt", UndoAvailable = false };
        return receipt;
    }

    /// <summary>
    /// Finds the maintenance receipts produced from one chat message, which is found by the
    /// client's local id. It needs only read permission. The result is "pending" when the session,
    /// the message or any matching receipt is missing, and "found" otherwise.
    /// </summary>
    public async Task<ProjectIntelligenceMaintenanceSubmission> GetSubmissionAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string sessionId,
        string localId,
        CancellationToken cancellationToken = default)
    {
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        await using CellDbContext context = await db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var sessionQuery = context.Sessions.AsNoTracking().Where(item =>
            item.AccountId == actor.AccountId && item.ProjectId == projectId && item.Id == sessionId);
        CellSession? session = await sessionQuery.SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (session is null)
            return new("pending", sessionId, localId, null, [], [], false);
        // Several messages can share a local id, and the one with the highest Seq is used.
        var q = context.SessionMessages.AsNoTracking()
            .Where(item => item.AccountId == actor.AccountId && item.SessionId == sessionId && item.LocalId == localId)
            .OrderByDescending(item => item.Seq);
        CellSessionMessage? message = await q.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (message is null)
            return new("pending", sessionId, localId, null, [], [], false);
        // Contains is a plain text pre-filter on the stored JSON, so rows are checked exactly
        // after deserializing. One extra row beyond 128 is fetched only to detect truncation.
        // Ordering by CreatedAt then Id keeps the order stable.
        List<CellProjectIntelligenceIdempotencyReceipt> rows = await context.ProjectIntelligenceIdempotencyReceipts.AsNoTracking()
            .Where(item => item.AccountId == actor.AccountId && item.ProjectId == projectId &&
                item.IdempotencyKey.StartsWith("pi-maint:") &&
                item.ResultJson != null && item.ResultJson.Contains(message.Id))
            .OrderBy(item => item.CreatedAt)
            .ThenBy(item => item.Id)
            .Take(129)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        List<ProjectIntelligenceMaintenanceOperationReceipt> receipts = [];
        // At most 128 rows are processed. The 129th, when present, only sets the truncation flag
        // below.
        foreach (CellProjectIntelligenceIdempotencyReceipt row in rows.Take(128))
        {
            ProjectIntelligenceWriteResult? result = JsonSerializer.Deserialize<ProjectIntelligenceWriteResult>(row.ResultJson!, JsonOptions);
            ProjectIntelligenceMaintenanceOperationReceipt? receipt = result?.MaintenanceReceipt;
            // The substring match can hit other text, so the receipt's source must name this
            // session and this exact message.
            if (receipt is null || receipt.Source?.SessionId != sessionId || receipt.Source.MessageId != message.Id)
                continue;
            receipts.Add(await CompleteReceiptAsync(actor, projectId, receipt, cancellationToken).ConfigureAwait(false));
        }
        // Targets list only applied work and feature creates and updates, after completion, so
        // in-progress operations contribute no target.
        ProjectIntelligenceMaintenanceTarget[] targets = receipts
            .Where(receipt => receipt.Status == "applied" && receipt.Target is not null &&
                receipt.ActionType is "work.create"
                    or "work.update"
                    or "feature.create"
                    or "feature.update")
            .Select(receipt => receipt.Target!).ToArray();
        return new(receipts.Count == 0 ? "pending" : "found", sessionId, localId, message.Id, receipts, targets, rows.Count > 128);
    }

    /// <summary>
    /// One identity per step title, numbered by position. For example, three titles under operation
    /// "op1" give "pis_op1_0" to "pis_op1_2". These are the ids FinishCreatedWorkAsync later
    /// writes, in the same order.
    /// </summary>
    private static IReadOnlyList<ProjectIntelligenceStepIdentity> StepIdentities(
        ProjectIntelligenceMaintenanceOperationRequest request,
        string workItemId,
        ProjectIntelligenceScope scope)
        => (request.Action.StepTitles ?? []).Select((_, index) => new ProjectIntelligenceStepIdentity(
            $"pis_{request.OperationId}_{index}", workItemId, scope)).ToArray();

    /// <summary>
    /// Creates the fixed area "pia_general" only when the project has no area yet. The stored
    /// receipt is checked first, so a replay of an applied operation returns its receipt instead of
    /// failing with "area_already_exists" against the area it created. The same operation id with a
    /// different source or action type is rejected as "operation_id_reused".
    /// </summary>
    private async Task<ProjectIntelligenceMaintenanceOperationReceipt> CreateGeneralAreaAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        CancellationToken cancellationToken)
    {
        ProjectIntelligenceMaintenanceOperationReceipt? existing = await store.GetMaintenanceOperationAsync(
            actor, projectId, request.OperationId, cancellationToken).ConfigureAwait(false);
        if (existing?.Status == "applied")
            return existing.Source == request.Source && existing.ActionType == request.Action.Type
                ? existing : Rejected(request, "operation_id_reused");
        // A limit of 1 is enough to test whether any area exists. A null result means the project
        // was not found.
        var areas = await store.ListAsync(actor, projectId, "area", 1, cancellationToken).ConfigureAwait(false);
        if (areas is null)
            return Rejected(request, "project_not_found");
        if (areas.Count > 0)
            return Rejected(request, "area_already_exists");
        ProjectIntelligenceScope scope = new(actor.AccountId, projectId);
        ProjectIntelligenceAreaRevision area = new(
            "pia_general", 1, null, scope, "General", "General capabilities for this project.",
            "active", [], [], request.OperationId, request.Source, request.Action.Type);
        // Area revision 1 is written as the transition 0 → 1. Undo is not offered.
        ProjectIntelligenceRevisionTransition transition = new(
            "area", area.AreaId, scope, 0, 1);
        ProjectIntelligenceMaintenanceOperationContext context = new(
            request.OperationId, request.Source, request.Action.Type, area.AreaId,
            ["name", "description", "lifecycle"],
            false, null, "area");
        ProjectIntelligenceWriteResult result = await store.WriteAsync(
            actor, transition, JsonSerializer.SerializeToElement(area, JsonOptions), "pi-maint:" + request.OperationId,
            cancellationToken, context).ConfigureAwait(false);
        // When the store returns no receipt, the fallback has no target and maps only
        // "revision_conflict" to "conflict".
        return result.MaintenanceReceipt ?? new(
            request.OperationId,
            result.Code == "revision_conflict"
                ? "conflict" : "rejected",
            result.Code, result.Revision, result.Replayed, request.Source,
            request.Action.Type, null, ["name", "description", "lifecycle"], false);
    }

    /// <summary>
    /// Runs after an applied work create or update. It writes one step record per title, then
    /// queues the item when asked. Steps are paired with work.Steps by index, which relies on both
    /// lists keeping request order. Each step has its own operation id
    /// "&lt;operation&gt;:step:&lt;index&gt;" and idempotency key. The first failure stops the loop
    /// and returns "in_progress", so later steps are not attempted.
    /// </summary>
    private async Task<ProjectIntelligenceMaintenanceOperationReceipt> FinishCreatedWorkAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        ProjectIntelligenceWorkItemRevision work,
        ProjectIntelligenceMaintenanceOperationReceipt receipt,
        CancellationToken cancellationToken)
    {
        if (receipt.Status != "applied")
            return receipt;
        // An update takes titles from StepItems and a create from StepTitles. A create normally
        // sends no StepItems, so every step below is new.
        IReadOnlyList<string> titles = request.Action.Type == "work.update"
            ? request.Action.StepItems?.Select(item => item.Title).ToArray() ?? []
            : request.Action.StepTitles ?? [];
        for (int index = 0; index < titles.Count; index++)
        {
            ProjectIntelligenceStepIdentity identity = work.Steps[index];
            string stepOperationId = $"{request.OperationId}:step:{index}";
            ProjectIntelligenceMaintenanceStepItem? requestedStep = request.Action.StepItems?[index];
            // True only when the item names an existing step, which is then advanced one revision
            // from the caller's expected revision.
            bool replay = requestedStep?.StepId is not null;
            ProjectIntelligenceWorkStepRevision? expectedStep = replay
                ? await ReadRevisionAsync<ProjectIntelligenceWorkStepRevision>(
                    actor, projectId, "work_step",
                    identity.StepId, requestedStep!.ExpectedRevision!.Value, cancellationToken).ConfigureAwait(false)
                : null;
            // The expected step revision is not in the table, so the step cannot be rewritten and
            // the operation stays in progress.
            if (replay && expectedStep is null)
                return receipt with
                {
                    Status = "in_progress",
                    Code = "step_revision_unavailable",
                    UndoAvailable = false
                };
            // A new step starts at revision 1, "proposed" and "unverified". An existing step keeps
            // its other fields and only gets a new title and new metadata.
            ProjectIntelligenceWorkStepRevision step = expectedStep is null
                ? new(identity.StepId, 1, null, work.WorkItemId, identity.Scope, titles[index],
                    "proposed", "unverified", [], stepOperationId, request.Source, "step.create")
                : expectedStep with
                {
                    Revision = expectedStep.Revision + 1,
                    PredecessorRevision = expectedStep.Revision,
                    Title = titles[index],
                    OperationId = stepOperationId,
                    Source = request.Source,
                    MaintenanceActionType = "step.update"
                };
            // An expected revision of 0 marks a first write.
            ProjectIntelligenceRevisionTransition transition = new(
                "work_step", step.StepId, step.Scope,
                expectedStep?.Revision ?? 0, step.Revision);
            // The WorkItemId slot carries the step id for step receipts.
            ProjectIntelligenceMaintenanceOperationContext context = new(
                OperationId: stepOperationId,
                Source: request.Source,
                ActionType: step.MaintenanceActionType!,
                WorkItemId: step.StepId,
                ChangedFields: expectedStep is null ? ["title", "executionStatus", "verificationStatus"] : ["title"],
                UndoAvailable: false,
                RecordKind: "work_step");
            ProjectIntelligenceWriteResult written = await store.WriteAsync(
                actor, transition, JsonSerializer.SerializeToElement(step, JsonOptions), "pi-maint:" + stepOperationId,
                cancellationToken, context).ConfigureAwait(false);
            // The store's code is appended, so a conflict reads
            // "step_write_incomplete:revision_conflict".
            if (!written.Ok)
                return receipt with
                {
                    Status = "in_progress",
                    Code = "step_write_incomplete:" + written.Code,
                    UndoAvailable = false
                };
        }
        if (!request.Action.QueueAtTop)
            return receipt;
        ProjectIntelligenceWorkItemRevision? queuedWork = null;
        // Only a create reads back its persisted revision, whose stored launch preferences feed
        // the plan. An update passes null, so no launch settings reach the plan from this path.
        if (request.Action.Type == "work.create")
        {
            queuedWork = await ReadRevisionAsync<ProjectIntelligenceWorkItemRevision>(
                actor, projectId, "work_item", work.WorkItemId, receipt.Revision, cancellationToken)
                .ConfigureAwait(false);
            if (queuedWork is null)
                return receipt with
                {
                    Status = "in_progress",
                    Code = "created_work_unavailable",
                    UndoAvailable = false
                };
        }
        return await QueueAtTopAsync(
            actor, projectId, request, work.WorkItemId, "work_item",
            receipt, queuedWork, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The area must exist at the caller's expected revision and be "active". Scope and AreaId are
    /// read with the null-forgiving operator. Product ids come from the action, otherwise from the
    /// area, otherwise empty. The feature id is "pif_" plus the operation id and is written as
    /// revision 1 from 0. Queueing follows only an applied write with QueueAtTop.
    /// </summary>
    private async Task<ProjectIntelligenceMaintenanceOperationReceipt> CreateFeatureAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        CancellationToken cancellationToken)
    {
        ProjectIntelligenceMaintenanceAction action = request.Action;
        ProjectIntelligenceAreaRevision? area = await ReadCurrentAsync<ProjectIntelligenceAreaRevision>(
            actor, projectId, "area", action.Scope!.AreaId!,
            cancellationToken).ConfigureAwait(false);
        if (area is null || area.Revision != action.AreaRevision || area.Lifecycle != "active")
            return Rejected(request, "feature_area_revision_not_current");
        ProjectIntelligenceScope scope = new(actor.AccountId, projectId, ProductIds: action.Scope.ProductIds ?? area.Scope.ProductIds ?? [], AreaId: area.AreaId);
        IReadOnlyList<ProjectIntelligenceFeatureWorkReference>? links = await ResolveFeatureLinksAsync(
            actor, projectId, action.WorkLinks, cancellationToken).ConfigureAwait(false);
        if (links is null)
            return Rejected(request, "feature_work_link_not_current");
        ProjectIntelligenceFeatureRevision feature = new(
            "pif_" + request.OperationId, 1, null, scope, area.AreaId, area.Revision,
            action.Title!, action.Description, "proposed",
            [], [], [], [], links, null, request.OperationId, request.Source, action.Type,
            action.QueueAtTop);
        ProjectIntelligenceMaintenanceOperationReceipt created = await WriteFeatureAsync(
            actor, request, feature, 0, ["name", "description", "areaId", "workItems"], cancellationToken).ConfigureAwait(false);
        return created.Status == "applied" && action.QueueAtTop
            ? await QueueAtTopAsync(actor, projectId, request, feature.FeatureId, "feature", created, null, cancellationToken).ConfigureAwait(false)
            : created;
    }

    /// <summary>
    /// Reads the feature at exactly the expected revision and writes prior.Revision + 1. Null title
    /// or description keeps the old values, and null work links keep the old links. Only name,
    /// description and work items are compared; if none changed the request is rejected without
    /// writing. No queueing happens on this path.
    /// </summary>
    private async Task<ProjectIntelligenceMaintenanceOperationReceipt> UpdateFeatureAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        CancellationToken cancellationToken)
    {
        ProjectIntelligenceMaintenanceAction action = request.Action;
        ProjectIntelligenceFeatureRevision? prior = await ReadRevisionAsync<ProjectIntelligenceFeatureRevision>(
            actor, projectId, "feature", action.FeatureId!, request.ExpectedRevision, cancellationToken).ConfigureAwait(false);
        if (prior is null)
            return Rejected(request, "feature_not_found");
        IReadOnlyList<ProjectIntelligenceFeatureWorkReference>? links = action.WorkLinks is null
            ? prior.WorkItems
            : await ResolveFeatureLinksAsync(actor, projectId, action.WorkLinks, cancellationToken).ConfigureAwait(false);
        if (links is null)
            return Rejected(request, "feature_work_link_not_current");
        ProjectIntelligenceFeatureRevision updated = prior with
        {
            Revision = prior.Revision + 1,
            PredecessorRevision = prior.Revision,
            Name = action.Title ?? prior.Name,
            Description = action.Description ?? prior.Description,
            WorkItems = links,
            OperationId = request.OperationId,
            Source = request.Source,
            MaintenanceActionType = action.Type,
            MaintenanceQueueAtTop = false
        };
        List<string> changed = [];
        if (updated.Name != prior.Name)
            changed.Add("name");
        if (updated.Description != prior.Description)
            changed.Add("description");
        // Link lists are compared element by element and in order.
        if (!updated.WorkItems.SequenceEqual(prior.WorkItems))
            changed.Add("workItems");
        if (changed.Count == 0)
            return Rejected(request, "no_effect");
        return await WriteFeatureAsync(actor, request, updated, prior.Revision, changed, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A null request gives an empty list. Every link must point at the current revision of a work
    /// item that is not archived and is a task or a bug; releases are refused here, unlike
    /// dependencies. Any failure returns null for the whole list. Each link is recorded as
    /// "implements" with the item's current scope.
    /// </summary>
    private async Task<IReadOnlyList<ProjectIntelligenceFeatureWorkReference>?> ResolveFeatureLinksAsync(
        AuthorizedAccountContext actor,
        string projectId,
        IReadOnlyList<ProjectIntelligenceMaintenanceWorkLink>? requested,
        CancellationToken cancellationToken)
    {
        List<ProjectIntelligenceFeatureWorkReference> links = [];
        foreach (ProjectIntelligenceMaintenanceWorkLink link in requested ?? [])
        {
            ProjectIntelligenceWorkItemRevision? work = await ReadCurrentAsync<ProjectIntelligenceWorkItemRevision>(
                actor, projectId, "work_item", link.WorkItemId,
                cancellationToken).ConfigureAwait(false);
            if (work is null || work.Revision != link.WorkItemRevision || work.Archived ||
                work.Kind is not ("task" or "bug"))
                return null;
            links.Add(new(work.WorkItemId, work.Revision, "implements", work.Scope));
        }
        return links;
    }

    /// <summary>
    /// Reads the current revision through the store and deserializes it as T. Null when the store
    /// has no record.
    /// </summary>
    private async Task<T?> ReadCurrentAsync<T>(
        AuthorizedAccountContext actor,
        string projectId,
        string kind,
        string id,
        CancellationToken cancellationToken) where T : class
    {
        ProjectIntelligenceRecordRevisionView? view = await store.GetAsync(
            actor, projectId, kind, id, cancellationToken).ConfigureAwait(false);
        return view is null ? null : JsonSerializer.Deserialize<T>(view.Payload.GetRawText(), JsonOptions);
    }

    /// <summary>
    /// Reads an exact revision directly from the database. Unlike LoadWorkRevisionAsync it does not
    /// check the payload against the row, and malformed JSON throws.
    /// </summary>
    private async Task<T?> ReadRevisionAsync<T>(
        AuthorizedAccountContext actor,
        string projectId,
        string kind,
        string id,
        long revision,
        CancellationToken cancellationToken) where T : class
    {
        await using CellDbContext context = await db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        CellProjectIntelligenceRecordRevision? entity = await context.ProjectIntelligenceRevisions.AsNoTracking().SingleOrDefaultAsync(item =>
            item.AccountId == actor.AccountId && item.ProjectId == projectId && item.RecordKind == kind &&
            item.RecordId == id && item.Revision == revision, cancellationToken).ConfigureAwait(false);
        return entity is null ? null : JsonSerializer.Deserialize<T>(entity.PayloadJson, JsonOptions);
    }

    /// <summary>
    /// Writes a feature revision as expectedRevision → expectedRevision + 1 under the operation's
    /// idempotency key. Undo is never offered. When the store returns no receipt, the fallback has
    /// no target and maps only "revision_conflict" to "conflict".
    /// </summary>
    private async Task<ProjectIntelligenceMaintenanceOperationReceipt> WriteFeatureAsync(
        AuthorizedAccountContext actor,
        ProjectIntelligenceMaintenanceOperationRequest request,
        ProjectIntelligenceFeatureRevision feature,
        long expectedRevision,
        IReadOnlyList<string> changed,
        CancellationToken cancellationToken)
    {
        ProjectIntelligenceRevisionTransition transition = new(
            "feature", feature.FeatureId, feature.Scope, expectedRevision, expectedRevision + 1);
        ProjectIntelligenceMaintenanceOperationContext context = new(
            request.OperationId, request.Source, request.Action.Type, feature.FeatureId,
            changed, false, null, "feature");
        ProjectIntelligenceWriteResult result = await store.WriteAsync(
            actor, transition, JsonSerializer.SerializeToElement(feature, JsonOptions), "pi-maint:" + request.OperationId,
            cancellationToken, context).ConfigureAwait(false);
        return result.MaintenanceReceipt ?? new(
            request.OperationId, result.Code == "revision_conflict"
                ? "conflict" : "rejected",
            result.Code, result.Revision, result.Replayed, request.Source,
            request.Action.Type, null, changed, false);
    }

    /// <summary>
    /// Puts a work item or feature at the head of the workbench plan's queue and returns the
    /// original receipt on success. An already applied queue receipt for this operation ends it
    /// early. Up to three attempts are made; each re-reads the plan and retries only on
    /// "revision_conflict". Any other failure, or three conflicts, leaves the receipt
    /// "in_progress".
    /// </summary>
    private async Task<ProjectIntelligenceMaintenanceOperationReceipt> QueueAtTopAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceMaintenanceOperationRequest request,
        string recordId,
        string recordKind,
        ProjectIntelligenceMaintenanceOperationReceipt workReceipt,
        ProjectIntelligenceWorkItemRevision? persistedCreatedWork,
        CancellationToken ct)
    {
        if (await HasAppliedQueueReceiptAsync(actor, projectId, request.OperationId, ct).ConfigureAwait(false))
            return workReceipt;
        ProjectIntelligenceWorkbenchReference reference = new(recordKind, recordId);
        HashSet<string> groupedIds = new(StringComparer.Ordinal);
        // A queued feature takes the place of its linked work items that are still open. These are
        // items that are not archived and not running, verifying, achieved, cancelled or
        // superseded, and they are removed from the queue below.
        if (recordKind == "feature")
        {
            ProjectIntelligenceFeatureRevision? feature = await ReadCurrentAsync<ProjectIntelligenceFeatureRevision>(
                actor, projectId, recordKind, recordId, ct).ConfigureAwait(false);
            foreach (ProjectIntelligenceFeatureWorkReference workRef in feature?.WorkItems ?? [])
            {
                ProjectIntelligenceWorkItemRevision? work = await ReadCurrentAsync<ProjectIntelligenceWorkItemRevision>(
                    actor, projectId, "work_item", workRef.WorkItemId, ct).ConfigureAwait(false);
                if (work is not null && !work.Archived && work.ExecutionStatus is
                    not ("running" or "verifying" or
                    "achieved" or "cancelled" or
                    "superseded"))
                    groupedIds.Add(workRef.WorkItemId);
            }
        }
        for (int attempt = 0; attempt < 3; attempt++)
        {
            ProjectIntelligenceWorkbenchPlanRevision? prior = await ReadCurrentAsync<ProjectIntelligenceWorkbenchPlanRevision>(
                actor, projectId, "workbench_plan", "workbench", ct).ConfigureAwait(false);
            ProjectIntelligenceScope scope = new(actor.AccountId, projectId);
            // The new entry goes first, followed by the old queue minus itself and any grouped
            // work items. For example, old queue [A, B, F] with F added and B grouped gives [F,
            // A].
            ProjectIntelligenceWorkbenchReference[] queue = [reference, .. (prior?.Queue ?? []).Where(item => item != reference && (item.RecordKind != "work_item" || !groupedIds.Contains(item.RecordId)))];
            // The plan revision is part of the operation id, so each attempt uses a fresh
            // idempotency key. For example, "op1" against plan revision 7 gives "op1:q:7".
            // HasAppliedQueueReceiptAsync searches by the ":q:" prefix.
            string operationId = request.OperationId + ":q:" + (prior?.Revision ?? 0);
            IReadOnlyList<ProjectIntelligenceWorkbenchItemPlan> items = prior?.Items ?? [];
            if (recordKind == "work_item")
            {
                ProjectIntelligenceMaintenanceLaunchPreferences? launch = persistedCreatedWork?.MaintenanceLaunchPreferences;
                if (launch is not null)
                {
                    // An existing plan entry keeps its strategy, branch, lane and targets; only
                    // the launch settings and fast mode are replaced. With no entry, strategy is
                    // "inherit" and targets come from the work kind.
                    ProjectIntelligenceWorkbenchItemPlan? plan = items.FirstOrDefault(item => item.Item == reference);
                    ProjectIntelligenceWorkbenchLaunchSettings settings = new(
                        launch.Model,
                        launch.IntegrationAccountId,
                        launch.PermissionMode,
                        launch.ReasoningEffort);
                    ProjectIntelligenceWorkbenchItemPlan requested = new(
                        reference,
                        launch.FastMode,
                        plan?.Strategy ?? "inherit",
                        plan?.Branch,
                        plan?.Lane,
                        plan?.Targets ?? ProjectIntelligenceMaintenanceService.DefaultTargetsForWorkKind(persistedCreatedWork!.Kind, prior?.Versions ?? new ProjectIntelligenceWorkbenchVersions("main", "next")),
                        settings);
                    items = items.Where(item => item.Item != reference).Append(requested).ToArray();
                }
            }
            // With no plan yet, one is created at revision 1 with a single strategy and
            // "main"/"next" versions.
            ProjectIntelligenceWorkbenchPlanRevision next = prior is null
                ? new("workbench", 1, null, scope, queue,
                    new ProjectIntelligenceWorkbenchStrategy("single", 1, 1),
                    new ProjectIntelligenceWorkbenchVersions("main", "next"), items, null, 1.5M, null, operationId, request.Source)
                : prior with
                {
                    Revision = prior.Revision + 1,
                    PredecessorRevision = prior.Revision,
                    Queue = queue,
                    Items = items,
                    OperationId = operationId,
                    Source = request.Source
                };
            ProjectIntelligenceRevisionTransition transition = new(
                "workbench_plan", "workbench", scope,
                prior?.Revision ?? 0, next.Revision);
            // "items" is reported only when launch preferences changed the plan's item list.
            IReadOnlyList<string> changedFields = persistedCreatedWork?.MaintenanceLaunchPreferences is null
                ? ["queue"]
                : ["queue", "items"];
            ProjectIntelligenceMaintenanceOperationContext context = new(
                OperationId: operationId,
                Source: request.Source,
                ActionType: "workbench.queue_top",
                WorkItemId: "workbench",
                ChangedFields: changedFields,
                UndoAvailable: false,
                RecordKind: "workbench_plan");
            ProjectIntelligenceWriteResult written = await store.WriteAsync(
                actor, transition, JsonSerializer.SerializeToElement(next, JsonOptions), "pi-maint:" + operationId,
                ct, context).ConfigureAwait(false);
            if (written.Ok)
                return workReceipt;
            if (written.Code != "revision_conflict")
                return workReceipt with { Status = "in_progress", Code = "queue_write_incomplete:" + written.Code, UndoAvailable = false };
        }
        return workReceipt with { Status = "in_progress", Code = "queue_revision_conflict", UndoAvailable = false };
    }

    /// <summary>
    /// Bugs get the plan's bugfix targets, or "main" and "next" when those are unset. Releases get
    /// "main", and every other kind gets "next".
    /// </summary>
    private static IReadOnlyList<string> DefaultTargetsForWorkKind(
        string workKind,
        ProjectIntelligenceWorkbenchVersions versions)
        => workKind switch
        {
            "bug" => versions.BugfixTargets ?? ["main", "next"],
            "release" => ["main"],
            _ => ["next"],
        };

    /// <summary>
    /// Checks up to the 128 most recent receipts whose key starts with
    /// "pi-maint:&lt;operation&gt;:q:". The result is true if any deserializes to an applied
    /// receipt whose operation id carries the same ":q:" prefix. Rows without result JSON are
    /// skipped.
    /// </summary>
    private async Task<bool> HasAppliedQueueReceiptAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string operationId,
        CancellationToken ct)
    {
        await using CellDbContext context = await db.CreateDbContextAsync(ct).ConfigureAwait(false);
        string prefix = "pi-maint:" + operationId + ":q:";
        List<CellProjectIntelligenceIdempotencyReceipt> rows = await context.ProjectIntelligenceIdempotencyReceipts.AsNoTracking()
            .Where(item => item.AccountId == actor.AccountId && item.ProjectId == projectId &&
                item.IdempotencyKey.StartsWith(prefix))
            .OrderByDescending(item => item.CreatedAt)
            .Take(128)
            .ToListAsync(ct).ConfigureAwait(false);
        return rows.Any(row => row.ResultJson is not null &&
            JsonSerializer.Deserialize<ProjectIntelligenceWriteResult>(
                    row.ResultJson,
                    JsonOptions)?.MaintenanceReceipt is { Status: "applied" } receipt &&
                receipt.OperationId.StartsWith(operationId + ":q:", StringComparison.Ordinal));
    }
}
