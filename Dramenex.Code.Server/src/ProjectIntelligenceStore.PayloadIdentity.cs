/*
 * Reads the identity of revision payloads, checks it against a requested revision transition, and
 * tests whether one scope covers another. Identity turns each known payload contract into one
 * common tuple of record id, revision, predecessor and scope. ValidatePayloadIdentityAndScope adds
 * problems to a list the caller owns instead of throwing. It first copies the parse issues into
 * that list, then compares the parsed values with the transition and the authorized account.
 * ScopeSupports treats null fields of the source scope as wildcards.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    /// <summary>
    /// Each case reads the same four members from a different contract type. The one exception is a
    /// mapping stage: its record id comes from ProjectIntelligenceProcessRecordKind.StageId built
    /// from the run id and the stage id, not from the stage id alone. Any other type throws
    /// JsonException, the same exception type that JSON reading raises for bad input.
    /// </summary>
    private static (string RecordId, long Revision, long? Predecessor, ProjectIntelligenceScope Scope) Identity(object value) =>
        value switch
        {
            ProjectIntelligenceWorkbenchSpendRevision workbenchSpend => (workbenchSpend.SpendId, workbenchSpend.Revision, workbenchSpend.PredecessorRevision, workbenchSpend.Scope),
            ProjectIntelligenceWorkbenchPlanRevision workbenchPlan => (workbenchPlan.WorkbenchId, workbenchPlan.Revision, workbenchPlan.PredecessorRevision, workbenchPlan.Scope),
            ProjectIntelligenceSourceRevision source => (source.SourceId, source.Revision, source.PredecessorRevision, source.Scope),
            ProjectIntelligenceEvidenceRevision evidence => (evidence.EvidenceId, evidence.Revision, evidence.PredecessorRevision, evidence.Scope),
            ProjectIntelligenceClaimRevision claim => (claim.ClaimId, claim.Revision, claim.PredecessorRevision, claim.Scope),
            ProjectIntelligenceDecisionRevision decision => (decision.DecisionId, decision.Revision, decision.PredecessorRevision, decision.Scope),
            ProjectIntelligenceRuleRevision rule => (rule.RuleId, rule.Revision, rule.PredecessorRevision, rule.Scope),
            ProjectIntelligenceWorkItemRevision workItem => (workItem.WorkItemId, workItem.Revision, workItem.PredecessorRevision, workItem.Scope),
            ProjectIntelligenceWorkStepRevision step => (step.StepId, step.Revision, step.PredecessorRevision, step.Scope),
            ProjectIntelligenceAreaRevision area => (area.AreaId, area.Revision, area.PredecessorRevision, area.Scope),
            ProjectIntelligenceFeatureRevision feature => (feature.FeatureId, feature.Revision, feature.PredecessorRevision, feature.Scope),
            ProjectIntelligenceProjectMetadata metadata => (metadata.ProjectMetadataId, metadata.Revision, metadata.PredecessorRevision, metadata.Scope),
            ProjectIntelligenceRelease release => (release.ReleaseId, release.Revision, release.PredecessorRevision, release.Scope),
            ProjectIntelligenceReleaseRelation relation => (relation.RelationId, relation.Revision, relation.PredecessorRevision, relation.Scope),
            ProjectIntelligenceMappingRunRevision run => (run.RunId, run.Revision, run.PredecessorRevision, run.Scope),
            ProjectIntelligenceMappingStageRevision stage => (ProjectIntelligenceProcessRecordKind.StageId(stage.RunId, stage.StageId), stage.Revision, stage.PredecessorRevision, stage.Scope),
            ProjectIntelligenceMappingCoverageRevision coverage => (coverage.CoverageId, coverage.Revision, coverage.PredecessorRevision, coverage.Scope),
            ProjectIntelligenceClarificationRevision clarification => (clarification.ClarificationId, clarification.Revision, clarification.PredecessorRevision, clarification.Scope),
            ProjectIntelligenceClarificationAnswerRevision answer => (answer.AnswerId, answer.Revision, answer.PredecessorRevision, answer.Scope),
            ProjectIntelligenceReviewFindingRevision finding => (finding.FindingId, finding.Revision, finding.PredecessorRevision, finding.Scope),
            ProjectIntelligenceBaselineDraftRevision draft => (draft.DraftId, draft.Revision, draft.PredecessorRevision, draft.Scope),
            _ => throw new JsonException("Unknown record contract.")
        };

    /// <summary>
    /// Every check runs, so one call can report several mismatches at once. The exception is a null
    /// scope, which ends the scope checks early.
    /// </summary>
    private static void ValidatePayloadIdentityAndScope(
        ParsedRevision parsed,
        ProjectIntelligenceRevisionTransition transition,
        string accountId,
        ICollection<ProjectIntelligenceValidationIssue> issues)
    {
        // Issues found while parsing go into the caller's list first, so they are reported
        // together with the identity mismatches found below.
        foreach (var issue in parsed.Issues)
        {
            issues.Add(issue);
        }

        // The comparison is ordinal and case-sensitive, so "Rec1" and "rec1" count as a mismatch.
        if (!string.Equals(parsed.RecordId, transition.RecordId, StringComparison.Ordinal))
        {
            AddIssue(issues, "record_id_mismatch", "payload", "The payload identity must match the revision transition.");
        }

        if (parsed.Revision != transition.NextRevision)
        {
            AddIssue(issues, "revision_mismatch", "payload/revision", "The payload revision must match the requested next revision.");
        }

        // An expected revision of 0 stands for "no predecessor". With ExpectedRevision 0 the
        // payload's predecessor must be null. With ExpectedRevision 3 it must be exactly 3.
        var expectedPredecessor = transition.ExpectedRevision == 0 ? (long?)null : transition.ExpectedRevision;
        if (parsed.PredecessorRevision != expectedPredecessor)
        {
            AddIssue(issues, "predecessor_revision_mismatch", "payload/predecessorRevision", "The payload predecessor must match the expected revision.");
        }

        if (parsed.Scope is null)
        {
            AddIssue(issues, "scope_required", "payload/scope", "Account and project scope are required.");
            // Returning here is required because the checks below read the members of Scope.
            return;
        }

        // The account is compared with the accountId passed in, not with the transition's scope.
        // The project is compared with the transition's project.
        if (!string.Equals(parsed.Scope.AccountId, accountId, StringComparison.Ordinal) ||
            !string.Equals(parsed.Scope.ProjectId, transition.Scope.ProjectId, StringComparison.Ordinal))
        {
            AddIssue(issues, "payload_scope_mismatch", "payload/scope", "The payload scope must match the authorized account and requested project.");
        }

        // This compares the whole scope through its default equality, so fields beyond account and
        // project must also agree. It can fire together with the previous mismatch.
        if (!EqualityComparer<ProjectIntelligenceScope>.Default.Equals(transition.Scope, parsed.Scope))
        {
            AddIssue(issues, "transition_scope_mismatch", "transition/scope", "Transition scope must match the record payload scope.");
        }
    }

    /// <summary>
    /// Account and project must always match. Each other source field that is null matches any
    /// target value. For example, a source with RepositoryId null accepts any repository, while
    /// "r1" requires the target to have "r1". CommitRange is compared with object.Equals. If the
    /// source has no product ids, any target passes. Otherwise the target needs at least one
    /// product id, and every one must appear in the source. With source {a,b}, target {a} passes,
    /// while {a,c} or an empty target fails. A null source or target returns false.
    /// </summary>
    private static bool ScopeSupports(ProjectIntelligenceScope source, ProjectIntelligenceScope target) =>
        source is not null && target is not null &&
        string.Equals(source.AccountId, target.AccountId, StringComparison.Ordinal) &&
        string.Equals(source.ProjectId, target.ProjectId, StringComparison.Ordinal) &&
        (source.RepositoryId is null || string.Equals(source.RepositoryId, target.RepositoryId, StringComparison.Ordinal)) &&
        (source.SubprojectId is null || string.Equals(source.SubprojectId, target.SubprojectId, StringComparison.Ordinal)) &&
        (source.Branch is null || string.Equals(source.Branch, target.Branch, StringComparison.Ordinal)) &&
        (source.CommitRange is null || Equals(source.CommitRange, target.CommitRange)) &&
        (source.Environment is null || string.Equals(source.Environment, target.Environment, StringComparison.Ordinal)) &&
        (source.Platform is null || string.Equals(source.Platform, target.Platform, StringComparison.Ordinal)) &&
        (source.WorkspaceId is null || string.Equals(source.WorkspaceId, target.WorkspaceId, StringComparison.Ordinal)) &&
        (source.AreaId is null || string.Equals(source.AreaId, target.AreaId, StringComparison.Ordinal)) &&
        ((source.ProductIds ?? []).Count == 0
            ? true
            : (target.ProductIds ?? []).Count > 0 && target.ProductIds.All(productId => source.ProductIds.Contains(productId, StringComparer.Ordinal)));
}
