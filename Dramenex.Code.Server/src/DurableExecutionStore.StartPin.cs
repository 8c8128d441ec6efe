using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class DurableExecutionStore
{
    /// <summary>
    /// Stores the at-start cleanup pin on the admitted, claimed command before its pinned start:
    /// the row must still be dispatched under the pin's claim and admission, started at the pin's
    /// time, with no pin yet. True when this call stored it, or it already stands there.
    /// </summary>
    public async Task<bool> RecordStartPinAsync(string accountId, string executionId, string claimId, ExecutionNativeAtStartCleanupPin pin, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pin);
        var pinJson = pin.CanonicalPinJson;
        var pinDigest = pin.PinDigest;
        if (System.Text.Encoding.UTF8.GetByteCount(pinJson) > ExecutionNativeAtStartCleanupPinProtocol.MaximumCanonicalJsonBytes) return false;
        await using CellDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        int changed = await context.CommandExecutions
            .Where(item => item.AccountId == accountId && item.Id == executionId && item.State == "dispatched"
                && item.ClaimId == claimId && item.ClaimLeaseExpiresAt > now && !item.CancelRequested
                && item.NativeAdmissionClaimId == claimId && item.NativeAdmissionLeaseId == pin.AdmissionLeaseId
                && item.MachineId == pin.MachineId && item.TargetId == pin.TargetId
                && item.StartedAt == pin.StartedAtUnixMilliseconds && item.AtStartCleanupPinJson == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.AtStartCleanupPinJson, pinJson)
                .SetProperty(item => item.AtStartCleanupPinDigest, pinDigest)
                .SetProperty(item => item.UpdatedAt, now), cancellationToken).ConfigureAwait(false);
        return changed == 1 || await context.CommandExecutions.AsNoTracking().AnyAsync(item => item.AccountId == accountId
            && item.Id == executionId && item.ClaimId == claimId && item.AtStartCleanupPinDigest == pinDigest, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The command's move from one state to another (none before a first claim).</summary>
    private static DomainEventWrite ExecutionStateTransitionEvent(CellCommandExecution? before, CellCommandExecution after) =>
        new(after.AccountId, "execution.state_transitioned", new DomainEventSubject("execution", after.Id), "app.dramenex-code",
            new { executionId = after.Id, fromState = before?.State, toState = after.State, occurredAt = after.UpdatedAt }, 1, OccurredAt: after.UpdatedAt);
}
