/*
 * Defines a read snapshot of a project's accepted metadata, phase history, releases and release
 * relations, plus static validators for proposed metadata, release and relation revisions. Each
 * public Validate overload throws on a null argument, then runs a shared identity check (id,
 * revision chain, scope) and type-specific checks. Each check appends a coded issue with a
 * slash-separated field path to one list, so a caller gets every problem at once rather than the
 * first. The list is turned into a result only at the end, through Result.
 */
using System.ComponentModel;

namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Accepted project-scoped catalog, metadata, and lifecycle as of an external read.
/// Collections and scalar properties are present; missing states are described by source evidence.
/// </summary>
public sealed record ProjectIntelligenceProjectStateSnapshot(
    string AccountId,
    string ProjectId,
    ProjectIntelligenceProjectMetadata Metadata,
    string MetadataAuthor,
    DateTimeOffset? MetadataUpdatedAtUtc,
    IReadOnlyList<ProjectIntelligencePhaseHistoryEntry> PhaseHistory,
    IReadOnlyList<ProjectIntelligenceRelease> Releases,
    IReadOnlyList<ProjectIntelligenceReleaseRelation> ReleaseRelations,
    string DefaultProjectDescription,
    DateTimeOffset AsOfUtc);

/// <summary>Validation for server-assigned project metadata, release catalog, and relation records.</summary>
public static class ProjectIntelligenceProjectStateValidation
{
    /// <summary>
    /// Length and count limits shared by the validators; identity and repository fields use a
    /// literal 200 instead.
    /// </summary>
    private const int MaxDescriptionLength = 8000;
    private const int MaxTechnologyCount = 100;
    private const int MaxProducts = 50;
    private const int MaxListTextLength = 240;
    private const int MaxReleaseTextLength = 1000;

    /// <summary>Validates a proposed project metadata revision without requiring its server-assigned author.</summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceProjectMetadata? value)
    {
        // The parameter is nullable, but null is rejected with an exception rather than reported
        // as a validation issue.
        ArgumentNullException.ThrowIfNull(value);
        List<ProjectIntelligenceValidationIssue> issues = [];
        ValidateIdentity(value.ProjectMetadataId, value.Revision, value.PredecessorRevision, value.Scope, "projectMetadataId", issues);
        OptionalBounded(value.Description, "description", MaxDescriptionLength, issues);
        if (!ProjectIntelligenceProjectPhase.All.Contains(value.Phase))
            Add(issues, "invalid_project_phase", "phase", "The phase must be one of the supported descriptive project phases.");
        OptionalBounded(value.PhaseChangeReason, "phaseChangeReason", MaxListTextLength, issues);
        // The policy revision must fall in 1..Revision; for example, Revision 4 with policy
        // revision 5 or 0 is flagged, while 4 itself passes.
        if (value.PhasePolicyApplicationRevision is { } policyRevision && (policyRevision < 1 || policyRevision > value.Revision))
            Add(issues, "invalid_phase_policy_application_revision", "phasePolicyApplicationRevision", "The phase policy application must reference a positive metadata revision no later than this revision.");
        // Null and empty are distinguished here: an empty list is accepted, but a null list is an
        // issue.
        if (value.DescriptionEvidence is null)
            Add(issues, "evidence_list_required", "descriptionEvidence", "Description evidence must be an explicit list, which may be empty for a direct user report.");
        if (value.Technologies is null)
            Add(issues, "technology_list_required", "technologies", "Technologies must be an explicit list.");
        else
        {
            // An oversized list is flagged, but every entry is still validated, so one call can
            // report both the count and per-entry problems.
            if (value.Technologies.Count > MaxTechnologyCount)
                Add(issues, "too_many_technologies", "technologies", $"No more than {MaxTechnologyCount} technologies are allowed.");
            for (int i = 0; i < value.Technologies.Count; i++)
                ValidateTechnology(value.Technologies[i], $"technologies[{i}]", issues);
        }

        // Unlike technologies, a null products list raises no issue and is simply skipped.
        IReadOnlyList<ProjectIntelligenceProduct>? products = value.Products;
        if (products is not null)
        {
            if (products.Count > MaxProducts)
                Add(issues, "too_many_products", "products", $"No more than {MaxProducts} products are allowed.");
            // Ordinal comparison makes product IDs case-sensitive, so "A" and "a" do not collide.
            HashSet<string> identities = new(StringComparer.Ordinal);
            for (int i = 0; i < products.Count; i++)
            {
                ProjectIntelligenceProduct product = products[i];
                string path = $"products[{i}]";
                if (product is null)
                {
                    Add(issues, "product_required", path, "A product entry is required.");
                    // A null entry gets one issue and its fields are not inspected.
                    continue;
                }

                RequiredBounded(product.ProductId, path + "/productId", MaxTechnologyCount, issues);
                RequiredBounded(product.Name, path + "/name", MaxListTextLength, issues);
                OptionalBounded(product.Description, path + "/description", MaxReleaseTextLength, issues);
                // Only non-blank IDs are tracked; the first occurrence is accepted and each later
                // repeat is flagged at its own index path.
                if (!string.IsNullOrWhiteSpace(product.ProductId) && !identities.Add(product.ProductId))
                    Add(issues, "duplicate_product_id", path + "/productId", "Product IDs must be unique within a project catalog.");
            }
        }

        return Result(issues);
    }

