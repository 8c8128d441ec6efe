/*
 * Immutable result of a workflow recovery command, holding run and attempt identifiers, affected
 * and rerun nodes, raw JSON history entries and risk items.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// RecoveryCommandId and Error default to null, so callers may omit them.
/// </summary>
public sealed record WorkflowVNextRecoveryResult(
    bool Ok,
    bool Applied,
    bool Reused,
    string Command,
    string OriginRunId,
    string LinkedRunId,
    IReadOnlyList<string> LinkedAttemptIds,
    IReadOnlyList<WorkflowVNextRecoveryAffectedNode> AffectedNodes,
    IReadOnlyList<string> RerunNodeIds,
    IReadOnlyList<string> PreserveAttemptIds,
    IReadOnlyList<System.Text.Json.JsonElement> HistoryAttempts,
    IReadOnlyList<System.Text.Json.JsonElement> HistoryLogs,
    IReadOnlyList<WorkflowVNextRecoveryRisk> Risks,
    bool HistoryImmutable,
    string? RecoveryCommandId = null,
    WorkflowDiagnostic? Error = null);
