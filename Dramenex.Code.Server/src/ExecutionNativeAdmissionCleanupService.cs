/*
 * Runs a hosted background loop that finds finished durable executions still holding a native
 * admission and asks the cleanup coordinator to release each one. An execution is a candidate when
 * an occupancy row is held under its admission lease, or when it has a proven cleanup receipt with
 * a release time that is not yet acknowledged. Each pass has an 8-second budget linked to host
 * shutdown, reads up to 16 keys after a remembered cursor, and runs at most 4 release attempts at
 * once. The loop waits 15 seconds after every pass, including failed ones.
 */
namespace Dramenex.Code.Server;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts;

internal sealed class ExecutionNativeAdmissionCleanupService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan PassBudget = TimeSpan.FromSeconds(8);
    internal const int MaximumCandidatesPerPass = 16;
    private const int MaximumConcurrentProofs = 4;

    private IDbContextFactory<CellDbContext> _contextFactory;
    private IExecutionNativeAtStartCleanupCoordinator _cleanup;
    private ILogger<ExecutionNativeAdmissionCleanupService> _logger;
    /// <summary>
    /// Keyset cursor holding the last (account, execution) key of the previous page; both null
    /// means the next pass starts from the first key.
    /// </summary>
    private string _cursorAccountId, _cursorExecutionId;

    public ExecutionNativeAdmissionCleanupService(IDbContextFactory<CellDbContext> contextFactory, IExecutionNativeAtStartCleanupCoordinator cleanup, ILogger<ExecutionNativeAdmissionCleanupService> logger)
    { _contextFactory = contextFactory; _cleanup = cleanup; _logger = logger; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var budget = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                budget.CancelAfter(PassBudget);
                var released = await RunPassAsync(budget.Token).ConfigureAwait(false);
                if (released > 0) _logger.LogInformation("Completed {Count} proven native admission cleanup actions.", released);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (OperationCanceledException) { /* Next bounded pass resumes. */ }
            catch (Exception ex) { _logger.LogWarning(ex, "Native admission cleanup retry failed."); }
            try { await Task.Delay(Interval, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
        }
    }

    /// <summary>
    /// Returns how many candidates the coordinator reported as released in this page.
    /// </summary>
    internal async Task<int> RunPassAsync(CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var query = from command in context.CommandExecutions.AsNoTracking()
            where command.ExecutionProfile == "durable-v1" && command.StartedAt > 0 && command.FinishedAt > 0 &&
                command.AtStartCleanupPinJson != null && command.AtStartCleanupPinDigest != null &&
                command.NativeAdmissionClaimId != null && command.NativeAdmissionLeaseId != null &&
                command.ClaimId == null && command.ClaimLeaseExpiresAt == null &&
                (command.State == "succeeded" || command.State == "failed" || command.State == "timed_out" ||
                    command.State == "cancelled" || (command.State == "transport_lost" && command.ErrorCode == "outcome_unknown_worker_lost")) &&
                (context.ExecutionResourceOccupancies.Any(occupancy => occupancy.HolderLeaseId == command.NativeAdmissionLeaseId && occupancy.HolderAccountId == command.AccountId) ||
                context.ExecutionNativeAtStartCleanupReceipts.Any(receipt => receipt.AccountId == command.AccountId && receipt.ExecutionId == command.Id && receipt.PinDigest == command.AtStartCleanupPinDigest && receipt.State == "proven" && receipt.AdmissionReleasedAtUnixMilliseconds > 0 && receipt.AcknowledgedAtUnixMilliseconds == null))
            select command;
        // The cursor is applied only when both parts are set, because the two columns form a
        // single key.
        if (_cursorAccountId is not null && _cursorExecutionId is not null)
        {
            var accountCursor = _cursorAccountId;
            var executionCursor = _cursorExecutionId;
            // Keeps rows strictly after the cursor in (AccountId, Id) order. For example, cursor
            // ("acc1","ex5") admits ("acc1","ex7") and ("acc2","ex1") but not ("acc1","ex5")
            // itself.
            query = query.Where(command => string.Compare(command.AccountId, accountCursor) > 0 || (command.AccountId == accountCursor && string.Compare(command.Id, executionCursor) > 0));
        }
        var page = query.OrderBy(command => command.AccountId).ThenBy(command => command.Id).Select(command => new CleanupKey(command.AccountId, command.Id)).Take(MaximumCandidatesPerPass);
        var candidates = await page.ToListAsync(cancellationToken).ConfigureAwait(false);
        // An empty page also means the cursor has passed the last candidate, so resetting it makes
        // the next pass rescan from the start.
        if (candidates.Count == 0) { _cursorAccountId = null; _cursorExecutionId = null; return 0; }
        // The cursor advances before any release runs, so a pass that times out still moves on.
        // Keys it skips come back only after the cursor wraps.
        _cursorAccountId = candidates[^1].AccountId;
        _cursorExecutionId = candidates[^1].ExecutionId;
        int released = 0;
        await Parallel.ForEachAsync(candidates, new ParallelOptions { MaxDegreeOfParallelism = MaximumConcurrentProofs, CancellationToken = cancellationToken }, async (key, token) =>
        {
            var releasedNow = await _cleanup.TryReleaseTerminalAdmissionAsync(key.AccountId, key.ExecutionId, token).ConfigureAwait(false);
            // Up to four callbacks run concurrently, so the shared counter is incremented
            // atomically.
            if (releasedNow) Interlocked.Increment(ref released);
        }).ConfigureAwait(false);
        return released;
    }

    private sealed record CleanupKey(string AccountId, string ExecutionId);
}
