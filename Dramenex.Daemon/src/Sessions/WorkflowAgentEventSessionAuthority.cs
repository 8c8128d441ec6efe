/*
 * Defines two immutable records that compare by value.
 */
using Dramenex.CodeAgent;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Account, machine and session ids are non-nullable; the other four ids may be null.
/// </summary>
internal sealed record WorkflowAgentEventSessionAuthority(
    string AccountId,
    string MachineId,
    string SessionId,
    string? ProjectId,
    string? WorkspaceId,
    string? ExecutionEnvironmentId,
    string? AgentId);

/// <summary>
/// Bundles a user turn with its local id and two fingerprints.
/// </summary>
internal sealed record ValidatedWorkflowAgentEventTurn(
    string LocalId,
    string RequestFingerprint,
    string TurnFingerprint,
    CodeAgentUserTurn Turn);
