using System.Globalization;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// The host-side tick driver of the legacy workflow runtime. Each pass fires due schedule
/// triggers, polls MCP watchers, replays platform and extension events to their triggers, then
/// claims every non-terminal run whose claim lease has lapsed and executes it in the background.
/// A run whose execution throws is failed through the catalog, which also releases its claim.
/// </summary>
internal sealed class WorkflowRunDispatcher(
    IDbContextFactory<CellDbContext> contextFactory,
    WorkflowCatalogStore catalog,
    WorkflowTriggerRuntime triggers,
    WorkflowRunExecutor executor,
    DomainEventStore domainEvents,
    ILogger<WorkflowRunDispatcher> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ClaimLease = TimeSpan.FromMinutes(10);
    private readonly string owner = "cell:" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + ":" + Guid.NewGuid().ToString("N");
    private readonly Dictionary<string, long> platformCursors = new(StringComparer.Ordinal);
    private readonly HashSet<string> inFlight = new(StringComparer.Ordinal);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await DispatchOnceAsync(DateTimeOffset.UtcNow, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The workflow dispatch pass failed.");
            }
            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Runs one pass of triggers and run claims; returns the runs claimed.</summary>
    public async Task<int> DispatchOnceAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        await Step("schedules", () => triggers.TickSchedulesAsync(now, cancellationToken));
        await Step("mcp watchers", () => triggers.PollMcpWatchersAsync(now, cancellationToken));
        await Step("platform events", () => ReplayPlatformEventsAsync(now, cancellationToken));
        await Step("extension events", () => triggers.ReplayExtensionEventsAsync(now, cancellationToken));
        var claimed = await ClaimRunsAsync(now, cancellationToken);
        foreach (var run in claimed)
            _ = Task.Run(() => ExecuteClaimedAsync(run, cancellationToken), CancellationToken.None);
        return claimed.Count;
    }

    private async Task Step(string name, Func<Task> step)
    {
        try { await step(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "The workflow {Step} pass failed.", name);
        }
    }

    /// <summary>
    /// Replays one page of each account's platform events after the account's cursor. The cursor
    /// starts at the lowest cursor of the account's platform triggers and moves to the page end.
    /// </summary>
    private async Task ReplayPlatformEventsAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        List<(string AccountId, string? CursorJson)> watchers;
        await using (var context = await contextFactory.CreateDbContextAsync(cancellationToken))
        {
            watchers = (await context.WorkflowTriggers.AsNoTracking()
                .Where(row => row.Enabled && row.Kind == "event" && row.SourceKind == "platform")
                .Select(row => new { row.AccountId, row.CursorJson })
                .ToListAsync(cancellationToken))
                .Select(row => (row.AccountId, row.CursorJson)).ToList();
        }
        foreach (var account in watchers.GroupBy(row => row.AccountId, StringComparer.Ordinal))
        {
            if (!platformCursors.TryGetValue(account.Key, out var cursor))
                cursor = account.Min(row => long.TryParse(row.CursorJson, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0L);
            var page = await domainEvents.ReplayAsync(account.Key, cursor, 100, cancellationToken);
            await triggers.ReplayPlatformEventsAsync(account.Key, cursor, now, cancellationToken);
            platformCursors[account.Key] = page.NextCursor;
        }
    }

    private async Task<IReadOnlyList<ClaimedRun>> ClaimRunsAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var nowMs = now.ToUnixTimeMilliseconds();
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await context.WorkflowRuns
            .Where(row => (row.State == WorkflowRunStates.Queued || row.State == WorkflowRunStates.Running)
                && (row.ClaimLeaseExpiresAt == null || row.ClaimLeaseExpiresAt <= nowMs)
                && (row.BackoffUntil == null || row.BackoffUntil <= nowMs))
            .OrderBy(row => row.CreatedAt)
            .Take(16)
            .ToListAsync(cancellationToken);
        var claimed = new List<ClaimedRun>();
        lock (inFlight)
        {
            foreach (var row in rows)
            {
                if (!inFlight.Add(row.Id)) continue;
                row.ClaimId = "wfclaim_" + Guid.NewGuid().ToString("N");
                row.ClaimOwner = owner;
                row.ClaimLeaseExpiresAt = nowMs + (long)ClaimLease.TotalMilliseconds;
                row.AttemptCount += 1;
                row.UpdatedAt = nowMs;
                claimed.Add(new ClaimedRun(row.AccountId, row.WorkspaceId, row.Slug, row.Id));
            }
        }
        try
        {
            await context.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            lock (inFlight) foreach (var run in claimed) inFlight.Remove(run.RunId);
            throw;
        }
        return claimed;
    }

    private async Task ExecuteClaimedAsync(ClaimedRun run, CancellationToken cancellationToken)
    {
        try
        {
            await executor.ExecuteAsync(run.AccountId, run.WorkspaceId, run.Slug, run.RunId, null, cancellationToken);
            await ReleaseClaimAsync(run, CancellationToken.None);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The host is stopping: the claim lapses and the next start resumes the run.
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Workflow run {RunId} failed to execute.", run.RunId);
            try
            {
                await catalog.FailRunAsync(run.AccountId, run.WorkspaceId, run.Slug, run.RunId,
                    ex is WorkflowNotFoundException ? "workflow_not_found" : "execution_failed", CancellationToken.None);
            }
            catch (Exception failure)
            {
                logger.LogWarning(failure, "Workflow run {RunId} could not be marked failed.", run.RunId);
            }
        }
        finally
        {
            lock (inFlight) inFlight.Remove(run.RunId);
        }
    }

    private async Task ReleaseClaimAsync(ClaimedRun run, CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.WorkflowRuns.SingleOrDefaultAsync(item => item.AccountId == run.AccountId && item.Id == run.RunId, cancellationToken);
        if (row is null) return;
        row.ClaimId = null;
        row.ClaimOwner = null;
        row.ClaimLeaseExpiresAt = null;
        await context.SaveChangesAsync(cancellationToken);
    }

    private sealed record ClaimedRun(string AccountId, string WorkspaceId, string Slug, string RunId);
}
