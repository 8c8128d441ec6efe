using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class DurableExecutionStore
{
    /// <summary>
    /// 86,400,000 ms is 24 hours, the upper timeout clamp for both the hash and the stored row.
    /// </summary>
    internal const int MaximumTimeoutMs = 86_400_000;
    /// <summary>
    /// 262,144 bytes is 256 KiB.
    /// </summary>
    public const int MaxStreamBytes = 262_144;
    public const int MaxChunkChars = 8_192;

    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    /// <summary>
    /// There is one token source per execution id, compared ordinally. All waiters on that id share
    /// it until ReleaseLiveWait removes and disposes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _live = new(StringComparer.Ordinal);
    private readonly ControlEventPublisher? _controlEvents;

    public DurableExecutionStore(IDbContextFactory<CellDbContext> contextFactory, ControlEventPublisher? controlEvents = null)
    {
        _contextFactory = contextFactory;
        _controlEvents = controlEvents;
    }

    public CancellationToken RegisterLiveWait(string executionId)
    {
        // Repeated registrations for one id return the same token, so a single Cancel reaches
        // every waiter.
        CancellationTokenSource source = _live.GetOrAdd(executionId, static _ => new CancellationTokenSource());
        return source.Token;
    }

    public void ReleaseLiveWait(string executionId)
    {
        // Only the caller that removes the source disposes it.
        if (_live.TryRemove(executionId, out CancellationTokenSource? source))
        {
            source.Dispose();
        }
    }

    /// <summary>Legacy receive-to-run hash. Composition uses the full idempotency intent below.</summary>
    public static string HashPayload(string command, string cwd, int timeoutMs)
    {
        // Fields are joined by newlines. For example, ("ls", ".", 1000) hashes the bytes
        // "ls\n.\n1000" into 64 lowercase hex characters.
        byte[] payload = Encoding.UTF8.GetBytes($"{command}\n{cwd}\n{timeoutMs}");
        return Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
    }

    /// <remarks>Binds account, machine, target, normalized command, argv, shell dialect, cwd, timeout, and root session/principal.</remarks>
    internal static string HashPayload(DurableExecutionSubmit submit)
    {
        // The property order of this anonymous object fixes the serialized bytes. Renaming,
        // reordering or adding a field changes every hash, and stored rows then stop matching on
        // replay. A blank target becomes the machine id and a blank cwd becomes "". Command and
        // cwd are trimmed, so "ls " and "ls" are one intent. The timeout is clamped to
        // 1..86,400,000.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            accountId = submit.AccountId,
            machineId = submit.MachineId,
            targetId = string.IsNullOrWhiteSpace(submit.TargetId) ? submit.MachineId : submit.TargetId,
            command = submit.Command.Trim(),
            argv = submit.Argv,
            shellDialect = submit.ShellDialect,
            cwd = string.IsNullOrWhiteSpace(submit.Cwd) ? "." : submit.Cwd.Trim(),
            timeoutMs = Math.Clamp(submit.TimeoutMs, 1, MaximumTimeoutMs),
            sessionId = submit.SessionId,
            principalId = submit.PrincipalId,
        });
        return Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
    }

    public async Task<DurableExecutionSnapshot?> GetAsync(string accountId, string executionId, CancellationToken cancellationToken = default)
    {
        await using CellDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Read-only and untracked. SingleOrDefaultAsync throws if more than one row matches.
        CellCommandExecution? row = await context.CommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == executionId, cancellationToken);
        return row is null ? null : Map(row);
    }

    public async Task<DurableExecutionSnapshot?> GetByIdempotencyAsync(string accountId, string operationKey, CancellationToken cancellationToken = default)
    {
        await using CellDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Also untracked, and it throws if an account has two rows with this operation key.
        CellCommandExecution? row = await context.CommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.IdempotencyKey == operationKey, cancellationToken);
        return row is null ? null : Map(row);
    }

    public async Task<DurableExecutionSnapshot?> RequestCancelAsync(string accountId, string executionId, CancellationToken cancellationToken = default)
    {
        await using CellDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        CellCommandExecution? row = await context.CommandExecutions
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == executionId, cancellationToken);
        // An active, controller-managed row not yet cancel-requested is returned unchanged. Those
        // rows are cancelled through RequestCancellationFromControllerAsync, which checks the
        // claim owner.
        if (row is not null && !row.CancelRequested && (row.State is "queued" or "dispatched" or "running")
            && row.RemoteManagementAuthority == "controller")
        {
            return Map(row);
        }

        // Missing and terminal rows are returned unchanged. The exception is a completed, failed
        // or timed_out row whose error is remote_management_timeout, which can still take a
        // cancellation. The `is` pattern binds before &&, so the ErrorCode test covers all three
        // states.
        if (row is null || (row.State is not ("queued" or "dispatched" or "running")
            && !(row.State is "completed" or "failed" or "timed_out" && row.ErrorCode == "remote_management_timeout")))
        {
            return row is null ? null : Map(row);
        }

        // Captured before RequestCancellation, which can change State.
        bool wasRunning = row.State == "running";
        bool changed = row.RequestCancellation();
        // A row cancelled before it ran gets a finish time, and ??= keeps one already set.
        if (!wasRunning && row.State == "cancelled")
        {
            row.FinishedAt ??= row.UpdatedAt;
        }
        // The event is staged even when RequestCancellation reports no change.
        CellDomainEvent committedCancellation = await DomainEventStore.StageAsync(
            context,
            ExecutionEvent(row),
            cancellationToken).ConfigureAwait(false);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await PublishCommittedAsync(committedCancellation, cancellationToken).ConfigureAwait(false);

        // Only a row that was running and actually changed signals the local token. A queued or
        // dispatched row has no process to interrupt.
        if (changed && wasRunning && _live.TryGetValue(executionId, out CancellationTokenSource? source))
        {
            // Native activity remains authoritative; the DB request records
            // the cancellation intent for every daemon.
            try { source.Cancel(); } catch (ObjectDisposedException) { }
        }

        return Map(row);
    }

}
