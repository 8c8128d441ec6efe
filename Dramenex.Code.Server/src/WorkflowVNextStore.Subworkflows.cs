using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Child runs of sub-workflow nodes: started once per parent run, node and idempotency key, owned
/// by an owner derived from the parent's, kept alive by lease renewal and completed by that owner.
/// </summary>
internal sealed partial class WorkflowVNextStore
{
    private const long SubworkflowLeaseMilliseconds = 7L * 60L * 1000L;

    /// <summary>The owner a parent run's executor holds its child runs under.</summary>
    public static string SubworkflowChildOwner(string parentOwner) => "subworkflow:" + parentOwner;

    /// <summary>
    /// A hash of the length-prefixed parent run, node and key, so different triples never share a
    /// scope and the scope fits the run's 200-character cause.
    /// </summary>
    public static string SubworkflowStartIdempotencyScope(string parentRunId, string nodeId, string idempotencyKey) =>
        "subworkflow:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{parentRunId.Length}:{parentRunId}{nodeId.Length}:{nodeId}{idempotencyKey.Length}:{idempotencyKey}"))).ToLowerInvariant();

    /// <summary>The active child instance and the published version it runs (the pinned one, else the instance's).</summary>
    public async Task<(CellWorkflowVNextInstance Instance, CellWorkflowVNextPublishedVersion Version)> GetSubworkflowTargetAsync(
        string accountId, string instanceId, string? versionId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var instance = await db.WorkflowVNextInstances.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == instanceId && row.LifecycleStatus == "active", cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        var pinned = versionId ?? instance.VersionId;
        var version = await db.WorkflowVNextPublishedVersions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == pinned && row.DefinitionId == instance.DefinitionId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        return (instance, version);
    }

    /// <summary>
    /// Returns the child run already started in this scope, or starts it running under the
    /// parent's child owner with a fresh lease. Metadata names the parent node and the child
    /// instance.
    /// </summary>
    public async Task<CellWorkflowVNextRun> StartOrObserveIdempotentRunAsync(
        string accountId, string versionId, string parentRunId, JsonObject metadata, JsonObject inputs,
        string idempotencyKey, string scope, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var existing = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.SubworkflowParentRunId == parentRunId && row.Cause == scope, cancellationToken);
        if (existing is not null) return existing;
        var parent = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == parentRunId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        var instanceId = metadata["instanceId"]?.GetValue<string>() ?? throw new WorkflowVNextNotFoundException();
        var instance = await db.WorkflowVNextInstances
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == instanceId && row.LifecycleStatus == "active", cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        var parentNodeId = metadata["parentNodeId"]?.GetValue<string>() ?? throw new WorkflowVNextNotFoundException();
        // The child records the parent node's latest attempt; a node not yet recorded is on its first.
        var parentAttemptNumber = await db.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == parentRunId && row.NodeId == parentNodeId)
            .MaxAsync(row => (long?)row.AttemptNumber, cancellationToken) ?? 1;
        var now = Now();
        instance.LastRunNumber++;
        var run = new CellWorkflowVNextRun
        {
            Id = NewId("wrun_"),
            AccountId = accountId,
            ProjectId = instance.ProjectId,
            WorkspaceId = instance.WorkspaceId,
            InstanceId = instance.Id,
            VersionId = versionId,
            ExecutionSourceKind = "published-version",
            ExecutionSourceId = versionId,
            RunNumber = instance.LastRunNumber,
            State = "running",
            ExecutionOwner = SubworkflowChildOwner(parent.ExecutionOwner ?? string.Empty),
            ExecutionLeaseExpiresAt = now + SubworkflowLeaseMilliseconds,
            TriggerKind = "sub-workflow",
            Cause = scope,
            InputSnapshotJson = inputs.ToJsonString(),
            InstanceInputsSnapshotJson = instance.InstanceInputsJson,
            SubworkflowParentRunId = parentRunId,
            SubworkflowParentNodeId = parentNodeId,
            SubworkflowParentAttemptNumber = parentAttemptNumber,
            SubworkflowParentExecutionSourceKind = parent.ExecutionSourceKind,
            SubworkflowParentExecutionSourceId = parent.ExecutionSourceId,
            Revision = 1,
            CreatedAt = now,
            UpdatedAt = now,
        };
        db.WorkflowVNextRuns.Add(run);
        await db.SaveChangesAsync(cancellationToken);
        return run;
    }

    /// <summary>Extends the lease while the owner still holds the running run; false once it does not.</summary>
    public async Task<bool> RenewOwnedExecutionLeaseAsync(string accountId, string runId, string executionOwner, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var now = Now();
        return await db.WorkflowVNextRuns
            .Where(row => row.AccountId == accountId && row.Id == runId && row.State == "running"
                && row.ExecutionOwner == executionOwner && row.ExecutionLeaseExpiresAt > now)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(row => row.ExecutionLeaseExpiresAt, now + SubworkflowLeaseMilliseconds)
                .SetProperty(row => row.UpdatedAt, now), cancellationToken) == 1;
    }

    /// <summary>
    /// Records the run's terminal state, outcome, output and error. Throws not-found for a missing
    /// run and lease-lost when the owner no longer holds it.
    /// </summary>
    public async Task<CellWorkflowVNextRun> CompleteOwnedRunAsync(
        string accountId, string runId, string executionOwner, string state, string outcome,
        JsonNode? output, JsonNode? error, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var run = await db.WorkflowVNextRuns.SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        if (await LiveOwnedRunAsync(db, accountId, runId, executionOwner, cancellationToken) is null)
            throw new WorkflowVNextExecutionLeaseLostException();
        var now = Now();
        run.State = state;
        run.Outcome = outcome;
        run.ResultJson = output?.ToJsonString();
        run.ErrorJson = error?.ToJsonString();
        run.FinishedAt = now;
        run.ExecutionLeaseExpiresAt = null;
        run.Revision++;
        run.UpdatedAt = now;
        await db.SaveChangesAsync(cancellationToken);
        return run;
    }
}
