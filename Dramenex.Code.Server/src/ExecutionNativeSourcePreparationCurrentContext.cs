/*
 * Groups a preparation scope, evidence request, machine credential version, and submodule and LFS
 * policy strings into one positional record with value equality.
 */
namespace Dramenex.Code.Server;

internal sealed record ExecutionNativeSourcePreparationCurrentContext(
    Dramenex.Contracts.Execution.ExecutionNativeSourcePreparationScope Scope,
    ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest EvidenceRequest,
    int MachineCredentialVersion,
    string SubmodulePolicy,
    string LfsPolicy);
