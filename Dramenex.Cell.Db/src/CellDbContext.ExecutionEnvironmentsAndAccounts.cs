/*
 * Builds the Entity Framework Core model for the execution_environments and accounts tables. Each
 * method maps one entity to its table, adds SQL check constraints that repeat the property length
 * limits and fix the allowed values, and then sets keys, indexes and relationships. An environment
 * belongs to an account, and may also belong to a machine in that same account. Deleting an
 * account cascades to its environments, while deleting a machine is refused as long as
 * environments still point at it.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

/// <summary>Local Cell runtime data.</summary>
public sealed partial class CellDbContext : DbContext
{
    private static void ConfigureExecutionEnvironments(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellExecutionEnvironment>(entity =>
        {
            entity.ToTable("execution_environments", table =>
            {
                table.HasCheckConstraint("CK_execution_environments_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Name\") BETWEEN 1 AND 200");
                table.HasCheckConstraint("CK_execution_environments_kind_format", "length(\"Kind\") BETWEEN 1 AND 80");
                // Ties MachineId to Kind: 'host' and 'sandbox' need a machine, 'browser' must have
                // none, and any other kind may have either, as long as a given id is 1 to 200
                // characters. For example, Kind 'browser' with MachineId 'm1' fails all three
                // branches and the row is rejected.
                table.HasCheckConstraint("CK_execution_environments_owner", """("Kind" NOT IN ('host', 'sandbox', 'browser') AND ("MachineId" IS NULL OR length("MachineId") BETWEEN 1 AND 200)) OR ("Kind" IN ('host', 'sandbox') AND "MachineId" IS NOT NULL) OR ("Kind" = 'browser' AND "MachineId" IS NULL)""");
                // IsDefault is stored as 0 or 1, and only a sandbox may be marked as default.
                table.HasCheckConstraint("CK_execution_environments_default", "\"IsDefault\" IN (0, 1) AND (\"IsDefault\" = 0 OR \"Kind\" = 'sandbox')");
                table.HasCheckConstraint("CK_execution_environments_lifecycle", "\"LifecycleState\" IN ('provisioning', 'stopped', 'starting', 'running', 'stopping', 'repairing', 'failed', 'destroying', 'destroyed')");
                table.HasCheckConstraint("CK_execution_environments_health", "\"HealthStatus\" IN ('healthy', 'degraded', 'unhealthy', 'unknown')");
                table.HasCheckConstraint("CK_execution_environments_backend", "length(\"Backend\") BETWEEN 1 AND 80");
                table.HasCheckConstraint("CK_execution_environments_color", "length(\"Color\") BETWEEN 4 AND 32");
                // Timestamps are plain BIGINT numbers, so UpdatedAt can be compared directly with
                // CreatedAt and must never be earlier.
                table.HasCheckConstraint("CK_execution_environments_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
            });
            entity.HasKey(environment => environment.Id);
            // Makes the pair (AccountId, Id) unique so that a composite foreign key can refer to
            // an environment together with its account.
            entity.HasAlternateKey(environment => new { environment.AccountId, environment.Id });
            entity.Property(environment => environment.Id).HasMaxLength(200);
            entity.Property(environment => environment.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(environment => environment.MachineId).HasMaxLength(200);
            entity.Property(environment => environment.Kind).HasMaxLength(80).IsRequired();
            entity.Property(environment => environment.Name).HasMaxLength(200).IsRequired();
            // Converting the bool to an integer lets the check constraint and the filtered index
            // below compare it with the literal 1.
            entity.Property(environment => environment.IsDefault).HasConversion<int>().HasColumnType("INTEGER");
            entity.Property(environment => environment.Backend).HasMaxLength(80).IsRequired();
            entity.Property(environment => environment.Image).HasMaxLength(1000);
            entity.Property(environment => environment.LifecycleState).HasMaxLength(24).IsRequired();
            entity.Property(environment => environment.HealthStatus).HasMaxLength(20).IsRequired();
            entity.Property(environment => environment.PersistentStorageId).HasMaxLength(300);
            entity.Property(environment => environment.PersistentRoot).HasMaxLength(4000);
            entity.Property(environment => environment.OperationTaskId).HasMaxLength(200);
            entity.Property(environment => environment.ResourceLimitsJson).IsRequired();
            entity.Property(environment => environment.ResourceUsageJson).IsRequired();
            entity.Property(environment => environment.CapabilitiesJson).IsRequired();
            entity.Property(environment => environment.Color).HasMaxLength(32).IsRequired();
            entity.Property(environment => environment.CreatedAt).HasColumnType("BIGINT");
            entity.Property(environment => environment.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(environment => environment.LastStartedAt).HasColumnType("BIGINT");
            entity.Property(environment => environment.LastStoppedAt).HasColumnType("BIGINT");
            // An environment name must be unique within one account, machine and kind.
            entity.HasIndex(environment => new { environment.AccountId, environment.MachineId, environment.Kind, environment.Name }).IsUnique();
            // The filter limits this unique index to default rows. Each account and machine can
            // therefore have at most one default environment, and the check above makes that
            // environment a sandbox.
            entity.HasIndex(environment => new { environment.AccountId, environment.MachineId, environment.IsDefault }).IsUnique().HasFilter("\"IsDefault\" = 1");
            entity.HasIndex(environment => new { environment.AccountId, environment.LifecycleState, environment.UpdatedAt });
            entity.HasOne(environment => environment.Account).WithMany(account => account.ExecutionEnvironments).HasForeignKey(environment => environment.AccountId).OnDelete(DeleteBehavior.Cascade);
            // The foreign key uses the machine's (AccountId, Id) pair, so an environment can only
            // reference a machine owned by its own account. Restrict blocks deleting a machine
            // that still has environments.
            entity.HasOne(environment => environment.Machine).WithMany(machine => machine.ExecutionEnvironments).HasForeignKey(environment => new { environment.AccountId, environment.MachineId }).HasPrincipalKey(machine => new { machine.AccountId, machine.Id }).HasConstraintName("FK_execution_environment_machine").OnDelete(DeleteBehavior.Restrict);
        });
    }

    private static void ConfigureAccount(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellAccount>(entity =>
        {
            entity.ToTable("accounts", table =>
            {
                table.HasCheckConstraint("CK_accounts_id", "length(\"Id\") BETWEEN 5 AND 200");
                // Security, policy and fencing counters start at 1. CodeOnboardingVersion may be
                // 0, but new rows default to 1.
                table.HasCheckConstraint("CK_accounts_versions", "\"SecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"NextWriterFencingToken\" >= 1 AND \"CodeOnboardingVersion\" >= 0");
                // A default workspace may only be set when a default project is also set. A
                // project without a workspace is allowed.
                table.HasCheckConstraint("CK_accounts_default_workspace_project", "\"DefaultWorkspaceId\" IS NULL OR \"DefaultProjectId\" IS NOT NULL");
                table.HasCheckConstraint("CK_accounts_display_name", "length(\"DisplayName\") BETWEEN 1 AND 200");
                table.HasCheckConstraint("CK_accounts_memory_provider", "\"MemoryProvider\" IN ('local', 'mem0')");
            });
            entity.HasKey(account => account.Id);
            entity.Property(account => account.Id).HasMaxLength(200);
            entity.Property(account => account.DisplayName).HasMaxLength(200).IsRequired();
            // The default of 1 matches the lower bound in CK_accounts_versions, so inserts that
            // leave this value unset still pass the check.
            entity.Property(account => account.NextWriterFencingToken).HasColumnType("BIGINT").HasDefaultValue(1L);
            entity.Property(account => account.CodeOnboardingVersion).HasDefaultValue(1);
            entity.Property(account => account.ProviderFallbackEnabled).HasDefaultValue(true);
            // The 'local' default is one of the two values that CK_accounts_memory_provider
            // accepts.
            entity.Property(account => account.MemoryProvider).HasMaxLength(20).HasDefaultValue("local").IsRequired();
            entity.Property(account => account.Mem0IntegrationAccountId).HasMaxLength(200);
            Iso(entity.Property(account => account.CreatedAt));
        });
    }
}
