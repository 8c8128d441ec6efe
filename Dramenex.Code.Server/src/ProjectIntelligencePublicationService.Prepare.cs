using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligencePublicationService
{
    /// <summary>
    /// Prepares the publication of one current claim: a first manifest revision pinning the claim
    /// and the evidence it links, at the project's current knowledge revision, with its rendered
    /// "project-knowledge.md" artifact. Nothing is written.
    /// </summary>
    public async Task<ProjectIntelligencePublicationPreparation> PrepareAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string claimId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        // A blank id or one over 200 characters is reported as not found before a context is
        // opened.
        if (string.IsNullOrWhiteSpace(claimId) || claimId.Length > 200)
            return new ProjectIntelligencePublicationPreparation("claim_not_found");
        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        // The project is matched under the actor's account, so another account's project id reads
        // as not found.
        if (!await context.Projects.AsNoTracking().AnyAsync(row => row.AccountId == actor.AccountId && row.Id == projectId, cancellationToken))
            return new ProjectIntelligencePublicationPreparation("project_not_found");
        // The queries below reuse this filter and each runs separately. Manifest rows are never
        // counted or matched.
        var rows = context.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(row => row.AccountId == actor.AccountId && row.ProjectId == projectId && row.RecordKind != ManifestRecordKind);
        // The knowledge revision is the inventory row count, as PublishAsync counts it.
        var knowledgeRevision = await rows.LongCountAsync(cancellationToken);
        // SingleOrDefault throws if more than one current claim row shares this id.
        var claimRow = await rows.SingleOrDefaultAsync(row => row.RecordKind == "claim" && row.RecordId == claimId && row.IsCurrent, cancellationToken);
        if (claimRow is null)
            return new ProjectIntelligencePublicationPreparation("claim_not_found");
        var claim = JsonSerializer.Deserialize<ProjectIntelligenceClaimRevision>(claimRow.PayloadJson, JsonOptions);
        // The payload's own id must equal the requested id, and a rejected claim is never
        // publishable.
        if (claim is null || claim.ClaimId != claimId || claim.Lifecycle == "rejected")
            return new ProjectIntelligencePublicationPreparation("claim_not_publishable");
        var records = new List<ProjectIntelligencePublicationRecordReference>
        {
            new("claim", claim.ClaimId, claim.Revision, claim.Scope)
        };
        // Evidence is pinned at the exact linked revision, not the current one. One missing row or
        // unreadable scope fails the whole preparation.
        foreach (var link in claim.Evidence ?? [])
        {
            var evidenceRow = await rows.SingleOrDefaultAsync(row => row.RecordKind == "evidence" && row.RecordId == link.EvidenceId && row.Revision == link.EvidenceRevision, cancellationToken);
            var evidenceScope = evidenceRow is null ? null : JsonSerializer.Deserialize<ProjectIntelligenceScope>(evidenceRow.ScopeJson, JsonOptions);
            if (evidenceScope is null)
                return new ProjectIntelligencePublicationPreparation("publication_evidence_not_found");
            records.Add(new("evidence", link.EvidenceId, link.EvidenceRevision, evidenceScope));
        }
        // The id derives from the claim, e.g. claim "c1" gives "publication_c1" at revision 1 with
        // no predecessor. Distinct drops repeated evidence links, and ordinal ordering puts
        // "claim" ahead of "evidence".
        var manifest = new ProjectIntelligencePublicationManifest(
            "publication_" + claim.ClaimId, 1, null, claim.Scope, knowledgeRevision,
            records.Distinct().OrderBy(item => item.RecordKind, StringComparer.Ordinal).ThenBy(item => item.RecordId, StringComparer.Ordinal).ToArray(),
            [], DateTimeOffset.UtcNow);
        var content = RenderPublicationClaims(manifest, [claim]);
        // The limit is measured in UTF-8 bytes, not characters.
        if (Encoding.UTF8.GetByteCount(content) > MaxManifestBytes)
            return new ProjectIntelligencePublicationPreparation("publication_artifact_too_large");
        return new ProjectIntelligencePublicationPreparation("prepared", manifest with
        {
            Artifacts = [new ProjectIntelligencePublicationArtifact("project-knowledge.md", ArtifactDigest(content), 1, knowledgeRevision)]
        }, content);
    }
}
