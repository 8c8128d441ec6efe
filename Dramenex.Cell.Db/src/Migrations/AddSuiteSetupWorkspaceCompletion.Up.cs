using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The suite tables no checked-in migration creates and the next ones alter (setup steps, slots, launch tickets, contribution configurations and their revisions), as the model holds them less what later migrations add.
/// </summary>
public partial class AddSuiteSetupWorkspaceCompletion
{
    /// <summary>
    /// Creates the five suite tables, then all of their indexes. contribution_configurations is
    /// created before contribution_configuration_revisions so the table that the revisions'
    /// composite foreign key names already exists.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "suite_launch_tickets",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Action = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                CallerApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                ExpiresAt = table.Column<long>(type: "INTEGER", nullable: false),
                HostInstanceId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                LifecycleGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                Nonce = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                PrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RedeemedAt = table.Column<long>(type: "INTEGER", nullable: true),
                ResourcesJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                Route = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                TargetApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_suite_launch_tickets", x => x.Id);
                // The 'stk_' prefix is four characters, so the minimum Id length of 5 leaves at
                // least one character after it. Nonce must be 8 to 80 characters.
                table.CheckConstraint("CK_suite_launch_tickets_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'stk_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"Nonce\") BETWEEN 8 AND 80");
            });

        migrationBuilder.CreateTable(
            name: "suite_setup_steps",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CompletionGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                CompletionWorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                DependenciesJson = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                Required = table.Column<int>(type: "INTEGER", nullable: false),
                Retryable = table.Column<int>(type: "INTEGER", nullable: false),
                Scope = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                State = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                StepId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                UpdatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                Version = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_suite_setup_steps", x => x.Id);
                // 'sst_' plus at least one character, as in the other tables. StepId and Scope may
                // not be empty.
                table.CheckConstraint("CK_suite_setup_steps_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'sst_' AND length(\"StepId\") BETWEEN 1 AND 200 AND length(\"Scope\") BETWEEN 1 AND 40");
                // State must be one of these four values, so a state added in code must also be
                // added here. Version starts at 1. UpdatedAt may never precede CreatedAt:
                // CreatedAt 100 with UpdatedAt 99 is rejected.
                table.CheckConstraint("CK_suite_setup_steps_state", "\"State\" IN ('pending', 'completed', 'skipped', 'failed') AND \"Version\" >= 1 AND \"CompletionGeneration\" >= 0 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
            });

        migrationBuilder.CreateTable(
            name: "suite_slots",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                HostInstanceId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                Owner = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                SlotId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                UpdatedAt = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_suite_slots", x => x.Id);
                // HostInstanceId must start with 'hst_' and be 20 to 80 characters long, which
                // leaves 16 to 76 characters after the prefix.
                table.CheckConstraint("CK_suite_slots_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'slt_' AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"SlotId\") BETWEEN 1 AND 200");
            });

        migrationBuilder.CreateTable(
            name: "contribution_configurations",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ConfigurationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ContributionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                ETag = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                NormalizedJson = table.Column<string>(type: "TEXT", nullable: false),
                Origin = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                PackageDigest = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ResourceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Revision = table.Column<long>(type: "INTEGER", nullable: false),
                SchemaJson = table.Column<string>(type: "TEXT", nullable: false),
                SchemaVersion = table.Column<int>(type: "INTEGER", nullable: false),
                Scope = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                SecretSlotsJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                SessionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                ValidationState = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_contribution_configurations", x => x.Id);
                // This alternate key is the target of the revisions' composite foreign key. That
                // foreign key therefore also requires a revision's account to match its
                // configuration's account.
                table.UniqueConstraint("AK_contribution_configurations_AccountId_Id", x => new { x.AccountId, x.Id });
                // PackageDigest is exactly 71 characters: 'sha256:' (7) plus 64, the length of a
                // SHA-256 hex digest. ResourceId may be empty (length 0) but may not be null.
                table.CheckConstraint("CK_contribution_configurations_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'ccf_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"PackageDigest\") = 71 AND substr(\"PackageDigest\", 1, 7) = 'sha256:' AND length(\"ContributionId\") BETWEEN 1 AND 200 AND length(\"ConfigurationId\") BETWEEN 1 AND 200 AND length(\"ResourceId\") BETWEEN 0 AND 200");
                // The same Origin values are repeated in the revisions' state check, so the two
                // lists must be changed together.
                table.CheckConstraint("CK_contribution_configurations_origin", "\"Origin\" IN ('user', 'builtin', 'system', 'migration', 'reset')");
                table.CheckConstraint("CK_contribution_configurations_scope", "\"Scope\" IN ('installation', 'account', 'user', 'workspace', 'project', 'session')");
                // Revision and SchemaVersion start at 1, and UpdatedAt may not precede CreatedAt.
                table.CheckConstraint("CK_contribution_configurations_state", "\"ValidationState\" IN ('valid', 'invalid', 'pending-migration', 'incompatible', 'rolled-back') AND \"SchemaVersion\" >= 1 AND \"Revision\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                table.ForeignKey(
                    name: "FK_contribution_configurations_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "contribution_configuration_revisions",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ConfigurationRowId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ActorPrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                NormalizedJson = table.Column<string>(type: "TEXT", nullable: false),
                Origin = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                Revision = table.Column<long>(type: "INTEGER", nullable: false),
                SchemaJson = table.Column<string>(type: "TEXT", nullable: false),
                SchemaVersion = table.Column<int>(type: "INTEGER", nullable: false),
                SecretSlotsJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                ValidationState = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_contribution_configuration_revisions", x => x.Id);
                table.CheckConstraint("CK_contribution_configuration_revisions_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'ccr_' AND length(\"ConfigurationRowId\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200");
                // This repeats the Origin and ValidationState lists of
                // contribution_configurations. A value added there but not here makes the matching
                // revision rows fail to insert.
                table.CheckConstraint("CK_contribution_configuration_revisions_state", "\"Revision\" >= 1 AND \"SchemaVersion\" >= 1 AND \"CreatedAt\" >= 0 AND \"Origin\" IN ('user', 'builtin', 'system', 'migration', 'reset') AND \"ValidationState\" IN ('valid', 'invalid', 'pending-migration', 'incompatible', 'rolled-back')");
                table.ForeignKey(
                    name: "FK_contribution_configuration_revisions_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Keyed on (AccountId, ConfigurationRowId), so a revision can only point at a
                // configuration in its own account. Deleting the configuration deletes its
                // revisions, and so does deleting the account through either foreign key.
                table.ForeignKey(
                    name: "FK_contribution_configuration_revisions_configuration",
                    columns: x => new { x.AccountId, x.ConfigurationRowId },
                    principalTable: "contribution_configurations",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateIndex(
            name: "IX_contribution_configuration_revisions_AccountId",
            table: "contribution_configuration_revisions",
            column: "AccountId");

        // Revision numbers are unique per configuration row within an account, so two writers
        // recording the same next revision cannot both succeed.
        migrationBuilder.CreateIndex(
            name: "IX_contribution_configuration_revisions_Row_Revision",
            table: "contribution_configuration_revisions",
            columns: new[] { "AccountId", "ConfigurationRowId", "Revision" },
            unique: true);

        // Allows one row per binding. ResourceId is not nullable, so rows without a resource still
        // take part in this uniqueness. The nullable WorkspaceId, ProjectId, SessionId and
        // PrincipalId are not part of the binding.
        migrationBuilder.CreateIndex(
            name: "IX_contribution_configurations_Account_Scope_Binding",
            table: "contribution_configurations",
            columns: new[] { "AccountId", "Scope", "ResourceId", "PackageId", "PackageDigest", "ContributionId", "ConfigurationId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_contribution_configurations_Account_UpdatedAt",
            table: "contribution_configurations",
            columns: new[] { "AccountId", "UpdatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_suite_launch_tickets_Account_CreatedAt",
            table: "suite_launch_tickets",
            columns: new[] { "AccountId", "CreatedAt" });

        // Because Nonce is unique, inserting a second ticket with an existing nonce fails instead
        // of storing a duplicate.
        migrationBuilder.CreateIndex(
            name: "IX_suite_launch_tickets_Nonce",
            table: "suite_launch_tickets",
            column: "Nonce",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_suite_setup_steps_Account_Scope_Step",
            table: "suite_setup_steps",
            columns: new[] { "AccountId", "Scope", "StepId" });

        // Unique per scope, account, application and step. It leads with Scope, so the separate
        // non-unique index is the one that leads with AccountId.
        migrationBuilder.CreateIndex(
            name: "IX_suite_setup_steps_Scope_Account_App_Step",
            table: "suite_setup_steps",
            columns: new[] { "Scope", "AccountId", "ApplicationId", "StepId" },
            unique: true);

        // A host instance holds each SlotId at most once.
        migrationBuilder.CreateIndex(
            name: "IX_suite_slots_Host_Slot",
            table: "suite_slots",
            columns: new[] { "HostInstanceId", "SlotId" },
            unique: true);
    }
}
