/*
 * Maps two tables in the EF Core model: workflow package imports and workflow package exports. For
 * each it sets the table name, SQL check constraints, column lengths, keys, indexes and foreign
 * keys. ConfigureWorkflowPackages does all of this on the ModelBuilder it is given. The check
 * constraints repeat each column's maximum length and also add minimum lengths, fixed prefixes and
 * status rules. The partial class also exposes DbSets for run execution grants and provider
 * credential leases.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// Adds both entity mappings to the given builder and returns nothing; it has no effect until
    /// it is called with the builder used to create this context's model.
    /// </summary>
    private static void ConfigureWorkflowPackages(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellWorkflowPackageImport>(entity =>
        {
            // The constraints use SQL length and substr. An Id must start with the 9-character
            // 'wpimport_' and be at least 10 long, so 'wpimport_a' passes and a bare 'wpimport_'
            // fails. PackageDigest must be exactly 71 characters.
            entity.ToTable("workflow_package_imports", table => table
                .HasCheckConstraint(
                    "CK_workflow_package_imports_identity",
                    "length(\"Id\") BETWEEN 10 AND 200 AND substr(\"Id\", 1, 9) = 'wpimport_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 5 AND 200")
                .HasCheckConstraint(
                    "CK_workflow_package_imports_payload",
                    "length(\"PackageJson\") BETWEEN 2 AND 262144 AND length(\"RootDescriptorJson\") BETWEEN 2 AND 131072 AND length(\"PackageDigest\") = 71 AND length(\"PackageName\") BETWEEN 1 AND 256 AND length(\"RootIdentityKey\") BETWEEN 1 AND 1024")
                .HasCheckConstraint(
                    "CK_workflow_package_imports_state",
                    "\"Status\" IN ('staged', 'applied') AND \"Revision\" >= 1 AND ((\"Status\" = 'staged' AND \"AppliedDefinitionId\" IS NULL AND \"AppliedGraphJson\" IS NULL AND \"AppliedNodeIdMapJson\" IS NULL AND \"AppliedAt\" IS NULL) OR (\"Status\" = 'applied' AND \"AppliedDefinitionId\" IS NOT NULL AND \"AppliedGraphJson\" IS NOT NULL AND \"AppliedNodeIdMapJson\" IS NOT NULL AND \"AppliedAt\" IS NOT NULL))"));

            // Id alone is the primary key; the alternate key on (AccountId, Id) is unique because
            // Id already is, and lets another table point at an import through a composite
            // account-scoped foreign key.
            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200).IsRequired();
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PackageJson).HasMaxLength(262_144).IsRequired();
            entity.Property(row => row.PackageDigest).HasMaxLength(71).IsRequired();
            entity.Property(row => row.PackageName).HasMaxLength(256).IsRequired();
            entity.Property(row => row.RootIdentityKey).HasMaxLength(1024).IsRequired();
            entity.Property(row => row.RootDescriptorJson).HasMaxLength(131_072).IsRequired();
            entity.Property(row => row.Status).HasMaxLength(20).IsRequired();
            // EF adds the original Revision to the WHERE clause of each UPDATE and DELETE. If
            // another writer changed the row, no row matches and SaveChanges throws
            // DbUpdateConcurrencyException. EF does not raise the value itself, and the check
            // constraint keeps it at 1 or above.
            entity.Property(row => row.Revision).IsConcurrencyToken();
            entity.Property(row => row.ETag).HasMaxLength(200).IsRequired();
            // The four Applied columns are nullable here, but the state constraint ties them to
            // Status: 'staged' needs all four NULL and 'applied' needs all four set, so marking an
            // import applied must fill them in the same save.
            entity.Property(row => row.AppliedDefinitionId).HasMaxLength(200);
            entity.Property(row => row.AppliedGraphJson).HasMaxLength(262_144);
            entity.Property(row => row.AppliedNodeIdMapJson).HasMaxLength(32_768);
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.AppliedAt).HasColumnType("BIGINT");
            // Serves queries that filter by account and workspace and sort or range over
            // CreatedAt.
            entity.HasIndex(row => new { row.AccountId, row.WorkspaceId, row.CreatedAt });
            // Deleting the account row deletes its imports in the database.
            entity.HasOne<CellAccount>()
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .HasPrincipalKey(row => row.Id)
                .HasConstraintName("FK_workflow_package_imports_account")
                .OnDelete(DeleteBehavior.Cascade);
            // The composite key makes the import's ProjectId match its workspace's ProjectId, and
            // both must share the same AccountId. Deleting the workspace removes its imports.
            entity.HasOne<CellWorkspace>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.WorkspaceId, row.ProjectId })
                .HasPrincipalKey(row => new { row.AccountId, row.Id, row.ProjectId })
                .HasConstraintName("FK_workflow_package_imports_workspace")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellWorkflowPackageExport>(entity =>
        {
            // Export ids need the 'wpexport_' prefix plus at least one more character.
            // DefinitionId and VersionId must be 6 to 200 characters long.
            entity.ToTable("workflow_package_exports", table => table
                .HasCheckConstraint(
                    "CK_workflow_package_exports_identity",
                    "length(\"Id\") BETWEEN 10 AND 200 AND substr(\"Id\", 1, 9) = 'wpexport_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 5 AND 200 AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND length(\"VersionId\") BETWEEN 6 AND 200")
                .HasCheckConstraint(
                    "CK_workflow_package_exports_payload",
                    "length(\"PackageId\") BETWEEN 1 AND 127 AND length(\"PackageVersion\") BETWEEN 1 AND 64 AND length(\"ExportName\") BETWEEN 1 AND 128 AND \"InterfaceVersion\" >= 1 AND length(\"IdentityDigest\") = 71 AND length(\"ScopeKey\") BETWEEN 1 AND 220 AND length(\"DescriptorJson\") BETWEEN 2 AND 131072 AND length(\"PackageJson\") BETWEEN 2 AND 262144")
                .HasCheckConstraint(
                    "CK_workflow_package_exports_visibility",
                    "\"Visibility\" IN ('workspace', 'account') AND \"State\" IN ('active', 'revoked') AND ((\"State\" = 'active' AND \"RevokedAt\" IS NULL) OR (\"State\" = 'revoked' AND \"RevokedAt\" IS NOT NULL))"));

            entity.HasKey(row => row.Id);
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200).IsRequired();
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.DefinitionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.VersionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PackageId).HasMaxLength(127).IsRequired();
            entity.Property(row => row.PackageVersion).HasMaxLength(64).IsRequired();
            entity.Property(row => row.ExportName).HasMaxLength(128).IsRequired();
            entity.Property(row => row.IdentityDigest).HasMaxLength(71).IsRequired();
            entity.Property(row => row.ScopeKey).HasMaxLength(220).IsRequired();
            entity.Property(row => row.Visibility).HasMaxLength(20).IsRequired();
            entity.Property(row => row.DescriptorJson).HasMaxLength(131_072).IsRequired();
            entity.Property(row => row.PackageJson).HasMaxLength(262_144).IsRequired();
            entity.Property(row => row.State).HasMaxLength(20).IsRequired();
            // SourceImportId is optional, and no foreign key is configured for it here, so the
            // database does not check it against the imports table.
            entity.Property(row => row.SourceImportId).HasMaxLength(200);
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.RevokedAt).HasColumnType("BIGINT");
            // Within one account and ScopeKey, only one export may exist for a given package id,
            // package version, export name and interface version. A second insert with the same
            // six values fails with a unique index violation.
            entity.HasIndex(row => new { row.AccountId, row.ScopeKey, row.PackageId, row.PackageVersion, row.ExportName, row.InterfaceVersion })
                .IsUnique()
                .HasDatabaseName("UX_workflow_package_exports_scope_identity");
            // Serves lookups of an account's exports in one workspace by State.
            entity.HasIndex(row => new { row.AccountId, row.WorkspaceId, row.State });
            // Serves lookups of the exports built from a given published version.
            entity.HasIndex(row => new { row.AccountId, row.VersionId });
            entity.HasOne<CellAccount>()
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .HasPrincipalKey(row => row.Id)
                .HasConstraintName("FK_workflow_package_exports_account")
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<CellWorkspace>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.WorkspaceId, row.ProjectId })
                .HasPrincipalKey(row => new { row.AccountId, row.Id, row.ProjectId })
                .HasConstraintName("FK_workflow_package_exports_workspace")
                .OnDelete(DeleteBehavior.Cascade);
            // Unlike the account and workspace links, this one is Restrict. A definition cannot be
            // deleted while any export references it, so its exports must be removed first.
            entity.HasOne<CellWorkflowVNextDefinition>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.DefinitionId })
                .HasPrincipalKey(row => new { row.AccountId, row.Id })
                .HasConstraintName("FK_workflow_package_exports_definition")
                .OnDelete(DeleteBehavior.Restrict);
            // The same Restrict rule protects a published version that an export points to.
            entity.HasOne<CellWorkflowVNextPublishedVersion>()
                .WithMany()
                .HasForeignKey(row => new { row.AccountId, row.VersionId })
                .HasPrincipalKey(row => new { row.AccountId, row.Id })
                .HasConstraintName("FK_workflow_package_exports_version")
                .OnDelete(DeleteBehavior.Restrict);
        });
    }

    /// <summary>
    /// Each read of the property calls Set&lt;T&gt;(), so there is no backing field for it.
    /// </summary>
    public DbSet<CellWorkflowRunExecutionGrant> WorkflowRunExecutionGrants => Set<CellWorkflowRunExecutionGrant>();

    public DbSet<CellWorkflowRunProviderCredentialLease> WorkflowRunProviderCredentialLeases => Set<CellWorkflowRunProviderCredentialLease>();
}
