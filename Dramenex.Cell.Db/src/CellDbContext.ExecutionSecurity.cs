/*
 * Configures the Entity Framework Core model for four security records in the cell schema:
 * execution grants, provider credential leases, project intelligence read grants and project
 * intelligence session execution grants. ConfigureExecutionSecurity registers all four on the
 * given ModelBuilder. Each block maps a table, adds database check constraints, keys, column
 * limits, indexes and cascade-deleting relations. Every relation except the plain account link
 * carries AccountId inside a composite foreign key, so a row can only point at principals,
 * projects, workspaces, sessions, environments or provider accounts of its own account. Timestamp
 * columns go through the shared Iso and NullableIso helpers of the partial context.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

/// <summary>Cell schema that groups project execution work by account and project.</summary>
public sealed partial class CellDbContext : DbContext
{
    // Execution relations use account-prefixed composite keys so that every grant and lease stays within its account.
    private static void ConfigureExecutionSecurity(ModelBuilder modelBuilder)
    {
        // Each execution grant row ties a client principal to an execution environment, project,
        // workspace and session of one account. It keeps its token and nonce as 64-character hash
        // columns.
        modelBuilder.Entity<CellExecutionGrant>(entity =>
        {
            entity.ToTable("execution_grants", table =>
            {
                // The 5 to 200 length bounds back up the HasMaxLength(200) settings below. The
                // column size caps the upper end, and only this check rejects ids shorter than
                // five characters, for example a four-character AccountId.
                table.HasCheckConstraint("CK_execution_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
                // The composite client principal foreign key includes ClientPrincipalKind, so with
                // this check a grant can only reference a principal whose Kind is exactly
                // 'client'. This table sets no default for the kind, so the writer must supply
                // 'client' or the insert fails.
                table.HasCheckConstraint("CK_execution_grants_client_kind", "\"ClientPrincipalKind\" = 'client'");
                // Both hashes must be exactly 64 characters and must differ within a row. The
                // unique indexes below work per column, so this check is what stops a row from
                // reusing its token hash as its nonce hash.
                table.HasCheckConstraint("CK_execution_grants_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");
                // AllowedOperationsJson must be longer than two characters, while AllowedRootsJson
                // and ProviderLeaseIdsJson may be as short as two. All three are also required, so
                // null is rejected before this check runs.
                table.HasCheckConstraint("CK_execution_grants_payload", "length(\"AllowedOperationsJson\") > 2 AND length(\"AllowedRootsJson\") >= 2 AND length(\"ProviderLeaseIdsJson\") >= 2");
                // The fencing token is stored as BIGINT and may be zero but never negative.
                table.HasCheckConstraint("CK_execution_grants_fence", "\"WriterFencingToken\" >= 0");
                // All four version counters start at 1, so a row written with 0 in any of them is
                // rejected by the database.
                table.HasCheckConstraint("CK_execution_grants_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"ClientCredentialVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                // Expiry must be strictly after issue, so a grant with ExpiresAt equal to IssuedAt
                // fails. Revocation is all-or-nothing: either RevokedAt and RevocationReason are
                // both null, or RevokedAt is set (not before IssuedAt) together with a non-empty
                // reason. Setting only one of them fails the check.
                table.HasCheckConstraint("CK_execution_grants_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");
            });
            entity.HasKey(grant => grant.Id);
            // The alternate key (AccountId, Id) gives other relations an account-prefixed key to
            // target. It has the same shape this file uses when pointing at sessions, projects and
            // environments.
            entity.HasAlternateKey(grant => new { grant.AccountId, grant.Id });
            entity.Property(grant => grant.Id).HasMaxLength(200);
            entity.Property(grant => grant.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.ClientPrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.ClientPrincipalKind).HasMaxLength(20).IsRequired();
            entity.Property(grant => grant.ExecutionEnvironmentId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.SessionId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.TokenHash).HasMaxLength(64).IsRequired();
            entity.Property(grant => grant.NonceHash).HasMaxLength(64).IsRequired();
            entity.Property(grant => grant.AllowedOperationsJson).IsRequired();
            entity.Property(grant => grant.AllowedRootsJson).IsRequired();
            entity.Property(grant => grant.ProviderLeaseIdsJson).IsRequired();
            entity.Property(grant => grant.WriterFencingToken).HasColumnType("BIGINT");
            entity.Property(grant => grant.RevocationReason).HasMaxLength(300);
            // Token and nonce hashes are each unique across the whole table, not only within an
            // account, so a lookup by hash alone finds at most one grant.
            entity.HasIndex(grant => grant.TokenHash).IsUnique();
            entity.HasIndex(grant => grant.NonceHash).IsUnique();
            // These three indexes lead with AccountId and end with ExpiresAt. Queries that filter
            // one account's grants by environment, session or client principal can therefore also
            // range over expiry through the index.
            entity.HasIndex(grant => new { grant.AccountId, grant.ExecutionEnvironmentId, grant.ExpiresAt });
            entity.HasIndex(grant => new { grant.AccountId, grant.SessionId, grant.ExpiresAt });
            entity.HasIndex(grant => new { grant.AccountId, grant.ClientPrincipalId, grant.ExpiresAt });
            // IssuedAt and ExpiresAt go through the shared Iso helper. RevokedAt uses NullableIso
            // because it stays null until revocation, as the lifecycle check requires.
            Iso(entity.Property(grant => grant.IssuedAt));
            Iso(entity.Property(grant => grant.ExpiresAt));
            NullableIso(entity.Property(grant => grant.RevokedAt));
            // Deleting the account cascades to its grants through this plain AccountId link. The
            // composite links below cascade too, so removing a referenced principal, environment,
            // project, workspace or session also deletes the grant.
            entity.HasOne(grant => grant.Account).WithMany(account => account.ExecutionGrants)
                .HasForeignKey(grant => grant.AccountId).OnDelete(DeleteBehavior.Cascade);
            // The key includes ClientPrincipalKind, so the target principal must match on account,
            // id and kind. Together with the kind check above, a grant can never point at a
            // principal of another account or of a kind other than 'client'.
            entity.HasOne(grant => grant.ClientPrincipal).WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.ClientPrincipalId, grant.ClientPrincipalKind })
                .HasPrincipalKey(principal => new { principal.AccountId, principal.Id, principal.Kind })
                .HasConstraintName("FK_execution_grant_client_principal").OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(grant => grant.ExecutionEnvironment).WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.ExecutionEnvironmentId })
                .HasPrincipalKey(environment => new { environment.AccountId, environment.Id })
                .HasConstraintName("FK_execution_grant_execution_environment").OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(grant => grant.Project).WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.ProjectId })
                .HasPrincipalKey(project => new { project.AccountId, project.Id })
                .HasConstraintName("FK_execution_grant_project").OnDelete(DeleteBehavior.Cascade);
            // The workspace link shares both AccountId and ProjectId with the project link above,
            // so the workspace must belong to the project the grant names. A grant naming project
            // A with a workspace of project B has no matching workspace key and is rejected.
            entity.HasOne(grant => grant.Workspace).WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.WorkspaceId, grant.ProjectId })
                .HasPrincipalKey(workspace => new { workspace.AccountId, workspace.Id, workspace.ProjectId })
                .HasConstraintName("FK_execution_grant_workspace").OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(grant => grant.Session).WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.SessionId })
                .HasPrincipalKey(session => new { session.AccountId, session.Id })
                .HasConstraintName("FK_execution_grant_session").OnDelete(DeleteBehavior.Cascade);
        });

        // Provider credential leases follow the grant pattern. They also reference a provider
        // account, hold a sealed credential and record when the lease is claimed.
        modelBuilder.Entity<CellProviderCredentialLease>(entity =>
        {
            entity.ToTable("provider_credential_leases", table =>
            {
                // ProviderAccountId and SessionId need only one character here, unlike the
                // five-character minimum on Id, AccountId, ClientPrincipalId and, in the next
                // check, ExecutionEnvironmentId.
                table.HasCheckConstraint("CK_provider_credential_leases_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND \"ClientPrincipalKind\" = 'client' AND length(\"ProviderAccountId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");
                table.HasCheckConstraint("CK_provider_credential_leases_target", "length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
                table.HasCheckConstraint("CK_provider_credential_leases_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");
                // SealedCredential is required and must be non-empty, so every lease row carries
                // some credential payload.
                table.HasCheckConstraint("CK_provider_credential_leases_sealed", "length(\"SealedCredential\") > 0");
                table.HasCheckConstraint("CK_provider_credential_leases_fence", "\"WriterFencingToken\" >= 0");
                table.HasCheckConstraint("CK_provider_credential_leases_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"ClientCredentialVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                // ClaimedAt, when set, must fall inside the inclusive window from IssuedAt to
                // ExpiresAt. For example, a lease issued at 10:00 and expiring at 10:05 accepts a
                // claim stamped 10:05 but not one stamped 10:06. Leases have no revocation reason
                // column, so RevokedAt alone marks revocation here.
                table.HasCheckConstraint("CK_provider_credential_leases_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"ClaimedAt\" IS NULL OR \"ClaimedAt\" BETWEEN \"IssuedAt\" AND \"ExpiresAt\") AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\")");
            });
            entity.HasKey(lease => lease.Id);
            entity.HasAlternateKey(lease => new { lease.AccountId, lease.Id });
            entity.Property(lease => lease.Id).HasMaxLength(200);
            entity.Property(lease => lease.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(lease => lease.ClientPrincipalId).HasMaxLength(200).IsRequired();
            // Here ClientPrincipalKind has a database default of 'client'. A lease inserted
            // without a kind therefore still satisfies the 'client' check and the composite
            // principal foreign key.
            entity.Property(lease => lease.ClientPrincipalKind).HasMaxLength(20).HasDefaultValue("client").IsRequired();
            entity.Property(lease => lease.ProviderAccountId).HasMaxLength(200).IsRequired();
            entity.Property(lease => lease.SessionId).HasMaxLength(200).IsRequired();
            entity.Property(lease => lease.ExecutionEnvironmentId).HasMaxLength(200).IsRequired();
            entity.Property(lease => lease.TokenHash).HasMaxLength(64).IsRequired();
            entity.Property(lease => lease.NonceHash).HasMaxLength(64).IsRequired();
            entity.Property(lease => lease.SealedCredential).IsRequired();
            // Model and Capability are optional and only length-capped; no check constraint covers
            // them.
            entity.Property(lease => lease.Model).HasMaxLength(300);
            entity.Property(lease => lease.Capability).HasMaxLength(120);
            entity.Property(lease => lease.WriterFencingToken).HasColumnType("BIGINT");
            entity.HasIndex(lease => lease.TokenHash).IsUnique();
            entity.HasIndex(lease => lease.NonceHash).IsUnique();
            entity.HasIndex(lease => new { lease.AccountId, lease.SessionId, lease.ExpiresAt });
            entity.HasIndex(lease => new { lease.AccountId, lease.ExecutionEnvironmentId, lease.ExpiresAt });
            // The extra provider account index lets one account's leases be found per provider
            // account and expiry, alongside the session, environment and client principal indexes.
            entity.HasIndex(lease => new { lease.AccountId, lease.ProviderAccountId, lease.ExpiresAt });
            entity.HasIndex(lease => new { lease.AccountId, lease.ClientPrincipalId, lease.ExpiresAt });
            Iso(entity.Property(lease => lease.IssuedAt));
            Iso(entity.Property(lease => lease.ExpiresAt));
            // ClaimedAt and RevokedAt use NullableIso because either may stay null for the whole
            // life of the lease.
            NullableIso(entity.Property(lease => lease.ClaimedAt));
            NullableIso(entity.Property(lease => lease.RevokedAt));
            entity.HasOne(lease => lease.Account).WithMany(account => account.ProviderCredentialLeases)
                .HasForeignKey(lease => lease.AccountId).OnDelete(DeleteBehavior.Cascade);
            // The provider account link is account-prefixed like the others, so a lease can only
            // draw on a provider account of its own account. Deleting that provider account
            // deletes its leases.
            entity.HasOne(lease => lease.ProviderAccount).WithMany()
                .HasForeignKey(lease => new { lease.AccountId, lease.ProviderAccountId })
                .HasPrincipalKey(account => new { account.AccountId, account.Id })
                .HasConstraintName("FK_provider_lease_provider_account").OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(lease => lease.ClientPrincipal).WithMany()
                .HasForeignKey(lease => new { lease.AccountId, lease.ClientPrincipalId, lease.ClientPrincipalKind })
                .HasPrincipalKey(principal => new { principal.AccountId, principal.Id, principal.Kind })
                .HasConstraintName("FK_provider_lease_client_principal").OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(lease => lease.Session).WithMany()
                .HasForeignKey(lease => new { lease.AccountId, lease.SessionId })
                .HasPrincipalKey(session => new { session.AccountId, session.Id })
                .HasConstraintName("FK_provider_lease_session").OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(lease => lease.ExecutionEnvironment).WithMany()
                .HasForeignKey(lease => new { lease.AccountId, lease.ExecutionEnvironmentId })
                .HasPrincipalKey(environment => new { environment.AccountId, environment.Id })
                .HasConstraintName("FK_provider_lease_execution_environment").OnDelete(DeleteBehavior.Cascade);
        });

        // Project intelligence read grants carry a single token hash and no nonce, fencing token
        // or version counters. They add an optional ParentGrantId and an AllowsChildSessions flag.
        modelBuilder.Entity<CellProjectIntelligenceReadGrant>(entity =>
        {
            entity.ToTable("project_intelligence_read_grants", table =>
            {
                // Project, workspace and session ids need at least one character, while the row,
                // account, principal and environment ids need five.
                table.HasCheckConstraint("CK_pi_read_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND \"ClientPrincipalKind\" = 'client' AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
                // Only the token hash is checked here: it must be exactly 64 characters, and the
                // unique index below makes it unique across the table.
                table.HasCheckConstraint("CK_pi_read_grants_hash", "length(\"TokenHash\") = 64");
                table.HasCheckConstraint("CK_pi_read_grants_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");
            });
            entity.HasKey(grant => grant.Id);
            entity.HasAlternateKey(grant => new { grant.AccountId, grant.Id });
            entity.Property(grant => grant.Id).HasMaxLength(200);
            entity.Property(grant => grant.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.ClientPrincipalId).HasMaxLength(200).IsRequired();
            // ClientPrincipalKind defaults to 'client' in the database and AllowsChildSessions
            // defaults to false. Rows inserted without these values still pass the identity check
            // and match the principal key.
            entity.Property(grant => grant.ClientPrincipalKind).HasMaxLength(20).HasDefaultValue("client").IsRequired();
            entity.Property(grant => grant.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.SessionId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.ExecutionEnvironmentId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.AllowsChildSessions).HasDefaultValue(false).IsRequired();
            // ParentGrantId is optional and capped at 200 characters. It is indexed with
            // AccountId, so rows naming the same parent in one account can be found together.
            entity.Property(grant => grant.ParentGrantId).HasMaxLength(200);
            entity.Property(grant => grant.TokenHash).HasMaxLength(64).IsRequired();
            entity.Property(grant => grant.RevocationReason).HasMaxLength(300);
            entity.HasIndex(grant => grant.TokenHash).IsUnique();
            entity.HasIndex(grant => new { grant.AccountId, grant.SessionId, grant.ExpiresAt });
            entity.HasIndex(grant => new { grant.AccountId, grant.ClientPrincipalId, grant.ExpiresAt });
            entity.HasIndex(grant => new { grant.AccountId, grant.ParentGrantId });
            Iso(entity.Property(grant => grant.IssuedAt));
            Iso(entity.Property(grant => grant.ExpiresAt));
            NullableIso(entity.Property(grant => grant.RevokedAt));
            // The account link cascades, and so does every composite link below. Deleting the
            // account, principal, project, workspace, session or environment therefore removes the
            // read grant.
            entity.HasOne(grant => grant.Account).WithMany(account => account.ProjectIntelligenceReadGrants)
                .HasForeignKey(grant => grant.AccountId).OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(grant => grant.ClientPrincipal).WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.ClientPrincipalId, grant.ClientPrincipalKind })
                .HasPrincipalKey(principal => new { principal.AccountId, principal.Id, principal.Kind })
                .HasConstraintName("FK_pi_read_grant_client_principal").OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(grant => grant.Project).WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.ProjectId })
                .HasPrincipalKey(project => new { project.AccountId, project.Id })
                .HasConstraintName("FK_pi_read_grant_project").OnDelete(DeleteBehavior.Cascade);
            // As with execution grants, the workspace key carries ProjectId, which ties the
            // workspace to the grant's project.
            entity.HasOne(grant => grant.Workspace).WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.WorkspaceId, grant.ProjectId })
                .HasPrincipalKey(workspace => new { workspace.AccountId, workspace.Id, workspace.ProjectId })
                .HasConstraintName("FK_pi_read_grant_workspace").OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(grant => grant.Session).WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.SessionId })
                .HasPrincipalKey(session => new { session.AccountId, session.Id })
                .HasConstraintName("FK_pi_read_grant_session").OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(grant => grant.ExecutionEnvironment).WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.ExecutionEnvironmentId })
                .HasPrincipalKey(environment => new { environment.AccountId, environment.Id })
                .HasConstraintName("FK_pi_read_grant_execution_environment").OnDelete(DeleteBehavior.Cascade);
        });

        // Session execution grants use the same account-scoped shape as read grants and add a
        // WorkItemId. Their relations are declared without navigation properties.
        modelBuilder.Entity<CellProjectIntelligenceSessionExecutionGrant>(entity =>
        {
            entity.ToTable("project_intelligence_session_execution_grants", table =>
            {
                // WorkItemId may be empty: its length bound starts at 0, and IsRequired below only
                // rules out null, so an empty string is a valid stored value.
                table.HasCheckConstraint("CK_pi_session_execution_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND \"ClientPrincipalKind\" = 'client' AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200 AND length(\"WorkItemId\") BETWEEN 0 AND 200");
                table.HasCheckConstraint("CK_pi_session_execution_grants_hash", "length(\"TokenHash\") = 64");
                table.HasCheckConstraint("CK_pi_session_execution_grants_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");
            });
            entity.HasKey(grant => grant.Id);
            entity.HasAlternateKey(grant => new { grant.AccountId, grant.Id });
            entity.Property(grant => grant.Id).HasMaxLength(200);
            entity.Property(grant => grant.AccountId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.ClientPrincipalId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.ClientPrincipalKind).HasMaxLength(20).HasDefaultValue("client").IsRequired();
            entity.Property(grant => grant.ProjectId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.WorkspaceId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.SessionId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.ExecutionEnvironmentId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.WorkItemId).HasMaxLength(200).IsRequired();
            entity.Property(grant => grant.TokenHash).HasMaxLength(64).IsRequired();
            entity.Property(grant => grant.RevocationReason).HasMaxLength(300);
            entity.HasIndex(grant => grant.TokenHash).IsUnique();
            entity.HasIndex(grant => new { grant.AccountId, grant.SessionId, grant.ExpiresAt });
            // This filtered unique index allows at most one unrevoked row per account and session.
            // Expiry does not count, so a grant past ExpiresAt with RevokedAt still null keeps
            // blocking a new one. The old row must be revoked, by setting RevokedAt and a reason,
            // before another grant for that session can be inserted. Revoked rows fall outside the
            // filter, so any number of them may remain.
            entity.HasIndex(grant => new { grant.AccountId, grant.SessionId })
                .IsUnique()
                .HasDatabaseName("IX_pi_session_execution_grant_one_active_per_session")
                .HasFilter("\"RevokedAt\" IS NULL");
            entity.HasIndex(grant => new { grant.AccountId, grant.ClientPrincipalId, grant.ExpiresAt });
            // HasOne with only a type and no navigation defines each relation in the database
            // without exposing entity properties. This account link gets no explicit constraint
            // name, so it uses the Entity Framework Core naming convention.
            entity.HasOne<CellAccount>().WithMany().HasForeignKey(grant => grant.AccountId).OnDelete(DeleteBehavior.Cascade);
            // The principal, project, workspace, session and environment links repeat the
            // account-prefixed composite keys used above, each with cascade delete.
            entity.HasOne<CellAuthPrincipal>().WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.ClientPrincipalId, grant.ClientPrincipalKind })
                .HasPrincipalKey(principal => new { principal.AccountId, principal.Id, principal.Kind })
                .HasConstraintName("FK_pi_session_execution_grant_client_principal")
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<CellProject>().WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.ProjectId })
                .HasPrincipalKey(project => new { project.AccountId, project.Id })
                .HasConstraintName("FK_pi_session_execution_grant_project")
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<CellWorkspace>().WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.WorkspaceId, grant.ProjectId })
                .HasPrincipalKey(workspace => new { workspace.AccountId, workspace.Id, workspace.ProjectId })
                .HasConstraintName("FK_pi_session_execution_grant_workspace")
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<CellSession>().WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.SessionId })
                .HasPrincipalKey(session => new { session.AccountId, session.Id })
                .HasConstraintName("FK_pi_session_execution_grant_session")
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<CellExecutionEnvironment>().WithMany()
                .HasForeignKey(grant => new { grant.AccountId, grant.ExecutionEnvironmentId })
                .HasPrincipalKey(environment => new { environment.AccountId, environment.Id })
                .HasConstraintName("FK_pi_session_execution_grant_execution_environment")
                .OnDelete(DeleteBehavior.Cascade);
            // IssuedAt and ExpiresAt use Iso, and the nullable RevokedAt uses NullableIso, as in
            // the other grant tables.
            Iso(entity.Property(grant => grant.IssuedAt));
            Iso(entity.Property(grant => grant.ExpiresAt));
            NullableIso(entity.Property(grant => grant.RevokedAt));
        });
    }
}