    /// <summary>Validates a proposed product release revision without requiring its server-assigned author.</summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceRelease? value)
    {
        ArgumentNullException.ThrowIfNull(value);
        List<ProjectIntelligenceValidationIssue> issues = [];
        ValidateIdentity(value.ReleaseId, value.Revision, value.PredecessorRevision, value.Scope, "releaseId", issues);
        RequiredBounded(value.Version, "version", MaxTechnologyCount, issues);
        if (!ProjectIntelligenceReleaseStatus.All.Contains(value.Status))
            Add(issues, "invalid_release_status", "status", "The release status is not supported.");
        if (!ProjectIntelligenceReleaseEvidenceState.All.Contains(value.EvidenceState))
            Add(issues, "invalid_release_evidence_state", "evidenceState", "The release evidence state is not supported.");
        // A null evidence list with a Verified state produces this issue and the explicit-list
        // issue below, so two issues are reported.
        if (value.EvidenceState == ProjectIntelligenceReleaseEvidenceState.Verified && (value.Evidence is null || value.Evidence.Count == 0))
            Add(issues, "verified_release_requires_evidence", "evidence", "A verified release state requires source evidence.");
        // Released needs an evidence state other than Unknown, while the check above adds evidence
        // only when the state is Verified.
        if (value.Status == ProjectIntelligenceReleaseStatus.Released && value.EvidenceState == ProjectIntelligenceReleaseEvidenceState.Unknown)
            Add(issues, "released_state_requires_provenance", "evidenceState", "A released product state must be reported or backed by verified evidence.");
        OptionalBounded(value.Stream, "stream", MaxListTextLength, issues);
        OptionalBounded(value.Platform, "platform", MaxListTextLength, issues);
        OptionalBounded(value.Channel, "channel", MaxListTextLength, issues);
        OptionalBounded(value.IntendedScope, "intendedScope", MaxReleaseTextLength, issues);
        OptionalBounded(value.RepositoryId, "repositoryId", 200, issues);
        OptionalBounded(value.ArtifactReference, "artifactReference", MaxReleaseTextLength, issues);
        if (value.Evidence is null)
            Add(issues, "evidence_list_required", "evidence", "Release evidence must be an explicit list.");
        // Non-released statuses may not carry a release date; a Released status without a date is
        // not flagged.
        if (value.Status != ProjectIntelligenceReleaseStatus.Released && value.ReleasedAtUtc is not null)
            Add(issues, "released_date_without_released_status", "releasedAtUtc", "A release date is only valid for a released product state.");
        return Result(issues);
    }

    /// <summary>Validates a proposed release applicability relation without requiring its server-assigned author.</summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceReleaseRelation? value)
    {
        ArgumentNullException.ThrowIfNull(value);
        List<ProjectIntelligenceValidationIssue> issues = [];
        ValidateIdentity(value.RelationId, value.Revision, value.PredecessorRevision, value.Scope, "relationId", issues);
        RequiredBounded(value.WorkItemId, "workItemId", 200, issues);
        // Only positivity is checked for referenced revisions; whether they exist is not checked
        // here.
        Positive(value.WorkItemRevision, "workItemRevision", issues);
        RequiredBounded(value.ReleaseId, "releaseId", 200, issues);
        Positive(value.ReleaseRevision, "releaseRevision", issues);
        if (!ProjectIntelligenceReleaseRelationKind.All.Contains(value.Relation))
            Add(issues, "invalid_release_relation", "relation", "The release applicability relation is not supported.");
        // The else keeps a null evidence list from also producing the verified-relation issue,
        // unlike the release validator.
        if (value.Evidence is null)
            Add(issues, "evidence_list_required", "evidence", "Relation evidence must be an explicit list.");
        else if ((value.Relation == ProjectIntelligenceReleaseRelationKind.AffectedVerified ||
                  value.Relation == ProjectIntelligenceReleaseRelationKind.FixedVerified ||
                  value.Relation == ProjectIntelligenceReleaseRelationKind.FixedReleased) && value.Evidence.Count == 0)
            Add(issues, "verified_relation_requires_evidence", "evidence", "Verified affected or fixed version relations require source evidence.");
        return Result(issues);
    }

