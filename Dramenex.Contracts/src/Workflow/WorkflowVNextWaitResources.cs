/*
 * A record of six flags describing a workflow wait's resource state.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowVNextWaitResources(
    bool Wasm,
    bool Thread,
    bool Http,
    bool Sleeping,
    bool Released,
    bool ConsumesConcurrencySlot);
