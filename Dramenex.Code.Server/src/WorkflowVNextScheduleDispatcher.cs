using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// Fires the schedule triggers of vNext instances. Each pass keeps one workflow_vnext_schedules row
/// per active instance whose trigger kind is "schedule" (keyed by the trigger id), and every due
/// row queues one run with cause "schedule" and moves on to the next cron time. Fire times missed
/// while the cell was down are fired once, not replayed.
/// </summary>
internal sealed class WorkflowVNextScheduleDispatcher(
    IDbContextFactory<CellDbContext> contextFactory,
    WorkflowVNextStore store,
    ILogger<WorkflowVNextScheduleDispatcher> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);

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
                logger.LogWarning(ex, "The vNext workflow schedule pass failed.");
            }
            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Syncs the schedule rows with the instances' triggers and fires the due ones; returns the runs queued.</summary>
    public async Task<int> DispatchOnceAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var nowMs = now.ToUnixTimeMilliseconds();
        var due = new List<CellWorkflowVNextSchedule>();
        await using (var db = await contextFactory.CreateDbContextAsync(cancellationToken))
        {
            var triggers = await db.WorkflowVNextInstanceTriggers.AsNoTracking()
                .Include(trigger => trigger.Instance!).ThenInclude(instance => instance.Version)
                .Where(trigger => trigger.Kind == "schedule" && trigger.Cron != null && trigger.Instance!.LifecycleStatus == "active")
                .ToListAsync(cancellationToken);
            var schedules = await db.WorkflowVNextSchedules.ToListAsync(cancellationToken);
            var byKey = schedules.ToDictionary(row => (row.AccountId, row.InstanceId, row.ScheduleId));
            foreach (var trigger in triggers)
            {
                var instance = trigger.Instance!;
                var timezone = string.IsNullOrWhiteSpace(trigger.Timezone) ? "UTC" : trigger.Timezone;
                if (!byKey.TryGetValue((trigger.AccountId, trigger.InstanceId, trigger.Id), out var row))
                {
                    row = new CellWorkflowVNextSchedule
                    {
                        Id = "wsked_" + Guid.NewGuid().ToString("N"),
                        AccountId = trigger.AccountId,
                        InstanceId = trigger.InstanceId,
                        ScheduleId = trigger.Id,
                        CreatedAt = nowMs,
                    };
                    db.WorkflowVNextSchedules.Add(row);
                }
                else if (row.VersionId == instance.VersionId && row.ScheduleJson == (trigger.ScheduleJson ?? "{}") && row.Status == "enabled")
                {
                    continue;
                }
                // A new row, a rebound version or a changed schedule starts again from now.
                row.VersionId = instance.VersionId;
                row.ProjectId = instance.ProjectId;
                row.WorkspaceId = instance.WorkspaceId;
                row.DefinitionHash = instance.Version?.ContentHash is { Length: > 0 } hash ? hash[..Math.Min(hash.Length, 80)] : instance.VersionId;
                row.ScheduleJson = trigger.ScheduleJson ?? "{}";
                row.Status = "enabled";
                row.FenceGeneration++;
                row.NextFireAt = CronSchedule.NextUtc(trigger.Cron!, timezone, now)?.ToUnixTimeMilliseconds();
                row.UpdatedAt = nowMs;
            }
            // A schedule whose trigger is gone (instance deleted or trigger changed) stops firing.
            var live = triggers.Select(trigger => (trigger.AccountId, trigger.InstanceId, trigger.Id)).ToHashSet();
            foreach (var row in schedules.Where(row => row.Status == "enabled" && !live.Contains((row.AccountId, row.InstanceId, row.ScheduleId))))
            {
                row.Status = "disabled";
                row.NextFireAt = null;
                row.UpdatedAt = nowMs;
            }
            await db.SaveChangesAsync(cancellationToken);
            var timezones = triggers.ToDictionary(trigger => trigger.Id, trigger => (trigger.Cron!, string.IsNullOrWhiteSpace(trigger.Timezone) ? "UTC" : trigger.Timezone));
            foreach (var row in db.WorkflowVNextSchedules.Local.Where(row => row.Status == "enabled" && row.NextFireAt <= nowMs))
            {
                due.Add(row);
                var (cron, zone) = timezones[row.ScheduleId];
                row.LastFireAt = nowMs;
                row.NextFireAt = CronSchedule.NextUtc(cron, zone, now)?.ToUnixTimeMilliseconds();
                row.FenceGeneration++;
                row.UpdatedAt = nowMs;
            }
            // The fire is recorded before the run is queued, so a crash in between skips one run
            // rather than queueing it twice.
            await db.SaveChangesAsync(cancellationToken);
        }
        var queued = 0;
        foreach (var row in due)
        {
            try
            {
                await store.CreateRunAsync(row.AccountId, row.InstanceId, null, "schedule", cancellationToken);
                queued++;
            }
            catch (WorkflowVNextConflictException)
            {
                // A paused or stopping instance admits no run; this fire is skipped.
            }
            catch (WorkflowVNextNotFoundException)
            {
            }
        }
        return queued;
    }
}
