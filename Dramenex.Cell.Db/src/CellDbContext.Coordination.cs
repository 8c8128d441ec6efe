/*
 * Maps three per-account coordination tables into the EF Core model: background tasks, project
 * writer leases and launch witnesses. For each one it names the table, adds SQL check constraints
 * for string lengths, allowed states and timestamp order, sets column sizes and types, and
 * declares the indexes and relations. Each table has a required AccountId foreign key to the
 * account with cascade delete. The other relations use composite keys that pair AccountId with the
 * related row's Id, so a row can only point at objects in its own account.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// Static and stateless, it only records configuration on the builder it is given, so the
    /// constraints and indexes reach the database only through schema generated from that model.
    /// </summary>
    private static void ConfigureCoordination(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellBackgroundTask>(entity =>
        {
            entity.ToTable("background_tasks", table =>
            {
                // Upper bounds repeat the HasMaxLength values below, and the lower bounds reject
                // empty strings, which IsRequired alone allows. AccountId must be at least 5
                // characters, while Id, Kind and Title need only 1.
                table.HasCheckConstraint(
                    "CK_background_tasks_identity",
                    """length("Id") BETWEEN 1 AND 200 AND length("AccountId") BETWEEN 5 AND 200 AND length("Kind") BETWEEN 1 AND 100 AND length("Title") BETWEEN 1 AND 300""");
                // These eight literals are the whole state vocabulary. A state added in code
                // without changing this list will fail on insert or update.
                table.HasCheckConstraint(
                    "CK_background_tasks_state",
                    "\"State\" IN ('queued', 'running', 'waiting_for_user', 'cancelling', 'succeeded', 'failed', 'cancelled', 'interrupted')");
                // Either progress value may be null. When both are set, current cannot exceed
                // total, so current 5 with total 3 is rejected, while current 0 with a null total
                // is accepted.
                table.HasCheckConstraint(
                    "CK_background_tasks_progress",
                    """("ProgressCurrent" IS NULL OR "ProgressCurrent" >= 0) AND ("ProgressTotal" IS NULL OR "ProgressTotal" > 0) AND ("ProgressCurrent" IS NULL OR "ProgressTotal" IS NULL OR "ProgressCurrent" <= "ProgressTotal")""");
                // StartedAt and FinishedAt are each checked only against CreatedAt, not against
                // each other or UpdatedAt. For example, CreatedAt 10, StartedAt 50 and FinishedAt
                // 20 passes.
                table.HasCheckConstraint(
                    "CK_background_tasks_timestamps",
                    "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"StartedAt\" IS NULL OR \"StartedAt\" >= \"CreatedAt\") AND (\"FinishedAt\" IS NULL OR \"FinishedAt\" >= \"CreatedAt\")");
                table.HasCheckConstraint("CK_background_tasks_producer_version", "\"ProducerVersion\" >= 0");
                // The four terminal states require FinishedAt and the other four forbid it. Moving
                // a task to succeeded must set FinishedAt in the same write, and moving it back to
                // queued must clear it.
                table.HasCheckConstraint(
                    "CK_background_tasks_finished_state",
                    """("State" IN ('succeeded', 'failed', 'cancelled', 'interrupted') AND "FinishedAt" IS NOT NULL) OR ("State" NOT IN ('succeeded', 'failed', 'cancelled', 'interrupted') AND "FinishedAt" IS NULL)""");
            });
            // The key is Id alone, not per account, so two accounts cannot reuse the same task Id.
            entity.HasKey(task => task.Id);
            entity.Property(task => task.Id).HasMaxLength(200);
            entity.Property(task => task.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(task => task.Kind).HasMaxLength(100).IsRequired();
            entity.Property(task => task.SourceId).HasMaxLength(300);
            entity.Property(task => task.ParentTaskId).HasMaxLength(200);
            entity.Property(task => task.MachineId).HasMaxLength(200);
            entity.Property(task => task.ExecutionEnvironmentId).HasMaxLength(200);
            entity.Property(task => task.ProjectId).HasMaxLength(200);
            entity.Property(task => task.WorkspaceId).HasMaxLength(200);
            entity.Property(task => task.SessionId).HasMaxLength(200);
            entity.Property(task => task.State).HasMaxLength(32).IsRequired();
            entity.Property(task => task.Title).HasMaxLength(300).IsRequired();
            entity.Property(task => task.Summary).HasMaxLength(1000);
            entity.Property(task => task.ProgressUnit).HasMaxLength(40);
            entity.Property(task => task.DeepLink).HasMaxLength(1000);
            entity.Property(task => task.WarningCode).HasMaxLength(100);
            entity.Property(task => task.ErrorCode).HasMaxLength(100);
            entity.Property(task => task.ProducerKind).HasMaxLength(32).IsRequired();
            // Timestamps are stored as 64-bit integers, which is what lets the check constraints
            // compare them numerically.
            entity.Property(task => task.CreatedAt).HasColumnType("BIGINT");
            entity.Property(task => task.StartedAt).HasColumnType("BIGINT");
            entity.Property(task => task.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(task => task.FinishedAt).HasColumnType("BIGINT");
            entity.Property(task => task.ProducerVersion).HasColumnType("BIGINT");
            // Every index leads with AccountId, so account-scoped lists filtered by state,
            // session, workspace, machine or environment and ordered by UpdatedAt can use them.
            entity.HasIndex(task => new { task.AccountId, task.UpdatedAt });
            entity.HasIndex(task => new { task.AccountId, task.State, task.UpdatedAt });
            entity.HasIndex(task => new { task.AccountId, task.SessionId, task.UpdatedAt });
            entity.HasIndex(task => new { task.AccountId, task.WorkspaceId, task.UpdatedAt });
            entity.HasIndex(task => new { task.AccountId, task.MachineId, task.UpdatedAt });
            entity.HasIndex(task => new { task.AccountId, task.ExecutionEnvironmentId, task.UpdatedAt });
            // This index is not unique, so several tasks may share the same Kind and SourceId.
            entity.HasIndex(task => new { task.AccountId, task.Kind, task.SourceId });
            // Deleting the account deletes all of its tasks.
            entity.HasOne(task => task.Account)
                .WithMany()
                .HasForeignKey(task => task.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<CellProjectWriterLease>(entity =>
        {
            entity.ToTable("project_writer_leases", table =>
            {
                table.HasCheckConstraint(
                    "CK_project_writer_leases_identity",
                    """length("AccountId") BETWEEN 5 AND 200 AND length("ProjectId") BETWEEN 1 AND 200 AND length("ExecutionEnvironmentId") BETWEEN 5 AND 200""");
                table.HasCheckConstraint("CK_project_writer_leases_fence", "\"FencingToken\" >= 1");
                // Expiry must be strictly after the last update. A row with UpdatedAt 100 and
                // ExpiresAt 100 is rejected.
                table.HasCheckConstraint("CK_project_writer_leases_expiry", "\"ExpiresAt\" > \"UpdatedAt\"");
            });
            // The composite key allows at most one lease row per project within an account.
            entity.HasKey(lease => new { lease.AccountId, lease.ProjectId });
            entity.Property(lease => lease.AccountId).HasMaxLength(200);
            entity.Property(lease => lease.ProjectId).HasMaxLength(200);
            entity.Property(lease => lease.ExecutionEnvironmentId).HasMaxLength(200).IsRequired();
            entity.Property(lease => lease.FencingToken).HasColumnType("BIGINT");
            entity.Property(lease => lease.ExpiresAt).HasColumnType("BIGINT");
            entity.Property(lease => lease.UpdatedAt).HasColumnType("BIGINT");
            // Tokens are unique across the whole account, not per project. If project A holds
            // token 7, no other project in the same account can hold 7.
            entity.HasIndex(lease => new { lease.AccountId, lease.FencingToken }).IsUnique();
            // This index is not scoped by account, so expiry scans can cover all accounts at once.
            entity.HasIndex(lease => lease.ExpiresAt);
            entity.HasIndex(lease => new { lease.AccountId, lease.ExecutionEnvironmentId, lease.ExpiresAt });
            entity.HasOne(lease => lease.Account)
                .WithMany()
                .HasForeignKey(lease => lease.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
            // This is one-to-one on the same columns as the primary key, so deleting the project
            // removes its lease.
            entity.HasOne(lease => lease.Project)
                .WithOne()
                .HasForeignKey<CellProjectWriterLease>(lease => new { lease.AccountId, lease.ProjectId })
                .HasPrincipalKey<CellProject>(project => new { project.AccountId, project.Id })
                .HasConstraintName("FK_writer_lease_project")
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict blocks deleting an execution environment while any lease still names it.
            entity.HasOne(lease => lease.ExecutionEnvironment)
                .WithMany()
                .HasForeignKey(lease => new { lease.AccountId, lease.ExecutionEnvironmentId })
                .HasPrincipalKey(environment => new { environment.AccountId, environment.Id })
                .HasConstraintName("FK_writer_lease_execution_environment")
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<CellLaunchWitness>(entity =>
        {
            entity.ToTable("launch_witnesses", table =>
            {
                table.HasCheckConstraint(
                    "CK_launch_witnesses_identity",
                    """length("EventId") BETWEEN 1 AND 200 AND length("AccountId") BETWEEN 5 AND 200 AND length("SessionId") BETWEEN 1 AND 200""");
                table.HasCheckConstraint("CK_launch_witnesses_timestamp", "\"CreatedAt\" >= 0");
                // Under the usual SQL rule, a composite foreign key with any null column is not
                // checked. Without this constraint, a WorkspaceId with a null ProjectId would skip
                // the workspace foreign key below.
                table.HasCheckConstraint(
                    "CK_launch_witnesses_workspace_project",
                    "\"WorkspaceId\" IS NULL OR \"ProjectId\" IS NOT NULL");
            });
            entity.HasKey(witness => witness.EventId);
            entity.Property(witness => witness.EventId).HasMaxLength(200);
            entity.Property(witness => witness.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(witness => witness.SessionId).HasMaxLength(200).IsRequired();
            entity.Property(witness => witness.MachineId).HasMaxLength(200);
            entity.Property(witness => witness.RequestedMachineId).HasMaxLength(200);
            entity.Property(witness => witness.Cwd).HasMaxLength(4000);
            entity.Property(witness => witness.WorkspaceId).HasMaxLength(200);
            entity.Property(witness => witness.ProjectId).HasMaxLength(200);
            entity.Property(witness => witness.EnvironmentId).HasMaxLength(200);
            entity.Property(witness => witness.Stage).HasMaxLength(200);
            entity.Property(witness => witness.WorkItemContextId).HasMaxLength(200);
            entity.Property(witness => witness.CreatedAt).HasColumnType("BIGINT");
            // Unique per account and session, so each session has at most one launch witness. A
            // second insert for the same session fails.
            entity.HasIndex(witness => new { witness.AccountId, witness.SessionId }).IsUnique();
            entity.HasIndex(witness => new { witness.AccountId, witness.CreatedAt });
            entity.HasIndex(witness => new { witness.AccountId, witness.MachineId, witness.CreatedAt });
            entity.HasIndex(witness => new { witness.AccountId, witness.RequestedMachineId, witness.CreatedAt });
            entity.HasOne(witness => witness.Account)
                .WithMany()
                .HasForeignKey(witness => witness.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
            // Deleting the session removes its witness.
            entity.HasOne(witness => witness.Session)
                .WithMany()
                .HasForeignKey(witness => new { witness.AccountId, witness.SessionId })
                .HasPrincipalKey(session => new { session.AccountId, session.Id })
                .HasConstraintName("FK_launch_witness_session")
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict keeps a project from being deleted while witnesses reference it.
            entity.HasOne(witness => witness.Project)
                .WithMany()
                .HasForeignKey(witness => new { witness.AccountId, witness.ProjectId })
                .HasPrincipalKey(project => new { project.AccountId, project.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // Including ProjectId in both key sides means the referenced workspace must belong to
            // the same project the witness names. This requires workspaces to expose (AccountId,
            // Id, ProjectId) as an alternate key.
            entity.HasOne(witness => witness.Workspace)
                .WithMany()
                .HasForeignKey(witness => new { witness.AccountId, witness.WorkspaceId, witness.ProjectId })
                .HasPrincipalKey(workspace => new { workspace.AccountId, workspace.Id, workspace.ProjectId })
                .HasConstraintName("FK_launch_witness_workspace")
                .OnDelete(DeleteBehavior.Restrict);
            // MachineId and RequestedMachineId are separate references to machines, and either may
            // be null, in which case that foreign key is not checked.
            entity.HasOne(witness => witness.Machine)
                .WithMany()
                .HasForeignKey(witness => new { witness.AccountId, witness.MachineId })
                .HasPrincipalKey(machine => new { machine.AccountId, machine.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // Restrict means a machine named as the requested machine cannot be deleted while such
            // witnesses exist.
            entity.HasOne(witness => witness.RequestedMachine)
                .WithMany()
                .HasForeignKey(witness => new { witness.AccountId, witness.RequestedMachineId })
                .HasPrincipalKey(machine => new { machine.AccountId, machine.Id })
                .OnDelete(DeleteBehavior.Restrict);
        });
    }
}
