/*
 * Record of one execution's workflow readiness and missing prerequisites.
 */
using Dramenex.Contracts;

namespace Dramenex.Code.Server;

internal sealed record ExecutionFoundationWorkflowReadiness(
    string ExecutionId,
    bool CurrentWorkflow,
    IReadOnlyList<string> MissingPrerequisites);
