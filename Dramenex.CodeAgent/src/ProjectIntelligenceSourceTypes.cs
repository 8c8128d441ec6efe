using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.CodeAgent;

/// <summary>
/// Describes one bounded source file captured in a scoped project-intelligence snapshot.
/// </summary>
public sealed record ProjectIntelligenceSourceFile(
    string Path,
    string Status,
    string ExclusionReason,
    int SourceBytesRead,
    int CapturedUtf8Bytes,
    string ContentDigest,
    string Content);

/// <summary>
/// Summarizes which files were actually captured and which requested files were skipped or truncated.
/// </summary>
public sealed record ProjectIntelligenceSourceCoverage(
    int RequestedFiles,
    int CapturedFiles,
    int ExcludedFiles,
    int UnavailableFiles,
    int TruncatedFiles,
    bool IsComplete,
    bool SelectionTruncated = false);

/// <summary>
/// Bounded source content captured from one project-intelligence scope.
/// </summary>
public sealed record ProjectIntelligenceSourceSnapshot(
    ProjectIntelligenceScope Scope,
    IReadOnlyList<ProjectIntelligenceSourceFile> Files,
    string ContentDigest,
    ProjectIntelligenceSourceCoverage Coverage);
