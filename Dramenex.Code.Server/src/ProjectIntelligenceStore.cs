/*
 * Builds a paged, newest-first feed of one account's project-intelligence revisions, turning each
 * stored revision row into a readable activity entry. GetActivityAsync checks permissions and
 * arguments, then reads rows with a keyset cursor. It loads each row's predecessor revision and
 * passes each pair to BuildActivityEntry. BuildActivityEntry deserializes the payload by record
 * kind, checks it against the row, picks an activity kind and title, and builds a link. Rows that
 * fail those checks yield null and are left out of the page, while stored data that throws while
 * being read is reported as invalid_persisted_state. BuildLastActivity reuses the same projection
 * for one current revision but turns any failure into an InvalidDataException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

sealed partial class ProjectIntelligenceStore
{
    /// <summary>
    /// Upper bound for the limit argument of GetActivityAsync; any limit outside 1 to this value is
    /// refused with invalid_limit before the database is touched.
    /// </summary>
    const int MaxActivityPageSize = 100;
    const int MaxActivityCursorLength = 512;
    const int MaxCorrectionMessageBytes = 16000;
    const int MaxCorrectionFieldLength = 8000;
    const int MaxCorrectionPayloadBytes = 65536;
    const string CorrectionEvidenceClass = "user_correction";
    const int MaxWorkDependencyGraphNodes = 5000;

    /// <summary>
    /// Factory for short-lived contexts: GetActivityAsync creates one per call and disposes it when
    /// the call returns, so no context is shared between requests.
    /// </summary>
    readonly IDbContextFactory<CellDbContext> contextFactory;

    const int MaxPayloadBytes = 65536;
    const int MaxListLimit = 500;
    const string RevisionEventType = "dramenex.project.intelligence.revision.updated";
    const string Producer = "dramenex.code.server";
    const string BrowserTodoTarget = "browser-sandbox";
    const string BrowserTodoOperationPrefix = "browser_todo_op_";
    const string BrowserTodoItemPrefix = "browser_todo_";
    internal const string SessionCompletionIdempotencyKeyPrefix = "pi_exec_complete_";
    const string MaintenanceIdempotencyPrefix = "pi-maint:";
    const string WorkDisplayCodeIndexPrefix = "pi-code:";
    const int MaxMaintenanceHistoryPageSize = 100;
    const int MaxProductCatalogReferenceRows = 20000;
    const int MaxCurrentContextRows = 20000;
    const int MaxCurrentContextResponseBytes = 262144;
    const int MaxCurrentContextRules = 64;
    const int MaxCurrentContextRuleBytes = 24576;
    const int MaxCurrentContextReferences = 128;
    const int MaxCurrentContextReferenceBytes = 16128;
    const int MaxSelectedWorkItemContextBytes = 24576;
    const int MaxSelectedWorkItemSteps = 128;
    const int MaxProgressRows = 2000;
    const int MaxProgressSnapshotBytes = 524288;
    const int EvidenceLookupBatchSize = 500;

    public async Task<ProjectIntelligenceActivityResult> GetActivityAsync(
        AuthorizedAccountContext actor,
        string projectId,
        int limit = 50,
        string? before = null,
        CancellationToken cancellationToken = default)
    {
        // Both demands run before any argument is checked, so the permission and project-resource
        // checks apply even to calls that are later refused as invalid. After this point, failures
        // come back as status strings in the result rather than as exceptions.
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        if (string.IsNullOrWhiteSpace(actor.AccountId) || string.IsNullOrWhiteSpace(projectId))
            return new("invalid_project_scope");
        if (limit < 1 || limit > MaxActivityPageSize)
            return new("invalid_limit");
        // The cursor names the last entry of the previous page by time and row id, so the next
        // page holds only strictly older rows.
        if (!TryDecodeCursor(before, out var cursor))
            return new("invalid_cursor");

        await using var context =
            await contextFactory.CreateDbContextAsync(cancellationToken)
                .ConfigureAwait(false);
        // A project that does not exist for this account gives project_not_found instead of an
        // empty page.
        if (!await ProjectExistsAsync(context, actor.AccountId, projectId, cancellationToken).ConfigureAwait(false))
            return new("project_not_found");
        // Filtering on both account and project keeps revisions from another account's project
        // with the same project id out of the feed.
        var query = context.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(row => row.AccountId == actor.AccountId
                          && row.ProjectId == projectId);
        // The keyset condition mirrors the sort below: a row comes after the cursor if it is
        // earlier in time, or at the same time with a smaller id. Example: a cursor at time 1000
        // with id r5 admits (999, any id) and (1000, r4) but not (1000, r5) or (1000, r6).
        if (cursor is not null)
            query = query.Where(row => row.CreatedAt < cursor.CreatedAt
                || (row.CreatedAt == cursor.CreatedAt && string.Compare(row.Id, cursor.ActivityId) < 0));
        // One row past the limit shows whether another page exists.
        var selectedRows = await query
            .OrderByDescending(row => row.CreatedAt).ThenByDescending(row => row.Id)
            .Take(limit + 1)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // Example: limit 50 reads up to 51 rows. If 51 come back, more is true, and the extra row
        // is cut from this page so that it is read first on the next call.
        var more = selectedRows.Length > limit;
        var page = selectedRows.Take(limit).ToArray();
        // Predecessors for the whole page are fetched in one step and keyed by record kind, record
        // id and revision. A null result fails the whole call with invalid_persisted_state, and no
        // partial page is returned.
        var predecessors = await LoadPredecessorRowsAsync(context, page, cancellationToken).ConfigureAwait(false);
        if (predecessors is null) return new("invalid_persisted_state");
        ProjectIntelligenceActivityEntry[] entries;
        try
        {
            // Rows without a predecessor revision, or whose predecessor is not in the dictionary,
            // get a null predecessor. BuildActivityEntry returns null for rows it cannot project,
            // and OfType drops those, so a page can hold fewer entries than limit while more is
            // still true.
            entries = page
                .Select(row => BuildActivityEntry(row,
                    row.PredecessorRevision is long predecessorRevision
                        ? predecessors.GetValueOrDefault((row.RecordKind, row.RecordId, predecessorRevision))
                        : null,
                    projectId))
                .OfType<ProjectIntelligenceActivityEntry>()
                .ToArray();
        }
        catch (Exception exception) when (
            exception is InvalidDataException or FormatException
            or JsonException or ArgumentOutOfRangeException
            or ArgumentException or OverflowException)
        {
            return new("invalid_persisted_state");
        }
        // The next cursor comes from the last row read, not the last entry kept, so rows dropped
        // as unprojectable are stepped over rather than read again. No cursor is issued unless the
        // extra row was found.
        var last = page.LastOrDefault();
        return new("accepted", new ProjectIntelligenceActivityPage(projectId, entries,
            more && last is not null ? EncodeCursor(last.CreatedAt, last.Id) : null));
    }

    /// <summary>
    /// Projects one current revision into a ProjectProgressLastActivity, reusing BuildActivityEntry
    /// so its kind, title and link match the activity feed.
    /// </summary>
    internal static ProjectProgressLastActivity
        BuildLastActivity(
            CellProjectIntelligenceRecordRevision row,
            CellProjectIntelligenceRecordRevision? predecessor,
            string projectId)
    {
        // For record kinds that HasActivityPredecessor accepts and that name a predecessor
        // revision, the supplied predecessor must be exactly that revision of the same record,
        // account and project. If the predecessor is absent or differs, the method throws rather
        // than treating the row as a first revision.
        if (HasActivityPredecessor(row.RecordKind)
            && row.PredecessorRevision is long expectedRevision
            && (predecessor is null
                || predecessor.Revision != expectedRevision
                || predecessor.RecordKind != row.RecordKind
                || predecessor.RecordId != row.RecordId
                || predecessor.AccountId != row.AccountId
                || predecessor.ProjectId != row.ProjectId))
            throw new InvalidDataException(
                "The current PI revision predecessor is missing or mismatched.");
        // GetActivityAsync skips rows that cannot be projected, but here a null is an error
        // because the caller asked about one specific revision.
        var entry = BuildActivityEntry(row, predecessor, projectId)
            ?? throw new InvalidDataException(
                "The current PI revision cannot be projected as activity.");
        return new(entry.ActivityId, entry.Kind, entry.ActorId,
            entry.SessionId, entry.OccurredAtUtc, entry.Revision, entry.Href);
    }

    /// <summary>
    /// Returns null in four cases: the payload deserializes to null, it disagrees with the row's
    /// record id or revision, it fails validation, or the kind is unknown. Each caller decides
    /// whether null means skip or error. Deserialization itself can throw, and GetActivityAsync
    /// catches that.
    /// </summary>
    static ProjectIntelligenceActivityEntry? BuildActivityEntry(
        CellProjectIntelligenceRecordRevision row,
        CellProjectIntelligenceRecordRevision? predecessor,
        string projectId)
    {
        string recordKind = row.RecordKind;
        // Scope taken from the payload; after the switch it is compared with the scope stored in
        // the row's ScopeJson.
        ProjectIntelligenceScope? rowScope = null;
        string kind;
        string title;
        string? sessionId = null;
        string? workItemId = null;
        switch (recordKind)
        {
            case "work_item":
            {
                var item = JsonSerializer.Deserialize<
                    ProjectIntelligenceWorkItemRevision>(
                    row.PayloadJson, ActivityJsonOptions);
                // The payload's id and revision must equal the row's own columns, so a payload
                // stored under the wrong record or revision is not shown.
                if (item is null || item.WorkItemId != row.RecordId
                    || item.Revision != row.Revision
                    || !ProjectIntelligenceValidation.Validate(item).IsValid)
                    return null;
                rowScope = item.Scope;
                // A given predecessor must deserialize, be the same work item, carry the revision
                // stored on its row, validate, and match its own scope. Any mismatch drops the
                // entry rather than comparing against inconsistent data.
                var previous = predecessor is null ? null
                    : JsonSerializer.Deserialize<
                        ProjectIntelligenceWorkItemRevision>(
                        predecessor.PayloadJson, ActivityJsonOptions);
                if (predecessor is not null && (previous is null
                    || previous.WorkItemId != item.WorkItemId
                    || previous.Revision != predecessor.Revision
                    || !ProjectIntelligenceValidation.Validate(previous).IsValid
                    || !RevisionHasScope(predecessor, previous.Scope)))
                    return null;
                workItemId = item.WorkItemId;
                sessionId = item.OwnerSessionId;
                // Branches are tried in order, so an estimate going from recorded to stale wins
                // over a status change in the same revision. At revision 1 there is no
                // predecessor, so the result is bug_reported for bugs and work_item_created
                // otherwise.
                if (previous?.Estimate?.Status == "recorded"
                    && item.Estimate?.Status == "stale")
                {
                    kind = "estimate_stale";
                    title = $"Estimate needs review: {item.Title}";
                }
                else if (row.Revision == 1 && item.Kind == "bug")
                {
                    kind = "bug_reported";
                    title = "Bug reported: " + item.Title;
                }
                else if (row.Revision == 1)
                {
                    kind = "work_item_created";
                    title = $"Added: {item.Title}";
                }
                else if (previous is not null
                    && WorkExecutionStatus(previous)
                        != WorkExecutionStatus(item))
                {
                    kind = "work_status_changed";
                    // Underscores in the status are shown as spaces, so a status such as
                    // in_progress would read in progress.
                    title = $"Status changed: {item.Title} · "
                        + WorkExecutionStatus(item).Replace('_', ' ');
                }
                else
                {
                    // A later revision with no predecessor payload ends here too; the
                    // description-specific title needs a previous payload to compare against.
                    kind = "work_item_updated";
                    title = previous is not null
                        && previous.Description != item.Description
                        ? $"Description updated: {item.Title}"
                        : $"Updated: {item.Title}";
                }
                break;
            }
            case "work_step":
            {
                var step = JsonSerializer.Deserialize<
                    ProjectIntelligenceWorkStepRevision>(
                    row.PayloadJson, ActivityJsonOptions);
                if (step is null || step.StepId != row.RecordId
                    || step.Revision != row.Revision
                    || !ProjectIntelligenceValidation.Validate(step).IsValid)
                    return null;
                rowScope = step.Scope;
                workItemId = step.WorkItemId;
                kind = "work_step_updated";
                // Finishing takes precedence over creation, so a step already achieved at revision
                // 1 is titled as finished. All step changes share the kind work_step_updated; only
                // the title varies.
                title = step.ExecutionStatus == "achieved"
                    ? $"Todo finished: {step.Title}"
                    : row.Revision == 1
                        ? $"Todo added: {step.Title}"
                        : $"Todo updated: {step.Title}";
                break;
            }
            // Rules, decisions, areas, sources, evidence and claims are never compared with a
            // predecessor; revision 1 alone decides between the created and updated wording.
            case "rule":
            {
                var rule = JsonSerializer.Deserialize<
                    ProjectIntelligenceRuleRevision>(
                    row.PayloadJson, ActivityJsonOptions);
                if (rule is null || rule.RuleId != row.RecordId
                    || rule.Revision != row.Revision
                    || !ProjectIntelligenceValidation.Validate(rule).IsValid)
                    return null;
                rowScope = rule.Scope;
                kind = row.Revision == 1 ? "rule_created" : "rule_updated";
                title = $"{(row.Revision == 1 ? "Added" : "Updated")}"
                    + $" rule: {rule.Statement}";
                break;
            }
            case "decision":
            {
                var decision = JsonSerializer.Deserialize<
                    ProjectIntelligenceDecisionRevision>(
                    row.PayloadJson, ActivityJsonOptions);
                if (decision is null || decision.DecisionId != row.RecordId
                    || decision.Revision != row.Revision
                    || !ProjectIntelligenceValidation.Validate(decision).IsValid)
                    return null;
                rowScope = decision.Scope;
                kind = row.Revision == 1
                    ? "decision_recorded"
                    : "decision_updated";
                title = $"{(row.Revision == 1 ? "Recorded" : "Updated")}"
                    + $" decision: {decision.Choice}";
                break;
            }
            case "feature":
            {
                var feature = JsonSerializer.Deserialize<
                    ProjectIntelligenceFeatureRevision>(
                    row.PayloadJson, ActivityJsonOptions);
                // Features are checked with ValidateFeatureCore instead of the general Validate,
                // for both the current and the predecessor payload.
                if (feature is null || feature.FeatureId != row.RecordId
                    || feature.Revision != row.Revision
                    || !ProjectIntelligenceValidation.ValidateFeatureCore(
                        feature).IsValid)
                    return null;
                rowScope = feature.Scope;
                var previous = predecessor is null ? null
                    : JsonSerializer.Deserialize<
                        ProjectIntelligenceFeatureRevision>(
                        predecessor.PayloadJson, ActivityJsonOptions);
                if (predecessor is not null && (previous is null
                    || previous.FeatureId != feature.FeatureId
                    || previous.Revision != predecessor.Revision
                    || !ProjectIntelligenceValidation
                        .ValidateFeatureCore(previous).IsValid
                    || !RevisionHasScope(predecessor, previous.Scope)))
                    return null;
                // A stale estimate ends the case early with break, so the created or updated
                // wording below is not applied.
                if (previous?.Estimate?.Status == "recorded"
                    && feature.Estimate?.Status == "stale")
                {
                    kind = "estimate_stale";
                    title = $"Feature estimate needs review: {feature.Name}";
                    break;
                }
                kind = row.Revision == 1
                    ? "feature_created" : "feature_updated";
                title = $"{(row.Revision == 1 ? "Added" : "Updated")}"
                    + $" feature: {feature.Name}";
                break;
            }
            case "area":
            {
                var area = JsonSerializer.Deserialize<
                    ProjectIntelligenceAreaRevision>(
                    row.PayloadJson, ActivityJsonOptions);
                if (area is null || area.AreaId != row.RecordId
                    || area.Revision != row.Revision
                    || !ProjectIntelligenceValidation.Validate(area).IsValid)
                    return null;
                rowScope = area.Scope;
                kind = row.Revision == 1 ? "area_created" : "area_updated";
                title = $"{(row.Revision == 1 ? "Added" : "Updated")}"
                    + $" area: {area.Name}";
                break;
            }
            case "source":
            {
                var source = JsonSerializer.Deserialize<
                    ProjectIntelligenceSourceRevision>(
                    row.PayloadJson, ActivityJsonOptions);
                if (source is null || source.SourceId != row.RecordId
                    || source.Revision != row.Revision
                    || !ProjectIntelligenceValidation.Validate(source).IsValid)
                    return null;
                rowScope = source.Scope;
                kind = row.Revision == 1
                    ? "source_captured" : "source_updated";
                title = row.Revision == 1
                    ? "Captured source" : "Updated source";
                break;
            }
            case "evidence":
            {
                var evidence = JsonSerializer.Deserialize<
                    ProjectIntelligenceEvidenceRevision>(
                    row.PayloadJson, ActivityJsonOptions);
                // Evidence is checked field by field rather than through a full validator. The
                // scope must validate, and the source id, family id, locator, digest and class
                // must be non-blank. The source revision must be at least 1, and the capture time
                // must be set with a zero UTC offset.
                if (evidence is null || evidence.EvidenceId != row.RecordId
                    || evidence.Revision != row.Revision
                    || evidence.Scope is null
                    || !ProjectIntelligenceValidation.ValidateScope(
                        evidence.Scope).IsValid
                    || string.IsNullOrWhiteSpace(evidence.SourceId)
                    || evidence.SourceRevision < 1
                    || string.IsNullOrWhiteSpace(evidence.SourceFamilyId)
                    || string.IsNullOrWhiteSpace(evidence.Locator)
                    || string.IsNullOrWhiteSpace(evidence.ContentDigest)
                    || string.IsNullOrWhiteSpace(evidence.EvidenceClass)
                    || evidence.CapturedAtUtc == default
                    || evidence.CapturedAtUtc.Offset != TimeSpan.Zero)
                    return null;
                rowScope = evidence.Scope;
                kind = row.Revision == 1
                    ? "evidence_recorded" : "evidence_updated";
                title = row.Revision == 1
                    ? "Recorded evidence" : "Updated evidence";
                break;
            }
            case "claim":
            {
                var claim = JsonSerializer.Deserialize<
                    ProjectIntelligenceClaimRevision>(
                    row.PayloadJson, ActivityJsonOptions);
                // The claim is validated against an empty evidence list, so
                // evidence_revision_missing issues are expected and filtered out; any other issue
                // still rejects the row.
                var claimIssues = claim is null
                    ? Array.Empty<ProjectIntelligenceValidationIssue>()
                    : ProjectIntelligenceValidation.Validate(claim,
                        Array.Empty<ProjectIntelligenceEvidenceRevision>())
                        .Issues.Where(issue =>
                            issue.Code != "evidence_revision_missing")
                        .ToArray();
                if (claim is null || claim.ClaimId != row.RecordId
                    || claim.Revision != row.Revision
                    || claimIssues.Length > 0)
                    return null;
                rowScope = claim.Scope;
                kind = row.Revision == 1
                    ? "claim_recorded" : "claim_updated";
                title = row.Revision == 1
                    ? "Recorded claim" : "Updated claim";
                break;
            }
            case "project_metadata":
            {
                var metadata = JsonSerializer.Deserialize<
                    ProjectIntelligenceProjectMetadata>(row.PayloadJson,
                    ActivityJsonOptions);
                // Project metadata is a single record whose id must be the fixed value project.
                // Its own predecessor revision must also agree with the row's column, and the
                // predecessor payload gets the same check against its own row.
                if (metadata is null
                    || metadata.ProjectMetadataId != row.RecordId
                    || metadata.ProjectMetadataId != "project"
                    || metadata.Revision != row.Revision
                    || metadata.PredecessorRevision
                        != row.PredecessorRevision
                    || !ProjectIntelligenceProjectStateValidation
                        .Validate(metadata).IsValid)
                    return null;
                rowScope = metadata.Scope;
                var previous = predecessor is null ? null
                    : JsonSerializer.Deserialize<
                        ProjectIntelligenceProjectMetadata>(
                        predecessor.PayloadJson, ActivityJsonOptions);
                if (predecessor is not null && (previous is null
                    || previous.ProjectMetadataId
                        != metadata.ProjectMetadataId
                    || previous.Revision != predecessor.Revision
                    || previous.PredecessorRevision
                        != predecessor.PredecessorRevision
                    || !ProjectIntelligenceProjectStateValidation
                        .Validate(previous).IsValid
                    || !RevisionHasScope(predecessor, previous.Scope)))
                    return null;
                // With no predecessor the kind is created; an ordinal change of phase gives
                // project_phase_changed; anything else is an update. Example: phase a changing to
                // b with reason r gives the title Project phase changed to b · r, and a blank
                // reason drops the suffix.
                kind = previous is null ? "project_metadata_created"
                    : !string.Equals(previous.Phase, metadata.Phase,
                        StringComparison.Ordinal)
                        ? "project_phase_changed"
                        : "project_metadata_updated";
                title = previous is null
                    ? $"Project details recorded · phase {metadata.Phase}"
                    : kind == "project_phase_changed"
                        ? $"Project phase changed to {metadata.Phase}" +
                          (string.IsNullOrWhiteSpace(metadata.PhaseChangeReason)
                            ? string.Empty
                            : " · " + metadata.PhaseChangeReason)
                        : "Project details updated";
                break;
            }
            case "release":
            {
                var release = JsonSerializer.Deserialize<
                    ProjectIntelligenceRelease>(row.PayloadJson,
                    ActivityJsonOptions);
                if (release is null
                    || release.ReleaseId != row.RecordId
                    || release.Revision != row.Revision
                    || release.PredecessorRevision
                        != row.PredecessorRevision
                    || !ProjectIntelligenceProjectStateValidation
                        .Validate(release).IsValid)
                    return null;
                rowScope = release.Scope;
                var previous = predecessor is null ? null
                    : JsonSerializer.Deserialize<
                        ProjectIntelligenceRelease>(
                        predecessor.PayloadJson, ActivityJsonOptions);
                if (predecessor is not null && (previous is null
                    || previous.ReleaseId != release.ReleaseId
                    || previous.Revision != predecessor.Revision
                    || previous.PredecessorRevision
                        != predecessor.PredecessorRevision
                    || !ProjectIntelligenceProjectStateValidation
                        .Validate(previous).IsValid
                    || !RevisionHasScope(predecessor, previous.Scope)))
                    return null;
                // A release first seen as planned is reported as planned, and a first revision
                // with any other status is reported as created with that status. A later revision
                // counts as a status change only when the status string differs ordinally.
                kind = previous is null && release.Status == "planned"
                    ? "release_planned"
                    : previous is null ? "release_created"
                    : !string.Equals(previous.Status, release.Status,
                        StringComparison.Ordinal)
                    ? "release_status_changed" : "release_updated";
                title = previous is null && release.Status == "planned"
                    ? $"Planned release {release.Version}"
                    : previous is null
                    ? $"Release {release.Version} added · {release.Status}"
                    : kind == "release_status_changed"
                    ? $"Release {release.Version} moved to {release.Status}"
                    : $"Updated release {release.Version}";
                break;
            }
            case "release_relation":
            {
                var relation = JsonSerializer.Deserialize<
                    ProjectIntelligenceReleaseRelation>(row.PayloadJson,
                    ActivityJsonOptions);
                if (relation is null
                    || relation.RelationId != row.RecordId
                    || relation.Revision != row.Revision
                    || relation.PredecessorRevision
                        != row.PredecessorRevision
                    || !ProjectIntelligenceProjectStateValidation
                        .Validate(relation).IsValid)
                    return null;
                rowScope = relation.Scope;
                var previous = predecessor is null ? null
                    : JsonSerializer.Deserialize<
                        ProjectIntelligenceReleaseRelation>(
                        predecessor.PayloadJson, ActivityJsonOptions);
                if (predecessor is not null && (previous is null
                    || previous.RelationId != relation.RelationId
                    || previous.Revision != predecessor.Revision
                    || previous.PredecessorRevision
                        != predecessor.PredecessorRevision
                    || !ProjectIntelligenceProjectStateValidation
                        .Validate(previous).IsValid
                    || !RevisionHasScope(predecessor, previous.Scope)))
                    return null;
                workItemId = relation.WorkItemId;
                kind = previous is null ? "release_relation_added"
                    : "release_relation_updated";
                // The relation name is shown with underscores as spaces, followed by the work item
                // id and the release id.
                title = previous is null
                    ? $"{relation.Relation.Replace('_', ' ')} · " +
                      $"{relation.WorkItemId} · release " +
                      $"{relation.ReleaseId}"
                    : $"Updated release link · {relation.WorkItemId} · " +
                      $"release {relation.ReleaseId}";
                break;
            }
            case "workbench_spend":
            {
                var spend = JsonSerializer.Deserialize<
                    ProjectIntelligenceWorkbenchSpendRevision>(
                    row.PayloadJson, ActivityJsonOptions);
                if (spend is null
                    || spend.SpendId != row.RecordId
                    || spend.Revision != row.Revision
                    || !ProjectIntelligenceWorkbenchValidation.Validate(spend)
                        .IsValid)
                    return null;
                rowScope = spend.Scope;
                workItemId = spend.WorkItemId;
                // Voided takes precedence, so voiding in a later revision is reported as
                // spend_voided rather than spend_updated.
                kind = spend.Voided ? "spend_voided"
                    : row.Revision == 1 ? "spend_recorded"
                    : "spend_updated";
                title = $"{(spend.Voided ? "Voided" : row.Revision == 1 ? "Recorded" : "Updated")} spending: {spend.Description}";
                break;
            }
            case "workbench_plan":
            {
                var plan = JsonSerializer.Deserialize<
                    ProjectIntelligenceWorkbenchPlanRevision>(
                    row.PayloadJson, ActivityJsonOptions);
                if (plan is null
                    || plan.WorkbenchId != row.RecordId
                    || plan.Revision != row.Revision
                    || !ProjectIntelligenceWorkbenchValidation.Validate(plan)
                        .IsValid)
                    return null;
                rowScope = plan.Scope;
                // These titles stand only when there is no predecessor; otherwise a more specific
                // title replaces them below.
                kind = row.Revision == 1 ? "workbench_planned"
                    : "workbench_updated";
                title = row.Revision == 1
                    ? "Recorded the original release plan"
                    : "Updated release scope or strategy";
                if (predecessor is not null)
                {
                    // Only deserialization and scope are checked for the previous plan; its id and
                    // revision are not compared with the predecessor row as they are for work
                    // items and features.
                    var previous = JsonSerializer.Deserialize<
                        ProjectIntelligenceWorkbenchPlanRevision>(
                        predecessor.PayloadJson, ActivityJsonOptions);
                    if (previous is null || !RevisionHasScope(predecessor, previous.Scope))
                        return null;
                    // Except works as a set difference, so duplicates count once and order is
                    // ignored. Example: previous queue [a, b, c] and new [b, c, d] give 1 added
                    // and 1 removed. [c, a, b] against [a, b, c] gives 0 and 0, and SequenceEqual
                    // then reports a reorder.
                    var added = plan.Queue.Except(previous.Queue).Count();
                    var removed = previous.Queue.Except(plan.Queue).Count();
                    // Checks run in order, so a change in queue membership hides any strategy or
                    // deadline change made in the same revision.
                    title = added > 0 || removed > 0
                        ? $"Changed next release scope · {added} added · {removed} removed"
                        : !plan.Queue.SequenceEqual(previous.Queue)
                        ? "Reordered the work queue"
                        : plan.Strategy != previous.Strategy
                        ? "Updated project execution limits or strategy"
                        : plan.Deadline != previous.Deadline
                        ? "Updated the release deadline"
                        : "Updated work or branch settings";
                }
                break;
            }
            // Record kinds not listed above yield no entry.
            default:
                return null;
        }
        // The row's scope column must belong to the row's account and the requested project, and
        // must equal the payload scope, so a payload cannot claim a different scope than its row.
        var scope = JsonSerializer.Deserialize<
            ProjectIntelligenceScope>(row.ScopeJson, ActivityJsonOptions);
        // CreatedAt holds Unix milliseconds, as the conversion in the return shows; negative
        // times, revisions below 1, and blank row id, record id or creator all reject the row.
        if (scope is null || scope.AccountId != row.AccountId
            || scope.ProjectId != projectId
            || rowScope is not null && rowScope != scope
            || row.ProjectId != projectId
            || string.IsNullOrWhiteSpace(row.Id)
            || string.IsNullOrWhiteSpace(row.RecordId)
            || string.IsNullOrWhiteSpace(row.CreatedBy) || row.Revision < 1
            || row.CreatedAt < 0)
            return null;
        // Titles embed user text such as work item titles, rule statements or spend descriptions,
        // so LimitTitle is applied with 240 before the title leaves the store.
        title = LimitTitle(title, 240);
        // Project metadata, releases and release relations all link to the releases page. Every
        // other kind links to its own record, with each path segment escaped so that ids
        // containing slashes or spaces stay one segment.
        var href = recordKind == "project_metadata" ||
                   recordKind == "release" ||
                   recordKind == "release_relation"
            ? "/projects/" + Uri.EscapeDataString(projectId) + "/intelligence/releases"
            : "/projects/" + Uri.EscapeDataString(projectId)
              + "/intelligence/records/" + Uri.EscapeDataString(recordKind) + "/"
              + Uri.EscapeDataString(row.RecordId);
        // The activity id is the revision row id, the same id the paging cursor is built from.
        return new(row.Id, kind, title, row.CreatedBy, sessionId,
            workItemId, recordKind, row.RecordId, row.Revision,
            DateTimeOffset.FromUnixTimeMilliseconds(row.CreatedAt), href);
    }
}
