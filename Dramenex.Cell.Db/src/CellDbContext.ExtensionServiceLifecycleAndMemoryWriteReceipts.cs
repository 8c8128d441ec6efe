/*
 * Builds the Entity Framework Core model for extension service checkpoints, an extension service
 * event outbox, memory write receipts and optional worker report columns on execution
 * environments. It also exposes sets for the native dependency entities. Each Configure method
 * takes the shared ModelBuilder and declares keys, column types, lengths, indexes and SQL check
 * constraints, so the database itself rejects malformed rows. The two static helpers return
 * check-constraint SQL text for lowercase hexadecimal values, written with length, substr and
 * replace.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// The argument is pasted into the SQL text as is, so callers must pass a column name already
    /// quoted. substr from position 8 skips the seven-character "sha256:" prefix. The loop then
    /// nests sixteen replace calls that strip each lowercase hex digit, and a non-empty remainder
    /// means some other character was present. For a 71-character value, 7 prefix characters plus
    /// 64 digits, one uppercase "F" would survive the replacements and fail the length-zero test.
    /// </summary>
    private static string LowercaseSha256DigestConstraint(string quotedColumn)
    {
        string remainder = $"substr({quotedColumn}, 8)";
        foreach (char allowed in "0123456789abcdef")
        {
            remainder = $"replace({remainder}, '{allowed}', '')";
        }

        return $"{quotedColumn} IS NOT NULL AND length({quotedColumn}) = 71 AND substr({quotedColumn}, 1, 7) = 'sha256:' AND length({remainder}) = 0";
    }

    /// <summary>
    /// Uses the same strip-and-measure approach as the digest helper, but with no prefix. The whole
    /// value must be exactly 64 characters, and nothing may remain after the sixteen hex digits are
    /// removed.
    /// </summary>
    private static string LowercaseHex64Constraint(string quotedColumn)
    {
        string remainder = quotedColumn;
        foreach (char allowed in "0123456789abcdef")
        {
            remainder = $"replace({remainder}, '{allowed}', '')";
        }

        return $"{quotedColumn} IS NOT NULL AND length({quotedColumn}) = 64 AND length({remainder}) = 0";
    }

    private static void ConfigureExecutionWorkerReport(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellExecutionEnvironment>(entity =>
        {
            // The report column holds at most 16 * 1024 = 16,384 characters and may be null. The
            // received-at time is also nullable, so an environment with no report yet stores nulls
            // in both columns.
            entity.Property(row => row.WorkerReportJson)
                .HasMaxLength(16 * 1024)
                .IsRequired(false);
            entity.Property(row => row.WorkerReportReceivedAt)
                .HasColumnType("BIGINT")
                .IsRequired(false);
        });
    }

    private static void ConfigureExtensionServiceLifecycle(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellExtensionServiceCheckpoint>(entity =>
        {
            entity.ToTable("extension_service_checkpoints", table =>
            {
                // PackageDigest must be 71 characters starting with "sha256:", which is stricter
                // than its 200-character property limit. IntervalMs is limited to 1,000 through
                // 86,400,000, which is one second to one day when read as milliseconds. UpdatedAt
                // may not precede CreatedAt, so updates must move the timestamp forward or leave
                // it unchanged.
                table.HasCheckConstraint(
                    "CK_extension_service_checkpoints_identity",
                    "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:' AND length(\"ContributionId\") BETWEEN 1 AND 200 AND \"IntervalMs\" BETWEEN 1000 AND 86400000 AND \"Generation\" >= 0 AND \"ConsecutiveFailures\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Comparing the two IS NULL results forces LeaseId and LeaseExpiresAt to be set
                // together or cleared together. A lease id without an expiry is rejected. The
                // checkpoint JSON may be null or up to 1,048,576 characters.
                table.HasCheckConstraint(
                    "CK_extension_service_checkpoints_state",
                    "\"Status\" IN ('pending', 'running', 'healthy', 'degraded', 'failed', 'stopped', 'revoked') AND (\"LeaseId\" IS NULL) = (\"LeaseExpiresAt\" IS NULL) AND (\"CheckpointJson\" IS NULL OR length(\"CheckpointJson\") <= 1048576)");
            });
            // One checkpoint row exists per account, package, digest and contribution. Saving a
            // second row for the same four values conflicts on the key rather than creating a
            // duplicate.
            entity.HasKey(row => new
            {
                row.AccountId,
                row.PackageId,
                row.PackageDigest,
                row.ContributionId,
            });
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PackageId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PackageDigest).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ContributionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Status).HasMaxLength(16).IsRequired();
            entity.Property(row => row.LeaseId).HasMaxLength(80);
            entity.Property(row => row.CheckpointJson).HasColumnType("TEXT");
            entity.Property(row => row.IntervalMs).HasColumnType("INTEGER");
            entity.Property(row => row.Generation).HasColumnType("BIGINT");
            entity.Property(row => row.ConsecutiveFailures).HasColumnType("INTEGER");
            entity.Property(row => row.LeaseExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.NextRunAt).HasColumnType("BIGINT");
            entity.Property(row => row.InitializedAt).HasColumnType("BIGINT");
            entity.Property(row => row.LastStartedAt).HasColumnType("BIGINT");
            entity.Property(row => row.LastSucceededAt).HasColumnType("BIGINT");
            entity.Property(row => row.LastErrorCode).HasMaxLength(120);
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            // Account comes first in this index, followed by the next run time, so per-account
            // lookups of due work can be served in run-time order, with Status also present in the
            // index.
            entity.HasIndex(row => new { row.AccountId, row.NextRunAt, row.Status })
                .HasDatabaseName("IX_extension_service_checkpoints_due");
            // Deleting an account cascades to its checkpoint rows.
            entity.HasOne(row => row.Account)
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .HasConstraintName("FK_extension_service_checkpoints_account")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellExtensionServiceOutbox>(entity =>
        {
            entity.ToTable("extension_service_outbox", table =>
            {
                // Ids must begin with "esob_" and be at least six characters long, so at least one
                // character follows the prefix. RequiresServiceActivation is stored as an integer
                // and limited to 0 or 1.
                table.HasCheckConstraint(
                    "CK_extension_service_outbox_identity",
                    "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'esob_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:' AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"Producer\") BETWEEN 1 AND 300 AND length(\"EventType\") BETWEEN 1 AND 200 AND \"SchemaVersion\" >= 1 AND length(\"SubjectKind\") BETWEEN 1 AND 80 AND length(\"SubjectId\") BETWEEN 1 AND 200 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200 AND length(\"DataJson\") <= 16000 AND \"Attempts\" >= 0 AND \"RequiresServiceActivation\" IN (0, 1) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // The domain event columns track the status. A published row must carry both
                // DomainEventId and DomainEventCursor. A pending or revoked row must have both
                // null. Moving a row to published without setting both values fails the
                // constraint.
                table.HasCheckConstraint(
                    "CK_extension_service_outbox_state",
                    "\"Status\" IN ('pending', 'published', 'revoked') AND ((\"Status\" = 'pending' AND \"DomainEventId\" IS NULL AND \"DomainEventCursor\" IS NULL) OR (\"Status\" = 'published' AND \"DomainEventId\" IS NOT NULL AND \"DomainEventCursor\" IS NOT NULL) OR (\"Status\" = 'revoked' AND \"DomainEventId\" IS NULL AND \"DomainEventCursor\" IS NULL))");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200).IsRequired();
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PackageId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PackageDigest).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ContributionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.RequiresServiceActivation).HasColumnType("INTEGER");
            entity.Property(row => row.Producer).HasMaxLength(300).IsRequired();
            entity.Property(row => row.EventType).HasMaxLength(200).IsRequired();
            entity.Property(row => row.SubjectKind).HasMaxLength(80).IsRequired();
            entity.Property(row => row.SubjectId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.DataJson).HasColumnType("TEXT").IsRequired();
            entity.Property(row => row.IdempotencyKey).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Status).HasMaxLength(12).IsRequired();
            entity.Property(row => row.DomainEventId).HasMaxLength(200);
            entity.Property(row => row.DomainEventCursor).HasColumnType("BIGINT");
            entity.Property(row => row.RetryAt).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            // This unique index spans the contribution identity, the event type and the
            // idempotency key. Inserting the same event twice for one contribution fails on the
            // index instead of queuing a second outbox row.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.PackageId,
                row.PackageDigest,
                row.ContributionId,
                row.EventType,
                row.IdempotencyKey,
            })
            .IsUnique()
            .HasDatabaseName("IX_extension_service_outbox_idempotency");
            // Status leads the index, followed by RetryAt and CreatedAt, so rows of one status can
            // be read in retry-time and then creation order.
            entity.HasIndex(row => new { row.Status, row.RetryAt, row.CreatedAt })
                .HasDatabaseName("IX_extension_service_outbox_pending");
            // Outbox rows are deleted together with their account.
            entity.HasOne(row => row.Account)
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .HasConstraintName("FK_extension_service_outbox_account")
                .OnDelete(DeleteBehavior.Cascade);
        });
    }

    private static void ConfigureMemoryWriteReceipts(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellMemoryWriteReceipt>(entity =>
        {
            entity.ToTable("memory_write_receipts", table =>
            {
                // WorkspaceId is optional, but when present it must be between 1 and 200
                // characters, so an empty string is rejected. AccountId must be at least five
                // characters, the same lower bound the extension service tables use.
                table.HasCheckConstraint(
                    "CK_memory_write_receipts_identity",
                    "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"OperationId\") BETWEEN 1 AND 200 AND (\"WorkspaceId\" IS NULL OR length(\"WorkspaceId\") BETWEEN 1 AND 200) AND length(\"Provider\") BETWEEN 1 AND 40 AND length(\"EntityType\") BETWEEN 1 AND 80");
                // Only these four status strings are accepted. The longest, "outcome_unknown", is
                // 15 characters and fits the 20-character property limit.
                table.HasCheckConstraint(
                    "CK_memory_write_receipts_status",
                    "\"Status\" IN ('pending', 'indexed', 'failed', 'outcome_unknown')");
                // Each optional text column, when present, must be non-empty and within its limit.
                // ResolvedAt, when set, may not precede CreatedAt. AttemptCount may not go
                // negative.
                table.HasCheckConstraint(
                    "CK_memory_write_receipts_payload",
                    "(\"ProviderEventId\" IS NULL OR length(\"ProviderEventId\") BETWEEN 1 AND 500) AND (\"ProviderMemoryId\" IS NULL OR length(\"ProviderMemoryId\") BETWEEN 1 AND 500) AND \"AttemptCount\" >= 0 AND (\"ClaimOwner\" IS NULL OR length(\"ClaimOwner\") BETWEEN 1 AND 300) AND (\"LastError\" IS NULL OR length(\"LastError\") BETWEEN 1 AND 2000) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"ResolvedAt\" IS NULL OR \"ResolvedAt\" >= \"CreatedAt\")");
            });
            // An operation id is unique only within its account, because the key pairs it with
            // AccountId.
            entity.HasKey(row => new { row.AccountId, row.OperationId });
            entity.Property(row => row.AccountId).HasMaxLength(200);
            entity.Property(row => row.OperationId).HasMaxLength(200);
            entity.Property(row => row.WorkspaceId).HasMaxLength(200);
            entity.Property(row => row.Provider).HasMaxLength(40).IsRequired();
            entity.Property(row => row.EntityType).HasMaxLength(80).IsRequired();
            entity.Property(row => row.Status).HasMaxLength(20).IsRequired();
            entity.Property(row => row.ProviderEventId).HasMaxLength(500);
            entity.Property(row => row.ProviderMemoryId).HasMaxLength(500);
            entity.Property(row => row.AttemptCount).HasColumnType("INTEGER");
            entity.Property(row => row.ClaimOwner).HasMaxLength(300);
            entity.Property(row => row.ClaimLeaseExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.NextPollAt).HasColumnType("BIGINT");
            entity.Property(row => row.LastError).HasMaxLength(2000);
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.ResolvedAt).HasColumnType("BIGINT");
            // Status comes first, then NextPollAt, so rows of a given status can be read in
            // next-poll order.
            entity.HasIndex(row => new { row.Status, row.NextPollAt })
                .HasDatabaseName("IX_memory_write_receipts_status_next_poll");
            entity.HasIndex(row => new { row.AccountId, row.WorkspaceId })
                .HasDatabaseName("IX_memory_write_receipts_account_workspace");
        });
    }


    /// <summary>
    /// Each of these properties calls Set&lt;T&gt;() on every access and adds no configuration of
    /// its own. The entities' mappings are not declared in this file.
    /// </summary>
    public DbSet<CellNativeDependencyGraphGeneration> NativeDependencyGraphGenerations =>
        Set<CellNativeDependencyGraphGeneration>();
    public DbSet<CellNativeDependencyGraphNode> NativeDependencyGraphNodes =>
        Set<CellNativeDependencyGraphNode>();
    public DbSet<CellNativeDependencyActivePointer> NativeDependencyActivePointers =>
        Set<CellNativeDependencyActivePointer>();
    public DbSet<CellNativeDependencyGenerationBinding> NativeDependencyGenerationBindings =>
        Set<CellNativeDependencyGenerationBinding>();
    public DbSet<CellNativeDependencyConsent> NativeDependencyConsents =>
        Set<CellNativeDependencyConsent>();
    public DbSet<CellNativeDependencyServiceBinding> NativeDependencyServiceBindings =>
        Set<CellNativeDependencyServiceBinding>();
}
