/*
 * Creates and removes the table of project intelligence session execution grants. Each grant
 * belongs to one account and ties a client principal to a project, workspace, session and
 * execution environment, with an optional work item id, a token hash, issue and expiry times and
 * optional revocation details. Up adds check constraints on lengths and lifecycle, and composite
 * foreign keys led by AccountId so that every referenced row belongs to the grant's own account.
 * Each foreign key cascades deletes from its parent. Down reverses all of this by dropping the
 * table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
[DbContext(typeof(CellDbContext))]
[Migration("20261001151500_AddProjectIntelligenceSessionExecutionGrants")]
public class AddProjectIntelligenceSessionExecutionGrants : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // All timestamps are stored as TEXT, so the lifecycle check compares them as strings and
        // holds only if the stored format sorts in time order. ClientPrincipalKind defaults to
        // 'client', so an insert that omits it still passes the identity check and the principal
        // foreign key.
        migrationBuilder.CreateTable(
            name: "project_intelligence_session_execution_grants",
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
                WorkItemId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                TokenHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                IssuedAt = table.Column<string>(type: "TEXT", nullable: false),
                ExpiresAt = table.Column<string>(type: "TEXT", nullable: false),
                RevokedAt = table.Column<string>(type: "TEXT", nullable: true),
                RevocationReason = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
            },
            constraints: table =>
            {
                // Id alone is the primary key, so it is unique across all accounts.
                table.PrimaryKey("PK_project_intelligence_session_execution_grants", x => x.Id);
                // Gives an (AccountId, Id) key that a composite foreign key can target; it adds no
                // restriction beyond the primary key, since Id is already unique.
                table.UniqueConstraint("AK_project_intelligence_session_execution_grants_AccountId_Id", x => new { x.AccountId, x.Id });

                // Pins TokenHash to exactly 64 characters, matching its maxLength. A 63-character
                // value is rejected here even though it fits the column.
                table.CheckConstraint(
                    "CK_pi_session_execution_grants_hash",
                    "length(\"TokenHash\") = 64");

                // Id, AccountId, ClientPrincipalId and ExecutionEnvironmentId need at least 5
                // characters, while ProjectId, WorkspaceId and SessionId need at least 1.
                // WorkItemId may be an empty string but not null. For example, a ClientPrincipalId
                // of "abcd" fails, and a WorkItemId of "" passes.
                table.CheckConstraint(
                    "CK_pi_session_execution_grants_identity",
                    "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ClientPrincipalId\") BETWEEN 5 AND 200 AND \"ClientPrincipalKind\" = 'client' AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"WorkspaceId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"ExecutionEnvironmentId\") BETWEEN 5 AND 200 AND length(\"WorkItemId\") BETWEEN 0 AND 200");

                // Expiry must be strictly after issue, and a revocation may not precede issue,
                // though it may equal it. An unrevoked row must carry no reason. A row with
                // RevokedAt set and a reason of "" fails, since its length 0 is not greater than
                // 0.
                table.CheckConstraint(
                    "CK_pi_session_execution_grants_lifecycle",
                    "\"ExpiresAt\" > \"IssuedAt\" AND (\"RevokedAt\" IS NULL OR \"RevokedAt\" >= \"IssuedAt\") AND ((\"RevokedAt\" IS NULL AND \"RevocationReason\" IS NULL) OR (\"RevokedAt\" IS NOT NULL AND length(\"RevocationReason\") > 0))");

                // The composite FK including ClientPrincipalKind = 'client'
                // means the grant can only ever be owned by a client
                // principal.
                table.ForeignKey(
                    name: "FK_pi_session_execution_grant_client_principal",
                    columns: x => new { x.AccountId, x.ClientPrincipalId, x.ClientPrincipalKind },
                    principalTable: "auth_principals",
                    principalColumns: new[] { "AccountId", "Id", "Kind" },
                    principalSchema: null,
                    onDelete: ReferentialAction.Cascade,
                    onUpdate: ReferentialAction.NoAction);

                // The environment must exist under the same AccountId; deleting that environment
                // deletes its grants.
                table.ForeignKey(
                    name: "FK_pi_session_execution_grant_execution_environment",
                    columns: x => new { x.AccountId, x.ExecutionEnvironmentId },
                    principalTable: "execution_environments",
                    principalColumns: new[] { "AccountId", "Id" },
                    principalSchema: null,
                    onDelete: ReferentialAction.Cascade,
                    onUpdate: ReferentialAction.NoAction);

                // Ties ProjectId to a project of the same account; deleting the project removes
                // its grants.
                table.ForeignKey(
                    name: "FK_pi_session_execution_grant_project",
                    columns: x => new { x.AccountId, x.ProjectId },
                    principalTable: "projects",
                    principalColumns: new[] { "AccountId", "Id" },
                    principalSchema: null,
                    onDelete: ReferentialAction.Cascade,
                    onUpdate: ReferentialAction.NoAction);

                // Deleting a session removes its grants, including the one active grant allowed by
                // the filtered index below.
                table.ForeignKey(
                    name: "FK_pi_session_execution_grant_session",
                    columns: x => new { x.AccountId, x.SessionId },
                    principalTable: "sessions",
                    principalColumns: new[] { "AccountId", "Id" },
                    principalSchema: null,
                    onDelete: ReferentialAction.Cascade,
                    onUpdate: ReferentialAction.NoAction);

                // Keys the workspace by (AccountId, Id, ProjectId), so a grant's WorkspaceId must
                // name a workspace of the very project in its ProjectId. A workspace from another
                // project is rejected.
                table.ForeignKey(
                    name: "FK_pi_session_execution_grant_workspace",
                    columns: x => new { x.AccountId, x.WorkspaceId, x.ProjectId },
                    principalTable: "workspaces",
                    principalColumns: new[] { "AccountId", "Id", "ProjectId" },
                    principalSchema: null,
                    onDelete: ReferentialAction.Cascade,
                    onUpdate: ReferentialAction.NoAction);

                // Deleting the account removes all of its grants directly, in addition to the
                // cascades through its projects, sessions, environments and principals.
                table.ForeignKey(
                    name: "FK_project_intelligence_session_execution_grants_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    principalSchema: null,
                    onDelete: ReferentialAction.Cascade,
                    onUpdate: ReferentialAction.NoAction);
            });

        // Matches the columns of the principal foreign key, so finding a principal's grants,
        // including for its cascade delete, can use an index.
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_session_execution_grants_AccountId_ClientPrincipalId_ClientPrincipalKind",
            table: "project_intelligence_session_execution_grants",
            columns: new[] { "AccountId", "ClientPrincipalId", "ClientPrincipalKind" });

        // Lists one principal's grants in expiry order, or finds those past or before a given
        // ExpiresAt.
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_session_execution_grants_AccountId_ClientPrincipalId_ExpiresAt",
            table: "project_intelligence_session_execution_grants",
            columns: new[] { "AccountId", "ClientPrincipalId", "ExpiresAt" });

        // Matches the environment foreign key columns.
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_session_execution_grants_AccountId_ExecutionEnvironmentId",
            table: "project_intelligence_session_execution_grants",
            columns: new[] { "AccountId", "ExecutionEnvironmentId" });

        // Matches the project foreign key columns.
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_session_execution_grants_AccountId_ProjectId",
            table: "project_intelligence_session_execution_grants",
            columns: new[] { "AccountId", "ProjectId" });

        // Serves range lookups over ExpiresAt for one session's grants, revoked ones included,
        // unlike the filtered unique index below.
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_session_execution_grants_AccountId_SessionId_ExpiresAt",
            table: "project_intelligence_session_execution_grants",
            columns: new[] { "AccountId", "SessionId", "ExpiresAt" });

        // One-active-per-session: at most one grant may have RevokedAt
        // IS NULL for the same (AccountId, SessionId).
        migrationBuilder.CreateIndex(
            name: "IX_pi_session_execution_grant_one_active_per_session",
            table: "project_intelligence_session_execution_grants",
            columns: new[] { "AccountId", "SessionId" },
            unique: true,
            filter: "\"RevokedAt\" IS NULL");

        // Matches the composite workspace foreign key columns in the same order.
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_session_execution_grants_AccountId_WorkspaceId_ProjectId",
            table: "project_intelligence_session_execution_grants",
            columns: new[] { "AccountId", "WorkspaceId", "ProjectId" });

        // A lookup by TokenHash finds at most one grant, and inserting a second row with the same
        // hash fails.
        migrationBuilder.CreateIndex(
            name: "IX_project_intelligence_session_execution_grants_TokenHash",
            table: "project_intelligence_session_execution_grants",
            column: "TokenHash",
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes its indexes and constraints. All grant rows are lost,
        // and no other table is changed.
        migrationBuilder.DropTable(
            name: "project_intelligence_session_execution_grants");
    }
}
