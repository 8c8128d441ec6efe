/*
 * Two immutable records: a status request that needs account, machine and session ids but may
 * leave turn and delivery ids null, and a receipt whose fields are all nullable.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowAgentEventStatusRequest(string AccountId, string MachineId, string SessionId, string? TurnId, string? DeliveryId, WorkflowAgentEventCaller Caller);

public sealed record WorkflowAgentEventReceipt(string? DeliveryId, string? AccountId, string? SessionId, string? LocalId, string? MessageId, long? Sequence, string? TurnId, string? TurnState);
