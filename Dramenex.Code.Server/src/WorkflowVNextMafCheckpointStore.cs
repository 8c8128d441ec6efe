/*
 * Stores workflow checkpoints as JSON rows in a database, scoped to one account, run and session
 * fixed at construction. Writes go through CreateCheckpointAsync. Inside one transaction it renews
 * the run's execution lease, then either returns an identical existing child of the same parent or
 * inserts a new row, up to a cap. Reads either fetch one checkpoint's JSON or list the session's
 * checkpoints: the children of one parent, or the whole session ordered by OrderLinearChain, which
 * demands a single unbranched chain. GetLatestCheckpointInfoAsync takes the tail of that chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextMafCheckpointStore : Microsoft.Agents.AI.Workflows.Checkpointing.ICheckpointStore<JsonElement>
{
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly string _accountId;
    private readonly string _runId;
    private readonly string _sourceKind;
    private readonly string _sourceId;
    /// <summary>
    /// Must equal the run row's ExecutionOwner for the lease renewal in CreateCheckpointAsync to
    /// match.
    /// </summary>
    private readonly string _executionOwner;
    /// <summary>
    /// The only session any public method accepts; if it is blank, EnsureSession rejects every
    /// call.
    /// </summary>
    private readonly string _sessionId;
    /// <summary>
    /// Compared against the UTF-8 byte count of the raw JSON, not its character count: 1024 * 1024
    /// = 1,048,576 bytes, and a multibyte character counts more than once.
    /// </summary>
    internal const int MaxCheckpointBytes = 1024 * 1024;

    public WorkflowVNextMafCheckpointStore(
        IDbContextFactory<CellDbContext> contextFactory,
        string accountId,
        string runId,
        string sourceKind,
        string sourceId,
        string executionOwner,
        string sessionId)
    {
        _contextFactory = contextFactory;
        _accountId = accountId;
        _runId = runId;
        _sourceKind = sourceKind;
        _sourceId = sourceId;
        _executionOwner = executionOwner;
        _sessionId = sessionId;
    }

    /// <summary>
    /// Scales with the node limit. With MaxNodes = 16 this allows 36 checkpoints. Overflow throws
    /// instead of wrapping.
    /// </summary>
    internal static int MaxStoredCheckpoints =>
        checked(WorkflowVNextRunnerCapabilities.MaxNodes * 2 + 4);

    /// <summary>
    /// All argument checks run before any database work, so a bad session, parent or payload never
    /// touches the lease.
    /// </summary>
    public async ValueTask<Microsoft.Agents.AI.Workflows.CheckpointInfo> CreateCheckpointAsync(
        string sessionId,
        JsonElement value,
        Microsoft.Agents.AI.Workflows.CheckpointInfo? parent = null)
    {
        EnsureSession(sessionId);
        if (parent is not null && !string.Equals(parent.SessionId, sessionId, StringComparison.Ordinal))
            throw new InvalidOperationException("maf_checkpoint_parent_session_mismatch");
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("maf_checkpoint_payload_invalid");
        var json = value.GetRawText();
        if (Encoding.UTF8.GetByteCount(json) > MaxCheckpointBytes)
            throw new InvalidOperationException("maf_checkpoint_payload_too_large");

        await using var db = await _contextFactory.CreateDbContextAsync().ConfigureAwait(false);
        // One transaction covers lease renewal, the duplicate lookup and the insert, so they are
        // committed together.
        await using var tx = await db.Database.BeginTransactionAsync().ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Reads the current revision so the update below matches only that revision; if another
        // writer changes it in between, the update affects zero rows and the lease counts as lost.
        var revision = await db.WorkflowVNextRuns.AsNoTracking()
            .Where(row => row.AccountId == _accountId
                && row.Id == _runId
                && row.ExecutionSourceKind == _sourceKind
                && row.ExecutionSourceId == _sourceId)
            .Select(row => (int?)row.Revision)
            .SingleOrDefaultAsync().ConfigureAwait(false);
        if (revision is null) throw new WorkflowVNextExecutionLeaseLostException();
        // Extends the lease by 60,000 ms only while the run is running, unfinished, owned by this
        // owner and not yet expired. For example, now = 1,000,000 sets the expiry to 1,060,000 and
        // UpdatedAt to 1,000,000.
        var renewed = await db.WorkflowVNextRuns
            .Where(row => row.AccountId == _accountId
                && row.Id == _runId
                && row.ExecutionSourceKind == _sourceKind
                && row.ExecutionSourceId == _sourceId
                && row.Revision == revision.Value
                && row.State == "running"
                && row.FinishedAt == null
                && row.ExecutionOwner == _executionOwner
                && row.ExecutionLeaseExpiresAt > now)
            .ExecuteUpdateAsync(updates => updates
                .SetProperty(row => row.ExecutionLeaseExpiresAt, now + 60_000L)
                .SetProperty(row => row.UpdatedAt, now)).ConfigureAwait(false);
        // Throwing here leaves the transaction uncommitted, so nothing from this call is kept.
        if (renewed != 1) throw new WorkflowVNextExecutionLeaseLostException();

        var parentCheckpointId = parent?.CheckpointId;
        // Finds rows that already have the same parent; with no parent this looks for the
        // session's root rows.
        var current = await db.WorkflowVNextMafCheckpoints
            .Where(row => row.AccountId == _accountId && row.RunId == _runId
                && row.SessionId == sessionId && row.ParentCheckpointId == parentCheckpointId)
            .OrderBy(row => row.CreatedAt)
            .ThenBy(row => row.CheckpointId)
            .ToListAsync().ConfigureAwait(false);
        // Two or more children of one parent mean the chain has already forked.
        if (current.Count > 1) throw new InvalidOperationException("maf_checkpoint_chain_ambiguous");
        if (current.Count == 1)
        {
            // Makes retries idempotent. Identical JSON, compared as ordinal text so even
            // whitespace counts, returns the existing id and commits the renewed lease. Different
            // JSON under the same parent is refused as a fork.
            if (!string.Equals(current[0].CheckpointJson, json, StringComparison.Ordinal))
                throw new InvalidOperationException("maf_checkpoint_parent_fork");
            await tx.CommitAsync().ConfigureAwait(false);
            return new(sessionId, current[0].CheckpointId);
        }
        // The parent must itself exist in this run and session; the lookup above alone would not
        // catch a dangling parent id.
        if (parent is not null)
        {
            var exists = await db.WorkflowVNextMafCheckpoints.AsNoTracking().AnyAsync(row =>
                row.AccountId == _accountId && row.RunId == _runId && row.SessionId == sessionId
                && row.CheckpointId == parent.CheckpointId).ConfigureAwait(false);
            if (!exists) throw new KeyNotFoundException("maf_checkpoint_parent_not_found");
        }
        var count = await db.WorkflowVNextMafCheckpoints.AsNoTracking()
            .CountAsync(row => row.AccountId == _accountId && row.RunId == _runId && row.SessionId == sessionId)
            .ConfigureAwait(false);
        // The cap counts every row in the session. With a cap of 36, an insert is allowed at count
        // 35 and refused at count 36.
        if (count >= MaxStoredCheckpoints) throw new InvalidOperationException("maf_checkpoint_limit_exceeded");
        var checkpointId = "wmafcp_" + Guid.NewGuid().ToString("N");
        db.WorkflowVNextMafCheckpoints.Add(new CellWorkflowVNextMafCheckpoint
        {
            AccountId = _accountId,
            RunId = _runId,
            SessionId = sessionId,
            CheckpointId = checkpointId,
            ParentCheckpointId = parent?.CheckpointId,
            CheckpointJson = json,
            CreatedAt = now
        });
        // Saving before the commit lets the new row and the lease renewal commit or fail together.
        await db.SaveChangesAsync().ConfigureAwait(false);
        await tx.CommitAsync().ConfigureAwait(false);
        return new(sessionId, checkpointId);
    }

    public async ValueTask<JsonElement> RetrieveCheckpointAsync(
        string sessionId,
        Microsoft.Agents.AI.Workflows.CheckpointInfo key)
    {
        EnsureSession(sessionId);
        // A key from another session is treated as not found rather than as a session error.
        if (!string.Equals(key.SessionId, sessionId, StringComparison.Ordinal))
            throw new KeyNotFoundException("maf_checkpoint_not_found");
        await using var db = await _contextFactory.CreateDbContextAsync().ConfigureAwait(false);
        var json = await db.WorkflowVNextMafCheckpoints.AsNoTracking()
            .Where(row => row.AccountId == _accountId && row.RunId == _runId
                && row.SessionId == sessionId && row.CheckpointId == key.CheckpointId)
            .Select(row => row.CheckpointJson)
            .SingleOrDefaultAsync().ConfigureAwait(false);
        if (json is null) throw new KeyNotFoundException("maf_checkpoint_not_found");
        using var document = JsonDocument.Parse(json);
        // Clone is needed because the using declaration disposes the document, and RootElement
        // cannot be used after that.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// With a parent, this returns only its direct children, sorted by CreatedAt then by ordinal
    /// id, and does not check that the parent exists. Without a parent, it returns the whole
    /// session chain and throws if the chain is forked or broken.
    /// </summary>
    public async ValueTask<IEnumerable<Microsoft.Agents.AI.Workflows.CheckpointInfo>> RetrieveIndexAsync(
        string sessionId,
        Microsoft.Agents.AI.Workflows.CheckpointInfo? withParent = null)
    {
        EnsureSession(sessionId);
        if (withParent is not null && !string.Equals(withParent.SessionId, sessionId, StringComparison.Ordinal))
            throw new KeyNotFoundException("maf_checkpoint_parent_session_mismatch");
        await using var db = await _contextFactory.CreateDbContextAsync().ConfigureAwait(false);
        var rows = await db.WorkflowVNextMafCheckpoints.AsNoTracking()
            .Where(row => row.AccountId == _accountId && row.RunId == _runId && row.SessionId == sessionId)
            .ToListAsync().ConfigureAwait(false);
        if (withParent is not null)
        {
            return rows.Where(row => row.ParentCheckpointId == withParent.CheckpointId)
                .OrderBy(row => row.CreatedAt)
                .ThenBy(row => row.CheckpointId, StringComparer.Ordinal)
                .Select(row => new Microsoft.Agents.AI.Workflows.CheckpointInfo(sessionId, row.CheckpointId))
                .ToArray();
        }
        return OrderLinearChain(rows, sessionId)
            .Select(row => new Microsoft.Agents.AI.Workflows.CheckpointInfo(sessionId, row.CheckpointId))
            .ToArray();
    }

    /// <summary>
    /// Uses the constructor's session directly, with no EnsureSession call. It returns null when
    /// the session has no rows and otherwise returns the last element of the linear chain. No lease
    /// is checked.
    /// </summary>
    internal async Task<Microsoft.Agents.AI.Workflows.CheckpointInfo?> GetLatestCheckpointInfoAsync(
        CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await db.WorkflowVNextMafCheckpoints.AsNoTracking()
            .Where(row => row.AccountId == _accountId && row.RunId == _runId && row.SessionId == _sessionId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var ordered = OrderLinearChain(rows, _sessionId);
        return ordered.Count == 0
            ? null
            : new Microsoft.Agents.AI.Workflows.CheckpointInfo(_sessionId, ordered[^1].CheckpointId);
    }

    private void EnsureSession(string requestedSessionId)
    {
        // A blank configured session fails every request, including one that passes the same blank
        // value.
        if (string.IsNullOrWhiteSpace(_sessionId)
            || !string.Equals(requestedSessionId, _sessionId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("maf_checkpoint_session_mismatch");
        }
    }

    /// <summary>
    /// Walks from the single root through single children. Any fork, cycle, unreachable row or
    /// foreign session makes it throw instead of guessing an order.
    /// </summary>
    private static IReadOnlyList<CellWorkflowVNextMafCheckpoint> OrderLinearChain(
        IReadOnlyList<CellWorkflowVNextMafCheckpoint> rows,
        string sessionId)
    {
        if (rows.Count == 0) return Array.Empty<CellWorkflowVNextMafCheckpoint>();
        var byId = rows.ToDictionary(row => row.CheckpointId, StringComparer.Ordinal);
        var starts = rows.Where(row => row.ParentCheckpointId is null).ToArray();
        var childrenByParent = rows
            .Where(row => row.ParentCheckpointId is not null)
            .GroupBy(row => row.ParentCheckpointId!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        // Zero roots or several roots both leave no unique starting point.
        if (starts.Length != 1) throw new InvalidOperationException("maf_checkpoint_chain_ambiguous");
        var ordered = new List<CellWorkflowVNextMafCheckpoint>(rows.Count);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var cursor = starts[0];
        // Keep indexing linear for this run/session: same-session forks block execution
        // instead of adding an ambiguous sibling.
        while (true)
        {
            // A checkpoint id seen twice means the parent links loop back, which would otherwise
            // never end.
            if (!visited.Add(cursor.CheckpointId)) throw new InvalidOperationException("maf_checkpoint_chain_cycle");
            ordered.Add(cursor);
            if (!childrenByParent.TryGetValue(cursor.CheckpointId, out var children)) break;
            // More than one child is a fork; the walk stops normally only at a row with no
            // children.
            if (children.Length != 1)
                throw new InvalidOperationException("maf_checkpoint_chain_ambiguous");
            cursor = children[0];
        }
        // Catches rows not reachable from the root. Example: rows R, A (parent R) and B (parent X,
        // which is missing) yield the order [R, A], and 2 ≠ 3 throws.
        if (ordered.Count != rows.Count || byId.Count != rows.Count)
            throw new InvalidOperationException("maf_checkpoint_chain_disconnected");
        // Guards against rows from another session, since the walk itself never checks SessionId.
        if (ordered.Any(row => !string.Equals(row.SessionId, sessionId, StringComparison.Ordinal)))
            throw new InvalidOperationException("maf_checkpoint_session_mismatch");
        return ordered;
    }
}
