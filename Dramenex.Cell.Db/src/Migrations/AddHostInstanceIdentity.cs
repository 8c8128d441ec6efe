/*
 * Adds an optional host-instance identifier to machine pairings and machine memberships, after
 * repairing or removing pairing rows whose project root is blank. Up first runs raw SQL. That SQL
 * copies a project root from the enrolled machine's membership into blank pairings, then deletes
 * the pairings that are still blank. Up then adds both nullable columns, guards each with the same
 * format check, and indexes memberships by account and host instance. Down removes the checks and
 * index before the columns. BuildTargetModel describes the whole model once this migration is
 * applied, with every table, key, index, check and relationship.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
[DbContext(typeof(CellDbContext))]
[Migration("20260822224657_AddHostInstanceIdentity")]
public class AddHostInstanceIdentity : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The UPDATE changes a pairing only when three things hold: its trimmed ProjectRoot is
        // empty, it names an enrolled machine, and a membership with the same AccountId and Id has
        // a root of 1 to 2000 characters after trimming. The SET subquery and the EXISTS test
        // match on the same two columns, and membership Id is that table's primary key, so the SET
        // always finds exactly one non-NULL root. Example: a pairing with root '   ', enrolled as
        // machine m1 whose membership root is '/srv/app', ends with '/srv/app'. The membership
        // value is copied as stored, not trimmed.
        migrationBuilder.Sql(
            """
            UPDATE "machine_pairings"
            SET "ProjectRoot" = (
                SELECT "machine_memberships"."ProjectRoot"
                FROM "machine_memberships"
                WHERE "machine_memberships"."AccountId" = "machine_pairings"."AccountId"
                  AND "machine_memberships"."Id" = "machine_pairings"."EnrolledMachineId"
            )
            WHERE length(trim("ProjectRoot")) = 0
              AND "EnrolledMachineId" IS NOT NULL
              AND EXISTS (
                SELECT 1
                FROM "machine_memberships"
                WHERE "machine_memberships"."AccountId" = "machine_pairings"."AccountId"
                  AND "machine_memberships"."Id" = "machine_pairings"."EnrolledMachineId"
                  AND length(trim("machine_memberships"."ProjectRoot")) BETWEEN 1 AND 2000
              );

            DELETE FROM "machine_pairings"
            WHERE length(trim("ProjectRoot")) = 0;
            """);

        // Being nullable, the new column gives every existing pairing NULL, which passes the
        // host-instance check added below without any backfill. The 80-character limit matches
        // that check's upper bound.
        migrationBuilder.AddColumn<string>(
            name: "HostInstanceId",
            table: "machine_pairings",
            type: "TEXT",
            maxLength: 80,
            nullable: true);

        // Memberships get the same nullable column, so their existing rows also start at NULL and
        // satisfy both the index and the check created afterwards.
        migrationBuilder.AddColumn<string>(
            name: "HostInstanceId",
            table: "machine_memberships",
            type: "TEXT",
            maxLength: 80,
            nullable: true);

        // A value passes when it is NULL, or when it is 20 to 80 characters long and its first
        // four characters are exactly 'hst_'. Example: 'hst_' followed by 16 characters has length
        // 20 and passes. 'hst_abc' has length 7 and fails on length. A 24-character value starting
        // 'host' fails on the prefix even though its length is in range.
        migrationBuilder.AddCheckConstraint(
            name: "CK_machine_pairings_host_instance",
            table: "machine_pairings",
            sql: @"""HostInstanceId"" IS NULL OR (length(""HostInstanceId"") BETWEEN 20 AND 80 AND substr(""HostInstanceId"", 1, 4) = 'hst_')");

        // The index is not unique, so several memberships of one account may share a host instance
        // id and any number may hold NULL. It serves lookups that filter by account first and then
        // by host instance.
        migrationBuilder.CreateIndex(
            name: "IX_machine_memberships_AccountId_HostInstanceId",
            table: "machine_memberships",
            columns: new[] { "AccountId", "HostInstanceId" });

        // The expression is identical to the pairing check, so any value that passes in one table
        // passes in the other.
        migrationBuilder.AddCheckConstraint(
            name: "CK_machine_memberships_host_instance",
            table: "machine_memberships",
            sql: @"""HostInstanceId"" IS NULL OR (length(""HostInstanceId"") BETWEEN 20 AND 80 AND substr(""HostInstanceId"", 1, 4) = 'hst_')");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down reverses Up's schema changes. Both checks and the membership index name
        // HostInstanceId, so they are removed before the columns they depend on.
        migrationBuilder.DropCheckConstraint(
            name: "CK_machine_pairings_host_instance",
            table: "machine_pairings");

        // The index has HostInstanceId as its second column, so it must be gone before that column
        // is dropped from memberships. AccountId stays covered by the other account-led indexes on
        // this table, such as the platform, priority and principal ones.
        migrationBuilder.DropIndex(
            name: "IX_machine_memberships_AccountId_HostInstanceId",
            table: "machine_memberships");

        migrationBuilder.DropCheckConstraint(
            name: "CK_machine_memberships_host_instance",
            table: "machine_memberships");

        // Dropping the columns discards any host instance ids written while this migration was
        // applied; nothing copies them elsewhere first.
        migrationBuilder.DropColumn(
            name: "HostInstanceId",
            table: "machine_pairings");

        migrationBuilder.DropColumn(
            name: "HostInstanceId",
            table: "machine_memberships");
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // The target model names entity types by string rather than by CLR type, so it describes
        // the schema without referring to the entity classes. It is laid out in three passes. The
        // first gives each entity's columns, key, indexes, table name and checks. The second gives
        // the relationships between entities. The last gives the collection and reference
        // navigations on the principal side.
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.0");

        // Accounts are the principal for many per-account tables below. Those tables reference Id
        // through their own AccountId column and are removed with the account by cascading
        // deletes.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAccount", b =>
        {
            // Account ids are limited to 200 characters by the column and to at least 5 by
            // CK_accounts_id. AccountId columns elsewhere repeat the 5-to-200 rule in their own
            // checks, so a 4-character id is rejected wherever it appears.
            b.Property<string>("Id")
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            b.Property<string>("AutoRouterConfig")
                .HasColumnType("TEXT");

            // CodeOnboardingVersion, MemoryProvider, NextWriterFencingToken and
            // ProviderFallbackEnabled have database defaults marked as generated on add. EF Core
            // leaves such a column out of an INSERT while the property still holds its CLR
            // default, so the database default is stored instead. Example: a new account whose
            // CodeOnboardingVersion property is still 0 is inserted with 1.
            b.Property<int>("CodeOnboardingVersion")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasDefaultValue(1);

            // CreatedAt is TEXT here and in the other auth-related tables, while projects,
            // sessions, background tasks, environments, workspaces and several other tables store
            // BIGINT times. Each check compares columns of a single row only, so the two styles
            // never meet in one comparison.
            b.Property<string>("CreatedAt")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<string>("DefaultModel")
                .HasColumnType("TEXT");

            b.Property<string>("DefaultPermissionMode")
                .HasColumnType("TEXT");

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

            b.Property<string>("Mem0IntegrationAccountId")
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            // The 'local' default is one of the two values CK_accounts_memory_provider allows, so
            // an account inserted without a provider satisfies the check.
            b.Property<string>("MemoryProvider")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasMaxLength(20)
                .HasColumnType("TEXT")
                .HasDefaultValue("local");

            // The counter starts at 1, and CK_accounts_versions keeps it at 1 or more. That
            // matches the lower bound project writer leases put on their FencingToken.
            b.Property<long>("NextWriterFencingToken")
                .ValueGeneratedOnAdd()
                .HasColumnType("BIGINT")
                .HasDefaultValue(1L);

            // PolicyVersion and SecurityVersion have no database default, so an insert has to
            // supply values of at least 1 or it fails CK_accounts_versions.
            b.Property<int>("PolicyVersion")
                .HasColumnType("INTEGER");

            b.Property<bool>("ProviderFallbackEnabled")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasDefaultValue(true);

            b.Property<int>("SecurityVersion")
                .HasColumnType("INTEGER");

            b.HasKey("Id");

            // These three composite indexes mirror the foreign keys declared later. In those keys
            // the account's own Id fills the account part, so a default project, session or
            // workspace must belong to this same account.
            b.HasIndex("Id", "DefaultProjectId");

            b.HasIndex("Id", "DefaultSessionId");

            b.HasIndex("Id", "DefaultWorkspaceId", "DefaultProjectId");

            b.ToTable("accounts", t =>
            {
                // A default workspace is allowed only when a default project is set too.
                // FK_account_default_workspace then matches account, workspace and project
                // together, so the workspace must belong to that project. Example:
                // DefaultWorkspaceId 'w1' with DefaultProjectId NULL fails this check.
                t.HasCheckConstraint("CK_accounts_default_workspace_project", "\"DefaultWorkspaceId\" IS NULL OR \"DefaultProjectId\" IS NOT NULL");

                // DisplayName must hold 1 to 200 characters, so an empty string is rejected even
                // though the column is required.
                t.HasCheckConstraint("CK_accounts_display_name", "length(\"DisplayName\") BETWEEN 1 AND 200");

                t.HasCheckConstraint("CK_accounts_id", "length(\"Id\") BETWEEN 5 AND 200");

                t.HasCheckConstraint("CK_accounts_memory_provider", "\"MemoryProvider\" IN ('local', 'mem0')");

                // SecurityVersion, PolicyVersion and the fencing counter must each be at least 1,
                // while CodeOnboardingVersion may be 0. The database default for
                // CodeOnboardingVersion is 1.
                t.HasCheckConstraint("CK_accounts_versions", "\"SecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"NextWriterFencingToken\" >= 1 AND \"CodeOnboardingVersion\" >= 0");
            });
        });

        // Auth principals are the clients and machines of an account, each holding a signing key
        // and a key-exchange key. Both keys are unique across the whole table, not only within an
        // account, so one public key can never be registered for two principals.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAuthPrincipal", b =>
        {
            b.Property<string>("Id")
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            b.Property<string>("AccountId")
                .IsRequired()
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            b.Property<string>("CreatedAt")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<int>("CredentialVersion")
                .HasColumnType("INTEGER");

            b.Property<string>("KeyExchangePublicKey")
                .IsRequired()
                .HasMaxLength(200)
                .HasColumnType("TEXT");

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

            b.HasIndex("AccountId", "LastSeenAt");

            b.HasIndex("AccountId", "Kind", "RevokedAt");

            b.ToTable("auth_principals", t =>
            {
                t.HasCheckConstraint("CK_auth_principals_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                // Each key must be exactly 44 characters, and the two must differ, so a principal
                // cannot reuse its signing key for key exchange. Example: a 43-character key
                // fails, and so does one key stored in both columns.
                t.HasCheckConstraint("CK_auth_principals_keys", "length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");

                // Kind is part of the composite principal key that several tables match together
                // with their own kind column: client devices, machine memberships, execution
                // grants and provider leases. Each of those rows is therefore tied to a principal
                // of the kind it records.
                t.HasCheckConstraint("CK_auth_principals_kind", "\"Kind\" IN ('client', 'machine')");

                // These timestamps are TEXT, so the comparisons are string comparisons. They
                // follow time order only while every value is written in one fixed-width, sortable
                // format. Example: a LastSeenAt earlier than CreatedAt fails, and so does a
                // RevokedAt earlier than CreatedAt.
                t.HasCheckConstraint("CK_auth_principals_lifecycle", "(\"LastSeenAt\" IS NULL OR \"LastSeenAt\" >= \"CreatedAt\") AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"CreatedAt\")");

                // CredentialVersion has no default, so an insert must supply 1 or more.
                t.HasCheckConstraint("CK_auth_principals_version", "\"CredentialVersion\" >= 1");
            });
        });

        // A nonce row records one signature hash until it expires. Because the hash is the key,
        // inserting the same hash twice fails. The ExpiresAt index supports lookups by expiry
        // without an account filter.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAuthSignatureNonce", b =>
        {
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

            b.HasIndex("ExpiresAt");

            b.ToTable("auth_signature_nonces", t =>
            {
                // Expiry must be strictly later than creation, compared as text, so a nonce
                // created and expiring at the same stamp is rejected.
                t.HasCheckConstraint("CK_auth_signature_nonces_expiry", "\"ExpiresAt\" > \"CreatedAt\"");

                // The key column allows 128 characters, but this check accepts only exactly 44.
                t.HasCheckConstraint("CK_auth_signature_nonces_hash", "length(\"SignatureHash\") = 44");
            });
        });

        // Background tasks use BIGINT times, optional REAL progress values and a State string
        // whose terminal values decide whether FinishedAt is set. Every index leads with
        // AccountId, so the indexes serve queries scoped to one account.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellBackgroundTask", b =>
        {
            b.Property<string>("Id")
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            b.Property<string>("AccountId")
                .IsRequired()
                .HasMaxLength(200)
                .HasColumnType("TEXT");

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

            b.Property<long?>("FinishedAt")
                .HasColumnType("BIGINT");

            b.Property<string>("Kind")
                .IsRequired()
                .HasMaxLength(100)
                .HasColumnType("TEXT");

            b.Property<string>("MachineId")
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            b.Property<string>("ParentTaskId")
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            b.Property<string>("ProducerKind")
                .IsRequired()
                .HasMaxLength(32)
                .HasColumnType("TEXT");

            b.Property<long>("ProducerVersion")
                .HasColumnType("BIGINT");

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

            b.Property<string>("SourceId")
                .HasMaxLength(300)
                .HasColumnType("TEXT");

            b.Property<long?>("StartedAt")
                .HasColumnType("BIGINT");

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

            b.HasIndex("AccountId", "UpdatedAt");

            b.HasIndex("AccountId", "ExecutionEnvironmentId", "UpdatedAt");

            // This index is not unique, so several tasks of one account may share a Kind and
            // SourceId.
            b.HasIndex("AccountId", "Kind", "SourceId");

            b.HasIndex("AccountId", "MachineId", "UpdatedAt");

            b.HasIndex("AccountId", "SessionId", "UpdatedAt");

            b.HasIndex("AccountId", "State", "UpdatedAt");

            b.HasIndex("AccountId", "WorkspaceId", "UpdatedAt");

            b.ToTable("background_tasks", t =>
            {
                // Four states are terminal: succeeded, failed, cancelled and interrupted. A task
                // in one of them must have FinishedAt, and a task in any other state must not.
                // Example: 'running' with FinishedAt 1700 fails, and 'failed' with FinishedAt NULL
                // fails. Moving a task out of a terminal state therefore also requires clearing
                // FinishedAt in the same update.
                t.HasCheckConstraint("CK_background_tasks_finished_state", "(\"State\" IN ('succeeded', 'failed', 'cancelled', 'interrupted') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'cancelled', 'interrupted') AND \"FinishedAt\" IS NULL)");

                // Task ids may be a single character, unlike account ids, which need at least 5.
                // Kind and Title must be non-empty and within their column limits.
                t.HasCheckConstraint("CK_background_tasks_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Kind\") BETWEEN 1 AND 100 AND length(\"Title\") BETWEEN 1 AND 300");

                t.HasCheckConstraint("CK_background_tasks_producer_version", "\"ProducerVersion\" >= 0");

                // Current progress may be 0 or more and the total must be above 0. When both are
                // set, current may not exceed total. Example: 5 of 10 passes, 10 of 10 passes, 11
                // of 10 fails, and a total of 0 fails even with no current value.
                t.HasCheckConstraint("CK_background_tasks_progress", "(\"ProgressCurrent\" IS NULL OR \"ProgressCurrent\" >= 0) AND (\"ProgressTotal\" IS NULL OR \"ProgressTotal\" > 0) AND (\"ProgressCurrent\" IS NULL OR \"ProgressTotal\" IS NULL OR \"ProgressCurrent\" <= \"ProgressTotal\")");

                // State accepts eight values. The four not listed as terminal in the
                // finished-state check are queued, running, waiting_for_user and cancelling, and
                // those keep FinishedAt NULL.
                t.HasCheckConstraint("CK_background_tasks_state", "\"State\" IN ('queued', 'running', 'waiting_for_user', 'cancelling', 'succeeded', 'failed', 'cancelled', 'interrupted')");

                // CreatedAt must be 0 or more, UpdatedAt at least CreatedAt, and the optional
                // start and finish times no earlier than CreatedAt. Nothing here orders StartedAt
                // against FinishedAt. Example: CreatedAt 100 with StartedAt 90 fails, while
                // StartedAt 150 with FinishedAt 120 passes.
                t.HasCheckConstraint("CK_background_tasks_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"StartedAt\" IS NULL OR \"StartedAt\" >= \"CreatedAt\") AND (\"FinishedAt\" IS NULL OR \"FinishedAt\" >= \"CreatedAt\")");
            });
        });

        // Browser sessions are keyed by a 64-character session id hash and tie an account, a
        // client device and a principal together. Each row carries cookie, account-security,
        // credential and policy version numbers, each of which must be at least 1.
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

            b.Property<int>("AccountSecurityVersion")
                .HasColumnType("INTEGER");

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

            // The separate indexes on AbsoluteExpiresAt and IdleExpiresAt support lookups by
            // either deadline without an account filter.
            b.HasIndex("AbsoluteExpiresAt");

            b.HasIndex("IdleExpiresAt");

            // These indexes lead with the account and then the device or principal, matching the
            // two composite foreign keys declared later.
            b.HasIndex("AccountId", "ClientDeviceId", "RevokedAt");

            b.HasIndex("AccountId", "PrincipalId", "RevokedAt");

            b.ToTable("browser_sessions", t =>
            {
                // LastSeenAt may not precede creation, both deadlines must fall after creation,
                // and the idle deadline may not pass the absolute one. Example with creation at T:
                // idle at T+30 minutes and absolute at T+12 hours passes, but idle at T+13 hours
                // with absolute at T+12 hours fails. All values are TEXT, so the order is that of
                // string comparison.
                t.HasCheckConstraint("CK_browser_sessions_expiry", "\"LastSeenAt\" >= \"CreatedAt\" AND \"IdleExpiresAt\" > \"CreatedAt\" AND \"AbsoluteExpiresAt\" > \"CreatedAt\" AND \"IdleExpiresAt\" <= \"AbsoluteExpiresAt\"");

                t.HasCheckConstraint("CK_browser_sessions_hash", "length(\"SessionIdHash\") = 64");

                t.HasCheckConstraint("CK_browser_sessions_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200 AND length(\"ClientDeviceId\") BETWEEN 5 AND 200");

                t.HasCheckConstraint("CK_browser_sessions_proof_key", "length(\"ProofPublicKey\") = 44");

                // Revocation is all-or-nothing. Either RevokedAt and RevocationReason are both
                // NULL, or RevokedAt is set no earlier than creation and the reason has 1 to 200
                // characters. Example: a revoked session with an empty reason fails, and so does a
                // reason without a RevokedAt.
                t.HasCheckConstraint("CK_browser_sessions_revocation", "(\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND \"RevokedAt\" >= \"CreatedAt\" AND length(\"RevocationReason\") BETWEEN 1 AND 200)");

                // UserVerifiedAt, when set, must lie between creation and LastSeenAt inclusive, so
                // moving LastSeenAt back past it is rejected.
                t.HasCheckConstraint("CK_browser_sessions_verification", "\"UserVerifiedAt\" IS NULL OR (\"UserVerifiedAt\" >= \"CreatedAt\" AND \"UserVerifiedAt\" <= \"LastSeenAt\")");

                t.HasCheckConstraint("CK_browser_sessions_versions", "\"CookieVersion\" >= 1 AND \"AccountSecurityVersion\" >= 1 AND \"CredentialVersion\" >= 1 AND \"PolicyVersion\" >= 1");
            });
        });

        // Client devices belong to one account and one client principal. The unique principal
        // index and the one-to-one relationship declared later allow at most one device per
        // principal.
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

            // PushToken allows up to 4096 characters, matching the upper bound in
            // CK_client_devices_push.
            b.Property<string>("PushToken")
                .HasMaxLength(4096)
                .HasColumnType("TEXT");

            b.Property<string>("PushUpdatedAt")
                .HasColumnType("TEXT");

            b.HasKey("Id");

            b.HasIndex("AccountId", "Product");

            b.HasIndex("AccountId", "PushProvider");

            // This index is unique on account, principal and kind, and it also serves as the
            // dependent side of the one-to-one FK_client_device_principal_kind. A second device
            // row for the same principal fails here.
            b.HasIndex("AccountId", "PrincipalId", "PrincipalKind")
                .IsUnique();

            // The push token is unique per account and provider only among rows that have a token.
            // Any number of devices without push may coexist, but two devices registering the same
            // token under one provider in one account collide.
            b.HasIndex("AccountId", "PushProvider", "PushToken")
                .IsUnique()
                .HasFilter("\"PushToken\" IS NOT NULL");

            b.ToTable("client_devices", t =>
            {
                t.HasCheckConstraint("CK_client_devices_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");

                // With this check and the kind-matching foreign key, a device can only reference a
                // principal whose Kind is 'client'. A machine principal cannot own a client device
                // row.
                t.HasCheckConstraint("CK_client_devices_kind", "\"PrincipalKind\" = 'client'");

                // The product value is lower-cased before comparison, so the excluded daemon
                // product string is rejected in any mix of letter case.
                t.HasCheckConstraint("CK_client_devices_product", "lower(\"Product\") <> 'dramenex-daemon'");

                t.HasCheckConstraint("CK_client_devices_product_nonempty", "length(\"Product\") > 0");

                // Push settings are all-or-nothing. Either token, provider and update time are all
                // NULL, or the token has 1 to 4096 characters, the provider is one of the three
                // listed, and the update time is set. Example: a token with provider NULL fails,
                // and so does clearing the token while keeping PushUpdatedAt.
                t.HasCheckConstraint("CK_client_devices_push", "(\"PushToken\" IS NULL AND \"PushProvider\" IS NULL AND \"PushUpdatedAt\" IS NULL) OR (length(\"PushToken\") BETWEEN 1 AND 4096 AND \"PushProvider\" IN ('fcm', 'apns', 'expo') AND \"PushUpdatedAt\" IS NOT NULL)");
            });
        });

        // Device pairings take a new client device from 'waiting' to 'approved', 'cancelled' or
        // 'expired'. An approving device of the same account is required from the start, and
        // CK_device_pairings_payload fixes which columns are filled in each state.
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

            // The claim secret hash is unique over all pairings. The key columns are unique only
            // among rows where they are set, since they stay NULL while a pairing is waiting.
            b.HasIndex("ClaimSecretHash")
                .IsUnique();

            b.HasIndex("KeyExchangePublicKey")
                .IsUnique()
                .HasFilter("\"KeyExchangePublicKey\" IS NOT NULL");

            b.HasIndex("SigningPublicKey")
                .IsUnique()
                .HasFilter("\"SigningPublicKey\" IS NOT NULL");

            b.HasIndex("AccountId", "ApprovingDeviceId");

            // Among rows that have an enrolled device, account and device together are unique, so
            // one device is the result of at most one pairing in its account.
            b.HasIndex("AccountId", "EnrolledDeviceId")
                .IsUnique()
                .HasFilter("\"EnrolledDeviceId\" IS NOT NULL");

            // The (State, ExpiresAt) index has no account column, so it supports searches across
            // all accounts, such as pairings in a given state past a given time.
            b.HasIndex("State", "ExpiresAt");

            b.HasIndex("AccountId", "State", "ExpiresAt");

            b.ToTable("device_pairings", t =>
            {
                t.HasCheckConstraint("CK_device_pairings_consumed", "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");

                t.HasCheckConstraint("CK_device_pairings_content_key", "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");

                // The two public keys must differ once both are present; while either is NULL the
                // check passes.
                t.HasCheckConstraint("CK_device_pairings_distinct_keys", "\"SigningPublicKey\" IS NULL OR \"KeyExchangePublicKey\" IS NULL OR \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");

                t.HasCheckConstraint("CK_device_pairings_expiry", "\"ExpiresAt\" > \"CreatedAt\"");

                // The claim secret hash must always be exactly 44 characters, and each key must be
                // 44 characters once set, even though the columns allow 128 and 200.
                t.HasCheckConstraint("CK_device_pairings_hashes", "length(\"ClaimSecretHash\") = 44 AND (\"SigningPublicKey\" IS NULL OR length(\"SigningPublicKey\") = 44) AND (\"KeyExchangePublicKey\" IS NULL OR length(\"KeyExchangePublicKey\") = 44)");

                // Ids must start with 'pair_' and have at least one character after it. 'pair_'
                // alone is 5 characters and fails the length test, 'pair_a' is 6 and passes, and
                // 'PAIR_a' fails the prefix test.
                t.HasCheckConstraint("CK_device_pairings_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'pair_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApprovingDeviceId\") BETWEEN 5 AND 200");

                // Each state fixes which columns are set. 'waiting' has no keys, product,
                // consumption time, enrolled device or content key. 'claimed' adds both keys and
                // the product. 'approved' also has ConsumedAt, EnrolledDeviceId and
                // EncryptedContentKey. 'cancelled' and 'expired' have ConsumedAt but no enrolled
                // device or content key, with or without keys. An approval therefore has to write
                // all three approval columns in one update.
                t.HasCheckConstraint("CK_device_pairings_payload", "(\"State\" = 'waiting' AND \"SigningPublicKey\" IS NULL AND \"KeyExchangePublicKey\" IS NULL\r\n    AND \"Product\" IS NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\r\n    AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'claimed' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\r\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\r\n    AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'approved' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\r\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL AND \"EnrolledDeviceId\" IS NOT NULL\r\n    AND \"EncryptedContentKey\" IS NOT NULL)\r\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledDeviceId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");

                // Unlike on client devices, the product may be NULL here, and the payload check
                // requires NULL while a pairing is waiting.
                t.HasCheckConstraint("CK_device_pairings_product", "\"Product\" IS NULL OR (length(\"Product\") > 0 AND lower(\"Product\") <> 'dramenex-daemon')");

                t.HasCheckConstraint("CK_device_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");

                // Approved and cancelled pairings must have been consumed at or before expiry, and
                // expired ones at or after it. Waiting and claimed pairings are not constrained.
                // Example: a pairing expiring at T and approved at T passes, while one marked
                // 'expired' with ConsumedAt before T fails. Times are TEXT, so the order is string
                // order.
                t.HasCheckConstraint("CK_device_pairings_terminal_time", "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
            });
        });

        // Execution environments are the host, sandbox or browser targets of an account. Host and
        // sandbox rows belong to a machine membership, and every row carries health and lifecycle
        // state plus JSON capability, limit and usage fields.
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

            // IsDefault is an int limited to 0 or 1 by CK_execution_environments_default, not a
            // bool column.
            b.Property<int>("IsDefault")
                .HasColumnType("INTEGER");

            b.Property<string>("Kind")
                .IsRequired()
                .HasMaxLength(20)
                .HasColumnType("TEXT");

            b.Property<long?>("LastStartedAt")
                .HasColumnType("BIGINT");

            b.Property<long?>("LastStoppedAt")
                .HasColumnType("BIGINT");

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

            // Within one account and machine, each kind may use a name only once. Example: two
            // sandboxes both named 'build' on machine m1 collide, while a sandbox and a host both
            // named 'build' do not.
            b.HasIndex("AccountId", "MachineId", "Kind", "Name")
                .IsUnique();

            // Filtered to rows with IsDefault = 1, this index allows at most one default
            // environment per machine in an account, while any number of non-default rows coexist.
            b.HasIndex("AccountId", "MachineId", "IsDefault")
                .IsUnique()
                .HasFilter("\"IsDefault\" = 1");

            b.ToTable("execution_environments", t =>
            {
                t.HasCheckConstraint("CK_execution_environments_backend", "length(\"Backend\") BETWEEN 1 AND 80");

                t.HasCheckConstraint("CK_execution_environments_color", "length(\"Color\") BETWEEN 4 AND 32");

                // Only a sandbox may be the default. IsDefault must be 0 or 1, and 1 is accepted
                // only when Kind is 'sandbox'. Example: a host with IsDefault 1 fails.
                t.HasCheckConstraint("CK_execution_environments_default", "\"IsDefault\" IN (0, 1) AND (\"IsDefault\" = 0 OR \"Kind\" = 'sandbox')");

                t.HasCheckConstraint("CK_execution_environments_health", "\"HealthStatus\" IN ('healthy', 'degraded', 'unhealthy', 'unknown')");

                t.HasCheckConstraint("CK_execution_environments_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Name\") BETWEEN 1 AND 200");

                t.HasCheckConstraint("CK_execution_environments_kind", "\"Kind\" IN ('host', 'sandbox', 'browser')");

                t.HasCheckConstraint("CK_execution_environments_lifecycle", "\"LifecycleState\" IN ('provisioning', 'stopped', 'starting', 'running', 'stopping', 'repairing', 'failed', 'destroying', 'destroyed')");

                // Host and sandbox environments must name a machine, and browser environments must
                // not. Example: a browser row with MachineId 'm1' fails, and so does a sandbox
                // with no machine.
                t.HasCheckConstraint("CK_execution_environments_owner", "(\"Kind\" IN ('host', 'sandbox') AND \"MachineId\" IS NOT NULL) OR (\"Kind\" = 'browser' AND \"MachineId\" IS NULL)");

                t.HasCheckConstraint("CK_execution_environments_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
            });
        });

        // Execution grants bind one client principal to one environment, project, workspace and
        // session of an account for a limited time. Each grant carries hashed token and nonce
        // values, allowed operations and roots as JSON, provider lease ids, version numbers and a
        // writer fencing token.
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

            b.Property<long>("WriterFencingToken")
                .HasColumnType("BIGINT");

            b.HasKey("Id");

            // The alternate key makes (AccountId, Id) a unique key of its own. Since Id alone is
            // already the primary key, it never rejects a row that the primary key accepts.
            b.HasAlternateKey("AccountId", "Id");

            // Token and nonce hashes are each unique over all grants, not only within an account.
            b.HasIndex("NonceHash")
                .IsUnique();

            b.HasIndex("TokenHash")
                .IsUnique();

            b.HasIndex("AccountId", "ProjectId");

            b.HasIndex("AccountId", "ClientPrincipalId", "ClientPrincipalKind");

            b.HasIndex("AccountId", "ClientPrincipalId", "ExpiresAt");

            b.HasIndex("AccountId", "ExecutionEnvironmentId", "ExpiresAt");

            b.HasIndex("AccountId", "SessionId", "ExpiresAt");

            b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

            b.ToTable("execution_grants", t =>
            {
                t.HasCheckConstraint("CK_execution_grants_client_kind", "\"ClientPrincipalKind\" = 'client'");

                // A grant's fencing token may be 0, whereas writer leases require at least 1.
                t.HasCheckConstraint("CK_execution_grants_fence", "\"WriterFencingToken\" >= 0");

                // Both hashes must be exactly 64 characters and must differ from each other.
                t.HasCheckConstraint("CK_execution_grants_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");

                t.HasCheckConstraint("CK_execution_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");

                // A grant must expire after it is issued. If revoked, the revocation time is no
                // earlier than issue and a non-empty reason is recorded; an unrevoked grant has no
                // reason. Example: RevokedAt set with RevocationReason NULL fails.
                t.HasCheckConstraint("CK_execution_grants_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");

                // These lengths count characters of JSON text. The operations value must be longer
                // than 2, while roots and provider lease ids need at least 2. Example: '[]' is 2
                // characters, so an empty operations array fails while empty roots and lease-id
                // arrays pass. An empty string fails all three.
                t.HasCheckConstraint("CK_execution_grants_payload", "length(\"AllowedOperationsJson\") > 2 AND length(\"AllowedRootsJson\") >= 2 AND length(\"ProviderLeaseIdsJson\") >= 2");

                t.HasCheckConstraint("CK_execution_grants_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"ClientCredentialVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
            });
        });

        // Integration accounts record an external provider connection of an account, optionally
        // tied to a machine. Each has a health status, scopes as JSON, and an optional token
        // payload and expiry; all times are BIGINT.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellIntegrationAccount", b =>
        {
            b.Property<string>("Id")
                .HasMaxLength(200)
                .HasColumnType("TEXT");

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

            b.Property<long?>("LastUsedAt")
                .HasColumnType("BIGINT");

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
                // Health uses its own value set, with 'error' where execution environments use
                // 'unhealthy'.
                t.HasCheckConstraint("CK_integration_accounts_health", "\"HealthStatus\" IN ('healthy', 'degraded', 'error', 'unknown')");

                t.HasCheckConstraint("CK_integration_accounts_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                // A token expiry, if set, must be 0 or more. LastUsedAt, if set, must lie between
                // CreatedAt and UpdatedAt inclusive, so recording a use also means moving
                // UpdatedAt to at least that time. Example: CreatedAt 100, UpdatedAt 200 and
                // LastUsedAt 250 fails.
                t.HasCheckConstraint("CK_integration_accounts_lifecycle", "(\"TokenExpiresAt\" IS NULL OR \"TokenExpiresAt\" >= 0) AND (\"LastUsedAt\" IS NULL OR \"LastUsedAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");

                t.HasCheckConstraint("CK_integration_accounts_provider", "length(\"Provider\") BETWEEN 1 AND 120");

                t.HasCheckConstraint("CK_integration_accounts_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                // Transport may be NULL, but an empty string fails.
                t.HasCheckConstraint("CK_integration_accounts_transport", "\"Transport\" IS NULL OR length(\"Transport\") BETWEEN 1 AND 80");
            });
        });

        // The two ids form the key, so at most one auto-model entry exists per integration account
        // in an account. The model name must be 1 to 300 characters.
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

            b.HasKey("AccountId", "IntegrationAccountId");

            b.ToTable("integration_auto_models", t =>
            {
                t.HasCheckConstraint("CK_integration_auto_models_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"IntegrationAccountId\") BETWEEN 1 AND 200");

                t.HasCheckConstraint("CK_integration_auto_models_model", "length(\"Model\") BETWEEN 1 AND 300");
            });
        });

        // Preferences give integration accounts of an account a Position of 0 or more. The key
        // allows one preference per integration account, and the unique (AccountId, Position)
        // index stops two preferences of one account from sharing a position.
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

            b.HasIndex("AccountId", "Position")
                .IsUnique();

            b.ToTable("integration_preferences", t =>
            {
                t.HasCheckConstraint("CK_integration_preferences_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"IntegrationAccountId\") BETWEEN 1 AND 200");

                t.HasCheckConstraint("CK_integration_preferences_position", "\"Position\" >= 0");
            });
        });

        // Each launch witness row, keyed by EventId, links one session of an account with optional
        // machine, requested machine, environment, project, workspace and working-directory
        // values. The unique (AccountId, SessionId) index allows one row per session.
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

            b.HasIndex("AccountId", "SessionId")
                .IsUnique();

            b.HasIndex("AccountId", "MachineId", "CreatedAt");

            b.HasIndex("AccountId", "RequestedMachineId", "CreatedAt");

            b.HasIndex("AccountId", "WorkspaceId", "ProjectId");

            b.ToTable("launch_witnesses", t =>
            {
                t.HasCheckConstraint("CK_launch_witnesses_identity", "length(\"EventId\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");

                t.HasCheckConstraint("CK_launch_witnesses_timestamp", "\"CreatedAt\" >= 0");

                // As on accounts and sessions, a workspace is allowed only together with a
                // project, and FK_launch_witness_workspace then requires it to be that workspace's
                // own project.
                t.HasCheckConstraint("CK_launch_witnesses_workspace_project", "\"WorkspaceId\" IS NULL OR \"ProjectId\" IS NOT NULL");
            });
        });

        // Machine memberships join a machine principal to an account. Each carries a project root,
        // capabilities JSON, an optional priority and the optional HostInstanceId that Up adds.
        // The unique principal index and the kind check allow one membership per machine
        // principal.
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

            b.Property<int?>("Priority")
                .HasColumnType("INTEGER");

            // CK_machine_memberships_root requires a non-empty root, but a root of only spaces
            // such as '  ' has length 2 and passes. The Up backfill trims membership roots before
            // accepting them, so such a root is never copied into a pairing.
            b.Property<string>("ProjectRoot")
                .IsRequired()
                .HasMaxLength(2000)
                .HasColumnType("TEXT");

            b.HasKey("Id");

            b.HasIndex("AccountId", "HostInstanceId");

            b.HasIndex("AccountId", "Platform");

            b.HasIndex("AccountId", "Priority");

            // This index is unique on account, principal and kind, and it is the dependent side of
            // FK_machine_membership_principal_kind, so a principal has at most one membership.
            b.HasIndex("AccountId", "PrincipalId", "PrincipalKind")
                .IsUnique();

            b.ToTable("machine_memberships", t =>
            {
                t.HasCheckConstraint("CK_machine_memberships_capabilities", "length(\"CapabilitiesJson\") > 0");

                t.HasCheckConstraint("CK_machine_memberships_host_instance", "\"HostInstanceId\" IS NULL OR (length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_')");

                t.HasCheckConstraint("CK_machine_memberships_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");

                t.HasCheckConstraint("CK_machine_memberships_kind", "\"PrincipalKind\" = 'machine'");

                t.HasCheckConstraint("CK_machine_memberships_priority", "\"Priority\" IS NULL OR \"Priority\" >= 0");

                t.HasCheckConstraint("CK_machine_memberships_root", "length(\"ProjectRoot\") > 0");
            });
        });

        // Machine pairings enrol a machine into an account through 'waiting', 'claimed' and a
        // terminal state. Unlike device pairings, the machine's keys and project root are present
        // from creation. The account and approving device are set only once the pairing is
        // claimed.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachinePairing", b =>
        {
            b.Property<string>("Id")
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            // AccountId and ApprovingDeviceId are nullable here because the payload check requires
            // a waiting pairing to have no account. CK_machine_pairings_owner keeps the two set or
            // unset together.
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

            // The claim secret hash and both keys are required, so their unique indexes need no
            // NULL filter and apply to every row.
            b.HasIndex("ClaimSecretHash")
                .IsUnique();

            b.HasIndex("KeyExchangePublicKey")
                .IsUnique();

            b.HasIndex("SigningPublicKey")
                .IsUnique();

            b.HasIndex("AccountId", "ApprovingDeviceId");

            // Among rows with an enrolled machine, account and machine id are unique, so one
            // membership is the result of at most one pairing. This also means the Up backfill
            // copies a membership root into at most one pairing per account and machine.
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

                // Ids must start with 'mpair_' and have at least one further character. 'mpair_'
                // is 6 characters and fails, while 'mpair_x' is 7 and passes.
                t.HasCheckConstraint("CK_machine_pairings_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'mpair_'");

                // All three values are exactly 44 characters, and the two public keys must differ.
                t.HasCheckConstraint("CK_machine_pairings_keys", "length(\"ClaimSecretHash\") = 44 AND length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");

                // The owner columns are both set or both NULL. Example: an AccountId without an
                // ApprovingDeviceId fails.
                t.HasCheckConstraint("CK_machine_pairings_owner", "(\"AccountId\" IS NULL AND \"ApprovingDeviceId\" IS NULL) OR (\"AccountId\" IS NOT NULL AND \"ApprovingDeviceId\" IS NOT NULL)");

                // 'waiting' has no account, consumption time, enrolled machine or content key.
                // 'claimed' gains the account. 'approved' also has ConsumedAt, EnrolledMachineId
                // and EncryptedContentKey. 'cancelled' and 'expired' have ConsumedAt and no
                // enrolled machine or key, with or without an account. Only approved pairings name
                // an enrolled machine, so they are the only rows the Up backfill can repair; blank
                // rows in every other state are deleted.
                t.HasCheckConstraint("CK_machine_pairings_payload", "(\"State\" = 'waiting' AND \"AccountId\" IS NULL AND \"ConsumedAt\" IS NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'claimed' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'approved' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledMachineId\" IS NOT NULL AND \"EncryptedContentKey\" IS NOT NULL)\r\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");

                // The root must be 1 to 2000 characters, but spaces count, so '   ' passes this
                // check. That is the case the Up SQL finds by trimming.
                t.HasCheckConstraint("CK_machine_pairings_project_root", "length(\"ProjectRoot\") BETWEEN 1 AND 2000");

                t.HasCheckConstraint("CK_machine_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");

                // The same timing rule as device pairings applies: approved or cancelled rows are
                // consumed at or before ExpiresAt, and expired rows at or after it.
                t.HasCheckConstraint("CK_machine_pairings_terminal_time", "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
            });
        });

        // Projects are per-account containers for workspaces and sessions. They hold optional
        // defaults, prompt settings and import metadata, and their times are BIGINT.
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

            // Only projects with Origin 'import' and a source key enter this unique index. An
            // account can therefore import a given source key once, and projects created without
            // import are not indexed.
            b.HasIndex("AccountId", "ImportSourceKey")
                .IsUnique()
                .HasFilter("\"Origin\" = 'import' AND \"ImportSourceKey\" IS NOT NULL");

            b.HasIndex("AccountId", "UpdatedAt");

            b.ToTable("projects", t =>
            {
                t.HasCheckConstraint("CK_projects_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                // Either all three import columns are NULL, or Origin is 'import' and the source
                // key has 1 to 2000 characters, with ImportMetadataJson then left free. Example:
                // Origin 'import' with no source key fails, and a source key with Origin NULL
                // fails.
                t.HasCheckConstraint("CK_projects_origin", "(\"Origin\" IS NULL AND \"ImportSourceKey\" IS NULL AND \"ImportMetadataJson\" IS NULL) OR (\"Origin\" = 'import' AND length(\"ImportSourceKey\") BETWEEN 1 AND 2000)");

                // Prompt settings come as a pair: either both NULL, or a mode of 'append' or
                // 'override' with a non-empty prompt. Example: mode 'append' with an empty prompt
                // fails.
                t.HasCheckConstraint("CK_projects_prompt", "(\"SystemPromptMode\" IS NULL AND \"SystemPrompt\" IS NULL) OR (\"SystemPromptMode\" IN ('append', 'override') AND length(\"SystemPrompt\") > 0)");

                t.HasCheckConstraint("CK_projects_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");

                t.HasCheckConstraint("CK_projects_title", "length(\"Title\") BETWEEN 1 AND 500");
            });
        });

        // A writer lease is keyed by account and project, so each project has at most one lease.
        // The lease names an execution environment, an expiry and a fencing token.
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

            b.HasKey("AccountId", "ProjectId");

            b.HasIndex("ExpiresAt");

            // Fencing tokens are unique within an account, so two leases of the same account, even
            // on different projects, never share a token value.
            b.HasIndex("AccountId", "FencingToken")
                .IsUnique();

            b.HasIndex("AccountId", "ExecutionEnvironmentId", "ExpiresAt");

            b.ToTable("project_writer_leases", t =>
            {
                // Expiry must be strictly after UpdatedAt. Example: UpdatedAt 1000 with ExpiresAt
                // 1000 fails, while ExpiresAt 1001 passes.
                t.HasCheckConstraint("CK_project_writer_leases_expiry", "\"ExpiresAt\" > \"UpdatedAt\"");

                t.HasCheckConstraint("CK_project_writer_leases_fence", "\"FencingToken\" >= 1");

                t.HasCheckConstraint("CK_project_writer_leases_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
            });
        });

        // Provider credential leases give a client principal a sealed credential from an
        // integration account for one environment and session. Each lease has hashed token and
        // nonce values, optional claim and revocation times, and version numbers.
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

            // ClientPrincipalKind defaults to 'client', and the identity check accepts only
            // 'client'. The column takes part in the composite foreign key to the principal, whose
            // key includes Kind.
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

            // As with grants, (AccountId, Id) is a unique key alongside the primary key on Id.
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

                // Besides the id lengths, this check pins ClientPrincipalKind to 'client'.
                // Together with FK_provider_lease_client_principal, a lease can therefore
                // reference only a client principal.
                t.HasCheckConstraint("CK_provider_credential_leases_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND \"ClientPrincipalKind\" = 'client' AND length(\"ProviderAccountId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");

                // A lease must expire after issue; a claim, if any, falls between issue and expiry
                // inclusive; a revocation, if any, is no earlier than issue. Example: issued at T,
                // expiring at T+5m and claimed at T+6m fails. Unlike grants, no revocation reason
                // is kept.
                t.HasCheckConstraint("CK_provider_credential_leases_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"ClaimedAt\" IS NULL OR \"ClaimedAt\" BETWEEN \"IssuedAt\" AND \"ExpiresAt\") AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\")");

                t.HasCheckConstraint("CK_provider_credential_leases_sealed", "length(\"SealedCredential\") > 0");

                t.HasCheckConstraint("CK_provider_credential_leases_target", "length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");

                t.HasCheckConstraint("CK_provider_credential_leases_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"ClientCredentialVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
            });
        });

        // Recovery challenges are issued against one recovery credential of an account. Each
        // carries a unique 44-character value and may be marked consumed within its lifetime.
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

            b.HasIndex("Value")
                .IsUnique();

            b.HasIndex("AccountId", "RecoveryCredentialId");

            b.HasIndex("AccountId", "ExpiresAt", "ConsumedAt");

            b.ToTable("recovery_challenges", t =>
            {
                // ConsumedAt, when set, must lie between CreatedAt and ExpiresAt inclusive.
                // Example: a challenge expiring at T and consumed at T passes, while one consumed
                // after T fails.
                t.HasCheckConstraint("CK_recovery_challenges_consumed", "\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"CreatedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")");

                t.HasCheckConstraint("CK_recovery_challenges_expiry", "\"ExpiresAt\" > \"CreatedAt\"");

                // Ids start with 'rch_' and are at least 5 characters, so 'rch_' alone fails and
                // 'rch_1' passes.
                t.HasCheckConstraint("CK_recovery_challenges_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'rch_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RecoveryCredentialId\") BETWEEN 1 AND 300");

                t.HasCheckConstraint("CK_recovery_challenges_value", "length(\"Value\") = 44");
            });
        });

        // Recovery credentials hold a signing key and an optional encryption key for an account,
        // with a version number and a revocation time. Their ids may be up to 300 characters.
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

            // Filtered to unrevoked rows, this index allows at most one unrevoked recovery
            // credential per account. Any number of revoked ones can remain.
            b.HasIndex("AccountId")
                .IsUnique()
                .HasFilter("\"RevokedAt\" IS NULL");

            b.HasIndex("EncryptionPublicKey")
                .IsUnique()
                .HasFilter("\"EncryptionPublicKey\" IS NOT NULL");

            b.HasIndex("SigningPublicKey")
                .IsUnique();

            b.HasIndex("AccountId", "RevokedAt");

            // Version numbers are unique per account, so two credentials of one account, revoked
            // or not, cannot share a version.
            b.HasIndex("AccountId", "Version")
                .IsUnique();

            b.ToTable("recovery_credentials", t =>
            {
                t.HasCheckConstraint("CK_recovery_credentials_identity", "length(\"Id\") BETWEEN 1 AND 300 AND length(\"AccountId\") BETWEEN 5 AND 200");

                // The signing key is exactly 44 characters. The encryption key is optional, but
                // when set it must also be 44 characters and differ from the signing key.
                t.HasCheckConstraint("CK_recovery_credentials_keys", "length(\"SigningPublicKey\") = 44 AND (\"EncryptionPublicKey\" IS NULL OR (length(\"EncryptionPublicKey\") = 44 AND \"EncryptionPublicKey\" <> \"SigningPublicKey\"))");

                t.HasCheckConstraint("CK_recovery_credentials_lifecycle", "\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"CreatedAt\"");

                t.HasCheckConstraint("CK_recovery_credentials_version", "\"Version\" >= 1");
            });
        });

        // Refresh sessions are keyed by token hash and grouped into families per account and
        // principal. A consumed token must name its replacement, which links the tokens of a
        // family into a chain.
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

            // Among rows that name a replacement, a token hash can be named by at most one row of
            // an account, so no successor has two predecessors.
            b.HasIndex("AccountId", "ReplacedByTokenHash")
                .IsUnique();

            b.HasIndex("AccountId", "PrincipalId", "RevokedAt");

            // This index matches the self-referencing foreign key declared later, whose four
            // columns tie a replacement to the same account, principal and family.
            b.HasIndex("AccountId", "PrincipalId", "FamilyId", "ReplacedByTokenHash");

            b.ToTable("refresh_sessions", t =>
            {
                // Consumption, when recorded, falls between issue and expiry inclusive.
                t.HasCheckConstraint("CK_refresh_sessions_consumed", "\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"IssuedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")");

                t.HasCheckConstraint("CK_refresh_sessions_dpop", "length(\"DpopJkt\") BETWEEN 40 AND 100");

                t.HasCheckConstraint("CK_refresh_sessions_expiry", "\"ExpiresAt\" > \"IssuedAt\"");

                // TokenHash must be exactly 64 characters, although the column allows 128. A
                // replacement hash, when set, is also 64 characters and differs from the row's own
                // hash, so a token cannot replace itself.
                t.HasCheckConstraint("CK_refresh_sessions_hashes", "length(\"TokenHash\") = 64 AND (\"ReplacedByTokenHash\" IS NULL OR (length(\"ReplacedByTokenHash\") = 64 AND \"ReplacedByTokenHash\" <> \"TokenHash\"))");

                // FamilyId must start with 'fam_' and be 5 to 200 characters, so 'fam_' alone
                // fails.
                t.HasCheckConstraint("CK_refresh_sessions_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200 AND length(\"FamilyId\") BETWEEN 5 AND 200 AND substr(\"FamilyId\", 1, 4) = 'fam_'");

                // A token is consumed exactly when it names a replacement: both columns are NULL,
                // or both are set. Example: ConsumedAt set with no ReplacedByTokenHash fails.
                t.HasCheckConstraint("CK_refresh_sessions_replacement", "(\"ConsumedAt\" IS NULL AND \"ReplacedByTokenHash\" IS NULL) OR (\"ConsumedAt\" IS NOT NULL AND \"ReplacedByTokenHash\" IS NOT NULL)");

                t.HasCheckConstraint("CK_refresh_sessions_revoked", "\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\"");
            });
        });

        // Security audit events record per-account events with an actor kind, an optional actor
        // principal, an outcome and JSON metadata. Their ids start with 'aud_'.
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
                // The actor kind is one of four values, and comparing two booleans requires a
                // principal id exactly when the kind is 'client' or 'machine'. Example: 'machine'
                // with ActorPrincipalId NULL fails, 'system' with a principal id fails, and
                // 'recovery' with NULL passes.
                t.HasCheckConstraint("CK_security_audit_events_actor", "\"ActorKind\" IN ('client', 'machine', 'recovery', 'system') AND ((\"ActorKind\" IN ('client', 'machine')) = (\"ActorPrincipalId\" IS NOT NULL))");

                t.HasCheckConstraint("CK_security_audit_events_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'aud_' AND length(\"AccountId\") BETWEEN 5 AND 200");

                t.HasCheckConstraint("CK_security_audit_events_outcome", "\"Outcome\" IN ('success', 'failure', 'denied')");

                // Event type is 1 to 120 characters and metadata JSON 2 to 8000, so '{}' is the
                // shortest metadata accepted. A resource id hash, when given, must be exactly 64
                // characters.
                t.HasCheckConstraint("CK_security_audit_events_payload", "length(\"EventType\") BETWEEN 1 AND 120 AND length(\"MetadataJson\") BETWEEN 2 AND 8000 AND (\"ResourceIdHash\" IS NULL OR length(\"ResourceIdHash\") = 64)");
            });
        });

        // Sessions belong to an account and optionally to a project, workspace and execution
        // environment. Their Active and Archived flags are stored as 0 or 1, alongside version
        // counters and BIGINT times.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSession", b =>
        {
            b.Property<string>("Id")
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            b.Property<string>("AccountId")
                .IsRequired()
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            b.Property<int>("Active")
                .HasColumnType("INTEGER");

            b.Property<string>("AgentState")
                .HasColumnType("TEXT");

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

            // This four-column index matches FK_session_workspace_project, which ties a session's
            // workspace to the same project and environment as the session itself.
            b.HasIndex("AccountId", "WorkspaceId", "ProjectId", "ExecutionEnvironmentId");

            b.ToTable("sessions", t =>
            {
                // A session may be active or archived but not both. Example: Active 1 with
                // Archived 1 fails, while 0 and 0 passes.
                t.HasCheckConstraint("CK_sessions_archived", "NOT (\"Archived\" = 1 AND \"Active\" = 1)");

                t.HasCheckConstraint("CK_sessions_attention", "\"Attention\" IS NULL OR \"Attention\" IN ('warning', 'error')");

                t.HasCheckConstraint("CK_sessions_boolean", "\"Active\" IN (0, 1) AND \"Archived\" IN (0, 1)");

                // An environment id, if present, is 5 to 200 characters. A session with a
                // workspace must also name an environment, so the four-column workspace key is
                // complete whenever WorkspaceId is set.
                t.HasCheckConstraint("CK_sessions_execution_environment", "(\"ExecutionEnvironmentId\" IS NULL OR length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200) AND (\"WorkspaceId\" IS NULL OR \"ExecutionEnvironmentId\" IS NOT NULL)");

                t.HasCheckConstraint("CK_sessions_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");

                t.HasCheckConstraint("CK_sessions_kind", "length(\"Kind\") BETWEEN 1 AND 80");

                // LastActiveAt must lie between CreatedAt and UpdatedAt, as must LastMessageAt
                // when set, so raising activity times also means moving UpdatedAt forward.
                // Example: CreatedAt 100, UpdatedAt 150 and LastActiveAt 160 fails.
                t.HasCheckConstraint("CK_sessions_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND \"LastActiveAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\" AND (\"LastMessageAt\" IS NULL OR \"LastMessageAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");

                t.HasCheckConstraint("CK_sessions_versions", "\"MetadataVersion\" >= 0 AND \"AgentStateVersion\" >= 0 AND \"Seq\" >= 0");

                // Together with the environment check above, a session's workspace requires both a
                // project and an environment on the session.
                t.HasCheckConstraint("CK_sessions_workspace_project", "\"WorkspaceId\" IS NULL OR \"ProjectId\" IS NOT NULL");
            });
        });

        // Session messages hold encrypted content with a content type and a sequence number of 0
        // or more. The unique indexes allow each Seq and each LocalId once per session of an
        // account.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSessionMessage", b =>
        {
            b.Property<string>("Id")
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            b.Property<string>("AccountId")
                .IsRequired()
                .HasMaxLength(200)
                .HasColumnType("TEXT");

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

            b.HasIndex("AccountId", "SessionId", "LocalId")
                .IsUnique();

            // Because Seq is unique within a session, two messages written with the same number
            // collide, and the second insert fails.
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

        // Signing keys belong to a server identity and hold a public key and a protected private
        // key. Each key is in one of the states 'active', 'retiring' and 'verification-only'.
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

            // Filtered to active rows, this index allows one active key per server identity. Any
            // number of retiring or verification-only keys may exist.
            b.HasIndex("ServerIdentity", "State")
                .IsUnique()
                .HasFilter("\"State\" = 'active'");

            b.ToTable("signing_keys", t =>
            {
                // The list holds a single value, so 'ES256' is the only accepted algorithm.
                t.HasCheckConstraint("CK_signing_keys_algorithm", "\"Algorithm\" IN ('ES256')");

                t.HasCheckConstraint("CK_signing_keys_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"ServerIdentity\") BETWEEN 5 AND 300");

                // RetireAt is optional; when set it must be strictly after NotBefore, compared as
                // text.
                t.HasCheckConstraint("CK_signing_keys_lifecycle", "\"RetireAt\" IS NULL OR \"RetireAt\" > \"NotBefore\"");

                t.HasCheckConstraint("CK_signing_keys_material", "length(\"PublicKey\") > 0 AND length(\"ProtectedPrivateKey\") > 0");

                t.HasCheckConstraint("CK_signing_keys_state", "\"State\" IN ('active', 'retiring', 'verification-only')");
            });
        });

        // The user key-value store keys each value by account and key. Keys are 1 to 1000
        // characters, and the version is 0 or more.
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

        // Workspaces place a project into one execution environment of an account. Each has a
        // working directory, a state, an error when failed, and a sync revision.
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

            // This index is unique on account, project and environment, so a project has at most
            // one workspace per environment. Foreign keys that match (AccountId, Id, ProjectId)
            // make that triple an alternate key of workspaces.
            b.HasIndex("AccountId", "ProjectId", "ExecutionEnvironmentId")
                .IsUnique();

            b.HasIndex("AccountId", "ProjectId", "UpdatedAt");

            b.HasIndex("AccountId", "ProjectId", "State", "UpdatedAt");

            b.ToTable("workspaces", t =>
            {
                t.HasCheckConstraint("CK_workspaces_execution_environment", "length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");

                // A failed workspace must record a non-empty LastError, and any other state must
                // have none. Example: state 'ready' with a leftover error fails, so leaving
                // 'failed' also requires clearing LastError.
                t.HasCheckConstraint("CK_workspaces_failure", "(\"State\" = 'failed' AND length(\"LastError\") > 0) OR (\"State\" <> 'failed' AND \"LastError\" IS NULL)");

                t.HasCheckConstraint("CK_workspaces_identity", "length(\"Title\") BETWEEN 1 AND 500 AND length(\"Cwd\") BETWEEN 1 AND 4000");

                t.HasCheckConstraint("CK_workspaces_ids", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200");

                t.HasCheckConstraint("CK_workspaces_revision", "\"SyncRevision\" >= 0");

                t.HasCheckConstraint("CK_workspaces_state", "\"State\" IN ('preparing', 'ready', 'stale', 'failed')");

                // LastSyncedAt, when set, lies between CreatedAt and UpdatedAt inclusive.
                t.HasCheckConstraint("CK_workspaces_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"LastSyncedAt\" IS NULL OR \"LastSyncedAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");
            });
        });

        // The second pass declares the relationships. For an account's defaults, the account's own
        // Id fills the account column of each composite key. Restrict stops deleting a project,
        // session or workspace that an account still names as its default. Under the usual SQL
        // matching rule, a composite foreign key with a NULL column is not checked, so unset
        // defaults pass.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAccount", b =>
        {
            b.HasOne("Dramenex.Cell.Db.Entities.CellProject", null)
                .WithMany()
                .HasForeignKey("Id", "DefaultProjectId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_account_default_project")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("Dramenex.Cell.Db.Entities.CellSession", null)
                .WithMany()
                .HasForeignKey("Id", "DefaultSessionId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_account_default_session")
                .OnDelete(DeleteBehavior.Restrict);

            // The workspace key includes ProjectId, so the default workspace must belong to the
            // default project.
            b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", null)
                .WithMany()
                .HasForeignKey("Id", "DefaultWorkspaceId", "DefaultProjectId")
                .HasPrincipalKey("AccountId", "Id", "ProjectId")
                .HasConstraintName("FK_account_default_workspace")
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Deleting an account deletes its principals, and through the cascades below also their
        // browser sessions, client devices, machine memberships and refresh sessions.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAuthPrincipal", b =>
        {
            b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                .WithMany("AuthPrincipals")
                .HasForeignKey("AccountId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Account");
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellBackgroundTask", b =>
        {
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

            // A composite key that pairs AccountId with the referenced Id makes EF Core treat
            // (AccountId, Id) on the principal as an alternate key. This keeps every reference
            // inside one account, so a session cannot point at another account's device even when
            // the device id is known.
            b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", "ClientDevice")
                .WithMany("BrowserSessions")
                .HasForeignKey("AccountId", "ClientDeviceId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_browser_session_device")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "Principal")
                .WithMany("BrowserSessions")
                .HasForeignKey("AccountId", "PrincipalId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_browser_session_principal")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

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

            // The one-to-one link matches account, principal id and kind. With
            // CK_client_devices_kind, a device can attach only to a client principal of its own
            // account.
            b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "Principal")
                .WithOne("ClientDevice")
                .HasForeignKey("Dramenex.Cell.Db.Entities.CellClientDevice", "AccountId", "PrincipalId", "PrincipalKind")
                .HasPrincipalKey("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "AccountId", "Id", "Kind")
                .HasConstraintName("FK_client_device_principal_kind")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Account");

            b.Navigation("Principal");
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellDevicePairing", b =>
        {
            // Deleting the approving device deletes its pairings. Restrict on the enrolled device
            // stops deleting a device that a pairing records as enrolled.
            b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", null)
                .WithMany()
                .HasForeignKey("AccountId", "ApprovingDeviceId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_device_pairing_approver")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", null)
                .WithMany()
                .HasForeignKey("AccountId", "EnrolledDeviceId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_device_pairing_enrolled_device")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", b =>
        {
            b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                .WithMany("ExecutionEnvironments")
                .HasForeignKey("AccountId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Restrict means a machine membership cannot be deleted while any of its environments
            // remain; host and sandbox rows must name one by CK_execution_environments_owner.
            b.HasOne("Dramenex.Cell.Db.Entities.CellMachineMembership", "Machine")
                .WithMany("ExecutionEnvironments")
                .HasForeignKey("AccountId", "MachineId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_execution_environment_machine")
                .OnDelete(DeleteBehavior.Restrict);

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

            // Every row a grant references deletes the grant when it is deleted, from environment,
            // project and session through to principal and workspace.
            b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                .WithMany()
                .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_execution_grant_execution_environment")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                .WithMany()
                .HasForeignKey("AccountId", "ProjectId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_execution_grant_project")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Dramenex.Cell.Db.Entities.CellSession", "Session")
                .WithMany()
                .HasForeignKey("AccountId", "SessionId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_execution_grant_session")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Including Kind in the key, together with CK_execution_grants_client_kind, limits
            // grants to client principals.
            b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "ClientPrincipal")
                .WithMany()
                .HasForeignKey("AccountId", "ClientPrincipalId", "ClientPrincipalKind")
                .HasPrincipalKey("AccountId", "Id", "Kind")
                .HasConstraintName("FK_execution_grant_client_principal")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Matching on ProjectId as well ties the grant's workspace to the grant's own project.
            b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                .WithMany()
                .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                .HasPrincipalKey("AccountId", "Id", "ProjectId")
                .HasConstraintName("FK_execution_grant_workspace")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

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

            // An integration account may name a machine, and Restrict stops that membership from
            // being deleted while the link remains.
            b.HasOne("Dramenex.Cell.Db.Entities.CellMachineMembership", "Machine")
                .WithMany()
                .HasForeignKey("AccountId", "MachineId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_integration_account_machine")
                .OnDelete(DeleteBehavior.Restrict);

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

            b.HasOne("Dramenex.Cell.Db.Entities.CellIntegrationAccount", "IntegrationAccount")
                .WithMany()
                .HasForeignKey("AccountId", "IntegrationAccountId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_integration_auto_model_account")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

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
                .HasConstraintName("FK_integration_preference_account")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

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

            // These links use EF Core's default constraint names. Restrict on machine, requested
            // machine, project and workspace blocks deleting them while a witness refers to them,
            // while deleting the session removes its witness.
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

            b.HasOne("Dramenex.Cell.Db.Entities.CellSession", "Session")
                .WithMany()
                .HasForeignKey("AccountId", "SessionId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_launch_witness_session")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                .WithMany()
                .HasForeignKey("AccountId", "WorkspaceId", "ProjectId")
                .HasPrincipalKey("AccountId", "Id", "ProjectId")
                .HasConstraintName("FK_launch_witness_workspace")
                .OnDelete(DeleteBehavior.Restrict);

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

            // This kind-matching one-to-one link mirrors the client device link, so a membership
            // attaches only to a machine principal.
            b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "Principal")
                .WithOne("MachineMembership")
                .HasForeignKey("Dramenex.Cell.Db.Entities.CellMachineMembership", "AccountId", "PrincipalId", "PrincipalKind")
                .HasPrincipalKey("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "AccountId", "Id", "Kind")
                .HasConstraintName("FK_machine_membership_principal_kind")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Account");

            b.Navigation("Principal");
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachinePairing", b =>
        {
            // The approver link is optional because a waiting pairing has no account or device,
            // and deleting the approving device deletes its pairings. The enrolled-machine link
            // uses the same account and membership-id match as the Up backfill. Restrict stops a
            // membership from being deleted while an approved pairing names it.
            b.HasOne("Dramenex.Cell.Db.Entities.CellClientDevice", null)
                .WithMany()
                .HasForeignKey("AccountId", "ApprovingDeviceId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_machine_pairing_approver")
                .OnDelete(DeleteBehavior.Cascade);

            b.HasOne("Dramenex.Cell.Db.Entities.CellMachineMembership", null)
                .WithMany()
                .HasForeignKey("AccountId", "EnrolledMachineId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_machine_pairing_enrolled_machine")
                .OnDelete(DeleteBehavior.Restrict);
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

            // Restrict keeps an environment from being deleted while a writer lease names it. The
            // project link is one-to-one, so deleting a project deletes its lease.
            b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                .WithMany()
                .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_writer_lease_execution_environment")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                .WithOne()
                .HasForeignKey("Dramenex.Cell.Db.Entities.CellProjectWriterLease", "AccountId", "ProjectId")
                .HasPrincipalKey("Dramenex.Cell.Db.Entities.CellProject", "AccountId", "Id")
                .HasConstraintName("FK_writer_lease_project")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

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

            // Each referenced environment, integration account, session and principal deletes its
            // leases when it is deleted.
            b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                .WithMany()
                .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_provider_lease_execution_environment")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Dramenex.Cell.Db.Entities.CellIntegrationAccount", "ProviderAccount")
                .WithMany()
                .HasForeignKey("AccountId", "ProviderAccountId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_provider_lease_provider_account")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Dramenex.Cell.Db.Entities.CellSession", "Session")
                .WithMany()
                .HasForeignKey("AccountId", "SessionId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_provider_lease_session")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // As with grants, matching Kind ties the lease to a client principal.
            b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "ClientPrincipal")
                .WithMany()
                .HasForeignKey("AccountId", "ClientPrincipalId", "ClientPrincipalKind")
                .HasPrincipalKey("AccountId", "Id", "Kind")
                .HasConstraintName("FK_provider_lease_client_principal")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Account");

            b.Navigation("ClientPrincipal");

            b.Navigation("ExecutionEnvironment");

            b.Navigation("ProviderAccount");

            b.Navigation("Session");
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellRecoveryChallenge", b =>
        {
            // Challenges reference their credential within the same account and are deleted with
            // it.
            b.HasOne("Dramenex.Cell.Db.Entities.CellRecoveryCredential", "RecoveryCredential")
                .WithMany("Challenges")
                .HasForeignKey("AccountId", "RecoveryCredentialId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_recovery_challenge_credential")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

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
                .HasConstraintName("FK_refresh_session_principal")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // The self-reference ties ReplacedByTokenHash to a row of the same account, principal
            // and family. Restrict blocks deleting a token that another row names as its
            // replacement. Example: token A is consumed with replacement B, so B must exist in A's
            // family and cannot be deleted while A points at it.
            b.HasOne("Dramenex.Cell.Db.Entities.CellRefreshSession", null)
                .WithMany()
                .HasForeignKey("AccountId", "PrincipalId", "FamilyId", "ReplacedByTokenHash")
                .HasPrincipalKey("AccountId", "PrincipalId", "FamilyId", "TokenHash")
                .HasConstraintName("FK_refresh_session_replacement")
                .OnDelete(DeleteBehavior.Restrict);

            b.Navigation("Principal");
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSecurityAuditEvent", b =>
        {
            b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                .WithMany("SecurityAuditEvents")
                .HasForeignKey("AccountId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // The actor link is optional, and Restrict stops a principal from being deleted while
            // an audit event names it as actor.
            b.HasOne("Dramenex.Cell.Db.Entities.CellAuthPrincipal", "ActorPrincipal")
                .WithMany("SecurityAuditEvents")
                .HasForeignKey("AccountId", "ActorPrincipalId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_security_audit_actor")
                .OnDelete(DeleteBehavior.Restrict);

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

            b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                .WithMany()
                .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_session_execution_environment")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                .WithMany("Sessions")
                .HasForeignKey("AccountId", "ProjectId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_session_project")
                .OnDelete(DeleteBehavior.Restrict);

            // Matching four columns ties a session's workspace to the session's own project and
            // environment. Restrict blocks deleting a workspace, project or environment that
            // sessions still use.
            b.HasOne("Dramenex.Cell.Db.Entities.CellWorkspace", "Workspace")
                .WithMany("Sessions")
                .HasForeignKey("AccountId", "WorkspaceId", "ProjectId", "ExecutionEnvironmentId")
                .HasPrincipalKey("AccountId", "Id", "ProjectId", "ExecutionEnvironmentId")
                .HasConstraintName("FK_session_workspace_project")
                .OnDelete(DeleteBehavior.Restrict);

            b.Navigation("Account");

            b.Navigation("ExecutionEnvironment");

            b.Navigation("Project");

            b.Navigation("Workspace");
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellSessionMessage", b =>
        {
            // Messages reference their session within the same account and are deleted with it.
            b.HasOne("Dramenex.Cell.Db.Entities.CellSession", "Session")
                .WithMany("Messages")
                .HasForeignKey("AccountId", "SessionId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_session_message_session")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Session");
        });

        // The key-value store has no navigation to its account, yet it still cascades when the
        // account is deleted.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellUserKv", b =>
        {
            b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", null)
                .WithMany()
                .HasForeignKey("AccountId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkspace", b =>
        {
            b.HasOne("Dramenex.Cell.Db.Entities.CellAccount", "Account")
                .WithMany()
                .HasForeignKey("AccountId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // An environment with workspaces cannot be deleted, while deleting a project deletes
            // its workspaces. Sessions link to both project and workspace with Restrict, so a
            // project whose workspaces sessions still use cannot be deleted that way.
            b.HasOne("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", "ExecutionEnvironment")
                .WithMany("Workspaces")
                .HasForeignKey("AccountId", "ExecutionEnvironmentId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_workspace_execution_environment")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("Dramenex.Cell.Db.Entities.CellProject", "Project")
                .WithMany("Workspaces")
                .HasForeignKey("AccountId", "ProjectId")
                .HasPrincipalKey("AccountId", "Id")
                .HasConstraintName("FK_workspace_project")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Account");

            b.Navigation("ExecutionEnvironment");

            b.Navigation("Project");
        });

        // The last pass names the navigations on the principal side of the relationships above,
        // giving the account its collections of principals, sessions, projects and the other
        // listed sets.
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

        // A principal exposes its browser sessions, refresh sessions and audit events as
        // collections, and its client device or machine membership as single references, matching
        // the one-to-one links above.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellAuthPrincipal", b =>
        {
            b.Navigation("BrowserSessions");

            b.Navigation("ClientDevice");

            b.Navigation("MachineMembership");

            b.Navigation("RefreshSessions");

            b.Navigation("SecurityAuditEvents");
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellClientDevice", b =>
        {
            b.Navigation("BrowserSessions");
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellExecutionEnvironment", b =>
        {
            b.Navigation("Workspaces");
        });

        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellMachineMembership", b =>
        {
            b.Navigation("ExecutionEnvironments");
        });

        // The project's Sessions collection is the inverse of FK_session_project, and its
        // Workspaces collection the inverse of FK_workspace_project.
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

        // This Sessions collection is the inverse of FK_session_workspace_project, so it holds
        // only sessions whose project and environment match the workspace.
        modelBuilder.Entity("Dramenex.Cell.Db.Entities.CellWorkspace", b =>
        {
            b.Navigation("Sessions");
        });
#pragma warning restore 612, 618
    }
}
