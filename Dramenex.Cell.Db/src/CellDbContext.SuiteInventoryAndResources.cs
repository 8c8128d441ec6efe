/*
 * Builds the Entity Framework Core model for six tables: product install receipts, product install
 * operations, suite host leases, and the suite resource references, grants and audit rows kept per
 * account. Each entity is mapped in its own block with a table name, check constraints, a key,
 * column lengths and types, and indexes. The three resource tables also get a cascading foreign
 * key to CellAccount. Every rule here sits in the database schema, so any row written through this
 * context, from any caller, has to satisfy it.
 */
using Microsoft.EntityFrameworkCore;
using Dramenex.Cell.Db.Entities;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext
{
    /// <summary>
    /// Adds the mappings to the ModelBuilder it receives. The method only configures and stores no
    /// state, so the order of the six entity blocks does not affect the resulting model.
    /// </summary>
    private static void ConfigureSuiteInventoryAndResources(ModelBuilder modelBuilder)
    {
        // Receipts record an installed artifact for an application on a host, one row per
        // installation generation.
        modelBuilder.Entity<CellProductInstallReceipt>(entity =>
        {
            entity.ToTable("product_install_receipts", table =>
            {
                // Each identity rule pairs a prefix check with a minimum length, so at least one
                // character must follow the prefix. For example, "pir_a" (length 5) passes, while
                // a bare "pir_" (length 4) fails. HostInstanceId needs 20 to 80 characters, and 80
                // matches the max length set below.
                table.HasCheckConstraint(
                    "CK_product_install_receipts_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'pir_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"ApplicationId\") BETWEEN 1 AND 200");
                table.HasCheckConstraint(
                    "CK_product_install_receipts_origin",
                    "\"Origin\" IN ('product', 'extension-package')");
                // A length of 71 leaves 64 characters after the 7-character "sha256:" prefix,
                // which is the length of a hex-encoded SHA-256 digest. Only the length and the
                // prefix are checked, not the characters themselves.
                table.HasCheckConstraint(
                    "CK_product_install_receipts_digest",
                    "length(\"ArtifactDigest\") = 71 AND substr(\"ArtifactDigest\", 1, 7) = 'sha256:'");
                table.HasCheckConstraint(
                    "CK_product_install_receipts_signer",
                    "length(\"TrustedSigner\") BETWEEN 1 AND 80");
                table.HasCheckConstraint(
                    "CK_product_install_receipts_lifecycle",
                    "\"Lifecycle\" IN ('installed', 'disabled', 'quarantined')");
                // Receipt generations start at 1, while operation generations below may be 0.
                table.HasCheckConstraint(
                    "CK_product_install_receipts_generation",
                    "\"InstallationGeneration\" >= 1 AND \"CreatedAt\" >= 0");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            // Max lengths size the columns, and the check constraints above narrow some of them
            // further. A change to one should be matched in the other.
            entity.Property(row => row.HostInstanceId).HasMaxLength(80).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Origin).HasMaxLength(32).IsRequired();
            entity.Property(row => row.ArtifactDigest).HasMaxLength(71).IsRequired();
            entity.Property(row => row.TrustedSigner).HasMaxLength(80).IsRequired();
            entity.Property(row => row.AttestationIdentityDigest).HasMaxLength(64);
            entity.Property(row => row.AttestationCanonicalizationVersion).HasColumnType("INTEGER");
            entity.Property(row => row.VerifiedAt).HasColumnType("BIGINT");
            entity.Property(row => row.InstalledRoot).HasMaxLength(2048);
            entity.Property(row => row.SignedAttestationJson).HasMaxLength(65536);
            entity.Property(row => row.PackageId).HasMaxLength(200);
            entity.Property(row => row.ProductVersion).HasMaxLength(80);
            entity.Property(row => row.ShellProtocol).HasMaxLength(80).IsRequired();
            entity.Property(row => row.PlatformProtocol).HasMaxLength(80).IsRequired();
            entity.Property(row => row.Lifecycle).HasMaxLength(24).IsRequired();
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            // The unique index allows at most one receipt per host, application and generation. A
            // new install therefore has to use a fresh generation number for the same host and
            // application.
            entity.HasIndex(row => new
                    { row.HostInstanceId, row.ApplicationId, row.InstallationGeneration })
                .IsUnique()
                .HasDatabaseName("IX_product_install_receipts_Host_App_Generation");
        });

        // Operations track each install, upgrade, rollback or remove through the started,
        // committed and aborted states.
        modelBuilder.Entity<CellProductInstallOperation>(entity =>
        {
            entity.ToTable("product_install_operations", table =>
            {
                // This identity rule checks only Id and HostInstanceId. ApplicationId is bounded
                // only by its 200-character max length.
                table.HasCheckConstraint(
                    "CK_product_install_operations_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'pio_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_'");
                table.HasCheckConstraint(
                    "CK_product_install_operations_op",
                    "\"Operation\" IN ('install', 'upgrade', 'rollback', 'remove')");
                table.HasCheckConstraint(
                    "CK_product_install_operations_state",
                    "\"State\" IN ('started', 'committed', 'aborted')");
                // Both generations may be 0, and UpdatedAt may never be earlier than CreatedAt, so
                // every update has to move the timestamp forward or keep it the same.
                table.HasCheckConstraint(
                    "CK_product_install_operations_generation",
                    "\"FromGeneration\" >= 0 AND \"ToGeneration\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.HostInstanceId).HasMaxLength(80).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Operation).HasMaxLength(24).IsRequired();
            entity.Property(row => row.State).HasMaxLength(24).IsRequired();
            // ReceiptId is a plain column here, with no relationship to product_install_receipts
            // configured.
            entity.Property(row => row.ReceiptId).HasMaxLength(200);
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            // This index is not unique, so the schema allows several operations in the same state,
            // including several started ones, for one host and application. It serves lookups by
            // host, application and state.
            entity.HasIndex(row => new
                    { row.HostInstanceId, row.ApplicationId, row.State })
                .HasDatabaseName("IX_product_install_operations_Host_App_State");
        });

        // A lease ties a host instance to a process graph id carrying the "spg_" prefix.
        modelBuilder.Entity<CellSuiteHostLease>(entity =>
        {
            entity.ToTable("suite_host_leases", table =>
            {
                table.HasCheckConstraint(
                    "CK_suite_host_leases_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'shl_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"ProcessGraphId\") BETWEEN 5 AND 200 AND substr(\"ProcessGraphId\", 1, 4) = 'spg_'");
                table.HasCheckConstraint(
                    "CK_suite_host_leases_generation",
                    "\"Generation\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.HostInstanceId).HasMaxLength(80).IsRequired();
            entity.Property(row => row.ProcessGraphId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            // The unique index on HostInstanceId limits each host to one lease row, so renewing a
            // lease means updating that row instead of inserting a new one.
            entity.HasIndex(row => row.HostInstanceId)
                .IsUnique()
                .HasDatabaseName("IX_suite_host_leases_Host");
        });

        // References record that an account holds a resource of a given kind, optionally with a
        // subject.
        modelBuilder.Entity<CellSuiteResourceReference>(entity =>
        {
            entity.ToTable("suite_resource_references", table =>
            {
                table.HasCheckConstraint(
                    "CK_suite_resource_references_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'srr_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Kind\") BETWEEN 1 AND 40 AND length(\"ResourceId\") BETWEEN 1 AND 200");
                // RemovedAt is optional, but when set it may not be earlier than CreatedAt, so a
                // removed row stays in the table with its removal time.
                table.HasCheckConstraint(
                    "CK_suite_resource_references_timestamps",
                    "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"RemovedAt\" IS NULL OR \"RemovedAt\" >= \"CreatedAt\")");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Kind).HasMaxLength(40).IsRequired();
            entity.Property(row => row.ResourceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.SubjectId).HasMaxLength(200);
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.RemovedAt).HasColumnType("BIGINT");
            // The unique key ignores RemovedAt. A removed reference still occupies its account,
            // kind and resource id, so the same reference cannot be inserted again as a second
            // row.
            entity.HasIndex(row => new { row.AccountId, row.Kind, row.ResourceId })
                .IsUnique()
                .HasDatabaseName("IX_suite_resource_references_Account_Kind_Id");
            // No navigation properties are declared. Deleting a CellAccount deletes its references
            // through the cascade.
            entity.HasOne<CellAccount>()
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_suite_resource_references_account");
        });

        // Grants give an application's principal access to one resource of one kind within an
        // account.
        modelBuilder.Entity<CellSuiteResourceGrant>(entity =>
        {
            entity.ToTable("suite_resource_grants", table =>
            {
                table.HasCheckConstraint(
                    "CK_suite_resource_grants_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'srg_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"PrincipalId\") BETWEEN 1 AND 200 AND length(\"Kind\") BETWEEN 1 AND 40 AND length(\"ResourceId\") BETWEEN 1 AND 200");
                // Enabled must be 0 or 1, generations start at 1, and an ExpiresAt that is set may
                // not be earlier than CreatedAt.
                table.HasCheckConstraint(
                    "CK_suite_resource_grants_flags",
                    "\"Enabled\" IN (0, 1) AND \"Generation\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"ExpiresAt\" IS NULL OR \"ExpiresAt\" >= \"CreatedAt\")");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Kind).HasMaxLength(40).IsRequired();
            entity.Property(row => row.ResourceId).HasMaxLength(200).IsRequired();
            // Enabled is converted to an int and stored in an INTEGER column, which is the value
            // the 0-or-1 check tests.
            entity.Property(row => row.Enabled).HasColumnType("INTEGER")
                .HasConversion<int>();
            entity.Property(row => row.ExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            // PrincipalId is not part of this unique key. As a result, each account, application,
            // kind and resource can have only one grant, whichever principal it names.
            entity.HasIndex(row =>
                    new { row.AccountId, row.ApplicationId, row.Kind, row.ResourceId })
                .IsUnique()
                .HasDatabaseName("IX_suite_resource_grants_Account_App_Kind_Id");
            // Deleting the account removes its grants through the cascade.
            entity.HasOne<CellAccount>()
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_suite_resource_grants_account");
        });

        // Audit rows carry only CreatedAt, with no UpdatedAt or removal column.
        modelBuilder.Entity<CellSuiteResourceAudit>(entity =>
        {
            entity.ToTable("suite_resource_audit", table =>
            {
                // Kind and ResourceId are required but are checked here only by their max lengths,
                // not by this constraint.
                table.HasCheckConstraint(
                    "CK_suite_resource_audit_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'sra_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Action\") BETWEEN 1 AND 40");
                table.HasCheckConstraint(
                    "CK_suite_resource_audit_timestamps",
                    "\"CreatedAt\" >= 0");
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Action).HasMaxLength(40).IsRequired();
            entity.Property(row => row.Kind).HasMaxLength(40).IsRequired();
            entity.Property(row => row.ResourceId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200);
            entity.Property(row => row.PrincipalId).HasMaxLength(200);
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            // The non-unique index on account and CreatedAt supports reading one account's audit
            // rows in time order. Rows with equal timestamps are allowed.
            entity.HasIndex(row => new { row.AccountId, row.CreatedAt })
                .HasDatabaseName("IX_suite_resource_audit_Account_CreatedAt");
            // Deleting the account also deletes its audit rows through the cascade, so the audit
            // trail is not kept after the account is gone.
            entity.HasOne<CellAccount>()
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_suite_resource_audit_account");
        });
    }
}
