/*
 * Maps the workflow vNext service tables into the EF Core model: column limits for run rows, plus
 * full table, key, index and constraint setup for service activations and the events they emit,
 * along with two DbSet accessors for waits and graph wait sets. Activations and events are
 * addressed by an account-scoped composite key (AccountId, Id), and every foreign key here joins
 * on that pair, so a row can only reference a parent in the same account. Database check
 * constraints repeat the id-prefix, enumeration and counter rules so rows written outside EF are
 * held to them too.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
 private static void ConfigureWorkflowVNextService(ModelBuilder modelBuilder)
 {

  // Only length caps are set for run rows here; Outcome is capped at 32 characters and the two
  // JSON columns at 4000 and 8000.
  modelBuilder.Entity<CellWorkflowVNextRun>(entity =>
  {
   entity.Property(row => row.Outcome).HasMaxLength(32);
   entity.Property(row => row.ErrorJson).HasMaxLength(4000);
   entity.Property(row => row.ResultJson).HasMaxLength(8000);
  });

  modelBuilder.Entity<CellWorkflowVNextServiceActivation>(entity =>
  {
   entity.ToTable("workflow_vnext_service_activations", table =>
   {
    // Each prefixed id must be longer than its prefix, e.g. 'wsact_' is 6 characters and the
    // minimum is 7, so at least one character follows it; VersionId's 5-character 'wver_' likewise
    // needs length 6 or more.
    table.HasCheckConstraint("CK_workflow_vnext_service_activations_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wsact_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_'");
    table.HasCheckConstraint("CK_workflow_vnext_service_activations_desired", "\"DesiredState\" IN ('configured', 'invalid', 'starting', 'running', 'paused', 'stopping', 'stopped', 'degraded', 'failed', 'awaiting-recovery')");
    // UpdatedAt may not precede CreatedAt, Revision starts at 1, and the retry and event counters
    // may not go negative.
    table.HasCheckConstraint("CK_workflow_vnext_service_activations_health", "\"Health\" IN ('ok', 'degraded', 'failed', 'unknown') AND \"Revision\" >= 1 AND \"ReconnectAttempt\" >= 0 AND \"EmittedEventCount\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
   });
   entity.HasKey(row => row.Id);
   // The (AccountId, Id) alternate key is the principal key that events join on in their foreign
   // key below.
   entity.HasAlternateKey(row => new { row.AccountId, row.Id });
   entity.Property(row => row.Id).HasMaxLength(200);
   entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
   entity.Property(row => row.ProjectId).HasMaxLength(200).IsRequired();
   entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
   entity.Property(row => row.InstanceId).HasMaxLength(200).IsRequired();
   entity.Property(row => row.VersionId).HasMaxLength(200).IsRequired();
   entity.Property(row => row.DesiredState).HasMaxLength(32).IsRequired();
   entity.Property(row => row.ObservedState).HasMaxLength(32).IsRequired();
   entity.Property(row => row.Health).HasMaxLength(20).IsRequired();
   entity.Property(row => row.CheckpointJson).HasMaxLength(4000);
   entity.Property(row => row.CursorJson).HasMaxLength(2000);
   entity.Property(row => row.ProcessOwner).HasMaxLength(200);
   entity.Property(row => row.LeaseOwner).HasMaxLength(200);
   entity.Property(row => row.LeaseId).HasMaxLength(200);
   entity.Property(row => row.LeaseExpiresAt).HasColumnType("BIGINT");
   entity.Property(row => row.SessionId).HasMaxLength(200);
   entity.Property(row => row.LastEventId).HasMaxLength(200);
   entity.Property(row => row.LastErrorJson).HasMaxLength(4000);
   // EF Core adds the loaded Revision to the WHERE clause of each UPDATE; if another writer
   // changed the row, zero rows match and SaveChanges throws DbUpdateConcurrencyException.
   entity.Property(row => row.Revision).IsConcurrencyToken();
   entity.Property(row => row.NextRetryAt).HasColumnType("BIGINT");
   entity.Property(row => row.LastEventAt).HasColumnType("BIGINT");
   entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
   entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
   // Unique, so an account can hold at most one activation per workflow instance.
   entity.HasIndex(row => new { row.AccountId, row.InstanceId }).IsUnique().HasDatabaseName("IX_workflow_vnext_service_activations_AccountId_InstanceId");
   entity.HasIndex(row => new { row.AccountId, row.VersionId }).HasDatabaseName("IX_workflow_vnext_service_activations_AccountId_VersionId");
   // Restrict blocks deleting an instance while an activation still points at it.
   entity.HasOne(row => row.Instance)
    .WithMany()
    .HasForeignKey(row => new { row.AccountId, row.InstanceId })
    .HasPrincipalKey(instance => new { instance.AccountId, instance.Id })
    .HasConstraintName("FK_workflow_vnext_service_activations_instance")
    .OnDelete(DeleteBehavior.Restrict);
   entity.HasOne(row => row.Version)
    .WithMany()
    .HasForeignKey(row => new { row.AccountId, row.VersionId })
    .HasPrincipalKey(version => new { version.AccountId, version.Id })
    .HasConstraintName("FK_workflow_vnext_service_activations_version")
    .OnDelete(DeleteBehavior.Restrict);
  });
  modelBuilder.Entity<CellWorkflowVNextServiceEvent>(entity =>
  {
   entity.ToTable("workflow_vnext_service_events", table =>
   {
    // Event ids must start with 'wsevt_' and reference an activation id with the 'wsact_' prefix;
    // EventType cannot be empty.
    table.HasCheckConstraint("CK_workflow_vnext_service_events_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wsevt_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ActivationId\") BETWEEN 7 AND 200 AND substr(\"ActivationId\", 1, 6) = 'wsact_' AND length(\"EventType\") BETWEEN 1 AND 200");
   });
   entity.HasKey(row => row.Id);
   entity.HasAlternateKey(row => new { row.AccountId, row.Id });
   entity.Property(row => row.Id).HasMaxLength(200);
   entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
   entity.Property(row => row.ActivationId).HasMaxLength(200).IsRequired();
   entity.Property(row => row.InstanceId).HasMaxLength(200).IsRequired();
   entity.Property(row => row.EventType).HasMaxLength(200).IsRequired();
   entity.Property(row => row.PayloadJson).HasMaxLength(4000);
   entity.Property(row => row.CursorJson).HasMaxLength(2000);
   entity.Property(row => row.DeliveryKey).HasMaxLength(200);
   entity.Property(row => row.HandlerRunId).HasMaxLength(200);
   entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
   // Supports reading an activation's events in CreatedAt order within an account.
   entity.HasIndex(row => new { row.AccountId, row.ActivationId, row.CreatedAt }).HasDatabaseName("IX_workflow_vnext_service_events_AccountId_ActivationId_CreatedAt");
   // The filter limits uniqueness to rows that carry a DeliveryKey, so a repeated key for the same
   // activation is rejected while any number of events without a key may be stored.
   entity.HasIndex(row => new { row.AccountId, row.ActivationId, row.DeliveryKey })
    .IsUnique()
    .HasFilter("\"DeliveryKey\" IS NOT NULL")
    .HasDatabaseName("IX_workflow_vnext_service_events_AccountId_ActivationId_DeliveryKey");
   // Cascade removes an activation's events when the activation row is deleted.
   entity.HasOne(row => row.Activation)
    .WithMany(activation => activation.Events)
    .HasForeignKey(row => new { row.AccountId, row.ActivationId })
    .HasPrincipalKey(activation => new { activation.AccountId, activation.Id })
    .HasConstraintName("FK_workflow_vnext_service_events_activation")
    .OnDelete(DeleteBehavior.Cascade);
  });

 }

 /// <summary>
 /// Set&lt;T&gt;() is called on each access, so these accessors hold no field.
 /// </summary>
 public DbSet<CellWorkflowVNextWait> WorkflowVNextWaits => Set<CellWorkflowVNextWait>();

 public DbSet<CellWorkflowVNextGraphWaitSet> WorkflowVNextGraphWaitSets => Set<CellWorkflowVNextGraphWaitSet>();
}
