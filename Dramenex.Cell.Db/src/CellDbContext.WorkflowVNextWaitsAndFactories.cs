/*
 * Maps the workflow wait and graph wait set tables into the EF Core model and builds the options
 * that choose SQLite or PostgreSQL for CellDbContext. ConfigureWorkflowVNextWait registers both
 * entities with database check constraints, column limits, indexes and composite foreign keys back
 * to a run row keyed by account, run and execution source. CellDbContextFactory.Configure is where
 * provider options are built, CreateOptions wraps it around a fresh builder, and the design-time
 * factory feeds CreateOptions a SQLite file under a chosen home directory.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Design;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    private static void ConfigureWorkflowVNextWait(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellWorkflowVNextWait>(entity =>
        {
            entity.ToTable("workflow_vnext_waits", table =>
            {
                // substr is 1-based, so the Id must start with 'wwait_' and have at least one more
                // character: "wwait_a" (length 7) passes, "wwait_" (length 6) fails.
                table.HasCheckConstraint(
                    "CK_workflow_vnext_waits_identity",
                    "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wwait_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                table.HasCheckConstraint(
                    "CK_workflow_vnext_waits_state",
                    "\"WaitKind\" IN ('duration', 'timestamp', 'signal') AND \"Status\" IN ('scheduled', 'due', 'resumed', 'cancelled') AND \"DueAt\" >= 0 AND \"FenceGeneration\" >= 0 AND \"CreatedAt\" >= 0");
                // A row passes only as 'published-version' with ExecutionSourceId equal to
                // VersionId and both InstanceId and VersionId present, or as 'draft-snapshot' with
                // both null; any other kind fails both branches.
                table.HasCheckConstraint(
                    "CK_workflow_vnext_waits_execution_source",
                    "(\"ExecutionSourceKind\" = 'published-version' AND \"ExecutionSourceId\" = \"VersionId\" AND \"InstanceId\" IS NOT NULL AND \"VersionId\" IS NOT NULL) OR (\"ExecutionSourceKind\" = 'draft-snapshot' AND \"InstanceId\" IS NULL AND \"VersionId\" IS NULL)");
            });
            entity.HasKey(row => row.Id);
            // Makes the (AccountId, Id) pair unique so it can serve as a principal key for foreign
            // keys that carry the account.
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200).IsRequired();
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.RunId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.InstanceId).HasMaxLength(200);
            entity.Property(row => row.VersionId).HasMaxLength(200);
            entity.Property(row => row.ExecutionSourceKind).HasMaxLength(32).IsRequired();
            entity.Property(row => row.ExecutionSourceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.NodeId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.AttemptId).HasMaxLength(200).IsRequired();
            // Booleans are stored as INTEGER 0 or 1 instead of a native boolean column.
            entity.Property(row => row.IsGraphWait).HasConversion<int>().HasColumnType("INTEGER");
            entity.Property(row => row.GraphWaitSetId).HasMaxLength(200);
            entity.Property(row => row.ContinuationNodeId).HasMaxLength(200);
            entity.Property(row => row.ContinuationInputJson).HasMaxLength(262144);
            entity.Property(row => row.ContinuationRunRevision);
            entity.Property(row => row.WaitKind).HasMaxLength(20).IsRequired();
            entity.Property(row => row.DueAt).HasColumnType("BIGINT");
            entity.Property(row => row.Timezone).HasMaxLength(100).IsRequired();
            entity.Property(row => row.Clock).HasMaxLength(20).IsRequired();
            entity.Property(row => row.Status).HasMaxLength(20).IsRequired();
            entity.Property(row => row.ResumeToken).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Signal).HasMaxLength(80);
            entity.Property(row => row.ConditionJson).HasMaxLength(4000);
            entity.Property(row => row.ConcurrencyPolicy).HasMaxLength(20).IsRequired();
            entity.Property(row => row.LeaseOwner).HasMaxLength(200);
            entity.Property(row => row.LeaseExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.DueMarkedAt).HasColumnType("BIGINT");
            entity.Property(row => row.ResumedAt).HasColumnType("BIGINT");
            entity.Property(row => row.CancelledAt).HasColumnType("BIGINT");
            entity.Property(row => row.RetentionExpiresAt).HasColumnType("BIGINT");
            // Paired with the unique (AccountId, IdempotencyKey) index below, so a second wait
            // with the same key in one account is rejected by the database.
            entity.Property(row => row.IdempotencyKey).HasMaxLength(640).IsRequired();
            entity.Property(row => row.AuditJson).HasMaxLength(32000).IsRequired();
            entity.Property(row => row.Released).HasConversion<int>().HasColumnType("INTEGER");
            entity.Property(row => row.ConsumesConcurrencySlot).HasConversion<int>().HasColumnType("INTEGER");
            // Unique, so each node of a run holds at most one wait row per account; inserting
            // another wait for the same node fails.
            entity.HasIndex(row => new { row.AccountId, row.RunId, row.NodeId })
                .IsUnique()
                .HasDatabaseName("IX_workflow_vnext_waits_AccountId_RunId_NodeId");
            entity.HasIndex(row => new { row.AccountId, row.RunId, row.ExecutionSourceKind, row.ExecutionSourceId })
                .HasDatabaseName("IX_workflow_vnext_waits_run_source");
            entity.HasIndex(row => new { row.AccountId, row.IdempotencyKey })
                .IsUnique()
                .HasDatabaseName("IX_workflow_vnext_waits_AccountId_IdempotencyKey");
            // Column order suits lookups by account and status that range over DueAt.
            entity.HasIndex(row => new { row.AccountId, row.Status, row.DueAt })
                .HasDatabaseName("IX_workflow_vnext_waits_AccountId_Status_DueAt");
            entity.HasIndex(row => new { row.AccountId, row.RunId, row.Status, row.ContinuationRunRevision })
                .HasDatabaseName("IX_workflow_vnext_waits_AccountId_RunId_Status_ContinuationRunRevision");
            entity.HasIndex(row => new { row.AccountId, row.GraphWaitSetId, row.Status })
                .HasDatabaseName("IX_wf_vnext_waits_graphset_status");
            // The foreign key includes the source kind and id, so a wait must match its run's
            // execution source, not just its run id; deleting the run deletes its waits.
            entity.HasOne<CellWorkflowVNextRun>().WithMany()
                .HasForeignKey(row => new { row.AccountId, row.RunId, row.ExecutionSourceKind, row.ExecutionSourceId })
                .HasPrincipalKey(run => new { run.AccountId, run.Id, run.ExecutionSourceKind, run.ExecutionSourceId })
                .HasConstraintName("FK_workflow_vnext_waits_run_source")
                .OnDelete(DeleteBehavior.Cascade);
            // GraphWaitSetId is nullable, so waits outside a graph set carry no reference;
            // Restrict blocks deleting a set while waits still point to it.
            entity.HasOne<CellWorkflowVNextGraphWaitSet>().WithMany()
                .HasForeignKey(row => new { row.AccountId, row.GraphWaitSetId })
                .HasPrincipalKey(@set => new { @set.AccountId, @set.Id })
                .HasConstraintName("FK_wf_vnext_waits_graphset")
                .OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<CellWorkflowVNextGraphWaitSet>(entity =>
        {
            entity.ToTable("workflow_vnext_graph_wait_sets", table =>
            {
                table.HasCheckConstraint(
                    "CK_wf_vnext_graph_wait_sets_identity",
                    "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wgset_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                // ExpectedWaitCount must be 1 to 256, and UpdatedAt may never be earlier than
                // CreatedAt.
                table.HasCheckConstraint(
                    "CK_wf_vnext_graph_wait_sets_state",
                    "\"Status\" IN ('waiting', 'resuming', 'resumed', 'cancelled', 'superseded', 'completed') AND \"ExpectedWaitCount\" BETWEEN 1 AND 256 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                table.HasCheckConstraint(
                    "CK_wf_vnext_graph_wait_sets_execution_source",
                    "(\"ExecutionSourceKind\" = 'published-version' AND \"ExecutionSourceId\" = \"VersionId\" AND \"InstanceId\" IS NOT NULL AND \"VersionId\" IS NOT NULL) OR (\"ExecutionSourceKind\" = 'draft-snapshot' AND \"InstanceId\" IS NULL AND \"VersionId\" IS NULL)");
            });

            entity.HasKey(row => row.Id);
            // The waits' graph-set foreign key targets exactly this (AccountId, Id) pair.
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200).IsRequired();
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.RunId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.InstanceId).HasMaxLength(200);
            entity.Property(row => row.VersionId).HasMaxLength(200);
            entity.Property(row => row.ExecutionSourceKind).HasMaxLength(32).IsRequired();
            entity.Property(row => row.ExecutionSourceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ExpectedWaitCount).HasColumnType("INTEGER");
            entity.Property(row => row.Status).HasMaxLength(20).IsRequired();
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.RetentionExpiresAt).HasColumnType("BIGINT");
            // Filtered to Status 'waiting', so a run has at most one waiting set per account while
            // any number of sets in other statuses may coexist, such as one superseded and one
            // waiting.
            entity.HasIndex(row => new { row.AccountId, row.RunId, row.Status })
                .IsUnique()
                .HasFilter("\"Status\" = 'waiting'")
                .HasDatabaseName("IX_wf_vnext_graph_wait_active");
            entity.HasIndex(row => new { row.AccountId, row.RunId, row.ExecutionSourceKind, row.ExecutionSourceId })
                .HasDatabaseName("IX_wf_vnext_graph_wait_run_source");
            // Column order suits finding sets of a given status whose RetentionExpiresAt falls in
            // a range.
            entity.HasIndex(row => new { row.AccountId, row.Status, row.RetentionExpiresAt })
                .HasDatabaseName("IX_wf_vnext_graph_wait_retention");
            // Same composite run foreign key as the waits, so sets also follow their run's
            // execution source and are deleted with the run.
            entity.HasOne<CellWorkflowVNextRun>().WithMany()
                .HasForeignKey(row => new { row.AccountId, row.RunId, row.ExecutionSourceKind, row.ExecutionSourceId })
                .HasPrincipalKey(run => new { run.AccountId, run.Id, run.ExecutionSourceKind, run.ExecutionSourceId })
                .HasConstraintName("FK_wf_vnext_graph_wait_run_source")
                .OnDelete(DeleteBehavior.Cascade);
        });
    }
}

public sealed class CellDbContextDesignTimeFactory : IDesignTimeDbContextFactory<CellDbContext>
{
    public CellDbContext CreateDbContext(string[] args)
    {
        // An unset or empty variable falls back to a fixed folder under the system temp path; a
        // relative value is resolved against the current directory.
        var homeDirectory = Environment.GetEnvironmentVariable("DRAMENEX_DESIGN_TIME_HOME_DIR");
        var fullHomeDirectory = string.IsNullOrEmpty(homeDirectory)
            ? Path.Combine(Path.GetTempPath(), "dramenex-cell-db-design")
            : Path.GetFullPath(homeDirectory);

        // Created first so the SQLite file path below points into an existing directory.
        Directory.CreateDirectory(fullHomeDirectory);

        // The provider is fixed to SQLite here regardless of args or environment.
        var options = CellDbContextFactory.CreateOptions(new CellDatabaseOptions
        {
            HomeDirectory = fullHomeDirectory,
            DatabasePath = Path.Combine(fullHomeDirectory, "dramenex.db"),
            Provider = CellDatabaseProviderKind.Sqlite,
        });

        return new CellDbContext(options);
    }
}

public static class CellDbContextFactory
{
    public static DbContextOptions<CellDbContext> CreateOptions(CellDatabaseOptions options)
    {
        var builder = new DbContextOptionsBuilder<CellDbContext>();
        Configure(builder, options);
        return builder.Options;
    }

    /// <summary>
    /// The Postgres branch returns early, so the SQLite-only test hook at the end never runs for
    /// it.
    /// </summary>
    public static void Configure(DbContextOptionsBuilder builder, CellDatabaseOptions options)
    {
        if (options.Provider == CellDatabaseProviderKind.Postgres)
        {
            // Whitespace-only strings are rejected as well as null or empty ones; the message
            // names DATABASE_URL, the variable the connection string is expected to come from.
            if (string.IsNullOrWhiteSpace(options.PostgresConnectionString))
            {
                throw new InvalidOperationException("Postgres provider requires DATABASE_URL.");
            }

            // The model snapshot is generated at design time, which always uses SQLite, so its
            // column types never equal Npgsql's and EF would report pending model changes.
            builder.UseNpgsql(options.PostgresConnectionString)
                .ConfigureWarnings(warnings => warnings.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));
            // Migration SQL for Postgres is produced by CellNpgsqlMigrationsSqlGenerator in place
            // of EF's default generator.
            builder.ReplaceService<Microsoft.EntityFrameworkCore.Migrations.IMigrationsSqlGenerator, CellNpgsqlMigrationsSqlGenerator>();
            return;
        }

        // A bare file name such as "dramenex.db" gives an empty directory, so nothing is created
        // and the file resolves against the current directory.
        var directory = Path.GetDirectoryName(options.DatabasePath);

        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // ForeignKeys=true turns on SQLite's foreign key enforcement for each connection, which
        // the cascade and restrict rules above depend on; Pooling reuses opened connections.
        var connectionString = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = options.DatabasePath,
            Pooling = true,
            ForeignKeys = true,
        }.ToString();

        builder.UseSqlite(connectionString);
        // Migration SQL for SQLite goes through CellSqliteMigrationsSqlGenerator.
        builder.ReplaceService<Microsoft.EntityFrameworkCore.Migrations.IMigrationsSqlGenerator, CellSqliteMigrationsSqlGenerator>();
        // Runs last, so a test hook can override any setting made above.
        TestSqliteConfiguration?.Invoke(builder);
    }

    /// <summary>
    /// Static, so once set it applies to every later SQLite Configure call in the process until
    /// cleared.
    /// </summary>
    internal static Action<DbContextOptionsBuilder>? TestSqliteConfiguration { get; set; }
}
