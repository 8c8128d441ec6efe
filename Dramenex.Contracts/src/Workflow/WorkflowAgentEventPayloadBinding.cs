/*
 * Pairs a name with a source JSON pointer string; nothing here checks that the pointer is valid.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowAgentEventPayloadBinding(
    string Name,
    string SourceJsonPointer);
