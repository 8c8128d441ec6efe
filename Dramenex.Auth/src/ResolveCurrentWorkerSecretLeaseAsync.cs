/*
 * Delegate type that looks up the current secret-use lease for a workflow worker secret resolution
 * request.
 */
namespace Dramenex.Auth;

public delegate Task<WorkerSecretUseLease> ResolveCurrentWorkerSecretLeaseAsync(
    WorkflowWorkerSecretResolutionRequest request,
    CancellationToken cancellationToken);
