using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up its Down implies: the two run capability tables it drops, as the model holds them less what later migrations add. `.AgentCapabilityColumns.OtherVersion` creates another product's tables.
/// </summary>
public partial class AddWorkflowRunCapabilities
{
    /// <summary>
    /// Creates both run capability tables, their checks and indexes. Indexes come after their table
    /// because they need it to exist.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "workflow_run_execution_grants",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountSecurityVersion = table.Column<int>(type: "INTEGER", nullable: false),
                AllowedOperationsJson = table.Column<string>(type: "TEXT", nullable: false),
                AllowedRootsJson = table.Column<string>(type: "TEXT", nullable: false),
                AttemptNumber = table.Column<int>(type: "INTEGER", nullable: false),
                ExecutionEnvironmentId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionOwner = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionSourceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionSourceKind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                ExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                IssuedAt = table.Column<string>(type: "TEXT", nullable: false),
                MachineCredentialVersion = table.Column<int>(type: "INTEGER", nullable: false),
                MachineId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NodeId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NonceHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                OperationKey = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                PolicyVersion = table.Column<int>(type: "INTEGER", nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProviderLeaseIdsJson = table.Column<string>(type: "TEXT", nullable: false),
                RevocationReason = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                RevokedAt = table.Column<string>(type: "TEXT", nullable: true),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SessionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                TokenHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                WorkflowId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkflowPrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkspaceRoot = table.Column<string>(type: "TEXT", nullable: false),
                WriterFencingToken = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_run_execution_grants", x => x.Id);
                // (AccountId, Id) is unique so it can act as the principal key for account-scoped
                // composite foreign keys.
                table.UniqueConstraint("AK_workflow_run_execution_grants_AccountId_Id", x => new { x.AccountId, x.Id });
                // Despite its name, this constraint also requires a non-empty WorkspaceRoot.
                // Dropping or renaming it as an attempt-only rule would lose that second rule.
                table.CheckConstraint("CK_workflow_run_execution_grants_attempt", "\"AttemptNumber\" >= 1 AND length(\"WorkspaceRoot\") > 0");
                // Zero is never a valid fencing token, and likewise zero is never a valid version
                // below.
                table.CheckConstraint("CK_workflow_run_execution_grants_fence", "\"WriterFencingToken\" >= 1");
                // Both hashes must be exactly 64 characters, which matches their maxLength. The
                // token hash may never equal the nonce hash.
                table.CheckConstraint("CK_workflow_run_execution_grants_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");
                // An empty JSON array "[]" has length 2. It passes for roots and provider lease
                // ids but fails for allowed operations, which need length 3 or more. So a grant
                // always names at least one operation.
                table.CheckConstraint("CK_workflow_run_execution_grants_payload", "length(\"AllowedOperationsJson\") > 2 AND length(\"AllowedRootsJson\") >= 2 AND length(\"ProviderLeaseIdsJson\") >= 2");
                table.CheckConstraint("CK_workflow_run_execution_grants_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                // Every foreign key cascades. Deleting an account, project, workspace, session,
                // environment, instance or published version deletes its grants without any
                // application step.
                table.ForeignKey(
                    name: "FK_workflow_run_execution_grants_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Each reference pairs AccountId with the target id, so a grant can only point at
                // an environment, project, instance, session or version owned by the same account.
                table.ForeignKey(
                    name: "FK_workflow_run_grant_environment",
                    columns: x => new { x.AccountId, x.ExecutionEnvironmentId },
                    principalTable: "execution_environments",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // InstanceId is nullable on grants. A row with a null InstanceId is not checked
                // against instances at all, and the same holds for the session and version keys
                // below.
                table.ForeignKey(
                    name: "FK_workflow_run_grant_instance",
                    columns: x => new { x.AccountId, x.InstanceId },
                    principalTable: "workflow_vnext_instances",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_run_grant_project",
                    columns: x => new { x.AccountId, x.ProjectId },
                    principalTable: "projects",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_run_grant_session",
                    columns: x => new { x.AccountId, x.SessionId },
                    principalTable: "sessions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_run_grant_version",
                    columns: x => new { x.AccountId, x.VersionId },
                    principalTable: "workflow_vnext_published_versions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // The workspace key also includes ProjectId, so the workspace must belong to this
                // row's project as well as its account.
                table.ForeignKey(
                    name: "FK_workflow_run_grant_workspace",
                    columns: x => new { x.AccountId, x.WorkspaceId, x.ProjectId },
                    principalTable: "workspaces",
                    principalColumns: new[] { "AccountId", "Id", "ProjectId" },
                    onDelete: ReferentialAction.Cascade);
            });

        // This table does not reference workflow_run_execution_grants, so the two tables can be
        // created in either order. Every principal table named below must already exist.
        migrationBuilder.CreateTable(
            name: "workflow_run_provider_credential_leases",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountSecurityVersion = table.Column<int>(type: "INTEGER", nullable: false),
                AttemptNumber = table.Column<int>(type: "INTEGER", nullable: false),
                BootstrapApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Capability = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                ClaimedAt = table.Column<string>(type: "TEXT", nullable: true),
                ExecutionEnvironmentId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionOwner = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionSourceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ExecutionSourceKind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                ExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                IssuedAt = table.Column<string>(type: "TEXT", nullable: false),
                MachineCredentialVersion = table.Column<int>(type: "INTEGER", nullable: false),
                MachineId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Model = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                NodeId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NonceHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                OperationKey = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                PolicyVersion = table.Column<int>(type: "INTEGER", nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProviderAccountCredentialFingerprint = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                ProviderAccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RevocationReason = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                RevokedAt = table.Column<string>(type: "TEXT", nullable: true),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SealedCredential = table.Column<string>(type: "TEXT", nullable: false),
                SessionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                TokenHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkflowId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkflowPrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WriterFencingToken = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_run_provider_credential_leases", x => x.Id);
                table.UniqueConstraint("AK_workflow_run_provider_credential_leases_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_workflow_run_provider_leases_fence", "\"WriterFencingToken\" >= 1");
                table.CheckConstraint("CK_workflow_run_provider_leases_hashes", "length(\"TokenHash\") = 64 AND length(\"NonceHash\") = 64 AND \"TokenHash\" <> \"NonceHash\"");
                // These bounds apply in the database whatever the column maxLength says. For
                // example, an Id, AccountId, RunId, InstanceId, VersionId, MachineId or
                // ExecutionEnvironmentId of 4 characters is rejected. Unlike grants, InstanceId,
                // VersionId and SessionId are required here.
                table.CheckConstraint("CK_workflow_run_provider_leases_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkflowPrincipalId\") BETWEEN 1 AND 200 AND length(\"WorkflowId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 5 AND 200 AND length(\"VersionId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"MachineId\") BETWEEN 5 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"NodeId\") BETWEEN 1 AND 200 AND length(\"OperationKey\") BETWEEN 1 AND 500 AND length(\"ExecutionOwner\") BETWEEN 1 AND 200 AND length(\"ProviderAccountId\") BETWEEN 1 AND 200 AND length(\"ProviderAccountCredentialFingerprint\") = 64 AND length(\"BootstrapApplicationId\") BETWEEN 1 AND 200");
                // ExpiresAt, IssuedAt, ClaimedAt and RevokedAt are TEXT, so these comparisons are
                // string comparisons. The ordering rules hold only if every writer uses one
                // timestamp format whose text order matches time order. Claiming is allowed on
                // both bounds, so ClaimedAt equal to IssuedAt or to ExpiresAt passes. Revocation
                // is all or nothing: either both RevokedAt and RevocationReason are null, or
                // RevokedAt is set with a non-empty reason. A revoked row with a null reason or an
                // empty reason is rejected.
                table.CheckConstraint("CK_workflow_run_provider_leases_lifecycle", "\"ExpiresAt\" > \"IssuedAt\" AND (\"ClaimedAt\" IS NULL OR \"ClaimedAt\" BETWEEN \"IssuedAt\" AND \"ExpiresAt\") AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");
                // The sealed credential may not be an empty string. Null is already excluded by
                // the column.
                table.CheckConstraint("CK_workflow_run_provider_leases_sealed", "length(\"SealedCredential\") > 0");
                // Leases accept only the 'published-version' source kind, and their source id must
                // equal VersionId. Grants carry no such rule and their VersionId may be null, so
                // any new source kind needs this check widened before a lease can use it.
                table.CheckConstraint("CK_workflow_run_provider_leases_source", "\"ExecutionSourceKind\" = 'published-version' AND \"ExecutionSourceId\" = \"VersionId\" AND length(\"ExecutionSourceId\") BETWEEN 5 AND 200");
                table.CheckConstraint("CK_workflow_run_provider_leases_versions", "\"AccountSecurityVersion\" >= 1 AND \"PolicyVersion\" >= 1 AND \"MachineCredentialVersion\" >= 1");
                table.ForeignKey(
                    name: "FK_workflow_run_provider_credential_leases_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_run_provider_lease_environment",
                    columns: x => new { x.AccountId, x.ExecutionEnvironmentId },
                    principalTable: "execution_environments",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_run_provider_lease_instance",
                    columns: x => new { x.AccountId, x.InstanceId },
                    principalTable: "workflow_vnext_instances",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_run_provider_lease_project",
                    columns: x => new { x.AccountId, x.ProjectId },
                    principalTable: "projects",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                // The provider account must be an integration account of the same account.
                // Deleting it deletes its leases.
                table.ForeignKey(
                    name: "FK_workflow_run_provider_lease_provider_account",
                    columns: x => new { x.AccountId, x.ProviderAccountId },
                    principalTable: "integration_accounts",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_run_provider_lease_session",
                    columns: x => new { x.AccountId, x.SessionId },
                    principalTable: "sessions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_run_provider_lease_version",
                    columns: x => new { x.AccountId, x.VersionId },
                    principalTable: "workflow_vnext_published_versions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_run_provider_lease_workspace",
                    columns: x => new { x.AccountId, x.WorkspaceId, x.ProjectId },
                    principalTable: "workspaces",
                    principalColumns: new[] { "AccountId", "Id", "ProjectId" },
                    onDelete: ReferentialAction.Cascade);
            });

        // Each composite foreign key has an index with the same leading columns, so a cascade from
        // a parent finds child rows without a full scan. The account-only key is covered by the
        // alternate key, which leads with AccountId.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_AccountId_ExecutionEnvironmentId",
            table: "workflow_run_execution_grants",
            columns: new[] { "AccountId", "ExecutionEnvironmentId" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_AccountId_InstanceId",
            table: "workflow_run_execution_grants",
            columns: new[] { "AccountId", "InstanceId" });

        // The leading columns are filtered by equality and ExpiresAt last allows a range on expiry
        // for one machine. The principal index below works the same way, as do the machine and
        // provider-account indexes on leases.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_AccountId_MachineId_ExpiresAt",
            table: "workflow_run_execution_grants",
            columns: new[] { "AccountId", "MachineId", "ExpiresAt" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_AccountId_ProjectId",
            table: "workflow_run_execution_grants",
            columns: new[] { "AccountId", "ProjectId" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_AccountId_SessionId",
            table: "workflow_run_execution_grants",
            columns: new[] { "AccountId", "SessionId" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_AccountId_VersionId",
            table: "workflow_run_execution_grants",
            columns: new[] { "AccountId", "VersionId" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_AccountId_WorkflowPrincipalId_ExpiresAt",
            table: "workflow_run_execution_grants",
            columns: new[] { "AccountId", "WorkflowPrincipalId", "ExpiresAt" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_AccountId_WorkspaceId_ProjectId",
            table: "workflow_run_execution_grants",
            columns: new[] { "AccountId", "WorkspaceId", "ProjectId" });

        // NonceHash and TokenHash are unique across the whole table, not per account, so a lookup
        // by either hash alone yields at most one row.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_NonceHash",
            table: "workflow_run_execution_grants",
            column: "NonceHash",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_TokenHash",
            table: "workflow_run_execution_grants",
            column: "TokenHash",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_provider_credential_leases_AccountId_ExecutionEnvironmentId",
            table: "workflow_run_provider_credential_leases",
            columns: new[] { "AccountId", "ExecutionEnvironmentId" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_provider_credential_leases_AccountId_InstanceId",
            table: "workflow_run_provider_credential_leases",
            columns: new[] { "AccountId", "InstanceId" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_provider_credential_leases_AccountId_MachineId_ExpiresAt",
            table: "workflow_run_provider_credential_leases",
            columns: new[] { "AccountId", "MachineId", "ExpiresAt" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_provider_credential_leases_AccountId_ProjectId",
            table: "workflow_run_provider_credential_leases",
            columns: new[] { "AccountId", "ProjectId" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_provider_credential_leases_AccountId_ProviderAccountId_ExpiresAt",
            table: "workflow_run_provider_credential_leases",
            columns: new[] { "AccountId", "ProviderAccountId", "ExpiresAt" });

        // Only one lease may exist per account, run, operation key and provider account. A second
        // issue for the same operation and provider account fails on insert instead of adding a
        // row.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_provider_credential_leases_AccountId_RunId_OperationKey_ProviderAccountId",
            table: "workflow_run_provider_credential_leases",
            columns: new[] { "AccountId", "RunId", "OperationKey", "ProviderAccountId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_provider_credential_leases_AccountId_SessionId",
            table: "workflow_run_provider_credential_leases",
            columns: new[] { "AccountId", "SessionId" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_provider_credential_leases_AccountId_VersionId",
            table: "workflow_run_provider_credential_leases",
            columns: new[] { "AccountId", "VersionId" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_provider_credential_leases_AccountId_WorkspaceId_ProjectId",
            table: "workflow_run_provider_credential_leases",
            columns: new[] { "AccountId", "WorkspaceId", "ProjectId" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_provider_credential_leases_NonceHash",
            table: "workflow_run_provider_credential_leases",
            column: "NonceHash",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_provider_credential_leases_TokenHash",
            table: "workflow_run_provider_credential_leases",
            column: "TokenHash",
            unique: true);

        // AddWorkflowResultConsumerCapabilities replaces this index with one filtered on Purpose.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_run_execution_grants_AccountId_RunId_OperationKey",
            table: "workflow_run_execution_grants",
            columns: new[] { "AccountId", "RunId", "OperationKey" },
            unique: true);
    }
}
