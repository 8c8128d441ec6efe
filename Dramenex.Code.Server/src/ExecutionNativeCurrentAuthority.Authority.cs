using Dramenex.Cell.Db;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Authorizes a native operation only for the machine whose daemon-attested scope carries it,
/// while the execution's canonical work plan is current for the whole identity, its source trust
/// fits the plan's isolation, and the fence is the one derived from the run's current native-work
/// grant. Without a machine operation context nothing is authorized.
/// </summary>
internal sealed partial class ExecutionNativeCurrentAuthority(
    IDbContextFactory<CellDbContext> contextFactory,
    IExecutionNativeWorkPlanResolver plans,
    Dramenex.Auth.ExecutionGrantService grants) : IDurableNativeExecutionAuthority, IExecutionNativeStartedIsolationProofAuthority
{
    /// <summary>
    /// This operation name is used to look up the run's native-work grant.
    /// </summary>
    private const string NativeWorkOperation = "terminal.use";

    public async ValueTask<bool> IsAuthorizedAsync(
        DurableNativeExecutionIdentity identity,
        DurableNativeExecutionOperation operation,
        CancellationToken cancellationToken) =>
        await ResolveAuthorizedPlanAsync(identity, operation, cancellationToken).ConfigureAwait(false) is not null;

    public async ValueTask<bool> IsProcessAuthorizedAsync(
        DurableNativeExecutionIdentity identity,
        DurableNativeExecutionProcessDescriptor process,
        DurableNativeExecutionOperation operation,
        CancellationToken cancellationToken)
    {
        // A null descriptor throws instead of returning false.
        ArgumentNullException.ThrowIfNull(process);
        var plan = await ResolveAuthorizedPlanAsync(identity, operation, cancellationToken).ConfigureAwait(false);
        // The caller's process must equal the plan's descriptor field for field. Argument and
        // directory order both matter.
        return plan is not null && SameProcess(process, plan.ProcessDescriptor);
    }

    /// <summary>The proof is taken only from the claim that admitted and started the command.</summary>
    public async ValueTask<bool> IsAuthorizedForStartedIsolationProofAsync(
        DurableNativeExecutionIdentity identity,
        string claimId,
        CancellationToken cancellationToken)
    {
        // Started-isolation proof also requires authorization for Start on the same identity.
        if (string.IsNullOrWhiteSpace(claimId)
            || await ResolveAuthorizedPlanAsync(identity, DurableNativeExecutionOperation.Start, cancellationToken).ConfigureAwait(false) is null)
            return false;
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The claim must be both the current claim and the native admission claim of a running,
        // started command that recorded a cleanup pin.
        return await context.CommandExecutions.AsNoTracking().AnyAsync(row =>
                row.AccountId == identity.AccountId
                && row.Id == identity.ExecutionId
                && row.State == "running"
                && row.StartedAt != null
                && row.ClaimId == claimId
                && row.NativeAdmissionClaimId == claimId
                && row.AtStartCleanupPinDigest != null, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<ExecutionNativeWorkPlanBinding?> ResolveAuthorizedPlanAsync(
        DurableNativeExecutionIdentity identity,
        DurableNativeExecutionOperation operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        cancellationToken.ThrowIfCancellationRequested();
        // Both values come from the ambient machine operation context. Outside one, nothing is
        // authorized.
        var machine = ExecutionNativeMachineOperationContext.Current;
        var scope = ExecutionNativeMachineOperationContext.CurrentScope;
        // Undefined operation values, any blank identity field, and a scope or machine that
        // differs from the identity are all rejected.
        if (!Enum.IsDefined(operation) || machine is null || scope is null
            || new[] { identity.AccountId, identity.MachineId, identity.TargetId, identity.RunId, identity.AttemptId, identity.OperationId, identity.ExecutionId, identity.Fence }
                .Any(string.IsNullOrWhiteSpace)
            || scope.AccountId != identity.AccountId || scope.MachineId != identity.MachineId || scope.TargetId != identity.TargetId
            || machine.AccountId != identity.AccountId || machine.MachineId != identity.MachineId)
            return null;
        var plan = await plans.ResolveCurrentAsync(identity, cancellationToken).ConfigureAwait(false);
        if (plan is null || !SourceTrustMatchesIsolation(plan.SourceTrust, plan.PlanVersion, plan.IsolationBinding))
            return null;
        var grant = await grants.ResolveCurrentNativeWorkGrantForMachineAsync(machine, identity.ExecutionId, NativeWorkOperation, cancellationToken)
            .ConfigureAwait(false);
        // The grant must carry the plan's writer fencing token, so a grant tied to another writer
        // fencing token is refused.
        if (grant is null || grant.Binding.WriterFencingToken != plan.WriterFencingToken) return null;
        string fence;
        // A grant the fence cannot be built from counts as unauthorized rather than throwing.
        try { fence = ExecutionNativeGrantFence.Create(grant); }
        catch (ArgumentException) { return null; }
        // The fence must match exactly, using ordinal comparison.
        return string.Equals(identity.Fence, fence, StringComparison.Ordinal) ? plan : null;
    }

    /// <summary>
    /// Sequences compare in order. Environment bindings use their element type's default equality.
    /// </summary>
    private static bool SameProcess(DurableNativeExecutionProcessDescriptor left, DurableNativeExecutionProcessDescriptor right) =>
        left.PayloadHash == right.PayloadHash
        && left.Executable == right.Executable
        && left.Arguments.SequenceEqual(right.Arguments, StringComparer.Ordinal)
        && left.WorkingDirectory == right.WorkingDirectory
        && left.TimeoutMs == right.TimeoutMs
        && left.ToolchainDirectories.SequenceEqual(right.ToolchainDirectories, StringComparer.Ordinal)
        && left.EnvironmentBindings.SequenceEqual(right.EnvironmentBindings);
}
