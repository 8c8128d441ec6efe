/*
 * Adds three nullable continuation columns (a node id, a JSON input payload and an integer run
 * revision) to both the waits and the human-tasks tables, then a four-column index on each table
 * ending in the new revision column. Down reverses this, dropping both indexes before any column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20260928100000_AddWorkflowVNextContinuations")]
public partial class AddWorkflowVNextContinuations : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so rows already present get null and no default value is needed.
        migrationBuilder.AddColumn<string>(
            name: "ContinuationNodeId",
            table: "workflow_vnext_waits",
            type: "TEXT",
            maxLength: 200,
            nullable: true);
        // The cap is 262144 characters, which is 256 × 1024.
        migrationBuilder.AddColumn<string>(
            name: "ContinuationInputJson",
            table: "workflow_vnext_waits",
            type: "TEXT",
            maxLength: 262144,
            nullable: true);
        migrationBuilder.AddColumn<int>(
            name: "ContinuationRunRevision",
            table: "workflow_vnext_waits",
            type: "INTEGER",
            nullable: true);
        migrationBuilder.AddColumn<string>(
            name: "ContinuationNodeId",
            table: "workflow_vnext_human_tasks",
            type: "TEXT",
            maxLength: 200,
            nullable: true);
        migrationBuilder.AddColumn<string>(
            name: "ContinuationInputJson",
            table: "workflow_vnext_human_tasks",
            type: "TEXT",
            maxLength: 262144,
            nullable: true);
        migrationBuilder.AddColumn<int>(
            name: "ContinuationRunRevision",
            table: "workflow_vnext_human_tasks",
            type: "INTEGER",
            nullable: true);
        // Column order matters: the index can seek on AccountId, RunId and Status together and
        // then on revision, but a query that does not constrain AccountId cannot seek on it.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_waits_AccountId_RunId_Status_ContinuationRunRevision",
            table: "workflow_vnext_waits",
            columns: new[] { "AccountId", "RunId", "Status", "ContinuationRunRevision" });
        // Same column order as the waits index, so matching queries on either table can use their
        // index the same way.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_human_tasks_AccountId_RunId_Status_ContinuationRunRevision",
            table: "workflow_vnext_human_tasks",
            columns: new[] { "AccountId", "RunId", "Status", "ContinuationRunRevision" });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Indexes go first because each one covers ContinuationRunRevision, and dropping a column
        // that an index still references can fail.
        migrationBuilder.DropIndex(name: "IX_workflow_vnext_waits_AccountId_RunId_Status_ContinuationRunRevision", table: "workflow_vnext_waits");
        migrationBuilder.DropIndex(name: "IX_workflow_vnext_human_tasks_AccountId_RunId_Status_ContinuationRunRevision", table: "workflow_vnext_human_tasks");
        // Any continuation data stored in these columns is lost; running Up again restores only
        // empty columns.
        migrationBuilder.DropColumn(name: "ContinuationNodeId", table: "workflow_vnext_waits");
        migrationBuilder.DropColumn(name: "ContinuationInputJson", table: "workflow_vnext_waits");
        migrationBuilder.DropColumn(name: "ContinuationRunRevision", table: "workflow_vnext_waits");
        migrationBuilder.DropColumn(name: "ContinuationNodeId", table: "workflow_vnext_human_tasks");
        migrationBuilder.DropColumn(name: "ContinuationInputJson", table: "workflow_vnext_human_tasks");
        migrationBuilder.DropColumn(name: "ContinuationRunRevision", table: "workflow_vnext_human_tasks");
    }
}
