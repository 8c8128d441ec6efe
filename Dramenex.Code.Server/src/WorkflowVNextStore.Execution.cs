using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The end of a claimed execution: the owner that still holds a run's lease completes it, hands it
/// back to the queue before any effect started, or a later pass fails it once the lease lapsed.
/// Each write bumps the run's revision so a stale claim can no longer match it.
/// </summary>
internal sealed partial class WorkflowVNextStore
{
    /// <summary>
    /// Records the run's and the attempt's terminal state and outcome with the output or error.
    /// False when the owner no longer holds the run.
    /// </summary>
    public async Task<bool> CompleteOwnedExecutionAsync(string accountId, string runId, string attemptId, string executionOwner, string state, string outcome, JsonNode? output, JsonNode? error, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var owned = await LiveOwnedRunAsync(db, accountId, runId, executionOwner, cancellationToken);
        if (owned is null) return false;
        var run = await db.WorkflowVNextRuns.SingleAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken);
        var attempt = await db.WorkflowVNextNodeAttempts.SingleOrDefaultAsync(row => row.AccountId == accountId && row.RunId == runId && row.Id == attemptId, cancellationToken);
        var now = Now();
        run.State = state;
        run.Outcome = outcome;
        run.ResultJson = output?.ToJsonString();
        run.ErrorJson = error?.ToJsonString();
        run.FinishedAt = now;
        run.ExecutionLeaseExpiresAt = null;
        run.Revision++;
        run.UpdatedAt = now;
        if (attempt is not null)
        {
            attempt.State = state;
            attempt.Outcome = outcome;
            attempt.OutputJson = output?.ToJsonString();
            attempt.ErrorJson = error?.ToJsonString();
            attempt.FinishedAt = now;
        }
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Puts a run whose provider effect never started back in the queue; its attempt ends
    /// cancelled. The owner is kept on the row as the context of the interrupted claim.
    /// </summary>
    public async Task<bool> RequeueOwnedPreEffectExecutionAsync(string accountId, string runId, string attemptId, string executionOwner, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (await LiveOwnedRunAsync(db, accountId, runId, executionOwner, cancellationToken) is null) return false;
        var now = Now();
        var run = await db.WorkflowVNextRuns.SingleAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken);
        run.State = "queued";
        run.ExecutionLeaseExpiresAt = null;
        run.Revision++;
        run.UpdatedAt = now;
        var attempt = await db.WorkflowVNextNodeAttempts.SingleOrDefaultAsync(row => row.AccountId == accountId && row.RunId == runId && row.Id == attemptId, cancellationToken);
        if (attempt is not null)
        {
            attempt.State = "cancelled";
            attempt.Outcome = "cancelled";
            attempt.FinishedAt = now;
        }
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Releases a run suspended on a human task: it waits without a lease, and its attempt ends
    /// waiting, until answering the task puts it back in the queue.
    /// </summary>
    public async Task<bool> SuspendOwnedExecutionAsync(string accountId, string runId, string attemptId, string executionOwner, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (await LiveOwnedRunAsync(db, accountId, runId, executionOwner, cancellationToken) is null) return false;
        var now = Now();
        var run = await db.WorkflowVNextRuns.SingleAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken);
        run.State = "waiting";
        run.ExecutionLeaseExpiresAt = null;
        run.Revision++;
        run.UpdatedAt = now;
        var attempt = await db.WorkflowVNextNodeAttempts.SingleOrDefaultAsync(row => row.AccountId == accountId && row.RunId == runId && row.Id == attemptId, cancellationToken);
        if (attempt is not null)
        {
            attempt.State = "waiting";
            attempt.FinishedAt = now;
        }
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Ends a running run whose lease lapsed as outcome-unknown, as the pass observed it: the
    /// owner, lease and revision must still be the same, so a run renewed or finished meanwhile
    /// is left alone. Its unfinished attempts end the same way.
    /// </summary>
    public async Task<bool> FailInterruptedRunAsync(string accountId, string runId, string executionOwner, long? leaseExpiresAt, long revision, long now, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var error = WorkflowVNextOutcomes.MapLegacyError("provider_outcome_unknown").Error.GetRawText();
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        var failed = await db.WorkflowVNextRuns
            .Where(row => row.AccountId == accountId && row.Id == runId && row.State == "running"
                && row.ExecutionOwner == executionOwner && row.ExecutionLeaseExpiresAt == leaseExpiresAt && row.Revision == revision
                && (row.ExecutionLeaseExpiresAt == null || row.ExecutionLeaseExpiresAt <= now))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(row => row.State, "outcome-unknown")
                .SetProperty(row => row.Outcome, "outcome-unknown")
                .SetProperty(row => row.ErrorJson, error)
                .SetProperty(row => row.FinishedAt, now)
                .SetProperty(row => row.ExecutionLeaseExpiresAt, (long?)null)
                .SetProperty(row => row.Revision, row => row.Revision + 1)
                .SetProperty(row => row.UpdatedAt, now), cancellationToken);
        if (failed != 1)
        {
            await transaction.RollbackAsync(cancellationToken);
            return false;
        }
        await db.WorkflowVNextNodeAttempts
            .Where(row => row.AccountId == accountId && row.RunId == runId && row.FinishedAt == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(row => row.State, "outcome-unknown")
                .SetProperty(row => row.Outcome, "outcome-unknown")
                .SetProperty(row => row.ErrorJson, error)
                .SetProperty(row => row.FinishedAt, now), cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// An event-triggered run may execute while its instance still has an event trigger and, for
    /// an installed package's event, that package still declares the same event at the digest the
    /// consent was given for.
    /// </summary>
    public async Task<bool> IsAuthorizedEventRunAsync(string accountId, string runId, IWorkflowPublisherEventAuthority publisherEvents, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var run = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken);
        if (run is null || run.InstanceId is null || run.TriggerKind is not ("event" or "service-event")) return false;
        var trigger = await db.WorkflowVNextInstanceTriggers.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.InstanceId == run.InstanceId, cancellationToken);
        if (trigger is null || trigger.Kind != "event") return false;
        if (trigger.PublisherPackageId is null) return true;
        return trigger.PublisherEventType is { } eventType && trigger.PublisherSchemaVersion is { } schemaVersion
            && trigger.ConsentedAt is not null
            && publisherEvents.TryResolve(trigger.PublisherPackageId, eventType, schemaVersion, out var binding)
            && string.Equals(binding.PackageDigest, trigger.PublisherPackageDigest, StringComparison.Ordinal);
    }
}
