/*
 * Keeps workflow definitions and their runs for each workspace in the cell database, and each
 * public call opens its own short-lived EF Core context. A save migrates and canonicalises the
 * submitted document, then hashes it. It then either creates the workflow or bumps its revision,
 * and appends a revision row each time, so the history holds one row per revision number. Every
 * mutation except failing a run stages a domain event in the same context before SaveChangesAsync,
 * and sends it on the live bus only after the save returns. Triggered runs are staged into the
 * caller's context instead, and the caller must save before using the publish and map accessors.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Durable workflow catalog held by `dramenex-cell`. Workflow definitions are
/// kept as immutable revisions, and mutations emit control events so every
/// subscribed control plane syncs workflows live.
/// </summary>
internal sealed class WorkflowCatalogStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    /// <summary>
    /// Optional. When it is null, event rows are still written with each mutation, but no live
    /// envelope is sent.
    /// </summary>
    private readonly ControlEventPublisher? _controlEvents;

    public WorkflowCatalogStore(IDbContextFactory<CellDbContext> contextFactory, ControlEventPublisher? controlEvents = null)
    {
        _contextFactory = contextFactory;
        _controlEvents = controlEvents;
    }

    public async Task<IReadOnlyList<WorkflowCatalogSnapshot>> ListAsync(
        string accountId,
        string workspaceId,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Rows are untracked and ordered by slug. No workspace check runs here, so an unknown
        // account or workspace gives an empty list rather than an error.
        var rows = await context.Workflows
            .AsNoTracking()
            .Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId)
            .OrderBy(row => row.Slug)
            .ToListAsync(cancellationToken);

        return rows.Select(MapCatalog).ToArray();
    }

    public async Task<WorkflowCatalogSnapshot?> GetAsync(
        string accountId,
        string workspaceId,
        string slug,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Null covers both a missing slug and a slug under another account or workspace, because
        // all three keys must match.
        var row = await FindAsync(context, accountId, workspaceId, slug, cancellationToken);
        return row is null ? null : MapCatalog(row);
    }

    public async Task<IReadOnlyList<WorkflowRevisionSnapshot>> ListRevisionsAsync(
        string accountId,
        string workspaceId,
        string slug,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The workflow lookup applies the account and workspace scope. Revisions are then filtered
        // by account and the workflow's internal id, newest first.
        var workflow = await FindAsync(context, accountId, workspaceId, slug, cancellationToken)
            ?? throw new WorkflowNotFoundException();

        return await context.WorkflowRevisions
            .AsNoTracking()
            .Where(row => row.AccountId == accountId && row.WorkflowId == workflow.Id)
            .OrderByDescending(row => row.Revision)
            .Select(row => new WorkflowRevisionSnapshot(row.Revision, row.ContentHash, row.CreatedAt))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Durable create-or-update. A matching content hash is idempotent;
    /// <paramref name="expectedRevision"/> enables optimistic concurrency
    /// (null = last write wins for simple clients).
    /// </summary>
    public async Task<WorkflowCatalogSnapshot> SaveAsync(
        string accountId,
        string workspaceId,
        string slug,
        JsonNode source,
        int? expectedRevision,
        string? sourceText,
        CancellationToken cancellationToken = default)
    {
        // This runs in its own context before any parsing, so a missing workspace, or one owned by
        // another account, fails with not-found before validation. Its ProjectId is copied into
        // the owner block and into a new row.
        var workspace = await RequireWorkspaceAsync(accountId, workspaceId, cancellationToken);

        // The runtime, slug and owner fields are overwritten after migration. Whatever the
        // submitted source says for them, the stored document always carries the route's slug and
        // the caller's account and workspace.
        var document = WorkflowYamlMigrator.Migrate(source, slug);
        document["operatorRuntime"] = new JsonObject { ["id"] = "dramenex-workflow-ts", ["version"] = "1.0.0" };
        document["slug"] = slug;
        document["owner"] = new JsonObject
        {
            ["accountId"] = accountId,
            ["projectId"] = workspace.ProjectId,
            ["workspaceId"] = workspaceId,
        };

        // The canonical text is what gets validated, hashed and stored. Two sources that differ
        // only in ways canonicalisation removes produce the same hash and count as an unchanged
        // save.
        var canonical = WorkflowYamlMigrator.ToCanonicalJson(document);
        var validation = WorkflowContract.ValidateText(canonical);
        if (!validation.Valid)
        {
            throw new WorkflowValidationException(validation.Diagnostics);
        }

        // The digest is compared ordinally below against the stored ContentHash to detect a save
        // with no content change.
        var hash = Sha256(canonical);
        // A missing trigger kind defaults to "manual" and a missing name to the slug. GetValue
        // throws if either property holds a non-string JSON value.
        var triggerKind = document["trigger"]?["kind"]?.GetValue<string>() ?? "manual";
        var name = document["name"]?.GetValue<string>() ?? slug;
        var description = document["description"]?.GetValue<string>();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var existing = await FindAsync(context, accountId, workspaceId, slug, cancellationToken);

        if (existing is null)
        {
            // When creating, only null or a value of zero or less passes. For example,
            // expectedRevision 2 for an unknown slug throws a conflict reporting revision 0,
            // meaning nothing exists yet.
            if (expectedRevision is > 0)
            {
                throw new WorkflowRevisionConflictException(0);
            }

            // New workflows start at revision 1 and disabled, and stay disabled until
            // SetEnabledAsync or DeployAsync. The id is "wf_" plus the 32 hex digits of a fresh
            // GUID.
            var created = new CellWorkflow
            {
                Id = $"wf_{Guid.NewGuid():N}",
                AccountId = accountId,
                ProjectId = workspace.ProjectId,
                WorkspaceId = workspaceId,
                Slug = slug,
                Name = name,
                Description = description,
                Revision = 1,
                ContentHash = hash,
                DocumentJson = canonical,
                SourceText = sourceText,
                TriggerKind = triggerKind,
                Enabled = false,
                CreatedAt = now,
                UpdatedAt = now,
            };
            context.Workflows.Add(created);
            // The revision row copies the workflow's current fields, so history starts with
            // revision 1 holding the same hash and document.
            context.WorkflowRevisions.Add(RevisionRow(created, now));
            // The event is staged on the same context, so the workflow, its first revision row and
            // the event persist in one SaveChangesAsync. Publishing waits until that save has
            // returned.
            var createdEvent = await StageWorkflowEventAsync(context, created, now, cancellationToken);
            await context.SaveChangesAsync(cancellationToken);
            await PublishCommittedAsync(createdEvent, cancellationToken);
            return MapCatalog(created);
        }

        // The revision check runs before the hash check, so a stale expectedRevision is rejected
        // even when the content is identical. For example, with revision 4 stored, a client
        // sending 3 gets a conflict reporting 4, and a client sending null skips the check.
        if (expectedRevision is not null && expectedRevision.Value != existing.Revision)
        {
            throw new WorkflowRevisionConflictException(existing.Revision);
        }

        // The hash covers only the canonical document. A save whose sourceText alone differs takes
        // this path and leaves the stored SourceText as it was, with nothing staged or published.
        if (string.Equals(existing.ContentHash, hash, StringComparison.Ordinal))
        {
            // Idempotent save: nothing changed, keep the current revision.
            return MapCatalog(existing);
        }

        // These fields are updated before RevisionRow is built so the new history row captures the
        // incremented number and new document; for example, 4 becomes 5 and a row for 5 is added.
        // Enabled and DeployedRevision are untouched, so a deployed workflow stays pinned to its
        // earlier deployed revision.
        existing.Name = name;
        existing.Description = description;
        existing.Revision += 1;
        existing.ContentHash = hash;
        existing.DocumentJson = canonical;
        existing.SourceText = sourceText;
        existing.TriggerKind = triggerKind;
        existing.UpdatedAt = now;
        context.WorkflowRevisions.Add(RevisionRow(existing, now));
        var updatedEvent = await StageWorkflowEventAsync(context, existing, now, cancellationToken);
        try
        {
            // A concurrency failure during the save is reported as a revision conflict. By this
            // point existing.Revision already holds the incremented value, and that is the number
            // the exception carries.
            await context.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            throw new WorkflowRevisionConflictException(existing.Revision);
        }
        // Reached only after a successful save, so a rejected update never emits a live event.
        await PublishCommittedAsync(updatedEvent, cancellationToken);

        return MapCatalog(existing);
    }

    public async Task<WorkflowCatalogSnapshot> SetEnabledAsync(
        string accountId,
        string workspaceId,
        string slug,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await FindAsync(context, accountId, workspaceId, slug, cancellationToken)
            ?? throw new WorkflowNotFoundException();

        // Only the flag and timestamp change. The revision and hash stay the same, so the staged
        // event repeats the current revision and does not itself carry the enabled state.
        row.Enabled = enabled;
        row.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var toggled = await StageWorkflowEventAsync(context, row, row.UpdatedAt, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        await PublishCommittedAsync(toggled, cancellationToken);
        return MapCatalog(row);
    }

    public async Task<WorkflowCatalogSnapshot> DeployAsync(
        string accountId,
        string workspaceId,
        string slug,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await FindAsync(context, accountId, workspaceId, slug, cancellationToken)
            ?? throw new WorkflowNotFoundException();

        // Pins the deployed revision to whatever revision is current, enables the workflow, and
        // stores an execution auth context built from this row. Deploying again after a new save
        // moves the pin forward; the revision number itself does not change.
        row.DeployedRevision = row.Revision;
        row.Enabled = true;
        row.ExecutionAuthJson = WorkflowAuthContext.Serialize(WorkflowAuthContext.ForDeployedWorkflow(row));
        row.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var deployed = await StageWorkflowEventAsync(context, row, row.UpdatedAt, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        await PublishCommittedAsync(deployed, cancellationToken);
        return MapCatalog(row);
    }

    /// <summary>
    /// Manual run start: create a <c>queued</c> run pinned to the workflow's
    /// current revision, with one queued node row per graph node.
    /// </summary>
    public async Task<WorkflowRunSnapshot> StartRunAsync(
        string accountId,
        string workspaceId,
        string slug,
        JsonElement? input = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var workflow = await FindAsync(context, accountId, workspaceId, slug, cancellationToken)
            ?? throw new WorkflowNotFoundException();

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The stored canonical document is parsed only to list node ids. The using block releases
        // the parsed document once the node rows are staged.
        using var document = JsonDocument.Parse(workflow.DocumentJson);
        // The run is pinned to workflow.Revision, the latest saved revision, not to
        // DeployedRevision. The auth context is the one stored at deploy time if present;
        // otherwise one is built from the workflow row now.
        var run = new CellWorkflowRun
        {
            Id = $"wfrun_{Guid.NewGuid():N}",
            AccountId = accountId,
            WorkspaceId = workspaceId,
            WorkflowId = workflow.Id,
            Slug = slug,
            Revision = workflow.Revision,
            State = "queued",
            TriggerKind = workflow.TriggerKind,
            InputJson = input?.GetRawText(),
            AuthContextJson = workflow.ExecutionAuthJson
                ?? WorkflowAuthContext.Serialize(WorkflowAuthContext.ForDeployedWorkflow(workflow)),
            CreatedAt = now,
            UpdatedAt = now,
        };
        context.WorkflowRuns.Add(run);

        // Only array entries with a string id get a node row. A missing or non-array nodes
        // property gives a run with no node rows. For example, nodes [{"id":"a"},{"id":7},{}]
        // stage a single queued node "a".
        if (document.RootElement.TryGetProperty("nodes", out var nodes) && nodes.ValueKind == JsonValueKind.Array)
        {
            foreach (var node in nodes.EnumerateArray())
            {
                if (node.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.String)
                {
                    context.WorkflowRunNodes.Add(new CellWorkflowRunNode
                    {
                        RunId = run.Id,
                        AccountId = accountId,
                        NodeId = idProp.GetString()!,
                        State = "queued",
                        UpdatedAt = now,
                    });
                }
            }
        }

        var started = await StageRunEventAsync(context, run, now, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        await PublishCommittedAsync(started, cancellationToken);
        // Mapping reads node rows back from the database after the save, so the snapshot lists
        // nodes as persisted, sorted by node id.
        return await MapRunAsync(context, run, cancellationToken);
    }

    /// <summary>Run handoff for workflow triggers: the trigger's run
    /// recording must land in the caller's atomic write, so this stages its
    /// mutations into the caller's context/transaction instead of committing
    /// separately.</summary>
    internal async Task<(CellWorkflowRun Run, CellDomainEvent Event)> StageTriggeredRunAsync(
        CellDbContext context,
        CellWorkflow workflow,
        JsonElement? input,
        long now,
        CancellationToken cancellationToken)
    {
        // Builds the run and its nodes the same way as StartRunAsync, but takes account, workspace
        // and slug from the workflow entity. The caller supplies the timestamp, so it can match
        // the caller's other writes.
        using var document = JsonDocument.Parse(workflow.DocumentJson);
        var run = new CellWorkflowRun
        {
            Id = $"wfrun_{Guid.NewGuid():N}",
            AccountId = workflow.AccountId,
            WorkspaceId = workflow.WorkspaceId,
            WorkflowId = workflow.Id,
            Slug = workflow.Slug,
            Revision = workflow.Revision,
            State = "queued",
            TriggerKind = workflow.TriggerKind,
            InputJson = input?.GetRawText(),
            AuthContextJson = workflow.ExecutionAuthJson
                ?? WorkflowAuthContext.Serialize(WorkflowAuthContext.ForDeployedWorkflow(workflow)),
            CreatedAt = now,
            UpdatedAt = now,
        };
        context.WorkflowRuns.Add(run);
        if (document.RootElement.TryGetProperty("nodes", out var triggeredNodes)
            && triggeredNodes.ValueKind == JsonValueKind.Array)
        {
            foreach (var node in triggeredNodes.EnumerateArray())
            {
                if (node.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.String)
                {
                    context.WorkflowRunNodes.Add(new CellWorkflowRunNode
                    {
                        RunId = run.Id,
                        AccountId = workflow.AccountId,
                        NodeId = idProp.GetString()!,
                        State = "queued",
                        UpdatedAt = now,
                    });
                }
            }
        }

        // Nothing is saved here. The caller commits its own context and then passes the returned
        // event to PublishTriggeredRunAsync; publishing earlier would announce a run the database
        // might not keep.
        var started = await StageRunEventAsync(context, run, now, cancellationToken);
        return (run, started);
    }

    /// <summary>Control-event publish after the trigger decision commits.</summary>
    internal Task PublishTriggeredRunAsync(CellDomainEvent row, CancellationToken cancellationToken)
    {
        // Uses the same post-commit publish as the public mutations, so it does nothing when no
        // publisher was supplied.
        return PublishCommittedAsync(row, cancellationToken);
    }

    /// <summary>Trigger-handoff accessor for the shared run mapping.</summary>
    internal Task<WorkflowRunSnapshot> MapTriggeredRunAsync(CellDbContext context, CellWorkflowRun row, CancellationToken cancellationToken)
    {
        // Node rows are queried from the database, so calling this before the caller's save
        // returns the run with an empty node list.
        return MapRunAsync(context, row, cancellationToken);
    }

    public async Task<WorkflowRunSnapshot?> GetRunAsync(
        string accountId,
        string workspaceId,
        string slug,
        string runId,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The lookup matches account, workspace and slug as well as the id, so a run id belonging
        // to another workflow or tenant reads as null.
        var row = await context.WorkflowRuns.SingleOrDefaultAsync(
            row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.Slug == slug && row.Id == runId,
            cancellationToken);
        return row is null ? null : await MapRunAsync(context, row, cancellationToken);
    }

    public async Task<IReadOnlyList<WorkflowRunSnapshot>> ListRunsAsync(
        string accountId,
        string workspaceId,
        string slug,
        int limit = 50,
        int offset = 0,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // For example, limit 0 becomes 1, limit 500 becomes 200, and offset -10 becomes 0. Pages
        // run from most recently updated to oldest.
        var clampedLimit = Math.Clamp(limit, 1, 200);
        var clampedOffset = Math.Max(0, offset);
        var rows = await context.WorkflowRuns.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.Slug == slug)
            .OrderByDescending(row => row.UpdatedAt)
            .Skip(clampedOffset)
            .Take(clampedLimit)
            .ToListAsync(cancellationToken);

        var mapped = new List<WorkflowRunSnapshot>(rows.Count);
        // Each run's nodes are loaded with a separate query, one at a time, because a single
        // DbContext does not support concurrent operations.
        foreach (var row in rows)
        {
            mapped.Add(await MapRunAsync(context, row, cancellationToken));
        }

        return mapped;
    }

    /// <summary>Cooperative cancellation: queued runs terminate immediately;
    /// running runs are flagged, and their queued or running nodes are marked
    /// cancelled.</summary>
    public async Task<WorkflowRunSnapshot> CancelRunAsync(
        string accountId,
        string workspaceId,
        string slug,
        string runId,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var run = await context.WorkflowRuns.SingleOrDefaultAsync(
                      row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.Slug == slug && row.Id == runId,
                      cancellationToken)
                  ?? throw new WorkflowNotFoundException();

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // CancelRequested is set on every call, whatever the state. Only a queued run changes
        // state, becoming cancelled with FinishedAt set; a running run keeps its state and only
        // gains the flag.
        run.CancelRequested = true;
        if (string.Equals(run.State, "queued", StringComparison.Ordinal))
        {
            run.State = "cancelled";
            run.FinishedAt = now;
        }

        run.UpdatedAt = now;
        // For example, a running run with node A running, B queued and C succeeded ends with A and
        // B cancelled, C untouched, and the run still running with CancelRequested true.
        var pendingNodes = await context.WorkflowRunNodes
            .Where(row => row.AccountId == accountId && row.RunId == run.Id && (row.State == "queued" || row.State == "running"))
            .ToListAsync(cancellationToken);

        foreach (var node in pendingNodes)
        {
            node.State = "cancelled";
            node.UpdatedAt = now;
        }

        // An event is staged even when no state changed. Cancelling an already finished run still
        // sets the flag, updates UpdatedAt and emits an event.
        var cancelled = await StageRunEventAsync(context, run, now, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        await PublishCommittedAsync(cancelled, cancellationToken);
        return await MapRunAsync(context, run, cancellationToken);
    }

    /// <summary>
    /// Scheduler write-back after a failed execution attempt: the run becomes
    /// terminal with the given error code and its claim is released.
    /// </summary>
    public async Task FailRunAsync(
        string accountId,
        string workspaceId,
        string slug,
        string runId,
        string errorCode,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // SingleAsync throws when no run matches, rather than the not-found exception the other
        // methods raise. The state is set to failed from any current state.
        var run = await context.WorkflowRuns.SingleAsync(
            row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.Slug == slug && row.Id == runId,
            cancellationToken);

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        run.State = "failed";
        run.ErrorCode = errorCode;
        run.FinishedAt = now;
        // Clearing the claim id and its lease expiry releases the run from its claim. No control
        // event is staged here, so live subscribers receive nothing for this write.
        run.ClaimId = null;
        run.ClaimLeaseExpiresAt = null;
        run.UpdatedAt = now;
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Validates tenant ownership and returns the workspace scope.</summary>
    public async Task<CellWorkspace> RequireWorkspaceAsync(
        string accountId,
        string workspaceId,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Matches the workspace id together with the account, so a workspace owned by another
        // account is reported as not found, the same as a missing one.
        var workspace = await context.Workspaces.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == accountId && row.Id == workspaceId,
            cancellationToken);
        return workspace ?? throw new WorkflowNotFoundException();
    }

    private static Task<CellWorkflow?> FindAsync(
        CellDbContext context,
        string accountId,
        string workspaceId,
        string slug,
        CancellationToken cancellationToken)
    {
        // SingleOrDefaultAsync throws if more than one workflow matches. The result is tracked by
        // the given context, which lets the mutating callers edit the entity and save it.
        return context.Workflows.SingleOrDefaultAsync(
            row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.Slug == slug,
            cancellationToken);
    }

    private static CellWorkflowRevision RevisionRow(CellWorkflow workflow, long now)
    {
        // Copies the workflow's current revision, hash and document, so callers build it only
        // after those fields hold their new values. The id is "wrev_" plus 32 hex digits.
        return new CellWorkflowRevision
        {
            Id = $"wrev_{Guid.NewGuid():N}",
            AccountId = workflow.AccountId,
            WorkflowId = workflow.Id,
            Revision = workflow.Revision,
            ContentHash = workflow.ContentHash,
            DocumentJson = workflow.DocumentJson,
            CreatedAt = now,
        };
    }

    /// <summary>
    /// Stages a workflow control event INSIDE the mutation's own transaction
    /// (the same `SaveChangesAsync` persists mutation + envelope), so a control
    /// plane can never act on an event for a mutation the database did not
    /// keep. Returns the staged row; call
    /// <see cref="PublishCommittedAsync"/> after the save commits to fan the
    /// envelope out on the live bus.
    /// </summary>
    private static async Task<CellDomainEvent> StageWorkflowEventAsync(
        CellDbContext context,
        CellWorkflow row,
        long occurredAt,
        CancellationToken cancellationToken)
    {
        // Create, update, enable toggle and deploy all share this one event type. The payload
        // carries only workspace, slug, revision and time, not the enabled flag or deployed
        // revision.
        return await DomainEventStore.StageAsync(context, new DomainEventWrite(
            AccountId: row.AccountId,
            Type: "workflow.updated",
            Subject: new DomainEventSubject("workflow", row.Id),
            Producer: "app.dramenex-workflow-designer",
            Data: new
            {
                workspaceId = row.WorkspaceId,
                slug = row.Slug,
                revision = row.Revision,
                occurredAt,
            }), cancellationToken);
    }

    /// <summary>Stages the run's current lifecycle state as a control event
    /// inside the mutation's own transaction.</summary>
    private static async Task<CellDomainEvent> StageRunEventAsync(
        CellDbContext context,
        CellWorkflowRun row,
        long occurredAt,
        CancellationToken cancellationToken)
    {
        // The payload records the run state at staging time, for example "queued" for a new run or
        // "cancelled" after cancelling a queued one.
        return await DomainEventStore.StageAsync(context, new DomainEventWrite(
            AccountId: row.AccountId,
            Type: "workflow-run.updated",
            Subject: new DomainEventSubject("workflow-run", row.Id),
            Producer: "app.dramenex-workflow-designer",
            Data: new
            {
                runId = row.Id,
                workspaceId = row.WorkspaceId,
                slug = row.Slug,
                state = row.State,
                occurredAt,
            }), cancellationToken);
    }

    private async Task PublishCommittedAsync(CellDomainEvent row, CancellationToken cancellationToken)
    {
        // Runs only after the save has committed. If publishing throws, the mutation and its event
        // row are already stored.
        if (_controlEvents is not null)
        {
            await _controlEvents.PublishDomainEnvelopeAsync(DomainEventStore.Map(row), cancellationToken);
        }
    }

    private static async Task<WorkflowRunSnapshot> MapRunAsync(CellDbContext context, CellWorkflowRun row, CancellationToken cancellationToken)
    {
        // Queries the database, not the context's pending changes, keyed by account and run id, so
        // only saved node rows appear.
        var nodes = await context.WorkflowRunNodes
            .AsNoTracking()
            .Where(node => node.AccountId == row.AccountId && node.RunId == row.Id)
            .OrderBy(node => node.NodeId)
            .Select(node => new WorkflowRunNodeSnapshot(
                node.NodeId, node.State, node.ErrorCode, node.UpdatedAt, node.OutputJson))
            .ToListAsync(cancellationToken);

        return new WorkflowRunSnapshot(
            row.Id,
            row.AccountId,
            row.WorkspaceId,
            row.Slug,
            row.Revision,
            row.State,
            row.TriggerKind,
            row.CancelRequested,
            row.ErrorCode,
            nodes,
            row.CreatedAt,
            row.UpdatedAt,
            row.FinishedAt);
    }

    private static WorkflowCatalogSnapshot MapCatalog(CellWorkflow row)
    {
        // DocumentJson is parsed into a fresh JsonElement on every mapping, including for each row
        // returned by ListAsync.
        return new WorkflowCatalogSnapshot(
            row.Id,
            row.AccountId,
            row.ProjectId,
            row.WorkspaceId,
            row.Slug,
            row.Name,
            row.Description,
            row.Revision,
            row.ContentHash,
            row.TriggerKind,
            row.Enabled,
            row.DeployedRevision,
            JsonSerializer.Deserialize<JsonElement>(row.DocumentJson),
            row.UpdatedAt);
    }

    private static string Sha256(string text)
    {
        // SHA-256 over the UTF-8 bytes gives 32 bytes, rendered as 64 lowercase hex characters;
        // lowercasing keeps the ordinal comparison in SaveAsync consistent.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
