/*
 * Adds a table that records event deliveries, one row per account and delivery key, linking a
 * trigger and event to the run it produced. The table enforces identity formats in the database
 * through a check constraint. Two cascading foreign keys tie each row to a trigger and a run in
 * the same account.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20260923211627_Wn14WorkflowVNextEventRuntime")]
    public partial class WorkflowVNextEventRuntime : Migration
    {
        /// <summary>
        /// The referenced trigger and run tables must already exist when this runs, because both
        /// foreign keys point at them.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "workflow_vnext_event_deliveries",
                columns: table => new
                {
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    DeliveryKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    TriggerId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    EventId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Keys are unique per account, so inserting the same DeliveryKey twice for one
                    // account fails, while another account may reuse it.
                    table.PrimaryKey("PK_workflow_vnext_event_deliveries", x => new { x.AccountId, x.DeliveryKey });
                    // DeliveryKey must be exactly 64 characters. RunId must start with "wrun_" and
                    // be at least 6 long, so "wrun_a" passes and "wrun_" alone fails. CreatedAt
                    // must not be negative.
                    table.CheckConstraint("CK_workflow_vnext_event_deliveries_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"DeliveryKey\") = 64 AND length(\"TriggerId\") BETWEEN 8 AND 200 AND length(\"EventId\") BETWEEN 1 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND \"CreatedAt\" >= 0");
                    // AccountId sits in both keys, so a delivery can only reference a trigger in
                    // its own account. Deleting that trigger removes its deliveries.
                    table.ForeignKey(
                        name: "FK_workflow_vnext_event_deliveries_workflow_vnext_instance_triggers_AccountId_TriggerId",
                        columns: x => new { x.AccountId, x.TriggerId },
                        principalTable: "workflow_vnext_instance_triggers",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Cascade);
                    // Likewise, deleting the run removes its delivery rows.
                    table.ForeignKey(
                        name: "FK_workflow_vnext_event_deliveries_workflow_vnext_runs_AccountId_RunId",
                        columns: x => new { x.AccountId, x.RunId },
                        principalTable: "workflow_vnext_runs",
                        principalColumns: new[] { "AccountId", "Id" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
