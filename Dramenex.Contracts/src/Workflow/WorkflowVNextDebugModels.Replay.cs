/*
 * Two immutable records carry workflow debug replay data: one describes a requested replay of a
 * run's node, the other reports how that command finished.
 */
namespace Dramenex.Contracts.Workflow;

/// <summary>
/// The record only holds values and checks none of them, including how ConfirmationRequired relates
/// to ConfirmationAccepted.
/// </summary>
public sealed record WorkflowVNextDebugReplayRequest(
    int Version,
    string RunId,
    string CommandId,
    string Command,
    string NodeId,
    string NodeKind,
    int? GraphRevision,
    string AttemptState,
    string EffectStatus,
    string AnalysisClassification,
    int ReplayAttemptNumber,
    bool ConfirmationRequired,
    bool ConfirmationAccepted,
    string AcceptedByPrincipalId,
    long AcceptedAt,
    string PayloadFingerprint);

/// <summary>
/// Matched to its request only through CommandId.
/// </summary>
public sealed record WorkflowVNextDebugReplayCompletion(
    string CommandId,
    string Outcome,
    string Error,
    long CompletedAt,
    bool Reused);
