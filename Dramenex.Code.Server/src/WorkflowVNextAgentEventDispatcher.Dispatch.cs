using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextAgentEventDispatcher
{
    /// <summary>
    /// One pass: every subscription that is active or still has deliveries in flight, and whose
    /// lease is free, is leased, processed and released. Returns the number of rows changed.
    /// </summary>
    internal async Task<int> DispatchOnceAsync(CancellationToken cancellationToken)
    {
        // One timestamp serves the whole pass, so the lease check in the query and every lease
        // taken below compare against the same instant.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        List<(string AccountId, string Id)> candidates;
        await using (var context = await contextFactory.CreateDbContextAsync(cancellationToken))
        {
            // A subscription that is no longer active is still picked up while any of its
            // deliveries is in flight, so revoked subscriptions keep reconciling what was already
            // handed over. Only keys are loaded, and the context is closed before any processing
            // starts.
            var rows = await context.WorkflowVNextAgentEventSubscriptions.AsNoTracking()
                .Where(row => (row.LeaseExpiresAt == null || row.LeaseExpiresAt < now)
                    && (row.Status == "active" || context.WorkflowVNextAgentEventDeliveries.Any(delivery =>
                        delivery.AccountId == row.AccountId && delivery.SubscriptionId == row.Id
                        && InFlightStatuses.Contains(delivery.Status))))
                .OrderBy(row => row.UpdatedAt)
                .Select(row => new { row.AccountId, row.Id })
                .ToListAsync(cancellationToken);
            candidates = rows.Select(row => (row.AccountId, row.Id)).ToList();
        }
        var changed = 0;
        foreach (var (accountId, subscriptionId) in candidates)
        {
            // Another dispatcher may have taken the lease since the query ran; such a candidate is
            // skipped for this pass.
            if (!await TryAcquireLeaseAsync(accountId, subscriptionId, now, cancellationToken)) continue;
            try
            {
                changed += await ProcessSubscriptionAsync(accountId, subscriptionId, cancellationToken);
            }
            finally
            {
                // CancellationToken.None lets the release run even when the pass is cancelled.
                // Otherwise the lease would stay held until it expires.
                await ReleaseLeaseAsync(accountId, subscriptionId, CancellationToken.None);
            }
        }
        return changed;
    }

    /// <summary>
    /// Hands pending deliveries of an active subscription to the daemon of its machine and polls
    /// the daemon for deliveries already handed over (at most once per status poll interval).
    /// A delivery the daemon still reports pending is handed over again while the authority holds.
    /// </summary>
    private async Task<int> ReconcileDeliveriesAsync(
        CellWorkflowVNextAgentEventSubscription subscription,
        bool active,
        string machineId,
        CancellationToken cancellationToken)
    {
        List<CellWorkflowVNextAgentEventDelivery> rows;
        await using (var context = await contextFactory.CreateDbContextAsync(cancellationToken))
        {
            // At most 100 in-flight deliveries are handled per call, oldest cursor first. The rest
            // wait for later passes.
            rows = await context.WorkflowVNextAgentEventDeliveries.AsNoTracking()
                .Where(row => row.AccountId == subscription.AccountId && row.SubscriptionId == subscription.Id
                    && InFlightStatuses.Contains(row.Status))
                .OrderBy(row => row.Cursor)
                .Take(100)
                .ToListAsync(cancellationToken);
        }
        var changed = 0;
        foreach (var row in rows)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The lease is renewed before each gateway call. Once it is lost, the remaining rows
            // are left to whoever holds it now.
            if (!await RenewLeaseAsync(subscription.AccountId, subscription.Id, now, cancellationToken)) break;
            WorkflowAgentEventDeliveryResponse? response;
            try
            {
                if (row.Status == "pending")
                {
                    // An inactive subscription hands over nothing new, but its handed-over rows
                    // are still polled.
                    if (!active) continue;
                    response = await gateway.EnqueueAsync(machineId, BuildRequest(subscription, row), cancellationToken);
                }
                else
                {
                    // A row that was never polled has no LastStatusAt and is polled at once.
                    if (row.LastStatusAt is { } last && now - last < StatusPollIntervalMs) continue;
                    response = await gateway.GetStatusAsync(machineId, new WorkflowAgentEventStatusRequest(
                        subscription.AccountId, machineId, subscription.SessionId, row.TurnId, row.Id,
                        BuildCaller(subscription)), cancellationToken);
                    if (response is not null && ShouldRetryAuthoritativelyPendingDelivery(row.Status, response.Outcome, active))
                        response = await gateway.EnqueueAsync(machineId, BuildRequest(subscription, row), cancellationToken) ?? response;
                }
            }
            catch (WorkflowVNextAgentEventSubscriptionException exception)
            {
                // A subscription error is recorded on the row as a rejection carrying its code,
                // rather than ending the pass.
                response = new WorkflowAgentEventDeliveryResponse("rejected", row.Id, null, exception.Code);
            }
            // A null response records nothing, not even the poll time, so the row is tried again
            // on the next pass.
            if (response is null) continue;
            // Each row is saved in its own context, so progress on earlier rows survives a failure
            // on a later one.
            await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
            var tracked = await context.WorkflowVNextAgentEventDeliveries.SingleOrDefaultAsync(
                candidate => candidate.AccountId == row.AccountId && candidate.Id == row.Id, cancellationToken);
            if (tracked is null) continue;
            // The poll time is saved even without progress, so the next poll waits its interval.
            if (ApplyStatus(tracked, response)) changed++;
            await context.SaveChangesAsync(cancellationToken);
        }
        return changed;
    }
}
