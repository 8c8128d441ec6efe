/*
 * Maps two per-instance lifecycle tables into the EF Core model: one records each lifecycle
 * command applied to a workflow instance as a desired/observed state transition, and one tracks a
 * hold on each piece of pending work under that instance. Both tables carry SQL check constraints
 * for identifier prefixes, lengths and allowed state words, and both link to their instance
 * through a composite foreign key that cascades on delete. The static configuration method only
 * takes effect when it is handed the context's ModelBuilder. The file also exposes two log-related
 * sets on the context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts;
using Dramenex.ServiceCatalog;

namespace Dramenex.Cell.Db
{
    public sealed partial class CellDbContext : DbContext
    {
        private static void ConfigureWorkflowVNextLifecycle(ModelBuilder modelBuilder)
        {
            // Transition rows record a command together with the desired and observed states
            // before and after it.
            modelBuilder.Entity<CellWorkflowVNextLifecycleTransition>(entity =>
            {
                entity.ToTable("workflow_vnext_lifecycle_transitions", table =>
                {
                    // Identifier rules: Id must start with the five-character 'wlct_' and be at
                    // least 6 long, so 'wlct_a' passes and a bare 'wlct_' fails. InstanceId must
                    // start with the six-character 'winst_', so its minimum of 7 likewise requires
                    // one character after the prefix.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_lifecycle_transitions_identity",
                        "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wlct_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_'");
                    // Desired states are limited to a fixed vocabulary, but the observed columns
                    // have no such constraint and are bounded only by their 32-character length.
                    // Idempotent is stored as 0 or 1 because of the int conversion below.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_lifecycle_transitions_command",
                        "\"Command\" IN ('start-instance', 'stop-instance', 'pause-instance', 'resume-instance', 'run-now', 'cancel-run', 'restart-service', 'reconcile') AND \"FromDesired\" IN ('configured', 'invalid', 'starting', 'running', 'paused', 'stopping', 'stopped', 'degraded', 'failed', 'awaiting-recovery') AND \"ToDesired\" IN ('configured', 'invalid', 'starting', 'running', 'paused', 'stopping', 'stopped', 'degraded', 'failed', 'awaiting-recovery') AND \"CreatedAt\" >= 0 AND \"Idempotent\" IN (0, 1)");
                });
                entity.HasKey(row => row.Id);
                // Id alone is already unique, so the (AccountId, Id) pair is unique too. Declaring
                // it as a key lets other tables reference a transition together with its account.
                entity.HasAlternateKey(
                    row => new { row.AccountId, row.Id });
                entity.Property(row => row.Id).HasMaxLength(200);
                entity.Property(row => row.AccountId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.ProjectId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.WorkspaceId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.InstanceId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.Command)
                    .HasMaxLength(32)
                    .IsRequired();
                // CommandId is optional and left nullable. The filtered unique index below only
                // constrains rows that set it.
                entity.Property(row => row.CommandId)
                    .HasMaxLength(200);
                entity.Property(row => row.FromDesired)
                    .HasMaxLength(32)
                    .IsRequired();
                entity.Property(row => row.ToDesired)
                    .HasMaxLength(32)
                    .IsRequired();
                entity.Property(row => row.FromObserved)
                    .HasMaxLength(32)
                    .IsRequired();
                entity.Property(row => row.ToObserved)
                    .HasMaxLength(32)
                    .IsRequired();
                // Stores the flag as a 0/1 integer, which matches the IN (0, 1) check above.
                entity.Property(row => row.Idempotent)
                    .HasConversion<int>()
                    .HasColumnType("INTEGER");
                entity.Property(row => row.Actor).HasMaxLength(200);
                entity.Property(row => row.Reason).HasMaxLength(200);
                entity.Property(row => row.WorkSnapshotJson).HasMaxLength(8000);
                entity.Property(row => row.CreatedAt)
                    .HasColumnType("BIGINT");
                // Supports reading one instance's transitions in creation order within an account.
                entity.HasIndex(row => new
                    {
                        row.AccountId,
                        row.InstanceId,
                        row.CreatedAt
                    })
                    .HasDatabaseName(
                        "IX_workflow_vnext_lifecycle_transitions_AccountId_InstanceId_CreatedAt");
                // Rejects a second transition with the same CommandId for the same account and
                // instance. Rows with a null CommandId are excluded by the filter, so any number
                // of them may coexist.
                entity.HasIndex(row => new
                    {
                        row.AccountId,
                        row.InstanceId,
                        row.CommandId
                    })
                    .IsUnique()
                    .HasDatabaseName(
                        "IX_workflow_vnext_lifecycle_transitions_AccountId_InstanceId_CommandId")
                    .HasFilter("\"CommandId\" IS NOT NULL");
                // The foreign key includes AccountId, so a transition can only reference an
                // instance whose own AccountId matches. Deleting the instance deletes its
                // transitions.
                entity.HasOne(row => row.Instance)
                    .WithMany()
                    .HasForeignKey(row => new
                    {
                        row.AccountId,
                        row.InstanceId
                    })
                    .HasPrincipalKey(
                        instance => new
                        {
                            instance.AccountId,
                            instance.Id
                        })
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasConstraintName(
                        "FK_workflow_vnext_lifecycle_transitions_instance");
            });
            // Hold rows track one piece of outstanding work (schedule, cursor, queued run, wait,
            // task, node or service) and whether a pause or stop holds it.
            modelBuilder.Entity<CellWorkflowVNextLifecycleHold>(entity =>
            {
                entity.ToTable("workflow_vnext_lifecycle_holds", table =>
                {
                    // Same prefix-length rule as transitions, with 'wlch_' requiring at least 6
                    // characters. WorkId must be non-empty.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_lifecycle_holds_identity",
                        "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wlch_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"WorkId\") BETWEEN 1 AND 200");
                    // UpdatedAt may equal but never precede CreatedAt, so each update must keep
                    // the timestamp at or after creation.
                    table.HasCheckConstraint(
                        "CK_workflow_vnext_lifecycle_holds_kind",
                        "\"WorkKind\" IN ('schedule', 'event-cursor', 'queued-run', 'wait', 'human-task', 'active-node', 'service') AND \"HoldKind\" IN ('pause', 'stop', 'none') AND \"Status\" IN ('open', 'held', 'released', 'cancelled', 'draining') AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                });
                entity.HasKey(row => row.Id);
                entity.HasAlternateKey(
                    row => new { row.AccountId, row.Id });
                entity.Property(row => row.Id).HasMaxLength(200);
                entity.Property(row => row.AccountId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.InstanceId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.WorkKind)
                    .HasMaxLength(32)
                    .IsRequired();
                entity.Property(row => row.WorkId)
                    .HasMaxLength(200)
                    .IsRequired();
                entity.Property(row => row.HoldKind)
                    .HasMaxLength(16)
                    .IsRequired();
                entity.Property(row => row.Status)
                    .HasMaxLength(16)
                    .IsRequired();
                // Action has no check constraint and is limited only by length.
                entity.Property(row => row.Action)
                    .HasMaxLength(40)
                    .IsRequired();
                entity.Property(row => row.CursorJson).HasMaxLength(2000);
                entity.Property(row => row.DetailsJson).HasMaxLength(4000);
                entity.Property(row => row.DueAt)
                    .HasColumnType("BIGINT");
                entity.Property(row => row.CreatedAt)
                    .HasColumnType("BIGINT");
                entity.Property(row => row.UpdatedAt)
                    .HasColumnType("BIGINT");
                // Allows at most one hold row per work item of an instance. Recording new state
                // for the same WorkKind and WorkId must update the existing row rather than insert
                // another.
                entity.HasIndex(row => new
                    {
                        row.AccountId,
                        row.InstanceId,
                        row.WorkKind,
                        row.WorkId
                    })
                    .IsUnique()
                    .HasDatabaseName(
                        "IX_workflow_vnext_lifecycle_holds_AccountId_InstanceId_Work");
                // Supports finding an instance's holds by status, such as all 'held' rows.
                entity.HasIndex(row => new
                    {
                        row.AccountId,
                        row.InstanceId,
                        row.Status
                    })
                    .HasDatabaseName(
                        "IX_workflow_vnext_lifecycle_holds_AccountId_InstanceId_Status");
                // Same account-scoped cascade relationship as for transitions: removing an
                // instance removes its holds.
                entity.HasOne(row => row.Instance)
                    .WithMany()
                    .HasForeignKey(row => new
                    {
                        row.AccountId,
                        row.InstanceId
                    })
                    .HasPrincipalKey(
                        instance => new
                        {
                            instance.AccountId,
                            instance.Id
                        })
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasConstraintName(
                        "FK_workflow_vnext_lifecycle_holds_instance");
            });
        }
        /// <summary>
        /// Each access calls Set&lt;T&gt;() on this context and returns that context's set for log
        /// records.
        /// </summary>
        public DbSet<CellWorkflowVNextLogRecord> WorkflowVNextLogRecords =>
            Set<CellWorkflowVNextLogRecord>();
        /// <summary>
        /// Returns the context's set of log windows on each access, in the same way as the log
        /// records above.
        /// </summary>
        public DbSet<CellWorkflowVNextLogWindow> WorkflowVNextLogWindows =>
            Set<CellWorkflowVNextLogWindow>();
    }
}
