/*
 * Maps two workflow tables onto the partial CellDbContext through Entity Framework Core: retry
 * schedules, each tied to a run, and recurring schedules, each tied to an instance and a published
 * version. Each configure method sets column sizes, column types, SQL check constraints, indexes
 * and a composite foreign key keyed on AccountId plus the parent Id. A child row therefore cannot
 * reference a parent in another account. The DbSet properties expose schedules and service
 * activation and event rows for queries.
 */
using System.Runtime.CompilerServices;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    private static void ConfigureWorkflowVNextRetry(ModelBuilder modelBuilder)
    {
        // Retry rows carry their own attempt counter and idempotency key, so one node failure maps
        // to one row per attempt number.
        modelBuilder.Entity<CellWorkflowVNextRetrySchedule>(entity =>
        {
            // The prefix checks require a minimum length one character past the prefix. For
            // example, 'wretry_' is 7 characters and Id needs at least 8, and 'wrun_' is 5
            // characters and RunId needs at least 6. A bare prefix therefore fails the insert.
            entity.ToTable("workflow_vnext_retry_schedules", table => table
                .HasCheckConstraint(
                    "CK_workflow_vnext_retry_schedules_identity",
                    "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'wretry_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND length(\"NodeId\") BETWEEN 1 AND 80 AND length(\"TargetNodeId\") BETWEEN 1 AND 80 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200")
                .HasCheckConstraint(
                    "CK_workflow_vnext_retry_schedules_status",
                    "\"Status\" IN ('scheduled', 'claimed', 'released', 'completed', 'cancelled', 'exhausted') AND \"EffectStatus\" IN ('none', 'claimed', 'completed', 'skipped') AND \"AttemptNumber\" >= 1 AND \"MaxAttempts\" >= 1 AND \"MaxAttempts\" <= 20 AND \"DueAt\" >= 0 AND \"FirstAttemptAt\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND \"Released\" IN (0, 1)"));
            entity.HasKey(row => row.Id);
            // The (AccountId, Id) alternate key gives other tables a composite target that
            // includes the account.
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.RunId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.InstanceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.VersionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.NodeId).HasMaxLength(80).IsRequired();
            entity.Property(row => row.TargetNodeId).HasMaxLength(80).IsRequired();
            entity.Property(row => row.FailedNodeId).HasMaxLength(80);
            entity.Property(row => row.FailedAttemptId).HasMaxLength(200);
            entity.Property(row => row.AttemptId).HasMaxLength(200);
            entity.Property(row => row.Status).HasMaxLength(20).IsRequired();
            // Released is stored as an integer, which matches the check constraint that only
            // allows 0 or 1.
            entity.Property(row => row.Released)
                .HasConversion<int>()
                .HasColumnType("INTEGER");
            entity.Property(row => row.IdempotencyKey).HasMaxLength(200).IsRequired();
            entity.Property(row => row.EffectStatus).HasMaxLength(20).IsRequired();
            entity.Property(row => row.ErrorJson).HasMaxLength(4000);
            entity.Property(row => row.PolicyJson).HasMaxLength(4000);
            entity.Property(row => row.Reason).HasMaxLength(80);
            entity.Property(row => row.FirstAttemptAt).HasColumnType("BIGINT");
            entity.Property(row => row.DueAt).HasColumnType("BIGINT");
            entity.Property(row => row.DeadlineAt).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.ClaimedAt).HasColumnType("BIGINT");
            entity.Property(row => row.CompletedAt).HasColumnType("BIGINT");
            // The uniqueness rule allows at most one retry row per run, node and attempt number
            // within an account, so inserting the same attempt twice fails.
            entity.HasIndex(row => new
                {
                    row.AccountId,
                    row.RunId,
                    row.NodeId,
                    row.AttemptNumber
                })
                .IsUnique()
                .HasDatabaseName("IX_workflow_vnext_retry_schedules_AccountId_RunId_NodeId_AttemptNumber");
            // Idempotency keys are unique per account, not globally. The same key under two
            // accounts is allowed.
            entity.HasIndex(row => new
                {
                    row.AccountId,
                    row.IdempotencyKey
                })
                .IsUnique()
                .HasDatabaseName("IX_workflow_vnext_retry_schedules_AccountId_IdempotencyKey");
            // The column order lets a query that filters on account and status read rows in DueAt
            // order from the index.
            entity.HasIndex(row => new
                {
                    row.AccountId,
                    row.Status,
                    row.DueAt
                })
                .HasDatabaseName("IX_workflow_vnext_retry_schedules_AccountId_Status_DueAt");
            // The run is matched on both AccountId and RunId against the run's (AccountId, Id)
            // key. Deleting a run cascades to its retry schedules.
            entity.HasOne<CellWorkflowVNextRun>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.RunId })
                .HasPrincipalKey(run => new { run.AccountId, run.Id })
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_workflow_vnext_retry_schedules_run");
        });
    }

    /// <summary>
    /// The set is created through Set&lt;T&gt;() on each access rather than stored in a field.
    /// </summary>
    public DbSet<CellWorkflowVNextSchedule> WorkflowVNextSchedules => Set<CellWorkflowVNextSchedule>();

    private static void ConfigureWorkflowVNextSchedules(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellWorkflowVNextSchedule>(entity =>
        {
            // The 'wsked_' prefix is 6 characters and Id needs at least 8, so two characters must
            // follow it. 'winst_' is also 6 characters, but InstanceId needs only 6, so a bare
            // prefix passes. 'wver_' is 5 characters and VersionId needs 6.
            entity.ToTable(
                "workflow_vnext_schedules",
                table => table
                    .HasCheckConstraint(
                        "CK_workflow_vnext_schedules_identity",
                        "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wsked_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 6 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_' AND length(\"ScheduleId\") BETWEEN 1 AND 200 AND length(\"DefinitionHash\") BETWEEN 1 AND 80")
                    .HasCheckConstraint(
                        "CK_workflow_vnext_schedules_state",
                        "\"Status\" IN ('enabled', 'paused', 'disabled') AND \"FenceGeneration\" >= 0 AND (\"NextFireAt\" IS NULL OR \"NextFireAt\" >= 0) AND (\"LastFireAt\" IS NULL OR \"LastFireAt\" >= 0) AND (\"LeaseExpiresAt\" IS NULL OR \"LeaseExpiresAt\" >= 0) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\""));

            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });

            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.InstanceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.VersionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ScheduleId).HasMaxLength(200).IsRequired();
            // The schedule definition is stored as JSON of up to 16000 characters and is required.
            entity.Property(row => row.ScheduleJson).HasMaxLength(16000).IsRequired();
            entity.Property(row => row.DefinitionHash).HasMaxLength(80).IsRequired();
            entity.Property(row => row.Status).HasMaxLength(20).IsRequired();
            entity.Property(row => row.NextFireAt).HasColumnType("BIGINT");
            entity.Property(row => row.LastFireAt).HasColumnType("BIGINT");
            // LeaseOwner and LeaseExpiresAt are nullable, so an unleased schedule holds neither.
            entity.Property(row => row.LeaseOwner).HasMaxLength(200);
            entity.Property(row => row.LeaseExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");

            // Each ScheduleId is unique within one instance of one account.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.InstanceId,
                row.ScheduleId
            }).IsUnique().HasDatabaseName("IX_workflow_vnext_schedules_AccountId_InstanceId_ScheduleId");
            // Serves lookups by account and status ordered on NextFireAt. Because the column is
            // nullable, rows with no next fire time sit together in the index.
            entity.HasIndex(row => new { row.AccountId, row.Status, row.NextFireAt })
                .HasDatabaseName("IX_workflow_vnext_schedules_AccountId_Status_NextFireAt");
            entity.HasIndex(row => new { row.AccountId, row.VersionId })
                .HasDatabaseName("IX_workflow_vnext_schedules_AccountId_VersionId");

            // Unlike the other relationships, this one is bound to a navigation property, so code
            // can load the instance with the schedule. Deleting the instance deletes its
            // schedules.
            entity.HasOne(row => row.Instance)
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.InstanceId })
                .HasPrincipalKey(instance => new { instance.AccountId, instance.Id })
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_workflow_vnext_schedules_instance");
            // Restrict blocks deleting a published version while any schedule still references it.
            // The schedules must be removed or repointed first.
            entity.HasOne<CellWorkflowVNextPublishedVersion>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.VersionId })
                .HasPrincipalKey(version => new { version.AccountId, version.Id })
                .OnDelete(DeleteBehavior.Restrict)
                .HasConstraintName("FK_workflow_vnext_schedules_version");
        });
    }

    /// <summary>
    /// Exposes service activation rows; this part of the class does not configure that entity.
    /// </summary>
    public DbSet<CellWorkflowVNextServiceActivation> WorkflowVNextServiceActivations =>
        Set<CellWorkflowVNextServiceActivation>();

    public DbSet<CellWorkflowVNextServiceEvent> WorkflowVNextServiceEvents =>
        Set<CellWorkflowVNextServiceEvent>();
}
