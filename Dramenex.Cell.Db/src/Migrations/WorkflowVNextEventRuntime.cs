/*
 * Adds nullable lease columns to the workflow_vnext_runs table and creates a
 * workflow_vnext_event_deliveries table with two composite indexes. Down undoes both changes,
 * dropping the new table before removing the added columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260923211627_Wn14WorkflowVNextEventRuntime")]
    public partial class WorkflowVNextEventRuntime : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing run rows need no default value and simply hold
            // null until code writes a value.
            migrationBuilder.AddColumn<long>(
                name: "ExecutionLeaseExpiresAt",
                table: "workflow_vnext_runs",
                type: "BIGINT",
                nullable: true);

            // This column is also nullable, and its values may be at most 200 characters long.
            migrationBuilder.AddColumn<string>(
                name: "ExecutionOwner",
                table: "workflow_vnext_runs",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // Every column is required, and Id alone is the primary key. That key rejects a second
            // row with the same Id.
            migrationBuilder.CreateTable(
                name: "workflow_vnext_event_deliveries",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    TriggerId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    EventKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_workflow_vnext_event_deliveries", x => x.Id));

            // The index leads with AccountId, so it serves lookups by account and run together as
            // well as lookups by account alone.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_vnext_event_deliveries_AccountId_RunId",
                table: "workflow_vnext_event_deliveries",
                columns: new[] { "AccountId", "RunId" });

            // With the columns ordered AccountId, TriggerId, CreatedAt, a query filtered on
            // account and trigger can read the matching rows already sorted by CreatedAt.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_vnext_event_deliveries_AccountId_TriggerId_CreatedAt",
                table: "workflow_vnext_event_deliveries",
                columns: new[] { "AccountId", "TriggerId", "CreatedAt" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its two indexes and every stored delivery row.
            migrationBuilder.DropTable(
                name: "workflow_vnext_event_deliveries");

            // Dropping these columns discards any values already stored in them.
            migrationBuilder.DropColumn(
                name: "ExecutionLeaseExpiresAt",
                table: "workflow_vnext_runs");

            migrationBuilder.DropColumn(
                name: "ExecutionOwner",
                table: "workflow_vnext_runs");
        }
    }
}
