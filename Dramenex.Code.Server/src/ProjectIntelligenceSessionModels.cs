/*
 * Records that carry a request to analyze selected paths in a session, and its result: candidate
 * claims, each backed by evidence line ranges with source and evidence revisions.
 */
using Dramenex.CodeAgent;

namespace Dramenex.Code.Server;

internal sealed record ProjectIntelligenceSourceAnalysisRequest(
    string SessionId,
    IReadOnlyList<string> SelectedPaths,
    string IdempotencyKey);

internal sealed record ProjectIntelligenceAnalyzedEvidence(
    string Path,
    int StartLine,
    int EndLine,
    string SourceId,
    long SourceRevision,
    string EvidenceId,
    long EvidenceRevision);

internal sealed record ProjectIntelligenceAnalyzedCandidate(
    string ClaimId,
    long? Revision,
    string Predicate,
    string Value,
    string Language,
    string Status,
    IReadOnlyList<ProjectIntelligenceAnalyzedEvidence> Evidence,
    string? Detail = null);

/// <summary>
/// Capture, Files and Candidates stay null unless supplied, so a result can carry only a code and
/// session.
/// </summary>
internal sealed record ProjectIntelligenceSourceAnalysisResult(
    string Code,
    string SessionId,
    ProjectIntelligenceSourceCaptureResult? Capture = null,
    IReadOnlyList<ProjectIntelligenceAnalysisFileOutcome>? Files = null,
    IReadOnlyList<ProjectIntelligenceAnalyzedCandidate>? Candidates = null,
    int OmittedObservationCount = 0,
    long BytesRead = 0)
{
    /// <summary>
    /// String equality here is case-sensitive, so "Accepted" counts as not ok.
    /// </summary>
    public bool Ok => Code == "accepted";
}
