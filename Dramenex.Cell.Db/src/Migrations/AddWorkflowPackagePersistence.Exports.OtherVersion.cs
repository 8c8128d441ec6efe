/*
 * Creates the table that holds exported workflow packages, with check constraints on identifier
 * lengths, payload sizes and lifecycle state, and foreign keys tying each row to an account, a
 * workspace and project, a workflow definition and a published version. Up builds the table before
 * its three indexes, since the indexes need the table to exist. Down removes the whole table,
 * which takes the indexes and constraints with it.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Creates registry-discoverable exported workflow-package authority.
/// Publications remain account-scoped governance records; exports make selected,
/// digest-bound immutable packages available to future import policy.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261009120000_AddWorkflowPackagePersistence")]
public sealed partial class AddWorkflowPackagePersistence : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Only RevokedAt may be null. ExportedAt and RevokedAt are stored as TEXT, so the indexes
        // below order them by text, not by a native time type.
        migrationBuilder.CreateTable(
            name: "workflow_package_exports",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", nullable: false),
                AccountId = table.Column<string>(type: "TEXT", nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", nullable: false),
                DefinitionId = table.Column<string>(type: "TEXT", nullable: false),
                VersionId = table.Column<string>(type: "TEXT", nullable: false),
                PackageId = table.Column<string>(type: "TEXT", nullable: false),
                PackageVersion = table.Column<string>(type: "TEXT", nullable: false),
                ExportName = table.Column<string>(type: "TEXT", nullable: false),
                InterfaceVersion = table.Column<int>(type: "INTEGER", nullable: false),
                IdentityDigest = table.Column<string>(type: "TEXT", nullable: false),
                Visibility = table.Column<string>(type: "TEXT", nullable: false),
                ScopeKey = table.Column<string>(type: "TEXT", nullable: false),
                State = table.Column<string>(type: "TEXT", nullable: false),
                DescriptorJson = table.Column<string>(type: "TEXT", nullable: false),
                PackageJson = table.Column<string>(type: "TEXT", nullable: false),
                ExportedAt = table.Column<string>(type: "TEXT", nullable: false),
                RevokedAt = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_package_exports", row => row.Id);
                // Id alone is already the primary key, so the pair (AccountId, Id) is unique as
                // well; this gives a composite key that a foreign key can target together with the
                // account.
                table.UniqueConstraint("AK_workflow_package_exports_AccountId_Id", row => new { row.AccountId, row.Id });
                // The 'wpexport_' prefix is nine characters and the minimum length is ten, so
                // 'wpexport_a' passes while a bare 'wpexport_' is rejected.
                table.CheckConstraint("CK_workflow_package_exports_identity", "length(\"Id\") BETWEEN 10 AND 200 AND substr(\"Id\", 1, 9) = 'wpexport_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 5 AND 200 AND length(\"DefinitionId\") BETWEEN 6 AND 200 AND length(\"VersionId\") BETWEEN 6 AND 200");
                // A JSON payload needs at least two characters, so '{}' is the smallest allowed.
                // An InterfaceVersion of 0 is rejected, and IdentityDigest must be exactly 71
                // characters long.
                table.CheckConstraint("CK_workflow_package_exports_payload", "length(\"PackageId\") BETWEEN 1 AND 127 AND length(\"PackageVersion\") BETWEEN 1 AND 64 AND length(\"ExportName\") BETWEEN 1 AND 128 AND \"InterfaceVersion\" >= 1 AND length(\"IdentityDigest\") = 71 AND length(\"ScopeKey\") BETWEEN 1 AND 220 AND length(\"DescriptorJson\") BETWEEN 2 AND 131072 AND length(\"PackageJson\") BETWEEN 2 AND 262144");
                // State and RevokedAt must change together: an 'active' row with RevokedAt set
                // fails, and so does a 'revoked' row without one, so revoking must set both in the
                // same update.
                table.CheckConstraint("CK_workflow_package_exports_visibility", "\"Visibility\" IN ('workspace', 'account') AND \"State\" IN ('active', 'revoked') AND ((\"State\" = 'active' AND \"RevokedAt\" IS NULL) OR (\"State\" = 'revoked' AND \"RevokedAt\" IS NOT NULL))");
                // Restrict blocks deleting an account while any export still references it.
                table.ForeignKey("FK_workflow_package_exports_account", row => row.AccountId, "accounts", "Id", onDelete: ReferentialAction.Restrict);
                // The three-column key makes the workspace match both the same account and the
                // same project as the export, not just the workspace id.
                table.ForeignKey("FK_workflow_package_exports_workspace", row => new { row.AccountId, row.WorkspaceId, row.ProjectId }, "workspaces", new[] { "AccountId", "Id", "ProjectId" }, onDelete: ReferentialAction.Restrict);
                // Cascade deletes the exports when their definition is deleted, unlike the account
                // and workspace keys, which block deletion.
                table.ForeignKey("FK_workflow_package_exports_definition", row => new { row.AccountId, row.DefinitionId }, "workflow_vnext_definitions", new[] { "AccountId", "Id" }, onDelete: ReferentialAction.Cascade);
                table.ForeignKey("FK_workflow_package_exports_version", row => new { row.AccountId, row.VersionId }, "workflow_vnext_published_versions", new[] { "AccountId", "Id" }, onDelete: ReferentialAction.Cascade);
            });

        // Supports finding the exports of one published version within an account.
        migrationBuilder.CreateIndex(name: "IX_workflow_package_exports_AccountId_VersionId", table: "workflow_package_exports", columns: new[] { "AccountId", "VersionId" });
        // ExportedAt comes last, so once the earlier columns are fixed, matching rows are read in
        // ExportedAt text order.
        migrationBuilder.CreateIndex(name: "IX_workflow_package_exports_AccountId_WorkspaceId_ProjectId_DefinitionId_State_ExportedAt", table: "workflow_package_exports", columns: new[] { "AccountId", "WorkspaceId", "ProjectId", "DefinitionId", "State", "ExportedAt" });
        // Visibility comes second, so a query can first narrow to 'workspace' or 'account' exports
        // and then read them in ExportedAt text order.
        migrationBuilder.CreateIndex(name: "IX_workflow_package_exports_AccountId_Visibility_WorkspaceId_ProjectId_State_ExportedAt", table: "workflow_package_exports", columns: new[] { "AccountId", "Visibility", "WorkspaceId", "ProjectId", "State", "ExportedAt" });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Deletes every stored export row along with the table.
        migrationBuilder.DropTable(name: "workflow_package_exports");
    }
}
