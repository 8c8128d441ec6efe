/*
 * Immutable records that carry, for each source group, the import choice with its observed counts
 * and size, plus a catalog of the projects and workspaces that already exist.
 */
namespace Dramenex.Daemon.Import;

/// <summary>
/// Record equality compares the list members by reference, so two decisions holding equal but
/// separate path or tool lists are not equal.
/// </summary>
public sealed record ImportProjectDecision(
    string GroupId,
    string SourceKey,
    string Title,
    bool Selected,
    bool CreateProject,
    string? ExistingProjectId,
    string? RepositoryUrl,
    IReadOnlyList<string> ObservedPaths,
    IReadOnlyList<string> SourceTools,
    int SessionCount,
    int MessageCount,
    long ApproxBytes);

public sealed record ImportExistingProject(
    string Id,
    string Title,
    string Origin,
    string ImportSourceKey);

public sealed record ImportExistingWorkspace(
    string Id,
    string ProjectId,
    string Title,
    string Cwd);

public sealed record ImportProjectCatalog(
    IReadOnlyList<ImportExistingProject> Projects,
    IReadOnlyList<ImportExistingWorkspace> Workspaces);
