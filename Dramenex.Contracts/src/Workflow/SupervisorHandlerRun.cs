/*
 * Immutable positional record of string identifiers, state and cause; Finite defaults to true when
 * omitted.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record SupervisorHandlerRun(
    string Id,
    string InstanceId,
    string ParentActivationId,
    string State,
    string Cause,
    string EventId,
    bool Finite = true);
