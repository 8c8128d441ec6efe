/*
 * Builds a read-only progress snapshot of one project's work items, steps and features for the
 * calling account. All reads happen on one database context inside a serializable transaction.
 * Current revision rows are checked against their own identity and scope, and their evidence,
 * parent links and dependency links are validated. Statuses are derived from that validated data.
 * Any inconsistency, size overrun or parse failure ends with a status string and a null snapshot
 * rather than an exception. The transaction is committed only when the "accepted" result is
 * returned.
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
    // Compute the exact USER-visible snapshot under a serializable transaction.
    public async ValueTask<ProjectProgressResult> GetProgressAsync(
        AuthorizedAccountContext actor, string projectId, CancellationToken cancellationToken)
    {
        // A null actor throws here, before any permission check; every later failure is reported
        // through the result status instead.
        ArgumentNullException.ThrowIfNull(actor);
        // Both the permission demand and the project-resource demand run before the blank-id check
        // below, so the id checked there has already passed authorization.
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        // A blank account or project id is rejected without opening a database context.
        if (string.IsNullOrWhiteSpace(actor.AccountId) || string.IsNullOrWhiteSpace(projectId))
            return new("invalid_project_scope", null);
        // The context is owned by this call and disposed on every exit path, including the early
        // returns.
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Hold the isolation transaction and exact key snapshot in one connection scope.
        await using var transaction = await context.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        // The existence check runs inside the serializable transaction, so it sees the same data
        // as the rows read afterwards.
        if (!await ProjectExistsAsync(context, actor.AccountId, projectId, cancellationToken).ConfigureAwait(false))
            return new("project_not_found", null);
        var watermark = await context.DomainEventWatermarks.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == actor.AccountId, cancellationToken).ConfigureAwait(false);
        // The reported cursor is one less than the stored next cursor, floored at zero. A stored
        // value of 42 yields 41. A missing watermark row uses 1 and yields 0, and a stored 0 also
        // yields 0.
        var cursor = Math.Max(0, (watermark?.NextCursor ?? 1) - 1);
        // Sorting by record kind puts every work_item row before every work_step row ("i" precedes
        // "s"). The step branch in the second pass depends on this, because it looks up parents
        // that must already be in workRevisions.
        var revisions = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(row => row.AccountId == actor.AccountId && row.ProjectId == projectId && row.IsCurrent &&
                          (row.RecordKind == "work_item" || row.RecordKind == "work_step"))
            .OrderBy(row => row.RecordKind).ThenBy(row => row.RecordId).Take(MaxProgressRows + 1)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Fetching one row past the limit detects overflow without a separate count query.
        if (revisions.Count > MaxProgressRows) return new("snapshot_too_large", null);
        // Predecessor rows are used only to build each item's last-activity value; a null result
        // means they could not be resolved.
        var predecessors = await LoadPredecessorRowsAsync(context, revisions, cancellationToken).ConfigureAwait(false);
        if (predecessors is null) return new("invalid_persisted_state", null);
        try
        {
            // This first pass only gathers evidence references from criteria and steps marked
            // verified. Their evidence classes can then be loaded in one call before any status is
            // derived.
            var supportIds = new HashSet<(string, long)>();
            foreach (var row in revisions)
                if (row.RecordKind == "work_item")
                {
                    var revision = JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson, JsonOptions);
                    if (revision is null) return new("invalid_persisted_state", null);
                    foreach (var criterion in revision.AcceptanceCriteria ?? [])
                        if (criterion.VerificationStatus == "verified")
                            AddSupportingEvidenceReferences(criterion.Evidence, supportIds);
                }
                else if (row.RecordKind == "work_step")
                {
                    var revision = JsonSerializer.Deserialize<ProjectIntelligenceWorkStepRevision>(row.PayloadJson, JsonOptions);
                    if (revision is null) return new("invalid_persisted_state", null);
                    if (revision.VerificationStatus == "verified")
                        AddSupportingEvidenceReferences(revision.Evidence, supportIds);
                }
            // Only referenced evidence is loaded; a null result is treated as corrupt stored
            // state.
            var evidenceClasses = await LoadEvidenceClassesAsync(
                context, actor.AccountId, projectId, supportIds, cancellationToken).ConfigureAwait(false);
            if (evidenceClasses is null) return new("invalid_persisted_state", null);
            var items = new List<ProjectProgressItem>(); var steps = new List<ProjectProgressStep>();
            var scopes = new Dictionary<string, ProjectIntelligenceScope>(StringComparer.Ordinal);
            var workRevisions = new Dictionary<string, ProjectIntelligenceWorkItemRevision>(StringComparer.Ordinal);
            var currentStepIdsByWorkItem = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // Tracks the newest CreatedAt across work rows and, later, feature rows. It stays null
            // only when neither query returned a row.
            long? maxUpdated = null;
            foreach (var row in revisions)
            {
                var rowScope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(row.ScopeJson, JsonOptions);
                // A null scope also fails here, because its null account id cannot equal the
                // non-blank actor account id.
                if (rowScope?.AccountId != actor.AccountId || rowScope.ProjectId != projectId)
                    return new("invalid_persisted_state", null);
                maxUpdated = maxUpdated is null ? row.CreatedAt : Math.Max(maxUpdated.Value, row.CreatedAt);
                if (row.RecordKind == "work_item")
                {
                    var revision = JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson, JsonOptions);
                    // The payload must match the row's record id, revision and scope, and it must
                    // pass full validation. A row whose columns and JSON disagree is rejected.
                    if (revision is null || revision.WorkItemId != row.RecordId || revision.Revision != row.Revision ||
                        revision.Scope != rowScope || !ProjectIntelligenceValidation.Validate(revision).IsValid)
                        return new("invalid_persisted_state", null);
                    var criteria = revision.AcceptanceCriteria ?? [];
                    // Scope, revision and step ids are recorded before the status check, so steps
                    // and children can still resolve a parent whose execution status is
                    // unsupported.
                    scopes[revision.WorkItemId] = revision.Scope;
                    workRevisions[revision.WorkItemId] = revision;
                    currentStepIdsByWorkItem[revision.WorkItemId] = (revision.Steps ?? [])
                        .Select(step => step.StepId).ToHashSet(StringComparer.Ordinal);
                    // Older payloads without ExecutionStatus fall back to Status.
                    var executionStatus = revision.ExecutionStatus ?? revision.Status;
                    if (ProjectIntelligenceValidation.IsSupportedExecutionStatus(executionStatus))
                    {
                        // A criterion counts only if it is marked verified and its evidence passes
                        // HasValidVerifiedSupport against the loaded classes.
                        var verifiedCount = criteria.Count(item => item.VerificationStatus == "verified" &&
                                                                   HasValidVerifiedSupport(item.Evidence, evidenceClasses));
                        // A milestone is "verified" only when it has at least one criterion and
                        // all of them count as verified. Three criteria with two verified, or zero
                        // criteria, give "unverified". For other kinds a stored "verified" is
                        // reported as "unverified", any other stored value passes through, and
                        // null becomes "unverified".
                        var verificationOutcome = revision.Kind == "milestone"
                            ? (criteria.Count > 0 && verifiedCount == criteria.Count ? "verified" : "unverified")
                            : (revision.VerificationStatus == "verified" ? "unverified" : revision.VerificationStatus ?? "unverified");
                        // Dependent and blocking lists start empty and dependencies-satisfied
                        // starts true. The with-expression further down replaces all three once
                        // every dependency has been checked.
                        items.Add(new(
                            revision.WorkItemId, revision.Revision, revision.Title, revision.Kind,
                            revision.PrimaryParent?.Id, revision.DisplayOrder, executionStatus,
                            verificationOutcome, verifiedCount, criteria.Count, revision.OwnerId,
                            revision.Blocker, revision.DecisionNeeded,
                            revision.ArtifactLinks ?? [],
                            DateTimeOffset.FromUnixTimeMilliseconds(row.CreatedAt), revision.Estimate,
                            [.. (revision.DependsOn ?? []).Select(dependency => dependency.WorkItemId)], [], [], true, 0, (revision.Steps ?? []).Count, null,
                            BuildLastActivity(row, row.PredecessorRevision is long predecessorRevision
                                ? predecessors.GetValueOrDefault((row.RecordKind, row.RecordId, predecessorRevision))
                                : null, projectId),
                            revision.Archived, revision.DisplayCode, revision.Priority,
                            revision.Tags ?? [], revision.Scope.ProductIds ?? [], revision.Scope.AreaId));
                    }
                }
                else
                {
                    var step = JsonSerializer.Deserialize<ProjectIntelligenceWorkStepRevision>(row.PayloadJson, JsonOptions);
                    if (step is null || step.StepId != row.RecordId || step.Revision != row.Revision ||
                        step.Scope != rowScope || !ProjectIntelligenceValidation.Validate(step).IsValid)
                        return new("invalid_persisted_state", null);
                    // A step is accepted only if its work item is current and lists this step id
                    // with a matching scope. The step's own scope must also match the work item's
                    // scope.
                    if (!workRevisions.TryGetValue(step.WorkItemId, out var parentWork) ||
                        !currentStepIdsByWorkItem.TryGetValue(step.WorkItemId, out var currentStepIds) ||
                        !currentStepIds.Contains(step.StepId) ||
                        !ProjectIntelligenceValidation.StepScopeMatchesWorkItem(parentWork.Scope, step.Scope) ||
                        !(parentWork.Steps ?? []).Any(identity => identity.StepId == step.StepId &&
                            identity.WorkItemId == step.WorkItemId &&
                            ProjectIntelligenceValidation.StepScopeMatchesWorkItem(parentWork.Scope, identity.Scope)))
                        return new("invalid_persisted_state", null);
                    // A step stored as verified is shown as "unverified" when its evidence does
                    // not pass HasValidVerifiedSupport; other statuses are kept as stored.
                    var effectiveVerification = step.VerificationStatus == "verified" &&
                                                !HasValidVerifiedSupport(step.Evidence, evidenceClasses)
                        ? "unverified" : step.VerificationStatus;
                    steps.Add(new ProjectProgressStep(step.StepId, step.WorkItemId, step.Revision,
                        parentWork.Scope, step.Title, step.ExecutionStatus, effectiveVerification));
                }
            }
            // Checks again that each collected step is listed by its work item with a matching
            // scope. A work item with null Steps compares null to true and fails.
            if (steps.Any(step => !workRevisions.ContainsKey(step.WorkItemId) ||
                                  workRevisions[step.WorkItemId].Steps?.Any(identity =>
                                      identity.StepId == step.StepId &&
                                      ProjectIntelligenceValidation.StepScopeMatchesWorkItem(
                                          workRevisions[step.WorkItemId].Scope, identity.Scope))
                                  != true))
                return new("invalid_persisted_state", null);
            var supportedWorkItemIds = items.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
            // Steps of work items skipped for an unsupported execution status are dropped from the
            // output.
            var progressSteps = steps.Where(step => supportedWorkItemIds.Contains(step.WorkItemId)).ToArray();
            // Building this dictionary from a list with a repeated id throws ArgumentException,
            // which the catch below turns into "invalid_persisted_state".
            var byId = items.ToDictionary(item => item.Id, StringComparer.Ordinal);
            var dependentsById = items.ToDictionary(item => item.Id, _ => new List<string>(), StringComparer.Ordinal);
            var blockingById = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            var childCounts = items.ToDictionary(item => item.Id, _ => 0, StringComparer.Ordinal);
            foreach (var item in items)
            {
                // workRevisions holds every item in the list, so this indexer cannot miss.
                var parent = workRevisions[item.Id].PrimaryParent;
                if (parent is null) continue;
                // byId holds only supported items, so a parent skipped for its status also fails
                // this check. The parent's stored kind must equal the kind named in the link, and
                // the parent scope must support the child scope.
                if (!ProjectIntelligenceValidation.IsAllowedWorkParent(workRevisions[item.Id].Kind, parent.Kind) ||
                    !byId.ContainsKey(parent.Id) || workRevisions[parent.Id].Kind != parent.Kind ||
                    !ScopeSupports(scopes[parent.Id], scopes[item.Id]))
                    return new("invalid_persisted_state", null);
                // childCounts records how many children each item has and is passed to the
                // hierarchy cycle check.
                childCounts[parent.Id]++;
            }
            if (!IsAcyclicWorkHierarchy(items, workRevisions, childCounts))
                return new("invalid_persisted_state", null);
            foreach (var item in items)
            {
                var blockers = new List<string>();
                foreach (var dependency in item.DependsOnWorkItemIds)
                {
                    // A dependency on a missing or status-skipped work item invalidates the whole
                    // snapshot rather than being ignored.
                    if (!byId.TryGetValue(dependency, out var dependencyItem) || !scopes.TryGetValue(dependency, out var dependencyScope))
                        return new("invalid_persisted_state", null);
                    var workItem = workRevisions.GetValueOrDefault(item.Id);
                    var rawDependency = (workItem?.DependsOn ?? [])
                        .FirstOrDefault(value => value.WorkItemId == dependency);
                    // The scope stored on the dependency link must equal the target's current
                    // scope, and the target scope must be allowed for this item's kind.
                    if (workItem is null || rawDependency is null || rawDependency.Scope != dependencyScope ||
                        !SupportsDependencyScope(dependencyScope, scopes[item.Id], workItem.Kind))
                        return new("invalid_persisted_state", null);
                    dependentsById[dependency].Add(item.Id);
                    // A dependency blocks unless it is unarchived and "achieved"; any other
                    // status, including "cancelled", counts as blocking.
                    if (dependencyItem.Archived || dependencyItem.ExecutionStatus != "achieved")
                        blockers.Add(dependency);
                }
                blockingById[item.Id] = blockers;
            }
            // Cycles through dependency links are rejected separately from cycles in the parent
            // hierarchy.
            if (!IsAcyclicProgressGraph(items))
                return new("invalid_persisted_state", null);
            // A repeated (work item, step) pair throws ArgumentException here, which the catch
            // maps to "invalid_persisted_state".
            var progressByStepId = progressSteps.ToDictionary(step => (step.WorkItemId, step.StepId));
            items = [.. items.Select(item => item with
            {
                DependentWorkItemIds = dependentsById[item.Id],
                BlockingWorkItemIds = blockingById[item.Id],
                DependenciesSatisfied = blockingById[item.Id].Count == 0,
            })];
            // Features are read in the same transaction, so they reflect the same state as the
            // work rows.
            var rawFeatures = await context.ProjectIntelligenceRevisions.AsNoTracking()
                .Where(row => row.AccountId == actor.AccountId && row.ProjectId == projectId && row.IsCurrent &&
                              row.RecordKind == "feature")
                .OrderBy(row => row.RecordId).Take(MaxProgressRows + 1).ToListAsync(cancellationToken).ConfigureAwait(false);
            // The row limit applies to work rows and features together. A feature count within the
            // limit still fails if adding it to the work row count goes over.
            if (rawFeatures.Count > MaxProgressRows || revisions.Count + rawFeatures.Count > MaxProgressRows)
                return new("snapshot_too_large", null);
            var features = new List<ProjectProgressFeature>(rawFeatures.Count);
            foreach (var row in rawFeatures)
            {
                var rowScope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(row.ScopeJson, JsonOptions);
                var feature = JsonSerializer.Deserialize<ProjectIntelligenceFeatureRevision>(row.PayloadJson, JsonOptions);
                if (rowScope?.AccountId != actor.AccountId || rowScope.ProjectId != projectId || feature is null ||
                    feature.FeatureId != row.RecordId || feature.Revision != row.Revision || feature.Scope != rowScope)
                    return new("invalid_persisted_state", null);
                var validationIssues = new List<ProjectIntelligenceValidationIssue>();
                // The helper appends issues to the list; any issue at all rejects the snapshot.
                await ValidateFeatureReferencesAsync(context, actor.AccountId, projectId, feature, validationIssues, cancellationToken).ConfigureAwait(false);
                if (validationIssues.Count != 0) return new("invalid_persisted_state", null);
                maxUpdated = maxUpdated is null ? row.CreatedAt : Math.Max(maxUpdated.Value, row.CreatedAt);
                features.Add(new(feature.FeatureId, feature.Revision, feature.Name,
                    feature.Lifecycle, feature.Estimate, feature.WorkItems ?? []));
            }
            // Active work excludes archived items, goals, milestones and terminal statuses. Items
            // with a null parent id sort first under ordinal comparison, and a null display order
            // sorts last through int.MaxValue.
            var active = items.Where(item => !item.Archived && item.Kind is not "goal" and not "milestone" &&
                    item.ExecutionStatus is not "achieved" and not "cancelled" and not "superseded")
                .OrderBy(item => item.ParentId, StringComparer.Ordinal)
                .ThenBy(item => item.DisplayOrder ?? int.MaxValue).ThenBy(item => item.Id, StringComparer.Ordinal).ToArray();
            // The canonical list uses the same ordering as the active list but keeps every
            // supported item.
            var canonical = items.OrderBy(item => item.ParentId, StringComparer.Ordinal)
                .ThenBy(item => item.DisplayOrder ?? int.MaxValue).ThenBy(item => item.Id, StringComparer.Ordinal).ToArray();
            // Only active items with no blockers, a status other than blocked or paused, and no
            // blocker or decision text qualify. The result is sorted by id alone.
            var next = active.Where(item => item.DependenciesSatisfied &&
                item.ExecutionStatus is not "blocked" and not "paused" &&
                string.IsNullOrWhiteSpace(item.Blocker) && string.IsNullOrWhiteSpace(item.DecisionNeeded))
                .Select(item => item.Id).OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();
            // The last-updated time is null when there were no rows.
            var snapshot = new ProjectProgressSnapshot(actor.AccountId, projectId, cursor, DateTimeOffset.UtcNow,
                maxUpdated is long m ? DateTimeOffset.FromUnixTimeMilliseconds(m) : null, canonical,
                [.. items.Where(item => !item.Archived && item.Kind == "goal")],
                [.. items.Where(item => !item.Archived && item.Kind == "milestone")], active, progressSteps, features, next, false);
            // The size cap is applied to the serialized snapshot bytes, after all row-count checks
            // have passed.
            if (JsonSerializer.SerializeToUtf8Bytes(snapshot, JsonOptions).Length > MaxProgressSnapshotBytes)
                return new("snapshot_too_large", null);
            // Only this path commits. Every early return leaves the transaction uncommitted, so
            // disposal rolls it back.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new("accepted", snapshot);
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or ArgumentException or InvalidDataException or NullReferenceException)
        {
            // JSON parse errors, ArgumentException from duplicate dictionary keys, and null
            // references from malformed payloads are all reported as corrupt stored state.
            return new("invalid_persisted_state", null);
        }
    }

}
