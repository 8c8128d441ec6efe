/*
 * Holds the lookup tables built from a native-execution declaration, each exposed read-only and
 * keyed by execution reference, source-pin reference or node id. Only code inside this assembly
 * can construct it, so outside consumers receive finished instances rather than building their
 * own.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow;

public sealed class WorkflowNativeExecutionDeclarationIndex
{
    /// <summary>
    /// Stores each argument by reference without copying or checking it, so the index exposes
    /// exactly the dictionaries and values the caller supplied.
    /// </summary>
    internal WorkflowNativeExecutionDeclarationIndex(
        int contractVersion,
        IReadOnlyDictionary<WorkflowNativeExecutionReference, WorkflowNativeExecutionRecipe> recipes,
        IReadOnlyDictionary<WorkflowNativeExecutionReference, WorkflowNativeExecutionGraphInterface> graphInterfaces,
        IReadOnlyDictionary<WorkflowNativeExecutionReference, WorkflowNativeExecutionJob> jobs,
        IReadOnlyDictionary<WorkflowNativeExecutionReference, WorkflowNativeExecutionStage> stages,
        IReadOnlyDictionary<WorkflowNativeExecutionSourcePinReference, WorkflowNativeExecutionSourcePin> sourcePins,
        IReadOnlyDictionary<string, WorkflowNativeExecutionBinding> bindingsByNodeId,
        WorkflowNativeExecutionResultOperationIntent resultOperationIntent)
    {
        ContractVersion = contractVersion;
        Recipes = recipes;
        GraphInterfaces = graphInterfaces;
        Jobs = jobs;
        Stages = stages;
        SourcePins = sourcePins;
        BindingsByNodeId = bindingsByNodeId;
        ResultOperationIntent = resultOperationIntent;
    }

    /// <summary>
    /// Passed through unchanged from construction; nothing here interprets or validates the number.
    /// </summary>
    public int ContractVersion { get; }
    public IReadOnlyDictionary<WorkflowNativeExecutionReference, WorkflowNativeExecutionRecipe> Recipes { get; }
    public IReadOnlyDictionary<WorkflowNativeExecutionReference, WorkflowNativeExecutionGraphInterface> GraphInterfaces { get; }
    public IReadOnlyDictionary<WorkflowNativeExecutionReference, WorkflowNativeExecutionJob> Jobs { get; }
    public IReadOnlyDictionary<WorkflowNativeExecutionReference, WorkflowNativeExecutionStage> Stages { get; }
    public IReadOnlyDictionary<WorkflowNativeExecutionSourcePinReference, WorkflowNativeExecutionSourcePin> SourcePins { get; }
    /// <summary>
    /// Keyed by node id string rather than by a reference type, unlike the other tables.
    /// </summary>
    public IReadOnlyDictionary<string, WorkflowNativeExecutionBinding> BindingsByNodeId { get; }
    public WorkflowNativeExecutionResultOperationIntent ResultOperationIntent { get; }
}
