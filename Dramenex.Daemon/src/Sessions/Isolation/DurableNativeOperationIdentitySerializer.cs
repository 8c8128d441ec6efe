using System.Text.Json;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// The operation identity an MXC unit scope is bound to: the execution identity, the claim and
/// the machine binding generation, as compact JSON with a fixed property order, so the same
/// values always give the same string.
/// </summary>
internal static class DurableNativeOperationIdentitySerializer
{
    public static string Serialize(DurableNativeExecutionIdentity identity, string? claimId, string? machineBindingGeneration)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return JsonSerializer.Serialize(new
        {
            accountId = identity.AccountId,
            machineId = identity.MachineId,
            targetId = identity.TargetId,
            runId = identity.RunId,
            attemptId = identity.AttemptId,
            operationId = identity.OperationId,
            executionId = identity.ExecutionId,
            fence = identity.Fence,
            claimId,
            machineBindingGeneration,
        });
    }
}
