using Dramenex.Contracts;

namespace Dramenex.Daemon.Import;

/// <summary>One physical project folder seen in older local AI tools.</summary>
public sealed record ImportProjectObservation(
    string Id,
    string Cwd,
    string Label,
    bool FolderExists,
    string GitRoot,
    string RepositoryUrl,
    int SessionCount,
    int MessageCount,
    long ApproxBytes,
    long FirstAtMs,
    long LastAtMs,
    IReadOnlyList<ImportSourceTool> Tools,
    IReadOnlyList<string> SessionKeys);

/// <summary>One Dramenex project supported by one or more folder observations.</summary>
public sealed record ImportProjectCandidate(
    string Id,
    string SourceKey,
    string Name,
    string RepositoryUrl,
    ImportProjectConfidence Confidence,
    string MatchReason,
    string MatchedProjectId,
    string MatchedProjectTitle,
    int SessionCount,
    int MessageCount,
    long ApproxBytes,
    long FirstAtMs,
    long LastAtMs,
    IReadOnlyList<ImportSourceTool> Tools,
    IReadOnlyList<ImportProjectObservation> Observations);
