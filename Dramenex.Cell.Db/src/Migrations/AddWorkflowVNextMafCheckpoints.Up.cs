/*
 * Creates the table that holds JSON checkpoints for each account, run and session, keyed on all
 * four identity columns, with bounds on column values enforced by the database and rows deleted
 * along with their parent run.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

public partial class AddWorkflowVNextMafCheckpoints : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "workflow_vnext_maf_checkpoints",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SessionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CheckpointId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ParentCheckpointId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CheckpointJson = table.Column<string>(type: "TEXT", maxLength: 1_048_576, nullable: false),
                CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
            },
            constraints: table =>
            {
                // Uniqueness holds only for the full four-column key, so the same CheckpointId may
                // repeat under a different session, run or account.
                table.PrimaryKey("PK_workflow_vnext_maf_checkpoints", x => new { x.AccountId, x.RunId, x.SessionId, x.CheckpointId });
                // Adds lower bounds that the column definitions lack: AccountId needs at least 5
                // characters, the other ids at least 1, and the JSON at least 2 (for example
                // "{}"). A ParentCheckpointId may be null but never empty, and CreatedAt cannot be
                // negative.
                table.CheckConstraint(
                    "CK_workflow_vnext_maf_checkpoints_identity",
                    "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 1 AND 200 AND length(\"SessionId\") BETWEEN 1 AND 200 AND length(\"CheckpointId\") BETWEEN 1 AND 200 AND (\"ParentCheckpointId\" IS NULL OR length(\"ParentCheckpointId\") BETWEEN 1 AND 200) AND length(\"CheckpointJson\") BETWEEN 2 AND 1048576 AND \"CreatedAt\" >= 0");
                // A checkpoint can only reference a run with the same AccountId, and deleting that
                // run deletes its checkpoints.
                table.ForeignKey(
                    name: "FK_workflow_vnext_maf_checkpoints_run",
                    columns: x => new { x.AccountId, x.RunId },
                    principalTable: "workflow_vnext_runs",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });
    }
}
