using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Broker;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// Runs each scheduled installed background service once per interval for every account holding an
/// active service.activate grant, under a leased checkpoint row of extension_service_checkpoints.
/// </summary>
internal sealed class BackgroundServiceRuntime(
    IDbContextFactory<CellDbContext> contextFactory,
    IInstalledBackgroundServiceCatalog catalog,
    IInstalledContributionInvoker invoker,
    IExtensionCapabilityBroker broker,
    ControlEventPublisher controlEvents,
    ILogger<BackgroundServiceRuntime> logger,
    BackgroundServiceRuntimeOptions options,
    TimeProvider? clock = null,
    IInstalledPackageDirectory? packages = null)
{
    public const string Capability = "service.activate";
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>
    /// Leases every due service and account, invokes them with at most MaxConcurrentInvocations at
    /// once, and returns how many wakes succeeded.
    /// </summary>
    public async Task<int> RunDueAsync(CancellationToken cancellationToken = default)
    {
        var due = new List<(InstalledBackgroundService Service, BackgroundServiceLease Lease)>();
        foreach (var service in catalog.ListScheduled())
        {
            // Only the broker's authoritative digest, and the directory's active one when known, runs.
            if (!broker.IsAuthoritative(service.PackageId, service.PackageDigest)) continue;
            if (packages is not null && packages.Resolve(service.PackageId).Package?.PackageDigest is { } active
                && !string.Equals(active, service.PackageDigest, StringComparison.Ordinal)) continue;
            var interval = Math.Clamp(service.IntervalMs, options.MinimumIntervalMs, options.MaximumIntervalMs);
            foreach (var accountId in await ListGrantedAccountsAsync(service, cancellationToken).ConfigureAwait(false))
            {
                var lease = await TryLeaseAsync(new BackgroundServiceKey(accountId, service.PackageId, service.PackageDigest, service.ContributionId), interval, service.TimeoutMs, cancellationToken).ConfigureAwait(false);
                if (lease is not null) due.Add((service, lease));
            }
        }
        var succeeded = 0;
        await Parallel.ForEachAsync(due, new ParallelOptions { MaxDegreeOfParallelism = options.MaxConcurrentInvocations, CancellationToken = cancellationToken }, async (item, token) =>
        {
            if (await WakeAsync(item.Service, item.Lease, token).ConfigureAwait(false)) Interlocked.Increment(ref succeeded);
        }).ConfigureAwait(false);
        return succeeded;
    }

    private async Task<IReadOnlyList<string>> ListGrantedAccountsAsync(InstalledBackgroundService service, CancellationToken cancellationToken)
    {
        var now = Now();
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await context.ExtensionAccountGrants.AsNoTracking()
            .Where(row => row.PackageId == service.PackageId && row.PackageDigest == service.PackageDigest
                && row.ContributionId == service.ContributionId && row.Capability == Capability && row.Enabled)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows.Where(row => row.ExpiresAt is null || row.ExpiresAt > now).Select(row => row.AccountId).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Takes the lease when the row is due and no unexpired lease holds it; a new row is due at once.
    /// Each lease raises the generation, so a late writer of an older lease is refused.
    /// </summary>
    private async Task<BackgroundServiceLease?> TryLeaseAsync(BackgroundServiceKey key, int intervalMs, int timeoutMs, CancellationToken cancellationToken)
    {
        var now = Now();
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await FindAsync(context, key, cancellationToken).ConfigureAwait(false);
        if (row is null)
        {
            row = new CellExtensionServiceCheckpoint
            {
                AccountId = key.AccountId, PackageId = key.PackageId, PackageDigest = key.PackageDigest, ContributionId = key.ContributionId,
                Status = "pending", IntervalMs = intervalMs, NextRunAt = now, CreatedAt = now, UpdatedAt = now,
            };
            context.ExtensionServiceCheckpoints.Add(row);
        }
        if (row.NextRunAt > now || (row.LeaseExpiresAt is { } expires && expires > now)) return null;
        row.LeaseId = "bsl_" + Guid.NewGuid().ToString("N");
        row.LeaseExpiresAt = now + options.LeaseDurationMs;
        row.Generation += 1;
        row.IntervalMs = intervalMs;
        row.Status = "running";
        row.LastStartedAt = now;
        row.UpdatedAt = now;
        try { await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false); }
        // Another pass took the row first.
        catch (DbUpdateException) { return null; }
        return new BackgroundServiceLease(key, row.LeaseId, row.Generation, row.CheckpointJson ?? "null", row.InitializedAt is not null, intervalMs, timeoutMs);
    }

    private async Task<bool> WakeAsync(InstalledBackgroundService service, BackgroundServiceLease lease, CancellationToken cancellationToken)
    {
        var key = lease.Key;
        string? checkpoint = null;
        string? error = null;
        try
        {
            var context = ExtensionExecutionContext.FromHost(
                key.AccountId, "app.dramenex-code", "service", key.ContributionId,
                sessionId: null, invocationId: "bsi_" + Guid.NewGuid().ToString("N"), invocationKind: "service-wake");
            using var input = JsonDocument.Parse(JsonSerializer.Serialize(new
            {
                initialized = lease.Initialized,
                intervalMs = lease.IntervalMs,
                checkpoint = JsonDocument.Parse(lease.CheckpointJson).RootElement,
            }));
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(lease.TimeoutMs);
            var output = await invoker.InvokeAsync(key.PackageId, key.ContributionId, InstalledBackgroundServiceCatalog.Kind, input.RootElement, context, deadline.Token, expectedPackageDigest: key.PackageDigest).ConfigureAwait(false);
            if (Encoding.UTF8.GetByteCount(output.GetRawText()) > options.MaxResultBytes) error = "result_too_large";
            else if (output.ValueKind == JsonValueKind.Object && output.TryGetProperty("checkpoint", out var next))
            {
                checkpoint = next.GetRawText();
                if (Encoding.UTF8.GetByteCount(checkpoint) > options.MaxCheckpointBytes) { checkpoint = null; error = "checkpoint_too_large"; }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { error = "timeout"; }
        catch (Exception failure)
        {
            error = failure is InvalidOperationException ? Code(failure.Message) : "invoke_failed";
            logger.LogWarning(failure, "background service {PackageId}/{ContributionId} failed for {AccountId}", key.PackageId, key.ContributionId, key.AccountId);
        }
        await CompleteAsync(lease, checkpoint, error, cancellationToken).ConfigureAwait(false);
        return error is null;
    }

    /// <summary>
    /// Releases the lease and schedules the next wake; nothing is written when the lease was lost.
    /// </summary>
    private async Task CompleteAsync(BackgroundServiceLease lease, string? checkpoint, string? error, CancellationToken cancellationToken)
    {
        var now = Now();
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await FindAsync(context, lease.Key, cancellationToken).ConfigureAwait(false);
        if (row is null || row.LeaseId != lease.LeaseId || row.Generation != lease.Generation) return;
        row.LeaseId = null;
        row.LeaseExpiresAt = null;
        row.UpdatedAt = now;
        if (error is null)
        {
            if (checkpoint is not null) row.CheckpointJson = checkpoint;
            row.InitializedAt ??= now;
            row.LastSucceededAt = now;
            row.ConsecutiveFailures = 0;
            row.LastErrorCode = null;
            row.Status = "healthy";
            row.NextRunAt = now + lease.IntervalMs;
        }
        else
        {
            // Failures back off by doubling the interval, up to the maximum interval.
            row.ConsecutiveFailures += 1;
            row.LastErrorCode = error;
            row.Status = row.ConsecutiveFailures >= 3 ? "failed" : "degraded";
            var backoff = (long)lease.IntervalMs << (int)Math.Min(row.ConsecutiveFailures, 10);
            row.NextRunAt = now + Math.Min(backoff, options.MaximumIntervalMs);
        }
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await controlEvents.InvalidateAccountAsync(lease.Key.AccountId, "extension-services", new { packageId = lease.Key.PackageId, contributionId = lease.Key.ContributionId }, cancellationToken).ConfigureAwait(false);
    }

    private static Task<CellExtensionServiceCheckpoint?> FindAsync(CellDbContext context, BackgroundServiceKey key, CancellationToken cancellationToken) =>
        context.ExtensionServiceCheckpoints.SingleOrDefaultAsync(row => row.AccountId == key.AccountId && row.PackageId == key.PackageId
            && row.PackageDigest == key.PackageDigest && row.ContributionId == key.ContributionId, cancellationToken);

    private static string Code(string message) => string.IsNullOrWhiteSpace(message) || message.Length > 120 ? "invoke_failed" : message;

    private long Now() => _clock.GetUtcNow().ToUnixTimeMilliseconds();
}
