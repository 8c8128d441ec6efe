/*
 * Immutable records that describe a workflow recovery preview: the nodes it affects, the node ids
 * to rerun, the attempt ids to keep, and any risks found.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// The optional details default to null, so callers set only those that apply.
/// </summary>
public sealed record WorkflowVNextRecoveryAffectedNode(
    string NodeId,
    string Action,
    string Reason,
    string? Risk = null,
    string? ReceiptStatus = null,
    string? OriginalAttemptId = null,
    int? NextAttemptNumber = null);

public sealed record WorkflowVNextRecoveryRisk(string Code, string? NodeId, string Message);

/// <summary>
/// Error defaults to null when it is not supplied.
/// </summary>
public sealed record WorkflowVNextRecoveryPreview(
    bool Ok,
    string Command,
    string OriginRunId,
    string LinkedRunId,
    IReadOnlyList<WorkflowVNextRecoveryAffectedNode> AffectedNodes,
    IReadOnlyList<string> RerunNodeIds,
    IReadOnlyList<string> PreserveAttemptIds,
    IReadOnlyList<WorkflowVNextRecoveryRisk> Risks,
    bool RequiresAcknowledgement,
    bool HistoryImmutable,
    WorkflowDiagnostic? Error = null);
