/*
 * Maps the cell database's accounts, authentication records, sessions, workspaces, service catalog
 * and execution environment profiles onto relational tables with Entity Framework Core. Each DbSet
 * exposes one entity set. OnModelCreating sets the table names, keys, relationships, delete
 * behavior and database check constraints. Most authentication rows hang off an account. Any row
 * that names a principal does so through the three-part key of AccountId, principal Id and Kind,
 * so the kind stored on the referencing row must match the principal's own. Execution environment
 * rows all share a four-part profile key that ends in a Generation number.
 */
using Dramenex.Cell.Db.Entities;
using Dramenex.ControlPlane.Workspace;
using Dramenex.Contracts.Execution;
using Dramenex.ServiceCatalog;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public class CellDbContext : DbContext
{
    /// <summary>
    /// Takes all provider and connection settings from the injected options and passes them to
    /// DbContext unchanged.
    /// </summary>
    public CellDbContext(DbContextOptions<CellDbContext> options)
        : base(options) { }

    /// <summary>
    /// The null-forgiving initializers only silence nullable warnings, because the DbContext base
    /// class assigns these set properties when the context is constructed.
    /// </summary>
    public DbSet<AuthAccount> Accounts { get; set; } = null!;
    public DbSet<AuthAccountSettings> AccountSettings { get; set; } = null!;
    public DbSet<AuthCredential> Credentials { get; set; } = null!;
    public DbSet<AuthChallenge> Challenges { get; set; } = null!;
    public DbSet<AuthRefreshToken> RefreshTokens { get; set; } = null!;
    public DbSet<AuthPrincipal> Principals { get; set; } = null!;
    public DbSet<AuthOwnedIdentity> OwnedIdentities { get; set; } = null!;
    public DbSet<AuthSession> Sessions { get; set; } = null!;
    public DbSet<AuthSessionRevocation> SessionRevocations { get; set; } = null!;
    public DbSet<AuthSessionCapsule> SessionCapsules { get; set; } = null!;
    public DbSet<AuthRecoveryPolicy> RecoveryPolicies { get; set; } = null!;
    public DbSet<AuthMachineDelegation> MachineDelegations { get; set; } = null!;
    public DbSet<ProjectMachineMembership> MachineMemberships { get; set; } = null!;
    public DbSet<MachineMembershipProjectCapabilityIndex> MachineMembershipProjectIndex { get; set; } = null!;
    public DbSet<ProjectWorkspace> Workspaces { get; set; } = null!;
    public DbSet<ServiceInstallation> ServiceInstallations { get; set; } = null!;
    public DbSet<ServiceInstance> ServiceInstances { get; set; } = null!;
    public DbSet<ServiceInitializationAttempt> ServiceInitializationAttempts { get; set; } = null!;
    public DbSet<ServiceHealthCheck> ServiceHealthChecks { get; set; } = null!;
    public DbSet<ProjectDependency> ProjectDependencies { get; set; } = null!;
    public DbSet<ServicePermission> ServicePermissions { get; set; } = null!;
    public DbSet<ResourceReservation> ResourceReservations { get; set; } = null!;
    public DbSet<ExecutionEnvironmentProfile> ExecutionEnvironmentProfiles { get; set; } = null!;
    public DbSet<ExecutionEnvironmentMount> ExecutionEnvironmentMounts { get; set; } = null!;
    public DbSet<ExecutionEnvironmentSecretRoute> ExecutionEnvironmentSecretRoutes { get; set; } = null!;
    public DbSet<ExecutionEnvironmentEnvValue> ExecutionEnvironmentEnvValues { get; set; } = null!;
    public DbSet<ExecutionEnvironmentAssignment> ExecutionEnvironmentAssignments { get; set; } = null!;
    public DbSet<ExecutionEnvironmentPublishedScriptSnapshot> ExecutionEnvironmentPublishedScriptSnapshots { get; set; } = null!;

    /// <summary>
    /// Check constraint strings here are raw SQL that reach the database only through migrations,
    /// so editing one changes nothing in an existing database until a migration carries the change.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AuthAccount>(entity =>
        {
            entity.ToTable("accounts", t =>
            {
                // The database refuses ids shorter than 5 or longer than 200 characters, so a
                // 4-character id such as "acct" fails on insert even if the application accepted
                // it.
                t.HasCheckConstraint("CK_accounts_id", "length(\"Id\") BETWEEN 5 AND 200");
                // The creation time is compared with the database clock on every insert or update,
                // so a value stamped by a client whose clock runs ahead can make the write fail.
                t.HasCheckConstraint("CK_accounts_created", "\"CreatedAt\" <= CURRENT_TIMESTAMP");
            });
            entity.HasKey(e => e.Id);
        });

        modelBuilder.Entity<AuthAccountSettings>(entity =>
        {
            entity.ToTable("account_settings", t =>
            {
                // Lifetimes are bounded per account: 1 to 30 minutes for access tokens, 1 to 90
                // days for refresh tokens and 1 to 10 minutes for challenges. A setting of 45
                // access-token minutes, or 0 for any of them, is rejected.
                t.HasCheckConstraint("CK_account_settings_access_lifetime", "\"AccessTokenLifetimeMinutes\" BETWEEN 1 AND 30");
                t.HasCheckConstraint("CK_account_settings_refresh_lifetime", "\"RefreshTokenLifetimeDays\" BETWEEN 1 AND 90");
                t.HasCheckConstraint("CK_account_settings_challenge_lifetime", "\"ChallengeLifetimeMinutes\" BETWEEN 1 AND 10");
            });
            // Settings reuse the account's id as their own primary key, which makes the link
            // strictly one-to-one, and deleting the account deletes its settings row.
            entity.HasKey(e => e.AccountId);
            entity.HasOne(e => e.Account).WithOne(a => a.Settings).HasForeignKey<AuthAccountSettings>(e => e.AccountId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<AuthPrincipal>(entity =>
        {
            entity.ToTable("auth_principals", t =>
            {
                t.HasCheckConstraint("CK_auth_principals_id", "length(\"Id\") BETWEEN 5 AND 200");
                t.HasCheckConstraint("CK_auth_principals_account", "length(\"AccountId\") BETWEEN 5 AND 200");
                // Status is a closed set of three lowercase strings, so any other spelling,
                // including 'Active', fails the check.
                t.HasCheckConstraint("CK_auth_principals_status", "\"Status\" = 'active' OR \"Status\" = 'suspended' OR \"Status\" = 'retired'");
            });
            // Because Kind is part of the key, one account may hold two principals with the same
            // Id as long as their Kind values differ. Every foreign key to principals in this
            // model therefore supplies all three columns.
            entity.HasKey(p => new { p.AccountId, p.Id, p.Kind });
            entity.HasOne(p => p.Account).WithMany(a => a.Principals).HasForeignKey(p => p.AccountId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<AuthMachineDelegation>(entity =>
        {
            entity.ToTable("machine_delegations", t =>
            {
                // A delegation lasts at least 5 and at most 86400 seconds (24 hours), so a value
                // of 0 or 100000 fails.
                t.HasCheckConstraint("CK_machine_delegation_duration", "\"EffectiveDurationSeconds\" BETWEEN 5 AND 86400");
                // Both credential strings must be 8 to 4096 characters long, and a single failing
                // side rejects the whole row.
                t.HasCheckConstraint("CK_machine_delegation_credentials", "length(\"ApprovedMachineCredential\") BETWEEN 8 AND 4096 AND length(\"RootMachineCredential\") BETWEEN 8 AND 4096");
                // The comparison is strict, so a grant whose GrantedAt and ExpiresAt fall in the
                // same second is refused.
                t.HasCheckConstraint("CK_machine_delegation_times", "\"GrantedAtUnixSeconds\" < \"ExpiresAtUnixSeconds\"");
                t.HasCheckConstraint("CK_machine_delegation_status", "\"Status\" = 'issued' OR \"Status\" = 'claimed' OR \"Status\" = 'expired' OR \"Status\" = 'suppressed'");
            });
            entity.HasKey(d => d.DelegationId);
            entity.HasOne(d => d.Account).WithMany().HasForeignKey(d => d.AccountId).OnDelete(DeleteBehavior.Cascade);
            // All three principal references reuse the delegation's AccountId, so the approving,
            // root and approved principals must belong to the same account. Restrict makes the
            // database refuse to delete a principal while a delegation still names it.
            entity.HasOne(d => d.ApprovingPrincipal).WithMany().HasForeignKey(d => new { d.AccountId, d.ApprovingPrincipalId, d.ApprovingPrincipalKind }).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(d => d.RootPrincipal).WithMany().HasForeignKey(d => new { d.AccountId, d.RootPrincipalId, d.RootPrincipalKind }).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne(d => d.ApprovedPrincipal).WithMany().HasForeignKey(d => new { d.AccountId, d.ApprovedPrincipalId, d.ApprovedPrincipalKind }).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<AuthOwnedIdentity>(entity =>
        {
            entity.ToTable("owned_identities", t =>
            {
                t.HasCheckConstraint("CK_owned_identities_id", "length(\"Id\") BETWEEN 5 AND 200");
                t.HasCheckConstraint("CK_owned_identities_created", "\"CreatedAt\" <= CURRENT_TIMESTAMP");
                // RetiredAt may stay null; once it is set, it must not be earlier than CreatedAt.
                t.HasCheckConstraint("CK_owned_identities_retired_after_create", "\"RetiredAt\" IS NULL OR \"RetiredAt\" >= \"CreatedAt\"");
            });
            entity.HasKey(i => i.Id);
            entity.HasOne(i => i.Account).WithMany(a => a.OwnedIdentities).HasForeignKey(i => i.AccountId).OnDelete(DeleteBehavior.Cascade);
            // Alongside the primary key on Id, this index keeps each identity unique within its
            // account.
            entity.HasIndex(i => new { i.AccountId, i.Id }).IsUnique();
            // Within one account, a principal, identified by its Id and Kind, can own at most one
            // identity.
            entity.HasIndex(i => new { i.AccountId, i.PrincipalId, i.PrincipalKind }).IsUnique();
        });

        modelBuilder.Entity<AuthSession>(entity =>
        {
            entity.ToTable("sessions", t =>
            {
                t.HasCheckConstraint("CK_sessions_id", "length(\"Id\") BETWEEN 5 AND 200");
                t.HasCheckConstraint("CK_sessions_account", "length(\"AccountId\") BETWEEN 5 AND 200");
                // Only 'human' and 'machine' are accepted. Because the value also forms part of
                // the principal foreign key, it has to equal the referenced principal's Kind.
                t.HasCheckConstraint("CK_sessions_kind", "\"PrincipalKind\" = 'human' OR \"PrincipalKind\" = 'machine'");
                // Session status is limited to these five lowercase values; any other string fails
                // on write.
                t.HasCheckConstraint("CK_sessions_status", "\"Status\" = 'pending' OR \"Status\" = 'active' OR \"Status\" = 'expired' OR \"Status\" = 'revoked' OR \"Status\" = 'failed'");
                t.HasCheckConstraint("CK_sessions_created", "\"CreatedAt\" <= CURRENT_TIMESTAMP");
            });
            entity.HasKey(s => s.Id);
            entity.HasOne(s => s.Account).WithMany().HasForeignKey(s => s.AccountId).OnDelete(DeleteBehavior.Cascade);
            // Restrict stops a principal from being deleted while any session still points at it.
            // The sessions themselves are removed with their account through the cascade on the
            // line above.
            entity.HasOne(s => s.Principal).WithMany().HasForeignKey(s => new { s.AccountId, s.PrincipalId, s.PrincipalKind }).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<AuthSessionRevocation>(entity =>
        {
            // The reason values are fixed strings, three of which carry a leading double dash
            // exactly as written, so 'revoke-all' without the dashes fails the check.
            entity.ToTable("session_revocations", t => t.HasCheckConstraint("CK_session_revocations_reason", "\"Reason\" = 'logout' OR \"Reason\" = '--revoke-session' OR \"Reason\" = '--revoke-principal' OR \"Reason\" = '--revoke-all'"));
            // Keying on the session's account and id allows at most one revocation row per
            // session, and that row is deleted together with its session.
            entity.HasKey(r => new { r.AccountId, r.SessionId });
            entity.HasOne(r => r.Session).WithMany().HasForeignKey(r => new { r.AccountId, r.SessionId }).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<AuthSessionCapsule>(entity =>
        {
            // The ciphertext length must be between 33 and 1048576, so an empty value or one of
            // length 32 is rejected.
            entity.ToTable("session_capsules", t => t.HasCheckConstraint("CK_session_capsules_blob", "length(\"Ciphertext\") BETWEEN 33 AND 1048576"));
            // Capsules are looked up by HandleHash rather than by session. The one-to-one link
            // gives each session at most one capsule, which is deleted along with it.
            entity.HasKey(c => c.HandleHash);
            entity.HasOne(c => c.Session).WithOne().HasForeignKey<AuthSessionCapsule>(c => new { c.AccountId, c.SessionId }).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<AuthRecoveryPolicy>(entity =>
        {
            // Each policy needs at least one trusted key, so a value of 0 fails.
            entity.ToTable("recovery_policies", t => t.HasCheckConstraint("CK_recovery_policies_min_trusted_keys", "\"MinTrustedKeys\" >= 1"));
            // The key leaves out PrincipalKind, so a principal Id gets a single recovery policy
            // within an account even when principals of different kinds share that Id.
            entity.HasKey(p => new { p.AccountId, p.PrincipalId });
            entity.HasOne(p => p.Account).WithMany().HasForeignKey(p => p.AccountId).OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(p => p.Principal).WithMany().HasForeignKey(p => new { p.AccountId, p.PrincipalId, p.PrincipalKind }).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ProjectWorkspace>(entity =>
        {
            // Any row whose status is not 'active' must carry a CreationId, while an active
            // workspace may leave it null.
            entity.ToTable("workspaces", t => t.HasCheckConstraint("CK_workspaces_creation", "\"Status\" = 'active' OR \"CreationId\" IS NOT NULL"));
            entity.HasKey(w => w.Id);
            // This filtered unique index allows only one active workspace per ProjectIdentity,
            // while any number of non-active rows may share the same identity.
            entity.HasIndex(w => w.ProjectIdentity).IsUnique().HasFilter("\"Status\" = 'active'");
        });

        modelBuilder.Entity<ProjectMachineMembership>(entity =>
        {
            entity.ToTable("machine_memberships", t =>
            {
                // The id, account and principal id lengths all use the same 5 to 200 bounds as the
                // auth tables, combined into a single constraint.
                t.HasCheckConstraint("CK_machine_memberships_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");
                // Together with the principal foreign key, which includes PrincipalKind, this
                // constraint ties every membership to a principal row whose Kind is 'machine'.
                t.HasCheckConstraint("CK_machine_memberships_kind", "\"PrincipalKind\" = 'machine'");
                t.HasCheckConstraint("CK_machine_memberships_root", "length(\"ProjectRoot\") > 0");
                // Priority is optional; when present it must be 0 or greater, so -1 fails.
                t.HasCheckConstraint("CK_machine_memberships_priority", "\"Priority\" IS NULL OR \"Priority\" >= 0");
                t.HasCheckConstraint("CK_machine_memberships_capabilities", "length(\"CapabilitiesJson\") > 0");
            });
            entity.HasKey(m => m.Id);
            // This unique (AccountId, Id) pair is the key that the project index table refers to
            // through HasPrincipalKey.
            entity.HasIndex(m => new { m.AccountId, m.Id }).IsUnique();
            // A principal can hold only one membership for a given project identity and root hash.
            entity.HasIndex(m => new { m.ProjectIdentity, m.ProjectRootHash, m.AccountId, m.PrincipalId, m.PrincipalKind }).IsUnique();
            entity.HasOne(m => m.Principal).WithMany().HasForeignKey(m => new { m.AccountId, m.PrincipalId, m.PrincipalKind }).HasConstraintName("FK_machine_membership_principal_kind").OnDelete(DeleteBehavior.Cascade);
            // This account link has no navigation property and deletes memberships directly along
            // with their account.
            entity.HasOne<AuthAccount>().WithMany().HasForeignKey(m => m.AccountId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<MachineMembershipProjectCapabilityIndex>(entity =>
        {
                entity.ToTable("machine_membership_project_index");
            // Each row records one Command for one membership under one project identity and root
            // hash, and the five-column key makes that combination unique.
            entity.HasKey(i => new { i.ProjectIdentity, i.ProjectRootHash, i.AccountId, i.MembershipId, i.Command });
            // Rows point at their membership through (AccountId, Id) rather than through its
            // single-column primary key, and they are deleted when the membership is deleted.
            entity.HasOne(i => i.Membership).WithMany().HasForeignKey(i => new { i.AccountId, i.MembershipId }).HasPrincipalKey(m => new { m.AccountId, m.Id }).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ServiceInstallation>(entity =>
        {
            entity.ToTable("service_installations", t =>
            {
                t.HasCheckConstraint("CK_service_installations_id", "length(\"Id\") BETWEEN 5 AND 200");
                // Service names must be 2 to 150 characters long.
                t.HasCheckConstraint("CK_service_installations_name", "length(\"ServiceName\") BETWEEN 2 AND 150");
                // Installation status must be one of these six values, 'rolled-back' spelled with
                // its hyphen.
                t.HasCheckConstraint("CK_service_installations_status", "\"Status\" = 'discovered' OR \"Status\" = 'enabled' OR \"Status\" = 'disabled' OR \"Status\" = 'upgraded' OR \"Status\" = 'rolled-back' OR \"Status\" = 'removed'");
            });
            entity.HasKey(s => s.Id);
            entity.HasOne(s => s.Account).WithMany().HasForeignKey(s => s.AccountId).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<ServiceInstance>(entity =>
        {
            entity.ToTable("service_instances", t =>
            {
                t.HasCheckConstraint("CK_service_instances_id", "length(\"Id\") BETWEEN 5 AND 200");
                t.HasCheckConstraint("CK_service_instances_name", "length(\"InstanceName\") BETWEEN 1 AND 150");
                // Instance status must be one of these five values.
                t.HasCheckConstraint("CK_service_instances_status", "\"Status\" = 'creating' OR \"Status\" = 'running' OR \"Status\" = 'failed' OR \"Status\" = 'removing' OR \"Status\" = 'removed'");
                // The metadata column must not be empty, so a caller with no metadata still has to
                // store a non-empty string such as an empty JSON object.
                t.HasCheckConstraint("CK_service_instances_metadata", "length(\"NonSecretMetadataJson\") > 0");
            });
            entity.HasKey(i => i.Id);
            entity.HasOne(i => i.Installation).WithMany().HasForeignKey(i => new { i.AccountId, i.InstallationId }).OnDelete(DeleteBehavior.Cascade);
            // The workspace and provider links set no OnDelete, so EF Core's default applies, and
            // that default depends on whether the foreign key columns are nullable.
            entity.HasOne(i => i.Workspace).WithMany().HasForeignKey(i => i.WorkspaceId);
            entity.HasOne(i => i.Provider).WithMany().HasForeignKey(i => new { i.AccountId, i.ProviderId });
            entity.HasIndex(i => new { i.AccountId, i.Id }).IsUnique();
            // An instance name can occur only once per service, workspace and account.
            entity.HasIndex(i => new { i.AccountId, i.ServiceName, i.WorkspaceId, i.InstanceName }).IsUnique();
        });
        modelBuilder.Entity<ServiceInitializationAttempt>(entity =>
        {
            entity.ToTable("service_initialization_attempts", t =>
            {
                t.HasCheckConstraint("CK_service_initialization_attempts_id", "length(\"Id\") BETWEEN 5 AND 200");
                // Initialization attempts move through these five status values, and any other
                // value fails.
                t.HasCheckConstraint("CK_service_initialization_attempts_status", "\"Status\" = 'started' OR \"Status\" = 'heartbeat' OR \"Status\" = 'succeeded' OR \"Status\" = 'failed' OR \"Status\" = 'abandoned'");
                // The initializer artifact digest must be at least 32 characters long, so shorter
                // values fail.
                t.HasCheckConstraint("CK_service_initialization_attempts_hash", "length(\"InitializerArtifactDigest\") >= 32");
            });
            entity.HasKey(a => a.Id);
            entity.HasOne(a => a.Instance).WithMany().HasForeignKey(a => a.InstanceId).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<ServiceHealthCheck>(entity =>
        {
            entity.ToTable("service_health_checks", t => t.HasCheckConstraint("CK_service_health_checks_status", "\"Status\" = 'healthy' OR \"Status\" = 'degraded' OR \"Status\" = 'stopped' OR \"Status\" = 'unknown' OR \"Status\" = 'failed'"));
            // Health check ids only need to be unique within their instance.
            entity.HasKey(c => new { c.InstanceId, c.Id });
            entity.HasOne(c => c.Instance).WithMany().HasForeignKey(c => c.InstanceId).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<ProjectDependency>(entity =>
        {
            entity.ToTable("project_dependencies");
            entity.HasKey(d => new { d.WorkspaceId, d.InstanceId });
            entity.HasOne(d => d.Workspace).WithMany().HasForeignKey(d => d.WorkspaceId).OnDelete(DeleteBehavior.Cascade);
            // Deleting a workspace clears its dependency rows. An instance that some workspace
            // still depends on cannot be deleted until those rows are gone.
            entity.HasOne(d => d.Instance).WithMany().HasForeignKey(d => d.InstanceId).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<ServicePermission>(entity =>
        {
            // A permission must be scoped to a workspace, to an environment name, or to both.
            entity.ToTable("service_permissions", t => t.HasCheckConstraint("CK_service_permissions_scope", "\"WorkspaceId\" IS NOT NULL OR \"EnvironmentName\" IS NOT NULL"));
            entity.HasKey(p => new { p.InstanceId, p.Operation, p.WorkspaceId, p.EnvironmentName });
            entity.HasOne(p => p.Instance).WithMany().HasForeignKey(p => p.InstanceId).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<ResourceReservation>(entity =>
        {
            // A reservation must name a workspace, a global resource name, or both.
            entity.ToTable("service_resource_reservations", t => t.HasCheckConstraint("CK_service_resource_reservations_scope", "\"WorkspaceId\" IS NOT NULL OR \"GlobalResourceName\" IS NOT NULL"));
            entity.HasKey(r => new { r.InstanceId, r.ResourceKind, r.WorkspaceId, r.GlobalResourceName });
            entity.HasOne(r => r.Instance).WithMany().HasForeignKey(r => r.InstanceId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ExecutionEnvironmentProfile>(entity =>
        {
            entity.ToTable("execution_environment_profiles");
            // Generation is part of the key, so each generation of a profile is a separate row
            // under the same account, provider and profile id. Every child table repeats all four
            // of these columns.
            entity.HasKey(p => new { p.AccountId, p.ProviderId, p.ProfileId, p.Generation });
            // ProviderId ties the profile to a service instance in the same account. Removing that
            // instance removes every generation of its profiles, and the cascades below then
            // remove their mounts, secret routes, env values, assignments and script snapshots.
            entity.HasOne<ServiceInstance>().WithMany().HasForeignKey(p => new { p.AccountId, p.ProviderId }).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<ExecutionEnvironmentMount>(entity =>
        {
            entity.ToTable("execution_environment_mounts");
            // Mounts are ordered by Ordinal within one profile generation, and two mounts with the
            // same ordinal in one generation collide on the key.
            entity.HasKey(m => new { m.AccountId, m.ProviderId, m.ProfileId, m.Generation, m.Ordinal });
            entity.HasOne<ExecutionEnvironmentProfile>().WithMany(p => p.Mounts).HasForeignKey(m => new { m.AccountId, m.ProviderId, m.ProfileId, m.Generation }).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<ExecutionEnvironmentSecretRoute>(entity =>
        {
            entity.ToTable("execution_environment_secret_routes");
            // Secret routes follow the same ordinal scheme as mounts, with one route per ordinal
            // in each generation.
            entity.HasKey(r => new { r.AccountId, r.ProviderId, r.ProfileId, r.Generation, r.Ordinal });
            entity.HasOne<ExecutionEnvironmentProfile>().WithMany(p => p.SecretRoutes).HasForeignKey(r => new { r.AccountId, r.ProviderId, r.ProfileId, r.Generation }).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<ExecutionEnvironmentEnvValue>(entity =>
        {
            entity.ToTable("execution_environment_env_values");
            // Env values are keyed by Name, so a variable can appear only once per profile
            // generation.
            entity.HasKey(v => new { v.AccountId, v.ProviderId, v.ProfileId, v.Generation, v.Name });
            entity.HasOne<ExecutionEnvironmentProfile>().WithMany(p => p.EnvValues).HasForeignKey(v => new { v.AccountId, v.ProviderId, v.ProfileId, v.Generation }).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<ExecutionEnvironmentAssignment>(entity =>
        {
            entity.ToTable("execution_environment_assignments");
            // The key is only the account plus the workspace name, so a workspace holds one
            // assignment at a time. Moving it to another profile or generation means changing this
            // row's profile columns, and deleting the referenced generation deletes the
            // assignment.
            entity.HasKey(a => new { a.AccountId, a.WorkspaceName });
            entity.HasOne<ExecutionEnvironmentProfile>().WithMany(p => p.Assignments).HasForeignKey(a => new { a.AccountId, a.ProviderId, a.ProfileId, a.Generation }).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<ExecutionEnvironmentPublishedScriptSnapshot>(entity =>
        {
            entity.ToTable("execution_environment_published_script_snapshots");
            // Snapshots are keyed by Ordinal rather than ScriptId, so the ordinals within one
            // generation must be distinct.
            entity.HasKey(s => new { s.AccountId, s.ProviderId, s.ProfileId, s.Generation, s.Ordinal });
            entity.HasOne<ExecutionEnvironmentProfile>().WithMany(p => p.PublishedScriptSnapshots).HasForeignKey(s => new { s.AccountId, s.ProviderId, s.ProfileId, s.Generation }).OnDelete(DeleteBehavior.Cascade);
        });
    }
}
