/*
 * Maps integration accounts, their per-account ordering preferences and auto-model choices, and
 * three default pointers on accounts to relational tables. ConfigureIntegrations takes the
 * ModelBuilder and, per entity, names the table, adds SQL check constraints that tighten the
 * declared lengths, and wires composite foreign keys that pair AccountId with a child id so a
 * referenced row must belong to the same account. Deleting an account cascades to its
 * integrations, and deleting an integration cascades to its preference and auto-model rows.
 * Deleting a machine, project, workspace or session is restricted while a row points at it.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// Declaring composite principal keys here adds alternate keys on the machine, project,
    /// workspace and session entities, so changing those HasPrincipalKey lists changes those
    /// tables' keys too.
    /// </summary>
    private static void ConfigureIntegrations(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CellIntegrationAccount>(entity =>
        {
            entity.ToTable("integration_accounts", table =>
            {
                // SQL length() adds the lower bounds that HasMaxLength cannot express; for
                // example, a 4-character AccountId passes EF but is rejected by the database.
                table.HasCheckConstraint("CK_integration_accounts_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                // The column accepts any string up to 40 characters, so only this constraint keeps
                // the status to these four lowercase values.
                table.HasCheckConstraint("CK_integration_accounts_health", "\"HealthStatus\" IN ('healthy', 'degraded', 'error', 'unknown')");
                // UpdatedAt may never fall behind CreatedAt, so every update must keep or raise
                // it.
                table.HasCheckConstraint("CK_integration_accounts_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                table.HasCheckConstraint("CK_integration_accounts_provider", "length(\"Provider\") BETWEEN 1 AND 120");
                table.HasCheckConstraint("CK_integration_accounts_auth_method", "\"AuthMethodId\" IS NULL OR length(\"AuthMethodId\") BETWEEN 1 AND 64");
                // LastUsedAt must sit between CreatedAt and UpdatedAt. With CreatedAt 100 and
                // UpdatedAt 150, writing LastUsedAt 160 fails unless UpdatedAt is raised to at
                // least 160 in the same write.
                table.HasCheckConstraint("CK_integration_accounts_lifecycle", "(\"TokenExpiresAt\" IS NULL OR \"TokenExpiresAt\" >= 0) AND (\"LastUsedAt\" IS NULL OR \"LastUsedAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");
                table.HasCheckConstraint("CK_integration_accounts_transport", "\"Transport\" IS NULL OR length(\"Transport\") BETWEEN 1 AND 80");
            });
            entity.HasKey(integration => integration.Id);
            // Id alone is already unique, so this key adds no uniqueness. It exists as the
            // principal for the preference and auto-model foreign keys, which carry AccountId so
            // they cannot point at another account's integration.
            entity.HasAlternateKey(integration => new { integration.AccountId, integration.Id });
            entity.Property(integration => integration.Id).HasMaxLength(200);
            entity.Property(integration => integration.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(integration => integration.Provider).HasMaxLength(120).IsRequired();
            entity.Property(integration => integration.AuthMethodId).HasMaxLength(64);
            // The default is applied by the database when an insert omits the column.
            entity.Property(integration => integration.ScopesProviderObserved).HasDefaultValue(false);
            entity.Property(integration => integration.ModelsJson).HasColumnType("TEXT");
            entity.Property(integration => integration.Transport).HasMaxLength(80);
            entity.Property(integration => integration.MachineId).HasMaxLength(200);
            entity.Property(integration => integration.HealthStatus).HasMaxLength(40).IsRequired();
            entity.Property(integration => integration.TokenExpiresAt).HasColumnType("BIGINT");
            entity.Property(integration => integration.LastUsedAt).HasColumnType("BIGINT");
            entity.Property(integration => integration.CreatedAt).HasColumnType("BIGINT");
            entity.Property(integration => integration.UpdatedAt).HasColumnType("BIGINT");
            // Each of these indexes starts with AccountId, so they serve per-account filters; two
            // also end in UpdatedAt for recency ordering.
            entity.HasIndex(integration => new { integration.AccountId, integration.Provider, integration.UpdatedAt });
            entity.HasIndex(integration => new { integration.AccountId, integration.MachineId });
            entity.HasIndex(integration => new { integration.AccountId, integration.HealthStatus, integration.UpdatedAt });
            entity.HasOne(integration => integration.Account)
                .WithMany(account => account.IntegrationAccounts)
                .HasForeignKey(integration => integration.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
            // Matching on (AccountId, MachineId) against the machine's (AccountId, Id) keeps the
            // machine within the integration's own account. Restrict blocks deleting a machine
            // that is still referenced.
            entity.HasOne(integration => integration.Machine)
                .WithMany()
                .HasForeignKey(integration => new { integration.AccountId, integration.MachineId })
                .HasPrincipalKey(machine => new { machine.AccountId, machine.Id })
                .HasConstraintName("FK_integration_account_machine")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CellIntegrationPreference>(entity =>
        {
            entity.ToTable("integration_preferences", table =>
            {
                table.HasCheckConstraint("CK_integration_preferences_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"IntegrationAccountId\") BETWEEN 1 AND 200");
                table.HasCheckConstraint("CK_integration_preferences_position", "\"Position\" >= 0");
            });
            // The key allows at most one preference row per integration within an account.
            entity.HasKey(preference => new { preference.AccountId, preference.IntegrationAccountId });
            entity.Property(preference => preference.AccountId).HasMaxLength(200);
            entity.Property(preference => preference.IntegrationAccountId).HasMaxLength(200);
            // The unique index allows each Position only once per account. Combined with the check
            // constraint, positions are distinct non-negative numbers.
            entity.HasIndex(preference => new { preference.AccountId, preference.Position }).IsUnique();
            entity.HasOne(preference => preference.Account)
                .WithMany(account => account.IntegrationPreferences)
                .HasForeignKey(preference => preference.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
            // The cascade removes the preference row when its integration is deleted. This is in
            // addition to the cascade from the account.
            entity.HasOne(preference => preference.IntegrationAccount)
                .WithMany()
                .HasForeignKey(preference => new { preference.AccountId, preference.IntegrationAccountId })
                .HasPrincipalKey(integration => new { integration.AccountId, integration.Id })
                .HasConstraintName("FK_integration_preference_account")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CellIntegrationAutoModel>(entity =>
        {
            entity.ToTable("integration_auto_models", table =>
            {
                table.HasCheckConstraint("CK_integration_auto_models_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"IntegrationAccountId\") BETWEEN 1 AND 200");
                table.HasCheckConstraint("CK_integration_auto_models_model", "length(\"Model\") BETWEEN 1 AND 300");
            });
            // The key allows at most one auto-selected model per integration in an account.
            entity.HasKey(selection => new { selection.AccountId, selection.IntegrationAccountId });
            entity.Property(selection => selection.AccountId).HasMaxLength(200);
            entity.Property(selection => selection.IntegrationAccountId).HasMaxLength(200);
            entity.Property(selection => selection.Model).HasMaxLength(300).IsRequired();
            entity.HasOne(selection => selection.Account)
                .WithMany(account => account.IntegrationAutoModels)
                .HasForeignKey(selection => selection.AccountId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(selection => selection.IntegrationAccount)
                .WithMany()
                .HasForeignKey(selection => new { selection.AccountId, selection.IntegrationAccountId })
                .HasPrincipalKey(integration => new { integration.AccountId, integration.Id })
                .HasConstraintName("FK_integration_auto_model_account")
                .OnDelete(DeleteBehavior.Cascade);
        });

        // The project must belong to this account, because the account's own Id is matched against
        // the project's AccountId.
        modelBuilder.Entity<CellAccount>()
            .HasOne<CellProject>()
            .WithMany()
            .HasForeignKey(account => new { account.Id, account.DefaultProjectId })
            .HasPrincipalKey(project => new { project.AccountId, project.Id })
            .HasConstraintName("FK_account_default_project")
            .OnDelete(DeleteBehavior.Restrict);

        // The principal key includes ProjectId, so the default workspace must belong both to this
        // account and to the current default project. Changing DefaultProjectId therefore also
        // requires a matching DefaultWorkspaceId.
        modelBuilder.Entity<CellAccount>()
            .HasOne<CellWorkspace>()
            .WithMany()
            .HasForeignKey(account => new { account.Id, account.DefaultWorkspaceId, account.DefaultProjectId })
            .HasPrincipalKey(workspace => new { workspace.AccountId, workspace.Id, workspace.ProjectId })
            .HasConstraintName("FK_account_default_workspace")
            .OnDelete(DeleteBehavior.Restrict);

        // The default session must belong to the same account. Restrict keeps a session from being
        // deleted while it is the default.
        modelBuilder.Entity<CellAccount>()
            .HasOne<CellSession>()
            .WithMany()
            .HasForeignKey(account => new { account.Id, account.DefaultSessionId })
            .HasPrincipalKey(session => new { session.AccountId, session.Id })
            .HasConstraintName("FK_account_default_session")
            .OnDelete(DeleteBehavior.Restrict);
    }
}
