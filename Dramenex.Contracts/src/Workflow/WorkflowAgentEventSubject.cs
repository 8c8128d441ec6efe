/*
 * Identifies an event's subject by two required strings, a kind and an id.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowAgentEventSubject(
    string Kind,
    string Id);
