/*
 * Reports a declaration parse outcome: validity and declaration flags, an optional index, and
 * diagnostics.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowNativeExecutionDeclarationParseResult(
    bool IsValid,
    bool IsDeclared,
    WorkflowNativeExecutionDeclarationIndex? Index,
    IReadOnlyList<WorkflowDiagnostic> Diagnostics);
