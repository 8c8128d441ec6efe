/*
 * Defines the Up step of an EF Core migration that creates the workflow_package_imports table for
 * staged and applied workflow package imports. The columns hold identifiers, package JSON and
 * metadata, and the results of an apply. Check constraints bound the identifier and payload
 * lengths and tie Status to which applied columns may be set. Foreign keys to accounts and
 * workspaces cascade deletes into this table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
[DbContext(typeof(CellDbContext))]
[Migration("20261009120000_AddWorkflowPackagePersistence")]
public sealed partial class AddWorkflowPackagePersistence : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "workflow_package_imports",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", nullable: false),
                AccountId = table.Column<string>(type: "TEXT", nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", nullable: false),
                PackageJson = table.Column<string>(type: "TEXT", nullable: false),
                RootDescriptorJson = table.Column<string>(type: "TEXT", nullable: false),
                PackageDigest = table.Column<string>(type: "TEXT", nullable: false),
                PackageName = table.Column<string>(type: "TEXT", nullable: false),
                RootIdentityKey = table.Column<string>(type: "TEXT", nullable: false),
                PublicInputsJson = table.Column<string>(type: "TEXT", nullable: true),
                Status = table.Column<string>(type: "TEXT", nullable: false),
                Revision = table.Column<int>(type: "INTEGER", nullable: false),
                AppliedDefinitionId = table.Column<string>(type: "TEXT", nullable: true),
                AppliedGraphJson = table.Column<string>(type: "TEXT", nullable: true),
                AppliedNodeIdMapJson = table.Column<string>(type: "TEXT", nullable: true),
                ImportLog = table.Column<string>(type: "TEXT", nullable: true),
                StagedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                AppliedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                // Id alone is the primary key, so the (AccountId, Id) alternate key is unique as
                // well; it gives foreign keys a composite target that includes the owning account.
                table.PrimaryKey("PK_workflow_package_imports", x => x.Id);
                table.UniqueConstraint("AK_workflow_package_imports_AccountId_Id", x => new { x.AccountId, x.Id });
                // Id must begin with 'wpimport_' (9 characters) and be at least 10 long, so at
                // least one character must follow the prefix: "wpimport_a" (10) passes and
                // "wpimport_" (9) fails.
                table.CheckConstraint(
                    "CK_workflow_package_imports_identity",
                    "length(\"Id\") BETWEEN 10 AND 200 AND substr(\"Id\", 1, 9) = 'wpimport_'"
                    + " AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200"
                    + " AND length(\"ProjectId\") BETWEEN 5 AND 200");
                // The 2-character minimum admits the smallest JSON containers such as "{}" or
                // "[]". PackageDigest must be exactly 71 characters long.
                table.CheckConstraint(
                    "CK_workflow_package_imports_payload",
                    "length(\"PackageJson\") BETWEEN 2 AND 262144 AND length(\"RootDescriptorJson\") BETWEEN 2 AND 131072"
                    + " AND length(\"PackageDigest\") = 71 AND length(\"PackageName\") BETWEEN 1 AND 256"
                    + " AND length(\"RootIdentityKey\") BETWEEN 1 AND 1024");
                // A staged row must have all four Applied* columns null, and an applied row must
                // have all four set. Moving a row to 'applied' therefore needs every one of them
                // written in the same update. PublicInputsJson and ImportLog are outside this
                // rule.
                table.CheckConstraint(
                    "CK_workflow_package_imports_state",
                    "\"Status\" IN ('staged', 'applied') AND \"Revision\" >= 1 AND ((\"Status\" = 'staged' AND \"AppliedDefinitionId\" IS NULL"
                    + " AND \"AppliedGraphJson\" IS NULL AND \"AppliedNodeIdMapJson\" IS NULL AND \"AppliedAt\" IS NULL)"
                    + " OR (\"Status\" = 'applied' AND \"AppliedDefinitionId\" IS NOT NULL AND \"AppliedGraphJson\" IS NOT NULL"
                    + " AND \"AppliedNodeIdMapJson\" IS NOT NULL AND \"AppliedAt\" IS NOT NULL))");
                // Deleting an account deletes its import rows.
                table.ForeignKey(
                    name: "FK_workflow_package_imports_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // The workspace reference uses the triple (AccountId, WorkspaceId, ProjectId), so
                // the workspace must belong to the same account and project as the import.
                // Deleting that workspace row removes the imports.
                table.ForeignKey(
                    name: "FK_workflow_package_imports_workspace",
                    columns: x => new { x.AccountId, x.WorkspaceId, x.ProjectId },
                    principalTable: "workspaces",
                    principalColumns: new[] { "AccountId", "Id", "ProjectId" },
                    onDelete: ReferentialAction.Cascade);
            });
    }
}
