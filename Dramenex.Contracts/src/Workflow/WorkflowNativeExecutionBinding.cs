/*
 * Ties one workflow node id to its job, stage, recipe and interface references, its source-pin
 * references, and canonical recipe and graph-interface JSON strings, each paired with a digest
 * string.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowNativeExecutionBinding(
    string NodeId,
    WorkflowNativeExecutionReference JobRef,
    WorkflowNativeExecutionReference StageRef,
    WorkflowNativeExecutionReference RecipeRef,
    WorkflowNativeExecutionReference InterfaceRef,
    IReadOnlyList<WorkflowNativeExecutionSourcePinReference> SourcePins,
    string CanonicalRecipeContentJson,
    string RecipeContentDigest,
    string CanonicalGraphInterfaceContentJson,
    string GraphInterfaceContentDigest);
