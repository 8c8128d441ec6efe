/*
 * Immutable record for one workflow run's state, with times stored as Unix milliseconds.
 */
namespace Dramenex.Daemon.ServerClient;

internal sealed record WorkflowRunSnapshot(
    string RunId,
    string WorkspaceId,
    string Slug,
    bool Running,
    long StartedAt,
    long? FinishedAt,
    string? Error,
    bool Cancelled,
    string? CheckpointRunId = null);
