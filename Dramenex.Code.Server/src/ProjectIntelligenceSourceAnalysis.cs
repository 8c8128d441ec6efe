/*
 * Runs static symbol analysis over selected working-tree files and records each finding as a
 * candidate claim backed by evidence records. AnalyzeAsync checks permissions and bounds, captures
 * the files through a capture service, re-reads the current snapshot and requires it to match the
 * capture, then analyzes it. For each observation, PersistObservationAsync writes one evidence
 * record per location and then a claim linking them, using revision numbers that each write
 * expects to advance by one. Record ids and write keys are SHA-256 hashes of their inputs, so a
 * repeated run with the same inputs produces the same ids and keys.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.CodeAgent;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>
/// Carries the analysis request's session, paths and idempotency key unchanged into the capture
/// step.
/// </summary>
internal sealed record ProjectIntelligenceSourceCaptureRequest(
    string SessionId,
    IReadOnlyList<string> SelectedPaths,
    string IdempotencyKey);

/// <summary>
/// The primary constructor parameters are copied into the fields below, and a new capture service
/// is built from them on each AnalyzeAsync call.
/// </summary>
internal sealed class ProjectIntelligenceSourceAnalysisService(
    IDbContextFactory<CellDbContext> contextFactory,
    ProjectIntelligenceStore store,
    WorkflowRuntimeOptions runtimeOptions,
    string? trustedWorkflowWorkspaceId = null)
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, and the same options both
    /// read and write every payload in this class.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private IDbContextFactory<CellDbContext> contextFactory = contextFactory;

    private ProjectIntelligenceStore store = store;

    private WorkflowRuntimeOptions runtimeOptions = runtimeOptions;

    private string? trustedWorkflowWorkspaceId = trustedWorkflowWorkspaceId;

    /// <summary>
    /// Stamped on every evidence record written here; an existing evidence record carrying any
    /// other class is treated as an identity conflict.
    /// </summary>
    private const string AnalysisEvidenceClass = "static_ast_symbol";

    /// <summary>
    /// Plays the same role for claim records; an existing claim with another class causes a
    /// claim_identity_conflict.
    /// </summary>
    private const string AnalysisClaimClass = "static_ast_analysis";

    /// <summary>
    /// Reports setup failures as an error code with zero totals, and returns "accepted" once
    /// analysis ran, even if individual candidates failed to persist.
    /// </summary>
    public async Task<ProjectIntelligenceSourceAnalysisResult> AnalyzeAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceSourceAnalysisRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // All three permission checks run before the request itself is validated.
        actor.Demand("projects.manage");
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        // The request needs 1 to 32 paths and a non-blank key of at most 120 characters; for
        // example, 33 paths give invalid_analysis_request. A null request yields an empty session
        // id.
        if (request is null
            || string.IsNullOrWhiteSpace(request.SessionId)
            || request.SelectedPaths is null
            || request.SelectedPaths.Count is < 1 or > 32
            || string.IsNullOrWhiteSpace(request.IdempotencyKey)
            || request.IdempotencyKey.Length > 120)
        {
            return new ProjectIntelligenceSourceAnalysisResult("invalid_analysis_request", request?.SessionId ?? string.Empty, null, null, null, 0, 0);
        }

        var captureService = new ProjectIntelligenceSourceCaptureService(contextFactory, store, runtimeOptions, trustedWorkflowWorkspaceId);
        var capture = await captureService.CaptureAsync(
            actor,
            projectId,
            new ProjectIntelligenceSourceCaptureRequest(request.SessionId, request.SelectedPaths, request.IdempotencyKey),
            cancellationToken).ConfigureAwait(false);
        if (!capture.Ok)
        {
            return new ProjectIntelligenceSourceAnalysisResult(capture.Code, request.SessionId, capture, null, null, 0, 0);
        }

        // The snapshot is read again after capture and must have the same scope and digest (digest
        // case ignored), so evidence never describes content other than what was captured.
        var read = await captureService.ReadCurrentSnapshotAsync(actor, projectId, request.SessionId, request.SelectedPaths, cancellationToken).ConfigureAwait(false);
        if (read.Snapshot is null)
        {
            return new ProjectIntelligenceSourceAnalysisResult(read.Code, request.SessionId, capture, null, null, 0, 0);
        }

        var snapshot = read.Snapshot;
        if (snapshot.Scope != capture.Scope
            || !string.Equals(snapshot.ContentDigest, capture.SnapshotDigest, StringComparison.OrdinalIgnoreCase))
        {
            return new ProjectIntelligenceSourceAnalysisResult("analysis_snapshot_changed", request.SessionId, capture, null, null, 0, 0);
        }

        var analysis = ProjectIntelligenceSymbolAnalysis.Analyze(snapshot);
        // Only files with status "captured" are indexed, so observations located in any other file
        // fail later as source_unavailable.
        var capturedByPath = (capture.Files ?? [])
            .Where(static file => file.Status == "captured")
            .ToDictionary(static file => file.Path, StringComparer.Ordinal);
        var sourceByPath = snapshot.Files.ToDictionary(static file => file.Path, StringComparer.Ordinal);
        var candidates = new List<ProjectIntelligenceAnalyzedCandidate>(analysis.Observations.Count);
        foreach (var observation in analysis.Observations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The claim id hashes the serialized scope plus the observation key, so the same
            // observation in the same scope maps to the same claim on every run.
            var claimId = StableId("pi_ast_claim_", JsonSerializer.Serialize(snapshot.Scope, JsonOptions) + "\n" + observation.Key);
            try
            {
                candidates.Add(await PersistObservationAsync(
                    actor,
                    projectId,
                    request.IdempotencyKey,
                    capture,
                    capturedByPath,
                    sourceByPath,
                    observation,
                    claimId,
                    cancellationToken).ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the whole run, while other exceptions become a single failed
                // candidate so that the remaining observations are still processed.
                throw;
            }
            catch (Exception)
            {
                // A thrown write leaves no revision and an empty evidence list, unlike Failed
                // results, which carry the evidence gathered so far.
                candidates.Add(new ProjectIntelligenceAnalyzedCandidate(
                    claimId,
                    null,
                    observation.Predicate,
                    observation.Value,
                    observation.Language,
                    "write_failed",
                    [],
                    "record_write_failed"));
            }
        }

        // The last two values are the analysis's omitted-observation count and the total source
        // bytes read across all snapshot files.
        return new ProjectIntelligenceSourceAnalysisResult(
            "accepted",
            request.SessionId,
            capture,
            analysis.Files,
            candidates,
            analysis.OmittedObservationCount,
            snapshot.Files.Sum(static file => file.SourceBytesRead));
    }

    /// <summary>
    /// First verifies each location against the stored source and writes its evidence, then
    /// rechecks every source revision, then creates, updates, reuses or preserves the claim.
    /// Evidence written before a later failure is not rolled back.
    /// </summary>
    private async Task<ProjectIntelligenceAnalyzedCandidate> PersistObservationAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string operationKey,
        ProjectIntelligenceSourceCaptureResult capture,
        IReadOnlyDictionary<string, ProjectIntelligenceSourceCaptureFileResult> capturedByPath,
        IReadOnlyDictionary<string, ProjectIntelligenceSourceFile> sourceByPath,
        ProjectIntelligenceSymbolObservation observation,
        string claimId,
        CancellationToken cancellationToken)
    {
        var scope = capture.Scope;
        var evidence = new List<ProjectIntelligenceAnalyzedEvidence>(observation.Locations.Count);
        foreach (var location in observation.Locations)
        {
            // Each location needs a captured entry with a source id and revision, plus a snapshot
            // file with a content digest.
            if (!capturedByPath.TryGetValue(location.Path, out var captured)
                || !sourceByPath.TryGetValue(location.Path, out var file)
                || string.IsNullOrWhiteSpace(captured.SourceId)
                || captured.SourceRevision is null
                || string.IsNullOrWhiteSpace(file.ContentDigest))
            {
                return Failed("source_unavailable", "captured_source_missing", claimId, observation, evidence);
            }
            var sourceView = await store.GetAsync(actor, projectId, "source", captured.SourceId, cancellationToken).ConfigureAwait(false);
            // A missing source record also fails here, since its null revision never equals the
            // captured revision; Scope is only read when the record exists.
            if (sourceView?.Revision != captured.SourceRevision || sourceView.Scope != scope)
            {
                return Failed("source_stale", "source_revision_changed", claimId, observation, evidence);
            }
            var source = JsonSerializer.Deserialize<ProjectIntelligenceSourceRevision>(sourceView.Payload, JsonOptions);
            // The stored payload must still hold the snapshot's digest and the locator
            // "working-tree/" plus the location path.
            if (source is null || source.Scope != scope || source.ContentDigest != file.ContentDigest || source.Locator != "working-tree/" + location.Path)
            {
                return Failed("source_stale", "source_content_changed", claimId, observation, evidence);
            }

            // The id depends on the source id and observation key, not on the line range, so moved
            // lines update the same evidence record.
            var evidenceId = StableId("pi_ast_evi_", captured.SourceId + "\n" + observation.Key);
            var locator = source.Locator + $"#L{location.StartLine}-L{location.EndLine}";
            var existingEvidenceView = await store.GetAsync(actor, projectId, "evidence", evidenceId, cancellationToken).ConfigureAwait(false);
            ProjectIntelligenceEvidenceRevision? existingEvidence = null;
            if (existingEvidenceView is not null)
            {
                existingEvidence = JsonSerializer.Deserialize<ProjectIntelligenceEvidenceRevision>(existingEvidenceView.Payload, JsonOptions);
                if (existingEvidence is null
                    || existingEvidence.Scope != scope
                    || existingEvidence.SourceId != source.SourceId
                    || existingEvidence.EvidenceClass != AnalysisEvidenceClass)
                {
                    return Failed("record_conflict", "evidence_identity_conflict", claimId, observation, evidence);
                }
            }

            ProjectIntelligenceEvidenceRevision next;
            // An unchanged record is reused without writing, so re-running over the same content
            // adds no new revisions.
            if (existingEvidence is not null
                && existingEvidence.SourceRevision == source.Revision
                && existingEvidence.Locator == locator
                && existingEvidence.ContentDigest == source.ContentDigest)
            {
                next = existingEvidence;
            }
            else
            {
                // A new record starts at revision 1 with no previous revision; an existing
                // revision 3 becomes 4, with 3 as both the previous value and the expected
                // revision. checked throws instead of wrapping at long.MaxValue.
                var expected = existingEvidence?.Revision ?? 0L;
                next = new ProjectIntelligenceEvidenceRevision(
                    evidenceId,
                    checked(expected + 1),
                    expected == 0 ? null : expected,
                    scope,
                    source.SourceId,
                    source.Revision,
                    source.SourceId,
                    locator,
                    source.ContentDigest,
                    AnalysisEvidenceClass,
                    DateTimeOffset.UtcNow);
                // The write key combines the operation key, id, new revision and digest, so
                // repeating the same operation produces the same key.
                var write = await store.WriteAsync(
                    actor,
                    new ProjectIntelligenceRevisionTransition("evidence", evidenceId, scope, expected, next.Revision),
                    JsonSerializer.SerializeToElement(next, JsonOptions),
                    WriteKey(operationKey, evidenceId, next.Revision, source.ContentDigest),
                    cancellationToken).ConfigureAwait(false);
                if (!write.Ok)
                {
                    return Failed("evidence_conflict", write.Code, claimId, observation, evidence);
                }
            }

            evidence.Add(new ProjectIntelligenceAnalyzedEvidence(
                location.Path,
                location.StartLine,
                location.EndLine,
                source.SourceId,
                source.Revision,
                evidenceId,
                next.Revision));
        }

        // Source revisions are rechecked after all evidence is written, catching sources that
        // changed while the loop ran.
        foreach (var item in evidence)
        {
            var source = await store.GetAsync(actor, projectId, "source", item.SourceId, cancellationToken).ConfigureAwait(false);
            if (source?.Revision != item.SourceRevision)
            {
                return Failed("source_stale", "source_revision_changed", claimId, observation, evidence);
            }
        }

        // Links are sorted by evidence id in ordinal order, so comparing them with the stored
        // claim does not depend on the order of locations.
        var links = evidence.OrderBy(static item => item.EvidenceId, StringComparer.Ordinal)
            .Select(item => new ProjectIntelligenceEvidenceLink(item.EvidenceId, item.EvidenceRevision, "supports"))
            .ToArray();
        var existingClaimView = await store.GetAsync(actor, projectId, "claim", claimId, cancellationToken).ConfigureAwait(false);
        ProjectIntelligenceClaimRevision? existingClaim = null;
        if (existingClaimView is not null)
        {
            existingClaim = JsonSerializer.Deserialize<ProjectIntelligenceClaimRevision>(existingClaimView.Payload, JsonOptions);
            if (existingClaim is null || existingClaim.Scope != scope || existingClaim.EvidenceClass != AnalysisClaimClass)
            {
                return Failed("record_conflict", "claim_identity_conflict", claimId, observation, evidence);
            }
            // A claim that has left the candidate lifecycle is never overwritten; it is reported
            // as preserved_reviewed at its current revision.
            if (existingClaim.Lifecycle != "candidate")
            {
                return new ProjectIntelligenceAnalyzedCandidate(claimId, existingClaim.Revision, observation.Predicate, observation.Value, observation.Language, "preserved_reviewed", evidence, null);
            }
            // Same predicate, value and links, compared element by element, means nothing to
            // write, and the existing revision is returned as "reused".
            if (existingClaim.Predicate == observation.Predicate
                && existingClaim.Value == observation.Value
                && existingClaim.Evidence.SequenceEqual(links))
            {
                return new ProjectIntelligenceAnalyzedCandidate(claimId, existingClaim.Revision, observation.Predicate, observation.Value, observation.Language, "reused", evidence, null);
            }
        }

        // Every write here produces a "fact" in the "candidate" lifecycle, and its revision
        // follows the same expected-plus-one rule as evidence.
        var expectedClaim = existingClaim?.Revision ?? 0L;
        var claim = new ProjectIntelligenceClaimRevision(
            claimId,
            checked(expectedClaim + 1),
            expectedClaim == 0 ? null : expectedClaim,
            scope,
            observation.Predicate,
            observation.Value,
            "fact",
            "candidate",
            AnalysisClaimClass,
            links);
        var claimWrite = await store.WriteAsync(
            actor,
            new ProjectIntelligenceRevisionTransition("claim", claimId, scope, expectedClaim, claim.Revision),
            JsonSerializer.SerializeToElement(claim, JsonOptions),
            WriteKey(operationKey, claimId, claim.Revision, capture.SnapshotDigest ?? string.Empty),
            cancellationToken).ConfigureAwait(false);
        return claimWrite.Ok
            ? new ProjectIntelligenceAnalyzedCandidate(claimId, claim.Revision, observation.Predicate, observation.Value, observation.Language, expectedClaim == 0 ? "created" : "updated", evidence, null)
            : Failed("claim_conflict", claimWrite.Code, claimId, observation, evidence);
    }

    /// <summary>
    /// The result is the prefix followed by 64 lowercase hex characters of the SHA-256 hash of the
    /// UTF-8 identity.
    /// </summary>
    private static string StableId(string prefix, string identity)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        return prefix + Convert.ToHexStringLower(bytes);
    }

    /// <summary>
    /// The fields are joined with newlines before hashing, and the result is "pi-ast-" plus the
    /// lowercase hex hash.
    /// </summary>
    private static string WriteKey(string operationKey, string recordId, long revision, string contentDigest)
    {
        return "pi-ast-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(operationKey + "\n" + recordId + "\n" + revision + "\n" + contentDigest)));
    }

    /// <summary>
    /// Has no claim revision and copies the evidence gathered so far, so callers see which records
    /// were written before the failure.
    /// </summary>
    private static ProjectIntelligenceAnalyzedCandidate Failed(
        string status,
        string detail,
        string claimId,
        ProjectIntelligenceSymbolObservation observation,
        IReadOnlyList<ProjectIntelligenceAnalyzedEvidence> evidence)
    {
        return new ProjectIntelligenceAnalyzedCandidate(claimId, null, observation.Predicate, observation.Value, observation.Language, status, evidence.ToArray(), detail);
    }
}
