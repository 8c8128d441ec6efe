/*
 * Holds an instruction template and an optional list of payload bindings, which may be null.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowAgentEventTurnInstruction(
    string InstructionTemplate,
    IReadOnlyList<WorkflowAgentEventPayloadBinding>? PayloadMapping);
