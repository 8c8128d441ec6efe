using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The baseline's Up: the tables, indexes and foreign keys of its target model
/// (InitialManagedExecutionEnvironments.TargetModel.Designer.cs), written out from that model.
/// </summary>
public partial class InitialManagedExecutionEnvironments
{
    /// <summary>
    /// Creates the whole baseline schema. Every CreateTable comes after all the tables its foreign
    /// keys point at. The three account defaults at the end are the exception and are added once
    /// their targets exist. Moving a table above one it references makes its foreign key name a
    /// table that does not exist yet.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        if (migrationBuilder.IsNpgsql())
        {
            // Runs only on PostgreSQL and before the first table. Whatever it defines therefore
            // exists before any check constraint, index filter or foreign key below is created.
            // SQLite gets no such step.
            migrationBuilder.Sql(CellNpgsqlMigrationsSqlGenerator.CompatibilityFunctionsSql);
        }

        migrationBuilder.CreateTable(
            name: "auth_signature_nonces",
            columns: table => new
            {
                SignatureHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                ExpiresAt = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_auth_signature_nonces", x => x.SignatureHash);
                // TEXT timestamps are compared as strings, here and in every other TEXT time check
                // in this migration. Such a check orders times correctly only when every writer
                // uses one format whose string order matches time order.
                table.CheckConstraint("CK_auth_signature_nonces_expiry", "\"ExpiresAt\" > \"CreatedAt\"");
                // The check sets the length, not the 128-character column limit: a hash must be
                // exactly 44 characters.
                table.CheckConstraint("CK_auth_signature_nonces_hash", "length(\"SignatureHash\") = 44");
            });

