/*
 * Describes to EF Core the full relational model that CellDbContext has once this migration is
 * applied: each entity's columns, keys, indexes, table name, check constraints and relationships,
 * including the workflow, workflow revision, run and run-node tables. BuildTargetModel configures
 * the same entity names in three passes. The first pass sets scalar properties, keys, indexes and
 * table-level checks. The second adds foreign keys and reference navigations, and the last
 * declares the collection navigations on the principal side. Nearly every table carries AccountId,
 * and most cross-table foreign keys pair it with the target's Id, so a row can only point at rows
 * of its own account. Lifecycle rules, such as which states require a finish time, live in check
 * constraints, so a change to a state list must be matched in the constraint that names those
 * states.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20260903120000_AddWorkflowCatalog")]
public partial class AddWorkflowCatalog : global::Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <inheritdoc />
    protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
    {
        #pragma warning disable 612, 618
        modelBuilder.HasAnnotation("ProductVersion", "10.0.0");

        // Account rows are the root that almost every other table hangs from through AccountId.
        // The key is a string of up to 200 characters, and CK_accounts_id below also requires at
        // least 5, so a 4-character Id such as 'abcd' is rejected. That 5 to 200 range recurs in
        // the AccountId checks of nearly every table below.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAccount", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // A nullable TEXT column with neither a length limit nor a check constraint, so
                // any text or null is accepted here.
                b.Property<string>("AutoRouterConfig")
                    .HasColumnType("TEXT");

                // When an insert leaves this column out, the database default of 1 applies. The
                // versions check lets this column go down to 0, unlike the other version columns
                // of the account, which must be at least 1.
                b.Property<int>("CodeOnboardingVersion")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasDefaultValue(1);

                // Many of the auth-related tables store timestamps as TEXT, and their check
                // constraints compare them as text, character by character, under the column's
                // collation. Such ordering only matches time order if every value uses one
                // fixed-width, zero-padded format: as text, '9' sorts after '10'.
                b.Property<string>("CreatedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultModel")
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultPermissionMode")
                    .HasColumnType("TEXT");

                // DefaultProjectId, DefaultSessionId and DefaultWorkspaceId have no length limit
                // of their own. The relationship pass ties them, each together with this row's Id,
                // to a project, session or workspace of the same account.
                b.Property<string>("DefaultProjectId")
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultReasoningEffort")
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultSessionId")
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultWorkspaceId")
                    .HasColumnType("TEXT");

                b.Property<string>("DisplayName")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // This model declares no relationship for this column, so the database does not
                // check its value against any other table. Only the 200-character limit is
                // recorded.
                b.Property<string>("Mem0IntegrationAccountId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // A new row that leaves this column null receives 'local' from the database
                // default. CK_accounts_memory_provider then limits the stored value to one of the
                // two literals it lists, and any other string fails on insert or update.
                b.Property<string>("MemoryProvider")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT")
                    .HasDefaultValue("local");

                // Stored as BIGINT, with a database default of 1 for inserts that omit it. The
                // versions check keeps the value at 1 or above.
                b.Property<long>("NextWriterFencingToken")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("BIGINT")
                    .HasDefaultValue(1L);

                // PolicyVersion and SecurityVersion have no database default. The versions check
                // requires both to be at least 1, so an insert that leaves either at the int
                // default of 0 is rejected.
                b.Property<int>("PolicyVersion")
                    .HasColumnType("INTEGER");

                // The bool is stored as an INTEGER column. A row inserted without this column gets
                // true from the database default.
                b.Property<bool>("ProviderFallbackEnabled")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasDefaultValue(true);

                b.Property<int>("SecurityVersion")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                // These three composite indexes repeat, column for column, the dependent sides of
                // the default project, session and workspace foreign keys set in the relationship
                // pass. Each one starts with the account's own Id.
                b.HasIndex("Id", "DefaultProjectId");

                b.HasIndex("Id", "DefaultSessionId");

                b.HasIndex("Id", "DefaultWorkspaceId", "DefaultProjectId");

                b.ToTable("accounts", t =>
                    {
                        // A default workspace requires a default project, while a project may
                        // stand alone. For example, DefaultWorkspaceId 'w1' with a null
                        // DefaultProjectId fails. The workspace foreign key later also requires
                        // that project to be the workspace's own project.
                        t.HasCheckConstraint("CK_accounts_default_workspace_project", "\"DefaultWorkspaceId\" IS NULL OR \"DefaultProjectId\" IS NOT NULL");

                        // Rejects an empty display name as well as one over 200 characters.
                        t.HasCheckConstraint("CK_accounts_display_name", "length(\"DisplayName\") BETWEEN 1 AND 200");

                        t.HasCheckConstraint("CK_accounts_id", "length(\"Id\") BETWEEN 5 AND 200");

                        t.HasCheckConstraint("CK_accounts_memory_provider", "\"MemoryProvider\" IN ('local', 'mem0')");

                        // SecurityVersion, PolicyVersion and NextWriterFencingToken must each be
                        // at least 1, while CodeOnboardingVersion may be 0. A row with
                        // SecurityVersion 0 fails, and one with CodeOnboardingVersion 0 passes.
                        t.HasCheckConstraint("CK_accounts_versions", "\"SecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"NextWriterFencingToken\" >= 1 AND \"CodeOnboardingVersion\" >= 0");
                    });
            });

        // An auth principal is a key-holding identity under an account, with Kind set to either
        // client or machine. Client devices, machine memberships, execution grants and credential
        // leases refer to it through (AccountId, Id, Kind), so the kind stored here decides which
        // of those rows may point at it.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAuthPrincipal", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // Required. In the relationship pass this column links to the account with cascade
                // delete, so removing an account removes its principals.
                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // CK_auth_principals_version requires this to be at least 1, and there is no
                // database default, so inserts must set it.
                b.Property<int>("CredentialVersion")
                    .HasColumnType("INTEGER");

                // The unique index on this key, and the one on SigningPublicKey below, cover the
                // whole table and not each account separately. A key registered for one principal
                // therefore cannot be reused by any other principal in any account.
                b.Property<string>("KeyExchangePublicKey")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // Limited to 'client' or 'machine' by CK_auth_principals_kind. This column is also
                // the third part of the principal key that kind-checked foreign keys from other
                // tables target.
                b.Property<string>("Kind")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("LastSeenAt")
                    .HasColumnType("TEXT");

                b.Property<string>("RevokedAt")
                    .HasColumnType("TEXT");

                b.Property<string>("SigningPublicKey")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("KeyExchangePublicKey")
                    .IsUnique();

                b.HasIndex("SigningPublicKey")
                    .IsUnique();

                // Non-unique lookups by account are served by this index and the next one, the
                // first ordered by last-seen time and the second by kind and revocation.
                b.HasIndex("AccountId", "LastSeenAt");

                b.HasIndex("AccountId", "Kind", "RevokedAt");

                b.ToTable("auth_principals", t =>
                    {
                        t.HasCheckConstraint("CK_auth_principals_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                        // Each public key must be exactly 44 characters, and the two keys of one
                        // principal must differ from each other.
                        t.HasCheckConstraint("CK_auth_principals_keys", "length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");

                        t.HasCheckConstraint("CK_auth_principals_kind", "\"Kind\" IN ('client', 'machine')");

                        // LastSeenAt and RevokedAt are each optional. When set, each must be no
                        // earlier than CreatedAt under text comparison. This constraint relates
                        // neither of them to the other.
                        t.HasCheckConstraint("CK_auth_principals_lifecycle", "(\"LastSeenAt\" IS NULL OR \"LastSeenAt\" >= \"CreatedAt\") AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"CreatedAt\")");

                        t.HasCheckConstraint("CK_auth_principals_version", "\"CredentialVersion\" >= 1");
                    });
            });

        // Each row stores one signature hash as its primary key, so inserting a hash that is
        // already present fails with a key violation. That lets a hash be accepted only once until
        // its row is removed.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAuthSignatureNonce", b =>
            {
                // The model caps the column at 128 characters, but CK_auth_signature_nonces_hash
                // accepts exactly 44, so the check is the tighter limit.
                b.Property<string>("SignatureHash")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ExpiresAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("SignatureHash");

                // Indexing ExpiresAt lets queries that select rows by expiry time avoid scanning
                // the whole table.
                b.HasIndex("ExpiresAt");

                b.ToTable("auth_signature_nonces", t =>
                    {
                        // ExpiresAt must be strictly later than CreatedAt, so a row whose two
                        // times are equal is rejected.
                        t.HasCheckConstraint("CK_auth_signature_nonces_expiry", "\"ExpiresAt\" > \"CreatedAt\"");

                        t.HasCheckConstraint("CK_auth_signature_nonces_hash", "length(\"SignatureHash\") = 44");
                    });
            });

        // Background tasks track long-running work per account, with optional links to machine,
        // session, workspace, environment and parent task. Their timestamps are BIGINT numbers, so
        // the checks below compare them numerically, unlike the TEXT timestamps of the auth
        // tables.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellBackgroundTask", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // The bool is stored as an INTEGER column, and no check constraint narrows it.
                b.Property<bool>("CanCancel")
                    .HasColumnType("INTEGER");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("DeepLink")
                    .HasMaxLength(1000)
                    .HasColumnType("TEXT");

                b.Property<string>("ErrorCode")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("ExecutionEnvironmentId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // Whether this is null or set is tied to State by
                // CK_background_tasks_finished_state.
                b.Property<long?>("FinishedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("Kind")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("MachineId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // Only a length limit is recorded for this column. No relationship is declared, so
                // the database does not check that the parent task exists.
                b.Property<string>("ParentTaskId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ProducerKind")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                // ProducerKind is a required string of up to 32 characters, and this counter is
                // kept non-negative by CK_background_tasks_producer_version.
                b.Property<long>("ProducerVersion")
                    .HasColumnType("BIGINT");

                // Progress fields are nullable REAL values. The progress check bounds them only
                // when they are present.
                b.Property<double?>("ProgressCurrent")
                    .HasColumnType("REAL");

                b.Property<double?>("ProgressTotal")
                    .HasColumnType("REAL");

                b.Property<string>("ProgressUnit")
                    .HasMaxLength(40)
                    .HasColumnType("TEXT");

                b.Property<string>("ProjectId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("SessionId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // The index on (AccountId, Kind, SourceId) is not unique, so the database allows
                // several tasks of one kind that share the same source.
                b.Property<string>("SourceId")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<long?>("StartedAt")
                    .HasColumnType("BIGINT");

                // Required and capped at 32 characters. The allowed words are the eight values
                // listed in CK_background_tasks_state.
                b.Property<string>("State")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<string>("Summary")
                    .HasMaxLength(1000)
                    .HasColumnType("TEXT");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("WarningCode")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("WorkspaceId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // Each of these seven indexes starts with AccountId, and most end with UpdatedAt.
                // They serve per-account lookups filtered by one more column and ordered by last
                // update.
                b.HasIndex("AccountId", "UpdatedAt");

                b.HasIndex("AccountId", "ExecutionEnvironmentId", "UpdatedAt");

                b.HasIndex("AccountId", "Kind", "SourceId");

                b.HasIndex("AccountId", "MachineId", "UpdatedAt");

                b.HasIndex("AccountId", "SessionId", "UpdatedAt");

                b.HasIndex("AccountId", "State", "UpdatedAt");

                b.HasIndex("AccountId", "WorkspaceId", "UpdatedAt");

                b.ToTable("background_tasks", t =>
                    {
                        // Terminal states must carry FinishedAt and all other states must not. For
                        // example, 'failed' with a null FinishedAt fails, and so does 'running'
                        // with FinishedAt set. A change of state and FinishedAt therefore has to
                        // happen in the same update.
                        t.HasCheckConstraint("CK_background_tasks_finished_state", "(\"State\" IN ('succeeded', 'failed', 'cancelled', 'interrupted') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'cancelled', 'interrupted') AND \"FinishedAt\" IS NULL)");

                        // Task Id may be as short as one character, unlike the 5-character minimum
                        // on most Ids here. Kind and Title must be non-empty and within their
                        // column limits.
                        t.HasCheckConstraint("CK_background_tasks_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Kind\") BETWEEN 1 AND 100 AND length(\"Title\") BETWEEN 1 AND 300");

                        t.HasCheckConstraint("CK_background_tasks_producer_version", "\"ProducerVersion\" >= 0");

                        // For example, current 5 with total 10 passes, current 12 with total 10
                        // fails, and total 0 fails because a total must be greater than zero. A
                        // null in either field skips every comparison that involves it.
                        t.HasCheckConstraint("CK_background_tasks_progress", "(\"ProgressCurrent\" IS NULL OR \"ProgressCurrent\" >= 0) AND (\"ProgressTotal\" IS NULL OR \"ProgressTotal\" > 0) AND (\"ProgressCurrent\" IS NULL OR \"ProgressTotal\" IS NULL OR \"ProgressCurrent\" <= \"ProgressTotal\")");

                        // Eight states are allowed. Of these, succeeded, failed, cancelled and
                        // interrupted are the ones the finished-state check treats as terminal.
                        t.HasCheckConstraint("CK_background_tasks_state", "\"State\" IN ('queued', 'running', 'waiting_for_user', 'cancelling', 'succeeded', 'failed', 'cancelled', 'interrupted')");

                        // CreatedAt must be at least 0 and UpdatedAt at least CreatedAt. Each
                        // optional time is compared only with CreatedAt.
                        t.HasCheckConstraint("CK_background_tasks_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"StartedAt\" IS NULL OR \"StartedAt\" >= \"CreatedAt\") AND (\"FinishedAt\" IS NULL OR \"FinishedAt\" >= \"CreatedAt\")");
                    });
            });

        // Browser sessions are keyed by a 64-character session hash. Each session belongs to an
        // account, a client device and a principal, and all three relationships cascade on delete.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellBrowserSession", b =>
            {
                b.Property<string>("SessionIdHash")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<string>("AbsoluteExpiresAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // AccountSecurityVersion, CookieVersion, CredentialVersion and PolicyVersion have
                // no defaults. CK_browser_sessions_versions requires each to be at least 1.
                b.Property<int>("AccountSecurityVersion")
                    .HasColumnType("INTEGER");

                // Paired with AccountId in a foreign key to client_devices, so the device must
                // belong to the same account as the session.
                b.Property<string>("ClientDeviceId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<int>("CookieVersion")
                    .HasColumnType("INTEGER");

                b.Property<string>("CreatedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("CredentialVersion")
                    .HasColumnType("INTEGER");

                b.Property<string>("IdleExpiresAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("LastSeenAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("PolicyVersion")
                    .HasColumnType("INTEGER");

                b.Property<string>("PrincipalId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // Must be exactly 44 characters, per CK_browser_sessions_proof_key. No index makes
                // the value unique.
                b.Property<string>("ProofPublicKey")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("RevocationReason")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("RevokedAt")
                    .HasColumnType("TEXT");

                b.Property<string>("UserVerifiedAt")
                    .HasColumnType("TEXT");

                b.HasKey("SessionIdHash");

                // These single-column indexes on the two expiry times support queries by expiry
                // that span all accounts.
                b.HasIndex("AbsoluteExpiresAt");

                b.HasIndex("IdleExpiresAt");

                // Both composite indexes end in RevokedAt, for per-account lookups by device or by
                // principal that separate live sessions from revoked ones.
                b.HasIndex("AccountId", "ClientDeviceId", "RevokedAt");

                b.HasIndex("AccountId", "PrincipalId", "RevokedAt");

                b.ToTable("browser_sessions", t =>
                    {
                        // With CreatedAt at T, LastSeenAt must be at T or later, both expiry times
                        // must be strictly after T, and the idle expiry cannot pass the absolute
                        // one. An update that pushes IdleExpiresAt beyond AbsoluteExpiresAt fails.
                        t.HasCheckConstraint("CK_browser_sessions_expiry", "\"LastSeenAt\" >= \"CreatedAt\" AND \"IdleExpiresAt\" > \"CreatedAt\" AND \"AbsoluteExpiresAt\" > \"CreatedAt\" AND \"IdleExpiresAt\" <= \"AbsoluteExpiresAt\"");

                        // The 64-character limit on the key column is matched exactly, so shorter
                        // hashes are rejected.
                        t.HasCheckConstraint("CK_browser_sessions_hash", "length(\"SessionIdHash\") = 64");

                        t.HasCheckConstraint("CK_browser_sessions_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200 AND length(\"ClientDeviceId\") BETWEEN 5 AND 200");

                        t.HasCheckConstraint("CK_browser_sessions_proof_key", "length(\"ProofPublicKey\") = 44");

                        // RevokedAt and RevocationReason are set together or left null together. A
                        // revoked row needs a reason of 1 to 200 characters and a revocation time
                        // no earlier than CreatedAt.
                        t.HasCheckConstraint("CK_browser_sessions_revocation", "(\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND \"RevokedAt\" >= \"CreatedAt\" AND length(\"RevocationReason\") BETWEEN 1 AND 200)");

                        // When UserVerifiedAt is set it must fall between CreatedAt and
                        // LastSeenAt, so an update that sets LastSeenAt earlier than
                        // UserVerifiedAt fails.
                        t.HasCheckConstraint("CK_browser_sessions_verification", "\"UserVerifiedAt\" IS NULL OR (\"UserVerifiedAt\" >= \"CreatedAt\" AND \"UserVerifiedAt\" <= \"LastSeenAt\")");

                        t.HasCheckConstraint("CK_browser_sessions_versions", "\"CookieVersion\" >= 1 AND \"AccountSecurityVersion\" >= 1 AND \"CredentialVersion\" >= 1 AND \"PolicyVersion\" >= 1");
                    });
            });

        // A client device is the device record of a client-kind principal, with an optional push
        // registration. Each principal has at most one device, enforced by both a unique index and
        // a one-to-one relationship.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellClientDevice", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Label")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Platform")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<string>("PrincipalId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // Checked to equal 'client' and included in the foreign key to auth_principals on
                // (AccountId, Id, Kind). A device that names a machine principal fails both
                // checks.
                b.Property<string>("PrincipalKind")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("Product")
                    .IsRequired()
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<string>("PushProvider")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                // PushToken, PushProvider and PushUpdatedAt form one unit under
                // CK_client_devices_push. The token may be up to 4096 characters.
                b.Property<string>("PushToken")
                    .HasMaxLength(4096)
                    .HasColumnType("TEXT");

                b.Property<string>("PushUpdatedAt")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AccountId", "Product");

                b.HasIndex("AccountId", "PushProvider");

                // Uniqueness on (AccountId, PrincipalId, PrincipalKind) backs the one-to-one link
                // to the principal, so a second device row for the same principal fails.
                b.HasIndex("AccountId", "PrincipalId", "PrincipalKind")
                    .IsUnique();

                // Push tokens are unique within an account and provider, but only among rows whose
                // token is present, so any number of devices without push can coexist.
                b.HasIndex("AccountId", "PushProvider", "PushToken")
                    .IsUnique()
                    .HasFilter("\"PushToken\" IS NOT NULL");

                b.ToTable("client_devices", t =>
                    {
                        t.HasCheckConstraint("CK_client_devices_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");

                        t.HasCheckConstraint("CK_client_devices_kind", "\"PrincipalKind\" = 'client'");

                        // Compares in lower case, so the reserved product name is rejected in any
                        // mix of upper and lower case.
                        t.HasCheckConstraint("CK_client_devices_product", "lower(\"Product\") <> 'dramenex-daemon'");

                        t.HasCheckConstraint("CK_client_devices_product_nonempty", "length(\"Product\") > 0");

                        // Either all three push fields are null, or the token has 1 to 4096
                        // characters, the provider is one of the three listed values, and
                        // PushUpdatedAt is set. A token with a null provider fails.
                        t.HasCheckConstraint("CK_client_devices_push", "(\"PushToken\" IS NULL AND \"PushProvider\" IS NULL AND \"PushUpdatedAt\" IS NULL) OR (length(\"PushToken\") BETWEEN 1 AND 4096 AND \"PushProvider\" IN ('fcm', 'apns', 'expo') AND \"PushUpdatedAt\" IS NOT NULL)");
                    });
            });

        // A command execution is one shell command sent to a machine, with a claim lease, attempt
        // count and lifecycle state. Its output chunks live in command_execution_outputs and are
        // deleted with it.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellCommandExecution", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // AttemptCount must be at least 0, and CancelRequested is a plain INTEGER-stored
                // bool with no check.
                b.Property<int>("AttemptCount")
                    .HasColumnType("INTEGER");

                b.Property<bool>("CancelRequested")
                    .HasColumnType("INTEGER");

                b.Property<string>("ClaimId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // ClaimId and ClaimLeaseExpiresAt are both optional, and no constraint ties one to
                // the other. The index (AccountId, MachineId, State, ClaimLeaseExpiresAt) lists
                // these rows per machine and state, ordered by lease expiry.
                b.Property<long?>("ClaimLeaseExpiresAt")
                    .HasColumnType("BIGINT");

                // CK_command_executions_payload requires 1 to 16000 characters for Command, 1 to
                // 4000 for Cwd and exactly 64 for PayloadHash.
                b.Property<string>("Command")
                    .IsRequired()
                    .HasMaxLength(16000)
                    .HasColumnType("TEXT");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("Cwd")
                    .IsRequired()
                    .HasMaxLength(4000)
                    .HasColumnType("TEXT");

                b.Property<long?>("DispatchedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("ErrorCode")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<int?>("ExitCode")
                    .HasColumnType("INTEGER");

                b.Property<long?>("FinishedAt")
                    .HasColumnType("BIGINT");

                // The unique index on (AccountId, IdempotencyKey) makes a second insert with the
                // same key in the same account fail, while different accounts may reuse a key.
                b.Property<string>("IdempotencyKey")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<bool>("OutputTruncated")
                    .HasColumnType("INTEGER");

                b.Property<string>("PayloadHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<string>("PrincipalId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("SessionId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<long?>("StartedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("State")
                    .IsRequired()
                    .HasMaxLength(24)
                    .HasColumnType("TEXT");

                b.Property<string>("TargetId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // Must lie between 1 and 600000 milliseconds, which is ten minutes. A timeout of 0
                // is rejected.
                b.Property<int>("TimeoutMs")
                    .HasColumnType("INTEGER");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("BIGINT");

                b.HasKey("Id");

                b.HasIndex("AccountId", "IdempotencyKey")
                    .IsUnique();

                b.HasIndex("AccountId", "State", "UpdatedAt");

                b.HasIndex("AccountId", "MachineId", "State", "ClaimLeaseExpiresAt");

                b.ToTable("command_executions", t =>
                    {
                        t.HasCheckConstraint("CK_command_executions_attempts", "\"AttemptCount\" >= 0");

                        // Five states count as finished here, including timed_out and
                        // transport_lost, and they require FinishedAt. The three others, queued,
                        // dispatched and running, require it to be null.
                        t.HasCheckConstraint("CK_command_executions_finished_state", "(\"State\" IN ('succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost') AND \"FinishedAt\" IS NULL)");

                        t.HasCheckConstraint("CK_command_executions_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"TargetId\") BETWEEN 1 AND 200 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200");

                        t.HasCheckConstraint("CK_command_executions_payload", "length(\"PayloadHash\") = 64 AND length(\"Command\") BETWEEN 1 AND 16000 AND length(\"Cwd\") BETWEEN 1 AND 4000");

                        // Eight states are allowed in all. A new state word must be added both
                        // here and, if it ends execution, to the finished-state check above.
                        t.HasCheckConstraint("CK_command_executions_state", "\"State\" IN ('queued', 'dispatched', 'running', 'succeeded', 'failed', 'timed_out', 'cancelled', 'transport_lost')");

                        t.HasCheckConstraint("CK_command_executions_timeout", "\"TimeoutMs\" BETWEEN 1 AND 600000");

                        // Each of DispatchedAt, StartedAt and FinishedAt, when present, is
                        // compared only with CreatedAt. UpdatedAt must be at least CreatedAt.
                        t.HasCheckConstraint("CK_command_executions_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"DispatchedAt\" IS NULL OR \"DispatchedAt\" >= \"CreatedAt\") AND (\"StartedAt\" IS NULL OR \"StartedAt\" >= \"CreatedAt\") AND (\"FinishedAt\" IS NULL OR \"FinishedAt\" >= \"CreatedAt\")");
                    });
            });

        // Output rows hold text chunks of one execution's stdout or stderr. They are keyed by
        // account, execution, stream and sequence, and deleted with their execution.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellCommandExecutionOutput", b =>
            {
                b.Property<string>("AccountId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ExecutionId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Stream")
                    .HasMaxLength(16)
                    .HasColumnType("TEXT");

                // Sequence must be at least 0. Because it is part of the key alongside Stream,
                // each stream counts on its own.
                b.Property<int>("Sequence")
                    .HasColumnType("INTEGER");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("Text")
                    .IsRequired()
                    .HasMaxLength(8192)
                    .HasColumnType("TEXT");

                b.Property<bool>("Truncated")
                    .HasColumnType("INTEGER");

                // With Stream in the key, stdout chunk 3 and stderr chunk 3 of the same execution
                // can both exist, but a second stdout chunk 3 fails.
                b.HasKey("AccountId", "ExecutionId", "Stream", "Sequence");

                // This index leaves out Stream and is not unique, so it can read both streams of
                // an execution in sequence order even where their sequence numbers collide.
                b.HasIndex("AccountId", "ExecutionId", "Sequence");

                b.ToTable("command_execution_outputs", t =>
                    {
                        t.HasCheckConstraint("CK_command_execution_outputs_identity", "length(\"ExecutionId\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                        t.HasCheckConstraint("CK_command_execution_outputs_sequence", "\"Sequence\" >= 0");

                        t.HasCheckConstraint("CK_command_execution_outputs_stream", "\"Stream\" IN ('stdout', 'stderr')");

                        // Unlike most text columns here, Text may be empty. A chunk can be up to
                        // 8192 characters long.
                        t.HasCheckConstraint("CK_command_execution_outputs_text", "length(\"Text\") BETWEEN 0 AND 8192");
                    });
            });

        // A device pairing is a short-lived enrollment offer approved by an existing client device
        // of the account. It moves through waiting, claimed and then approved, cancelled or
        // expired, and CK_device_pairings_payload fixes which fields exist in each state.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDevicePairing", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ApprovingDeviceId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // The model allows 128 characters, but CK_device_pairings_hashes requires exactly
                // 44. The unique index below covers all accounts, so a claim secret hash cannot
                // repeat anywhere.
                b.Property<string>("ClaimSecretHash")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<string>("ConsumedAt")
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // Up to 5500 characters, and present only in the approved state under the payload
                // check.
                b.Property<string>("EncryptedContentKey")
                    .HasMaxLength(5500)
                    .HasColumnType("TEXT");

                b.Property<string>("EnrolledDeviceId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ExpiresAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("KeyExchangePublicKey")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Label")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Platform")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<string>("Product")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<string>("SigningPublicKey")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("State")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("ClaimSecretHash")
                    .IsUnique();

                // Both public-key indexes are unique across all accounts but filtered to non-null
                // values, so any number of waiting pairings without keys can coexist.
                b.HasIndex("KeyExchangePublicKey")
                    .IsUnique()
                    .HasFilter("\"KeyExchangePublicKey\" IS NOT NULL");

                b.HasIndex("SigningPublicKey")
                    .IsUnique()
                    .HasFilter("\"SigningPublicKey\" IS NOT NULL");

                b.HasIndex("AccountId", "ApprovingDeviceId");

                // Among pairings that have enrolled a device, each enrolled device appears at most
                // once per account.
                b.HasIndex("AccountId", "EnrolledDeviceId")
                    .IsUnique()
                    .HasFilter("\"EnrolledDeviceId\" IS NOT NULL");

                // This index has no account column, so it serves scans by state and expiry across
                // every account, while the next one does the same within one account.
                b.HasIndex("State", "ExpiresAt");

                b.HasIndex("AccountId", "State", "ExpiresAt");

                b.ToTable("device_pairings", t =>
                    {
                        // When ConsumedAt is set it must not be earlier than CreatedAt. The
                        // terminal-time check adds the bound relative to ExpiresAt.
                        t.HasCheckConstraint("CK_device_pairings_consumed", "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");

                        t.HasCheckConstraint("CK_device_pairings_content_key", "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");

                        // The signing and key-exchange keys must differ once both are present.
                        // While either is null the check passes.
                        t.HasCheckConstraint("CK_device_pairings_distinct_keys", "\"SigningPublicKey\" IS NULL OR \"KeyExchangePublicKey\" IS NULL OR \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");

                        t.HasCheckConstraint("CK_device_pairings_expiry", "\"ExpiresAt\" > \"CreatedAt\"");

                        t.HasCheckConstraint("CK_device_pairings_hashes", "length(\"ClaimSecretHash\") = 44 AND (\"SigningPublicKey\" IS NULL OR length(\"SigningPublicKey\") = 44) AND (\"KeyExchangePublicKey\" IS NULL OR length(\"KeyExchangePublicKey\") = 44)");

                        // The Id must start with 'pair_' (5 characters) and be at least 6
                        // characters long, so 'pair_' alone fails and 'pair_x' passes.
                        t.HasCheckConstraint("CK_device_pairings_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'pair_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApprovingDeviceId\") BETWEEN 5 AND 200");

                        // In waiting, nothing beyond the offer is filled in. Claimed adds both
                        // keys and Product. Approved adds ConsumedAt, EnrolledDeviceId and
                        // EncryptedContentKey. Cancelled and expired need ConsumedAt but forbid an
                        // enrolled device and a content key. Setting State without the matching
                        // fields fails.
                        t.HasCheckConstraint("CK_device_pairings_payload", "(\"State\" = 'waiting' AND \"SigningPublicKey\" IS NULL AND \"KeyExchangePublicKey\" IS NULL\r\n    AND \"Product\" IS NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\r\n    AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'claimed' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\r\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\r\n    AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'approved' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\r\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL AND \"EnrolledDeviceId\" IS NOT NULL\r\n    AND \"EncryptedContentKey\" IS NOT NULL)\r\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledDeviceId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");

                        // Product is optional. When present it must be non-empty and, compared in
                        // lower case, differ from the reserved daemon product name.
                        t.HasCheckConstraint("CK_device_pairings_product", "\"Product\" IS NULL OR (length(\"Product\") > 0 AND lower(\"Product\") <> 'dramenex-daemon')");

                        t.HasCheckConstraint("CK_device_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");

                        // Approved or cancelled rows need ConsumedAt at or before ExpiresAt, and
                        // expired rows need it at or after. For example, with ExpiresAt E, marking
                        // a row expired with ConsumedAt earlier than E fails.
                        t.HasCheckConstraint("CK_device_pairings_terminal_time", "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
                    });
            });

        // Domain events form a per-account, append-ordered log. Each event has a unique Cursor
        // within its account and a JSON payload describing a subject.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDomainEvent", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("CausationId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("CorrelationId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                // Cursor values are unique per account through the (AccountId, Cursor) index and
                // must be at least 1. Gaps in the numbering are not prevented.
                b.Property<long>("Cursor")
                    .HasColumnType("BIGINT");

                // DataJson must be between 2 and 16000 characters, and 2 is the length of '{}'.
                b.Property<string>("DataJson")
                    .IsRequired()
                    .HasMaxLength(16000)
                    .HasColumnType("TEXT");

                b.Property<long>("OccurredAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("Producer")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<int>("SchemaVersion")
                    .HasColumnType("INTEGER");

                b.Property<string>("SubjectId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("SubjectKind")
                    .IsRequired()
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<string>("Type")
                    .IsRequired()
                    .HasMaxLength(160)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // Id is already the primary key, so this pair is unique as a matter of course. The
                // alternate key makes (AccountId, Id) a key that foreign keys can target.
                b.HasAlternateKey("AccountId", "Id");

                b.HasIndex("AccountId", "Cursor")
                    .IsUnique();

                b.HasIndex("AccountId", "OccurredAt");

                b.ToTable("domain_events", t =>
                    {
                        // Besides the cursor floor of 1, this check requires SchemaVersion of at
                        // least 1 and OccurredAt and CreatedAt of at least 0.
                        t.HasCheckConstraint("CK_domain_events_cursor", "\"Cursor\" >= 1 AND \"SchemaVersion\" >= 1 AND \"OccurredAt\" >= 0 AND \"CreatedAt\" >= 0");

                        // Ids must start with 'evt_' and be 5 to 200 characters long, so at least
                        // one character follows the prefix.
                        t.HasCheckConstraint("CK_domain_events_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'evt_' AND length(\"AccountId\") BETWEEN 5 AND 200");

                        t.HasCheckConstraint("CK_domain_events_payload", "length(\"Type\") BETWEEN 1 AND 160 AND length(\"SubjectKind\") BETWEEN 1 AND 80 AND length(\"SubjectId\") BETWEEN 1 AND 200 AND length(\"Producer\") BETWEEN 1 AND 200 AND length(\"DataJson\") BETWEEN 2 AND 16000");
                    });
            });

        // One watermark row per account, since AccountId alone is the key. It holds NextCursor and
        // OldestCursor for that account's event log.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDomainEventWatermark", b =>
            {
                b.Property<string>("AccountId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<long>("NextCursor")
                    .HasColumnType("BIGINT");

                b.Property<long>("OldestCursor")
                    .HasColumnType("BIGINT");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("BIGINT");

                b.HasKey("AccountId");

                b.ToTable("domain_event_watermarks", t =>
                    {
                        // Both cursors must be at least 1, and OldestCursor may equal NextCursor
                        // but not exceed it. Oldest 5 with Next 3 fails.
                        t.HasCheckConstraint("CK_domain_event_watermarks_cursors", "\"NextCursor\" >= 1 AND \"OldestCursor\" >= 1 AND \"OldestCursor\" <= \"NextCursor\"");
                    });
            });

        // An execution environment is a place where work runs for an account, optionally owned by
        // a machine membership. It carries lifecycle, health and JSON capability and resource
        // data.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Backend")
                    .IsRequired()
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                // CapabilitiesJson, ResourceLimitsJson and ResourceUsageJson are required but
                // unbounded, and no check inspects them.
                b.Property<string>("CapabilitiesJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Color")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("HealthDetail")
                    .HasColumnType("TEXT");

                b.Property<string>("HealthStatus")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("Image")
                    .HasMaxLength(1000)
                    .HasColumnType("TEXT");

                // Stored as a plain int, not a bool. The default check limits it to 0 or 1 and
                // allows 1 only for the sandbox kind.
                b.Property<int>("IsDefault")
                    .HasColumnType("INTEGER");

                b.Property<string>("Kind")
                    .IsRequired()
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<long?>("LastStartedAt")
                    .HasColumnType("BIGINT");

                b.Property<long?>("LastStoppedAt")
                    .HasColumnType("BIGINT");

                // Required and capped at 24 characters. The nine allowed values are listed in
                // CK_execution_environments_lifecycle.
                b.Property<string>("LifecycleState")
                    .IsRequired()
                    .HasMaxLength(24)
                    .HasColumnType("TEXT");

                b.Property<string>("MachineId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("OperationTaskId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("PersistentRoot")
                    .HasMaxLength(4000)
                    .HasColumnType("TEXT");

                b.Property<string>("PersistentStorageId")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<string>("ResourceLimitsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ResourceUsageJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("BIGINT");

                b.HasKey("Id");

                b.HasIndex("AccountId", "LifecycleState", "UpdatedAt");

                // The unique index is filtered to IsDefault = 1, so an account and machine have at
                // most one default environment, while rows with 0 are not restricted. Since a
                // default must be a sandbox, and sandboxes must have a machine, every default row
                // carries a MachineId.
                b.HasIndex("AccountId", "MachineId", "IsDefault")
                    .IsUnique()
                    .HasFilter("\"IsDefault\" = 1");

                // Names are unique within an account, machine and kind, so two sandboxes on one
                // machine cannot share a name.
                b.HasIndex("AccountId", "MachineId", "Kind", "Name")
                    .IsUnique();

                b.ToTable("execution_environments", t =>
                    {
                        t.HasCheckConstraint("CK_execution_environments_backend", "length(\"Backend\") BETWEEN 1 AND 80");

                        // Color must be 4 to 32 characters long. The check does not inspect its
                        // format.
                        t.HasCheckConstraint("CK_execution_environments_color", "length(\"Color\") BETWEEN 4 AND 32");

                        t.HasCheckConstraint("CK_execution_environments_default", "\"IsDefault\" IN (0, 1) AND (\"IsDefault\" = 0 OR \"Kind\" = 'sandbox')");

                        t.HasCheckConstraint("CK_execution_environments_health", "\"HealthStatus\" IN ('healthy', 'degraded', 'unhealthy', 'unknown')");

                        t.HasCheckConstraint("CK_execution_environments_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Name\") BETWEEN 1 AND 200");

                        t.HasCheckConstraint("CK_execution_environments_kind_format", "length(\"Kind\") BETWEEN 1 AND 80");

                        t.HasCheckConstraint("CK_execution_environments_lifecycle", "\"LifecycleState\" IN ('provisioning', 'stopped', 'starting', 'running', 'stopping', 'repairing', 'failed', 'destroying', 'destroyed')");

                        // Host and sandbox environments need a MachineId, and browser environments
                        // must have none. Any other kind may leave it null or give one of 1 to 200
                        // characters. For example, a browser row with a machine fails.
                        t.HasCheckConstraint("CK_execution_environments_owner", "(\"Kind\" NOT IN ('host', 'sandbox', 'browser') AND (\"MachineId\" IS NULL OR length(\"MachineId\") BETWEEN 1 AND 200)) OR (\"Kind\" IN ('host', 'sandbox') AND \"MachineId\" IS NOT NULL) OR (\"Kind\" = 'browser' AND \"MachineId\" IS NULL)");

                        t.HasCheckConstraint("CK_execution_environments_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                    });
            });

        // An execution grant binds a client principal, session, project, workspace and execution
        // environment of one account to a time window, with allowed operations and roots. It also
        // records the security, policy and credential versions and a writer fencing token current
        // when it was issued.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionGrant", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<int>("AccountSecurityVersion")
                    .HasColumnType("INTEGER");

                // These three JSON columns are required and unbounded. Their minimum lengths come
                // from CK_execution_grants_payload.
                b.Property<string>("AllowedOperationsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("AllowedRootsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("ClientCredentialVersion")
                    .HasColumnType("INTEGER");

                b.Property<string>("ClientPrincipalId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // Checked to equal 'client' and included in the foreign key to auth_principals by
                // kind, so a grant can only name a client principal.
                b.Property<string>("ClientPrincipalKind")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("ExecutionEnvironmentId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ExpiresAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("IssuedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("MachineCredentialVersion")
                    .HasColumnType("INTEGER");

                // Unique across all accounts through its own index, as is TokenHash. Both must be
                // exactly 64 characters and must differ from each other.
                b.Property<string>("NonceHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<int>("PolicyVersion")
                    .HasColumnType("INTEGER");

                b.Property<string>("ProjectId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ProviderLeaseIdsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("RevocationReason")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<string>("RevokedAt")
                    .HasColumnType("TEXT");

                b.Property<string>("SessionId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("TokenHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<string>("WorkspaceId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // May be 0, unlike the project writer lease token, which must be at least 1.
                b.Property<long>("WriterFencingToken")
                    .HasColumnType("BIGINT");

                b.HasKey("Id");

                // Makes (AccountId, Id) a key that other tables could target alongside the primary
                // key.
                b.HasAlternateKey("AccountId", "Id");

                b.HasIndex("NonceHash")
                    .IsUnique();

                b.HasIndex("TokenHash")
                    .IsUnique();

                // Each lookup index begins with AccountId. The ones ending in ExpiresAt serve
                // queries for grants of a principal, environment or session ordered by expiry.
                b.HasIndex("AccountId", "ProjectId");

                b.HasIndex("AccountId", "ClientPrincipalId", "ClientPrincipalKind");

                b.HasIndex("AccountId", "ClientPrincipalId", "ExpiresAt");

                b.HasIndex("AccountId", "ExecutionEnvironmentId", "ExpiresAt");

                b.HasIndex("AccountId", "SessionId", "ExpiresAt");

                b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

                b.ToTable("execution_grants", t =>
                    {
                        t.HasCheckConstraint("CK_execution_grants_client_kind", "\"ClientPrincipalKind\" = 'client'");

                        t.HasCheckConstraint("CK_execution_grants_fence", "\"WriterFencingToken\" >= 0");

                        t.HasCheckConstraint("CK_execution_grants_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");

                        t.HasCheckConstraint("CK_execution_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");

                        // ExpiresAt must be after IssuedAt. A revocation time, if set, must be at
                        // or after IssuedAt, and RevokedAt and a non-empty RevocationReason appear
                        // only together.
                        t.HasCheckConstraint("CK_execution_grants_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");

                        // AllowedOperationsJson must be longer than 2 characters, so '[]' is
                        // rejected and at least one entry must be present. The other two JSON
                        // columns accept exactly '[]'.
                        t.HasCheckConstraint("CK_execution_grants_payload", "length(\"AllowedOperationsJson\") > 2 AND length(\"AllowedRootsJson\") >= 2 AND length(\"ProviderLeaseIdsJson\") >= 2");

                        // All four version columns must be at least 1 and have no database
                        // defaults.
                        t.HasCheckConstraint("CK_execution_grants_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"ClientCredentialVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                    });
            });

        // An integration account is a connection to an outside provider for one account,
        // optionally tied to a machine. It holds health, scopes and token fields.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellIntegrationAccount", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // AccountHandle, Label, SiteOrOrg, HealthDetail and TokenPayload are nullable TEXT
                // without length limits or checks.
                b.Property<string>("AccountHandle")
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("HealthDetail")
                    .HasColumnType("TEXT");

                b.Property<string>("HealthStatus")
                    .IsRequired()
                    .HasMaxLength(40)
                    .HasColumnType("TEXT");

                b.Property<string>("Label")
                    .HasColumnType("TEXT");

                // LastUsedAt and TokenExpiresAt are nullable BIGINT times. Their bounds are in
                // CK_integration_accounts_lifecycle.
                b.Property<long?>("LastUsedAt")
                    .HasColumnType("BIGINT");

                // Optional. It is paired with AccountId in a restrict foreign key to
                // machine_memberships, so that machine cannot be deleted while this row names it.
                b.Property<string>("MachineId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Provider")
                    .IsRequired()
                    .HasMaxLength(120)
                    .HasColumnType("TEXT");

                b.Property<string>("ScopesJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("SiteOrOrg")
                    .HasColumnType("TEXT");

                b.Property<long?>("TokenExpiresAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("TokenPayload")
                    .HasColumnType("TEXT");

                b.Property<string>("Transport")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("BIGINT");

                b.HasKey("Id");

                b.HasIndex("AccountId", "MachineId");

                b.HasIndex("AccountId", "HealthStatus", "UpdatedAt");

                b.HasIndex("AccountId", "Provider", "UpdatedAt");

                b.ToTable("integration_accounts", t =>
                    {
                        t.HasCheckConstraint("CK_integration_accounts_health", "\"HealthStatus\" IN ('healthy', 'degraded', 'error', 'unknown')");

                        t.HasCheckConstraint("CK_integration_accounts_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                        // LastUsedAt must fall between CreatedAt and UpdatedAt inclusive. With
                        // CreatedAt 100 and UpdatedAt 200, a LastUsedAt of 250 fails, so recording
                        // a use needs UpdatedAt raised to at least that value in the same update.
                        t.HasCheckConstraint("CK_integration_accounts_lifecycle", "(\"TokenExpiresAt\" IS NULL OR \"TokenExpiresAt\" >= 0) AND (\"LastUsedAt\" IS NULL OR \"LastUsedAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");

                        t.HasCheckConstraint("CK_integration_accounts_provider", "length(\"Provider\") BETWEEN 1 AND 120");

                        t.HasCheckConstraint("CK_integration_accounts_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                        // Transport is optional, but when present must have 1 to 80 characters. An
                        // empty string is rejected.
                        t.HasCheckConstraint("CK_integration_accounts_transport", "\"Transport\" IS NULL OR length(\"Transport\") BETWEEN 1 AND 80");
                    });
            });

        // The key (AccountId, IntegrationAccountId) gives each integration account at most one
        // auto-model row.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellIntegrationAutoModel", b =>
            {
                b.Property<string>("AccountId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("IntegrationAccountId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Model")
                    .IsRequired()
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                // A composite key with no separate Id. The same two columns form the foreign key
                // to integration_accounts.
                b.HasKey("AccountId", "IntegrationAccountId");

                b.ToTable("integration_auto_models", t =>
                    {
                        t.HasCheckConstraint("CK_integration_auto_models_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"IntegrationAccountId\") BETWEEN 1 AND 200");

                        t.HasCheckConstraint("CK_integration_auto_models_model", "length(\"Model\") BETWEEN 1 AND 300");
                    });
            });

        // Preference rows order integration accounts within an account by Position. The unique
        // index on (AccountId, Position) keeps positions distinct.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellIntegrationPreference", b =>
            {
                b.Property<string>("AccountId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("IntegrationAccountId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<int>("Position")
                    .HasColumnType("INTEGER");

                b.HasKey("AccountId", "IntegrationAccountId");

                // Two rows cannot hold the same Position at the same moment, so swapping two
                // positions with separate updates needs a free value in between.
                b.HasIndex("AccountId", "Position")
                    .IsUnique();

                b.ToTable("integration_preferences", t =>
                    {
                        t.HasCheckConstraint("CK_integration_preferences_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"IntegrationAccountId\") BETWEEN 1 AND 200");

                        t.HasCheckConstraint("CK_integration_preferences_position", "\"Position\" >= 0");
                    });
            });

        // A launch witness records where a session was launched: machine, requested machine,
        // environment, project and workspace. It is keyed by EventId.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellLaunchWitness", b =>
            {
                b.Property<string>("EventId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("Cwd")
                    .HasMaxLength(4000)
                    .HasColumnType("TEXT");

                b.Property<string>("EnvironmentId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("MachineId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ProjectId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // RequestedMachineId and MachineId are both optional and each has its own restrict
                // foreign key to machine_memberships.
                b.Property<string>("RequestedMachineId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("SessionId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Stage")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("WorkItemContextId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("WorkspaceId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.HasKey("EventId");

                b.HasIndex("AccountId", "CreatedAt");

                b.HasIndex("AccountId", "ProjectId");

                // The unique (AccountId, SessionId) index allows at most one witness per session,
                // and a second insert for the same session fails.
                b.HasIndex("AccountId", "SessionId")
                    .IsUnique();

                b.HasIndex("AccountId", "MachineId", "CreatedAt");

                b.HasIndex("AccountId", "RequestedMachineId", "CreatedAt");

                b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

                b.ToTable("launch_witnesses", t =>
                    {
                        t.HasCheckConstraint("CK_launch_witnesses_identity", "length(\"EventId\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");

                        t.HasCheckConstraint("CK_launch_witnesses_timestamp", "\"CreatedAt\" >= 0");

                        // A workspace requires a project, and the workspace foreign key further
                        // requires it to be that workspace's project.
                        t.HasCheckConstraint("CK_launch_witnesses_workspace_project", "\"WorkspaceId\" IS NULL OR \"ProjectId\" IS NOT NULL");
                    });
            });

        // A machine membership is the machine-kind counterpart of a client device. It links one
        // machine principal to the account and holds project root, capabilities and host details.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachineMembership", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("CapabilitiesJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("DaemonVersion")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                // Optional. When present it must be 20 to 80 characters long and begin with
                // 'hst_'.
                b.Property<string>("HostInstanceId")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<string>("Label")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Platform")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<string>("PrincipalId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("PrincipalKind")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                // Nullable. When present it must be at least 0, and it is indexed per account.
                b.Property<int?>("Priority")
                    .HasColumnType("INTEGER");

                b.Property<string>("ProjectRoot")
                    .IsRequired()
                    .HasMaxLength(2000)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AccountId", "HostInstanceId");

                b.HasIndex("AccountId", "Platform");

                b.HasIndex("AccountId", "Priority");

                // Uniqueness on (AccountId, PrincipalId, PrincipalKind) backs the one-to-one link
                // to the principal, so each machine principal has at most one membership.
                b.HasIndex("AccountId", "PrincipalId", "PrincipalKind")
                    .IsUnique();

                b.ToTable("machine_memberships", t =>
                    {
                        t.HasCheckConstraint("CK_machine_memberships_capabilities", "length(\"CapabilitiesJson\") > 0");

                        t.HasCheckConstraint("CK_machine_memberships_host_instance", "\"HostInstanceId\" IS NULL OR (length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_')");

                        t.HasCheckConstraint("CK_machine_memberships_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");

                        // Only 'machine' is accepted. Together with the foreign key on kind, a
                        // membership cannot point at a client principal.
                        t.HasCheckConstraint("CK_machine_memberships_kind", "\"PrincipalKind\" = 'machine'");

                        t.HasCheckConstraint("CK_machine_memberships_priority", "\"Priority\" IS NULL OR \"Priority\" >= 0");

                        t.HasCheckConstraint("CK_machine_memberships_root", "length(\"ProjectRoot\") > 0");
                    });
            });

        // A machine pairing enrolls a machine, mirroring device pairings. The account and
        // approving device are filled in only once the pairing is claimed, while both public keys
        // are required from creation.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachinePairing", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // No IsRequired here, unlike device pairings. A waiting row has a null AccountId
                // under the payload check.
                b.Property<string>("AccountId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ApprovingDeviceId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ClaimSecretHash")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<string>("ConsumedAt")
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("EncryptedContentKey")
                    .HasMaxLength(5500)
                    .HasColumnType("TEXT");

                b.Property<string>("EnrolledMachineId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ExpiresAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("HostInstanceId")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                // Required, and unique across all rows without a filter, as is SigningPublicKey
                // below. This differs from device pairings, where the keys arrive at claim time.
                b.Property<string>("KeyExchangePublicKey")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Label")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Platform")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<string>("ProjectRoot")
                    .IsRequired()
                    .HasMaxLength(2000)
                    .HasColumnType("TEXT");

                b.Property<string>("SigningPublicKey")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("State")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("ClaimSecretHash")
                    .IsUnique();

                b.HasIndex("KeyExchangePublicKey")
                    .IsUnique();

                b.HasIndex("SigningPublicKey")
                    .IsUnique();

                b.HasIndex("AccountId", "ApprovingDeviceId");

                // Among rows that have enrolled a machine, each machine appears at most once per
                // account.
                b.HasIndex("AccountId", "EnrolledMachineId")
                    .IsUnique()
                    .HasFilter("\"EnrolledMachineId\" IS NOT NULL");

                b.HasIndex("State", "ExpiresAt");

                b.HasIndex("AccountId", "State", "ExpiresAt");

                b.ToTable("machine_pairings", t =>
                    {
                        t.HasCheckConstraint("CK_machine_pairings_consumed", "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");

                        t.HasCheckConstraint("CK_machine_pairings_content_key", "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");

                        t.HasCheckConstraint("CK_machine_pairings_expiry", "\"ExpiresAt\" > \"CreatedAt\"");

                        t.HasCheckConstraint("CK_machine_pairings_host_instance", "\"HostInstanceId\" IS NULL OR (length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_')");

                        // The Id must start with 'mpair_' (6 characters) and be at least 7 long,
                        // so 'mpair_' alone fails.
                        t.HasCheckConstraint("CK_machine_pairings_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'mpair_'");

                        t.HasCheckConstraint("CK_machine_pairings_keys", "length(\"ClaimSecretHash\") = 44 AND length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");

                        // AccountId and ApprovingDeviceId are null together or set together, so
                        // neither can be filled in without the other.
                        t.HasCheckConstraint("CK_machine_pairings_owner", "(\"AccountId\" IS NULL AND \"ApprovingDeviceId\" IS NULL) OR (\"AccountId\" IS NOT NULL AND \"ApprovingDeviceId\" IS NOT NULL)");

                        // Waiting rows have no account. Claimed rows add the account. Approved
                        // rows add ConsumedAt, EnrolledMachineId and EncryptedContentKey.
                        // Cancelled and expired rows need ConsumedAt but no enrolled machine or
                        // key.
                        t.HasCheckConstraint("CK_machine_pairings_payload", "(\"State\" = 'waiting' AND \"AccountId\" IS NULL AND \"ConsumedAt\" IS NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'claimed' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'approved' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledMachineId\" IS NOT NULL AND \"EncryptedContentKey\" IS NOT NULL)\r\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");

                        t.HasCheckConstraint("CK_machine_pairings_project_root", "length(\"ProjectRoot\") BETWEEN 1 AND 2000");

                        t.HasCheckConstraint("CK_machine_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");

                        // Follows the same rule as device pairings: approved or cancelled means
                        // consumed by ExpiresAt, and expired means consumed at or after it.
                        t.HasCheckConstraint("CK_machine_pairings_terminal_time", "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
                    });
            });

        // Projects group workspaces, sessions and settings per account. A project may come from an
        // import, identified by a source key.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProject", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("DefaultModel")
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultPermissionMode")
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultReasoningEffort")
                    .HasColumnType("TEXT");

                b.Property<string>("Description")
                    .HasColumnType("TEXT");

                b.Property<string>("ImportMetadataJson")
                    .HasColumnType("TEXT");

                // Up to 2000 characters. It matters only for imported projects, per the origin
                // check and the filtered index below.
                b.Property<string>("ImportSourceKey")
                    .HasMaxLength(2000)
                    .HasColumnType("TEXT");

                b.Property<string>("McpDefaultsJson")
                    .HasColumnType("TEXT");

                b.Property<string>("MemoryRoot")
                    .HasColumnType("TEXT");

                b.Property<string>("Origin")
                    .HasMaxLength(40)
                    .HasColumnType("TEXT");

                b.Property<string>("RulesMd")
                    .HasColumnType("TEXT");

                b.Property<string>("SystemPrompt")
                    .HasColumnType("TEXT");

                b.Property<string>("SystemPromptMode")
                    .HasColumnType("TEXT");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(500)
                    .HasColumnType("TEXT");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("BIGINT");

                b.HasKey("Id");

                // The unique index applies only to rows with Origin 'import' and a source key, so
                // one account cannot import the same source twice, while other projects are
                // unaffected.
                b.HasIndex("AccountId", "ImportSourceKey")
                    .IsUnique()
                    .HasFilter("\"Origin\" = 'import' AND \"ImportSourceKey\" IS NOT NULL");

                b.HasIndex("AccountId", "UpdatedAt");

                b.ToTable("projects", t =>
                    {
                        t.HasCheckConstraint("CK_projects_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                        // A null Origin forbids every import field. Origin 'import' requires a
                        // source key of 1 to 2000 characters, and metadata is optional. For
                        // example, a null Origin with a source key fails.
                        t.HasCheckConstraint("CK_projects_origin", "(\"Origin\" IS NULL AND \"ImportSourceKey\" IS NULL AND \"ImportMetadataJson\" IS NULL) OR (\"Origin\" = 'import' AND length(\"ImportSourceKey\") BETWEEN 1 AND 2000)");

                        // SystemPromptMode and SystemPrompt are both null, or the mode is 'append'
                        // or 'override' with a non-empty prompt.
                        t.HasCheckConstraint("CK_projects_prompt", "(\"SystemPromptMode\" IS NULL AND \"SystemPrompt\" IS NULL) OR (\"SystemPromptMode\" IN ('append', 'override') AND length(\"SystemPrompt\") > 0)");

                        t.HasCheckConstraint("CK_projects_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                        t.HasCheckConstraint("CK_projects_title", "length(\"Title\") BETWEEN 1 AND 500");
                    });
            });

        // A writer lease marks which execution environment holds the write lease on a project,
        // with an expiry and a fencing token.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProjectWriterLease", b =>
            {
                b.Property<string>("AccountId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ProjectId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ExecutionEnvironmentId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<long>("ExpiresAt")
                    .HasColumnType("BIGINT");

                b.Property<long>("FencingToken")
                    .HasColumnType("BIGINT");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("BIGINT");

                // The key (AccountId, ProjectId) allows at most one lease row per project. The
                // relationship pass makes this a one-to-one link to the project.
                b.HasKey("AccountId", "ProjectId");

                b.HasIndex("ExpiresAt");

                // Tokens are unique within an account, so reusing a token for another project of
                // the same account fails.
                b.HasIndex("AccountId", "FencingToken")
                    .IsUnique();

                b.HasIndex("AccountId", "ExecutionEnvironmentId", "ExpiresAt");

                b.ToTable("project_writer_leases", t =>
                    {
                        // ExpiresAt must be strictly after UpdatedAt, so each renewal that updates
                        // UpdatedAt must also move the expiry beyond it.
                        t.HasCheckConstraint("CK_project_writer_leases_expiry", "\"ExpiresAt\" > \"UpdatedAt\"");

                        t.HasCheckConstraint("CK_project_writer_leases_fence", "\"FencingToken\" >= 1");

                        t.HasCheckConstraint("CK_project_writer_leases_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
                    });
            });

        // A provider credential lease carries a sealed credential for one provider account, issued
        // to a client principal for a session and execution environment. Like execution grants, it
        // records versions and a fencing token.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProviderCredentialLease", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<int>("AccountSecurityVersion")
                    .HasColumnType("INTEGER");

                b.Property<string>("Capability")
                    .HasMaxLength(120)
                    .HasColumnType("TEXT");

                b.Property<string>("ClaimedAt")
                    .HasColumnType("TEXT");

                b.Property<int>("ClientCredentialVersion")
                    .HasColumnType("INTEGER");

                b.Property<string>("ClientPrincipalId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // A new row that leaves this null gets 'client' from the database default.
                // CK_provider_credential_leases_identity accepts no other value.
                b.Property<string>("ClientPrincipalKind")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT")
                    .HasDefaultValue("client");

                b.Property<string>("ExecutionEnvironmentId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ExpiresAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("IssuedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("MachineCredentialVersion")
                    .HasColumnType("INTEGER");

                b.Property<string>("Model")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<string>("NonceHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<int>("PolicyVersion")
                    .HasColumnType("INTEGER");

                b.Property<string>("ProviderAccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("RevokedAt")
                    .HasColumnType("TEXT");

                // Required, unbounded, and checked to be non-empty.
                b.Property<string>("SealedCredential")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("SessionId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("TokenHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<long>("WriterFencingToken")
                    .HasColumnType("BIGINT");

                b.HasKey("Id");

                b.HasAlternateKey("AccountId", "Id");

                b.HasIndex("NonceHash")
                    .IsUnique();

                b.HasIndex("TokenHash")
                    .IsUnique();

                b.HasIndex("AccountId", "ClientPrincipalId", "ClientPrincipalKind");

                b.HasIndex("AccountId", "ClientPrincipalId", "ExpiresAt");

                b.HasIndex("AccountId", "ExecutionEnvironmentId", "ExpiresAt");

                b.HasIndex("AccountId", "ProviderAccountId", "ExpiresAt");

                b.HasIndex("AccountId", "SessionId", "ExpiresAt");

                b.ToTable("provider_credential_leases", t =>
                    {
                        t.HasCheckConstraint("CK_provider_credential_leases_fence", "\"WriterFencingToken\" >= 0");

                        t.HasCheckConstraint("CK_provider_credential_leases_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");

                        t.HasCheckConstraint("CK_provider_credential_leases_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND \"ClientPrincipalKind\" = 'client' AND length(\"ProviderAccountId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");

                        // ExpiresAt must be after IssuedAt, and ClaimedAt, if set, must lie within
                        // [IssuedAt, ExpiresAt]. A claim recorded after expiry fails.
                        t.HasCheckConstraint("CK_provider_credential_leases_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"ClaimedAt\" IS NULL OR \"ClaimedAt\" BETWEEN \"IssuedAt\" AND \"ExpiresAt\") AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\")");

                        t.HasCheckConstraint("CK_provider_credential_leases_sealed", "length(\"SealedCredential\") > 0");

                        t.HasCheckConstraint("CK_provider_credential_leases_target", "length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");

                        t.HasCheckConstraint("CK_provider_credential_leases_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"ClientCredentialVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                    });
            });

        // A recovery challenge is a single value issued against a recovery credential, with an
        // expiry and an optional consumption time.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRecoveryChallenge", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ConsumedAt")
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ExpiresAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("RecoveryCredentialId")
                    .IsRequired()
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<string>("Value")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // Value is unique across all accounts and must be exactly 44 characters.
                b.HasIndex("Value")
                    .IsUnique();

                b.HasIndex("AccountId", "RecoveryCredentialId");

                b.HasIndex("AccountId", "ExpiresAt", "ConsumedAt");

                b.ToTable("recovery_challenges", t =>
                    {
                        // When ConsumedAt is set it must fall within the window from CreatedAt to
                        // ExpiresAt.
                        t.HasCheckConstraint("CK_recovery_challenges_consumed", "\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"CreatedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")");

                        t.HasCheckConstraint("CK_recovery_challenges_expiry", "\"ExpiresAt\" > \"CreatedAt\"");

                        // The Id must begin with 'rch_' and be at least 5 characters long.
                        t.HasCheckConstraint("CK_recovery_challenges_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'rch_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RecoveryCredentialId\") BETWEEN 1 AND 300");

                        t.HasCheckConstraint("CK_recovery_challenges_value", "length(\"Value\") = 44");
                    });
            });

        // Recovery credentials hold a signing key and an optional encryption key per account, with
        // a Version number. Revoked rows are kept with RevokedAt set.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRecoveryCredential", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("EncryptionPublicKey")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("RevokedAt")
                    .HasColumnType("TEXT");

                b.Property<string>("SigningPublicKey")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<int>("Version")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                // The filter RevokedAt IS NULL makes this index allow at most one unrevoked
                // credential per account. To replace a credential, the old one must be revoked
                // before the new one is inserted.
                b.HasIndex("AccountId")
                    .IsUnique()
                    .HasFilter("\"RevokedAt\" IS NULL");

                b.HasIndex("EncryptionPublicKey")
                    .IsUnique()
                    .HasFilter("\"EncryptionPublicKey\" IS NOT NULL");

                b.HasIndex("SigningPublicKey")
                    .IsUnique();

                b.HasIndex("AccountId", "RevokedAt");

                // Versions are unique per account and, by CK_recovery_credentials_version, at
                // least 1.
                b.HasIndex("AccountId", "Version")
                    .IsUnique();

                b.ToTable("recovery_credentials", t =>
                    {
                        t.HasCheckConstraint("CK_recovery_credentials_identity", "length(\"Id\") BETWEEN 1 AND 300 AND length(\"AccountId\") BETWEEN 5 AND 200");

                        // The signing key must be 44 characters. An encryption key, if present,
                        // must also be 44 characters and differ from the signing key.
                        t.HasCheckConstraint("CK_recovery_credentials_keys", "length(\"SigningPublicKey\") = 44 AND (\"EncryptionPublicKey\" IS NULL OR (length(\"EncryptionPublicKey\") = 44 AND \"EncryptionPublicKey\" <> \"SigningPublicKey\"))");

                        t.HasCheckConstraint("CK_recovery_credentials_lifecycle", "\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"CreatedAt\"");

                        t.HasCheckConstraint("CK_recovery_credentials_version", "\"Version\" >= 1");
                    });
            });

        // Refresh sessions are keyed by token hash and grouped into families per principal. Each
        // consumed token points to the token that replaced it, forming a chain.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRefreshSession", b =>
            {
                b.Property<string>("TokenHash")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ConsumedAt")
                    .HasColumnType("TEXT");

                // Required. CK_refresh_sessions_dpop accepts 40 to 100 characters.
                b.Property<string>("DpopJkt")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("ExpiresAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("FamilyId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("IssuedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("PrincipalId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ReplacedByTokenHash")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<string>("RevokedAt")
                    .HasColumnType("TEXT");

                b.HasKey("TokenHash");

                b.HasIndex("ExpiresAt");

                b.HasIndex("AccountId", "FamilyId");

                // No two sessions of one account may name the same replacement hash, so each token
                // can be the successor of at most one other.
                b.HasIndex("AccountId", "ReplacedByTokenHash")
                    .IsUnique();

                b.HasIndex("AccountId", "PrincipalId", "RevokedAt");

                // Indexes the same four columns as the self-referencing replacement foreign key
                // declared in the relationship pass.
                b.HasIndex("AccountId", "PrincipalId", "FamilyId", "ReplacedByTokenHash");

                b.ToTable("refresh_sessions", t =>
                    {
                        // When ConsumedAt is set it must lie between IssuedAt and ExpiresAt.
                        t.HasCheckConstraint("CK_refresh_sessions_consumed", "\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"IssuedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")");

                        t.HasCheckConstraint("CK_refresh_sessions_dpop", "length(\"DpopJkt\") BETWEEN 40 AND 100");

                        t.HasCheckConstraint("CK_refresh_sessions_expiry", "\"ExpiresAt\" > \"IssuedAt\"");

                        // TokenHash must be 64 characters. A replacement hash, if present, must
                        // also be 64 and differ from the row's own hash, so a row cannot replace
                        // itself.
                        t.HasCheckConstraint("CK_refresh_sessions_hashes", "length(\"TokenHash\") = 64 AND (\"ReplacedByTokenHash\" IS NULL OR (length(\"ReplacedByTokenHash\") = 64 AND \"ReplacedByTokenHash\" <> \"TokenHash\"))");

                        // FamilyId must start with 'fam_' and be 5 to 200 characters long.
                        t.HasCheckConstraint("CK_refresh_sessions_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200 AND length(\"FamilyId\") BETWEEN 5 AND 200 AND substr(\"FamilyId\", 1, 4) = 'fam_'");

                        // ConsumedAt and ReplacedByTokenHash are set together or left null
                        // together. Consuming a token without naming its replacement fails.
                        t.HasCheckConstraint("CK_refresh_sessions_replacement", "(\"ConsumedAt\" IS NULL AND \"ReplacedByTokenHash\" IS NULL) OR (\"ConsumedAt\" IS NOT NULL AND \"ReplacedByTokenHash\" IS NOT NULL)");

                        t.HasCheckConstraint("CK_refresh_sessions_revoked", "\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\"");
                    });
            });

        // Security audit events log actions per account, with an actor kind, optional actor
        // principal, outcome, and JSON metadata.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSecurityAuditEvent", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ActorKind")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("ActorPrincipalId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("EventType")
                    .IsRequired()
                    .HasMaxLength(120)
                    .HasColumnType("TEXT");

                b.Property<string>("MetadataJson")
                    .IsRequired()
                    .HasMaxLength(8000)
                    .HasColumnType("TEXT");

                b.Property<string>("Outcome")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("ResourceIdHash")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<string>("ResourceKind")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AccountId", "CreatedAt");

                b.HasIndex("AccountId", "ActorPrincipalId", "CreatedAt");

                b.HasIndex("AccountId", "EventType", "CreatedAt");

                b.ToTable("security_audit_events", t =>
                    {
                        // Client and machine actors must name a principal, and recovery and system
                        // actors must not. For example, ActorKind 'system' with an
                        // ActorPrincipalId fails, and 'client' without one fails.
                        t.HasCheckConstraint("CK_security_audit_events_actor", "\"ActorKind\" IN ('client', 'machine', 'recovery', 'system') AND ((\"ActorKind\" IN ('client', 'machine')) = (\"ActorPrincipalId\" IS NOT NULL))");

                        t.HasCheckConstraint("CK_security_audit_events_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'aud_' AND length(\"AccountId\") BETWEEN 5 AND 200");

                        t.HasCheckConstraint("CK_security_audit_events_outcome", "\"Outcome\" IN ('success', 'failure', 'denied')");

                        // EventType must be 1 to 120 characters and MetadataJson 2 to 8000.
                        // ResourceIdHash, if present, must be exactly 64 characters.
                        t.HasCheckConstraint("CK_security_audit_events_payload", "length(\"EventType\") BETWEEN 1 AND 120 AND length(\"MetadataJson\") BETWEEN 2 AND 8000 AND (\"ResourceIdHash\" IS NULL OR length(\"ResourceIdHash\") = 64)");
                    });
            });

        // Sessions hold per-account work state: agent state, metadata, defaults and an optional
        // project, workspace and environment. Message rows hang off them and are deleted with
        // them.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSession", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // Active and Archived are ints limited to 0 or 1 by CK_sessions_boolean, and
                // CK_sessions_archived forbids both being 1.
                b.Property<int>("Active")
                    .HasColumnType("INTEGER");

                b.Property<string>("AgentState")
                    .HasColumnType("TEXT");

                // AgentStateVersion, MetadataVersion and Seq are plain ints that
                // CK_sessions_versions keeps at 0 or above.
                b.Property<int>("AgentStateVersion")
                    .HasColumnType("INTEGER");

                b.Property<int>("Archived")
                    .HasColumnType("INTEGER");

                b.Property<string>("Attention")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("CreatedByAgentId")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<string>("DataEncryptionKey")
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultModel")
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultPermissionMode")
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultReasoningEffort")
                    .HasColumnType("TEXT");

                b.Property<string>("ExecutionEnvironmentId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Kind")
                    .IsRequired()
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<long>("LastActiveAt")
                    .HasColumnType("BIGINT");

                b.Property<long?>("LastMessageAt")
                    .HasColumnType("BIGINT");

                // Metadata and Tag are required but unbounded, with no check on their content.
                b.Property<string>("Metadata")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("MetadataVersion")
                    .HasColumnType("INTEGER");

                b.Property<string>("ParentSessionId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ProjectId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<int>("Seq")
                    .HasColumnType("INTEGER");

                b.Property<string>("SpawnReason")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<string>("Tag")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("WorkspaceId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AccountId", "UpdatedAt");

                b.HasIndex("AccountId", "Active", "LastActiveAt");

                b.HasIndex("AccountId", "Archived", "LastActiveAt");

                b.HasIndex("AccountId", "ExecutionEnvironmentId", "LastActiveAt");

                b.HasIndex("AccountId", "ParentSessionId", "CreatedAt");

                b.HasIndex("AccountId", "ProjectId", "LastActiveAt");

                b.HasIndex("AccountId", "WorkspaceId", "LastActiveAt");

                // This index holds the four columns of the workspace foreign key declared in the
                // relationship pass.
                b.HasIndex("AccountId", "WorkspaceId", "ProjectId", "ExecutionEnvironmentId");

                b.ToTable("sessions", t =>
                    {
                        // Setting Archived to 1 on a session whose Active is still 1 fails, so
                        // Active has to be cleared in the same or an earlier update.
                        t.HasCheckConstraint("CK_sessions_archived", "NOT (\"Archived\" = 1 AND \"Active\" = 1)");

                        t.HasCheckConstraint("CK_sessions_attention", "\"Attention\" IS NULL OR \"Attention\" IN ('warning', 'error')");

                        t.HasCheckConstraint("CK_sessions_boolean", "\"Active\" IN (0, 1) AND \"Archived\" IN (0, 1)");

                        // A workspace needs an execution environment, and that environment's Id
                        // must be 5 to 200 characters. For example, a WorkspaceId with a null
                        // ExecutionEnvironmentId fails.
                        t.HasCheckConstraint("CK_sessions_execution_environment", "(\"ExecutionEnvironmentId\" IS NULL OR length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200) AND (\"WorkspaceId\" IS NULL OR \"ExecutionEnvironmentId\" IS NOT NULL)");

                        t.HasCheckConstraint("CK_sessions_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                        t.HasCheckConstraint("CK_sessions_kind", "length(\"Kind\") BETWEEN 1 AND 80");

                        // LastActiveAt, and LastMessageAt when present, must lie between CreatedAt
                        // and UpdatedAt inclusive, so raising either of them needs UpdatedAt
                        // raised at least as far.
                        t.HasCheckConstraint("CK_sessions_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND \"LastActiveAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\" AND (\"LastMessageAt\" IS NULL OR \"LastMessageAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");

                        t.HasCheckConstraint("CK_sessions_versions", "\"MetadataVersion\" >= 0 AND \"AgentStateVersion\" >= 0 AND \"Seq\" >= 0");

                        // A workspace requires a project. The four-column workspace foreign key
                        // then requires both to match the workspace.
                        t.HasCheckConstraint("CK_sessions_workspace_project", "\"WorkspaceId\" IS NULL OR \"ProjectId\" IS NOT NULL");
                    });
            });

        // Session messages are encrypted content entries of a session, numbered by Seq and
        // optionally tagged with a LocalId.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSessionMessage", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // Required and unbounded. ContentType is limited to 1 to 100 characters by its
                // check.
                b.Property<string>("ContentCiphertext")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ContentType")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("LocalId")
                    .HasMaxLength(500)
                    .HasColumnType("TEXT");

                b.Property<int>("Seq")
                    .HasColumnType("INTEGER");

                b.Property<string>("SessionId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("BIGINT");

                b.HasKey("Id");

                // Within one session, LocalId values are unique and so are Seq values. Inserting a
                // second message with an existing Seq fails.
                b.HasIndex("AccountId", "SessionId", "LocalId")
                    .IsUnique();

                b.HasIndex("AccountId", "SessionId", "Seq")
                    .IsUnique();

                b.ToTable("session_messages", t =>
                    {
                        t.HasCheckConstraint("CK_session_messages_content_type", "length(\"ContentType\") BETWEEN 1 AND 100");

                        t.HasCheckConstraint("CK_session_messages_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");

                        t.HasCheckConstraint("CK_session_messages_seq", "\"Seq\" >= 0");

                        t.HasCheckConstraint("CK_session_messages_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                    });
            });

        // Signing keys hold public and protected private key material per server identity, with a
        // state and an optional retirement time.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSigningKey", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Algorithm")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("CreatedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("NotBefore")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ProtectedPrivateKey")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("PublicKey")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("RetireAt")
                    .HasColumnType("TEXT");

                b.Property<string>("ServerIdentity")
                    .IsRequired()
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<string>("State")
                    .IsRequired()
                    .HasMaxLength(30)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("RetireAt");

                // The filter State = 'active' allows at most one active key per server identity.
                // Promoting a new key needs the old one moved out of 'active' first.
                b.HasIndex("ServerIdentity", "State")
                    .IsUnique()
                    .HasFilter("\"State\" = 'active'");

                b.ToTable("signing_keys", t =>
                    {
                        // Only 'ES256' is accepted as the algorithm.
                        t.HasCheckConstraint("CK_signing_keys_algorithm", "\"Algorithm\" IN ('ES256')");

                        t.HasCheckConstraint("CK_signing_keys_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"ServerIdentity\") BETWEEN 5 AND 300");

                        // RetireAt, if set, must be strictly after NotBefore.
                        t.HasCheckConstraint("CK_signing_keys_lifecycle", "\"RetireAt\" IS NULL OR \"RetireAt\" > \"NotBefore\"");

                        t.HasCheckConstraint("CK_signing_keys_material", "length(\"PublicKey\") > 0 AND length(\"ProtectedPrivateKey\") > 0");

                        // State must be one of 'active', 'retiring' or 'verification-only'.
                        t.HasCheckConstraint("CK_signing_keys_state", "\"State\" IN ('active', 'retiring', 'verification-only')");
                    });
            });

        // A per-account key-value store keyed by (AccountId, Key). The Value is required and
        // unbounded, and the Version is kept at 0 or above.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellUserKv", b =>
            {
                b.Property<string>("AccountId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Key")
                    .HasMaxLength(1000)
                    .HasColumnType("TEXT");

                b.Property<string>("Value")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("Version")
                    .HasColumnType("INTEGER");

                b.HasKey("AccountId", "Key");

                b.ToTable("user_kv_store", t =>
                    {
                        t.HasCheckConstraint("CK_user_kv_store_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Key\") BETWEEN 1 AND 1000");

                        t.HasCheckConstraint("CK_user_kv_store_version", "\"Version\" >= 0");
                    });
            });

        // A workflow is a named, slugged document in one workspace of an account. Its stored
        // revisions are in workflow_revisions and its runs in workflow_runs, and both are deleted
        // with it.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflow", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                // Must be exactly 64 characters, per CK_workflows_payload.
                b.Property<string>("ContentHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                // Nullable. When present it must lie between 1 and the current Revision.
                b.Property<int?>("DeployedRevision")
                    .HasColumnType("INTEGER");

                b.Property<string>("Description")
                    .HasMaxLength(2000)
                    .HasColumnType("TEXT");

                // DocumentJson must be 2 to 16000 characters. SourceText is optional, bounded at
                // 16000 in the model, and has no check.
                b.Property<string>("DocumentJson")
                    .IsRequired()
                    .HasMaxLength(16000)
                    .HasColumnType("TEXT");

                b.Property<bool>("Enabled")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ProjectId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<int>("Revision")
                    .HasColumnType("INTEGER");

                b.Property<string>("Slug")
                    .IsRequired()
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<string>("SourceText")
                    .HasMaxLength(16000)
                    .HasColumnType("TEXT");

                // Limited to 'manual', 'schedule' or 'event' by CK_workflows_trigger.
                b.Property<string>("TriggerKind")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("WorkspaceId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

                // Slugs are unique per workspace within an account, so two workflows in one
                // workspace cannot share a slug, while different workspaces can.
                b.HasIndex("AccountId", "WorkspaceId", "Slug")
                    .IsUnique();

                b.ToTable("workflows", t =>
                    {
                        // The Id must begin with 'wf_' (3 characters) and be at least 5 long, so
                        // at least two characters follow the prefix. 'wf_a' fails and 'wf_ab'
                        // passes.
                        t.HasCheckConstraint("CK_workflows_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 3) = 'wf_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"Slug\") BETWEEN 1 AND 80");

                        t.HasCheckConstraint("CK_workflows_payload", "length(\"ContentHash\") = 64 AND length(\"DocumentJson\") BETWEEN 2 AND 16000 AND length(\"Name\") BETWEEN 1 AND 200");

                        // Revision must be at least 1. With Revision 3, a DeployedRevision of 4
                        // fails and 2 passes, so raising the deployed revision needs Revision
                        // raised at least as far.
                        t.HasCheckConstraint("CK_workflows_revision", "\"Revision\" >= 1 AND (\"DeployedRevision\" IS NULL OR \"DeployedRevision\" BETWEEN 1 AND \"Revision\")");

                        t.HasCheckConstraint("CK_workflows_trigger", "\"TriggerKind\" IN ('manual', 'schedule', 'event')");
                    });
            });

        // Workflow revisions store one document per revision number of a workflow, with its
        // content hash.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRevision", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("ContentHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("DocumentJson")
                    .IsRequired()
                    .HasMaxLength(16000)
                    .HasColumnType("TEXT");

                b.Property<int>("Revision")
                    .HasColumnType("INTEGER");

                b.Property<string>("WorkflowId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // Each revision number appears once per workflow within an account, so inserting
                // revision 2 twice fails.
                b.HasIndex("AccountId", "WorkflowId", "Revision")
                    .IsUnique();

                b.ToTable("workflow_revisions", t =>
                    {
                        t.HasCheckConstraint("CK_workflow_revisions_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkflowId\") BETWEEN 5 AND 200");

                        // The same hash and document length rules as workflows apply here, and
                        // Revision must be at least 1.
                        t.HasCheckConstraint("CK_workflow_revisions_payload", "length(\"ContentHash\") = 64 AND length(\"DocumentJson\") BETWEEN 2 AND 16000");

                        t.HasCheckConstraint("CK_workflow_revisions_revision", "\"Revision\" >= 1");
                    });
            });

        // A workflow run is one execution of a workflow, recording workspace, slug, revision,
        // trigger and state. Its per-node rows are in workflow_run_nodes and are deleted with it.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRun", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<bool>("CancelRequested")
                    .HasColumnType("INTEGER");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("ErrorCode")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<long?>("FinishedAt")
                    .HasColumnType("BIGINT");

                // Revision, Slug and TriggerKind carry only model length limits. No check
                // constrains their values in this table.
                b.Property<int>("Revision")
                    .HasColumnType("INTEGER");

                b.Property<string>("Slug")
                    .IsRequired()
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<string>("State")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("TriggerKind")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("WorkflowId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("WorkspaceId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AccountId", "WorkflowId");

                // This index orders a workspace's runs of one slug by UpdatedAt, while the index
                // above lists runs per workflow.
                b.HasIndex("AccountId", "WorkspaceId", "Slug", "UpdatedAt");

                b.ToTable("workflow_runs", t =>
                    {
                        // Runs that succeeded, failed or were cancelled must have FinishedAt set,
                        // and queued or running ones must not.
                        t.HasCheckConstraint("CK_workflow_runs_finished_state", "(\"State\" IN ('succeeded', 'failed', 'cancelled') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'cancelled') AND \"FinishedAt\" IS NULL)");

                        // The Id must begin with 'wfrun_' (6 characters) and be at least 8 long,
                        // so two or more characters follow the prefix.
                        t.HasCheckConstraint("CK_workflow_runs_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wfrun_' AND length(\"AccountId\") BETWEEN 5 AND 200");

                        t.HasCheckConstraint("CK_workflow_runs_state", "\"State\" IN ('queued', 'running', 'succeeded', 'failed', 'cancelled')");
                    });
            });

        // Run nodes hold the state, output and error of each node within one run, keyed by
        // (AccountId, RunId, NodeId).
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRunNode", b =>
            {
                b.Property<string>("AccountId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("RunId")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("NodeId")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<string>("ErrorCode")
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                // Nullable, bounded at 4000 characters in the model, with no check constraint.
                b.Property<string>("OutputJson")
                    .HasMaxLength(4000)
                    .HasColumnType("TEXT");

                b.Property<string>("State")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("BIGINT");

                b.HasKey("AccountId", "RunId", "NodeId");

                b.ToTable("workflow_run_nodes", t =>
                    {
                        // 'skipped' is allowed here but not on runs. The table has no finish-time
                        // column, so no rule pairs state with time.
                        t.HasCheckConstraint("CK_workflow_run_nodes_state", "\"State\" IN ('queued', 'running', 'succeeded', 'failed', 'cancelled', 'skipped')");
                    });
            });

        // Workspaces place a project on one execution environment, with a working directory, sync
        // data and a small state machine.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkspace", b =>
            {
                b.Property<string>("Id")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("AccountId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<long>("CreatedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("Cwd")
                    .IsRequired()
                    .HasMaxLength(4000)
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultModel")
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultPermissionMode")
                    .HasColumnType("TEXT");

                b.Property<string>("DefaultReasoningEffort")
                    .HasColumnType("TEXT");

                // Required. Its link to execution_environments is a restrict foreign key, so an
                // environment cannot be deleted while workspaces use it.
                b.Property<string>("ExecutionEnvironmentId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("LastCheckpointId")
                    .HasColumnType("TEXT");

                b.Property<string>("LastError")
                    .HasColumnType("TEXT");

                b.Property<long?>("LastSyncedAt")
                    .HasColumnType("BIGINT");

                b.Property<string>("MemoryRoot")
                    .HasColumnType("TEXT");

                b.Property<string>("ProjectId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("State")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                // A BIGINT counter kept at 0 or above by CK_workspaces_revision.
                b.Property<long>("SyncRevision")
                    .HasColumnType("BIGINT");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(500)
                    .HasColumnType("TEXT");

                b.Property<long>("UpdatedAt")
                    .HasColumnType("BIGINT");

                b.HasKey("Id");

                b.HasIndex("AccountId", "ExecutionEnvironmentId", "UpdatedAt");

                // An account may have only one workspace per project and execution environment, so
                // a second workspace for the same pair fails.
                b.HasIndex("AccountId", "ProjectId", "ExecutionEnvironmentId")
                    .IsUnique();

                b.HasIndex("AccountId", "ProjectId", "UpdatedAt");

                b.HasIndex("AccountId", "ProjectId", "State", "UpdatedAt");

                b.ToTable("workspaces", t =>
                    {
                        t.HasCheckConstraint("CK_workspaces_execution_environment", "length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");

                        // A failed workspace needs a non-empty LastError, and every other state
                        // requires LastError to be null. Leaving 'failed' therefore means clearing
                        // the error in the same update.
                        t.HasCheckConstraint("CK_workspaces_failure", "(\"State\" = 'failed' AND length(\"LastError\") > 0) OR (\"State\" <> 'failed' AND \"LastError\" IS NULL)");

                        t.HasCheckConstraint("CK_workspaces_identity", "length(\"Title\") BETWEEN 1 AND 500 AND length(\"Cwd\") BETWEEN 1 AND 4000");

                        t.HasCheckConstraint("CK_workspaces_ids", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200");

                        t.HasCheckConstraint("CK_workspaces_revision", "\"SyncRevision\" >= 0");

                        // State must be one of 'preparing', 'ready', 'stale' or 'failed'.
                        t.HasCheckConstraint("CK_workspaces_state", "\"State\" IN ('preparing', 'ready', 'stale', 'failed')");

                        // LastSyncedAt, if present, must fall between CreatedAt and UpdatedAt
                        // inclusive.
                        t.HasCheckConstraint("CK_workspaces_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"LastSyncedAt\" IS NULL OR \"LastSyncedAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");
                    });
            });

        // The relationship pass begins here. Foreign keys that use HasPrincipalKey target a key
        // other than the primary key, and EF Core makes those principal columns an alternate key
        // on the target entity.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAccount", b =>
            {
                // The dependent side starts with the account's own Id, so a default project must
                // belong to that same account. Restrict makes deleting that project fail until the
                // default is cleared. No navigation property is mapped.
                b.HasOne("Dramenex.Cell.Db.Entities.CellProject", null)
                    .WithMany()
                    .HasForeignKey("Id", "DefaultProjectId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict)
                    .HasConstraintName("FK_account_default_project");

                // The default session must belong to the same account, and Restrict blocks its
                // deletion while it is the default.
                b.HasOne("Dramenex.Cell.Db.Entities.CellSession", null)
                    .WithMany()
                    .HasForeignKey("Id", "DefaultSessionId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict)
                    .HasConstraintName("FK_account_default_session");

                // Matching (AccountId, Id, ProjectId) of the workspace means the default workspace
                // must belong to this account and to the account's default project.
                b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", null)
                    .WithMany()
                    .HasForeignKey("Id", "DefaultWorkspaceId", "DefaultProjectId")
                    .HasPrincipalKey("AccountId", "Id", "ProjectId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .HasConstraintName("FK_account_default_workspace");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAuthPrincipal", b =>
            {
                // Deleting an account cascades to its principals. The account exposes them through
                // the AuthPrincipals collection.
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("AuthPrincipals")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Account");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellBackgroundTask", b =>
            {
                // Cascade on account delete. The empty WithMany leaves the account without a
                // collection of tasks.
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany()
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Account");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellBrowserSession", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("BrowserSessions")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Pairing AccountId with ClientDeviceId keeps the device in the session's account.
                // Deleting a device deletes its browser sessions.
                b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", "ClientDevice")
                    .WithMany("BrowserSessions")
                    .HasForeignKey("AccountId", "ClientDeviceId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_browser_session_device");

                // Deleting a principal deletes its browser sessions, through the same
                // account-scoped key pattern.
                b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "Principal")
                    .WithMany("BrowserSessions")
                    .HasForeignKey("AccountId", "PrincipalId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_browser_session_principal");

                b.Navigation("Account");

                b.Navigation("ClientDevice");

                b.Navigation("Principal");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellClientDevice", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("ClientDevices")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // A one-to-one link on (AccountId, PrincipalId, PrincipalKind) to the principal's
                // (AccountId, Id, Kind). The stored kind must match the principal's kind, and
                // deleting the principal deletes its device.
                b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "Principal")
                    .WithOne("ClientDevice")
                    .HasForeignKey("Dramenex.Cell.Db.Entities.CellClientDevice", "AccountId", "PrincipalId", "PrincipalKind")
                    .HasPrincipalKey("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "AccountId", "Id", "Kind")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_client_device_principal_kind");

                b.Navigation("Account");

                b.Navigation("Principal");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellCommandExecution", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany()
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Account");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellCommandExecutionOutput", b =>
            {
                // Outputs are matched by account and execution Id and are deleted with their
                // execution.
                b.HasOne("Dramenex.Cell.Db.Entities.CellCommandExecution", "Execution")
                    .WithMany("Outputs")
                    .HasForeignKey("AccountId", "ExecutionId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Execution");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDevicePairing", b =>
            {
                // The approving device is required and in the same account. Deleting it deletes
                // the pairings it approved.
                b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", null)
                    .WithMany()
                    .HasForeignKey("AccountId", "ApprovingDeviceId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_device_pairing_approver");

                // The enrolled device link is optional. Restrict keeps a device from being deleted
                // while a pairing records it as enrolled.
                b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", null)
                    .WithMany()
                    .HasForeignKey("AccountId", "EnrolledDeviceId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict)
                    .HasConstraintName("FK_device_pairing_enrolled_device");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDomainEvent", b =>
            {
                // Domain events and their watermark each cascade from the account and have no
                // account-side collection.
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany()
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Account");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDomainEventWatermark", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany()
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Account");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("ExecutionEnvironments")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // An environment's optional machine must be in the same account. Restrict makes
                // deleting a machine membership fail while environments still reference it.
                b.HasOne("Dramenex.Cell.Db.Entities.CellMachineMembership", "Machine")
                    .WithMany("ExecutionEnvironments")
                    .HasForeignKey("AccountId", "MachineId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict)
                    .HasConstraintName("FK_execution_environment_machine");

                b.Navigation("Account");

                b.Navigation("Machine");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionGrant", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("ExecutionGrants")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Each of the grant's environment, project and session must belong to the grant's
                // account, and deleting any of them deletes the grant.
                b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                    .WithMany()
                    .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_execution_grant_execution_environment");

                b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                    .WithMany()
                    .HasForeignKey("AccountId", "ProjectId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_execution_grant_project");

                b.HasOne("Dramenex.Cell.Db.Entities.CellSession", "Session")
                    .WithMany()
                    .HasForeignKey("AccountId", "SessionId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_execution_grant_session");

                // The link includes ClientPrincipalKind, so the grant's stored kind must match the
                // principal's Kind.
                b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "ClientPrincipal")
                    .WithMany()
                    .HasForeignKey("AccountId", "ClientPrincipalId", "ClientPrincipalKind")
                    .HasPrincipalKey("AccountId", "Id", "Kind")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_execution_grant_client_principal");

                // The three-column key requires the grant's project to be the workspace's project,
                // and deleting the workspace deletes the grant.
                b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                    .WithMany()
                    .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                    .HasPrincipalKey("AccountId", "Id", "ProjectId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_execution_grant_workspace");

                b.Navigation("Account");

                b.Navigation("ClientPrincipal");

                b.Navigation("ExecutionEnvironment");

                b.Navigation("Project");

                b.Navigation("Session");

                b.Navigation("Workspace");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellIntegrationAccount", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("IntegrationAccounts")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Optional machine link within the account. Restrict blocks deleting a machine
                // that integration accounts still name.
                b.HasOne("Dramenex.Cell.Db.Entities.CellMachineMembership", "Machine")
                    .WithMany()
                    .HasForeignKey("AccountId", "MachineId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict)
                    .HasConstraintName("FK_integration_account_machine");

                b.Navigation("Account");

                b.Navigation("Machine");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellIntegrationAutoModel", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("IntegrationAutoModels")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Deleting an integration account removes its auto-model row. The same
                // account-scoped pairing applies to preferences below.
                b.HasOne("Dramenex.Cell.Db.Entities.CellIntegrationAccount", "IntegrationAccount")
                    .WithMany()
                    .HasForeignKey("AccountId", "IntegrationAccountId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_integration_auto_model_account");

                b.Navigation("Account");

                b.Navigation("IntegrationAccount");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellIntegrationPreference", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("IntegrationPreferences")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("Dramenex.Cell.Db.Entities.CellIntegrationAccount", "IntegrationAccount")
                    .WithMany()
                    .HasForeignKey("AccountId", "IntegrationAccountId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_integration_preference_account");

                b.Navigation("Account");

                b.Navigation("IntegrationAccount");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellLaunchWitness", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany()
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // These restrict links have no HasConstraintName, so EF Core's naming convention
                // supplies their constraint names.
                b.HasOne("Dramenex.Cell.Db.Entities.CellMachineMembership", "Machine")
                    .WithMany()
                    .HasForeignKey("AccountId", "MachineId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                    .WithMany()
                    .HasForeignKey("AccountId", "ProjectId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Dramenex.Cell.Db.Entities.CellMachineMembership", "RequestedMachine")
                    .WithMany()
                    .HasForeignKey("AccountId", "RequestedMachineId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict);

                // The session link is required, and deleting the session deletes its witness.
                b.HasOne("Dramenex.Cell.Db.Entities.CellSession", "Session")
                    .WithMany()
                    .HasForeignKey("AccountId", "SessionId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_launch_witness_session");

                // The optional workspace link requires the witness's project to match the
                // workspace's project. Restrict blocks deleting a workspace that witnesses still
                // name.
                b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                    .WithMany()
                    .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                    .HasPrincipalKey("AccountId", "Id", "ProjectId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .HasConstraintName("FK_launch_witness_workspace");

                b.Navigation("Account");

                b.Navigation("Machine");

                b.Navigation("Project");

                b.Navigation("RequestedMachine");

                b.Navigation("Session");

                b.Navigation("Workspace");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachineMembership", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("MachineMemberships")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // The same one-to-one, kind-matched link used for client devices, here for machine
                // principals.
                b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "Principal")
                    .WithOne("MachineMembership")
                    .HasForeignKey("Dramenex.Cell.Db.Entities.CellMachineMembership", "AccountId", "PrincipalId", "PrincipalKind")
                    .HasPrincipalKey("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "AccountId", "Id", "Kind")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_machine_membership_principal_kind");

                b.Navigation("Account");

                b.Navigation("Principal");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachinePairing", b =>
            {
                // Not marked required, because AccountId and ApprovingDeviceId may both be null.
                // Under SQL's default match rule a composite foreign key is not checked while any
                // of its columns is null. Deleting the approving device deletes the pairing.
                b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", null)
                    .WithMany()
                    .HasForeignKey("AccountId", "ApprovingDeviceId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasConstraintName("FK_machine_pairing_approver");

                // Restrict keeps an enrolled machine membership from being deleted while a pairing
                // names it.
                b.HasOne("Dramenex.Cell.Db.Entities.CellMachineMembership", null)
                    .WithMany()
                    .HasForeignKey("AccountId", "EnrolledMachineId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict)
                    .HasConstraintName("FK_machine_pairing_enrolled_machine");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProject", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("Projects")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Account");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProjectWriterLease", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany()
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Restrict blocks deleting an environment that still holds a project's writer
                // lease.
                b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                    .WithMany()
                    .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired()
                    .HasConstraintName("FK_writer_lease_execution_environment");

                // A one-to-one link from the lease to its project, which matches the lease's key
                // on (AccountId, ProjectId). Deleting the project deletes its lease.
                b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                    .WithOne()
                    .HasForeignKey("Dramenex.Cell.Db.Entities.CellProjectWriterLease", "AccountId", "ProjectId")
                    .HasPrincipalKey("Dramenex.Cell.Db.Entities.CellProject", "AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_writer_lease_project");

                b.Navigation("Account");

                b.Navigation("ExecutionEnvironment");

                b.Navigation("Project");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProviderCredentialLease", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("ProviderCredentialLeases")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Deleting the environment, provider account, session or client principal deletes
                // the lease. Each link is scoped by AccountId.
                b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                    .WithMany()
                    .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_provider_lease_execution_environment");

                b.HasOne("Dramenex.Cell.Db.Entities.CellIntegrationAccount", "ProviderAccount")
                    .WithMany()
                    .HasForeignKey("AccountId", "ProviderAccountId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_provider_lease_provider_account");

                b.HasOne("Dramenex.Cell.Db.Entities.CellSession", "Session")
                    .WithMany()
                    .HasForeignKey("AccountId", "SessionId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_provider_lease_session");

                // Includes ClientPrincipalKind in the key, so the lease's kind must equal the
                // principal's Kind.
                b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "ClientPrincipal")
                    .WithMany()
                    .HasForeignKey("AccountId", "ClientPrincipalId", "ClientPrincipalKind")
                    .HasPrincipalKey("AccountId", "Id", "Kind")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_provider_lease_client_principal");

                b.Navigation("Account");

                b.Navigation("ClientPrincipal");

                b.Navigation("ExecutionEnvironment");

                b.Navigation("ProviderAccount");

                b.Navigation("Session");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRecoveryChallenge", b =>
            {
                // Challenges reach the account only through their credential. They are deleted
                // with it, and it cascades from the account in turn.
                b.HasOne("Dramenex.Cell.Db.Entities.CellRecoveryCredential", "RecoveryCredential")
                    .WithMany("Challenges")
                    .HasForeignKey("AccountId", "RecoveryCredentialId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_recovery_challenge_credential");

                b.Navigation("RecoveryCredential");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRecoveryCredential", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("RecoveryCredentials")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Account");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRefreshSession", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "Principal")
                    .WithMany("RefreshSessions")
                    .HasForeignKey("AccountId", "PrincipalId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_refresh_session_principal");

                // A self-reference: a consumed session's replacement must share its account,
                // principal and family. Restrict blocks deleting a session that another row names
                // as its replacement.
                b.HasOne("Dramenex.Cell.Db.Entities.CellRefreshSession", null)
                    .WithMany()
                    .HasForeignKey("AccountId", "PrincipalId", "FamilyId", "ReplacedByTokenHash")
                    .HasPrincipalKey("AccountId", "PrincipalId", "FamilyId", "TokenHash")
                    .OnDelete(DeleteBehavior.Restrict)
                    .HasConstraintName("FK_refresh_session_replacement");

                b.Navigation("Principal");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSecurityAuditEvent", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("SecurityAuditEvents")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // The optional actor principal must be in the event's account. Restrict makes
                // deleting a principal fail while audit events name it.
                b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "ActorPrincipal")
                    .WithMany("SecurityAuditEvents")
                    .HasForeignKey("AccountId", "ActorPrincipalId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict)
                    .HasConstraintName("FK_security_audit_actor");

                b.Navigation("Account");

                b.Navigation("ActorPrincipal");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSession", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany("Sessions")
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Environment and project links are optional and restrict, so neither can be
                // deleted while sessions reference it.
                b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                    .WithMany()
                    .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict)
                    .HasConstraintName("FK_session_execution_environment");

                b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                    .WithMany("Sessions")
                    .HasForeignKey("AccountId", "ProjectId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict)
                    .HasConstraintName("FK_session_project");

                // Matching on four columns requires the session's project and execution
                // environment to equal those of its workspace. A session whose WorkspaceId is null
                // skips this check.
                b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                    .WithMany("Sessions")
                    .HasForeignKey("AccountId", "WorkspaceId", "ProjectId", "ExecutionEnvironmentId")
                    .HasPrincipalKey("AccountId", "Id", "ProjectId", "ExecutionEnvironmentId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .HasConstraintName("FK_session_workspace_project");

                b.Navigation("Account");

                b.Navigation("ExecutionEnvironment");

                b.Navigation("Project");

                b.Navigation("Workspace");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSessionMessage", b =>
            {
                // Messages are deleted with their session, matched by account and session Id.
                b.HasOne("Dramenex.Cell.Db.Entities.CellSession", "Session")
                    .WithMany("Messages")
                    .HasForeignKey("AccountId", "SessionId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_session_message_session");

                b.Navigation("Session");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellUserKv", b =>
            {
                // Cascade from the account, with no navigation on either side.
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                    .WithMany()
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflow", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany()
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // The workflow's project must be its workspace's project. Deleting the workspace
                // deletes its workflows, and through them their revisions and runs.
                b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                    .WithMany()
                    .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                    .HasPrincipalKey("AccountId", "Id", "ProjectId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Account");

                b.Navigation("Workspace");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRevision", b =>
            {
                // Revisions, runs and run nodes each cascade from their parent, matched by
                // AccountId plus the parent's Id.
                b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflow", "Workflow")
                    .WithMany("Revisions")
                    .HasForeignKey("AccountId", "WorkflowId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Workflow");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRun", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflow", "Workflow")
                    .WithMany("Runs")
                    .HasForeignKey("AccountId", "WorkflowId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Workflow");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRunNode", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellWorkflowRun", "Run")
                    .WithMany("Nodes")
                    .HasForeignKey("AccountId", "RunId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Run");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkspace", b =>
            {
                b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                    .WithMany()
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Restrict keeps an environment with workspaces from being deleted, while deleting
                // the project deletes its workspaces.
                b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                    .WithMany("Workspaces")
                    .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired()
                    .HasConstraintName("FK_workspace_execution_environment");

                b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                    .WithMany("Workspaces")
                    .HasForeignKey("AccountId", "ProjectId")
                    .HasPrincipalKey("AccountId", "Id")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired()
                    .HasConstraintName("FK_workspace_project");

                b.Navigation("Account");

                b.Navigation("ExecutionEnvironment");

                b.Navigation("Project");
            });

        // The collection-navigation pass begins. Each name here matches a WithMany given in the
        // relationship pass. Relationships declared with an empty WithMany, such as those of
        // background tasks and domain events, add no collection to the account.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAccount", b =>
            {
                b.Navigation("AuthPrincipals");

                b.Navigation("BrowserSessions");

                b.Navigation("ClientDevices");

                b.Navigation("ExecutionEnvironments");

                b.Navigation("ExecutionGrants");

                b.Navigation("IntegrationAccounts");

                b.Navigation("IntegrationAutoModels");

                b.Navigation("IntegrationPreferences");

                b.Navigation("MachineMemberships");

                b.Navigation("Projects");

                b.Navigation("ProviderCredentialLeases");

                b.Navigation("RecoveryCredentials");

                b.Navigation("SecurityAuditEvents");

                b.Navigation("Sessions");
            });

        // ClientDevice and MachineMembership are the principal-side navigations of the two
        // one-to-one links, while the other three are collections.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAuthPrincipal", b =>
            {
                b.Navigation("BrowserSessions");

                b.Navigation("ClientDevice");

                b.Navigation("MachineMembership");

                b.Navigation("RefreshSessions");

                b.Navigation("SecurityAuditEvents");
            });

        // Each remaining block names the collections that point back at that entity from the links
        // above.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellClientDevice", b =>
            {
                b.Navigation("BrowserSessions");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellCommandExecution", b =>
            {
                b.Navigation("Outputs");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", b =>
            {
                b.Navigation("Workspaces");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachineMembership", b =>
            {
                b.Navigation("ExecutionEnvironments");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellProject", b =>
            {
                b.Navigation("Sessions");

                b.Navigation("Workspaces");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRecoveryCredential", b =>
            {
                b.Navigation("Challenges");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSession", b =>
            {
                b.Navigation("Messages");
            });

        // Revisions and Runs both point back at the workflow through the account-scoped keys
        // declared above.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflow", b =>
            {
                b.Navigation("Revisions");

                b.Navigation("Runs");
            });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkflowRun", b =>
            {
                b.Navigation("Nodes");
            });

        // Sessions is the collection of sessions bound to the workspace through the four-column
        // link.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkspace", b =>
            {
                b.Navigation("Sessions");
            });
        #pragma warning restore 612, 618
    }
}
