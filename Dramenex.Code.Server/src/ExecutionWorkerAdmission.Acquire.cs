using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionWorkerAdmission
{
    /// <summary>
    /// Admits the request when the worker is eligible and every demand finds enough free units. A
    /// unit is free when its row is missing, released or expired; each taken unit's fence moves up
    /// by one, and every row of the lease carries the lease id, holder and window. Too few free
    /// units, or a contended write, queue the request as NoCapacity.
    /// </summary>
    internal async Task<ExecutionWorkerAdmissionResult> TryAcquireAsync(
        ExecutionWorkerAdmissionRequest request,
        ExecutionWorkerWorkRequirements? expectedRequirements,
        CancellationToken cancellationToken = default)
    {
        request = NormalizeRequest(request);
        var (evidence, reason) = await ResolveEligibleAsync(request, cancellationToken).ConfigureAwait(false);
        if (reason is not null)
            return ExecutionWorkerAdmissionResult.Queued(reason.Value);
        if (expectedRequirements is not null && !WorkRequirementsMatch(evidence!.Requirements, expectedRequirements))
            return ExecutionWorkerAdmissionResult.Queued(ExecutionWorkerAdmissionQueueReason.Incompatible);
        var demands = BuildDemands(request, evidence!);

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        using var writeLock = await SqliteDatabaseWriteCoordinator.EnterAsync(
            context.Database.GetDbConnection(),
            cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            cancellationToken).ConfigureAwait(false);
        var now = _timeProvider.GetUtcNow();
        var nowMs = now.ToUnixTimeMilliseconds();
        var expiresAt = now + _leaseDuration;
        var leaseId = "wlease_" + Guid.NewGuid().ToString("N");
        var reservations = new List<ExecutionWorkerOccupancyFence>();
        foreach (var demand in demands)
        {
            var units = await context.ExecutionResourceOccupancies
                .Where(row => row.ResourceKey == demand.ResourceKey)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            var taken = 0;
            for (var unit = 0; unit < demand.Capacity && taken < demand.Units; unit++)
            {
                var row = units.SingleOrDefault(item => item.UnitIndex == unit);
                if (row is null)
                {
                    row = new CellExecutionResourceOccupancy { Id = OccupancyId(demand.ResourceKey, unit), ResourceKey = demand.ResourceKey, UnitIndex = unit, CreatedAt = nowMs };
                    context.ExecutionResourceOccupancies.Add(row);
                }
                else if (row.HolderLeaseId is not null && row.ExpiresAt > nowMs)
                {
                    continue;
                }
                row.ResourceKind = demand.ResourceKind;
                row.CapacityMode = demand.CapacityMode;
                row.ResourceReferenceId = demand.ResourceReferenceId;
                row.ResourceIdentityDigest = demand.IdentityDigest;
                row.Fence++;
                row.HolderLeaseId = leaseId;
                row.HolderAccountId = request.AccountId;
                row.HolderWorkId = request.WorkId;
                row.HolderAttemptId = request.AttemptId;
                row.HolderTargetId = request.TargetId;
                row.AcquiredAt = nowMs;
                row.ExpiresAt = expiresAt.ToUnixTimeMilliseconds();
                row.ReleasedAt = null;
                reservations.Add(new ExecutionWorkerOccupancyFence(demand.ResourceKey, unit, row.Fence, demand.ResourceReferenceId!));
                taken++;
            }
            if (taken < demand.Units)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return ExecutionWorkerAdmissionResult.Queued(ExecutionWorkerAdmissionQueueReason.NoCapacity);
            }
        }
        try
        {
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException exception) when (IsContendedSlotConflict(exception))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return ExecutionWorkerAdmissionResult.Queued(ExecutionWorkerAdmissionQueueReason.NoCapacity);
        }
        return ExecutionWorkerAdmissionResult.Accepted(new ExecutionWorkerAdmissionLease(
            leaseId, request.AccountId, request.WorkId, request.AttemptId, request.TargetId, now, expiresAt, reservations));
    }
}
