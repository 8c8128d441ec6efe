/*
 * Describes native workflow execution as immutable records that link to each other by reference,
 * not by nesting: jobs list stages, and stages point to their job, recipe, graph interface and
 * source pins.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowNativeExecutionRecipe(
    WorkflowNativeExecutionReference Reference,
    string CanonicalContentJson,
    string ContentDigest)
{
    /// <summary>
    /// Outside the positional constructor, so callers set it with an object initializer; when
    /// omitted it holds its type's default.
    /// </summary>
    public WorkflowNativeExecutionResultConsumptionPolicy ResultConsumptionPolicy { get; init; }
}

public sealed record WorkflowNativeExecutionGraphInterface(
    WorkflowNativeExecutionReference Reference,
    string CanonicalContentJson,
    string ContentDigest);

public sealed record WorkflowNativeExecutionJob(
    WorkflowNativeExecutionReference Reference,
    IReadOnlyList<WorkflowNativeExecutionReference> StageRefs);

/// <summary>
/// Nothing here checks that JobRef names a job whose StageRefs include this stage.
/// </summary>
public sealed record WorkflowNativeExecutionStage(
    WorkflowNativeExecutionReference Reference,
    WorkflowNativeExecutionReference JobRef,
    WorkflowNativeExecutionReference RecipeRef,
    WorkflowNativeExecutionReference InterfaceRef,
    IReadOnlyList<WorkflowNativeExecutionSourcePinReference> SourcePins);

public sealed record WorkflowNativeExecutionSourcePin(
    WorkflowNativeExecutionSourcePinReference Reference,
    string SubmodulePolicy,
    string LfsPolicy);