        migrationBuilder.CreateTable(
            name: "signing_keys",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Algorithm = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                NotBefore = table.Column<string>(type: "TEXT", nullable: false),
                ProtectedPrivateKey = table.Column<string>(type: "TEXT", nullable: false),
                PublicKey = table.Column<string>(type: "TEXT", nullable: false),
                RetireAt = table.Column<string>(type: "TEXT", nullable: true),
                ServerIdentity = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                State = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_signing_keys", x => x.Id);
                // 'ES256' is the only algorithm accepted; any other value needs this list changed
                // first.
                table.CheckConstraint("CK_signing_keys_algorithm", "\"Algorithm\" IN ('ES256')");
                table.CheckConstraint("CK_signing_keys_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"ServerIdentity\") BETWEEN 5 AND 300");
                // RetireAt is optional. When set, it must come after NotBefore; equal values are
                // rejected.
                table.CheckConstraint("CK_signing_keys_lifecycle", "\"RetireAt\" IS NULL OR \"RetireAt\" > \"NotBefore\"");
                // Neither key may be an empty string.
                table.CheckConstraint("CK_signing_keys_material", "length(\"PublicKey\") > 0 AND length(\"ProtectedPrivateKey\") > 0");
                table.CheckConstraint("CK_signing_keys_state", "\"State\" IN ('active', 'retiring', 'verification-only')");
            });

        migrationBuilder.CreateTable(
            name: "accounts",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AutoRouterConfig = table.Column<string>(type: "TEXT", nullable: true),
                CodeOnboardingVersion = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                DefaultModel = table.Column<string>(type: "TEXT", nullable: true),
                DefaultPermissionMode = table.Column<string>(type: "TEXT", nullable: true),
                DefaultProjectId = table.Column<string>(type: "TEXT", nullable: true),
                DefaultReasoningEffort = table.Column<string>(type: "TEXT", nullable: true),
                DefaultSessionId = table.Column<string>(type: "TEXT", nullable: true),
                DefaultWorkspaceId = table.Column<string>(type: "TEXT", nullable: true),
                DisplayName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Mem0IntegrationAccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                MemoryProvider = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false, defaultValue: "local"),
                NextWriterFencingToken = table.Column<long>(type: "BIGINT", nullable: false, defaultValue: 1L),
                PolicyVersion = table.Column<int>(type: "INTEGER", nullable: false),
                ProviderFallbackEnabled = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                SecurityVersion = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_accounts", x => x.Id);
                // A default workspace needs a default project. This keeps the three-column
                // default-workspace key added at the end from meeting a NULL project next to a set
                // workspace.
                table.CheckConstraint("CK_accounts_default_workspace_project", "\"DefaultWorkspaceId\" IS NULL OR \"DefaultProjectId\" IS NOT NULL");
                table.CheckConstraint("CK_accounts_display_name", "length(\"DisplayName\") BETWEEN 1 AND 200");
                table.CheckConstraint("CK_accounts_id", "length(\"Id\") BETWEEN 5 AND 200");
                table.CheckConstraint("CK_accounts_memory_provider", "\"MemoryProvider\" IN ('local', 'mem0')");
                // NextWriterFencingToken defaults to 1 and may not drop below it.
                // CodeOnboardingVersion is the one counter allowed to be 0; SecurityVersion,
                // PolicyVersion and NextWriterFencingToken start at 1.
                table.CheckConstraint("CK_accounts_versions", "\"SecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"NextWriterFencingToken\" >= 1 AND \"CodeOnboardingVersion\" >= 0");
            });

        migrationBuilder.CreateTable(
            name: "auth_principals",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                CredentialVersion = table.Column<int>(type: "INTEGER", nullable: false),
                KeyExchangePublicKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                LastSeenAt = table.Column<string>(type: "TEXT", nullable: true),
                RevokedAt = table.Column<string>(type: "TEXT", nullable: true),
                SigningPublicKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_auth_principals", x => x.Id);
                // Id alone is already unique. This pair is a target for composite foreign keys
                // that carry AccountId, so a referencing row can only point at a principal of its
                // own account. The other (AccountId, Id) alternate keys in this migration serve
                // the same purpose for their tables.
                table.UniqueConstraint("AK_auth_principals_AccountId_Id", x => new { x.AccountId, x.Id });
                // Adding Kind to the key lets a dependent table pin the principal's kind through
                // its foreign key. client_devices, machine_memberships, execution_grants and
                // provider_credential_leases each fix their kind column with a check constraint.
                // So each can only reference a principal of that one kind.
                table.UniqueConstraint("AK_auth_principals_AccountId_Id_Kind", x => new { x.AccountId, x.Id, x.Kind });
                table.CheckConstraint("CK_auth_principals_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                // Both keys must be exactly 44 characters and differ within the row. The unique
                // indexes below keep each column unique across all principals.
                table.CheckConstraint("CK_auth_principals_keys", "length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                table.CheckConstraint("CK_auth_principals_kind", "\"Kind\" IN ('client', 'machine')");
                // LastSeenAt and RevokedAt, when set, cannot come before CreatedAt.
                table.CheckConstraint("CK_auth_principals_lifecycle", "(\"LastSeenAt\" IS NULL OR \"LastSeenAt\" >= \"CreatedAt\") AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"CreatedAt\")");
                table.CheckConstraint("CK_auth_principals_version", "\"CredentialVersion\" >= 1");
                table.ForeignKey(
                    name: "FK_auth_principals_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "background_tasks",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CanCancel = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                DeepLink = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                ErrorCode = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                ExecutionEnvironmentId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                FinishedAt = table.Column<long>(type: "BIGINT", nullable: true),
                Kind = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                MachineId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ParentTaskId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ProducerKind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                ProducerVersion = table.Column<long>(type: "BIGINT", nullable: false),
                ProgressCurrent = table.Column<double>(type: "REAL", nullable: true),
                ProgressTotal = table.Column<double>(type: "REAL", nullable: true),
                ProgressUnit = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                SessionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                SourceId = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                StartedAt = table.Column<long>(type: "BIGINT", nullable: true),
                State = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Summary = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                Title = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                WarningCode = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_background_tasks", x => x.Id);
                // The terminal states are listed here and again in CK_background_tasks_state.
                // FinishedAt is set exactly when the state is terminal. Adding or renaming a state
                // means editing both lists. Moving a task out of a terminal state means clearing
                // FinishedAt in the same update.
                table.CheckConstraint("CK_background_tasks_finished_state", "(\"State\" IN ('succeeded', 'failed', 'cancelled', 'interrupted') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'cancelled', 'interrupted') AND \"FinishedAt\" IS NULL)");
                table.CheckConstraint("CK_background_tasks_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Kind\") BETWEEN 1 AND 100 AND length(\"Title\") BETWEEN 1 AND 300");
                table.CheckConstraint("CK_background_tasks_producer_version", "\"ProducerVersion\" >= 0");
                // Each bound may be NULL on its own. When both are set, the current value may not
                // exceed the total. Example: 3 of 10 passes, 10 of 10 passes, 11 of 10 fails, and
                // any total of 0 fails because the total must be above zero.
                table.CheckConstraint("CK_background_tasks_progress", "(\"ProgressCurrent\" IS NULL OR \"ProgressCurrent\" >= 0) AND (\"ProgressTotal\" IS NULL OR \"ProgressTotal\" > 0) AND (\"ProgressCurrent\" IS NULL OR \"ProgressTotal\" IS NULL OR \"ProgressCurrent\" <= \"ProgressTotal\")");
                table.CheckConstraint("CK_background_tasks_state", "\"State\" IN ('queued', 'running', 'waiting_for_user', 'cancelling', 'succeeded', 'failed', 'cancelled', 'interrupted')");
                // StartedAt and FinishedAt are each checked only against CreatedAt, not against
                // each other or against UpdatedAt.
                table.CheckConstraint("CK_background_tasks_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"StartedAt\" IS NULL OR \"StartedAt\" >= \"CreatedAt\") AND (\"FinishedAt\" IS NULL OR \"FinishedAt\" >= \"CreatedAt\")");
                table.ForeignKey(
                    name: "FK_background_tasks_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "projects",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                DefaultModel = table.Column<string>(type: "TEXT", nullable: true),
                DefaultPermissionMode = table.Column<string>(type: "TEXT", nullable: true),
                DefaultReasoningEffort = table.Column<string>(type: "TEXT", nullable: true),
                Description = table.Column<string>(type: "TEXT", nullable: true),
                ImportMetadataJson = table.Column<string>(type: "TEXT", nullable: true),
                ImportSourceKey = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                McpDefaultsJson = table.Column<string>(type: "TEXT", nullable: true),
                MemoryRoot = table.Column<string>(type: "TEXT", nullable: true),
                Origin = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                RulesMd = table.Column<string>(type: "TEXT", nullable: true),
                SystemPrompt = table.Column<string>(type: "TEXT", nullable: true),
                SystemPromptMode = table.Column<string>(type: "TEXT", nullable: true),
                Title = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_projects", x => x.Id);
                table.UniqueConstraint("AK_projects_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_projects_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                // An imported project must have a source key of 1 to 2000 characters. Any other
                // project must have Origin, ImportSourceKey and ImportMetadataJson all NULL.
                // 'import' is the only non-NULL origin, and ImportMetadataJson may stay NULL even
                // for imports.
                table.CheckConstraint("CK_projects_origin", "(\"Origin\" IS NULL AND \"ImportSourceKey\" IS NULL AND \"ImportMetadataJson\" IS NULL) OR (\"Origin\" = 'import' AND length(\"ImportSourceKey\") BETWEEN 1 AND 2000)");
                // The prompt and its mode are set or cleared together. The mode must be 'append'
                // or 'override', and the prompt may not be empty.
                table.CheckConstraint("CK_projects_prompt", "(\"SystemPromptMode\" IS NULL AND \"SystemPrompt\" IS NULL) OR (\"SystemPromptMode\" IN ('append', 'override') AND length(\"SystemPrompt\") > 0)");
                table.CheckConstraint("CK_projects_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                table.CheckConstraint("CK_projects_title", "length(\"Title\") BETWEEN 1 AND 500");
                table.ForeignKey(
                    name: "FK_projects_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "recovery_credentials",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                EncryptionPublicKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                RevokedAt = table.Column<string>(type: "TEXT", nullable: true),
                SigningPublicKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Version = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_recovery_credentials", x => x.Id);
                table.UniqueConstraint("AK_recovery_credentials_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_recovery_credentials_identity", "length(\"Id\") BETWEEN 1 AND 300 AND length(\"AccountId\") BETWEEN 5 AND 200");
                // The encryption key is optional. When present, it must be 44 characters and
                // differ from the signing key.
                table.CheckConstraint("CK_recovery_credentials_keys", "length(\"SigningPublicKey\") = 44 AND (\"EncryptionPublicKey\" IS NULL OR (length(\"EncryptionPublicKey\") = 44 AND \"EncryptionPublicKey\" <> \"SigningPublicKey\"))");
                table.CheckConstraint("CK_recovery_credentials_lifecycle", "\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"CreatedAt\"");
                table.CheckConstraint("CK_recovery_credentials_version", "\"Version\" >= 1");
                table.ForeignKey(
                    name: "FK_recovery_credentials_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "user_kv_store",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Key = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                Value = table.Column<string>(type: "TEXT", nullable: false),
                Version = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_user_kv_store", x => new { x.AccountId, x.Key });
                // The key is the second half of the primary key, so each account holds one value
                // per key.
                table.CheckConstraint("CK_user_kv_store_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Key\") BETWEEN 1 AND 1000");
                // Version may start at 0.
                table.CheckConstraint("CK_user_kv_store_version", "\"Version\" >= 0");
                table.ForeignKey(
                    name: "FK_user_kv_store_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "client_devices",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PrincipalKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                Label = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Platform = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                Product = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                PushProvider = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                PushToken = table.Column<string>(type: "TEXT", maxLength: 4096, nullable: true),
                PushUpdatedAt = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_client_devices", x => x.Id);
                table.UniqueConstraint("AK_client_devices_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_client_devices_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");
                // Together with FK_client_device_principal_kind, this means a device can only hang
                // off a principal of kind 'client'.
                table.CheckConstraint("CK_client_devices_kind", "\"PrincipalKind\" = 'client'");
                // lower() makes the comparison case-insensitive, so 'Dramenex-Daemon' is rejected
                // as well.
                table.CheckConstraint("CK_client_devices_product", "lower(\"Product\") <> 'dramenex-daemon'");
                table.CheckConstraint("CK_client_devices_product_nonempty", "length(\"Product\") > 0");
                // The push fields are all set or all NULL. Setting a token requires a provider
                // from the list and an update time, and clearing it means clearing all three.
                table.CheckConstraint("CK_client_devices_push", "(\"PushToken\" IS NULL AND \"PushProvider\" IS NULL AND \"PushUpdatedAt\" IS NULL) OR (length(\"PushToken\") BETWEEN 1 AND 4096 AND \"PushProvider\" IN ('fcm', 'apns', 'expo') AND \"PushUpdatedAt\" IS NOT NULL)");
                table.ForeignKey(
                    name: "FK_client_device_principal_kind",
                    columns: x => new { x.AccountId, x.PrincipalId, x.PrincipalKind },
                    principalTable: "auth_principals",
                    principalColumns: new[] { "AccountId", "Id", "Kind" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_client_devices_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "machine_memberships",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PrincipalKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                CapabilitiesJson = table.Column<string>(type: "TEXT", nullable: false),
                DaemonVersion = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                Label = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Platform = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                Priority = table.Column<int>(type: "INTEGER", nullable: true),
                ProjectRoot = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_machine_memberships", x => x.Id);
                table.UniqueConstraint("AK_machine_memberships_AccountId_Id", x => new { x.AccountId, x.Id });
                // CapabilitiesJson may not be an empty string.
                table.CheckConstraint("CK_machine_memberships_capabilities", "length(\"CapabilitiesJson\") > 0");
                table.CheckConstraint("CK_machine_memberships_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200");
                // Together with FK_machine_membership_principal_kind, this means a membership can
                // only hang off a principal of kind 'machine'.
                table.CheckConstraint("CK_machine_memberships_kind", "\"PrincipalKind\" = 'machine'");
                // Priority is optional; when set it must be zero or more.
                table.CheckConstraint("CK_machine_memberships_priority", "\"Priority\" IS NULL OR \"Priority\" >= 0");
                // ProjectRoot may not be an empty string.
                table.CheckConstraint("CK_machine_memberships_root", "length(\"ProjectRoot\") > 0");
                table.ForeignKey(
                    name: "FK_machine_membership_principal_kind",
                    columns: x => new { x.AccountId, x.PrincipalId, x.PrincipalKind },
                    principalTable: "auth_principals",
                    principalColumns: new[] { "AccountId", "Id", "Kind" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_machine_memberships_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "refresh_sessions",
            columns: table => new
            {
                TokenHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ConsumedAt = table.Column<string>(type: "TEXT", nullable: true),
                DpopJkt = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                ExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                FamilyId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                IssuedAt = table.Column<string>(type: "TEXT", nullable: false),
                ReplacedByTokenHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                RevokedAt = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_refresh_sessions", x => x.TokenHash);
                table.UniqueConstraint("AK_refresh_sessions_AccountId_PrincipalId_FamilyId_TokenHash", x => new { x.AccountId, x.PrincipalId, x.FamilyId, x.TokenHash });
                // A token can only be consumed inside its own validity window, from IssuedAt up to
                // and including ExpiresAt.
                table.CheckConstraint("CK_refresh_sessions_consumed", "\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"IssuedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")");
                table.CheckConstraint("CK_refresh_sessions_dpop", "length(\"DpopJkt\") BETWEEN 40 AND 100");
                table.CheckConstraint("CK_refresh_sessions_expiry", "\"ExpiresAt\" > \"IssuedAt\"");
                // Both hashes must be exactly 64 characters, and a token can never name itself as
                // its replacement.
                table.CheckConstraint("CK_refresh_sessions_hashes", "length(\"TokenHash\") = 64 AND (\"ReplacedByTokenHash\" IS NULL OR (length(\"ReplacedByTokenHash\") = 64 AND \"ReplacedByTokenHash\" <> \"TokenHash\"))");
                // substr is 1-based, so this tests the first four characters. With the 5-character
                // minimum, a family Id is 'fam_' followed by at least one character.
                table.CheckConstraint("CK_refresh_sessions_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200 AND length(\"FamilyId\") BETWEEN 5 AND 200 AND substr(\"FamilyId\", 1, 4) = 'fam_'");
                // Consuming a token and naming its replacement go together. ConsumedAt and
                // ReplacedByTokenHash are either both NULL or both set, so one update has to write
                // both.
                table.CheckConstraint("CK_refresh_sessions_replacement", "(\"ConsumedAt\" IS NULL AND \"ReplacedByTokenHash\" IS NULL) OR (\"ConsumedAt\" IS NOT NULL AND \"ReplacedByTokenHash\" IS NOT NULL)");
                table.CheckConstraint("CK_refresh_sessions_revoked", "\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\"");
                table.ForeignKey(
                    name: "FK_refresh_session_principal",
                    columns: x => new { x.AccountId, x.PrincipalId },
                    principalTable: "auth_principals",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // A self-reference inside one account, principal and family: a token can only be
                // replaced by a token of the same family. With Restrict, a replacement row cannot
                // be deleted while its predecessor still names it, so predecessors have to be
                // removed before their replacements.
                table.ForeignKey(
                    name: "FK_refresh_session_replacement",
                    columns: x => new { x.AccountId, x.PrincipalId, x.FamilyId, x.ReplacedByTokenHash },
                    principalTable: "refresh_sessions",
                    principalColumns: new[] { "AccountId", "PrincipalId", "FamilyId", "TokenHash" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "security_audit_events",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ActorPrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ActorKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                EventType = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                MetadataJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: false),
                Outcome = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                ResourceIdHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                ResourceKind = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_security_audit_events", x => x.Id);
                // The second clause compares two booleans. ActorPrincipalId is set for client and
                // machine actors and NULL for recovery and system actors. A new actor kind has to
                // go into both lists, on the side of this equality it belongs to.
                table.CheckConstraint("CK_security_audit_events_actor", "\"ActorKind\" IN ('client', 'machine', 'recovery', 'system') AND ((\"ActorKind\" IN ('client', 'machine')) = (\"ActorPrincipalId\" IS NOT NULL))");
                // 'aud_' is four characters, so the minimum length of 5 leaves at least one
                // character after the prefix.
                table.CheckConstraint("CK_security_audit_events_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'aud_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                table.CheckConstraint("CK_security_audit_events_outcome", "\"Outcome\" IN ('success', 'failure', 'denied')");
                table.CheckConstraint("CK_security_audit_events_payload", "length(\"EventType\") BETWEEN 1 AND 120 AND length(\"MetadataJson\") BETWEEN 2 AND 8000 AND (\"ResourceIdHash\" IS NULL OR length(\"ResourceIdHash\") = 64)");
                // Restrict: a principal named as an actor cannot be deleted while audit events
                // refer to it. Events with a NULL actor are not checked against auth_principals.
                table.ForeignKey(
                    name: "FK_security_audit_actor",
                    columns: x => new { x.AccountId, x.ActorPrincipalId },
                    principalTable: "auth_principals",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_security_audit_events_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "recovery_challenges",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RecoveryCredentialId = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                ConsumedAt = table.Column<string>(type: "TEXT", nullable: true),
                CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                ExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                Value = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_recovery_challenges", x => x.Id);
                // A challenge can only be consumed between CreatedAt and ExpiresAt inclusive.
                table.CheckConstraint("CK_recovery_challenges_consumed", "\"ConsumedAt\" IS NULL OR (\"ConsumedAt\" >= \"CreatedAt\" AND \"ConsumedAt\" <= \"ExpiresAt\")");
                table.CheckConstraint("CK_recovery_challenges_expiry", "\"ExpiresAt\" > \"CreatedAt\"");
                // 'rch_' is four characters, so the minimum length of 5 leaves at least one
                // character after the prefix.
                table.CheckConstraint("CK_recovery_challenges_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'rch_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RecoveryCredentialId\") BETWEEN 1 AND 300");
                table.CheckConstraint("CK_recovery_challenges_value", "length(\"Value\") = 44");
                // Cascade: revoking a credential leaves its challenges, but deleting the
                // credential row deletes them.
                table.ForeignKey(
                    name: "FK_recovery_challenge_credential",
                    columns: x => new { x.AccountId, x.RecoveryCredentialId },
                    principalTable: "recovery_credentials",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "browser_sessions",
            columns: table => new
            {
                SessionIdHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ClientDeviceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AbsoluteExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                AccountSecurityVersion = table.Column<int>(type: "INTEGER", nullable: false),
                CookieVersion = table.Column<int>(type: "INTEGER", nullable: false),
                CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                CredentialVersion = table.Column<int>(type: "INTEGER", nullable: false),
                IdleExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                LastSeenAt = table.Column<string>(type: "TEXT", nullable: false),
                PolicyVersion = table.Column<int>(type: "INTEGER", nullable: false),
                ProofPublicKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RevocationReason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                RevokedAt = table.Column<string>(type: "TEXT", nullable: true),
                UserVerifiedAt = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_browser_sessions", x => x.SessionIdHash);
                // The idle expiry can never pass the absolute expiry. Sliding the idle window
                // forward has to stop at AbsoluteExpiresAt. LastSeenAt cannot precede CreatedAt.
                table.CheckConstraint("CK_browser_sessions_expiry", "\"LastSeenAt\" >= \"CreatedAt\" AND \"IdleExpiresAt\" > \"CreatedAt\" AND \"AbsoluteExpiresAt\" > \"CreatedAt\" AND \"IdleExpiresAt\" <= \"AbsoluteExpiresAt\"");
                table.CheckConstraint("CK_browser_sessions_hash", "length(\"SessionIdHash\") = 64");
                table.CheckConstraint("CK_browser_sessions_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PrincipalId\") BETWEEN 5 AND 200 AND length(\"ClientDeviceId\") BETWEEN 5 AND 200");
                table.CheckConstraint("CK_browser_sessions_proof_key", "length(\"ProofPublicKey\") = 44");
                // A revocation must come with a reason of 1 to 200 characters, and cannot predate
                // the session.
                table.CheckConstraint("CK_browser_sessions_revocation", "(\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND \"RevokedAt\" >= \"CreatedAt\" AND length(\"RevocationReason\") BETWEEN 1 AND 200)");
                // UserVerifiedAt must lie between CreatedAt and LastSeenAt. Recording a
                // verification later than the current LastSeenAt means raising LastSeenAt in the
                // same update.
                table.CheckConstraint("CK_browser_sessions_verification", "\"UserVerifiedAt\" IS NULL OR (\"UserVerifiedAt\" >= \"CreatedAt\" AND \"UserVerifiedAt\" <= \"LastSeenAt\")");
                // Every version counter in a session starts at 1.
                table.CheckConstraint("CK_browser_sessions_versions", "\"CookieVersion\" >= 1 AND \"AccountSecurityVersion\" >= 1 AND \"CredentialVersion\" >= 1 AND \"PolicyVersion\" >= 1");
                // Both session keys start with AccountId, so the device and the principal must
                // belong to the session's account.
                table.ForeignKey(
                    name: "FK_browser_session_device",
                    columns: x => new { x.AccountId, x.ClientDeviceId },
                    principalTable: "client_devices",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_browser_session_principal",
                    columns: x => new { x.AccountId, x.PrincipalId },
                    principalTable: "auth_principals",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_browser_sessions_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "device_pairings",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ApprovingDeviceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ClaimSecretHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                ConsumedAt = table.Column<string>(type: "TEXT", nullable: true),
                CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                EncryptedContentKey = table.Column<string>(type: "TEXT", maxLength: 5500, nullable: true),
                EnrolledDeviceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                KeyExchangePublicKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Label = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Platform = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                Product = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                SigningPublicKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                State = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_device_pairings", x => x.Id);
                // ConsumedAt can never precede CreatedAt, whatever the state.
                table.CheckConstraint("CK_device_pairings_consumed", "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");
                // The content key may be NULL, but never an empty string.
                table.CheckConstraint("CK_device_pairings_content_key", "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");
                table.CheckConstraint("CK_device_pairings_distinct_keys", "\"SigningPublicKey\" IS NULL OR \"KeyExchangePublicKey\" IS NULL OR \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                table.CheckConstraint("CK_device_pairings_expiry", "\"ExpiresAt\" > \"CreatedAt\"");
                table.CheckConstraint("CK_device_pairings_hashes", "length(\"ClaimSecretHash\") = 44 AND (\"SigningPublicKey\" IS NULL OR length(\"SigningPublicKey\") = 44) AND (\"KeyExchangePublicKey\" IS NULL OR length(\"KeyExchangePublicKey\") = 44)");
                // 'pair_' is five characters, so the minimum length of 6 leaves at least one
                // character after the prefix.
                table.CheckConstraint("CK_device_pairings_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'pair_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApprovingDeviceId\") BETWEEN 5 AND 200");
                // One branch per state, listing which claim and approval columns must be set.
                // waiting has none of them. claimed has both public keys and Product. approved
                // adds ConsumedAt, EnrolledDeviceId and the content key. cancelled and expired
                // need ConsumedAt and forbid an enrolled device or content key, but leave the
                // public keys and Product open. The embedded line breaks are only whitespace to
                // SQL.
                table.CheckConstraint("CK_device_pairings_payload", "(\"State\" = 'waiting' AND \"SigningPublicKey\" IS NULL AND \"KeyExchangePublicKey\" IS NULL\r\n    AND \"Product\" IS NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\r\n    AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'claimed' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\r\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NULL AND \"EnrolledDeviceId\" IS NULL\r\n    AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'approved' AND \"SigningPublicKey\" IS NOT NULL AND \"KeyExchangePublicKey\" IS NOT NULL\r\n    AND \"Product\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL AND \"EnrolledDeviceId\" IS NOT NULL\r\n    AND \"EncryptedContentKey\" IS NOT NULL)\r\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledDeviceId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");
                // The same case-insensitive product rule as client_devices, applied only once
                // Product is set.
                table.CheckConstraint("CK_device_pairings_product", "\"Product\" IS NULL OR (length(\"Product\") > 0 AND lower(\"Product\") <> 'dramenex-daemon')");
                table.CheckConstraint("CK_device_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");
                // Ties the terminal time to the state. approved and cancelled rows must be
                // consumed no later than ExpiresAt, and expired rows no earlier. A sweep that
                // expires pairings therefore has to stamp ConsumedAt at or after ExpiresAt.
                // waiting and claimed rows have no ordering rule here.
                table.CheckConstraint("CK_device_pairings_terminal_time", "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
                // Deleting the approving device deletes the pairings it approved. That delete is
                // then subject to the Restrict key on any device those pairings enrolled.
                table.ForeignKey(
                    name: "FK_device_pairing_approver",
                    columns: x => new { x.AccountId, x.ApprovingDeviceId },
                    principalTable: "client_devices",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // Restrict: a client device enrolled through a pairing cannot be deleted while
                // that pairing row exists. The filtered unique index on EnrolledDeviceId allows
                // each device to be enrolled by at most one pairing.
                table.ForeignKey(
                    name: "FK_device_pairing_enrolled_device",
                    columns: x => new { x.AccountId, x.EnrolledDeviceId },
                    principalTable: "client_devices",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "execution_environments",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                MachineId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Backend = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                CapabilitiesJson = table.Column<string>(type: "TEXT", nullable: false),
                Color = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                HealthDetail = table.Column<string>(type: "TEXT", nullable: true),
                HealthStatus = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                Image = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                IsDefault = table.Column<int>(type: "INTEGER", nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                LastStartedAt = table.Column<long>(type: "BIGINT", nullable: true),
                LastStoppedAt = table.Column<long>(type: "BIGINT", nullable: true),
                LifecycleState = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                OperationTaskId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                PersistentRoot = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                PersistentStorageId = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                ResourceLimitsJson = table.Column<string>(type: "TEXT", nullable: false),
                ResourceUsageJson = table.Column<string>(type: "TEXT", nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_execution_environments", x => x.Id);
                table.UniqueConstraint("AK_execution_environments_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_execution_environments_backend", "length(\"Backend\") BETWEEN 1 AND 80");
                table.CheckConstraint("CK_execution_environments_color", "length(\"Color\") BETWEEN 4 AND 32");
                // Only a sandbox can be the default; host and browser environments must keep
                // IsDefault at 0.
                table.CheckConstraint("CK_execution_environments_default", "\"IsDefault\" IN (0, 1) AND (\"IsDefault\" = 0 OR \"Kind\" = 'sandbox')");
                table.CheckConstraint("CK_execution_environments_health", "\"HealthStatus\" IN ('healthy', 'degraded', 'unhealthy', 'unknown')");
                table.CheckConstraint("CK_execution_environments_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Name\") BETWEEN 1 AND 200");
                table.CheckConstraint("CK_execution_environments_kind", "\"Kind\" IN ('host', 'sandbox', 'browser')");
                table.CheckConstraint("CK_execution_environments_lifecycle", "\"LifecycleState\" IN ('provisioning', 'stopped', 'starting', 'running', 'stopping', 'repairing', 'failed', 'destroying', 'destroyed')");
                // Host and sandbox environments belong to a machine, and browser environments
                // never do. With MachineId NULL, the machine foreign key below is not checked.
                table.CheckConstraint("CK_execution_environments_owner", "(\"Kind\" IN ('host', 'sandbox') AND \"MachineId\" IS NOT NULL) OR (\"Kind\" = 'browser' AND \"MachineId\" IS NULL)");
                table.CheckConstraint("CK_execution_environments_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Restrict: a machine membership cannot be deleted while environments still point
                // at it, so those environments have to be removed first.
                table.ForeignKey(
                    name: "FK_execution_environment_machine",
                    columns: x => new { x.AccountId, x.MachineId },
                    principalTable: "machine_memberships",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_execution_environments_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "integration_accounts",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                MachineId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                AccountHandle = table.Column<string>(type: "TEXT", nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                HealthDetail = table.Column<string>(type: "TEXT", nullable: true),
                HealthStatus = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                Label = table.Column<string>(type: "TEXT", nullable: true),
                LastUsedAt = table.Column<long>(type: "BIGINT", nullable: true),
                Provider = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                ScopesJson = table.Column<string>(type: "TEXT", nullable: false),
                SiteOrOrg = table.Column<string>(type: "TEXT", nullable: true),
                TokenExpiresAt = table.Column<long>(type: "BIGINT", nullable: true),
                TokenPayload = table.Column<string>(type: "TEXT", nullable: true),
                Transport = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_integration_accounts", x => x.Id);
                table.UniqueConstraint("AK_integration_accounts_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_integration_accounts_health", "\"HealthStatus\" IN ('healthy', 'degraded', 'error', 'unknown')");
                table.CheckConstraint("CK_integration_accounts_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                // LastUsedAt must lie between CreatedAt and UpdatedAt, so recording a use must
                // also raise UpdatedAt to at least that time. TokenExpiresAt only has to be
                // non-negative.
                table.CheckConstraint("CK_integration_accounts_lifecycle", "(\"TokenExpiresAt\" IS NULL OR \"TokenExpiresAt\" >= 0) AND (\"LastUsedAt\" IS NULL OR \"LastUsedAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");
                table.CheckConstraint("CK_integration_accounts_provider", "length(\"Provider\") BETWEEN 1 AND 120");
                table.CheckConstraint("CK_integration_accounts_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                table.CheckConstraint("CK_integration_accounts_transport", "\"Transport\" IS NULL OR length(\"Transport\") BETWEEN 1 AND 80");
                // Restrict: a machine membership cannot be deleted while integration accounts name
                // it. Rows with a NULL MachineId are not checked.
                table.ForeignKey(
                    name: "FK_integration_account_machine",
                    columns: x => new { x.AccountId, x.MachineId },
                    principalTable: "machine_memberships",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_integration_accounts_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "machine_pairings",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ApprovingDeviceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ClaimSecretHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                ConsumedAt = table.Column<string>(type: "TEXT", nullable: true),
                CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                EncryptedContentKey = table.Column<string>(type: "TEXT", maxLength: 5500, nullable: true),
                EnrolledMachineId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                KeyExchangePublicKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Label = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Platform = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                ProjectRoot = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                SigningPublicKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                State = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_machine_pairings", x => x.Id);
                table.CheckConstraint("CK_machine_pairings_consumed", "\"ConsumedAt\" IS NULL OR \"ConsumedAt\" >= \"CreatedAt\"");
                table.CheckConstraint("CK_machine_pairings_content_key", "\"EncryptedContentKey\" IS NULL OR length(\"EncryptedContentKey\") BETWEEN 1 AND 5500");
                table.CheckConstraint("CK_machine_pairings_expiry", "\"ExpiresAt\" > \"CreatedAt\"");
                // 'mpair_' is six characters, so the minimum length of 7 leaves at least one
                // character after the prefix.
                table.CheckConstraint("CK_machine_pairings_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'mpair_'");
                table.CheckConstraint("CK_machine_pairings_keys", "length(\"ClaimSecretHash\") = 44 AND length(\"SigningPublicKey\") = 44 AND length(\"KeyExchangePublicKey\") = 44 AND \"SigningPublicKey\" <> \"KeyExchangePublicKey\"");
                // The account and the approving device arrive together. While both are NULL, the
                // composite approver key below is not checked, so a waiting pairing can exist
                // before any account is known.
                table.CheckConstraint("CK_machine_pairings_owner", "(\"AccountId\" IS NULL AND \"ApprovingDeviceId\" IS NULL) OR (\"AccountId\" IS NOT NULL AND \"ApprovingDeviceId\" IS NOT NULL)");
                // The same state table as device pairings, with AccountId in place of the public
                // keys. A waiting machine pairing has no account yet and gains one when claimed.
                // Cancelled and expired rows may have an account or not.
                table.CheckConstraint("CK_machine_pairings_payload", "(\"State\" = 'waiting' AND \"AccountId\" IS NULL AND \"ConsumedAt\" IS NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'claimed' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)\r\nOR (\"State\" = 'approved' AND \"AccountId\" IS NOT NULL AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledMachineId\" IS NOT NULL AND \"EncryptedContentKey\" IS NOT NULL)\r\nOR (\"State\" IN ('cancelled', 'expired') AND \"ConsumedAt\" IS NOT NULL\r\n    AND \"EnrolledMachineId\" IS NULL AND \"EncryptedContentKey\" IS NULL)");
                table.CheckConstraint("CK_machine_pairings_project_root", "length(\"ProjectRoot\") BETWEEN 1 AND 2000");
                table.CheckConstraint("CK_machine_pairings_state", "\"State\" IN ('waiting', 'claimed', 'approved', 'cancelled', 'expired')");
                // Same timing rule as device pairings: an expiry sweep has to set ConsumedAt at or
                // after ExpiresAt.
                table.CheckConstraint("CK_machine_pairings_terminal_time", "(\"State\" IN ('approved', 'cancelled') AND \"ConsumedAt\" <= \"ExpiresAt\") OR (\"State\" = 'expired' AND \"ConsumedAt\" >= \"ExpiresAt\") OR \"State\" IN ('waiting', 'claimed')");
                table.ForeignKey(
                    name: "FK_machine_pairing_approver",
                    columns: x => new { x.AccountId, x.ApprovingDeviceId },
                    principalTable: "client_devices",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // Restrict: a machine membership enrolled through a pairing cannot be deleted
                // while that pairing row exists. The filtered unique index on EnrolledMachineId
                // allows each membership to be enrolled by at most one pairing.
                table.ForeignKey(
                    name: "FK_machine_pairing_enrolled_machine",
                    columns: x => new { x.AccountId, x.EnrolledMachineId },
                    principalTable: "machine_memberships",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "project_writer_leases",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionEnvironmentId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExpiresAt = table.Column<long>(type: "BIGINT", nullable: false),
                FencingToken = table.Column<long>(type: "BIGINT", nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                // One lease row per project, so a takeover updates this row rather than adding a
                // second one.
                table.PrimaryKey("PK_project_writer_leases", x => new { x.AccountId, x.ProjectId });
                // A renewal must move ExpiresAt past the UpdatedAt written in the same update.
                // Example: UpdatedAt 1000 with ExpiresAt 1000 is rejected, while ExpiresAt 1001
                // passes.
                table.CheckConstraint("CK_project_writer_leases_expiry", "\"ExpiresAt\" > \"UpdatedAt\"");
                table.CheckConstraint("CK_project_writer_leases_fence", "\"FencingToken\" >= 1");
                table.CheckConstraint("CK_project_writer_leases_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
                table.ForeignKey(
                    name: "FK_project_writer_leases_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Restrict: an environment that holds a writer lease cannot be deleted until the
                // lease row is gone. Deleting the project deletes its lease.
                table.ForeignKey(
                    name: "FK_writer_lease_execution_environment",
                    columns: x => new { x.AccountId, x.ExecutionEnvironmentId },
                    principalTable: "execution_environments",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_writer_lease_project",
                    columns: x => new { x.AccountId, x.ProjectId },
                    principalTable: "projects",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workspaces",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionEnvironmentId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Cwd = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                DefaultModel = table.Column<string>(type: "TEXT", nullable: true),
                DefaultPermissionMode = table.Column<string>(type: "TEXT", nullable: true),
                DefaultReasoningEffort = table.Column<string>(type: "TEXT", nullable: true),
                LastCheckpointId = table.Column<string>(type: "TEXT", nullable: true),
                LastError = table.Column<string>(type: "TEXT", nullable: true),
                LastSyncedAt = table.Column<long>(type: "BIGINT", nullable: true),
                MemoryRoot = table.Column<string>(type: "TEXT", nullable: true),
                State = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                SyncRevision = table.Column<long>(type: "BIGINT", nullable: false),
                Title = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workspaces", x => x.Id);
                // This key is a foreign key target: it lets grants and launch witnesses require
                // that their project be the workspace's own project.
                table.UniqueConstraint("AK_workspaces_AccountId_Id_ProjectId", x => new { x.AccountId, x.Id, x.ProjectId });
                // Also a foreign key target: it lets sessions require both the workspace's project
                // and its execution environment.
                table.UniqueConstraint("AK_workspaces_AccountId_Id_ProjectId_ExecutionEnvironmentId", x => new { x.AccountId, x.Id, x.ProjectId, x.ExecutionEnvironmentId });
                table.CheckConstraint("CK_workspaces_execution_environment", "length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
                // A failed workspace must carry a non-empty LastError, and every other state must
                // have it NULL. Leaving 'failed' therefore means clearing LastError in the same
                // update.
                table.CheckConstraint("CK_workspaces_failure", "(\"State\" = 'failed' AND length(\"LastError\") > 0) OR (\"State\" <> 'failed' AND \"LastError\" IS NULL)");
                table.CheckConstraint("CK_workspaces_identity", "length(\"Title\") BETWEEN 1 AND 500 AND length(\"Cwd\") BETWEEN 1 AND 4000");
                table.CheckConstraint("CK_workspaces_ids", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200");
                table.CheckConstraint("CK_workspaces_revision", "\"SyncRevision\" >= 0");
                table.CheckConstraint("CK_workspaces_state", "\"State\" IN ('preparing', 'ready', 'stale', 'failed')");
                // LastSyncedAt must lie between CreatedAt and UpdatedAt, so recording a sync has
                // to raise UpdatedAt along with it.
                table.CheckConstraint("CK_workspaces_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND (\"LastSyncedAt\" IS NULL OR \"LastSyncedAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");
                table.ForeignKey(
                    name: "FK_workspace_execution_environment",
                    columns: x => new { x.AccountId, x.ExecutionEnvironmentId },
                    principalTable: "execution_environments",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_workspace_project",
                    columns: x => new { x.AccountId, x.ProjectId },
                    principalTable: "projects",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workspaces_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "integration_auto_models",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                IntegrationAccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Model = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false)
            },
            constraints: table =>
            {
                // One auto model per integration account. The composite key below ties that
                // integration account to the same account.
                table.PrimaryKey("PK_integration_auto_models", x => new { x.AccountId, x.IntegrationAccountId });
                table.CheckConstraint("CK_integration_auto_models_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"IntegrationAccountId\") BETWEEN 1 AND 200");
                table.CheckConstraint("CK_integration_auto_models_model", "length(\"Model\") BETWEEN 1 AND 300");
                table.ForeignKey(
                    name: "FK_integration_auto_model_account",
                    columns: x => new { x.AccountId, x.IntegrationAccountId },
                    principalTable: "integration_accounts",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_integration_auto_models_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "integration_preferences",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                IntegrationAccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Position = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // One position row per integration account.
                table.PrimaryKey("PK_integration_preferences", x => new { x.AccountId, x.IntegrationAccountId });
                table.CheckConstraint("CK_integration_preferences_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"IntegrationAccountId\") BETWEEN 1 AND 200");
                table.CheckConstraint("CK_integration_preferences_position", "\"Position\" >= 0");
                table.ForeignKey(
                    name: "FK_integration_preference_account",
                    columns: x => new { x.AccountId, x.IntegrationAccountId },
                    principalTable: "integration_accounts",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_integration_preferences_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "sessions",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionEnvironmentId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Active = table.Column<int>(type: "INTEGER", nullable: false),
                AgentState = table.Column<string>(type: "TEXT", nullable: true),
                AgentStateVersion = table.Column<int>(type: "INTEGER", nullable: false),
                Archived = table.Column<int>(type: "INTEGER", nullable: false),
                Attention = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                CreatedByAgentId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                DataEncryptionKey = table.Column<string>(type: "TEXT", nullable: true),
                DefaultModel = table.Column<string>(type: "TEXT", nullable: true),
                DefaultPermissionMode = table.Column<string>(type: "TEXT", nullable: true),
                DefaultReasoningEffort = table.Column<string>(type: "TEXT", nullable: true),
                Kind = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                LastActiveAt = table.Column<long>(type: "BIGINT", nullable: false),
                LastMessageAt = table.Column<long>(type: "BIGINT", nullable: true),
                Metadata = table.Column<string>(type: "TEXT", nullable: false),
                MetadataVersion = table.Column<int>(type: "INTEGER", nullable: false),
                ParentSessionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Seq = table.Column<int>(type: "INTEGER", nullable: false),
                SpawnReason = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                Tag = table.Column<string>(type: "TEXT", nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_sessions", x => x.Id);
                table.UniqueConstraint("AK_sessions_AccountId_Id", x => new { x.AccountId, x.Id });
                // An archived session cannot also be active, so archiving has to clear Active in
                // the same update.
                table.CheckConstraint("CK_sessions_archived", "NOT (\"Archived\" = 1 AND \"Active\" = 1)");
                table.CheckConstraint("CK_sessions_attention", "\"Attention\" IS NULL OR \"Attention\" IN ('warning', 'error')");
                // Active and Archived are integers holding only 0 or 1, so the index filters and
                // checks compare them with numbers.
                table.CheckConstraint("CK_sessions_boolean", "\"Active\" IN (0, 1) AND \"Archived\" IN (0, 1)");
                // A session with a workspace must name an execution environment, so
                // FK_session_workspace_project sees all of its columns set.
                table.CheckConstraint("CK_sessions_execution_environment", "(\"ExecutionEnvironmentId\" IS NULL OR length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200) AND (\"WorkspaceId\" IS NULL OR \"ExecutionEnvironmentId\" IS NOT NULL)");
                table.CheckConstraint("CK_sessions_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                table.CheckConstraint("CK_sessions_kind", "length(\"Kind\") BETWEEN 1 AND 80");
                // LastActiveAt and LastMessageAt must lie between CreatedAt and UpdatedAt. Any
                // update that moves either forward has to raise UpdatedAt at least as far.
                // Example: with CreatedAt 100 and UpdatedAt 200, LastActiveAt 250 fails until
                // UpdatedAt is also 250 or more.
                table.CheckConstraint("CK_sessions_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\" AND \"LastActiveAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\" AND (\"LastMessageAt\" IS NULL OR \"LastMessageAt\" BETWEEN \"CreatedAt\" AND \"UpdatedAt\")");
                table.CheckConstraint("CK_sessions_versions", "\"MetadataVersion\" >= 0 AND \"AgentStateVersion\" >= 0 AND \"Seq\" >= 0");
                table.CheckConstraint("CK_sessions_workspace_project", "\"WorkspaceId\" IS NULL OR \"ProjectId\" IS NOT NULL");
                // Restrict: an execution environment cannot be deleted while sessions point at it.
                table.ForeignKey(
                    name: "FK_session_execution_environment",
                    columns: x => new { x.AccountId, x.ExecutionEnvironmentId },
                    principalTable: "execution_environments",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                // Restrict: a project cannot be deleted while sessions point at it, even though
                // workspaces and grants cascade from the project.
                table.ForeignKey(
                    name: "FK_session_project",
                    columns: x => new { x.AccountId, x.ProjectId },
                    principalTable: "projects",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                // A composite key with any NULL column is not checked, so this key only applies
                // once WorkspaceId is set. CK_sessions_execution_environment and
                // CK_sessions_workspace_project then require ExecutionEnvironmentId and ProjectId
                // as well. Together they force a session's project and environment to be those of
                // its workspace.
                table.ForeignKey(
                    name: "FK_session_workspace_project",
                    columns: x => new { x.AccountId, x.WorkspaceId, x.ProjectId, x.ExecutionEnvironmentId },
                    principalTable: "workspaces",
                    principalColumns: new[] { "AccountId", "Id", "ProjectId", "ExecutionEnvironmentId" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_sessions_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "execution_grants",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ClientPrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionEnvironmentId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SessionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ClientPrincipalKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                AccountSecurityVersion = table.Column<int>(type: "INTEGER", nullable: false),
                AllowedOperationsJson = table.Column<string>(type: "TEXT", nullable: false),
                AllowedRootsJson = table.Column<string>(type: "TEXT", nullable: false),
                ClientCredentialVersion = table.Column<int>(type: "INTEGER", nullable: false),
                ExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                IssuedAt = table.Column<string>(type: "TEXT", nullable: false),
                MachineCredentialVersion = table.Column<int>(type: "INTEGER", nullable: false),
                NonceHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                PolicyVersion = table.Column<int>(type: "INTEGER", nullable: false),
                ProviderLeaseIdsJson = table.Column<string>(type: "TEXT", nullable: false),
                RevocationReason = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                RevokedAt = table.Column<string>(type: "TEXT", nullable: true),
                TokenHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                WriterFencingToken = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_execution_grants", x => x.Id);
                table.UniqueConstraint("AK_execution_grants_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_execution_grants_client_kind", "\"ClientPrincipalKind\" = 'client'");
                // Grants accept a fencing token of 0, while lease rows require at least 1.
                table.CheckConstraint("CK_execution_grants_fence", "\"WriterFencingToken\" >= 0");
                // The token hash and the nonce hash may not be equal within a row. The unique
                // indexes below also keep each of them unique across all grants.
                table.CheckConstraint("CK_execution_grants_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");
                table.CheckConstraint("CK_execution_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
                // A revoked grant must say why. RevokedAt and RevocationReason are set or cleared
                // together, and the reason may not be empty. Revocation cannot predate issue.
                table.CheckConstraint("CK_execution_grants_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");
                // An empty JSON array '[]' is two characters. A grant must therefore list at least
                // one allowed operation, whose text must be longer than 2 characters, while the
                // roots and provider lease lists may be empty.
                table.CheckConstraint("CK_execution_grants_payload", "length(\"AllowedOperationsJson\") > 2 AND length(\"AllowedRootsJson\") >= 2 AND length(\"ProviderLeaseIdsJson\") >= 2");
                table.CheckConstraint("CK_execution_grants_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"ClientCredentialVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                table.ForeignKey(
                    name: "FK_execution_grant_client_principal",
                    columns: x => new { x.AccountId, x.ClientPrincipalId, x.ClientPrincipalKind },
                    principalTable: "auth_principals",
                    principalColumns: new[] { "AccountId", "Id", "Kind" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_execution_grant_execution_environment",
                    columns: x => new { x.AccountId, x.ExecutionEnvironmentId },
                    principalTable: "execution_environments",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_execution_grant_project",
                    columns: x => new { x.AccountId, x.ProjectId },
                    principalTable: "projects",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // Deleting a session deletes its grants. The project, workspace and environment
                // keys above cascade the same way.
                table.ForeignKey(
                    name: "FK_execution_grant_session",
                    columns: x => new { x.AccountId, x.SessionId },
                    principalTable: "sessions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // Matching on ProjectId as well means a grant's workspace has to belong to the
                // grant's project.
                table.ForeignKey(
                    name: "FK_execution_grant_workspace",
                    columns: x => new { x.AccountId, x.WorkspaceId, x.ProjectId },
                    principalTable: "workspaces",
                    principalColumns: new[] { "AccountId", "Id", "ProjectId" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_execution_grants_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "launch_witnesses",
            columns: table => new
            {
                EventId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                MachineId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                RequestedMachineId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                SessionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Cwd = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                EnvironmentId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Stage = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                WorkItemContextId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_launch_witnesses", x => x.EventId);
                table.CheckConstraint("CK_launch_witnesses_identity", "length(\"EventId\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");
                table.CheckConstraint("CK_launch_witnesses_timestamp", "\"CreatedAt\" >= 0");
                // A witness with a workspace must name its project, so FK_launch_witness_workspace
                // sees both columns set.
                table.CheckConstraint("CK_launch_witnesses_workspace_project", "\"WorkspaceId\" IS NULL OR \"ProjectId\" IS NOT NULL");
                table.ForeignKey(
                    name: "FK_launch_witness_session",
                    columns: x => new { x.AccountId, x.SessionId },
                    principalTable: "sessions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // Restrict: a workspace cannot be deleted while launch witnesses reference it.
                table.ForeignKey(
                    name: "FK_launch_witness_workspace",
                    columns: x => new { x.AccountId, x.WorkspaceId, x.ProjectId },
                    principalTable: "workspaces",
                    principalColumns: new[] { "AccountId", "Id", "ProjectId" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_launch_witnesses_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Restrict, and unchecked while MachineId is NULL. The RequestedMachineId key
                // below follows the same rule.
                table.ForeignKey(
                    name: "FK_launch_witnesses_machine_memberships_AccountId_MachineId",
                    columns: x => new { x.AccountId, x.MachineId },
                    principalTable: "machine_memberships",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_launch_witnesses_machine_memberships_AccountId_RequestedMachineId",
                    columns: x => new { x.AccountId, x.RequestedMachineId },
                    principalTable: "machine_memberships",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_launch_witnesses_projects_AccountId_ProjectId",
                    columns: x => new { x.AccountId, x.ProjectId },
                    principalTable: "projects",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "provider_credential_leases",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ClientPrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionEnvironmentId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProviderAccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SessionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ClientPrincipalKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false, defaultValue: "client"),
                AccountSecurityVersion = table.Column<int>(type: "INTEGER", nullable: false),
                Capability = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                ClaimedAt = table.Column<string>(type: "TEXT", nullable: true),
                ClientCredentialVersion = table.Column<int>(type: "INTEGER", nullable: false),
                ExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                IssuedAt = table.Column<string>(type: "TEXT", nullable: false),
                MachineCredentialVersion = table.Column<int>(type: "INTEGER", nullable: false),
                Model = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                NonceHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                PolicyVersion = table.Column<int>(type: "INTEGER", nullable: false),
                RevokedAt = table.Column<string>(type: "TEXT", nullable: true),
                SealedCredential = table.Column<string>(type: "TEXT", nullable: false),
                TokenHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                WriterFencingToken = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_provider_credential_leases", x => x.Id);
                table.UniqueConstraint("AK_provider_credential_leases_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_provider_credential_leases_fence", "\"WriterFencingToken\" >= 0");
                // The token hash and the nonce hash must differ within a row. The unique indexes
                // below keep each of them unique across all leases.
                table.CheckConstraint("CK_provider_credential_leases_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");
                // ClientPrincipalKind is fixed to 'client' here, and its column default is also
                // 'client', so inserts may leave it out. FK_provider_lease_client_principal then
                // ties the lease to a client principal.
                table.CheckConstraint("CK_provider_credential_leases_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND \"ClientPrincipalKind\" = 'client' AND length(\"ProviderAccountId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");
                // A lease can only be claimed inside its window: ClaimedAt falls between IssuedAt
                // and ExpiresAt inclusive.
                table.CheckConstraint("CK_provider_credential_leases_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"ClaimedAt\" IS NULL OR \"ClaimedAt\" BETWEEN \"IssuedAt\" AND \"ExpiresAt\") AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\")");
                table.CheckConstraint("CK_provider_credential_leases_sealed", "length(\"SealedCredential\") > 0");
                table.CheckConstraint("CK_provider_credential_leases_target", "length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
                table.CheckConstraint("CK_provider_credential_leases_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"ClientCredentialVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                table.ForeignKey(
                    name: "FK_provider_credential_leases_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_provider_lease_client_principal",
                    columns: x => new { x.AccountId, x.ClientPrincipalId, x.ClientPrincipalKind },
                    principalTable: "auth_principals",
                    principalColumns: new[] { "AccountId", "Id", "Kind" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_provider_lease_execution_environment",
                    columns: x => new { x.AccountId, x.ExecutionEnvironmentId },
                    principalTable: "execution_environments",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // Deleting an integration account deletes the credential leases issued from it.
                table.ForeignKey(
                    name: "FK_provider_lease_provider_account",
                    columns: x => new { x.AccountId, x.ProviderAccountId },
                    principalTable: "integration_accounts",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_provider_lease_session",
                    columns: x => new { x.AccountId, x.SessionId },
                    principalTable: "sessions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "session_messages",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SessionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ContentCiphertext = table.Column<string>(type: "TEXT", nullable: false),
                ContentType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                LocalId = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                Seq = table.Column<int>(type: "INTEGER", nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_session_messages", x => x.Id);
                table.CheckConstraint("CK_session_messages_content_type", "length(\"ContentType\") BETWEEN 1 AND 100");
                table.CheckConstraint("CK_session_messages_identity", "length(\"Id\") BETWEEN 1 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200");
                table.CheckConstraint("CK_session_messages_seq", "\"Seq\" >= 0");
                table.CheckConstraint("CK_session_messages_timestamps", "\"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                table.ForeignKey(
                    name: "FK_session_message_session",
                    columns: x => new { x.AccountId, x.SessionId },
                    principalTable: "sessions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        // The three account indexes match the column lists of the composite default keys added at
        // the end of Up.
        migrationBuilder.CreateIndex(
            name: "IX_accounts_Id_DefaultProjectId",
            table: "accounts",
            columns: new[] { "Id", "DefaultProjectId" });

        migrationBuilder.CreateIndex(
            name: "IX_accounts_Id_DefaultSessionId",
            table: "accounts",
            columns: new[] { "Id", "DefaultSessionId" });

        migrationBuilder.CreateIndex(
            name: "IX_accounts_Id_DefaultWorkspaceId_DefaultProjectId",
            table: "accounts",
            columns: new[] { "Id", "DefaultWorkspaceId", "DefaultProjectId" });

        migrationBuilder.CreateIndex(
            name: "IX_auth_principals_AccountId_Kind_RevokedAt",
            table: "auth_principals",
            columns: new[] { "AccountId", "Kind", "RevokedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_auth_principals_AccountId_LastSeenAt",
            table: "auth_principals",
            columns: new[] { "AccountId", "LastSeenAt" });

        // Key exchange keys are unique across all principals, not just within an account.
        migrationBuilder.CreateIndex(
            name: "IX_auth_principals_KeyExchangePublicKey",
            table: "auth_principals",
            column: "KeyExchangePublicKey",
            unique: true);

        // Signing keys are unique across all principals, not just within an account.
        migrationBuilder.CreateIndex(
            name: "IX_auth_principals_SigningPublicKey",
            table: "auth_principals",
            column: "SigningPublicKey",
            unique: true);

        // Indexes ExpiresAt alone, so nonces can be found by expiry time across the whole table.
        migrationBuilder.CreateIndex(
            name: "IX_auth_signature_nonces_ExpiresAt",
            table: "auth_signature_nonces",
            column: "ExpiresAt");

        migrationBuilder.CreateIndex(
            name: "IX_background_tasks_AccountId_ExecutionEnvironmentId_UpdatedAt",
            table: "background_tasks",
            columns: new[] { "AccountId", "ExecutionEnvironmentId", "UpdatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_background_tasks_AccountId_Kind_SourceId",
            table: "background_tasks",
            columns: new[] { "AccountId", "Kind", "SourceId" });

        migrationBuilder.CreateIndex(
            name: "IX_background_tasks_AccountId_MachineId_UpdatedAt",
            table: "background_tasks",
            columns: new[] { "AccountId", "MachineId", "UpdatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_background_tasks_AccountId_SessionId_UpdatedAt",
            table: "background_tasks",
            columns: new[] { "AccountId", "SessionId", "UpdatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_background_tasks_AccountId_State_UpdatedAt",
            table: "background_tasks",
            columns: new[] { "AccountId", "State", "UpdatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_background_tasks_AccountId_UpdatedAt",
            table: "background_tasks",
            columns: new[] { "AccountId", "UpdatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_background_tasks_AccountId_WorkspaceId_UpdatedAt",
            table: "background_tasks",
            columns: new[] { "AccountId", "WorkspaceId", "UpdatedAt" });

        // Not prefixed by AccountId, so a scan by expiry time covers every account. The
        // IdleExpiresAt index below works the same way.
        migrationBuilder.CreateIndex(
            name: "IX_browser_sessions_AbsoluteExpiresAt",
            table: "browser_sessions",
            column: "AbsoluteExpiresAt");

        migrationBuilder.CreateIndex(
            name: "IX_browser_sessions_AccountId_ClientDeviceId_RevokedAt",
            table: "browser_sessions",
            columns: new[] { "AccountId", "ClientDeviceId", "RevokedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_browser_sessions_AccountId_PrincipalId_RevokedAt",
            table: "browser_sessions",
            columns: new[] { "AccountId", "PrincipalId", "RevokedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_browser_sessions_IdleExpiresAt",
            table: "browser_sessions",
            column: "IdleExpiresAt");

        // One device per principal within an account.
        migrationBuilder.CreateIndex(
            name: "IX_client_devices_AccountId_PrincipalId_PrincipalKind",
            table: "client_devices",
            columns: new[] { "AccountId", "PrincipalId", "PrincipalKind" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_client_devices_AccountId_Product",
            table: "client_devices",
            columns: new[] { "AccountId", "Product" });

        migrationBuilder.CreateIndex(
            name: "IX_client_devices_AccountId_PushProvider",
            table: "client_devices",
            columns: new[] { "AccountId", "PushProvider" });

        // Push tokens are unique per account and provider. Rows without a token are left out by
        // the filter, so any number of devices can have none.
        migrationBuilder.CreateIndex(
            name: "IX_client_devices_AccountId_PushProvider_PushToken",
            table: "client_devices",
            columns: new[] { "AccountId", "PushProvider", "PushToken" },
            unique: true,
            filter: "\"PushToken\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_device_pairings_AccountId_ApprovingDeviceId",
            table: "device_pairings",
            columns: new[] { "AccountId", "ApprovingDeviceId" });

        migrationBuilder.CreateIndex(
            name: "IX_device_pairings_AccountId_EnrolledDeviceId",
            table: "device_pairings",
            columns: new[] { "AccountId", "EnrolledDeviceId" },
            unique: true,
            filter: "\"EnrolledDeviceId\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_device_pairings_AccountId_State_ExpiresAt",
            table: "device_pairings",
            columns: new[] { "AccountId", "State", "ExpiresAt" });

        // Claim secret hashes are unique across all device pairings.
        migrationBuilder.CreateIndex(
            name: "IX_device_pairings_ClaimSecretHash",
            table: "device_pairings",
            column: "ClaimSecretHash",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_device_pairings_KeyExchangePublicKey",
            table: "device_pairings",
            column: "KeyExchangePublicKey",
            unique: true,
            filter: "\"KeyExchangePublicKey\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_device_pairings_SigningPublicKey",
            table: "device_pairings",
            column: "SigningPublicKey",
            unique: true,
            filter: "\"SigningPublicKey\" IS NOT NULL");

        // Leads with State and has no AccountId, so it serves lookups by state and expiry across
        // all accounts; the machine pairing index below works the same way.
        migrationBuilder.CreateIndex(
            name: "IX_device_pairings_State_ExpiresAt",
            table: "device_pairings",
            columns: new[] { "State", "ExpiresAt" });

        migrationBuilder.CreateIndex(
            name: "IX_execution_environments_AccountId_LifecycleState_UpdatedAt",
            table: "execution_environments",
            columns: new[] { "AccountId", "LifecycleState", "UpdatedAt" });

        // Filtered on IsDefault = 1, so each machine of an account has at most one default
        // environment, while any number of rows can hold 0. The filter compares with the integer
        // 1, and CK_execution_environments_default limits the column to 0 and 1. Switching the
        // default means clearing the old row before setting the new one.
        migrationBuilder.CreateIndex(
            name: "IX_execution_environments_AccountId_MachineId_IsDefault",
            table: "execution_environments",
            columns: new[] { "AccountId", "MachineId", "IsDefault" },
            unique: true,
            filter: "\"IsDefault\" = 1");

        // Names are unique per account, machine and kind. Browser rows hold a NULL MachineId, and
        // NULLs compare distinct in a unique index, so this index does not compare the names of
        // two browser environments.
        migrationBuilder.CreateIndex(
            name: "IX_execution_environments_AccountId_MachineId_Kind_Name",
            table: "execution_environments",
            columns: new[] { "AccountId", "MachineId", "Kind", "Name" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_execution_grants_AccountId_ClientPrincipalId_ClientPrincipalKind",
            table: "execution_grants",
            columns: new[] { "AccountId", "ClientPrincipalId", "ClientPrincipalKind" });

        migrationBuilder.CreateIndex(
            name: "IX_execution_grants_AccountId_ClientPrincipalId_ExpiresAt",
            table: "execution_grants",
            columns: new[] { "AccountId", "ClientPrincipalId", "ExpiresAt" });

        migrationBuilder.CreateIndex(
            name: "IX_execution_grants_AccountId_ExecutionEnvironmentId_ExpiresAt",
            table: "execution_grants",
            columns: new[] { "AccountId", "ExecutionEnvironmentId", "ExpiresAt" });

        migrationBuilder.CreateIndex(
            name: "IX_execution_grants_AccountId_ProjectId",
            table: "execution_grants",
            columns: new[] { "AccountId", "ProjectId" });

        migrationBuilder.CreateIndex(
            name: "IX_execution_grants_AccountId_SessionId_ExpiresAt",
            table: "execution_grants",
            columns: new[] { "AccountId", "SessionId", "ExpiresAt" });

        migrationBuilder.CreateIndex(
            name: "IX_execution_grants_AccountId_WorkspaceId_ProjectId",
            table: "execution_grants",
            columns: new[] { "AccountId", "WorkspaceId", "ProjectId" });

        // Each nonce hash is unique across all grants.
        migrationBuilder.CreateIndex(
            name: "IX_execution_grants_NonceHash",
            table: "execution_grants",
            column: "NonceHash",
            unique: true);

        // Each token hash is unique across all grants.
        migrationBuilder.CreateIndex(
            name: "IX_execution_grants_TokenHash",
            table: "execution_grants",
            column: "TokenHash",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_integration_accounts_AccountId_HealthStatus_UpdatedAt",
            table: "integration_accounts",
            columns: new[] { "AccountId", "HealthStatus", "UpdatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_integration_accounts_AccountId_MachineId",
            table: "integration_accounts",
            columns: new[] { "AccountId", "MachineId" });

        migrationBuilder.CreateIndex(
            name: "IX_integration_accounts_AccountId_Provider_UpdatedAt",
            table: "integration_accounts",
            columns: new[] { "AccountId", "Provider", "UpdatedAt" });

        // Positions are unique per account. Unique checks apply row by row, so an update that
        // moves a row onto a position another row still holds fails. Reordering needs a free slot
        // or a delete and re-insert.
        migrationBuilder.CreateIndex(
            name: "IX_integration_preferences_AccountId_Position",
            table: "integration_preferences",
            columns: new[] { "AccountId", "Position" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_launch_witnesses_AccountId_CreatedAt",
            table: "launch_witnesses",
            columns: new[] { "AccountId", "CreatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_launch_witnesses_AccountId_MachineId_CreatedAt",
            table: "launch_witnesses",
            columns: new[] { "AccountId", "MachineId", "CreatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_launch_witnesses_AccountId_ProjectId",
            table: "launch_witnesses",
            columns: new[] { "AccountId", "ProjectId" });

        migrationBuilder.CreateIndex(
            name: "IX_launch_witnesses_AccountId_RequestedMachineId_CreatedAt",
            table: "launch_witnesses",
            columns: new[] { "AccountId", "RequestedMachineId", "CreatedAt" });

        // At most one launch witness per session.
        migrationBuilder.CreateIndex(
            name: "IX_launch_witnesses_AccountId_SessionId",
            table: "launch_witnesses",
            columns: new[] { "AccountId", "SessionId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_launch_witnesses_AccountId_WorkspaceId_ProjectId",
            table: "launch_witnesses",
            columns: new[] { "AccountId", "WorkspaceId", "ProjectId" });

        migrationBuilder.CreateIndex(
            name: "IX_machine_memberships_AccountId_Platform",
            table: "machine_memberships",
            columns: new[] { "AccountId", "Platform" });

        // One machine membership per principal within an account.
        migrationBuilder.CreateIndex(
            name: "IX_machine_memberships_AccountId_PrincipalId_PrincipalKind",
            table: "machine_memberships",
            columns: new[] { "AccountId", "PrincipalId", "PrincipalKind" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_machine_memberships_AccountId_Priority",
            table: "machine_memberships",
            columns: new[] { "AccountId", "Priority" });

        migrationBuilder.CreateIndex(
            name: "IX_machine_pairings_AccountId_ApprovingDeviceId",
            table: "machine_pairings",
            columns: new[] { "AccountId", "ApprovingDeviceId" });

        migrationBuilder.CreateIndex(
            name: "IX_machine_pairings_AccountId_EnrolledMachineId",
            table: "machine_pairings",
            columns: new[] { "AccountId", "EnrolledMachineId" },
            unique: true,
            filter: "\"EnrolledMachineId\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_machine_pairings_AccountId_State_ExpiresAt",
            table: "machine_pairings",
            columns: new[] { "AccountId", "State", "ExpiresAt" });

        // Claim secret hashes are unique across all machine pairings.
        migrationBuilder.CreateIndex(
            name: "IX_machine_pairings_ClaimSecretHash",
            table: "machine_pairings",
            column: "ClaimSecretHash",
            unique: true);

        // Machine pairing keys are always set and unique across all machine pairings. The device
        // pairing key indexes above skip rows where the key is NULL.
        migrationBuilder.CreateIndex(
            name: "IX_machine_pairings_KeyExchangePublicKey",
            table: "machine_pairings",
            column: "KeyExchangePublicKey",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_machine_pairings_SigningPublicKey",
            table: "machine_pairings",
            column: "SigningPublicKey",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_machine_pairings_State_ExpiresAt",
            table: "machine_pairings",
            columns: new[] { "State", "ExpiresAt" });

        migrationBuilder.CreateIndex(
            name: "IX_project_writer_leases_AccountId_ExecutionEnvironmentId_ExpiresAt",
            table: "project_writer_leases",
            columns: new[] { "AccountId", "ExecutionEnvironmentId", "ExpiresAt" });

        // Fencing tokens are unique across all projects of an account, not just within one
        // project. Handing out a token that another lease row of the account already holds fails.
        // Only existing rows count, so deleting a lease frees its token for this index.
        migrationBuilder.CreateIndex(
            name: "IX_project_writer_leases_AccountId_FencingToken",
            table: "project_writer_leases",
            columns: new[] { "AccountId", "FencingToken" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_project_writer_leases_ExpiresAt",
            table: "project_writer_leases",
            column: "ExpiresAt");

        // Import source keys are unique per account. The filter repeats the origin condition, so
        // non-imported projects never enter the index.
        migrationBuilder.CreateIndex(
            name: "IX_projects_AccountId_ImportSourceKey",
            table: "projects",
            columns: new[] { "AccountId", "ImportSourceKey" },
            unique: true,
            filter: "\"Origin\" = 'import' AND \"ImportSourceKey\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_projects_AccountId_UpdatedAt",
            table: "projects",
            columns: new[] { "AccountId", "UpdatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_provider_credential_leases_AccountId_ClientPrincipalId_ClientPrincipalKind",
            table: "provider_credential_leases",
            columns: new[] { "AccountId", "ClientPrincipalId", "ClientPrincipalKind" });

        migrationBuilder.CreateIndex(
            name: "IX_provider_credential_leases_AccountId_ClientPrincipalId_ExpiresAt",
            table: "provider_credential_leases",
            columns: new[] { "AccountId", "ClientPrincipalId", "ExpiresAt" });

        migrationBuilder.CreateIndex(
            name: "IX_provider_credential_leases_AccountId_ExecutionEnvironmentId_ExpiresAt",
            table: "provider_credential_leases",
            columns: new[] { "AccountId", "ExecutionEnvironmentId", "ExpiresAt" });

        migrationBuilder.CreateIndex(
            name: "IX_provider_credential_leases_AccountId_ProviderAccountId_ExpiresAt",
            table: "provider_credential_leases",
            columns: new[] { "AccountId", "ProviderAccountId", "ExpiresAt" });

        migrationBuilder.CreateIndex(
            name: "IX_provider_credential_leases_AccountId_SessionId_ExpiresAt",
            table: "provider_credential_leases",
            columns: new[] { "AccountId", "SessionId", "ExpiresAt" });

        // Each nonce hash is unique across all credential leases.
        migrationBuilder.CreateIndex(
            name: "IX_provider_credential_leases_NonceHash",
            table: "provider_credential_leases",
            column: "NonceHash",
            unique: true);

        // Each token hash is unique across all credential leases.
        migrationBuilder.CreateIndex(
            name: "IX_provider_credential_leases_TokenHash",
            table: "provider_credential_leases",
            column: "TokenHash",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_recovery_challenges_AccountId_ExpiresAt_ConsumedAt",
            table: "recovery_challenges",
            columns: new[] { "AccountId", "ExpiresAt", "ConsumedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_recovery_challenges_AccountId_RecoveryCredentialId",
            table: "recovery_challenges",
            columns: new[] { "AccountId", "RecoveryCredentialId" });

        // Challenge values are unique across all accounts.
        migrationBuilder.CreateIndex(
            name: "IX_recovery_challenges_Value",
            table: "recovery_challenges",
            column: "Value",
            unique: true);

        // Only rows with RevokedAt NULL enter this index, so an account has at most one unrevoked
        // recovery credential while revoked ones can accumulate. Unique checks apply row by row,
        // so the current credential has to be revoked before its successor is inserted.
        migrationBuilder.CreateIndex(
            name: "IX_recovery_credentials_AccountId",
            table: "recovery_credentials",
            column: "AccountId",
            unique: true,
            filter: "\"RevokedAt\" IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_recovery_credentials_AccountId_RevokedAt",
            table: "recovery_credentials",
            columns: new[] { "AccountId", "RevokedAt" });

        // Versions are unique per account, so a successor credential needs a new version number.
        migrationBuilder.CreateIndex(
            name: "IX_recovery_credentials_AccountId_Version",
            table: "recovery_credentials",
            columns: new[] { "AccountId", "Version" },
            unique: true);

        // Encryption keys are unique across all credentials. Rows without one are left out by the
        // filter.
        migrationBuilder.CreateIndex(
            name: "IX_recovery_credentials_EncryptionPublicKey",
            table: "recovery_credentials",
            column: "EncryptionPublicKey",
            unique: true,
            filter: "\"EncryptionPublicKey\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_recovery_credentials_SigningPublicKey",
            table: "recovery_credentials",
            column: "SigningPublicKey",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_refresh_sessions_AccountId_FamilyId",
            table: "refresh_sessions",
            columns: new[] { "AccountId", "FamilyId" });

        migrationBuilder.CreateIndex(
            name: "IX_refresh_sessions_AccountId_PrincipalId_FamilyId_ReplacedByTokenHash",
            table: "refresh_sessions",
            columns: new[] { "AccountId", "PrincipalId", "FamilyId", "ReplacedByTokenHash" });

        migrationBuilder.CreateIndex(
            name: "IX_refresh_sessions_AccountId_PrincipalId_RevokedAt",
            table: "refresh_sessions",
            columns: new[] { "AccountId", "PrincipalId", "RevokedAt" });

        // No two tokens of an account can name the same replacement. The index is not filtered,
        // but NULLs compare distinct in a unique index, so any number of unconsumed tokens can
        // hold NULL here.
        migrationBuilder.CreateIndex(
            name: "IX_refresh_sessions_AccountId_ReplacedByTokenHash",
            table: "refresh_sessions",
            columns: new[] { "AccountId", "ReplacedByTokenHash" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_refresh_sessions_ExpiresAt",
            table: "refresh_sessions",
            column: "ExpiresAt");

        migrationBuilder.CreateIndex(
            name: "IX_security_audit_events_AccountId_ActorPrincipalId_CreatedAt",
            table: "security_audit_events",
            columns: new[] { "AccountId", "ActorPrincipalId", "CreatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_security_audit_events_AccountId_CreatedAt",
            table: "security_audit_events",
            columns: new[] { "AccountId", "CreatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_security_audit_events_AccountId_EventType_CreatedAt",
            table: "security_audit_events",
            columns: new[] { "AccountId", "EventType", "CreatedAt" });

        // LocalId is unique per session. NULL LocalIds compare distinct, so any number of messages
        // may have none.
        migrationBuilder.CreateIndex(
            name: "IX_session_messages_AccountId_SessionId_LocalId",
            table: "session_messages",
            columns: new[] { "AccountId", "SessionId", "LocalId" },
            unique: true);

        // Seq is unique per session. If two writers pick the same next Seq, the second insert
        // fails instead of creating a duplicate.
        migrationBuilder.CreateIndex(
            name: "IX_session_messages_AccountId_SessionId_Seq",
            table: "session_messages",
            columns: new[] { "AccountId", "SessionId", "Seq" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_sessions_AccountId_Active_LastActiveAt",
            table: "sessions",
            columns: new[] { "AccountId", "Active", "LastActiveAt" });

        migrationBuilder.CreateIndex(
            name: "IX_sessions_AccountId_Archived_LastActiveAt",
            table: "sessions",
            columns: new[] { "AccountId", "Archived", "LastActiveAt" });

        migrationBuilder.CreateIndex(
            name: "IX_sessions_AccountId_ExecutionEnvironmentId_LastActiveAt",
            table: "sessions",
            columns: new[] { "AccountId", "ExecutionEnvironmentId", "LastActiveAt" });

        migrationBuilder.CreateIndex(
            name: "IX_sessions_AccountId_ParentSessionId_CreatedAt",
            table: "sessions",
            columns: new[] { "AccountId", "ParentSessionId", "CreatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_sessions_AccountId_ProjectId_LastActiveAt",
            table: "sessions",
            columns: new[] { "AccountId", "ProjectId", "LastActiveAt" });

        migrationBuilder.CreateIndex(
            name: "IX_sessions_AccountId_UpdatedAt",
            table: "sessions",
            columns: new[] { "AccountId", "UpdatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_sessions_AccountId_WorkspaceId_LastActiveAt",
            table: "sessions",
            columns: new[] { "AccountId", "WorkspaceId", "LastActiveAt" });

        // Matches the column list of FK_session_workspace_project.
        migrationBuilder.CreateIndex(
            name: "IX_sessions_AccountId_WorkspaceId_ProjectId_ExecutionEnvironmentId",
            table: "sessions",
            columns: new[] { "AccountId", "WorkspaceId", "ProjectId", "ExecutionEnvironmentId" });

        migrationBuilder.CreateIndex(
            name: "IX_signing_keys_RetireAt",
            table: "signing_keys",
            column: "RetireAt");

        // Only rows in state 'active' enter this index, so each server identity has at most one
        // active key, and any number of retiring or verification-only keys. Promoting a new key
        // means moving the current one out of 'active' first.
        migrationBuilder.CreateIndex(
            name: "IX_signing_keys_ServerIdentity_State",
            table: "signing_keys",
            columns: new[] { "ServerIdentity", "State" },
            unique: true,
            filter: "\"State\" = 'active'");

        migrationBuilder.CreateIndex(
            name: "IX_workspaces_AccountId_ExecutionEnvironmentId_UpdatedAt",
            table: "workspaces",
            columns: new[] { "AccountId", "ExecutionEnvironmentId", "UpdatedAt" });

        // At most one workspace per project and execution environment within an account.
        migrationBuilder.CreateIndex(
            name: "IX_workspaces_AccountId_ProjectId_ExecutionEnvironmentId",
            table: "workspaces",
            columns: new[] { "AccountId", "ProjectId", "ExecutionEnvironmentId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_workspaces_AccountId_ProjectId_State_UpdatedAt",
            table: "workspaces",
            columns: new[] { "AccountId", "ProjectId", "State", "UpdatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_workspaces_AccountId_ProjectId_UpdatedAt",
            table: "workspaces",
            columns: new[] { "AccountId", "ProjectId", "UpdatedAt" });

        // These three keys close a cycle. Projects, sessions and workspaces all reference
        // accounts, so accounts cannot reference them when it is created. The keys are added after
        // every table exists. Each one starts with the account Id, so a default can only name a
        // row of the same account.
        migrationBuilder.AddForeignKey(
            name: "FK_account_default_project",
            table: "accounts",
            columns: new[] { "Id", "DefaultProjectId" },
            principalTable: "projects",
            principalColumns: new[] { "AccountId", "Id" },
            onDelete: ReferentialAction.Restrict);

        migrationBuilder.AddForeignKey(
            name: "FK_account_default_session",
            table: "accounts",
            columns: new[] { "Id", "DefaultSessionId" },
            principalTable: "sessions",
            principalColumns: new[] { "AccountId", "Id" },
            onDelete: ReferentialAction.Restrict);

        // Matches workspace and project together, so the default workspace has to belong to the
        // default project. CK_accounts_default_workspace_project requires DefaultProjectId
        // whenever DefaultWorkspaceId is set. That way this key never sees a NULL project next to
        // a set workspace, a case it would skip.
        migrationBuilder.AddForeignKey(
            name: "FK_account_default_workspace",
            table: "accounts",
            columns: new[] { "Id", "DefaultWorkspaceId", "DefaultProjectId" },
            principalTable: "workspaces",
            principalColumns: new[] { "AccountId", "Id", "ProjectId" },
            onDelete: ReferentialAction.Restrict);
    }
}
