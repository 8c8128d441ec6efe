/*
 * Maps workflow log records, per-run log window counters and checkpoint rows onto tables through
 * Entity Framework Core's fluent API, and exposes checkpoints and retry schedules as sets. Each
 * configuration method is static and only adds entities to the ModelBuilder it receives, so both
 * must be called while the model is built. Most rows are scoped by AccountId plus RunId, and log
 * records and checkpoints point at their run through composite foreign keys that cascade on
 * delete. Check constraints repeat the ID prefixes and lengths in the database, so rows written
 * outside this code are held to the same rules.
 */
using Microsoft.EntityFrameworkCore;
using Dramenex.Cell.Db.Entities;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// Configures two tables: individual log records, and log windows keyed by run and window
    /// start.
    /// </summary>
    private static void ConfigureWorkflowVNextLogs(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellWorkflowVNextLogRecord>(entity =>
        {
            entity.ToTable(
                "workflow_vnext_log_records",
                table =>
                {
                    // A length of at least 6 with a 5-character prefix means an ID needs at least
                    // one character after 'wlog_' or 'wrun_'. For example, 'wlog_a' passes and
                    // 'wlog_' alone fails.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_log_records_identity",
                        "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wlog_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_'");
                    // A published-version row must carry both VersionId and InstanceId, with
                    // ExecutionSourceId equal to VersionId. A draft-snapshot row must leave both
                    // null and use a 'wdsnap_' source ID of 8 to 64 characters, which is tighter
                    // than the 200 allowed by the column.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_log_records_execution_source",
                        "(\"ExecutionSourceKind\" = 'published-version' AND \"VersionId\" IS NOT NULL AND \"InstanceId\" IS NOT NULL AND \"ExecutionSourceId\" = \"VersionId\" AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_' AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_') OR (\"ExecutionSourceKind\" = 'draft-snapshot' AND \"VersionId\" IS NULL AND \"InstanceId\" IS NULL AND length(\"ExecutionSourceId\") BETWEEN 8 AND 64 AND substr(\"ExecutionSourceId\", 1, 7) = 'wdsnap_')");
                    // The allowed value lists must fit the column lengths set below. For example,
                    // 'information' has 11 characters and fits Level's 20. Setting ExpiresAt equal
                    // to CreatedAt passes, so a record may expire the moment it is created.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_log_records_level",
                        "\"Level\" IN ('trace', 'debug', 'information', 'warning', 'error') AND \"Source\" IN ('lifecycle', 'log-node') AND \"EventKind\" IN ('run-queued', 'run-started', 'run-completed', 'run-cancelled', 'node-queued', 'node-started', 'node-progress', 'node-completed', 'node-failed', 'node-cancelled', 'retry-scheduled', 'wait-scheduled', 'wait-due', 'human-pending', 'human-resolved', 'trigger-received', 'service-health', 'log-node') AND \"Sequence\" >= 1 AND length(\"Message\") BETWEEN 1 AND 2000 AND \"CreatedAt\" >= 0 AND \"ExpiresAt\" >= \"CreatedAt\"");
                });

            entity.HasKey(row => row.Id);
            // Id is already the primary key, so this pair is unique too. It gives other rows an
            // (AccountId, Id) target for composite references.
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).IsRequired().HasMaxLength(200);
            entity.Property(row => row.ProjectId).IsRequired().HasMaxLength(200);
            entity.Property(row => row.WorkspaceId).IsRequired().HasMaxLength(200);
            entity.Property(row => row.ApplicationId).IsRequired().HasMaxLength(200);
            entity.Property(row => row.DefinitionId).IsRequired().HasMaxLength(200);
            entity.Property(row => row.VersionId).HasMaxLength(200);
            entity.Property(row => row.InstanceId).HasMaxLength(200);
            entity.Property(row => row.ExecutionSourceKind).IsRequired().HasMaxLength(32);
            entity.Property(row => row.ExecutionSourceId).IsRequired().HasMaxLength(200);
            entity.Property(row => row.RunId).IsRequired().HasMaxLength(200);
            entity.Property(row => row.NodeId).HasMaxLength(80);
            entity.Property(row => row.AttemptId).HasMaxLength(200);
            entity.Property(row => row.CorrelationId).HasMaxLength(200);
            entity.Property(row => row.CausationId).HasMaxLength(200);
            entity.Property(row => row.Level).IsRequired().HasMaxLength(20);
            entity.Property(row => row.Source).IsRequired().HasMaxLength(20);
            entity.Property(row => row.EventKind).IsRequired().HasMaxLength(40);
            entity.Property(row => row.Message).IsRequired().HasMaxLength(2000);
            entity.Property(row => row.FieldsJson).HasMaxLength(4000);
            entity.Property(row => row.Redaction).IsRequired().HasMaxLength(20);
            // Timestamps are stored as 64-bit integers, and the check constraint above rejects a
            // negative CreatedAt.
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.ExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.DueAt).HasColumnType("BIGINT");

            // Within one account and run, each Sequence value may appear only once, so a duplicate
            // insert fails in the database.
            entity.HasIndex(row => new { row.AccountId, row.RunId, row.Sequence })
                .IsUnique()
                .HasDatabaseName("IX_workflow_vnext_log_records_AccountId_RunId_Sequence");
            // The trailing Id gives records with the same CreatedAt a stable order.
            entity.HasIndex(row => new { row.AccountId, row.InstanceId, row.CreatedAt, row.Id })
                .HasDatabaseName("IX_workflow_vnext_log_records_AccountId_InstanceId_CreatedAt");
            // Lets expiry lookups within an account run as a range scan on ExpiresAt.
            entity.HasIndex(row => new { row.AccountId, row.ExpiresAt })
                .HasDatabaseName("IX_workflow_vnext_log_records_AccountId_ExpiresAt");
            entity.HasIndex(row => new { row.AccountId, row.Level, row.CreatedAt })
                .HasDatabaseName("IX_workflow_vnext_log_records_AccountId_Level_CreatedAt");

            entity
                .HasOne<CellWorkflowVNextRun>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.RunId })
                .HasPrincipalKey(run => new { run.AccountId, run.Id })
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_workflow_vnext_log_records_run");
            // This second key makes the referenced run expose (AccountId, Id, ExecutionSourceKind,
            // ExecutionSourceId) as a principal key. A log row is then rejected unless its source
            // kind and ID match its run's. Both relationships cascade, so deleting the run removes
            // its logs.
            entity
                .HasOne<CellWorkflowVNextRun>()
                .WithMany()
                .HasForeignKey(row => new
                {
                    row.AccountId,
                    row.RunId,
                    row.ExecutionSourceKind,
                    row.ExecutionSourceId
                })
                .HasPrincipalKey(run => new
                {
                    run.AccountId,
                    run.Id,
                    run.ExecutionSourceKind,
                    run.ExecutionSourceId
                })
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_workflow_vnext_log_records_run_source");
        });

        // A window row is identified by AccountId, RunId and WindowStart, so each run has at most
        // one row per window start. No relationship to the run is configured here.
        modelBuilder.Entity<CellWorkflowVNextLogWindow>(entity =>
        {
            entity.ToTable(
                "workflow_vnext_log_windows",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_log_windows_identity",
                    "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND \"WindowStart\" >= 0 AND \"Count\" >= 0"));
            entity.HasKey(row => new { row.AccountId, row.RunId, row.WindowStart });
            entity.Property(row => row.AccountId).HasMaxLength(200);
            entity.Property(row => row.RunId).HasMaxLength(200);
            entity.Property(row => row.WindowStart).HasColumnType("BIGINT");
        });
    }

    /// <summary>
    /// Expression-bodied, so each access calls Set&lt;T&gt;() again instead of reading a stored
    /// field.
    /// </summary>
    public DbSet<CellWorkflowVNextMafCheckpoint> WorkflowVNextMafCheckpoints =>
        Set<CellWorkflowVNextMafCheckpoint>();

    /// <summary>
    /// Configures checkpoint storage, with each checkpoint tied to its run by a cascading foreign
    /// key.
    /// </summary>
    private static void ConfigureWorkflowVNextMafCheckpoints(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellWorkflowVNextMafCheckpoint>(entity =>
        {
            // Unlike the log tables, RunId here needs only one character and no 'wrun_' prefix.
            // CheckpointJson must be between 2 and 1048576 characters, and 2 is the length of an
            // empty JSON object.
            entity.ToTable(
                "workflow_vnext_maf_checkpoints",
                table => table.HasCheckConstraint(
                    "CK_workflow_vnext_maf_checkpoints_identity",
                    "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"CheckpointId\") BETWEEN 1 AND 200 AND (\"ParentCheckpointId\" IS NULL OR length(\"ParentCheckpointId\") BETWEEN 1 AND 200) AND length(\"CheckpointJson\") BETWEEN 2 AND 1048576 AND \"CreatedAt\" >= 0"));
            // The key includes SessionId, so the same CheckpointId can appear in different
            // sessions of one run.
            entity.HasKey(row => new { row.AccountId, row.RunId, row.SessionId, row.CheckpointId });
            entity.Property(row => row.AccountId).IsRequired().HasMaxLength(200);
            entity.Property(row => row.RunId).IsRequired().HasMaxLength(200);
            entity.Property(row => row.SessionId).IsRequired().HasMaxLength(200);
            entity.Property(row => row.CheckpointId).IsRequired().HasMaxLength(200);
            // A null ParentCheckpointId is allowed, and the check constraint requires a non-empty
            // value whenever one is present.
            entity.Property(row => row.ParentCheckpointId).HasMaxLength(200);
            entity.Property(row => row.CheckpointJson).HasColumnType("TEXT").IsRequired();
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            // Orders checkpoints by creation time within each account, run and session.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.RunId,
                row.SessionId,
                row.CreatedAt
            }).HasDatabaseName("IX_workflow_vnext_maf_checkpoints_RunOrder");
            // Deleting the referenced run also deletes all of its checkpoints.
            entity.HasOne<CellWorkflowVNextRun>().WithMany().HasForeignKey(row => new
            {
                row.AccountId,
                row.RunId
            }).HasPrincipalKey(run => new
            {
                run.AccountId,
                run.Id
            }).OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_workflow_vnext_maf_checkpoints_run");
        });
    }

    /// <summary>
    /// Like the checkpoint set above, each access calls Set&lt;T&gt;() again.
    /// </summary>
    public DbSet<CellWorkflowVNextRetrySchedule> WorkflowVNextRetrySchedules =>
        Set<CellWorkflowVNextRetrySchedule>();
}
