/*
 * Defines the records for one event-delivery turn request sent to a workflow agent, including the
 * caller identity and permission lists.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowAgentEventTurnRequest(
    string AccountId,
    string MachineId,
    string SubscriptionId,
    string DeliveryId,
    WorkflowAgentEventCaller Caller,
    WorkflowAgentEventTarget Target,
    string TurnId,
    WorkflowAgentEventEnvelope Event,
    WorkflowAgentEventTurnInstruction Turn);

/// <summary>
/// The caller carries its own AccountId alongside the request's, and lists its permitted actions
/// and resource kinds as plain strings.
/// </summary>
public sealed record WorkflowAgentEventCaller(
    string AccountId,
    string PrincipalId,
    string PrincipalKind,
    string ApplicationId,
    IReadOnlyList<string> AllowedActions,
    IReadOnlyList<string> AllowedResourceKinds);
