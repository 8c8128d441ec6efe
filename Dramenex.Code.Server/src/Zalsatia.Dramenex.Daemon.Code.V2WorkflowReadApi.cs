/*
 * Immutable records carry read results for draft workflow runs: a run summary, an item pairing
 * that summary with a debug source summary, a page of items with an optional cursor, and a source
 * document holding raw JSON.
 */
using System.Collections.Generic;

namespace Dramenex.Code.Server;

/// <summary>
/// RunNumber is the only member with a default, so callers that omit it get 0.
/// </summary>
internal sealed record WorkflowVNextDraftRunSummary(
    string Contract,
    int ContractVersion,
    string RecordKind,
    string Id,
    string InstanceId,
    string VersionId,
    string ExecutionSourceKind,
    string ExecutionSourceId,
    WorkflowVNextOwner Owner,
    string State,
    string TriggerKind,
    string Cause,
    string Etag,
    long CreatedAt,
    long UpdatedAt,
    long? FinishedAt,
    string Outcome,
    long RunNumber = 0);
internal sealed record WorkflowVNextDraftDebugRunItem(
    WorkflowVNextDraftRunSummary Run,
    WorkflowVNextDraftDebugSourceSummary Source);
internal sealed record WorkflowVNextDraftDebugRunPage(IReadOnlyList<WorkflowVNextDraftDebugRunItem> Runs, string? NextCursor);
/// <summary>
/// Graph and Permissions are required JSON values, while Runtime is nullable and may be absent.
/// </summary>
internal sealed record WorkflowVNextDraftDebugSourceDocument(
    string DefinitionId,
    string ProjectId,
    string WorkspaceId,
    WorkflowVNextDraftRunSummary Run,
    WorkflowVNextDraftDebugSourceSummary Source,
    System.Text.Json.JsonElement Graph,
    System.Text.Json.JsonElement? Runtime,
    System.Text.Json.JsonElement Permissions);
