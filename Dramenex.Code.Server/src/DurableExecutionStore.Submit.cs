/*
 * Saves a command execution request as a queued row, made idempotent by account and trimmed key.
 * After input checks, a stored row with the same key is returned if its payload hash and profile
 * match, and a conflict is raised if not. A new row and its outbox event are saved through one
 * context, and the event is published only after that save.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class DurableExecutionStore
{
    public async Task<DurableExecutionSnapshot> SubmitAsync(DurableExecutionSubmit submit, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(submit.IdempotencyKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(submit.Command);
        // Profile must be null or durable-v1, and durable-v1 requires a caller id. A given id must
        // be 37 characters: exec_ plus a 32-digit Guid in N format, so a hyphenated Guid fails.
        if (submit.ExecutionProfile is not null and not "durable-v1" ||
            submit.ExecutionId is not null && (submit.ExecutionId.Length != 37 || !submit.ExecutionId.StartsWith("exec_", StringComparison.Ordinal) ||
                !Guid.TryParseExact(submit.ExecutionId["exec_".Length..], "N", out _)) ||
            submit.ExecutionProfile == "durable-v1" && submit.ExecutionId is null)
            throw new DurableExecutionConflictException("execution_profile_or_id_invalid");
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var payloadHash = HashPayload(submit);
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The key is trimmed both here and when stored, so ' k1 ' finds the row saved as 'k1'.
        var existing = await db.CommandExecutions.SingleOrDefaultAsync(row => row.AccountId == submit.AccountId && row.IdempotencyKey == submit.IdempotencyKey.Trim(), cancellationToken);
        if (existing is not null)
        {
            if (!string.Equals(existing.PayloadHash, payloadHash, StringComparison.Ordinal) || existing.ExecutionProfile != submit.ExecutionProfile)
                throw new DurableExecutionConflictException("idempotency_payload_conflict");
            return Map(existing);
        }
        var row = new CellCommandExecution
        {
            Id = submit.ExecutionId ?? $"exec_{Guid.NewGuid():N}",
            AccountId = submit.AccountId,
            MachineId = submit.MachineId,
            TargetId = string.IsNullOrWhiteSpace(submit.TargetId) ? submit.MachineId : submit.TargetId,
            State = "queued",
            ExecutionProfile = submit.ExecutionProfile,
            IdempotencyKey = submit.IdempotencyKey.Trim(),
            PayloadHash = payloadHash,
            Command = submit.Command.Trim(),
            Cwd = string.IsNullOrWhiteSpace(submit.Cwd) ? "." : submit.Cwd.Trim(),
            TimeoutMs = Math.Clamp(submit.TimeoutMs, 1, MaximumTimeoutMs),
            SessionId = submit.SessionId,
            PrincipalId = submit.PrincipalId,
            CreatedAt = now,
            UpdatedAt = now
        };
        db.CommandExecutions.Add(row);
        var outboxEvent = await DomainEventStore.StageAsync(db, ExecutionEvent(row), cancellationToken);
        try { await db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException exception)
        {
            // A parallel submit may have stored the same key first. Its row is reloaded and
            // checked like an earlier duplicate, and no event is published for this call.
            var raced = await db.CommandExecutions.AsNoTracking().SingleOrDefaultAsync(item => item.AccountId == submit.AccountId && item.IdempotencyKey == submit.IdempotencyKey.Trim(), cancellationToken);
            if (raced is null) throw new InvalidOperationException("Failed to submit the durable execution.", exception);
            if (!string.Equals(raced.PayloadHash, payloadHash, StringComparison.Ordinal) || raced.ExecutionProfile != submit.ExecutionProfile)
                throw new DurableExecutionConflictException("idempotency_payload_conflict");
            return Map(raced);
        }
        await PublishCommittedAsync(outboxEvent, cancellationToken);
        return Map(row);
    }
}
