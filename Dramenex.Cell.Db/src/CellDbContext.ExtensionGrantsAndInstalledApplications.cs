/*
 * Maps three entity types onto tables: per-account extension grants, applications installed on a
 * host instance, and per-account app entitlements. Each private static method takes the shared
 * ModelBuilder and configures one entity's table name, named SQL check constraints, column lengths
 * and types, indexes and, for the two account-owned tables, a cascading foreign key through the
 * Account navigation. The check constraints hold the real length bounds and id prefixes. Filtered
 * unique indexes keep rows unique where nullable columns would otherwise slip past a plain unique
 * index. The methods share no state, so their relative order does not matter.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// Configures the extension grant table: a grant ties an account to a package digest, a
    /// capability and a contribution, and may also carry event details.
    /// </summary>
    private static void ConfigureExtensionAccountGrants(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellExtensionAccountGrant>(entity =>
        {
            entity.ToTable("extension_account_grants", table =>
            {
                // Each id must start with the 'ceg_' prefix and stay within 5 to 200 characters,
                // so at least one character follows the prefix. PackageDigest here only needs 8 to
                // 200 characters and has no prefix rule.
                table.HasCheckConstraint(
                    "CK_extension_account_grants_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'ceg_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") BETWEEN 8 AND 200 AND length(\"Capability\") BETWEEN 1 AND 80 AND length(\"ContributionId\") BETWEEN 1 AND 200");
                // The event columns go together: either every listed column is NULL, or EventType,
                // ApplicationId, ComponentId, ExportIdentity and SchemaVersions are all set and
                // within their lengths. PublisherPackageId and PublisherKinds must be NULL in the
                // first case but may be NULL or set in the second. For example, a row with
                // EventType set and ComponentId NULL is rejected.
                table.HasCheckConstraint(
                    "CK_extension_account_grants_event",
                    "(\"EventType\" IS NULL AND \"ApplicationId\" IS NULL AND \"ComponentId\" IS NULL AND \"ExportIdentity\" IS NULL AND \"SchemaVersions\" IS NULL AND \"PublisherPackageId\" IS NULL AND \"PublisherKinds\" IS NULL) OR (\"EventType\" IS NOT NULL AND \"ApplicationId\" IS NOT NULL AND \"ComponentId\" IS NOT NULL AND \"ExportIdentity\" IS NOT NULL AND \"SchemaVersions\" IS NOT NULL AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"EventType\") BETWEEN 1 AND 160 AND length(\"ComponentId\") BETWEEN 1 AND 200 AND length(\"ExportIdentity\") BETWEEN 1 AND 80 AND length(\"SchemaVersions\") BETWEEN 3 AND 400)");
                // ScopeJson may be NULL; otherwise it must be valid JSON whose first character
                // after leading spaces are trimmed is '{'. So '{}' passes, but '[]' fails even
                // though it is valid JSON.
                table.HasCheckConstraint(
                    "CK_extension_account_grants_scope",
                    "\"ScopeJson\" IS NULL OR (length(\"ScopeJson\") BETWEEN 2 AND 4000 AND json_valid(\"ScopeJson\") AND substr(ltrim(\"ScopeJson\"), 1, 1) = '{')");
                // UpdatedAt may never be earlier than CreatedAt, so an update that writes an older
                // timestamp fails. ExpiresAt, when set, may not be earlier than CreatedAt either.
                table.HasCheckConstraint(
                    "CK_extension_account_grants_flags",
                    "\"Enabled\" IN (0, 1) AND \"Temporary\" IN (0, 1) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"ExpiresAt\" IS NULL OR \"ExpiresAt\" >= \"CreatedAt\")");
                // A row with RevokedAt set must have Enabled = 0, so RevokedAt has to be cleared
                // before a revoked grant can be enabled again. The audit text columns are either
                // NULL or 1 to 200 characters, which rules out empty strings.
                table.HasCheckConstraint(
                    "CK_extension_account_grants_audit",
                    "(\"RevokedAt\" IS NULL OR (\"Enabled\" = 0 AND \"RevokedAt\" >= \"CreatedAt\")) AND (\"GrantedAt\" IS NULL OR \"GrantedAt\" >= 0) AND (\"GrantedBy\" IS NULL OR length(\"GrantedBy\") BETWEEN 1 AND 200) AND (\"RevokedBy\" IS NULL OR length(\"RevokedBy\") BETWEEN 1 AND 200) AND (\"RevocationReason\" IS NULL OR length(\"RevocationReason\") BETWEEN 1 AND 200)");
            });

            entity.HasKey(row => row.Id);
            // Id alone is already the primary key, so the (AccountId, Id) pair is always unique.
            // EF Core backs an alternate key with a unique constraint and allows it as the target
            // of a relationship.
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PackageId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PackageDigest).HasMaxLength(200).IsRequired();
            entity.Property(row => row.Capability).HasMaxLength(80).IsRequired();
            entity.Property(row => row.ContributionId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200);
            entity.Property(row => row.ComponentId).HasMaxLength(200);
            entity.Property(row => row.ExportIdentity).HasMaxLength(80);
            entity.Property(row => row.EventType).HasMaxLength(160);
            entity.Property(row => row.SchemaVersions).HasMaxLength(400);
            entity.Property(row => row.PublisherPackageId).HasMaxLength(200);
            entity.Property(row => row.PublisherKinds).HasMaxLength(400);
            entity.Property(row => row.ScopeJson).HasMaxLength(4000);
            // Stored as an INTEGER so that the flags check can require exactly 0 or 1.
            entity.Property(row => row.Enabled).HasConversion<int>().HasColumnType("INTEGER");
            entity.Property(row => row.Temporary).HasConversion<int>().HasColumnType("INTEGER");
            entity.Property(row => row.ExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.GrantedBy).HasMaxLength(200);
            entity.Property(row => row.GrantedAt).HasColumnType("BIGINT");
            entity.Property(row => row.RevokedAt).HasColumnType("BIGINT");
            entity.Property(row => row.RevokedBy).HasMaxLength(200);
            entity.Property(row => row.RevocationReason).HasMaxLength(200);
            // Unique for event grants. The event check makes ApplicationId non-NULL whenever
            // EventType is set, so none of these key columns is NULL within the filter and a
            // duplicate always collides.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.PackageId,
                row.PackageDigest,
                row.Capability,
                row.ContributionId,
                row.EventType,
                row.ApplicationId
            })
                .IsUnique()
                .HasFilter("\"EventType\" IS NOT NULL")
                .HasDatabaseName("IX_extension_account_grants_Account_Package_Capability_App");
            // Companion index for grants without an event. There every event column is NULL, so
            // leaving those columns out of this key lets duplicates still collide.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.PackageId,
                row.PackageDigest,
                row.Capability,
                row.ContributionId
            })
                .IsUnique()
                .HasFilter("\"EventType\" IS NULL")
                .HasDatabaseName("IX_extension_account_grants_Account_Package_Capability_NoEvent");
            // Non-unique lookup index that leads with package and digest, followed by Enabled and
            // ExpiresAt.
            entity.HasIndex(row => new { row.PackageId, row.PackageDigest, row.Enabled, row.ExpiresAt })
                .HasDatabaseName("IX_extension_account_grants_Package_Enabled_ExpiresAt");
            // Deleting the referenced account row also deletes its grants.
            entity.HasOne(row => row.Account)
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .HasConstraintName("FK_extension_account_grants_account")
                .OnDelete(DeleteBehavior.Cascade);
        });
    }

    /// <summary>
    /// Configures installed applications, keyed by their own id. Each host instance may hold at
    /// most one row per ApplicationId.
    /// </summary>
    private static void ConfigureInstalledApplications(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellInstalledApplication>(entity =>
        {
            entity.ToTable("installed_applications", table =>
            {
                // HostInstanceId must be 20 to 80 characters and start with 'hst_'. Id must start
                // with 'iap_' and have at least one character after it.
                table.HasCheckConstraint(
                    "CK_installed_applications_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'iap_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"ApplicationId\") BETWEEN 1 AND 200");
                table.HasCheckConstraint(
                    "CK_installed_applications_origin",
                    "\"Origin\" IN ('product', 'extension-package')");
                table.HasCheckConstraint(
                    "CK_installed_applications_lifecycle",
                    "\"Lifecycle\" IN ('installed', 'disabled', 'quarantined')");
                // Origin decides the payload. A 'product' row has no package columns and may have
                // a ProductVersion. An 'extension-package' row needs a PackageId and a digest of
                // exactly 71 characters beginning 'sha256:', which leaves 64 characters after the
                // 7-character prefix, and must have no ProductVersion. For example, a product row
                // with PackageId set is rejected.
                table.HasCheckConstraint(
                    "CK_installed_applications_payload",
                    "(\"Origin\" = 'product' AND \"PackageId\" IS NULL AND \"PackageDigest\" IS NULL AND (\"ProductVersion\" IS NULL OR length(\"ProductVersion\") BETWEEN 1 AND 80)) OR (\"Origin\" = 'extension-package' AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:' AND \"ProductVersion\" IS NULL)");
                table.HasCheckConstraint(
                    "CK_installed_applications_timestamps",
                    "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
            });

            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.HostInstanceId).HasMaxLength(80).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200).IsRequired();
            // 32 characters fits both allowed origins; the longest, 'extension-package', has 17.
            entity.Property(row => row.Origin).HasMaxLength(32).IsRequired();
            entity.Property(row => row.PackageId).HasMaxLength(200);
            entity.Property(row => row.PackageDigest).HasMaxLength(200);
            entity.Property(row => row.ProductVersion).HasMaxLength(80);
            entity.Property(row => row.Lifecycle).HasMaxLength(24).IsRequired();
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            entity.HasIndex(row => new { row.HostInstanceId, row.ApplicationId })
                .IsUnique()
                .HasDatabaseName("IX_installed_applications_Host_Application");
            // Non-unique index that leads with HostInstanceId and then Lifecycle, with UpdatedAt
            // last.
            entity.HasIndex(row => new { row.HostInstanceId, row.Lifecycle, row.UpdatedAt })
                .HasDatabaseName("IX_installed_applications_Host_Lifecycle_UpdatedAt");
        });
    }

    /// <summary>
    /// Configures app entitlements, which grant an account a capability for an application from a
    /// package. The optional digest and contribution columns make uniqueness depend on which of
    /// them are NULL.
    /// </summary>
    private static void ConfigureAppEntitlements(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellAppEntitlement>(entity =>
        {
            entity.ToTable("app_entitlements", table =>
            {
                table.HasCheckConstraint(
                    "CK_app_entitlements_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'aet_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"Capability\") BETWEEN 1 AND 80");
                // PackageDigest is optional here, but when it is present it must follow the same
                // 71-character 'sha256:' form as installed extension packages. Enabled and the
                // timestamps follow the same rules as in the grant table.
                table.HasCheckConstraint(
                    "CK_app_entitlements_flags",
                    "\"Enabled\" IN (0, 1) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"ExpiresAt\" IS NULL OR \"ExpiresAt\" >= \"CreatedAt\") AND (\"PackageDigest\" IS NULL OR (length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:'))");
            });

            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).HasMaxLength(200);
            entity.Property(row => row.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.ApplicationId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PackageId).HasMaxLength(200).IsRequired();
            entity.Property(row => row.PackageDigest).HasMaxLength(200);
            entity.Property(row => row.Capability).HasMaxLength(80).IsRequired();
            entity.Property(row => row.ContributionId).HasMaxLength(200);
            entity.Property(row => row.Enabled).HasConversion<int>().HasColumnType("INTEGER");
            entity.Property(row => row.ExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            // Without a filter this index only rejects a duplicate when both PackageDigest and
            // ContributionId are non-NULL. The three filtered indexes below cover the other NULL
            // combinations.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.ApplicationId,
                row.PackageId,
                row.PackageDigest,
                row.Capability,
                row.ContributionId
            })
                .IsUnique()
                .HasDatabaseName("IX_app_entitlements_Account_App_Package_Capability");
            // NULLs never collide in a unique index, so rows lacking PackageDigest or
            // ContributionId are kept unique by the filtered companions below.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.ApplicationId,
                row.PackageId,
                row.Capability,
                row.ContributionId
            })
                .IsUnique()
                .HasFilter("\"PackageDigest\" IS NULL AND \"ContributionId\" IS NOT NULL")
                .HasDatabaseName("IX_app_entitlements_Account_App_Package_Capability_NoDigest");
            // Covers rows that have a digest but no contribution, leaving the NULL ContributionId
            // out of the key.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.ApplicationId,
                row.PackageId,
                row.PackageDigest,
                row.Capability
            })
                .IsUnique()
                .HasFilter("\"PackageDigest\" IS NOT NULL AND \"ContributionId\" IS NULL")
                .HasDatabaseName("IX_app_entitlements_Account_App_Package_Capability_NoContribution");
            // Covers rows where both columns are NULL. For example, two entitlements with the same
            // account, app, package and capability and no digest or contribution pass the
            // unfiltered index but collide here.
            entity.HasIndex(row => new
            {
                row.AccountId,
                row.ApplicationId,
                row.PackageId,
                row.Capability
            })
                .IsUnique()
                .HasFilter("\"PackageDigest\" IS NULL AND \"ContributionId\" IS NULL")
                .HasDatabaseName("IX_app_entitlements_Account_App_Package_Capability_NoDigestNoContribution");
            // Deleting the referenced account row also deletes its entitlements.
            entity.HasOne(row => row.Account)
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .HasConstraintName("FK_app_entitlements_account")
                .OnDelete(DeleteBehavior.Cascade);
        });
    }
}
