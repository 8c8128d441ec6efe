/*
 * Records for a distill run: a status snapshot carries progress counters and the run's current
 * draft of facts and pack sections, and a commit request sends one decision per fact, keyed by Id,
 * answered with written and skipped counts.
 */
using Dramenex.Daemon.Import;

namespace Dramenex.Daemon.Import.Distill;

public sealed record DistillDraft(
    string DistillRunId,
    string ProjectId,
    string WorkspaceId,
    IReadOnlyList<DistillFactDraft> Facts,
    IReadOnlyList<DistillPackSectionDraft> PackSections,
    IReadOnlyList<string> Warnings);

public sealed record DistillRunStatus(
    string DistillRunId,
    int Total,
    int Done,
    string? CurrentSourceId,
    string? CurrentTool,
    bool Finished,
    DistillDraft Draft,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Notes);

/// <summary>
/// Text is optional and stays null when a caller gives only the Id and Status.
/// </summary>
public sealed record DistillFactCommit(
    string Id,
    DistillFactStatus Status,
    string? Text = null);

public sealed record DistillCommitRequest(
    string DistillRunId,
    IReadOnlyList<DistillFactCommit> Facts,
    string? WorkspaceId = null);

public sealed record DistillCommitResult(
    bool Ok,
    int Written,
    int Skipped,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> WrittenIds);
