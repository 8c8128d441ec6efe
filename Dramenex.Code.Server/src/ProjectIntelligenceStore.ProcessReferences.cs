/*
 * Checks that a process-record revision refers only to records that exist for this account and
 * project and that agree with it. It does this by switching on the runtime type of value. Each
 * case loads what the revision points at, through ProcessReferenceAsync, ProcessHeadsAsync,
 * RequireMappingRunAsync or direct no-tracking queries, and compares it field by field. Problems
 * are appended to the caller's issues list instead of being thrown. Some branches stop at the
 * first problem, while others keep going and can report several. A value whose type matches no
 * case adds nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Cell.Db;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    private static async Task ValidateProcessReferencesAsync(CellDbContext context, string accountId, string projectId,
        object value, List<ProjectIntelligenceValidationIssue> issues, CancellationToken cancellationToken)
    {
        switch (value)
        {
            case ProjectIntelligenceSourceRevision source:
            {
                // Only sources of kind human_answer are tied to a persisted workflow answer; every
                // other kind is accepted here without any lookup.
                if (source.Kind != "human_answer")
                {
                    return;
                }
                // The task id is whatever follows the exact ordinal prefix, so
                // "workflow-human-task/abc" gives "abc"; a locator without that prefix gives an
                // empty id.
                var id = source.Locator.StartsWith("workflow-human-task/", StringComparison.Ordinal) ?
                    source.Locator["workflow-human-task/".Length..] : "";
                // This filter uses the task id and account only, and the project is not part of
                // it. The project check comes through the run lookup below, which resolves the
                // task's RunId as a mapping_run of this project.
                var row = await context.WorkflowVNextHumanTasks.AsNoTracking()
                    .SingleOrDefaultAsync(item => item.Id == id && item.AccountId == accountId, cancellationToken);
                var record = row is null ? null : Deserialize<WorkflowVNextHumanTaskRecord>(row.RecordJson);
                var run = row is null ? null : await ProcessReferenceAsync<ProjectIntelligenceMappingRunRevision>(context,
                        accountId, projectId, "mapping_run", row.RunId, null, cancellationToken);
                // Each step is skipped when the step before it found nothing, so a missing task,
                // record or result leaves the later values null and ends in the mismatch issue.
                var result = record?.ResultJson is null ? null :
                    Deserialize<WorkflowVNextHumanTaskResult>(record.ResultJson);
                // A JSON string is hashed as its unquoted text and any other JSON value as its raw
                // text. So a string answer yes is hashed as the three bytes y, e, s, not with its
                // quotes.
                var text = result is null ? null :
                    result.Value.ValueKind == JsonValueKind.String ? result.Value.GetString() : result.Value.GetRawText();
                // All of these conditions report one shared issue. The task must be resolved and
                // resumed, its run must have exactly the source's scope, and ContentDigest must be
                // the lowercase hex SHA-256 of the UTF-8 text. CapturedAtUtc must also equal
                // RespondedAt read as Unix milliseconds.
                if (record is not { Status: "resolved", Resumed: true } || run?.Scope != source.Scope ||
                    result is null || text is null ||
                    source.ContentDigest != Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))) ||
                    source.CapturedAtUtc != DateTimeOffset.FromUnixTimeMilliseconds(result.RespondedAt))
                {
                    AddIssue(issues, "human_answer_source_mismatch", "source", "A human answer source must match the real persisted response in this mapping scope.");
                }
                return;
            }
            case ProjectIntelligenceBaselineDraftRevision next:
            {
                // The run returned here is not used; the call is made only for the issues it may
                // report.
                await RequireMappingRunAsync(context, accountId, projectId, next.RunId, next.Scope, issues, cancellationToken);
                // Each id is checked on its own, so a list that repeats a bad id reports the issue
                // once per occurrence. Here the claim's scope is the first argument to
                // ScopeSupports and the draft's scope the second.
                foreach (var claimId in next.ClaimIds)
                {
                    var claim = await ProcessReferenceAsync<ProjectIntelligenceClaimRevision>(context, accountId, projectId,
                        "claim", claimId, null, cancellationToken);
                    if (claim is null || !ScopeSupports(claim.Scope, next.Scope))
                    {
                        AddIssue(issues, "baseline_claim_scope_mismatch", "claimIds", "Every baseline claim must belong to this project and scope.");
                    }
                }
                foreach (var ruleId in next.RuleIds)
                {
                    var rule = await ProcessReferenceAsync<ProjectIntelligenceRuleRevision>(context, accountId, projectId,
                        "rule", ruleId, null, cancellationToken);
                    if (rule is null || !ScopeSupports(rule.Scope, next.Scope))
                    {
                        AddIssue(issues, "baseline_rule_scope_mismatch", "ruleIds", "Every proposed rule must belong to this project and scope.");
                    }
                }
                // Adoption checks apply only to accepted drafts; drafts with any other status are
                // checked only for their run, claims and rules.
                if (next.Status == "accepted")
                {
                    // Revision 1 of the draft is loaded as the subject that was reviewed.
                    var stored = await ProcessReferenceAsync<ProjectIntelligenceBaselineDraftRevision>(context, accountId, projectId,
                        "mapping_draft", next.DraftId, 1, cancellationToken);
                    // The incoming draft, with Revision, PredecessorRevision, Status and
                    // ManifestId reset to revision-1 values, must equal the stored payload. A
                    // difference in any other field, or a stored draft with no Records, counts as
                    // a changed subject.
                    if (stored?.Records is null || !ProcessPayloadEquals(stored, next with
                    {
                        Revision = 1, PredecessorRevision = null, Status = "candidate", ManifestId = null
                    }))
                    {
                        AddIssue(issues, "baseline_review_subject_changed", "draft", "Adoption must preserve the immutable reviewed draft.");
                    }
                    else
                    {
                        // Pinned records are compared only when the draft itself matched, so one
                        // draft mismatch does not also produce per-pin issues.
                        foreach (var pin in stored.Records)
                        {
                            if (pin.Kind == "claim")
                            {
                                var priorClaim = await ProcessReferenceAsync<ProjectIntelligenceClaimRevision>(context, accountId, projectId,
                                    "claim", pin.Id, pin.Revision, cancellationToken);
                                var candidate = await ProcessReferenceAsync<ProjectIntelligenceClaimRevision>(context, accountId, projectId,
                                    "claim", pin.Id, null, cancellationToken);
                                // The candidate claim must be the pinned revision advanced by
                                // exactly one step and made active. For example, a pin at revision
                                // 3 needs a candidate at revision 4 with predecessor 3 and
                                // otherwise identical content.
                                if (priorClaim is null || !ProcessPayloadEquals(candidate, priorClaim with
                                {
                                    Revision = priorClaim.Revision + 1, PredecessorRevision = priorClaim.Revision,
                                    Lifecycle = "active"
                                }))
                                {
                                    AddIssue(issues, "baseline_review_subject_changed", "claimIds", "Adopt only the exact reviewed claim content.");
                                }
                            }
                            else
                            {
                                // Any pin whose Kind is not claim is looked up as a rule.
                                var priorRule = await ProcessReferenceAsync<ProjectIntelligenceRuleRevision>(context, accountId, projectId,
                                    "rule", pin.Id, pin.Revision, cancellationToken);
                                var candidate = await ProcessReferenceAsync<ProjectIntelligenceRuleRevision>(context, accountId, projectId,
                                    "rule", pin.Id, null, cancellationToken);
                                // Rules must meet the same one-step rule as claims. They also need
                                // Authority adopted and the DecisionId that AdoptionDecisionId
                                // derives from the pin's id.
                                if (priorRule is null || !ProcessPayloadEquals(candidate, priorRule with
                                {
                                    Revision = priorRule.Revision + 1, PredecessorRevision = priorRule.Revision,
                                    Lifecycle = "active", Authority = "adopted",
                                    DecisionId = ProjectIntelligenceProcessService.AdoptionDecisionId(pin.Id)
                                }))
                                {
                                    AddIssue(issues, "baseline_review_subject_changed", "ruleIds", "Adopt only the exact reviewed rule content.");
                                }
                            }
                        }
                    }
                    // The manifest is checked even after a draft mismatch; in that case a missing
                    // stored draft leaves the expected pins empty.
                    var manifest = await ProcessReferenceAsync<ProjectIntelligencePublicationManifest>(context, accountId, projectId,
                        "publication_manifest", next.ManifestId, null, cancellationToken);
                    var current = stored?.Records;
                    // The expected manifest pins are the claim pins only, each one revision past
                    // its pin, which matches the candidate revisions checked above. Rule pins are
                    // left out.
                    var pins = current?.Where(pin => pin.Kind == "claim")
                        .Select(pin => (pin.Id, pin.Revision + 1)) ?? Enumerable.Empty<(string, long)>();
                    if (!ProjectIntelligenceProcessService.BaselineManifestMatches(manifest, next.Scope, pins))
                    {
                        AddIssue(issues, "baseline_manifest_mismatch", "manifestId", "The publication must pin exactly the approved baseline claims and revisions in the same scope.");
                    }
                }
                return;
            }
            case ProjectIntelligenceMappingRunRevision next:
            {
                var sources = new List<ProjectIntelligenceSourceRevision>();
                // More than 4096 sources rejects the run before any source lookup, and nothing
                // else is checked for it; exactly 4096 is allowed.
                if ((next.Sources?.Count ?? 0) > 4096)
                {
                    AddIssue(issues, "mapping_source_limit", "sources", "A run must use a bounded source inventory.");
                    return;
                }
                // A source reference that does not resolve is skipped here. Only the resolved
                // revisions go to the contract validator.
                foreach (var source in next.Sources ?? Array.Empty<ProjectIntelligenceSourceRevisionReference>())
                {
                    var hit = await ProcessReferenceAsync<ProjectIntelligenceSourceRevision>(context, accountId, projectId,
                        "source", source.SourceId, source.Revision, cancellationToken);
                    if (hit is not null)
                    {
                        sources.Add(hit);
                    }
                }
                // Stage and coverage heads are loaded for the whole project and narrowed to this
                // run in memory before validation.
                var heads = await ProcessHeadsAsync<ProjectIntelligenceMappingStageRevision>(context, accountId, projectId,
                    "mapping_stage", cancellationToken);
                var coverageHeads = await ProcessHeadsAsync<ProjectIntelligenceMappingCoverageRevision>(context, accountId, projectId,
                    "mapping_coverage", cancellationToken);
                foreach (var issue in Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceValidation.Validate(
                    next, heads.Where(stage => stage.RunId == next.RunId), coverageHeads
                    .Where(item => item.RunId == next.RunId), sources).Issues)
                {
                    issues.Add(issue);
                }
                // The budget is validated only when present, so a run without one gets no budget
                // issues.
                if (next.Budget is not null)
                {
                    foreach (var issue in Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceValidation
                        .Validate(next.Budget).Issues)
                    {
                        issues.Add(issue);
                    }
                }
                if (next.Workflow is { } workflow)
                {
                    // The workflow run must be in this account and project. The published version
                    // is looked up by account and id, and only when the run exists.
                    var run = await context.WorkflowVNextRuns.AsNoTracking()
                        .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == workflow.RunId &&
                            row.ProjectId == projectId, cancellationToken);
                    var version = run is null ? null : await context.WorkflowVNextPublishedVersions.AsNoTracking()
                        .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == workflow.VersionId, cancellationToken);
                    // Every correlation field must agree with the stored run, including that it
                    // executed from a published version whose id is the same VersionId.
                    if (run is null || run.WorkspaceId != workflow.WorkspaceId || run.VersionId != workflow.VersionId ||
                        version?.DefinitionId != workflow.DefinitionId ||
                        run.InstanceId != workflow.InstanceId || run.ExecutionSourceKind != "published-version" ||
                        run.ExecutionSourceId != workflow.VersionId)
                    {
                        AddIssue(issues, "mapping_workflow_mismatch", "workflow", "The correlation must identify a real published run in this project.");
                    }
                }
                return;
            }
            case ProjectIntelligenceMappingStageRevision next:
            {
                var run = await RequireMappingRunAsync(context, accountId, projectId, next.RunId, next.Scope, issues, cancellationToken);
                // When the run cannot be resolved, the stage's own fields and sequence are not
                // checked.
                if (run is null)
                {
                    return;
                }
                // In C#, && binds tighter than ||, so each line is a separate failure case. A
                // completed stage with no CompletedAtUtc fails, and so does a stage that completes
                // before it starts.
                if (next.Sequence < 1 || string.IsNullOrWhiteSpace(next.Kind) || string.IsNullOrWhiteSpace(next.Status) ||
                    next.StartedAtUtc == default || next.CompletedAtUtc is not null && next.CompletedAtUtc < next.StartedAtUtc ||
                    next.Status == "completed" && next.CompletedAtUtc is null)
                {
                    AddIssue(issues, "invalid_mapping_stage", "stage", "A stage needs an ordered identity, status and valid timestamps.");
                }
                var siblings = await ProcessHeadsAsync<ProjectIntelligenceMappingStageRevision>(context, accountId, projectId,
                    "mapping_stage", cancellationToken);
                // Only other stages of the same run are compared. Excluding the same StageId lets
                // a new revision of a stage keep its own sequence.
                if (siblings.Any(item => item.RunId == next.RunId && item.StageId != next.StageId && item.Sequence == next.Sequence))
                {
                    AddIssue(issues, "duplicate_stage_sequence", "sequence", "Stage order is unique within a mapping run.");
                }
                return;
            }
            case ProjectIntelligenceMappingCoverageRevision next:
            {
                var run = await RequireMappingRunAsync(context, accountId, projectId, next.RunId, next.Scope, issues, cancellationToken);
                // This returns quietly when the run is missing, or when the run pins this exact
                // source id and revision. A run with null Sources falls through to the issue.
                if (run is null || run.Sources?.Any(source => source.SourceId == next.SourceId && source.Revision == next.SourceRevision) == true)
                {
                    return;
                }
                AddIssue(issues, "coverage_source_not_pinned", "sourceRevision", "Coverage must reference a source pinned by the run.");
                return;
            }
            case ProjectIntelligenceClarificationRevision next:
            {
                await RequireMappingRunAsync(context, accountId, projectId, next.RunId, next.Scope, issues, cancellationToken);
                // The stage reference key is built from both the run id and the stage id.
                var stage = await ProcessReferenceAsync<ProjectIntelligenceMappingStageRevision>(context, accountId, projectId,
                    "mapping_stage", ProjectIntelligenceProcessRecordKind.StageId(next.RunId, next.StageId), null, cancellationToken);
                if (stage is null)
                {
                    AddIssue(issues, "clarification_stage_missing", "stageId", "Questions must belong to a persisted mapping stage.");
                }
                // Answer checks apply only to answered questions; for other statuses only the run
                // and stage are checked.
                if (next.Status != "answered")
                {
                    return;
                }
                var answer = await ProcessReferenceAsync<ProjectIntelligenceClarificationAnswerRevision>(context, accountId, projectId,
                    "clarification_answer", next.AnswerId ?? "", null, cancellationToken);
                if (answer is null)
                {
                    AddIssue(issues, "clarification_answer_missing", "answerId", "The recorded answer must exist.");
                    return;
                }
                // The question's own incoming revision is passed here. The answer case below
                // passes the revision of the stored question instead.
                foreach (var issue in ProjectIntelligenceValidation.Validate(answer, next, next.Revision).Issues)
                {
                    issues.Add(issue);
                }
                return;
            }
            case ProjectIntelligenceClarificationAnswerRevision next:
            {
                // The question is looked up with no revision argument, and that result is what the
                // answer is checked against.
                var question = await ProcessReferenceAsync<ProjectIntelligenceClarificationRevision>(context, accountId, projectId,
                    "clarification", next.ClarificationId, null, cancellationToken);
                if (question is null)
                {
                    AddIssue(issues, "clarification_not_found", "clarificationId", "The question must exist in this project.");
                    return;
                }
                foreach (var issue in ProjectIntelligenceValidation.Validate(next, question, question.Revision).Issues)
                {
                    issues.Add(issue);
                }
                return;
            }
            case ProjectIntelligenceReviewFindingRevision next:
            {
                await RequireMappingRunAsync(context, accountId, projectId, next.RunId, next.Scope, issues, cancellationToken);
                // The fingerprint is recomputed from the repository, category, component and
                // trigger, with a null RepositoryId taken as empty; the stored value must match
                // exactly.
                if (next.Fingerprint != ProjectIntelligenceReviewFindings.Fingerprint(
                    next.Scope.RepositoryId ?? "", next.Category, next.Component, next.Trigger))
                {
                    AddIssue(issues, "finding_fingerprint_mismatch", "fingerprint", "Finding identity must match its normalized defect and repository.");
                }
                // Evidence is checked even when the fingerprint failed, so both problems can be
                // reported together.
                await ValidateEvidenceLinksAsync(context, accountId, projectId, next.Scope, next.Evidence, issues, cancellationToken);
                if (next.WorkItemId is null)
                {
                    return;
                }
                var work = await ProcessReferenceAsync<ProjectIntelligenceWorkItemRevision>(context, accountId, projectId,
                    "work_item", next.WorkItemId, null, cancellationToken);
                // Here the finding's scope is the first argument to ScopeSupports and the work
                // item's scope the second, the opposite order from the baseline claim and rule
                // checks.
                if (work is null || !ScopeSupports(next.Scope, work.Scope))
                {
                    AddIssue(issues, "finding_work_scope_mismatch", "workItemId", "Work must belong to the same permitted scope.");
                    return;
                }
                // The origin check runs only after the work item is found and its scope passes.
                if (!await ReviewWorkOriginMatchesAsync(context, accountId, projectId, next, work, cancellationToken))
                {
                    AddIssue(issues, "finding_work_origin_mismatch", "workItemId", "Work must come from the same reviewed finding, including a legitimate prior-run duplicate.");
                }
                return;
            }
        }
    }
}