    /// <summary>
    /// Validates one technology entry and writes each issue under the entry's indexed path, such as
    /// technologies[2]/role.
    /// </summary>
    private static void ValidateTechnology(
        ProjectIntelligenceTechnology? value,
        string path,
        List<ProjectIntelligenceValidationIssue> issues)
    {
        if (value is null)
        {
            Add(issues, "technology_required", path, "A technology entry is required.");
            return;
        }
        RequiredBounded(value.Technology, path + "/technology", MaxListTextLength, issues);
        OptionalBounded(value.VersionRange, path + "/versionRange", MaxListTextLength, issues);
        OptionalBounded(value.Role, path + "/role", MaxListTextLength, issues);
        OptionalBounded(value.RepositoryId, path + "/repositoryId", 200, issues);
        OptionalBounded(value.SubprojectId, path + "/subprojectId", 200, issues);
        if (!ProjectIntelligenceTechnologyAuthority.All.Contains(value.Authority))
            Add(issues, "invalid_technology_authority", path + "/authority", "The technology authority is not supported.");
        // As with relations, the else-if reports a null evidence list once; an empty list fails
        // only for evidence-backed authorities.
        if (value.Evidence is null)
            Add(issues, "evidence_list_required", path + "/evidence", "Technology evidence must be an explicit list.");
        else if ((value.Authority is ProjectIntelligenceTechnologyAuthority.Observed or ProjectIntelligenceTechnologyAuthority.Corroborated or ProjectIntelligenceTechnologyAuthority.Confirmed) &&
                 value.Evidence.Count == 0)
            Add(issues, "technology_evidence_required", path + "/evidence", "Observed, corroborated, and confirmed technology statements require source evidence.");
    }

    /// <summary>
    /// Shared identity check for all three record types: bounded ID, a consistent revision chain,
    /// and scope issues merged from the general validator.
    /// </summary>
    private static void ValidateIdentity(
        string? id,
        long revision,
        long? predecessorRevision,
        ProjectIntelligenceScope scope,
        string idPath,
        List<ProjectIntelligenceValidationIssue> issues)
    {
        RequiredBounded(id, idPath, 200, issues);
        // The comparisons group as ((revision == 1) != (predecessor is null)), so revision 1 must
        // have no predecessor and later revisions must have one. Revision 3 with predecessor 2
        // passes, revision 3 with predecessor 1 or none fails, and revision 1 with predecessor 0
        // fails. The issue path is always "revision", whatever idPath is.
        if (revision < 1 || revision == 1 != (predecessorRevision is null) || revision > 1 && predecessorRevision != revision - 1)
            Add(issues, "invalid_revision_chain", "revision", "Revisions must form a chain starting at 1 with each predecessor immediately before it.");
        // Scope issues are appended unchanged, so their codes and paths come from the general
        // scope validator.
        ProjectIntelligenceValidationResult scopeResult = ProjectIntelligenceValidation.ValidateScope(scope);
        issues.AddRange(scopeResult.Issues);
    }

    /// <summary>
    /// Null, empty and whitespace-only values all count as missing; length is checked only for
    /// values that are present.
    /// </summary>
    private static void RequiredBounded(string? value, string path, int maxLength, List<ProjectIntelligenceValidationIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(value))
            Add(issues, "value_required", path, "A value is required.");
        else if (value.Length > maxLength)
            Add(issues, "value_too_long", path, $"The value must be {maxLength} characters or fewer.");
    }

    /// <summary>
    /// Null means omitted and is accepted, while any non-null blank string, including an empty one,
    /// is rejected so that absence has one form.
    /// </summary>
    private static void OptionalBounded(string? value, string path, int maxLength, List<ProjectIntelligenceValidationIssue> issues)
    {
        if (value is not null && string.IsNullOrWhiteSpace(value))
            Add(issues, "invalid_optional_value", path, "An optional value must be omitted rather than blank.");
        else if (value is not null && value.Length > maxLength)
            Add(issues, "value_too_long", path, $"The value must be {maxLength} characters or fewer.");
    }

    /// <summary>
    /// Rejects zero and negatives; used for revision references in relations.
    /// </summary>
    private static void Positive(long value, string path, List<ProjectIntelligenceValidationIssue> issues)
    {
        if (value < 1)
            Add(issues, "positive_value_required", path, "A referenced revision must be positive.");
    }

    private static void Add(List<ProjectIntelligenceValidationIssue> issues, string code, string path, string message) =>
        issues.Add(new ProjectIntelligenceValidationIssue(code, path, message));
    /// <summary>
    /// With no issues the shared Success value is returned; otherwise a new result wraps the
    /// collected list.
    /// </summary>
    private static ProjectIntelligenceValidationResult Result(List<ProjectIntelligenceValidationIssue> issues) =>
        issues.Count == 0 ? ProjectIntelligenceValidationResult.Success : new ProjectIntelligenceValidationResult(issues);
}
