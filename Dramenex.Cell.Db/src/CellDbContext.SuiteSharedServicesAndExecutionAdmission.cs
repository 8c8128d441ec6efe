/*
 * Configures the database model for four suite-shared tables and for the execution resource
 * occupancy table, as part of CellDbContext. Each entity block sets a table name, SQL check
 * constraints, column length limits and indexes, so bad rows are rejected by the database as well
 * as by the model. The check constraints repeat the max lengths as ranges and add minimum lengths,
 * id prefixes and allowed values. ConfigureSuiteSharedServices and ConfigureExecutionAdmission
 * each take the shared ModelBuilder and write into it, while Iso and NullableIso are converter
 * helpers for DateTimeOffset properties.
 */
using System;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// Registers four entities; each entity block configures a separate table, so the order of the
    /// blocks does not matter.
    /// </summary>
    private static void ConfigureSuiteSharedServices(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellSuiteSetupStep>(entity =>
        {
            entity.ToTable("suite_setup_steps", table =>
            {
                // An Id must be at least five characters and start with "sst_", so the shortest
                // legal Id is the prefix plus one character. The minimum lengths of 1 also reject
                // empty StepId and Scope strings, which IsRequired alone would accept because it
                // only forbids null.
                table.HasCheckConstraint(
                    "CK_suite_setup_steps_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 " +
                    "AND substr(\"Id\", 1, 4) = 'sst_' " +
                    "AND length(\"StepId\") BETWEEN 1 AND 200 " +
                    "AND length(\"Scope\") BETWEEN 1 AND 40");
                // State is limited to four lowercase values, and Version starts at 1. Because
                // UpdatedAt may not be earlier than CreatedAt, any write that sets UpdatedAt below
                // CreatedAt fails in the database.
                table.HasCheckConstraint(
                    "CK_suite_setup_steps_state",
                    "\"State\" IN ('pending', 'completed', 'skipped', 'failed') " +
                    "AND \"Version\" >= 1 " +
                    "AND \"CompletionGeneration\" >= 0 " +
                    "AND \"CreatedAt\" >= 0 " +
                    "AND \"UpdatedAt\" >= \"CreatedAt\"");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.Scope).HasMaxLength(40).IsRequired();
            entity.Property(row => row.AccountId).HasMaxLength(200);
            entity.Property(row => row.ApplicationId).HasMaxLength(200);
            entity.Property(row => row.StepId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.DependenciesJson)
                .HasMaxLength(2000)
                .IsRequired();
            entity.Property(row => row.State).HasMaxLength(24).IsRequired();
            entity.Property(row => row.CompletionWorkspaceId).HasMaxLength(200);
            // Required and Retryable are stored as INTEGER columns through a conversion to int.
            entity.Property(row => row.Required).HasConversion<int>().HasColumnType("INTEGER");
            entity.Property(row => row.Retryable).HasConversion<int>().HasColumnType("INTEGER");
            // Keeps one row per step within a scope, account and application. Where AccountId or
            // ApplicationId is null, SQL unique indexes usually treat the nulls as distinct, so
            // such rows may not be deduplicated by this index.
            entity.HasIndex(row => new
            {
                row.Scope,
                row.AccountId,
                row.ApplicationId,
                row.StepId
            })
                .IsUnique()
                .HasDatabaseName("IX_suite_setup_steps_Scope_Account_App_Step");
            // This index is not unique and leads with AccountId, so it serves lookups by account,
            // then scope and step, across all applications.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.Scope,
                row.StepId
            })
                .HasDatabaseName("IX_suite_setup_steps_Account_Scope_Step");
        });

        modelBuilder.Entity<CellSuiteSlot>(entity =>
        {
            entity.ToTable("suite_slots", table =>
            {
                // HostInstanceId must be 20 to 80 characters and start with "hst_". The upper
                // bound matches its HasMaxLength(80).
                table.HasCheckConstraint(
                    "CK_suite_slots_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 " +
                    "AND substr(\"Id\", 1, 4) = 'slt_' " +
                    "AND length(\"HostInstanceId\") BETWEEN 20 AND 80 " +
                    "AND substr(\"HostInstanceId\", 1, 4) = 'hst_' " +
                    "AND length(\"SlotId\") BETWEEN 1 AND 200");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.HostInstanceId).HasMaxLength(80).IsRequired();
            entity.Property(row => row.SlotId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Owner).HasMaxLength(40).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200);
            // A SlotId can appear at most once per host instance, and the same SlotId may repeat
            // on different hosts.
            entity.HasIndex(row => new
            {
                row.HostInstanceId,
                row.SlotId
            })
                .IsUnique()
                .HasDatabaseName("IX_suite_slots_Host_Slot");
        });

        modelBuilder.Entity<CellSuiteLaunchTicket>(entity =>
        {
            entity.ToTable("suite_launch_tickets", table =>
            {
                // The Nonce must be between 8 and 80 characters, and the Id must start with
                // "stk_".
                table.HasCheckConstraint(
                    "CK_suite_launch_tickets_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 " +
                    "AND substr(\"Id\", 1, 4) = 'stk_' " +
                    "AND length(\"AccountId\") BETWEEN 5 AND 200 " +
                    "AND length(\"Nonce\") BETWEEN 8 AND 80");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.CallerApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.TargetApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Action).HasMaxLength(80).IsRequired();
            entity.Property(row => row.Route).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ResourcesJson).HasMaxLength(4000).IsRequired();
            entity.Property(row => row.HostInstanceId).HasMaxLength(80).IsRequired();
            entity.Property(row => row.TargetOrigin).HasMaxLength(40);
            entity.Property(row => row.TargetPackageId).HasMaxLength(200);
            entity.Property(row => row.TargetArtifactDigest).HasMaxLength(128);
            entity.Property(row => row.TargetProductVersion).HasMaxLength(100);
            entity.Property(row => row.TargetLaunchEntryPointId).HasMaxLength(200);
            entity.Property(row => row.TargetHandoffProtocol).HasMaxLength(80);
            entity.Property(row => row.TargetIdentityDigest).HasMaxLength(64);
            entity.Property(row => row.RejectionCode).HasMaxLength(80);
            entity.Property(row => row.Nonce).HasMaxLength(80).IsRequired();
            // Storing a second ticket with an existing Nonce fails on insert, so a nonce maps to
            // at most one ticket.
            entity.HasIndex(row => row.Nonce)
                .IsUnique()
                .HasDatabaseName("IX_suite_launch_tickets_Nonce");
            // Supports per-account queries ordered or filtered by creation time.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.CreatedAt
            })
                .HasDatabaseName("IX_suite_launch_tickets_Account_CreatedAt");
        });

        modelBuilder.Entity<CellWorkflowCreatorActivation>(entity =>
        {
            entity.ToTable("workflow_creator_activations", table =>
            {
                // NonceHash must be exactly 44 characters. HasMaxLength(44) only caps it, so the
                // check is what rejects shorter values.
                table.HasCheckConstraint(
                    "CK_workflow_creator_activations_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 " +
                    "AND substr(\"Id\", 1, 4) = 'wfa_' " +
                    "AND length(\"AccountId\") BETWEEN 5 AND 200 " +
                    "AND length(\"HostInstanceId\") BETWEEN 20 AND 80 " +
                    "AND substr(\"HostInstanceId\", 1, 4) = 'hst_' " +
                    "AND length(\"NonceHash\") = 44");
                // The comparison is strict, so an activation whose ExpiresAt equals CreatedAt is
                // rejected.
                table.HasCheckConstraint(
                    "CK_workflow_creator_activations_expiry",
                    "\"ExpiresAt\" > \"CreatedAt\"");
                // NonceExpiresAt is checked only against CreatedAt and is independent of
                // ExpiresAt.
                table.HasCheckConstraint(
                    "CK_workflow_creator_activations_nonce_expiry",
                    "\"NonceExpiresAt\" > \"CreatedAt\"");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.CodePrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.CodeDeviceId).HasMaxLength(200);
            entity.Property(row => row.LaunchTicketId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.HostInstanceId).HasMaxLength(80).IsRequired();
            entity.Property(row => row.WorkflowSigningPublicKey).HasMaxLength(64).IsRequired();
            entity.Property(row => row.WorkflowKeyExchangePublicKey).HasMaxLength(64)
                .IsRequired();
            entity.Property(row => row.WorkflowDpopPublicKey).HasMaxLength(200).IsRequired();
            entity.Property(row => row.NonceHash).HasMaxLength(44).IsRequired();
            entity.Property(row => row.WorkflowPrincipalId).HasMaxLength(200);
            entity.Property(row => row.WorkflowDeviceId).HasMaxLength(200);
            entity.Property(row => row.State).HasMaxLength(32).IsRequired();
            // A given nonce hash can be stored for only one activation.
            entity.HasIndex(row => row.NonceHash)
                .IsUnique()
                .HasDatabaseName("IX_workflow_creator_activations_NonceHash");
            // Not unique, so one principal may have several activations in the same State.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.WorkflowPrincipalId,
                row.State
            }).HasDatabaseName("IX_workflow_creator_activations_Principal_State");
        });
    }

    /// <summary>
    /// Stores the value as text in the round-trip "O" format, which keeps the offset and full tick
    /// precision, and Parse reads it back. Text comparison in SQL follows time order only when the
    /// stored offsets match.
    /// </summary>
    private static void Iso(PropertyBuilder<DateTimeOffset> property)
    {
        property.HasConversion<string>(
            value => value.ToString("O"),
            value => DateTimeOffset.Parse(value));
    }

    /// <summary>
    /// Null passes through as null in both directions, and other values use the same "O" format as
    /// Iso.
    /// </summary>
    private static void NullableIso(PropertyBuilder<DateTimeOffset?> property)
    {
        property.HasConversion<string?>(
            value => value.HasValue ? value.Value.ToString("O") : null,
            value => value == null ? null : DateTimeOffset.Parse(value));
    }

    /// <summary>
    /// Registers the occupancy table, where each row is one capacity unit of a resource and may
    /// have a holder.
    /// </summary>
    private static void ConfigureExecutionAdmission(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellExecutionResourceOccupancy>(entity =>
        {
            entity.ToTable("execution_resource_occupancies", table =>
            {
                // UnitIndex and Fence may not be negative, and ResourceKey may be up to 400
                // characters.
                table.HasCheckConstraint(
                    "CK_execution_resource_occupancies_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 " +
                    "AND length(\"ResourceKey\") BETWEEN 1 AND 400 " +
                    "AND length(\"ResourceKind\") BETWEEN 1 AND 32 " +
                    "AND \"UnitIndex\" >= 0 " +
                    "AND \"Fence\" >= 0");
                // The seven holder columns are either all null, for a free unit, or all set, for a
                // held unit with ExpiresAt strictly after AcquiredAt. A row that fills only some
                // of them is rejected. ReleasedAt is not part of this rule, so it may be set in
                // either state.
                table.HasCheckConstraint(
                    "CK_execution_resource_occupancies_holder",
                    "(\"HolderLeaseId\" IS NULL " +
                    "AND \"HolderAccountId\" IS NULL " +
                    "AND \"HolderWorkId\" IS NULL " +
                    "AND \"HolderAttemptId\" IS NULL " +
                    "AND \"HolderTargetId\" IS NULL " +
                    "AND \"AcquiredAt\" IS NULL " +
                    "AND \"ExpiresAt\" IS NULL) " +
                    "OR (\"HolderLeaseId\" IS NOT NULL " +
                    "AND \"HolderAccountId\" IS NOT NULL " +
                    "AND \"HolderWorkId\" IS NOT NULL " +
                    "AND \"HolderAttemptId\" IS NOT NULL " +
                    "AND \"HolderTargetId\" IS NOT NULL " +
                    "AND \"AcquiredAt\" IS NOT NULL " +
                    "AND \"ExpiresAt\" IS NOT NULL " +
                    "AND \"ExpiresAt\" > \"AcquiredAt\")");
                // A worker-slot row must have no ResourceReferenceId and must use counting mode. A
                // suite-resource row needs a ResourceReferenceId and may be exclusive or counting.
                // Any other ResourceKind fails the constraint.
                table.HasCheckConstraint(
                    "CK_execution_resource_occupancies_kind",
                    "(\"ResourceKind\" = 'worker-slot' " +
                    "AND \"ResourceReferenceId\" IS NULL " +
                    "AND \"CapacityMode\" = 'counting') " +
                    "OR (\"ResourceKind\" = 'suite-resource' " +
                    "AND \"ResourceReferenceId\" IS NOT NULL " +
                    "AND \"CapacityMode\" IN ('exclusive', 'counting'))");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ResourceKey).HasMaxLength(400).IsRequired();
            entity.Property(row => row.ResourceKind).HasMaxLength(32).IsRequired();
            entity.Property(row => row.CapacityMode).HasMaxLength(16).IsRequired();
            entity.Property(row => row.ResourceReferenceId).HasMaxLength(200);
            entity.Property(row => row.ResourceIdentityDigest).HasMaxLength(128);
            // As a concurrency token, the Fence value loaded with the row is added to the WHERE
            // clause of updates and deletes. If another writer changed Fence first, no row matches
            // and SaveChanges throws DbUpdateConcurrencyException.
            entity.Property(row => row.Fence)
                .HasColumnType("BIGINT")
                .IsConcurrencyToken();
            // These times are stored as BIGINT, not as Iso text, so the SQL comparison ExpiresAt >
            // AcquiredAt is numeric.
            entity.Property(row => row.AcquiredAt).HasColumnType("BIGINT");
            entity.Property(row => row.ExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.ReleasedAt).HasColumnType("BIGINT");
            entity.Property(row => row.HolderLeaseId).HasMaxLength(80);
            entity.Property(row => row.HolderAccountId).HasMaxLength(200);
            entity.Property(row => row.HolderWorkId).HasMaxLength(200);
            entity.Property(row => row.HolderAttemptId).HasMaxLength(200);
            entity.Property(row => row.HolderTargetId).HasMaxLength(200);
            // Each unit of a resource is exactly one row. For example, if a key already has rows
            // for units 0 and 1, inserting another row for unit 1 fails.
            entity.HasIndex(row => new
            {
                row.ResourceKey,
                row.UnitIndex
            })
                .IsUnique()
                .HasDatabaseName("UX_execution_resource_occupancies_Resource_Unit");
            // Finds every unit held under one lease, for example when all of that lease's units
            // must be freed together.
            entity.HasIndex(row => row.HolderLeaseId)
                .HasDatabaseName("IX_execution_resource_occupancies_HolderLease");
            // Not unique, because the same reference id may appear under more than one
            // ResourceKey.
            entity.HasIndex(row => new { row.ResourceReferenceId, row.UnitIndex })
                .HasDatabaseName("IX_execution_resource_occupancies_Reference_Unit");
        });
    }
}
