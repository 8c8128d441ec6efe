using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    private async Task<List<ProjectIntelligenceValidationIssue>> ValidateReferencesAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        ParsedRevision parsed,
        CancellationToken cancellationToken)
    {
        // Product and area graph issues come first. Type-specific issues are appended to the same
        // list. Types without a case below get only the graph checks.
        var issues = await ValidateProductAreaGraphReferencesAsync(context, accountId, projectId, parsed.Snapshot, cancellationToken)
            .ConfigureAwait(false);
        switch (parsed.Snapshot)
        {
            case ProjectIntelligenceWorkItemRevision work:
            {
                // Only agent-run creators are checked against runs. Other actor types pass without
                // a lookup.
                if (work.CreatedBy is { Type: ProjectIntelligenceActorType.AgentRun } creation &&
                    !await activeRunReferenceExistsAsync(context, accountId, projectId, creation.Id, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "active_run_not_found", "createdBy/id", "The creating agent run must exist in the authorized project.");
                }

                // Any stored revision of the finding counts, not only the current one.
                if (work.LatestReviewFindingId is not null &&
                    !await context.ProjectIntelligenceRevisions.AnyAsync(revision =>
                        revision.AccountId == accountId &&
                        revision.ProjectId == projectId &&
                        revision.Type == ProjectIntelligenceRecordType.ReviewFinding &&
                        revision.RecordId == work.LatestReviewFindingId, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "latest_review_finding_not_found", "latestReviewFindingId", "The latest review finding must exist in the authorized project.");
                }

                if (string.Equals(work.Target, BrowserTodoTarget, StringComparison.Ordinal))
                {
                    await ValidateBrowserTodoBindingAsync(context, accountId, projectId, work, issues, cancellationToken).ConfigureAwait(false);
                }

                // Each missing id adds its own issue under the same path, so a repeated missing id
                // is reported once per occurrence.
                foreach (var claimId in work.ClaimIds)
                {
                    if (!await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.Claim, claimId, cancellationToken).ConfigureAwait(false))
                    {
                        AddIssue(issues, "work_claim_reference_not_found", "claimIds", "Work step claims must exist in the authorized project.");
                    }
                }

                foreach (var ruleId in work.RuleIds)
                {
                    if (!await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.Rule, ruleId, cancellationToken).ConfigureAwait(false))
                    {
                        AddIssue(issues, "work_rule_reference_not_found", "ruleIds", "Work step rules must exist in the authorized project.");
                    }
                }

                break;
            }
            case ProjectIntelligenceWorkStepRevision step:
            {
                // Step evidence is judged against the parent work item's scope. Among current rows
                // the highest revision wins. If there is no parent, or its payload deserializes to
                // null, the step's own scope is used.
                var storedWork = await context.ProjectIntelligenceRevisions.AsNoTracking().Where(variable =>
                        variable.AccountId == accountId &&
                        variable.ProjectId == projectId &&
                        variable.Type == ProjectIntelligenceRecordType.WorkItem &&
                        variable.RecordId == step.WorkItemId &&
                        variable.IsCurrent)
                    .OrderByDescending(variable => variable.Revision).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
                var parentWork = storedWork is null
                    ? null
                    : JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(storedWork.PayloadJson, ProductKnowledgeJson.Options);
                var evidenceScope = parentWork is null
                    ? step.Scope
                    : await WorkStepEvidenceScopeAsync(context, accountId, projectId, parentWork, cancellationToken).ConfigureAwait(false);
                await ValidateEvidenceLinksAsync(context, accountId, projectId, evidenceScope, step.Evidence, issues, cancellationToken).ConfigureAwait(false);
                foreach (var claimId in step.ClaimIds)
                {
                    if (!await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.Claim, claimId, cancellationToken).ConfigureAwait(false))
                    {
                        AddIssue(issues, "step_claim_reference_not_found", "claimIds", "Work step claims must exist in the authorized project.");
                    }
                }

                foreach (var ruleId in step.RuleIds)
                {
                    if (!await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.Rule, ruleId, cancellationToken).ConfigureAwait(false))
                    {
                        AddIssue(issues, "step_rule_reference_not_found", "ruleIds", "Work step rules must exist in the authorized project.");
                    }
                }

                break;
            }
            case ProjectIntelligenceClaimRevision claim:
            {
                await ValidateEvidenceLinksAsync(context, accountId, projectId, claim.Scope, claim.Evidence, issues, cancellationToken).ConfigureAwait(false);
                if (claim.SourceWorkId is not null &&
                    !await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.WorkItem, claim.SourceWorkId, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "claim_work_reference_not_found", "sourceWorkId", "Claim source work must exist in the authorized project.");
                }

                break;
            }
            case ProjectIntelligenceWorkbenchPlanRevision workbench:
            {
                await ValidateEvidenceLinksAsync(context, accountId, projectId, workbench.Scope, workbench.Evidence, issues, cancellationToken).ConfigureAwait(false);
                if (workbench.CreatedRun is not null &&
                    !await activeRunReferenceExistsAsync(context, accountId, projectId, workbench.CreatedRun, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "created_run_not_found", "createdRun", "The created agent run must exist in the authorized project.");
                }

                // Outcome products are checked against the product inventory table. Areas and
                // features are checked as record revisions.
                foreach (var outcome in workbench.Outcomes)
                {
                    if (outcome.ProductId is not null &&
                        !await context.Set<ProductInventoryProduct>().AnyAsync(product =>
                            product.AccountId == accountId &&
                            product.ProjectId == projectId &&
                            product.ProductId == outcome.ProductId, cancellationToken).ConfigureAwait(false))
                    {
                        AddIssue(issues, "outcome_product_not_found", "outcomes/productId", "Outcome products must exist in the authorized project.");
                    }

                    if (outcome.AreaId is not null &&
                        !await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.Area, outcome.AreaId, cancellationToken).ConfigureAwait(false))
                    {
                        AddIssue(issues, "outcome_area_not_found", "outcomes/areaId", "Outcome areas must exist in the authorized project.");
                    }

                    if (outcome.FeatureId is not null &&
                        !await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.Feature, outcome.FeatureId, cancellationToken).ConfigureAwait(false))
                    {
                        AddIssue(issues, "outcome_feature_not_found", "outcomes/featureId", "Outcome features must exist in the authorized project.");
                    }
                }

                break;
            }
            case ProjectIntelligenceWorkbenchSpendRevision spend:
            {
                // The session is matched on id, account and workspace. The project binding is left
                // to the run check that follows.
                if (!await context.Sessions.AnyAsync(session => session.Id == spend.SessionId &&
                        session.AccountId == accountId &&
                        session.WorkspaceId == spend.WorkspaceId, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "session_not_found", "sessionId", "Workbench spend must bind to an authorized session and workspace.");
                }

                if (!await activeRunReferenceExistsAsync(context, accountId, projectId, spend.RunId, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "run_not_found", "runId", "Workbench spend must bind to an authorized project run.");
                }

                await ValidateEvidenceLinksAsync(context, accountId, projectId, spend.Scope, spend.Evidence, issues, cancellationToken).ConfigureAwait(false);
                break;
            }
            case ProjectIntelligenceMappingStageRevision stage:
            {
                if (!await activeRunReferenceExistsAsync(context, accountId, projectId, stage.RunId, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "run_not_found", "runId", "Mapping stage must bind to an authorized project run.");
                }

                if (stage.CodebaseTruthRunId is not null &&
                    !await activeRunReferenceExistsAsync(context, accountId, projectId, stage.CodebaseTruthRunId, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "codebase_run_not_found", "codebaseTruthRunId", "Codebase truth must bind to an authorized project run.");
                }

                await ValidateEvidenceLinksAsync(context, accountId, projectId, stage.Scope, stage.Evidence, issues, cancellationToken).ConfigureAwait(false);
                break;
            }
            case ProjectIntelligenceMappingCoverageRevision coverage:
            {
                // Any unmapped span, conflict or clarification rejects the revision, so stored
                // coverage must always be complete.
                if (coverage.UnmappedSourceSpanIds.Length > 0 || coverage.ConflictIds.Length > 0 || coverage.ClarificationIds.Length > 0)
                {
                    AddIssue(issues, "complete_required", "status", "Complete mapping coverage requires explicit assignments and no conflicts or clarifications.");
                }

                foreach (var ruleId in coverage.GlobalRuleIds)
                {
                    if (!await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.Rule, ruleId, cancellationToken).ConfigureAwait(false))
                    {
                        AddIssue(issues, "rule_not_found", "globalRuleIds", "Global rules must exist in the authorized project.");
                    }
                }

                foreach (var routed in coverage.RoutedRules)
                {
                    if (!await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.Rule, routed.RuleId, cancellationToken).ConfigureAwait(false))
                    {
                        AddIssue(issues, "rule_not_found", "routedRules/ruleId", "Routed rules must exist in the authorized project.");
                    }

                    if (!await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.WorkItem, routed.WorkItemId, cancellationToken).ConfigureAwait(false))
                    {
                        AddIssue(issues, "work_item_not_found", "routedRules/workItemId", "Rule routes must target existing work items.");
                    }

                    // Step records are stored under the composite id built from work item and step
                    // id, so the lookup has to compose it the same way.
                    if (routed.StepId is not null &&
                        !await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.WorkStep, ProjectIntelligenceProcessRecordKind.StepId(routed.WorkItemId, routed.StepId), cancellationToken).ConfigureAwait(false))
                    {
                        AddIssue(issues, "step_not_found", "routedRules/stepId", "Rule step routes must target existing steps.");
                    }
                }

                break;
            }
            case ProjectIntelligenceClarificationRevision clarification:
            {
                // The run is checked as a stored mapping run record, not through the active run
                // lookup used elsewhere.
                if (!await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.MappingRun, clarification.RunId, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "run_not_found", "runId", "Clarification must bind to an existing mapping run.");
                }

                if (clarification.BlockingWorkItemId is not null &&
                    !await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.WorkItem, clarification.BlockingWorkItemId, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "work_item_not_found", "blocking/workItemId", "Blocking clarification must reference an existing work item.");
                }

                foreach (var workItemId in clarification.ImpactedWorkItemIds)
                {
                    if (!await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.WorkItem, workItemId, cancellationToken).ConfigureAwait(false))
                    {
                        AddIssue(issues, "impacted_work_item_not_found", "impactedWorkItemIds", "Impacted work items must exist in the authorized project.");
                    }
                }

                await ValidateEvidenceLinksAsync(context, accountId, projectId, clarification.Scope, clarification.Evidence, issues, cancellationToken).ConfigureAwait(false);
                break;
            }
            case ProjectIntelligenceClarificationAnswerRevision answer:
            {
                if (!await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.Clarification, answer.ClarificationId, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "clarification_not_found", "clarificationId", "Clarification answers must reference existing clarifications.");
                }

                await ValidateEvidenceLinksAsync(context, accountId, projectId, answer.Scope, answer.Evidence, issues, cancellationToken).ConfigureAwait(false);
                break;
            }
            case ProjectIntelligenceReviewFindingRevision finding:
            {
                if (!await activeRunReferenceExistsAsync(context, accountId, projectId, finding.RunId, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "run_not_found", "runId", "Findings must bind to an authorized project run.");
                }

                if (finding.AffectedWorkItemId is not null &&
                    !await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.WorkItem, finding.AffectedWorkItemId, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "work_item_not_found", "affectedWorkItemId", "Findings may reference only existing project work items.");
                }

                await ValidateEvidenceLinksAsync(context, accountId, projectId, finding.Scope, finding.Evidence, issues, cancellationToken).ConfigureAwait(false);
                break;
            }
            case ProjectIntelligenceBaselineDraftRevision draft:
            {
                foreach (var section in draft.Sections)
                {
                    // Each section is checked against its own scope, not a draft-level scope.
                    await ValidateEvidenceLinksAsync(context, accountId, projectId, section.Scope, section.Evidence, issues, cancellationToken).ConfigureAwait(false);
                }

                break;
            }
            case ProjectIntelligenceSourceRevision source:
            {
                await ValidateEvidenceLinksAsync(context, accountId, projectId, source.Scope, source.Evidence, issues, cancellationToken).ConfigureAwait(false);
                break;
            }
            case ProjectIntelligenceReleaseRelation relation:
            {
                await ValidateReleaseRelationReferencesAsync(context, accountId, projectId, relation, issues, cancellationToken)
                    .ConfigureAwait(false);
                break;
            }
            case ProjectIntelligenceMappingRunRevision run:
            {
                // A null PropertyList means no pinned sources, so nothing is checked. The index
                // goes into the path so each failure points at its pin.
                if (run.SourceRevisions.PropertyList is not null)
                {
                    for (var index = 0; index < run.SourceRevisions.PropertyList.Count; index++)
                    {
                        var pin = run.SourceRevisions.PropertyList[index];
                        if (!await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.Source, pin.SourceId, cancellationToken).ConfigureAwait(false))
                        {
                            AddIssue(issues, "source_not_found", $"sourceRevisions/{index}/sourceId", "Pinned sources must exist in the authorized project.");
                        }
                    }
                }

                break;
            }
        }

        return issues;
    }

    private static async Task ValidateBrowserTodoBindingAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        ProjectIntelligenceWorkItemRevision work,
        ICollection<ProjectIntelligenceValidationIssue> issues,
        CancellationToken cancellationToken)
    {
        if (work.Kind != "task" || work.DeliveryStyle != "guided")
        {
            AddIssue(issues, "browser_todo_shape_invalid", "deliveryStyle", "Browser TodoWrite records must be guided task work items.");
        }

        if (!string.Equals(work.Target, BrowserTodoTarget, StringComparison.Ordinal))
        {
            AddIssue(issues, "browser_todo_target_invalid", "target", "Browser TodoWrite records must identify the browser-sandbox target.");
        }

        if (!HasStableBrowserTodoId(work.WorkItemId, BrowserTodoItemPrefix))
        {
            AddIssue(issues, "browser_todo_item_identity_invalid", "workItemId", "Browser TodoWrite records require a stable browser todo item identity.");
        }

        if (!HasStableBrowserTodoId(work.OperationId, BrowserTodoOperationPrefix))
        {
            AddIssue(issues, "browser_todo_operation_invalid", "operationId", "Browser TodoWrite records require a stable browser todo operation identity.");
        }

        // The owner must be the authenticated account, compared ordinally.
        if (!string.Equals(work.OwnerId, accountId, StringComparison.Ordinal))
        {
            AddIssue(issues, "browser_todo_owner_mismatch", "ownerId", "Browser TodoWrite records must be owned by the authenticated account.");
        }

        // Whitespace-only counts as missing.
        if (string.IsNullOrWhiteSpace(work.WorkspaceId))
        {
            AddIssue(issues, "browser_todo_workspace_required", "workspaceId", "Browser TodoWrite records require a workspace in the authorized project.");
        }
        else if (!await context.Workspaces.AsNoTracking().AnyAsync(
                     workspace => workspace.Id == work.WorkspaceId &&
                                  workspace.AccountId == accountId &&
                                  workspace.ProjectId == projectId,
                     cancellationToken).ConfigureAwait(false))
        {
            AddIssue(issues, "browser_todo_workspace_mismatch", "workspaceId", "The browser todo workspace must belong to the authenticated account and authorized project.");
        }

        if (string.IsNullOrWhiteSpace(work.OwnerSessionId))
        {
            AddIssue(issues, "browser_todo_session_required", "ownerSessionId", "Browser TodoWrite records require an owner session bound to the same workspace and project.");
        }
        else if (string.IsNullOrWhiteSpace(work.WorkspaceId) ||
                 !await context.Sessions.AsNoTracking().AnyAsync(
                     session => session.Id == work.OwnerSessionId &&
                                session.AccountId == accountId &&
                                session.WorkspaceId == work.WorkspaceId &&
                                session.ProjectId == projectId,
                     cancellationToken).ConfigureAwait(false))
        {
            AddIssue(issues, "browser_todo_session_mismatch", "ownerSessionId", "The browser todo session must belong to the authenticated account, workspace, and authorized project.");
        }
    }

    /// <summary>
    /// Builds the target scope for a work step's evidence. Without an area, or when the area row is
    /// missing or deserializes to null, only account, project and the work item's workspace are
    /// set, with no products. Otherwise the area's scope is used with account and project forced to
    /// the caller's.
    /// </summary>
    private static async Task<ProjectIntelligenceScope> WorkStepEvidenceScopeAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        ProjectIntelligenceWorkItemRevision work,
        CancellationToken cancellationToken)
    {
        if (work.AreaId is null)
        {
            return new ProjectIntelligenceScope(
                accountId,
                projectId,
                null,
                null,
                work.WorkspaceId,
                null,
                null,
                null,
                null,
                []);
        }

        // Only current area rows count, and the highest revision wins.
        var storedArea = await context.ProjectIntelligenceRevisions.AsNoTracking().Where(variable =>
                variable.AccountId == accountId &&
                variable.ProjectId == projectId &&
                variable.Type == ProjectIntelligenceRecordType.Area &&
                variable.RecordId == work.AreaId &&
                variable.IsCurrent)
            .OrderByDescending(variable => variable.Revision).FirstOrDefaultAsync(cancellationToken);
        if (storedArea is not null)
        {
            var deserializedArea = JsonSerializer.Deserialize<ProjectIntelligenceAreaRevision>(
                storedArea.PayloadJson,
                ProductKnowledgeJson.Options);
            if (deserializedArea is not null)
            {
                var currentArea = deserializedArea with
                {
                    Scope = new ProjectIntelligenceScope(
                        accountId,
                        projectId,
                        deserializedArea.Scope.RepositoryId,
                        deserializedArea.Scope.SubprojectId,
                        deserializedArea.Scope.WorkspaceId ?? work.WorkspaceId,
                        deserializedArea.Scope.Branch,
                        deserializedArea.Scope.CommitRange,
                        deserializedArea.Scope.Environment,
                        deserializedArea.Scope.Platform,
                        deserializedArea.Scope.ProductIds)
                };
                return currentArea.Scope;
            }
        }

        return new ProjectIntelligenceScope(
            accountId,
            projectId,
            null,
            null,
            work.WorkspaceId,
            null,
            null,
            null,
            null,
            []);
    }

    private static bool HasStableBrowserTodoId(string? value, string prefix)
    {
        // The value must be the prefix followed by exactly 32 lowercase hex characters. Example: a
        // 5-character prefix requires length 37. Uppercase hex, null or a missing prefix fails.
        if (value is null || value.Length != prefix.Length + 32 || !value.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        for (var index = prefix.Length; index < value.Length; index++)
        {
            var character = value[index];
            if (character is not (>= '0' and <= '9') and not (>= 'a' and <= 'f'))
            {
                return false;
            }
        }

        return true;
    }

    private static async Task ValidateEvidenceLinksAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        ProjectIntelligenceScope scope,
        IReadOnlyList<ProjectIntelligenceEvidenceLink> links,
        ICollection<ProjectIntelligenceValidationIssue> issues,
        CancellationToken cancellationToken)
    {
        for (var index = 0; index < links.Count; index++)
        {
            var evidenceLink = links[index];
            // Links resolve against current Evidence or Source rows with that id. There must be
            // exactly one match. No match, several current rows, or the same id stored as both
            // evidence and source all fail.
            var found = await context.ProjectIntelligenceRevisions.AsNoTracking().Where(variable =>
                    variable.AccountId == accountId &&
                    variable.ProjectId == projectId &&
                    variable.IsCurrent &&
                    (variable.Type == ProjectIntelligenceRecordType.Evidence && variable.RecordId == evidenceLink.Id ||
                     variable.Type == ProjectIntelligenceRecordType.Source && variable.RecordId == evidenceLink.Id))
                .Select(variable => new { variable.Type, Revision = variable.Revision }).ToArrayAsync(cancellationToken);
            // Zero or several matches produce one issue for this link index.
            if (found.Length != 1)
            {
                AddIssue(issues, "evidence_reference_not_found", $"evidence/{index}/id", "Referenced source evidence must exist in the authorized project.");
                // Later steps fetch with FirstAsync and assume exactly one stored row, so a failed
                // lookup must skip them.
                continue;
            }

            // A link may only name the current revision. An older revision of the same record is
            // rejected here even though it is still stored.
            if (evidenceLink.Revision != found[0].Revision)
            {
                AddIssue(issues, "evidence_reference_revision_mismatch", $"evidence/{index}/revision", "Referenced source evidence must use the stored immutable revision.");
                continue;
            }

            if (found[0].Type == ProjectIntelligenceRecordType.Evidence)
            {
                // Evidence-type links also need their artifacts verified. Source links skip this.
                await ValidateVerificationEvidenceLinksAsync(
                    context,
                    accountId,
                    projectId,
                    [evidenceLink],
                    $"evidence/{index}",
                    issues,
                    cancellationToken).ConfigureAwait(false);
            }

            // This row is the one matched above, with the same id, type and revision, so
            // FirstAsync has a row to return.
            var disconnectedRevision = await context.ProjectIntelligenceRevisions.AsNoTracking().Where(variable =>
                    variable.AccountId == accountId &&
                    variable.ProjectId == projectId &&
                    variable.Revision == evidenceLink.Revision &&
                    (variable.Type == ProjectIntelligenceRecordType.Evidence && variable.RecordId == evidenceLink.Id ||
                     variable.Type == ProjectIntelligenceRecordType.Source && variable.RecordId == evidenceLink.Id))
                .Select(variable => variable.PayloadDigestSha256).FirstAsync(cancellationToken);
            // Without a disconnection assertion the link passes. With one, its digest must equal
            // the stored PayloadDigestSha256 of the linked revision, compared ordinally. A stored
            // null digest with no assertion is also reported, because the two sides of the != then
            // differ.
            if (evidenceLink.Disconnected is null !=
                !string.Equals(evidenceLink.Disconnected?.DisconnectedRevisionDigest, disconnectedRevision, StringComparison.Ordinal))
            {
                AddIssue(issues, "evidence_disconnect_assertion_invalid", $"evidence/{index}/disconnected", "Disconnection must exactly assert the stored referenced revision digest.");
            }

            // The referenced record's own scope is read from the exact linked revision to test
            // containment below.
            var evidenceScope = found[0].Type == ProjectIntelligenceRecordType.Evidence
                ? JsonSerializer.Deserialize<ProjectIntelligenceEvidenceRevision>(await context.ProjectIntelligenceRevisions.AsNoTracking().Where(variable =>
                        variable.AccountId == accountId &&
                        variable.ProjectId == projectId &&
                        variable.Type == ProjectIntelligenceRecordType.Evidence &&
                        variable.RecordId == evidenceLink.Id &&
                        variable.Revision == evidenceLink.Revision)
                    .Select(variable => variable.PayloadJson).FirstAsync(cancellationToken), ProductKnowledgeJson.Options)!.Scope
                : JsonSerializer.Deserialize<ProjectIntelligenceSourceRevision>(await context.ProjectIntelligenceRevisions.AsNoTracking().Where(variable =>
                        variable.AccountId == accountId &&
                        variable.ProjectId == projectId &&
                        variable.Type == ProjectIntelligenceRecordType.Source &&
                        variable.RecordId == evidenceLink.Id &&
                        variable.Revision == evidenceLink.Revision)
                    .Select(variable => variable.PayloadJson).FirstAsync(cancellationToken), ProductKnowledgeJson.Options)!.Scope;
            // Scope containment is enforced only on connected links. A valid disconnection
            // assertion exempts the link from it.
            if (evidenceLink.Disconnected is null && !ScopeSupports(evidenceScope, scope))
            {
                AddIssue(issues, "evidence_scope_mismatch", $"evidence/{index}", "Referenced source or evidence scope must equal or be less specific than the target scope.");
            }
        }
    }

    /// <summary>
    /// Each linked evidence revision must have every artifact's verification object stored with
    /// matching identity, byte length, algorithm and digest. The first miss adds one issue for the
    /// link and stops checking its other artifacts.
    /// </summary>
    private static async Task ValidateVerificationEvidenceLinksAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        IReadOnlyList<ProjectIntelligenceEvidenceLink> links,
        string path,
        ICollection<ProjectIntelligenceValidationIssue> issues,
        CancellationToken cancellationToken)
    {
        for (var index = 0; index < links.Count; index++)
        {
            var link = links[index];
            // The caller has already confirmed this exact evidence revision exists, which
            // FirstAsync relies on.
            var stored = await context.ProjectIntelligenceRevisions.AsNoTracking().Where(variable =>
                    variable.AccountId == accountId &&
                    variable.ProjectId == projectId &&
                    variable.Type == ProjectIntelligenceRecordType.Evidence &&
                    variable.RecordId == link.Id &&
                    variable.Revision == link.Revision)
                .Select(variable => variable.PayloadJson).FirstAsync(cancellationToken);
            var evidence = JsonSerializer.Deserialize<ProjectIntelligenceEvidenceRevision>(stored, ProductKnowledgeJson.Options)!;
            foreach (var artifact in evidence.Artifacts)
            {
                if (!await context.ProjectIntelligenceArtifactObjects.AsNoTracking().AnyAsync(variable =>
                        variable.ObjectStorageIdentity == artifact.VerificationObject!.ObjectStorageIdentity &&
                        variable.ByteLength == artifact.VerificationObject.ByteLength &&
                        variable.DigestAlgorithm == artifact.VerificationObject.DigestAlgorithm &&
                        variable.DigestSha256 == artifact.VerificationObject.DigestSha256, cancellationToken).ConfigureAwait(false))
                {
                    AddIssue(issues, "referenced_evidence_not_found", $"{path}/id", "Evidence references must resolve to the same authorized evidence revision.");
                    break;
                }
            }
        }
    }


    /// <summary>
    /// Every scoped product must exist in the inventory, and each missing id adds its own issue. A
    /// scoped area must have a current revision with the same product list, and non-area records
    /// must sit inside its scope.
    /// </summary>
    private async Task ValidateProductAreaScopeReferencesAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        ProjectIntelligenceScope scope,
        object candidate,
        ICollection<ProjectIntelligenceValidationIssue> issues,
        CancellationToken cancellationToken)
    {
        // A null ProductIds is treated as empty here.
        foreach (var productId in scope.ProductIds ?? [])
        {
            if (!await context.Set<ProductInventoryProduct>().AnyAsync(product =>
                    product.AccountId == accountId && product.ProjectId == projectId && product.ProductId == productId, cancellationToken))
            {
                AddIssue(issues, "scope_product_not_found", "scope/productIds", "Scoped products must exist in the authorized project.");
            }
        }

        if (scope.AreaId is { } areaId)
        {
            // Only current rows count, and the highest revision wins if more than one is marked
            // current.
            var storedArea = await context.ProjectIntelligenceRevisions.AsNoTracking().Where(variable =>
                    variable.AccountId == accountId &&
                    variable.ProjectId == projectId &&
                    variable.Type == ProjectIntelligenceRecordType.Area &&
                    variable.RecordId == areaId &&
                    variable.IsCurrent)
                .OrderByDescending(variable => variable.Revision).FirstOrDefaultAsync(cancellationToken);
            if (storedArea is null)
            {
                AddIssue(issues, "scope_area_not_found", "scope/areaId", "A scoped area must have a current record revision in the authorized project.");
            }
            else
            {
                var deserializedArea = JsonSerializer.Deserialize<ProjectIntelligenceAreaRevision>(storedArea.PayloadJson, ProductKnowledgeJson.Options);
                var currentArea = deserializedArea is null
                    ? null
                    : deserializedArea with
                    {
                        Scope = new ProjectIntelligenceScope(
                            accountId,
                            projectId,
                            deserializedArea.Scope.RepositoryId,
                            deserializedArea.Scope.SubprojectId,
                            deserializedArea.Scope.WorkspaceId,
                            deserializedArea.Scope.Branch,
                            deserializedArea.Scope.CommitRange,
                            deserializedArea.Scope.Environment,
                            deserializedArea.Scope.Platform,
                            deserializedArea.Scope.ProductIds)
                    };
                // SequenceEqual means order and duplicates count. Scope products [a,b] against
                // area products [b,a] are reported as a mismatch, and so is an area payload that
                // deserializes to null.
                if (currentArea is null || !scope.ProductIds.SequenceEqual(currentArea.Scope.ProductIds, StringComparer.Ordinal))
                {
                    AddIssue(issues, "scope_area_product_mismatch", "scope/productIds", "Areas require the scope's exact directly bound product identities.");
                }
                else if (!ScopeSupports(currentArea.Scope, scope) && candidate is not ProjectIntelligenceAreaRevision)
                {
                    AddIssue(issues, "scope_area_mismatch", "scope", "Child records must be in the scope of their current area.");
                }
            }
        }
    }

    private async Task ValidateFeatureReferencesAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        ProjectIntelligenceFeatureRevision feature,
        ICollection<ProjectIntelligenceValidationIssue> issues,
        CancellationToken cancellationToken)
    {
        // Any stored revision of the parent area satisfies this check.
        if (!await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.Area, feature.AreaId, cancellationToken).ConfigureAwait(false))
        {
            AddIssue(issues, "feature_area_not_found", "areaId", "A feature's parent area must exist in the authorized project.");
        }

        await ValidateProductAreaScopeReferencesAsync(context, accountId, projectId, feature.Scope, feature, issues, cancellationToken).ConfigureAwait(false);
        // A null RelatedSourceIds is treated as empty.
        foreach (var sourceId in feature.RelatedSourceIds ?? [])
        {
            if (!await RecordReferenceExistsAsync(context, accountId, projectId, ProjectIntelligenceRecordType.Source, sourceId, cancellationToken).ConfigureAwait(false))
            {
                AddIssue(issues, "feature_source_not_found", "relatedSourceIds", "Feature relationship sources must exist in the authorized project.");
            }
        }
    }
}
