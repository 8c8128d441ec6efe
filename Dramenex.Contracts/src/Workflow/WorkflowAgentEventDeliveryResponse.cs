/*
 * Carries a delivery's outcome and id; receipt and error default to null when omitted.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowAgentEventDeliveryResponse(
    string Outcome,
    string DeliveryId,
    WorkflowAgentEventReceipt? Receipt = null,
    string? Error = null);
