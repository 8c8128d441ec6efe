/*
 * Positional record holding one workflow step's kind, optional agent or sub-workflow target,
 * prompt, gate settings, dependencies and named inputs.
 */
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Memory.Workflows;

/// <summary>
/// Only OnDeny may be left out; it then defaults to Halt.
/// </summary>
public sealed record WorkflowStepSpec(
    string Id,
    WorkflowStepKind Kind,
    string? AgentSlug,
    string? SubWorkflowSlug,
    string? Prompt,
    string? When,
    string? Phase,
    string? ViewMode,
    string? Risk,
    string? Effect,
    IReadOnlyList<string>? Requires,
    string? GateLabel,
    string? LoopUntilGate,
    IReadOnlyDictionary<string, string?>? Inputs,
    WorkflowGateOnDeny OnDeny = WorkflowGateOnDeny.Halt);
