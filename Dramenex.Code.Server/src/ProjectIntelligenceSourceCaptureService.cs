/*
 * Records that carry the outcome of a source capture, with optional scope, digest, coverage and
 * per-file results, plus a code paired with an analysis snapshot.
 */
using System.Collections.Generic;
using System.Text.Json;
using Dramenex.CodeAgent;
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

/// <summary>
/// Every member after SessionId defaults to null or false, so a result can be built from only a
/// code and session id.
/// </summary>
internal sealed record ProjectIntelligenceSourceCaptureResult(
    string Code,
    string SessionId,
    ProjectIntelligenceScope Scope = null,
    string SnapshotDigest = null,
    ProjectIntelligenceSourceCoverage Coverage = null,
    IReadOnlyList<ProjectIntelligenceSourceCaptureFileResult> Files = null,
    bool Replayed = false)
{
    /// <summary>
    /// String equality is exact and case-sensitive, so any other code, including null, gives false.
    /// </summary>
    public bool Ok => Code == "accepted";
}

/// <summary>
/// Source and evidence ids and revisions stay null unless given, and both reuse flags default to
/// false.
/// </summary>
internal sealed record ProjectIntelligenceSourceCaptureFileResult(
    string Path,
    string Status,
    string ExclusionReason,
    string SourceId = null,
    long? SourceRevision = null,
    string EvidenceId = null,
    long? EvidenceRevision = null,
    bool SourceReused = false,
    bool EvidenceReused = false);

internal sealed record ProjectIntelligenceAnalysisSnapshotRead(
    string Code,
    ProjectIntelligenceSourceSnapshot Snapshot);
