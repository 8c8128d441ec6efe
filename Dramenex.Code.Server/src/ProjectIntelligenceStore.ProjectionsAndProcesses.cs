/*
 * Turns stored Project Intelligence revision rows for one account and project into checked read
 * models. It builds a size-bounded view of a selected work item and its steps, checks scope and
 * dependency-scope rules, and loads current process records or exact revisions. It also collects
 * supporting evidence references, tests work dependency graphs for cycles, and compares payloads
 * by their JSON form. Row queries run without change tracking, and payloads are read with the
 * shared JsonOptions.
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
    /// <summary>
    /// Only the listed feature fields are serialized and then canonicalized, so any other field of
    /// the revision does not change the resulting context string.
    /// </summary>
    private static string FeaturePlanContext(ProjectIntelligenceFeatureRevision feature) =>
        CanonicalJson(JsonSerializer.SerializeToElement(new
        {
            feature.Scope,
            feature.AreaId,
            feature.AreaRevision,
            feature.Name,
            feature.Description,
            feature.Lifecycle,
            feature.Availability,
            feature.Implementations,
            feature.Tests,
            feature.Initiatives,
            feature.WorkItems
        }, JsonOptions));

    /// <summary>
    /// A payload that deserializes to null, such as the JSON literal null, raises
    /// InvalidDataException, while malformed JSON raises the serializer's JsonException.
    /// </summary>
    private static T Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, JsonOptions)
        ?? throw new InvalidDataException("Stored Project Intelligence payload is empty.");

    /// <summary>
    /// Returns null without touching the flags when row, work or scope is missing. Dropped steps or
    /// criteria set truncated. Because unavailable is only assigned through ??=, the first failure
    /// reason recorded by the caller is kept.
    /// </summary>
    private static ProjectIntelligenceCurrentSelectedWorkItemContext? BuildSelectedWorkItemProjection(
        CellProjectIntelligenceRecordRevision? row,
        ProjectIntelligenceWorkItemRevision? work,
        ProjectIntelligenceScope? scope,
        IReadOnlyList<CellProjectIntelligenceRecordRevision> stepRows,
        string accountId,
        string projectId,
        string? workspaceId,
        ref bool truncated,
        ref string? unavailable)
    {
        if (row is null || work is null || scope is null) return null;
        try
        {
            var steps = new List<ProjectIntelligenceCurrentWorkStepContext>();
            // Grouping by RecordId lets duplicate rows for one step id be detected later instead
            // of failing in ToDictionary.
            var stepsById = stepRows
                .GroupBy(step => step.RecordId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
            var expectedSteps = work.Steps ?? Array.Empty<ProjectIntelligenceStepIdentity>();
            // At most 128 expected steps are considered, and any beyond that mark the projection
            // as truncated.
            if (expectedSteps.Count > 128) truncated = true;
            foreach (var expected in expectedSteps.Take(128))
            {
                // A step with no row, or with more than one row, is skipped and flagged rather
                // than failing the whole projection.
                if (!stepsById.TryGetValue(expected.StepId, out var matchingSteps) || matchingSteps.Length != 1)
                {
                    truncated = true;
                    continue;
                }
                var step = matchingSteps[0];
                var content = JsonSerializer.Deserialize<ProjectIntelligenceWorkStepRevision>(step.PayloadJson, JsonOptions);
                var stepScope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(step.ScopeJson, JsonOptions);
                // A step is kept only if its row is current, of kind work_step and in this account
                // and project. Its payload must match the row's revision and stored scope and name
                // this work item, and both the declared and stored step scopes must fit the work
                // item's scope.
                if (content is null || stepScope is null || step.AccountId != accountId
                    || step.ProjectId != projectId || step.RecordKind != "work_step" || !step.IsCurrent
                    || content.StepId != expected.StepId || content.Revision != step.Revision
                    || content.WorkItemId != work.WorkItemId || content.Scope != stepScope
                    || !ProjectIntelligenceValidation.StepScopeMatchesWorkItem(scope, expected.Scope)
                    || !ProjectIntelligenceValidation.StepScopeMatchesWorkItem(scope, stepScope)
                    || stepScope.AccountId != accountId || stepScope.ProjectId != projectId
                    || !ProjectIntelligenceValidation.Validate(content).IsValid)
                {
                    truncated = true;
                    continue;
                }
                steps.Add(new(content.StepId, content.Revision, content.Title, content.ExecutionStatus, content.VerificationStatus));
            }
            var criteria = (work.AcceptanceCriteria ?? Array.Empty<ProjectIntelligenceAcceptanceCriterion>())
                .Select(criterion => new ProjectIntelligenceCurrentAcceptanceCriterionContext(
                    criterion.CriterionId, criterion.Statement, criterion.VerificationStatus)).ToList();
            // Rebuilding from the live lists lets each trim below change the projection that is
            // measured next.
            ProjectIntelligenceCurrentSelectedWorkItemContext Create() => new(
                work.WorkItemId, row.Revision, scope, work.Title, work.Kind, work.Status, work.Objective, work.Target,
                work.ExecutionStatus, work.VerificationStatus, work.RequiredVerification, work.WorkspaceId,
                steps.ToArray(), criteria.ToArray());
            var projection = Create();
            // The budget is 24576 bytes of UTF-8 JSON. Trimming removes the last step while steps
            // outnumber criteria, otherwise the last criterion; with 5 steps and 2 criteria it
            // drops steps down to 2, then alternates criterion, step, criterion.
            while (JsonSerializer.SerializeToUtf8Bytes(projection, JsonOptions).Length > 24576
                && (steps.Count > 0 || criteria.Count > 0))
            {
                truncated = true;
                // Keep the recovery context proportionally balanced before hard-failing on
                // oversized stored content.
                if (steps.Count > criteria.Count && steps.Count > 0) steps.RemoveAt(steps.Count - 1);
                else if (criteria.Count > 0) criteria.RemoveAt(criteria.Count - 1);
                else steps.RemoveAt(steps.Count - 1);
                projection = Create();
            }
            // Even with no steps or criteria left, the work item's own fields can exceed the
            // budget, and then no projection is returned.
            if (JsonSerializer.SerializeToUtf8Bytes(projection, JsonOptions).Length
                > 24576)
            {
                truncated = true;
                unavailable ??= "selected_work_item_projection_too_large";
                return null;
            }
            return projection;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidDataException
            or NullReferenceException)
        {
            // Bad stored JSON or failed lookups in the payloads yield no projection and a generic
            // invalid reason instead of an exception.
            unavailable ??= "selected_work_item_invalid";
            return null;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and any kind outside this set is unsupported.
    /// </summary>
    private static bool IsSupportedCurrentContextSourceKind(string kind) =>
        kind is "file" or "git" or "session" or "tool_verification" or "user_message" or "human_answer";

    internal static bool SupportsScope(ProjectIntelligenceScope source, ProjectIntelligenceScope requested) =>
        ScopeSupports(source, requested);

    internal static bool SupportsDependencyScope(
        ProjectIntelligenceScope prerequisite,
        ProjectIntelligenceScope dependent,
        string dependentKind)
    {
        // For a release dependent, `with` copies the prerequisite scope with AreaId cleared and
        // ProductIds empty, so those two fields are left out of the check and the caller's scope
        // is unchanged.
        var scope = dependentKind == "release"
            ? prerequisite with { AreaId = null, ProductIds = Array.Empty<string>() }
            : prerequisite;
        return ScopeSupports(scope, dependent);
    }

    internal async Task<IReadOnlyList<ProjectIntelligenceRecordRevisionView>> ListProcessRecordsAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string kind,
        CancellationToken ct)
    {
        // Both the permission and the project resource are demanded before any database access.
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        await using var context = await contextFactory.CreateDbContextAsync(ct);
        // Reading one row past the limit reveals overflow without a separate count, and ordering
        // by RecordId keeps the result order stable.
        var heads = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(row => row.AccountId == actor.AccountId && row.ProjectId == projectId
                && row.RecordKind == kind && row.IsCurrent)
            .OrderBy(row => row.RecordId)
            .Take(MaxWorkDependencyGraphNodes + 1)
            .ToListAsync(ct);
        // Over the limit the call fails instead of returning a partial inventory.
        if (heads.Count > MaxWorkDependencyGraphNodes) throw new InvalidOperationException("process_inventory_limit");
        return heads.Select(Map).ToArray();
    }

/// <summary>
/// Runs the same bounded head query as ListProcessRecordsAsync but returns deserialized payloads,
/// so an empty stored payload throws InvalidDataException.
/// </summary>
private static async Task<IReadOnlyList<T>> ProcessHeadsAsync<T>(
    CellDbContext context,
    string accountId,
    string projectId,
    string kind,
    CancellationToken cancellationToken) where T : class
{
    var heads = await context.ProjectIntelligenceRevisions.AsNoTracking()
        .Where(item => item.AccountId == accountId && item.ProjectId == projectId
            && item.RecordKind == kind && item.IsCurrent)
        .OrderBy(item => item.RecordId)
        .Take(MaxWorkDependencyGraphNodes + 1)
        .ToListAsync(cancellationToken);
    if (heads.Count > MaxWorkDependencyGraphNodes) throw new InvalidOperationException("process_inventory_limit");
    return heads.Select(row => Deserialize<T>(row.PayloadJson)).ToArray();
}

private static async Task<T?> ProcessReferenceAsync<T>(
    CellDbContext context,
    string accountId,
    string projectId,
    string kind,
    string id,
    long? revision,
    CancellationToken cancellationToken) where T : class
{
    // With a revision this loads that exact revision whether or not it is current; without one it
    // loads the current head. SingleOrDefaultAsync throws if more than one row matches.
    var row = await context.ProjectIntelligenceRevisions.AsNoTracking().SingleOrDefaultAsync(
        item => item.AccountId == accountId && item.ProjectId == projectId
            && item.RecordKind == kind && item.RecordId == id
            && (revision != null ? item.Revision == revision : item.IsCurrent),
        cancellationToken);
    return row is null ? null : Deserialize<T>(row.PayloadJson);
}

private static void AddSupportingEvidenceReferences(
    IReadOnlyList<ProjectIntelligenceEvidenceLink> links,
    ISet<(string Id, long Revision)> references)
{
    // A null list counts as empty, but a null entry is treated as corrupt data. Only "supports"
    // links are added, and the set absorbs repeated pairs.
    foreach (var link in links ?? Array.Empty<ProjectIntelligenceEvidenceLink>())
    {
        if (link is null) throw new InvalidDataException("A verified record contains an empty evidence link.");
        if (link.Relation == "supports") references.Add((link.EvidenceId, link.EvidenceRevision));
    }
}

    /// <summary>
    /// Uses Kahn's topological sort: items with no remaining dependencies are visited first, and
    /// every visit releases its dependents. For A depending on B and B on A, both counts stay at 1,
    /// nothing is ready, visited is 0 against 2, so the result is false.
    /// </summary>
    private static bool IsAcyclicProgressGraph(IReadOnlyList<ProjectProgressItem> items)
    {
        var remainingDependencies = items.ToDictionary(
            item => item.Id, item => item.DependsOnWorkItemIds.Count, StringComparer.Ordinal);
        var dependents = items.ToDictionary(item => item.Id, _ => new List<string>(), StringComparer.Ordinal);
        foreach (var item in items)
        {
            foreach (var dependencyId in item.DependsOnWorkItemIds)
            {
                // A dependency on an id outside the list makes the graph invalid. Duplicate item
                // ids instead make ToDictionary throw ArgumentException.
                if (!dependents.TryGetValue(dependencyId, out var dependentIds)) return false;
                dependentIds.Add(item.Id);
            }
        }
        var ready = new Queue<string>(remainingDependencies.Where(pair => pair.Value == 0).Select(pair => pair.Key));
        var visited = 0;
        while (ready.TryDequeue(out var id))
        {
            visited++;
            foreach (var dependentId in dependents[id])
            {
                remainingDependencies[dependentId]--;
                if (remainingDependencies[dependentId] == 0) ready.Enqueue(dependentId);
            }
        }
        return visited == items.Count;
    }

/// <summary>
/// A null left value is never equal, even to a null right value. Otherwise both sides are compared
/// by their serialized JSON structure.
/// </summary>
private static bool ProcessPayloadEquals(object? left, object? right) =>
    left is not null && JsonElement.DeepEquals(
        JsonSerializer.SerializeToElement(left, JsonOptions),
        JsonSerializer.SerializeToElement(right, JsonOptions));

private static async Task<ProjectIntelligenceMappingRunRevision?> RequireMappingRunAsync(
    CellDbContext context,
    string accountId,
    string projectId,
    string runId,
    ProjectIntelligenceScope scope,
    ICollection<ProjectIntelligenceValidationIssue> issues,
    CancellationToken cancellationToken)
{
    var run = await ProcessReferenceAsync<ProjectIntelligenceMappingRunRevision>(
        context, accountId, projectId, "mapping_run", runId, null, cancellationToken);
    // A missing run and a run whose scope does not support the record's scope both add the same
    // issue on runId. The caller must check for null.
    if (run is null || !ScopeSupports(run.Scope, scope))
    {
        AddIssue(issues, "mapping_run_scope_mismatch", "runId", "The run must exist in this project and support the record's scope.");
        return null;
    }
    return run;
}

    internal static async Task<bool> ReviewWorkOriginMatchesAsync(
        CellDbContext context, string accountId, string projectId,
        ProjectIntelligenceReviewFindingRevision finding,
        ProjectIntelligenceWorkItemRevision work,
        CancellationToken ct)
    {
        // Revision 1 is loaded so the check uses the work item's original Source, not whatever
        // later revisions hold.
        var task = await ProcessReferenceAsync<ProjectIntelligenceWorkItemRevision>(
            context, accountId, projectId, "work_item", work.WorkItemId, 1, ct);
        // The work kind must follow the finding category: "bug" requires a bug item, and any other
        // category requires a task. The first revision must come from a workflow that names a
        // finding id and a positive finding revision.
        if (work.Kind != (finding.Category == "bug"
            ? "bug" : "task")
            || task?.Source is not { Kind: "workflow", Workflow: { } workflow,
                FindingRevision: > 0 and var findingRevision, FindingId: { } findingId })
        {
            return false;
        }
        var origin = await ProcessReferenceAsync<ProjectIntelligenceReviewFindingRevision>(
            context, accountId, projectId, "review_finding", findingId, findingRevision, ct);
        // A finding can be preserved on a later mapping run when the ordinary local/global
        // convergence contract applies. A planning remediation still must be derived from the
        // immutable run that produced that exact finding and its workflow provenance, not
        // assume that origin.RunId is still the requester's current mapping run.
        var run = await ProcessReferenceAsync<ProjectIntelligenceMappingRunRevision>(
            context, accountId, projectId, "mapping_run", workflow.RunId, null, ct);
        // The exact finding revision must belong to the workflow's run, and the run's current
        // revision must carry the same workflow. Category and fingerprint must match, and scope
        // support must hold in both directions, so neither scope can be wider than the other.
        return origin is not null && origin.RunId == workflow.RunId
            && run?.Workflow == workflow
            && origin.Category == finding.Category && origin.Fingerprint == finding.Fingerprint
            && ScopeSupports(origin.Scope, finding.Scope) && ScopeSupports(finding.Scope, origin.Scope);
    }
}
