using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Instance lifecycle of the store: configuration updates, delete, migrate, rollback, clone, and
/// the lifecycle commands (start, stop, pause, resume) decided by <see cref="WorkflowVNextLifecycle"/>
/// and recorded as lifecycle transitions. Each write takes the instance's If-Match tag when given.
/// </summary>
internal sealed partial class WorkflowVNextStore
{
    /// <summary>
    /// Only instances whose lifecycle status is "active" are found. A deleted instance reads as not
    /// found for every operation below. The trigger row is loaded here because UpdateInstanceAsync
    /// edits it in place.
    /// </summary>
    private static async Task<CellWorkflowVNextInstance> RequireInstanceAsync(CellDbContext db, string accountId, string instanceId, CancellationToken cancellationToken)
        => await db.WorkflowVNextInstances.Include(row => row.Trigger)
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == instanceId && row.LifecycleStatus == "active", cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();

    /// <summary>
    /// The tag is built from the id and the revision, so every write that increments Revision
    /// invalidates the tags clients hold.
    /// </summary>
    private static string InstanceTag(CellWorkflowVNextInstance row) => ETag("configured-instance", row.Id, row.Revision);

    /// <summary>
    /// Replaces the parts of the instance's configuration that the request carries: trigger (with
    /// its publisher binding and consent), instance inputs, concurrency and desired state.
    /// </summary>
    public async Task<WorkflowVNextInstanceRecord> UpdateInstanceAsync(string accountId, string instanceId, string? ifMatch, JsonNode? trigger, JsonNode? instanceInputs, JsonNode? concurrency, string? desiredState, CancellationToken cancellationToken, WorkflowPublisherEventBinding? publisherBinding = null, string? authorizingApplicationId = null, string? authorizingPrincipalId = null)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await RequireInstanceAsync(db, accountId, instanceId, cancellationToken);
        // The tag is checked before anything changes, so a mismatch leaves the row untouched.
        RequireMatch(ifMatch, InstanceTag(row));
        var now = Now();
        // The trigger is written only onto an existing trigger row. No trigger row is created
        // here.
        if (trigger is not null && row.Trigger is { } current)
        {
            // A missing kind becomes the empty string, which matches neither "schedule" nor
            // "event", so all schedule and event fields below are cleared.
            var kind = trigger["kind"]?.GetValue<string>() ?? string.Empty;
            current.Kind = kind;
            // Schedule fields are set only for a schedule trigger and nulled for every other kind,
            // so switching kinds drops the old kind's data.
            current.Cron = kind == "schedule" ? trigger["cron"]?.GetValue<string>() : null;
            current.Timezone = kind == "schedule" ? trigger["timezone"]?.GetValue<string>() : null;
            current.ScheduleJson = kind == "schedule" ? trigger.ToJsonString() : null;
            // The source is read whatever the kind, so a schedule trigger that carries a source
            // keeps it.
            current.SourceKind = trigger["source"]?["kind"]?.GetValue<string>();
            current.SourceId = trigger["source"]?["id"]?.GetValue<string>();
            current.SourceConfigJson = kind == "event" ? trigger.ToJsonString() : null;
            // Without a binding, every publisher field and the consent are cleared. With one,
            // consent is stamped with the current time on each update, even when the binding is
            // unchanged.
            current.PublisherPackageId = publisherBinding?.PackageId;
            current.PublisherEventType = publisherBinding?.EventType;
            current.PublisherSchemaVersion = publisherBinding?.SchemaVersion;
            current.PublisherScope = publisherBinding?.Scope;
            current.PublisherPackageDigest = publisherBinding?.PackageDigest;
            current.ConsentApplicationId = publisherBinding is null ? null : authorizingApplicationId;
            current.ConsentedByPrincipalId = publisherBinding is null ? null : authorizingPrincipalId;
            current.ConsentedAt = publisherBinding is null ? null : now;
            current.UpdatedAt = now;
        }
        if (instanceInputs is not null) row.InstanceInputsJson = instanceInputs.ToJsonString();
        if (concurrency is not null) row.ConcurrencyJson = concurrency.ToJsonString();
        if (desiredState is not null) row.DesiredState = desiredState;
        // The revision is bumped even when the request carries no changes, so the instance tag
        // always moves after an update.
        row.Revision++;
        row.UpdatedAt = now;
        var record = ToRecord(row);
        // Validation runs before SaveChangesAsync. A failure discards the tracked edits with the
        // context, so nothing is stored.
        Validate(record);
        await db.SaveChangesAsync(cancellationToken);
        return record;
    }

    /// <summary>Deletes the instance (its record stays, marked deleted); queued runs are cancelled.</summary>
    public async Task<WorkflowVNextInstanceRecord> DeleteInstanceAsync(string accountId, string instanceId, string? ifMatch, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await RequireInstanceAsync(db, accountId, instanceId, cancellationToken);
        RequireMatch(ifMatch, InstanceTag(row));
        var now = Now();
        // The instance row keeps its data and is only marked deleted. From then on
        // RequireInstanceAsync no longer finds it.
        row.LifecycleStatus = "deleted";
        row.DesiredState = "stopped";
        row.ObservedState = "stopped";
        row.Revision++;
        row.UpdatedAt = now;
        await db.SaveChangesAsync(cancellationToken);
        // This bulk update writes straight to the database, apart from the SaveChangesAsync above.
        // Only queued runs are cancelled; runs already running are left as they are.
        await db.WorkflowVNextRuns
            .Where(run => run.AccountId == accountId && run.InstanceId == instanceId && run.State == "queued")
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(run => run.State, "cancelled")
                .SetProperty(run => run.Outcome, "cancelled")
                .SetProperty(run => run.FinishedAt, now)
                .SetProperty(run => run.Revision, run => run.Revision + 1)
                .SetProperty(run => run.UpdatedAt, now), cancellationToken);
        return ToRecord(row);
    }

    /// <summary>Binds the instance to another published version of its definition.</summary>
    public async Task<WorkflowVNextInstanceRecord> MigrateInstanceAsync(string accountId, string instanceId, string versionId, string? ifMatch, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await RequireInstanceAsync(db, accountId, instanceId, cancellationToken);
        RequireMatch(ifMatch, InstanceTag(row));
        return await BindVersionAsync(db, row, versionId, "migrate", cancellationToken);
    }

    /// <summary>
    /// Binds the instance back to the given version, or to the version it was bound to before the
    /// current one; an instance with no earlier version is refused.
    /// </summary>
    public async Task<WorkflowVNextInstanceRecord> RollbackInstanceAsync(string accountId, string instanceId, string? ifMatch, string? versionId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await RequireInstanceAsync(db, accountId, instanceId, cancellationToken);
        RequireMatch(ifMatch, InstanceTag(row));
        if (string.IsNullOrEmpty(versionId))
        {
            // Bindings are read newest first. Id breaks ties between bindings made in the same
            // millisecond.
            var bindings = await db.WorkflowVNextInstanceVersionBindings.AsNoTracking()
                .Where(item => item.AccountId == accountId && item.InstanceId == instanceId)
                .OrderByDescending(item => item.BoundAt).ThenByDescending(item => item.Id)
                .Select(item => item.VersionId).ToListAsync(cancellationToken);
            // This takes the newest version that differs from the current one, skipping repeated
            // bindings of the current version. For example, with history v3 (current), v3, v2, v1
            // it picks v2. A second rollback then sees v2, v3, v3, v2, v1 and returns to v3.
            versionId = bindings.FirstOrDefault(id => id != row.VersionId)
                ?? throw new WorkflowVNextConflictException("no_earlier_version", InstanceTag(row));
        }
        return await BindVersionAsync(db, row, versionId, "rollback", cancellationToken);
    }

    private async Task<WorkflowVNextInstanceRecord> BindVersionAsync(CellDbContext db, CellWorkflowVNextInstance row, string versionId, string bindingKind, CancellationToken cancellationToken)
    {
        // The version must belong to the same account and the same definition. An id from another
        // definition is treated as not found. Rebinding the current version is allowed and still
        // bumps the revision.
        var version = await db.WorkflowVNextPublishedVersions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == row.AccountId && item.Id == versionId && item.DefinitionId == row.DefinitionId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        var now = Now();
        row.VersionId = version.Id;
        row.Revision++;
        row.UpdatedAt = now;
        // Every bind appends a history row. RollbackInstanceAsync relies on these rows to find the
        // earlier version.
        db.WorkflowVNextInstanceVersionBindings.Add(new CellWorkflowVNextInstanceVersionBinding
        {
            Id = NewId("wbind_"),
            AccountId = row.AccountId,
            InstanceId = row.Id,
            VersionId = version.Id,
            BindingKind = bindingKind,
            BoundAt = now,
        });
        await db.SaveChangesAsync(cancellationToken);
        return ToRecord(row);
    }

    /// <summary>Copies the instance (version, trigger, inputs, concurrency) under a new slug, configured.</summary>
    public async Task<WorkflowVNextInstanceRecord> CloneInstanceAsync(string accountId, string instanceId, string slug, CancellationToken cancellationToken)
    {
        WorkflowVNextInstanceRecord source;
        string? sourceTrigger;
        // The source is read in its own context, which is disposed before CreateInstanceAsync
        // opens another one. No If-Match tag is taken for a clone.
        await using (var db = await _contextFactory.CreateDbContextAsync(cancellationToken))
        {
            var row = await RequireInstanceAsync(db, accountId, instanceId, cancellationToken);
            source = ToRecord(row);
            // The stored raw trigger JSON is preferred, schedule before event. The record's
            // trigger element is the fallback when neither is stored.
            sourceTrigger = row.Trigger?.ScheduleJson ?? row.Trigger?.SourceConfigJson;
        }
        var trigger = JsonNode.Parse(sourceTrigger ?? source.Trigger.GetRawText())!;
        return await CreateInstanceAsync(accountId, source.DefinitionId, source.VersionId, slug, trigger,
            source.InstanceInputs is { } inputs ? JsonNode.Parse(inputs.GetRawText()) : null,
            source.Concurrency is { } concurrency ? JsonNode.Parse(concurrency.GetRawText()) : null,
            token: cancellationToken, existingOperationId: "clone",
            projectId: source.Owner.ProjectId, workspaceId: source.Owner.WorkspaceId);
    }

    /// <summary>Enables the instance: it starts (desired running) as start-instance decides.</summary>
    public async Task<WorkflowVNextInstanceRecord> EnableInstanceAsync(string accountId, string instanceId, string? ifMatch, CancellationToken cancellationToken)
        => (await ApplyLifecycleAsync(accountId, instanceId, WorkflowVNextLifecycle.StartInstance, null, ifMatch, null, cancellationToken)).Instance;

    public Task<WorkflowVNextLifecycleSnapshot> StartInstanceAsync(string accountId, string instanceId, string? commandId, string? ifMatch, CancellationToken cancellationToken)
        => ApplyLifecycleAsync(accountId, instanceId, WorkflowVNextLifecycle.StartInstance, commandId, ifMatch, null, cancellationToken);

    public Task<WorkflowVNextLifecycleSnapshot> StopInstanceAsync(string accountId, string instanceId, string? commandId, string? ifMatch, CancellationToken cancellationToken)
        => ApplyLifecycleAsync(accountId, instanceId, WorkflowVNextLifecycle.StopInstance, commandId, ifMatch, null, cancellationToken);

    public Task<WorkflowVNextLifecycleSnapshot> PauseInstanceAsync(string accountId, string instanceId, string? commandId, string? ifMatch, IReadOnlyList<string>? unsafeTargets, CancellationToken cancellationToken)
        => ApplyLifecycleAsync(accountId, instanceId, WorkflowVNextLifecycle.PauseInstance, commandId, ifMatch, unsafeTargets, cancellationToken);

    public Task<WorkflowVNextLifecycleSnapshot> ResumeInstanceAsync(string accountId, string instanceId, string? commandId, string? ifMatch, CancellationToken cancellationToken)
        => ApplyLifecycleAsync(accountId, instanceId, WorkflowVNextLifecycle.ResumeInstance, commandId, ifMatch, null, cancellationToken);

    /// <summary>Restarts the instance's service: restart-service as the lifecycle decides, and its activations retry now.</summary>
    public async Task<WorkflowVNextLifecycleSnapshot> RestartServiceAsync(string accountId, string instanceId, string? commandId, CancellationToken cancellationToken)
    {
        var snapshot = await ApplyLifecycleAsync(accountId, instanceId, WorkflowVNextLifecycle.RestartService, commandId, null, null, cancellationToken);
        // Idempotent snapshots, replays of a command id included, skip the activation reset, so
        // repeating a restart does not re-arm retries.
        if (snapshot.Idempotent) return snapshot;
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var now = Now();
        // All of the instance's activations are set to retry immediately, with the reconnect
        // counter back at 0. This happens in a separate context after the restart transition is
        // already saved.
        await db.WorkflowVNextServiceActivations
            .Where(row => row.AccountId == accountId && row.InstanceId == instanceId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(row => row.DesiredState, "running")
                .SetProperty(row => row.NextRetryAt, now)
                .SetProperty(row => row.ReconnectAttempt, 0)
                .SetProperty(row => row.Revision, row => row.Revision + 1)
                .SetProperty(row => row.UpdatedAt, now), cancellationToken);
        return snapshot;
    }

    /// <summary>The instance's lifecycle as it stands: states, holds and the latest transitions.</summary>
    public async Task<WorkflowVNextLifecycleSnapshot> GetLifecycleAsync(string accountId, string instanceId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await RequireInstanceAsync(db, accountId, instanceId, cancellationToken);
        // A null observed state is read as equal to the desired state, here and in the methods
        // below.
        var observed = row.ObservedState ?? row.DesiredState;
        return await SnapshotAsync(db, row, null, true, row.DesiredState, row.DesiredState, observed, observed, cancellationToken);
    }

    /// <summary>
    /// Converges the observed state toward the desired one; the instance is at a durable boundary
    /// when none of its runs is running. A change is recorded as a reconcile transition.
    /// </summary>
    public async Task<WorkflowVNextLifecycleSnapshot> ReconcileInstanceLifecycleAsync(string accountId, string instanceId, bool serviceProcessAlive, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await RequireInstanceAsync(db, accountId, instanceId, cancellationToken);
        var observed = row.ObservedState ?? row.DesiredState;
        // The instance is at a boundary only when none of its runs is in the "running" state.
        var atBoundary = !await db.WorkflowVNextRuns.AnyAsync(run => run.AccountId == accountId && run.InstanceId == instanceId && run.State == "running", cancellationToken);
        // A null result from ReconcileObserved means no change.
        var target = WorkflowVNextLifecycle.ReconcileObserved(row.DesiredState, observed, atBoundary, serviceProcessAlive) ?? observed;
        // A transition row is written only when the observed state actually moves. Otherwise the
        // snapshot reports idempotent and nothing is saved.
        if (target != observed)
        {
            var now = Now();
            row.ObservedState = target;
            row.Revision++;
            row.UpdatedAt = now;
            db.WorkflowVNextLifecycleTransitions.Add(new CellWorkflowVNextLifecycleTransition
            {
                Id = NewId("wlct_"), AccountId = accountId, ProjectId = row.ProjectId, WorkspaceId = row.WorkspaceId, InstanceId = row.Id,
                Command = "reconcile", Reason = "reconcile", LifecycleScope = "instance", FromDesired = row.DesiredState, ToDesired = row.DesiredState,
                FromActual = observed, ToActual = target, FromObserved = observed, ToObserved = target, ConfigurationEtag = InstanceTag(row), CreatedAt = now,
            });
            await db.SaveChangesAsync(cancellationToken);
        }
        return await SnapshotAsync(db, row, "reconcile", target == observed, row.DesiredState, row.DesiredState, observed, target, cancellationToken);
    }

    /// <summary>
    /// Applies one lifecycle command. A command id already applied to this instance answers with
    /// that transition again; a refused transition is a 400 with the decision's diagnostic.
    /// </summary>
    private async Task<WorkflowVNextLifecycleSnapshot> ApplyLifecycleAsync(string accountId, string instanceId, string command, string? commandId, string? ifMatch, IReadOnlyList<string>? unsafeTargets, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await RequireInstanceAsync(db, accountId, instanceId, cancellationToken);
        // The replay lookup comes before the If-Match check, so a retried command with a stale tag
        // still gets its first result. The latest transition with that command id is used.
        if (!string.IsNullOrEmpty(commandId)
            && await db.WorkflowVNextLifecycleTransitions.AsNoTracking()
                .Where(item => item.AccountId == accountId && item.InstanceId == instanceId && item.CommandId == commandId)
                .OrderByDescending(item => item.CreatedAt).FirstOrDefaultAsync(cancellationToken) is { } repeated)
        {
            // Reusing a command id for a different command is a conflict and is never treated as a
            // replay.
            if (repeated.Command != command) throw new WorkflowVNextConflictException("lifecycle_command_id_reused", InstanceTag(row));
            // A replay reports the stored from/to states together with the instance as it stands
            // now.
            return await SnapshotAsync(db, row, command, true, repeated.FromDesired, repeated.ToDesired, repeated.FromObserved, repeated.ToObserved, cancellationToken);
        }
        RequireMatch(ifMatch, InstanceTag(row));
        var desired = row.DesiredState;
        var observed = row.ObservedState ?? row.DesiredState;
        var decision = WorkflowVNextLifecycle.Evaluate(new WorkflowVNextLifecycleCommand(command, "job", commandId, unsafeTargets), desired, observed);
        if (!decision.Ok) throw new WorkflowVNextValidationException([decision.Error!]);
        var now = Now();
        // The state and revision change only when the decision moves something or is not
        // idempotent. An idempotent no-op keeps the tag but still records a transition, so its
        // command id can be replayed.
        if (!decision.Idempotent || decision.ToDesired != desired || decision.ToObserved != observed)
        {
            // A null target in the decision keeps the current value.
            row.DesiredState = decision.ToDesired ?? desired;
            row.ObservedState = decision.ToObserved ?? observed;
            row.Revision++;
            row.UpdatedAt = now;
        }
        db.WorkflowVNextLifecycleTransitions.Add(new CellWorkflowVNextLifecycleTransition
        {
            Id = NewId("wlct_"),
            AccountId = accountId,
            ProjectId = row.ProjectId,
            WorkspaceId = row.WorkspaceId,
            InstanceId = row.Id,
            Command = command,
            CommandId = commandId,
            Reason = command,
            LifecycleScope = "instance",
            FromDesired = desired,
            ToDesired = row.DesiredState,
            FromActual = observed,
            ToActual = row.ObservedState ?? row.DesiredState,
            FromObserved = observed,
            ToObserved = row.ObservedState ?? row.DesiredState,
            Idempotent = decision.Idempotent,
            ConfigurationEtag = InstanceTag(row),
            CreatedAt = now,
        });
        await db.SaveChangesAsync(cancellationToken);
        return await SnapshotAsync(db, row, command, decision.Idempotent, desired, row.DesiredState, observed, row.ObservedState ?? row.DesiredState, cancellationToken);
    }

    private static async Task<WorkflowVNextLifecycleSnapshot> SnapshotAsync(CellDbContext db, CellWorkflowVNextInstance row, string? command, bool idempotent, string fromDesired, string toDesired, string fromObserved, string toObserved, CancellationToken cancellationToken)
    {
        // Only the 20 newest transitions are returned, and only holds whose status is still
        // "held".
        var audit = await db.WorkflowVNextLifecycleTransitions.AsNoTracking()
            .Where(item => item.AccountId == row.AccountId && item.InstanceId == row.Id)
            .OrderByDescending(item => item.CreatedAt).Take(20).ToListAsync(cancellationToken);
        var holds = await db.WorkflowVNextLifecycleHolds.AsNoTracking()
            .Where(item => item.AccountId == row.AccountId && item.InstanceId == row.Id && item.Status == "held")
            .ToListAsync(cancellationToken);
        return new WorkflowVNextLifecycleSnapshot(ToRecord(row), command, idempotent, fromDesired, toDesired, fromObserved, toObserved,
            holds.Select(item => new WorkflowVNextLifecycleHoldRecord(item.Id, item.InstanceId, item.WorkKind, item.WorkId, item.HoldKind,
                item.Status, item.Action, OptionalElement(item.CursorJson), item.DueAt, item.CreatedAt, item.UpdatedAt)).ToArray(),
            audit.Select(item => new WorkflowVNextLifecycleTransitionRecord(item.Id, item.InstanceId, item.Command, item.CommandId,
                item.FromDesired, item.ToDesired, item.FromObserved, item.ToObserved, item.Idempotent, item.CreatedAt)).ToArray());
    }
}
