using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Adds the command_executions columns the model holds and the built AddCommandExecutions piece
/// lacks (its Designer holds them) and the execution resource occupancy columns the model configures, and creates the vNext schedule and event delivery tables
/// again in the shape the model holds: the built pieces created them in another version (no Id
/// key for schedules; an Id key and no DeliveryKey for deliveries); so are the project
/// intelligence read grants and the workflow package imports and exports, which their services
/// write in the model's shape, and the native dependency graph tables that
/// NativeDependencyGraphRepository writes.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261018120000_AlignModelColumns")]
public sealed class AlignModelColumns : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SQLite only adds a NOT NULL column to an existing table when it carries a non-null
        // default, so existing executions read false here and for OutputTruncated. The nullable
        // columns below stay null on existing rows.
        migrationBuilder.AddColumn<bool>(name: "CancelRequested", table: "command_executions", type: "INTEGER", nullable: false, defaultValue: false);
        migrationBuilder.AddColumn<string>(name: "ClaimId", table: "command_executions", type: "TEXT", maxLength: 200, nullable: true);
        migrationBuilder.AddColumn<long>(name: "ClaimLeaseExpiresAt", table: "command_executions", type: "BIGINT", nullable: true);
        migrationBuilder.AddColumn<string>(name: "ErrorCode", table: "command_executions", type: "TEXT", maxLength: 100, nullable: true);
        migrationBuilder.AddColumn<bool>(name: "OutputTruncated", table: "command_executions", type: "INTEGER", nullable: false, defaultValue: false);
        migrationBuilder.AddColumn<string>(name: "PrincipalId", table: "command_executions", type: "TEXT", maxLength: 200, nullable: true);
        migrationBuilder.AddColumn<string>(name: "SessionId", table: "command_executions", type: "TEXT", maxLength: 200, nullable: true);
        // The equality columns come first and the lease expiry last. A lookup that fixes account,
        // machine and state can then range over ClaimLeaseExpiresAt inside the index.
        migrationBuilder.CreateIndex(
            name: "IX_command_executions_AccountId_MachineId_State_ClaimLeaseExpiresAt",
            table: "command_executions",
            columns: new[] { "AccountId", "MachineId", "State", "ClaimLeaseExpiresAt" });

        // Both columns are nullable, so existing occupancies read null for release time and
        // identity digest.
        migrationBuilder.AddColumn<long>(name: "ReleasedAt", table: "execution_resource_occupancies", type: "BIGINT", nullable: true);
        migrationBuilder.AddColumn<string>(name: "ResourceIdentityDigest", table: "execution_resource_occupancies", type: "TEXT", maxLength: 128, nullable: true);

        // Dropping discards every row in the earlier shape, and nothing here copies rows into the
        // new table. The same holds for each table dropped and recreated below.
        migrationBuilder.DropTable(name: "workflow_vnext_schedules");
        migrationBuilder.CreateTable(
            name: "workflow_vnext_schedules",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ScheduleId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ScheduleJson = table.Column<string>(type: "TEXT", maxLength: 16000, nullable: false),
                DefinitionHash = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                FenceGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                NextFireAt = table.Column<long>(type: "BIGINT", nullable: true),
                LastFireAt = table.Column<long>(type: "BIGINT", nullable: true),
                LeaseOwner = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                LeaseExpiresAt = table.Column<long>(type: "BIGINT", nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_schedules", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_schedules_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'wsked_' is 6 characters, so the minimum of 8 leaves at least 2 after it.
                // 'wver_' is 5 characters, so the minimum of 6 leaves at least 1.
                table.CheckConstraint("CK_workflow_vnext_schedules_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wsked_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 6 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_' AND length(\"ScheduleId\") BETWEEN 1 AND 200 AND length(\"DefinitionHash\") BETWEEN 1 AND 80");
                // Timestamps and the fence counter are never negative, and UpdatedAt may not
                // precede CreatedAt. Fire times and lease expiry may be null.
                table.CheckConstraint("CK_workflow_vnext_schedules_state", "\"Status\" IN ('enabled', 'paused', 'disabled') AND \"FenceGeneration\" >= 0 AND (\"NextFireAt\" IS NULL OR \"NextFireAt\" >= 0) AND (\"LastFireAt\" IS NULL OR \"LastFireAt\" >= 0) AND (\"LeaseExpiresAt\" IS NULL OR \"LeaseExpiresAt\" >= 0) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                table.ForeignKey(
                    name: "FK_workflow_vnext_schedules_instance",
                    columns: x => new { x.AccountId, x.InstanceId },
                    principalTable: "workflow_vnext_instances",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // Restrict means a published version cannot be deleted while a schedule names it.
                // Deleting the instance, by contrast, removes its schedules.
                table.ForeignKey(
                    name: "FK_workflow_vnext_schedules_version",
                    columns: x => new { x.AccountId, x.VersionId },
                    principalTable: "workflow_vnext_published_versions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });
        // One row per ScheduleId within an instance, so inserting the same ScheduleId again for
        // that instance fails.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_schedules_AccountId_InstanceId_ScheduleId",
            table: "workflow_vnext_schedules",
            columns: new[] { "AccountId", "InstanceId", "ScheduleId" },
            unique: true);
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_schedules_AccountId_Status_NextFireAt",
            table: "workflow_vnext_schedules",
            columns: new[] { "AccountId", "Status", "NextFireAt" });
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_schedules_AccountId_VersionId",
            table: "workflow_vnext_schedules",
            columns: new[] { "AccountId", "VersionId" });

        migrationBuilder.DropTable(name: "workflow_vnext_event_deliveries");
        migrationBuilder.CreateTable(
            name: "workflow_vnext_event_deliveries",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                DeliveryKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                TriggerId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                EventId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                // The key is (AccountId, DeliveryKey), so recording the same delivery key twice
                // for an account fails on insert.
                table.PrimaryKey("PK_workflow_vnext_event_deliveries", x => new { x.AccountId, x.DeliveryKey });
                // DeliveryKey must be exactly 64 characters. RunId needs 'wrun_' (5 characters)
                // and, with a minimum of 6, at least one character after it. TriggerId has no
                // prefix rule, only a minimum of 8.
                table.CheckConstraint("CK_workflow_vnext_event_deliveries_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"DeliveryKey\") = 64 AND length(\"TriggerId\") BETWEEN 8 AND 200 AND length(\"EventId\") BETWEEN 1 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND \"CreatedAt\" >= 0");
                // Deleting the trigger or the run removes its delivery records.
                table.ForeignKey(
                    name: "FK_workflow_vnext_event_deliveries_workflow_vnext_instance_triggers_AccountId_TriggerId",
                    columns: x => new { x.AccountId, x.TriggerId },
                    principalTable: "workflow_vnext_instance_triggers",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_vnext_event_deliveries_workflow_vnext_runs_AccountId_RunId",
                    columns: x => new { x.AccountId, x.RunId },
                    principalTable: "workflow_vnext_runs",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_event_deliveries_AccountId_RunId",
            table: "workflow_vnext_event_deliveries",
            columns: new[] { "AccountId", "RunId" });
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_event_deliveries_AccountId_TriggerId_CreatedAt",
            table: "workflow_vnext_event_deliveries",
            columns: new[] { "AccountId", "TriggerId", "CreatedAt" });
        migrationBuilder.DropTable(name: "project_intelligence_read_grants");
        migrationBuilder.CreateTable(
            name: "project_intelligence_read_grants",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ClientPrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ClientPrincipalKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false, defaultValue: "client"),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SessionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionEnvironmentId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AllowsChildSessions = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                ParentGrantId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                TokenHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                IssuedAt = table.Column<string>(type: "TEXT", nullable: false),
                ExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                RevokedAt = table.Column<string>(type: "TEXT", nullable: true),
                RevocationReason = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_project_intelligence_read_grants", x => x.Id);
                table.UniqueConstraint("AK_project_intelligence_read_grants_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_pi_read_grants_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND \"ClientPrincipalKind\" = 'client' AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200");
                table.CheckConstraint("CK_pi_read_grants_hash", "length(\"TokenHash\") = 64");
                // IssuedAt, ExpiresAt and RevokedAt are TEXT, so SQLite compares them as text.
                // These order checks follow time order only when every writer stores one format
                // that sorts lexically. An unrevoked grant must carry no reason, and a revoked
                // grant's reason may not be the empty string.
                table.CheckConstraint("CK_pi_read_grants_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");
                // Every key on this table cascades. Deleting the account, principal, execution
                // environment, project, session or workspace removes the grants that name it.
                table.ForeignKey(
                    name: "FK_project_intelligence_read_grants_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // The key includes ClientPrincipalKind, which the identity check pins to 'client'.
                // A grant can therefore only name an auth_principals row in the same account whose
                // Kind is 'client'. The column default supplies that value when a writer leaves it
                // out.
                table.ForeignKey(
                    name: "FK_pi_read_grant_client_principal",
                    columns: x => new { x.AccountId, x.ClientPrincipalId, x.ClientPrincipalKind },
                    principalTable: "auth_principals",
                    principalColumns: new[] { "AccountId", "Id", "Kind" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_pi_read_grant_execution_environment",
                    columns: x => new { x.AccountId, x.ExecutionEnvironmentId },
                    principalTable: "execution_environments",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_pi_read_grant_project",
                    columns: x => new { x.AccountId, x.ProjectId },
                    principalTable: "projects",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_pi_read_grant_session",
                    columns: x => new { x.AccountId, x.SessionId },
                    principalTable: "sessions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // Matching (AccountId, WorkspaceId, ProjectId) against workspaces requires the
                // workspace to belong to the named project in the same account, not merely to
                // exist. Package imports and exports use the same three-column key.
                table.ForeignKey(
                    name: "FK_pi_read_grant_workspace",
                    columns: x => new { x.AccountId, x.WorkspaceId, x.ProjectId },
                    principalTable: "workspaces",
                    principalColumns: new[] { "AccountId", "Id", "ProjectId" },
                    onDelete: ReferentialAction.Cascade);
            });
        // TokenHash is unique across the whole table, not per account, so the same hash cannot be
        // stored for two grants anywhere.
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_read_grants_TokenHash",
            table: "project_intelligence_read_grants",
            columns: new[] { "TokenHash" }, unique: true);
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_read_grants_AccountId_ExecutionEnvironmentId",
            table: "project_intelligence_read_grants",
            columns: new[] { "AccountId", "ExecutionEnvironmentId" });
        // ParentGrantId has no foreign key, so this index only groups grants by parent within an
        // account.
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_read_grants_AccountId_ParentGrantId",
            table: "project_intelligence_read_grants",
            columns: new[] { "AccountId", "ParentGrantId" });
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_read_grants_AccountId_ProjectId",
            table: "project_intelligence_read_grants",
            columns: new[] { "AccountId", "ProjectId" });
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_read_grants_AccountId_ClientPrincipalId_ClientPrincipalKind",
            table: "project_intelligence_read_grants",
            columns: new[] { "AccountId", "ClientPrincipalId", "ClientPrincipalKind" });
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_read_grants_AccountId_ClientPrincipalId_ExpiresAt",
            table: "project_intelligence_read_grants",
            columns: new[] { "AccountId", "ClientPrincipalId", "ExpiresAt" });
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_read_grants_AccountId_SessionId_ExpiresAt",
            table: "project_intelligence_read_grants",
            columns: new[] { "AccountId", "SessionId", "ExpiresAt" });
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_read_grants_AccountId_WorkspaceId_ProjectId",
            table: "project_intelligence_read_grants",
            columns: new[] { "AccountId", "WorkspaceId", "ProjectId" });

        migrationBuilder.DropTable(name: "workflow_package_imports");
        migrationBuilder.CreateTable(
            name: "workflow_package_imports",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AppliedAt = table.Column<DateTime>(type: "BIGINT", nullable: true),
                AppliedDefinitionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                AppliedGraphJson = table.Column<string>(type: "TEXT", maxLength: 262144, nullable: true),
                AppliedNodeIdMapJson = table.Column<string>(type: "TEXT", maxLength: 32768, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                ETag = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ImportLog = table.Column<string>(type: "TEXT", nullable: true),
                PackageDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                PackageJson = table.Column<string>(type: "TEXT", maxLength: 262144, nullable: false),
                PackageName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PublicInputsJson = table.Column<string>(type: "TEXT", nullable: true),
                Revision = table.Column<int>(type: "INTEGER", nullable: false),
                RootDescriptorJson = table.Column<string>(type: "TEXT", maxLength: 131072, nullable: false),
                RootIdentityKey = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: false),
                StagedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_package_imports", x => x.Id);
                table.UniqueConstraint("AK_workflow_package_imports_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'wpimport_' is 9 characters, so the minimum of 10 leaves at least one after it.
                // The same arithmetic applies to 'wpexport_' on exports.
                table.CheckConstraint("CK_workflow_package_imports_identity", "length(\"Id\") BETWEEN 10 AND 200 AND substr(\"Id\", 1, 9) = 'wpimport_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 5 AND 200");
                // These bounds repeat the column maximums, and the JSON floor of 2 admits '{}' as
                // the smallest payload. PackageDigest is fixed at 71 characters, with no prefix
                // check here.
                table.CheckConstraint("CK_workflow_package_imports_payload", "length(\"PackageJson\") BETWEEN 2 AND 262144 AND length(\"RootDescriptorJson\") BETWEEN 2 AND 131072 AND length(\"PackageDigest\") = 71 AND length(\"PackageName\") BETWEEN 1 AND 256 AND length(\"RootIdentityKey\") BETWEEN 1 AND 1024");
                // 'staged' rows carry none of the four Applied columns and 'applied' rows carry
                // all four. A move to 'applied' must fill them in the same update. Revision starts
                // at 1.
                table.CheckConstraint("CK_workflow_package_imports_state", "\"Status\" IN ('staged', 'applied') AND \"Revision\" >= 1 AND ((\"Status\" = 'staged' AND \"AppliedDefinitionId\" IS NULL AND \"AppliedGraphJson\" IS NULL AND \"AppliedNodeIdMapJson\" IS NULL AND \"AppliedAt\" IS NULL) OR (\"Status\" = 'applied' AND \"AppliedDefinitionId\" IS NOT NULL AND \"AppliedGraphJson\" IS NOT NULL AND \"AppliedNodeIdMapJson\" IS NOT NULL AND \"AppliedAt\" IS NOT NULL))");
                table.ForeignKey(
                    name: "FK_workflow_package_imports_account",
                    columns: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumns: new[] { "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_package_imports_workspace",
                    columns: x => new { x.AccountId, x.WorkspaceId, x.ProjectId },
                    principalTable: "workspaces",
                    principalColumns: new[] { "AccountId", "Id", "ProjectId" },
                    onDelete: ReferentialAction.Cascade);
            });
        migrationBuilder.CreateIndex(
            name: "IX_workflow_package_imports_AccountId_WorkspaceId_CreatedAt",
            table: "workflow_package_imports",
            columns: new[] { "AccountId", "WorkspaceId", "CreatedAt" });
        migrationBuilder.CreateIndex(
            name: "IX_workflow_package_imports_AccountId_WorkspaceId_ProjectId",
            table: "workflow_package_imports",
            columns: new[] { "AccountId", "WorkspaceId", "ProjectId" });

        migrationBuilder.DropTable(name: "workflow_package_exports");
        migrationBuilder.CreateTable(
            name: "workflow_package_exports",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                DefinitionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                DescriptorJson = table.Column<string>(type: "TEXT", maxLength: 131072, nullable: false),
                ExportName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                ExportedAt = table.Column<string>(type: "TEXT", nullable: false),
                IdentityDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                InterfaceVersion = table.Column<int>(type: "INTEGER", nullable: false),
                PackageId = table.Column<string>(type: "TEXT", maxLength: 127, nullable: false),
                PackageJson = table.Column<string>(type: "TEXT", maxLength: 262144, nullable: false),
                PackageVersion = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RevokedAt = table.Column<long>(type: "BIGINT", nullable: true),
                ScopeKey = table.Column<string>(type: "TEXT", maxLength: 220, nullable: false),
                SourceImportId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                State = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Visibility = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_package_exports", x => x.Id);
                table.UniqueConstraint("AK_workflow_package_exports_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_workflow_package_exports_identity", "length(\"Id\") BETWEEN 10 AND 200 AND substr(\"Id\", 1, 9) = 'wpexport_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 5 AND 200 AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND length(\"VersionId\") BETWEEN 6 AND 200");
                table.CheckConstraint("CK_workflow_package_exports_payload", "length(\"PackageId\") BETWEEN 1 AND 127 AND length(\"PackageVersion\") BETWEEN 1 AND 64 AND length(\"ExportName\") BETWEEN 1 AND 128 AND \"InterfaceVersion\" >= 1 AND length(\"IdentityDigest\") = 71 AND length(\"ScopeKey\") BETWEEN 1 AND 220 AND length(\"DescriptorJson\") BETWEEN 2 AND 131072 AND length(\"PackageJson\") BETWEEN 2 AND 262144");
                // 'active' rows have no RevokedAt and 'revoked' rows must have one. Switching
                // State must set or clear RevokedAt in the same update.
                table.CheckConstraint("CK_workflow_package_exports_visibility", "\"Visibility\" IN ('workspace', 'account') AND \"State\" IN ('active', 'revoked') AND ((\"State\" = 'active' AND \"RevokedAt\" IS NULL) OR (\"State\" = 'revoked' AND \"RevokedAt\" IS NOT NULL))");
                table.ForeignKey(
                    name: "FK_workflow_package_exports_account",
                    columns: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumns: new[] { "Id" },
                    onDelete: ReferentialAction.Cascade);
                // Restrict: a definition or published version cannot be deleted while an export
                // names it.
                table.ForeignKey(
                    name: "FK_workflow_package_exports_definition",
                    columns: x => new { x.AccountId, x.DefinitionId },
                    principalTable: "workflow_vnext_definitions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_workflow_package_exports_version",
                    columns: x => new { x.AccountId, x.VersionId },
                    principalTable: "workflow_vnext_published_versions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_workflow_package_exports_workspace",
                    columns: x => new { x.AccountId, x.WorkspaceId, x.ProjectId },
                    principalTable: "workspaces",
                    principalColumns: new[] { "AccountId", "Id", "ProjectId" },
                    onDelete: ReferentialAction.Cascade);
            });
        migrationBuilder.CreateIndex(
            name: "IX_workflow_package_exports_AccountId_DefinitionId",
            table: "workflow_package_exports",
            columns: new[] { "AccountId", "DefinitionId" });
        migrationBuilder.CreateIndex(
            name: "IX_workflow_package_exports_AccountId_VersionId",
            table: "workflow_package_exports",
            columns: new[] { "AccountId", "VersionId" });
        migrationBuilder.CreateIndex(
            name: "IX_workflow_package_exports_AccountId_WorkspaceId_ProjectId",
            table: "workflow_package_exports",
            columns: new[] { "AccountId", "WorkspaceId", "ProjectId" });
        migrationBuilder.CreateIndex(
            name: "IX_workflow_package_exports_AccountId_WorkspaceId_State",
            table: "workflow_package_exports",
            columns: new[] { "AccountId", "WorkspaceId", "State" });
        // This unique index has no filter on State. A revoked export still holds its scope,
        // package, version, name and interface slot, so a new export with the same tuple fails.
        migrationBuilder.CreateIndex(
            name: "UX_workflow_package_exports_scope_identity",
            table: "workflow_package_exports",
            columns: new[] { "AccountId", "ScopeKey", "PackageId", "PackageVersion", "ExportName", "InterfaceVersion" },
            unique: true);

        // In the shapes created below, nodes, pointers and both binding tables reference
        // generations, and generation bindings also reference pointers. Dropping in this order
        // removes each dependent before what it references. Creating in the reverse order makes
        // every referenced table exist first.
        migrationBuilder.DropTable(name: "native_dependency_generation_bindings");
        migrationBuilder.DropTable(name: "native_dependency_service_bindings");
        migrationBuilder.DropTable(name: "native_dependency_graph_nodes");
        migrationBuilder.DropTable(name: "native_dependency_active_pointers");
        migrationBuilder.DropTable(name: "native_dependency_graph_generations");
        migrationBuilder.CreateTable(
            name: "native_dependency_graph_generations",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ConsumesImportsEvaluated = table.Column<int>(type: "INTEGER", nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                GraphDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                GraphRevision = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_native_dependency_graph_generations", x => x.Id);
                // Nodes, pointers and both binding tables point their composite foreign keys at
                // (AccountId, Id) here. A foreign key target must be a primary or unique key, so
                // this pair has to stay unique.
                table.UniqueConstraint("AK_native_dependency_graph_generations_AccountId_Id", x => new { x.AccountId, x.Id });
                // 71 is the 7-character 'sha256:' prefix plus 64 more characters. GraphRevision
                // starts at 1.
                table.CheckConstraint("CK_native_dependency_graph_generations_digest", "length(\"GraphDigest\") = 71 AND substr(\"GraphDigest\", 1, 7) = 'sha256:' AND \"GraphRevision\" >= 1 AND \"CreatedAt\" >= 0");
                table.CheckConstraint("CK_native_dependency_graph_generations_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'ndgen_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200");
                table.ForeignKey(
                    name: "FK_native_dependency_graph_generations_account",
                    columns: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumns: new[] { "Id" },
                    onDelete: ReferentialAction.Cascade);
            });
        migrationBuilder.CreateIndex(
            name: "IX_native_dependency_graph_generations_Account_App_CreatedAt",
            table: "native_dependency_graph_generations",
            columns: new[] { "AccountId", "ApplicationId", "CreatedAt" });
        // Storing the same graph digest twice for one application fails on insert.
        migrationBuilder.CreateIndex(
            name: "UX_native_dependency_graph_generations_Account_App_Digest",
            table: "native_dependency_graph_generations",
            columns: new[] { "AccountId", "ApplicationId", "GraphDigest" },
            unique: true);

        migrationBuilder.CreateTable(
            name: "native_dependency_graph_nodes",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ArtifactDigest = table.Column<string>(type: "TEXT", maxLength: 71, nullable: false),
                CapabilitiesJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                GenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Required = table.Column<int>(type: "INTEGER", nullable: false),
                Rid = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                ServiceAbi = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Version = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_native_dependency_graph_nodes", x => x.Id);
                table.UniqueConstraint("AK_native_dependency_graph_nodes_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_native_dependency_graph_nodes_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'ndnode_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"GenerationId\") BETWEEN 7 AND 200 AND substr(\"GenerationId\", 1, 6) = 'ndgen_' AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"Rid\") BETWEEN 1 AND 32");
                // json_valid is SQLite's JSON check, so CapabilitiesJson must parse as JSON. The
                // floor of 2 admits '{}' or '[]' as the smallest value. Required holds a flag as 0
                // or 1 only.
                table.CheckConstraint("CK_native_dependency_graph_nodes_shape", "length(\"Version\") BETWEEN 1 AND 100 AND length(\"ArtifactDigest\") = 71 AND substr(\"ArtifactDigest\", 1, 7) = 'sha256:' AND \"Required\" IN (0, 1) AND length(\"ServiceAbi\") BETWEEN 1 AND 200 AND length(\"CapabilitiesJson\") >= 2 AND json_valid(\"CapabilitiesJson\")");
                table.ForeignKey(
                    name: "FK_native_dependency_graph_nodes_generation",
                    columns: x => new { x.AccountId, x.GenerationId },
                    principalTable: "native_dependency_graph_generations",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });
        // One node per package and RID within a generation.
        migrationBuilder.CreateIndex(
            name: "UX_native_dependency_graph_nodes_Generation_Package_Rid",
            table: "native_dependency_graph_nodes",
            columns: new[] { "AccountId", "GenerationId", "PackageId", "Rid" },
            unique: true);

        migrationBuilder.CreateTable(
            name: "native_dependency_active_pointers",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ActiveGenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                PendingGenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Phase = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                Revision = table.Column<int>(type: "INTEGER", nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_native_dependency_active_pointers", x => x.Id);
                table.UniqueConstraint("AK_native_dependency_active_pointers_AccountId_Id", x => new { x.AccountId, x.Id });
                // One pointer per application per account. This pair is also the key that
                // generation bindings reference.
                table.UniqueConstraint("AK_native_dependency_active_pointers_AccountId_ApplicationId", x => new { x.AccountId, x.ApplicationId });
                table.CheckConstraint("CK_native_dependency_active_pointers_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'ndptr_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND (\"ActiveGenerationId\" IS NULL OR (length(\"ActiveGenerationId\") BETWEEN 7 AND 200 AND substr(\"ActiveGenerationId\", 1, 6) = 'ndgen_')) AND (\"PendingGenerationId\" IS NULL OR (length(\"PendingGenerationId\") BETWEEN 7 AND 200 AND substr(\"PendingGenerationId\", 1, 6) = 'ndgen_'))");
                // Phase decides which generation ids may be set. 'none' has neither.
                // 'candidate_pending' needs a pending id, and the active id may be null or set.
                // 'active' has only an active id. 'rolling_back' needs both. A writer that changes
                // Phase must set or clear the two ids in the same update, or the row is rejected.
                table.CheckConstraint("CK_native_dependency_active_pointers_phase", "\"Phase\" IN ('none', 'candidate_pending', 'active', 'rolling_back') AND ((\"Phase\" = 'none' AND \"ActiveGenerationId\" IS NULL AND \"PendingGenerationId\" IS NULL) OR (\"Phase\" = 'candidate_pending' AND \"PendingGenerationId\" IS NOT NULL) OR (\"Phase\" = 'active' AND \"ActiveGenerationId\" IS NOT NULL AND \"PendingGenerationId\" IS NULL) OR (\"Phase\" = 'rolling_back' AND \"ActiveGenerationId\" IS NOT NULL AND \"PendingGenerationId\" IS NOT NULL)) AND \"Revision\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                table.ForeignKey(
                    name: "FK_native_dependency_active_pointers_account",
                    columns: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumns: new[] { "Id" },
                    onDelete: ReferentialAction.Cascade);
                // Under standard SQL matching, a null ActiveGenerationId leaves this composite key
                // unchecked, so rows with no active generation pass without one. Restrict blocks
                // deleting a generation while any pointer still names it as active or pending.
                table.ForeignKey(
                    name: "FK_native_dependency_active_pointers_active_generation",
                    columns: x => new { x.AccountId, x.ActiveGenerationId },
                    principalTable: "native_dependency_graph_generations",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_native_dependency_active_pointers_pending_generation",
                    columns: x => new { x.AccountId, x.PendingGenerationId },
                    principalTable: "native_dependency_graph_generations",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });
        migrationBuilder.CreateIndex(
            name: "IX_native_dependency_active_pointers_AccountId_ActiveGenerationId",
            table: "native_dependency_active_pointers",
            columns: new[] { "AccountId", "ActiveGenerationId" });
        migrationBuilder.CreateIndex(
            name: "IX_native_dependency_active_pointers_AccountId_PendingGenerationId",
            table: "native_dependency_active_pointers",
            columns: new[] { "AccountId", "PendingGenerationId" });

        migrationBuilder.CreateTable(
            name: "native_dependency_generation_bindings",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                BindingKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                BoundAt = table.Column<long>(type: "BIGINT", nullable: false),
                GenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PreviousGenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_native_dependency_generation_bindings", x => x.Id);
                // PreviousGenerationId is optional and is only checked for shape when set. Unlike
                // GenerationId, it has no foreign key.
                table.CheckConstraint("CK_native_dependency_generation_bindings_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'ndbind_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"GenerationId\") BETWEEN 7 AND 200 AND substr(\"GenerationId\", 1, 6) = 'ndgen_' AND (\"PreviousGenerationId\" IS NULL OR (length(\"PreviousGenerationId\") BETWEEN 7 AND 200 AND substr(\"PreviousGenerationId\", 1, 6) = 'ndgen_'))");
                table.CheckConstraint("CK_native_dependency_generation_bindings_kind", "\"BindingKind\" IN ('activate', 'rollback', 'supersede') AND \"BoundAt\" >= 0");
                // A binding needs its application's pointer row to exist first, and deleting that
                // pointer deletes its bindings. Restrict on the generation key below keeps a bound
                // generation from being deleted.
                table.ForeignKey(
                    name: "FK_native_dependency_generation_bindings_pointer",
                    columns: x => new { x.AccountId, x.ApplicationId },
                    principalTable: "native_dependency_active_pointers",
                    principalColumns: new[] { "AccountId", "ApplicationId" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_native_dependency_generation_bindings_generation",
                    columns: x => new { x.AccountId, x.GenerationId },
                    principalTable: "native_dependency_graph_generations",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });
        migrationBuilder.CreateIndex(
            name: "IX_native_dependency_generation_bindings_AccountId_GenerationId",
            table: "native_dependency_generation_bindings",
            columns: new[] { "AccountId", "GenerationId" });
        migrationBuilder.CreateIndex(
            name: "IX_native_dependency_generation_bindings_Account_App_BoundAt",
            table: "native_dependency_generation_bindings",
            columns: new[] { "AccountId", "ApplicationId", "BoundAt" });

        migrationBuilder.CreateTable(
            name: "native_dependency_service_bindings",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ConsumedPackagesJson = table.Column<string>(type: "TEXT", nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                GenerationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                MachineId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PackageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PortName = table.Column<string>(type: "TEXT", nullable: false),
                ProcessRef = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                ServiceName = table.Column<string>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_native_dependency_service_bindings", x => x.Id);
                // ProcessRef may be empty (minimum 0). PortName and ServiceName have no length
                // bound.
                table.CheckConstraint("CK_native_dependency_service_bindings_identity", "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'ndsvc_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ApplicationId\") BETWEEN 1 AND 200 AND length(\"PackageId\") BETWEEN 1 AND 200 AND length(\"GenerationId\") BETWEEN 7 AND 200 AND substr(\"GenerationId\", 1, 6) = 'ndgen_' AND length(\"MachineId\") BETWEEN 1 AND 200 AND length(\"ProcessRef\") BETWEEN 0 AND 400");
                // Status is limited to these four values, and UpdatedAt may not precede CreatedAt.
                table.CheckConstraint("CK_native_dependency_service_bindings_status", "\"Status\" IN ('pending', 'active', 'draining', 'stopped') AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                table.ForeignKey(
                    name: "FK_native_dependency_service_bindings_account",
                    columns: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumns: new[] { "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_native_dependency_service_bindings_generation",
                    columns: x => new { x.AccountId, x.GenerationId },
                    principalTable: "native_dependency_graph_generations",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });
        migrationBuilder.CreateIndex(
            name: "IX_native_dependency_service_bindings_AccountId_GenerationId",
            table: "native_dependency_service_bindings",
            columns: new[] { "AccountId", "GenerationId" });
        // The key has no generation column, so there is one service binding per package per
        // application. A second binding for the same package fails even under another generation.
        migrationBuilder.CreateIndex(
            name: "UX_native_dependency_service_bindings_Account_App_Package",
            table: "native_dependency_service_bindings",
            columns: new[] { "AccountId", "ApplicationId", "PackageId" },
            unique: true);
    }

    /// <summary>
    /// Down removes the tables Up created rather than restoring their earlier shapes, so after it
    /// runs they no longer exist and their rows are gone. The native dependency tables go
    /// dependents first, matching the foreign keys Up creates.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index covers ClaimLeaseExpiresAt, so it goes before that column is dropped.
        migrationBuilder.DropIndex(name: "IX_command_executions_AccountId_MachineId_State_ClaimLeaseExpiresAt", table: "command_executions");
        foreach (var column in new[] { "CancelRequested", "ClaimId", "ClaimLeaseExpiresAt", "ErrorCode", "OutputTruncated", "PrincipalId", "SessionId" })
            migrationBuilder.DropColumn(name: column, table: "command_executions");
        migrationBuilder.DropColumn(name: "ReleasedAt", table: "execution_resource_occupancies");
        migrationBuilder.DropColumn(name: "ResourceIdentityDigest", table: "execution_resource_occupancies");
        migrationBuilder.DropTable(name: "workflow_vnext_schedules");
        migrationBuilder.DropTable(name: "workflow_vnext_event_deliveries");
        migrationBuilder.DropTable(name: "project_intelligence_read_grants");
        migrationBuilder.DropTable(name: "workflow_package_imports");
        migrationBuilder.DropTable(name: "workflow_package_exports");
        migrationBuilder.DropTable(name: "native_dependency_generation_bindings");
        migrationBuilder.DropTable(name: "native_dependency_service_bindings");
        migrationBuilder.DropTable(name: "native_dependency_graph_nodes");
        migrationBuilder.DropTable(name: "native_dependency_active_pointers");
        migrationBuilder.DropTable(name: "native_dependency_graph_generations");
    }
}
