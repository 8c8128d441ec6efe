/*
 * Builds the EF Core model for four PostgreSQL tables in this part of the context: command
 * executions with their output chunks, and per-account domain events with a cursor watermark row.
 * Each table pairs EF length and type settings with database check constraints, so the rules hold
 * for any writer, not only EF. Output chunks link to executions through the composite (AccountId,
 * Id) alternate key, which ties every chunk to the account of its execution. Executions, domain
 * events and watermarks cascade-delete with their account, and chunks cascade with their
 * execution.
 */
using System.Text.Json;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// Maps CellCommandExecution to command_executions and CellCommandExecutionOutput to
    /// command_execution_outputs.
    /// </summary>
    private static void ConfigureDurableExecutions(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellCommandExecution>(entity =>
        {
            entity.ToTable("command_executions", table =>
            {
                // Id and AccountId need at least 5 characters, while MachineId, TargetId and
                // IdempotencyKey need only 1. The upper bound of 200 matches HasMaxLength below.
                table.HasCheckConstraint(
                    "CK_command_executions_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200");
                table.HasCheckConstraint(
                    "CK_command_executions_state",
                    "\"State\" IN ('queued', 'dispatched', 'running', 'succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost')");
                // Ties FinishedAt to the terminal states. Moving a row from running to succeeded
                // without setting FinishedAt in the same update is rejected. Setting FinishedAt on
                // a queued row is rejected too.
                table.HasCheckConstraint(
                    "CK_command_executions_finished_state",
                    "(\"State\" IN ('succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost') AND \"FinishedAt\" IS NULL)");
                // Each optional stamp is checked only against CreatedAt, not against the others. A
                // row with StartedAt earlier than DispatchedAt still passes, as long as both are
                // at or after CreatedAt.
                table.HasCheckConstraint(
                    "CK_command_executions_timestamps",
                    "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"DispatchedAt\" IS NULL OR \"DispatchedAt\" >= \"CreatedAt\") AND (\"StartedAt\" IS NULL OR \"StartedAt\" >= \"CreatedAt\") AND (\"FinishedAt\" IS NULL OR \"FinishedAt\" >= \"CreatedAt\")");
                table.HasCheckConstraint(
                    "CK_command_executions_attempts",
                    "\"AttemptCount\" >= 0");
                // The upper bound is 24 × 60 × 60 × 1000 = 86,400,000, one day in milliseconds.
                // Zero and negative timeouts are refused.
                table.HasCheckConstraint(
                    "CK_command_executions_timeout",
                    "\"TimeoutMs\" BETWEEN 1 AND 86400000");
                // PayloadHash must be exactly 64 characters, and Command and Cwd may not be empty.
                table.HasCheckConstraint(
                    "CK_command_executions_payload",
                    "length(\"PayloadHash\") = 64 AND length(\"Command\") BETWEEN 1 AND 16000 AND length(\"Cwd\") BETWEEN 1 AND 4000");
                // The five work-binding columns are all null or all set together, except
                // ResultReceiptJson, which stays optional once the others are set. For example, a
                // row with WorkIdentityJson but no ExecutionResultId is rejected. InvocationDigest
                // must be exactly 71 characters.
                table.HasCheckConstraint(
                    "CK_command_executions_work_binding",
                    "(\"WorkIdentityJson\" IS NULL AND \"InvocationDigest\" IS NULL AND \"ExecutionResultId\" IS NULL AND \"SourceTrust\" IS NULL AND \"ResultReceiptJson\" IS NULL) OR (\"WorkIdentityJson\" IS NOT NULL AND length(\"WorkIdentityJson\") BETWEEN 1 AND 16384 AND \"InvocationDigest\" IS NOT NULL AND length(\"InvocationDigest\") = 71 AND \"ExecutionResultId\" IS NOT NULL AND length(\"ExecutionResultId\") BETWEEN 1 AND 128 AND \"SourceTrust\" IS NOT NULL AND \"SourceTrust\" IN ('trusted', 'untrusted', 'unknown') AND (\"ResultReceiptJson\" IS NULL OR length(\"ResultReceiptJson\") BETWEEN 1 AND 4096))");
            });

            // The alternate key (AccountId, Id) is the principal key for the output chunk foreign
            // key further down.
            entity.HasKey(execution => execution.Id);
            entity.HasAlternateKey(execution => new { execution.AccountId, execution.Id });
            entity.Property(execution => execution.Id).HasMaxLength(200);
            entity.Property(execution => execution.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(execution => execution.MachineId).HasMaxLength(200).IsRequired();
            entity.Property(execution => execution.TargetId).HasMaxLength(200).IsRequired();
            // 24 characters leaves room for the longest allowed state, 'transport_lost' (14
            // characters).
            entity.Property(execution => execution.State).HasMaxLength(24).IsRequired();
            entity.Property(execution => execution.IdempotencyKey).HasMaxLength(200).IsRequired();
            entity.Property(execution => execution.PayloadHash).HasMaxLength(64).IsRequired();
            entity.Property(execution => execution.Command).HasMaxLength(16000).IsRequired();
            entity.Property(execution => execution.Cwd).HasMaxLength(4000).IsRequired();
            entity.Property(execution => execution.SessionId).HasMaxLength(200);
            entity.Property(execution => execution.PrincipalId).HasMaxLength(200);
            entity.Property(execution => execution.ClaimId).HasMaxLength(200);
            entity.Property(execution => execution.ErrorCode).HasMaxLength(100);
            // These string-named properties are shadow properties with no CLR member, so code
            // reads and writes them through Entry(entity).Property("WorkIdentityJson"). As
            // concurrency tokens, WorkIdentityJson and ResultReceiptJson are added to the WHERE
            // clause of EF updates and deletes. If another writer has changed them, SaveChanges
            // throws DbUpdateConcurrencyException.
            entity.Property<string?>("WorkIdentityJson")
                .HasMaxLength(16384)
                .IsConcurrencyToken();
            entity.Property<string?>("InvocationDigest")
                .HasMaxLength(71);
            entity.Property<string?>("ExecutionResultId")
                .HasMaxLength(128);
            entity.Property<string?>("SourceTrust")
                .HasMaxLength(16);
            entity.Property<string?>("ResultReceiptJson")
                .HasMaxLength(4096)
                .IsConcurrencyToken();
            // Times are stored as BIGINT numbers, which is what the numeric comparisons in
            // CK_command_executions_timestamps rely on.
            entity.Property(execution => execution.CreatedAt).HasColumnType("BIGINT");
            entity.Property(execution => execution.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(execution => execution.DispatchedAt).HasColumnType("BIGINT");
            entity.Property(execution => execution.StartedAt).HasColumnType("BIGINT");
            entity.Property(execution => execution.FinishedAt).HasColumnType("BIGINT");
            entity.Property(execution => execution.ClaimLeaseExpiresAt)
                .HasColumnType("BIGINT");

            // A second execution with the same AccountId and IdempotencyKey fails with a unique
            // violation instead of creating a new row.
            entity.HasIndex(execution => new
            {
                execution.AccountId,
                execution.IdempotencyKey,
            }).IsUnique();

            // The filter makes ExecutionResultId unique within an account only among non-null
            // values. Any number of rows can have no result id.
            entity.HasIndex("AccountId", "ExecutionResultId")
                .IsUnique()
                .HasFilter("\"ExecutionResultId\" IS NOT NULL");

            // Queries that filter on AccountId and State can use this index, with UpdatedAt as the
            // range or ordering column.
            entity.HasIndex(execution => new
            {
                execution.AccountId,
                execution.State,
                execution.UpdatedAt,
            });

            // Adds MachineId and the lease expiry, so lookups by account, machine and state can
            // range over ClaimLeaseExpiresAt.
            entity.HasIndex(execution => new
            {
                execution.AccountId,
                execution.MachineId,
                execution.State,
                execution.ClaimLeaseExpiresAt,
            });

            // WithMany() has no collection navigation on the account. Deleting an account deletes
            // its executions, and those deletes cascade to their outputs.
            entity.HasOne(execution => execution.Account)
                .WithMany()
                .HasForeignKey(execution => execution.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellCommandExecutionOutput>(entity =>
        {
            entity.ToTable("command_execution_outputs", table =>
            {
                table.HasCheckConstraint(
                    "CK_command_execution_outputs_identity",
                    "length(\"ExecutionId\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                table.HasCheckConstraint(
                    "CK_command_execution_outputs_stream",
                    "\"Stream\" IN ('stdout', 'stderr')");
                table.HasCheckConstraint(
                    "CK_command_execution_outputs_sequence",
                    "\"Sequence\" >= 0");
                // Empty text is allowed (length 0), up to the 8192 limit that HasMaxLength also
                // sets.
                table.HasCheckConstraint(
                    "CK_command_execution_outputs_text",
                    "length(\"Text\") BETWEEN 0 AND 8192");
            });

            // Sequence is unique per stream, so stdout and stderr number their chunks
            // independently. Sequence 0 on stdout and sequence 0 on stderr can both exist for the
            // same execution.
            entity.HasKey(chunk => new
            {
                chunk.AccountId,
                chunk.ExecutionId,
                chunk.Stream,
                chunk.Sequence,
            });
            entity.Property(chunk => chunk.ExecutionId).HasMaxLength(200);
            entity.Property(chunk => chunk.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(chunk => chunk.Stream).HasMaxLength(16).IsRequired();
            entity.Property(chunk => chunk.Text).HasMaxLength(8192).IsRequired();
            entity.Property(chunk => chunk.CreatedAt).HasColumnType("BIGINT");

            // Leaves out Stream, so chunks of both streams of one execution can be read in
            // Sequence order from a single index.
            entity.HasIndex(chunk => new
            {
                chunk.AccountId,
                chunk.ExecutionId,
                chunk.Sequence,
            });

            // The foreign key goes to (AccountId, Id) rather than to Id alone. A chunk whose
            // AccountId differs from its execution's AccountId has no matching principal and is
            // rejected.
            entity.HasOne(chunk => chunk.Execution)
                .WithMany(execution => execution.Outputs)
                .HasForeignKey(chunk => new
                {
                    chunk.AccountId,
                    chunk.ExecutionId,
                })
                .HasPrincipalKey(execution => new
                {
                    execution.AccountId,
                    execution.Id,
                })
                .OnDelete(DeleteBehavior.Cascade);
        });
    }

    /// <summary>
    /// Maps CellDomainEvent to domain_events and CellDomainEventWatermark to
    /// domain_event_watermarks.
    /// </summary>
    private static void ConfigureDomainEvents(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellDomainEvent>(entity =>
        {
            entity.ToTable("domain_events", table =>
            {
                // Ids must start with 'evt_', and the minimum length of 5 requires at least one
                // character after that prefix.
                table.HasCheckConstraint(
                    "CK_domain_events_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'evt_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                // Cursors and schema versions start at 1, and times may not be negative.
                table.HasCheckConstraint(
                    "CK_domain_events_cursor",
                    "\"Cursor\" >= 1 AND \"SchemaVersion\" >= 1 AND \"OccurredAt\" >= 0 AND \"CreatedAt\" >= 0");
                // The minimum DataJson length of 2 admits the smallest JSON object '{}' but not an
                // empty string.
                table.HasCheckConstraint(
                    "CK_domain_events_payload",
                    "length(\"Type\") BETWEEN 1 AND 160 AND length(\"SubjectKind\") BETWEEN 1 AND 80 AND length(\"SubjectId\") BETWEEN 1 AND 200 AND length(\"Producer\") BETWEEN 1 AND 200 AND length(\"DataJson\") BETWEEN 2 AND 16000");
            });

            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Type).HasMaxLength(160).IsRequired();
            entity.Property(row => row.SubjectKind).HasMaxLength(80).IsRequired();
            entity.Property(row => row.SubjectId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Producer).HasMaxLength(200).IsRequired();
            entity.Property(row => row.CorrelationId).HasMaxLength(200);
            entity.Property(row => row.CausationId).HasMaxLength(200);
            entity.Property(row => row.IdempotencyKey).HasMaxLength(200);

            // This unique index applies only to 'suite.notification' events that carry an
            // IdempotencyKey. Events of other types, or with a null key, may repeat the same
            // (AccountId, Producer, IdempotencyKey).
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.Producer,
                row.IdempotencyKey,
            })
                .IsUnique()
                .HasFilter(
                    "\"IdempotencyKey\" IS NOT NULL AND \"Type\" = 'suite.notification'")
                .HasDatabaseName("UX_domain_events_suite_notification_idempotency");
            entity.Property(row => row.DataJson).HasMaxLength(16000).IsRequired();
            entity.Property(row => row.ProvenanceJson).HasMaxLength(4000);
            entity.Property(row => row.Cursor).HasColumnType("BIGINT");
            entity.Property(row => row.OccurredAt).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");

            // Cursor is unique within each account, so every account has its own sequence and two
            // events cannot share a position.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.Cursor,
            }).IsUnique();
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.OccurredAt,
            });

            entity.HasOne(row => row.Account)
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellDomainEventWatermark>(entity =>
        {
            entity.ToTable("domain_event_watermarks", table =>
            {
                // Both cursors start at 1 and OldestCursor may not pass NextCursor. For example, 1
                // and 1 is valid, but OldestCursor 5 with NextCursor 3 is rejected.
                table.HasCheckConstraint(
                    "CK_domain_event_watermarks_cursors",
                    "\"NextCursor\" >= 1 AND \"OldestCursor\" >= 1 AND \"OldestCursor\" <= \"NextCursor\"");
            });

            // Keyed by AccountId alone, so there is at most one watermark row per account.
            entity.HasKey(row => row.AccountId);
            entity.Property(row => row.AccountId).HasMaxLength(200);
            entity.Property(row => row.NextCursor).HasColumnType("BIGINT");
            entity.Property(row => row.OldestCursor).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");

            entity.HasOne(row => row.Account)
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
        });
    }
}
