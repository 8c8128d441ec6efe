using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db.Entities;
using Dramenex.CodeAgent;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    /// <summary>
    /// The current context a session works from: the accepted claims the selector admits, their
    /// current evidence and sources, the active rules, and the selected work item with its steps.
    /// The knowledge revision is the project's record revision count, as publication counts it.
    /// </summary>
    public async Task<ProjectIntelligenceCurrentContextResult> GetCurrentContextAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceScope? trustedScope,
        CancellationToken cancellationToken,
        string? selectedWorkItemId = null,
        string? workspaceId = null,
        string? selectedWorkItemUnavailable = null)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.read");
        // Blank ids are refused before an authorization resource is built from them.
        if (string.IsNullOrWhiteSpace(actor.AccountId) || string.IsNullOrWhiteSpace(projectId))
            return new("invalid_project_scope");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        // A trusted scope is still refused unless it matches the actor's account and the requested
        // project.
        var scope = trustedScope ?? new ProjectIntelligenceScope(actor.AccountId, projectId);
        if (scope.AccountId != actor.AccountId || scope.ProjectId != projectId)
            return new("invalid_project_scope");
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        if (!await ProjectExistsAsync(context, actor.AccountId, projectId, cancellationToken).ConfigureAwait(false))
            return new("project_not_found");
        // Every revision is read, not only current ones. Taking one row past the limit detects an
        // oversized project without loading all of it.
        var rows = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(row => row.AccountId == actor.AccountId && row.ProjectId == projectId && row.RecordKind != "publication_manifest")
            .OrderBy(row => row.RecordKind).ThenBy(row => row.RecordId).ThenBy(row => row.Revision)
            .Take(MaxCurrentContextRows + 1)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (rows.Count > MaxCurrentContextRows)
            return new("snapshot_too_large");
        // An empty project reports knowledge revision 1, not 0.
        var knowledgeRevision = Math.Max(1, rows.Count);
        var inventory = ProjectIntelligencePublicationService.BuildInventory(rows, knowledgeRevision, new List<ProjectIntelligenceValidationIssue>());
        // The selector receives every revision of claims, evidence and sources, not only current
        // ones.
        var claims = Payloads<ProjectIntelligenceClaimRevision>(rows, "claim", current: false);
        var evidence = Payloads<ProjectIntelligenceEvidenceRevision>(rows, "evidence", current: false);
        var sources = Payloads<ProjectIntelligenceSourceRevision>(rows, "source", current: false);
        ProjectIntelligenceCurrentClaimContext selected;
        try
        {
            selected = ProjectIntelligenceCurrentClaimContextSelector.Select(scope, knowledgeRevision, claims, evidence, sources, inventory);
        }
        catch (ArgumentException)
        {
            // The selector reports inconsistent input through ArgumentException, which is answered
            // as current_context_invalid.
            return new("current_context_invalid");
        }

        // Two current rows with the same EvidenceId make ToDictionary throw outside the try above.
        var currentEvidence = Payloads<ProjectIntelligenceEvidenceRevision>(rows, "evidence", current: true)
            .ToDictionary(item => item.EvidenceId, StringComparer.Ordinal);
        // Links without a current evidence revision are dropped, and duplicates keep their first
        // position in claim order.
        var linked = selected.Claims.SelectMany(claim => claim.SupportingEvidence)
            .Select(link => currentEvidence.GetValueOrDefault(link.EvidenceId))
            .Where(item => item is not null).Select(item => item!)
            .DistinctBy(item => item.EvidenceId).ToList();
        // The truncation flag in the snapshot compares against the full linked count.
        var evidenceContext = linked.Take(MaxCurrentContextReferences)
            .Select(item => new ProjectIntelligenceCurrentEvidenceContext(item.EvidenceId, item.Revision, item.Scope, item.SourceId,
                item.SourceRevision, item.SourceFamilyId, item.Locator, item.ContentDigest, item.EvidenceClass))
            .ToList();
        var currentSources = Payloads<ProjectIntelligenceSourceRevision>(rows, "source", current: true)
            .ToDictionary(item => item.SourceId, StringComparer.Ordinal);
        // Sources come only from evidence kept after truncation, so dropped evidence contributes
        // no sources.
        var linkedSources = evidenceContext.Select(item => currentSources.GetValueOrDefault(item.SourceId))
            .Where(item => item is not null).Select(item => item!)
            .DistinctBy(item => item.SourceId).ToList();
        var sourceContext = linkedSources.Take(MaxCurrentContextReferences)
            .Select(item => new ProjectIntelligenceCurrentSourceContext(item.SourceId, item.Revision, item.Scope, item.Kind, item.Locator, item.ContentDigest))
            .ToList();
        var rules = Payloads<ProjectIntelligenceRuleRevision>(rows, "rule", current: true)
            .Where(rule => rule.Lifecycle == "active").ToList();
        var ruleContext = rules.Take(MaxCurrentContextRules)
            .Select(rule => new ProjectIntelligenceCurrentRuleContext(rule.RuleId, rule.Revision, rule.Scope, rule.Statement, rule.Authority, rule.DecisionId, rule.Evidence))
            .ToList();

        ProjectIntelligenceCurrentSelectedWorkItemContext? selectedWork = null;
        var selectedTruncated = false;
        // A reason passed in from upstream takes precedence, and the lookup is skipped.
        if (selectedWorkItemUnavailable is null && !string.IsNullOrWhiteSpace(selectedWorkItemId))
        {
            var work = Payloads<ProjectIntelligenceWorkItemRevision>(rows, "work_item", current: true)
                .SingleOrDefault(item => item.WorkItemId == selectedWorkItemId);
            // A workspace mismatch counts only when both sides are set. A null on either side
            // matches.
            if (work is null || (workspaceId is not null && work.WorkspaceId is not null && work.WorkspaceId != workspaceId))
            {
                selectedWorkItemUnavailable = "selected_work_item_not_found";
            }
            else
            {
                var steps = Payloads<ProjectIntelligenceWorkStepRevision>(rows, "work_step", current: true)
                    .Where(step => step.WorkItemId == work.WorkItemId)
                    .ToDictionary(step => step.StepId, StringComparer.Ordinal);
                // The flag covers the step cap only. Steps without a current revision are dropped
                // silently, so the list can be shorter without it.
                selectedTruncated = work.Steps.Count > MaxSelectedWorkItemSteps;
                selectedWork = new(work.WorkItemId, work.Revision, work.Scope, work.Title, work.Kind, work.Status, work.Objective,
                    work.Target, work.ExecutionStatus ?? work.Status, work.VerificationStatus ?? "unverified",
                    work.RequiredVerification ?? string.Empty, work.WorkspaceId,
                    work.Steps.Take(MaxSelectedWorkItemSteps).Select(identity => steps.GetValueOrDefault(identity.StepId)).Where(step => step is not null)
                        .Select(step => new ProjectIntelligenceCurrentWorkStepContext(step!.StepId, step.Revision, step.Title, step.ExecutionStatus, step.VerificationStatus))
                        .ToList(),
                    (work.AcceptanceCriteria ?? []).Select(criterion => new ProjectIntelligenceCurrentAcceptanceCriterionContext(
                        criterion.CriterionId, criterion.Statement, criterion.VerificationStatus)).ToList());
            }
        }

        var snapshot = new ProjectIntelligenceCurrentContextSnapshot(
            selected.Scope, selected.KnowledgeRevision, selected.SerializedContext, selected.Claims, selected.Receipt,
            evidenceContext, linked.Count > evidenceContext.Count,
            sourceContext, linkedSources.Count > sourceContext.Count,
            ruleContext, rules.Count > ruleContext.Count,
            selectedWork, selectedTruncated, selectedWorkItemUnavailable);
        // The size limit applies to the serialized snapshot in UTF-8 bytes, after every
        // per-section cap.
        return System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(snapshot, JsonOptions)) > MaxCurrentContextResponseBytes
            ? new("snapshot_too_large")
            : new("accepted", snapshot);
    }

    /// <summary>Readable payloads of one record kind; rows that do not parse are skipped.</summary>
    private static List<T> Payloads<T>(IEnumerable<CellProjectIntelligenceRecordRevision> rows, string recordKind, bool current) where T : class
    {
        var payloads = new List<T>();
        // With current false, superseded revisions are included as well.
        foreach (var row in rows.Where(row => row.RecordKind == recordKind && (!current || row.IsCurrent)))
        {
            try
            {
                // A payload that deserializes to null is skipped like an unreadable one.
                if (JsonSerializer.Deserialize<T>(row.PayloadJson, JsonOptions) is { } payload)
                    payloads.Add(payload);
            }
            catch (JsonException)
            {
            }
        }
        return payloads;
    }
}
