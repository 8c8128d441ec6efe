/*
 * Maps three entity types onto database tables through EF Core model configuration: contribution
 * configurations, their revision history, and provider application grants. Each configure method
 * sets column lengths, required flags, indexes, foreign keys and check constraints, so these rules
 * hold both in the EF model and in the schema built from it. Revisions point at their
 * configuration through the composite key (AccountId, Id), which ties every revision to the same
 * account as its parent row. All three tables delete their rows when the owning account is
 * deleted.
 */
using System;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// Configures the current-value table for contribution configurations and its revision table.
    /// Both builders only add to the model and return nothing.
    /// </summary>
    private static void ConfigureContributionConfigurations(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellContributionConfiguration>(entity =>
        {
            entity.ToTable("contribution_configurations", table =>
            {
                // Ids must start with the four-character prefix and carry at least one more
                // character, since the minimum length is 5. PackageDigest must be exactly 71
                // characters: the 7-character "sha256:" prefix plus 64 more. ResourceId may be an
                // empty string, while IsRequired below still rejects null.
                table.HasCheckConstraint(
                    "CK_contribution_configurations_identity",
                    """length("Id") BETWEEN 5 AND 200 AND substr("Id", 1, 4) = 'ccf_' AND length("AccountId") BETWEEN 5 AND 200 AND length("PackageId") BETWEEN 1 AND 200 AND length("PackageDigest") = 71 AND substr("PackageDigest", 1, 7) = 'sha256:' AND length("ContributionId") BETWEEN 1 AND 200 AND length("ConfigurationId") BETWEEN 1 AND 200 AND length("ResourceId") BETWEEN 0 AND 200""");
                // Scope and Origin are stored as plain strings, so the database rejects any value
                // outside these lists at insert or update time, not EF.
                table.HasCheckConstraint(
                    "CK_contribution_configurations_scope",
                    """
                    "Scope" IN ('installation', 'account', 'user', 'workspace', 'project', 'session')
                    """);
                table.HasCheckConstraint(
                    "CK_contribution_configurations_origin",
                    """
                    "Origin" IN ('user', 'builtin', 'system', 'migration', 'reset')
                    """);
                // UpdatedAt may equal CreatedAt, so a new row with both set to the same value
                // passes. A row whose UpdatedAt is earlier than its CreatedAt is refused. Revision
                // and SchemaVersion start at 1, never 0.
                table.HasCheckConstraint(
                    "CK_contribution_configurations_state",
                    """
                    "ValidationState" IN ('valid', 'invalid', 'pending-migration', 'incompatible', 'rolled-back') AND "SchemaVersion" >= 1 AND "Revision" >= 1 AND "CreatedAt" >= 0 AND "UpdatedAt" >= "CreatedAt"
                    """);
            });
            entity.HasKey(row => row.Id);
            // This alternate key is the principal key that revisions reference below. Without it
            // the composite foreign key on (AccountId, ConfigurationRowId) would have nothing to
            // bind to.
            entity.HasAlternateKey(row => new { row.AccountId, row.Id });
            entity.Property(row => row.Id)
                .HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.Scope)
                .HasMaxLength(24)
                .IsRequired();
            entity.Property(row => row.ResourceId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.PackageId)
                .HasMaxLength(200)
                .IsRequired();
            // The column allows 200 characters, but the identity check above pins every stored
            // digest to exactly 71.
            entity.Property(row => row.PackageDigest)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ContributionId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ConfigurationId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.SchemaJson)
                .IsRequired();
            entity.Property(row => row.NormalizedJson)
                .IsRequired();
            entity.Property(row => row.SecretSlotsJson)
                .HasMaxLength(4000)
                .IsRequired();
            entity.Property(row => row.Origin)
                .HasMaxLength(24)
                .IsRequired();
            entity.Property(row => row.ETag)
                .HasMaxLength(80)
                .IsRequired();
            entity.Property(row => row.ValidationState)
                .HasMaxLength(32)
                .IsRequired();
            entity.Property(row => row.ProjectId)
                .HasMaxLength(200);
            entity.Property(row => row.WorkspaceId)
                .HasMaxLength(200);
            entity.Property(row => row.SessionId)
                .HasMaxLength(200);
            entity.Property(row => row.PrincipalId)
                .HasMaxLength(200);
            // Timestamps are stored as 64-bit integers rather than date types, and the check
            // constraints compare them numerically.
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.Property(row => row.UpdatedAt).HasColumnType("BIGINT");
            // Allows one row per binding: the same account, scope, resource, package, digest,
            // contribution and configuration id cannot appear twice. A different PackageDigest for
            // the same package counts as a separate binding and gets its own row.
            entity.HasIndex(row => new { row.AccountId, row.Scope, row.ResourceId, row.PackageId, row.PackageDigest, row.ContributionId, row.ConfigurationId })
                .IsUnique()
                .HasDatabaseName("IX_contribution_configurations_Account_Scope_Binding");
            // Covers lookups that filter by account and then range over or sort on UpdatedAt.
            entity.HasIndex(row => new { row.AccountId, row.UpdatedAt })
                .HasDatabaseName("IX_contribution_configurations_Account_UpdatedAt");
            // Deleting the account removes its configuration rows, and through the revision
            // foreign key below, their revisions too.
            entity.HasOne(row => row.Account)
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .HasConstraintName("FK_contribution_configurations_account")
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Each revision row holds the configuration's schema and normalized JSON, secret slot
        // list, origin and validation state at a numbered revision.
        modelBuilder.Entity<CellContributionConfigurationRevision>(entity =>
        {
            entity.ToTable("contribution_configuration_revisions", table =>
            {
                table.HasCheckConstraint(
                    "CK_contribution_configuration_revisions_identity",
                    """length("Id") BETWEEN 5 AND 200 AND substr("Id", 1, 4) = 'ccr_' AND length("ConfigurationRowId") BETWEEN 5 AND 200 AND length("AccountId") BETWEEN 5 AND 200""");
                // The Origin and ValidationState lists repeat the ones on the configuration table.
                // A value added to one check but not the other would let a configuration hold a
                // state its revisions cannot record.
                table.HasCheckConstraint(
                    "CK_contribution_configuration_revisions_state",
                    """
                    "Revision" >= 1 AND "SchemaVersion" >= 1 AND "CreatedAt" >= 0 AND "Origin" IN ('user', 'builtin', 'system', 'migration', 'reset') AND "ValidationState" IN ('valid', 'invalid', 'pending-migration', 'incompatible', 'rolled-back')
                    """);
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id)
                .HasMaxLength(200);
            entity.Property(row => row.ConfigurationRowId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.SchemaJson)
                .IsRequired();
            entity.Property(row => row.NormalizedJson)
                .IsRequired();
            entity.Property(row => row.SecretSlotsJson)
                .HasMaxLength(4000)
                .IsRequired();
            entity.Property(row => row.Origin)
                .HasMaxLength(24)
                .IsRequired();
            entity.Property(row => row.ValidationState)
                .HasMaxLength(32)
                .IsRequired();
            entity.Property(row => row.ActorPrincipalId)
                .HasMaxLength(200);
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.HasIndex(row => row.AccountId);
            // Revision numbers are unique per configuration within an account. For example,
            // writing revision 3 twice for the same row fails with a constraint error.
            entity.HasIndex(row => new { row.AccountId, row.ConfigurationRowId, row.Revision })
                .IsUnique()
                .HasDatabaseName("IX_contribution_configuration_revisions_Row_Revision");
            // Because the foreign key includes AccountId, a revision can only reference a
            // configuration owned by the same account. A revision with account A that names a row
            // of account B finds no matching principal key.
            entity.HasOne(row => row.Configuration)
                .WithMany(row => row.Revisions)
                .HasForeignKey(row => new { row.AccountId, row.ConfigurationRowId })
                .HasPrincipalKey(row => new { row.AccountId, row.Id })
                .HasConstraintName("FK_contribution_configuration_revisions_configuration")
                .OnDelete(DeleteBehavior.Cascade);
            // Revisions also cascade directly from the account, alongside the cascade through
            // their configuration.
            entity.HasOne(row => row.Account)
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .HasConstraintName("FK_contribution_configuration_revisions_account")
                .OnDelete(DeleteBehavior.Cascade);
        });
    }

    /// <summary>
    /// Configures grants that link an account, a provider account and an application. The unique
    /// index below allows at most one grant for each such triple.
    /// </summary>
    private static void ConfigureProviderApplicationGrants(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellProviderApplicationGrant>(entity =>
        {
            entity.ToTable("provider_application_grants", table =>
            {
                // Ids carry the four-character prefix plus at least one more character. The
                // provider account and application ids must be non-empty and at most 200
                // characters.
                table.HasCheckConstraint(
                    "CK_provider_application_grants_identity",
                    """length("Id") BETWEEN 5 AND 200 AND substr("Id", 1, 4) = 'pag_' AND length("AccountId") BETWEEN 5 AND 200 AND length("ProviderAccountId") BETWEEN 1 AND 200 AND length("ApplicationId") BETWEEN 1 AND 200""");
                table.HasCheckConstraint(
                    "CK_provider_application_grants_timestamps",
                    """
                    "CreatedAt" >= 0
                    """);
            });
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id)
                .HasMaxLength(200);
            entity.Property(row => row.AccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ProviderAccountId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.ApplicationId)
                .HasMaxLength(200)
                .IsRequired();
            entity.Property(row => row.CreatedByApplicationId)
                .HasMaxLength(200);
            // The boolean is written to an integer column, true as 1 and false as 0.
            entity.Property(row => row.Enabled)
                .HasConversion<int>()
                .HasColumnType("INTEGER");
            // ExpiresAt has no check constraint here, while CreatedAt must be zero or more.
            entity.Property(row => row.ExpiresAt).HasColumnType("BIGINT");
            entity.Property(row => row.CreatedAt).HasColumnType("BIGINT");
            entity.HasIndex(row => new { row.AccountId, row.ProviderAccountId, row.ApplicationId })
                .IsUnique()
                .HasDatabaseName("IX_provider_application_grants_Account_Provider_App");
            entity.HasOne(row => row.Account)
                .WithMany()
                .HasForeignKey(row => row.AccountId)
                .HasConstraintName("FK_provider_application_grants_account")
                .OnDelete(DeleteBehavior.Cascade);
        });
    }
}
