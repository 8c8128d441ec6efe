/*
 * Positional records capturing a workflow run and the state of each of its nodes.
 */
using System.Collections.Generic;

namespace Dramenex.Code.Server;

/// <summary>
/// Nodes holds the per-node snapshots, and AccountId, ErrorCode and FinishedAt may be null.
/// </summary>
internal sealed record WorkflowRunSnapshot(
    string Id,
    string? AccountId,
    string WorkspaceId,
    string Slug,
    int Revision,
    string State,
    string TriggerKind,
    bool CancelRequested,
    string? ErrorCode,
    IReadOnlyList<WorkflowRunNodeSnapshot> Nodes,
    long CreatedAt,
    long UpdatedAt,
    long? FinishedAt);

/// <summary>
/// OutputJson is optional and defaults to null when omitted.
/// </summary>
internal sealed record WorkflowRunNodeSnapshot(
    string NodeId,
    string State,
    string? ErrorCode,
    long UpdatedAt,
    string? OutputJson = null);
