/*
 * Snapshot of a retention job: ids, kind, status, cursor, progress counters and an optional JSON
 * artifact.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record RetentionJobView(
    string JobId,
    string AccountId,
    string Kind,
    string Status,
    RetentionCursor Cursor,
    RetentionProgress Progress,
    JsonElement? Artifact);
