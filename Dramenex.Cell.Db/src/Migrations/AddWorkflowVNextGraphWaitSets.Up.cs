/*
 * Adds the table that stores wait-set rows for workflow vNext runs. Each row points to one run in
 * the same account and is removed when that run is deleted. Check constraints limit the Id format,
 * the allowed Status values, the wait count and the timestamp order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Creates the graph-owned wait-set table for workflow vNext runs.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261008113000_AddWorkflowVNextGraphWaitSets")]
public partial class AddWorkflowVNextGraphWaitSets : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // IterationId is the only nullable column. Status defaults to 'waiting', so an insert that
        // leaves it out starts in a state the state check accepts.
        migrationBuilder.CreateTable(
            name: "workflow_vnext_graph_wait_sets",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkflowRunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NodeId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NodeStateId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ActiveGroupId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                IterationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ResourceSetHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                ExpectedWaitCount = table.Column<int>(type: "INTEGER", nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false, defaultValue: "waiting"),
                CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                UpdatedAt = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_graph_wait_sets", row => row.Id);
                // This (AccountId, Id) alternate key lets a composite foreign key target a wait
                // set together with its account.
                table.UniqueConstraint("AK_workflow_vnext_graph_wait_sets_AccountId_Id", row => new { row.AccountId, row.Id });
                // The Id must start with 'wgset_' and have at least one more character. 'wgset_a'
                // has length 7 and passes, while 'wgset_' alone has length 6 and fails.
                table.CheckConstraint(
                    "CK_wf_vnext_graph_wait_sets_identity",
                    "length(\"Id\") BETWEEN 7 AND 200 AND substr(\"Id\", 1, 6) = 'wgset_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                // An ExpectedWaitCount of 0 or 257 is rejected. UpdatedAt may equal CreatedAt but
                // never be earlier.
                table.CheckConstraint(
                    "CK_wf_vnext_graph_wait_sets_state",
                    "\"Status\" IN ('waiting', 'resuming', 'resumed', 'cancelled', 'superseded', 'completed') AND \"ExpectedWaitCount\" BETWEEN 1 AND 256 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Pairing AccountId with RunId means the row can only reference a run in the same
                // account. Deleting that run deletes its wait sets.
                table.ForeignKey(
                    name: "FK_wf_vnext_graph_wait_run",
                    columns: row => new { row.AccountId, row.RunId },
                    principalTable: "workflow_vnext_runs",
                    principalColumns: new[] { "AccountId", "Id" },
                    onUpdate: ReferentialAction.NoAction,
                    onDelete: ReferentialAction.Cascade);
            });
    }
}
