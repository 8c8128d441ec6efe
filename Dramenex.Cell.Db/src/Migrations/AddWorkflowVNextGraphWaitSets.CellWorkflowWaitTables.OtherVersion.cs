/*
 * Adds wait-tracking storage for workflow nodes: two nullable 19-digit integer columns on
 * cell_workflow_nodes, and three new tables for wait sets, wait items and wait conditions. Every
 * row in the new tables belongs to one workflow node and one workflow execution. Wait items, and
 * wait conditions that carry a stage execution id, also point at a row in
 * cell_workflow_stage_executions. Up creates the tables before the indexes that name them, and
 * Down removes the tables and then the two columns.
 */
using System;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261008113000_AddWorkflowVNextGraphWaitSets")]
public partial class AddWorkflowVNextGraphWaitSets : Migration
{
    /// <summary>
    /// Steps run in order: columns, then tables, then indexes. Each CreateIndex needs its table to
    /// exist already, so the indexes come last.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so existing node rows get NULL and no default value is needed.
        // number(19,0) holds whole numbers of up to 19 digits and maps to decimal on the C# side.
        migrationBuilder.AddColumn<decimal>(
            name: "ContinueAfterTotal",
            table: "cell_workflow_nodes",
            type: "number(19,0)",
            nullable: true);

        migrationBuilder.AddColumn<decimal>(
            name: "ContinueAfterUnresolved",
            table: "cell_workflow_nodes",
            type: "number(19,0)",
            nullable: true);

        // The primary key is WorkflowNodeId, which is also a foreign key to cell_workflow_nodes.
        // So each node row has at most one wait set.
        migrationBuilder.CreateTable(
            name: "cell_workflow_wait_sets",
            columns: table => new
            {
                WorkflowNodeId = table.Column<Guid>(type: "RAW(16)", nullable: false),
                WorkflowExecutionId = table.Column<Guid>(type: "RAW(16)", nullable: false),
                NodeId = table.Column<string>(type: "NVARCHAR2(2000)", maxLength: 2000, nullable: false),
                Mode = table.Column<int>(type: "NUMBER(10)", nullable: false),
                GroupCount = table.Column<int>(type: "NUMBER(10)", nullable: false),
                ContinueAfter = table.Column<int>(type: "NUMBER(10)", nullable: true),
                ContinueAfterSatisfied = table.Column<bool>(type: "NUMBER(1)", nullable: false),
                ContinueGroupCount = table.Column<int>(type: "NUMBER(10)", nullable: true),
                Status = table.Column<int>(type: "NUMBER(10)", nullable: false),
                Version = table.Column<int>(type: "NUMBER(10)", nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "TIMESTAMP WITH TIME ZONE", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "TIMESTAMP WITH TIME ZONE", nullable: false)
            },
            constraints: table =>
            {
                // The key and the node foreign key use the same column, so a wait set can't exist
                // without its node row.
                table.PrimaryKey("PK_cell_workflow_wait_sets", x => x.WorkflowNodeId);
                // Cascade means deleting an execution also deletes its wait sets. The node foreign
                // key below cascades in the same way, so either parent's deletion removes the row.
                table.ForeignKey(
                    name: "FK_cell_workflow_wait_sets_cell_workflow_executions_WorkflowExecutionId",
                    column: x => x.WorkflowExecutionId,
                    principalTable: "cell_workflow_executions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_cell_workflow_wait_sets_cell_workflow_nodes_WorkflowNodeId",
                    column: x => x.WorkflowNodeId,
                    principalTable: "cell_workflow_nodes",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Wait items get their own Guid key. Their position within a node is enforced separately
        // by the unique index on (WorkflowNodeId, GroupIndex, ItemIndex).
        migrationBuilder.CreateTable(
            name: "cell_workflow_wait_items",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "RAW(16)", nullable: false),
                WorkflowNodeId = table.Column<Guid>(type: "RAW(16)", nullable: false),
                WorkflowExecutionId = table.Column<Guid>(type: "RAW(16)", nullable: false),
                GroupIndex = table.Column<int>(type: "NUMBER(10)", nullable: false),
                ItemIndex = table.Column<int>(type: "NUMBER(10)", nullable: false),
                NodeId = table.Column<string>(type: "NVARCHAR2(2000)", maxLength: 2000, nullable: false),
                OutputAlias = table.Column<string>(type: "NVARCHAR2(2000)", maxLength: 2000, nullable: true),
                RequiredStageExecutionId = table.Column<Guid>(type: "RAW(16)", nullable: false),
                Status = table.Column<int>(type: "NUMBER(10)", nullable: false),
                OutputExternalRef = table.Column<int>(type: "NUMBER(10)", nullable: true),
                TerminalErrorCode = table.Column<string>(type: "NVARCHAR2(2000)", maxLength: 2000, nullable: true),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "TIMESTAMP WITH TIME ZONE", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "TIMESTAMP WITH TIME ZONE", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_cell_workflow_wait_items", x => x.Id);
                table.ForeignKey(
                    name: "FK_cell_workflow_wait_items_cell_workflow_executions_WorkflowExecutionId",
                    column: x => x.WorkflowExecutionId,
                    principalTable: "cell_workflow_executions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_cell_workflow_wait_items_cell_workflow_nodes_WorkflowNodeId",
                    column: x => x.WorkflowNodeId,
                    principalTable: "cell_workflow_nodes",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Restrict blocks deleting a stage execution while any wait item still references
                // it. Here RequiredStageExecutionId is non-nullable, so every wait item names one.
                table.ForeignKey(
                    name: "FK_cell_workflow_wait_items_cell_workflow_stage_executions_RequiredStageExecutionId",
                    column: x => x.RequiredStageExecutionId,
                    principalTable: "cell_workflow_stage_executions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // This table has an Id column, but Id is not the key. Rows are identified by node, group
        // and condition position instead.
        migrationBuilder.CreateTable(
            name: "cell_workflow_wait_conditions",
            columns: table => new
            {
                WorkflowNodeId = table.Column<Guid>(type: "RAW(16)", nullable: false),
                GroupIndex = table.Column<int>(type: "NUMBER(10)", nullable: false),
                ConditionIndex = table.Column<int>(type: "NUMBER(10)", nullable: false),
                Id = table.Column<Guid>(type: "RAW(16)", nullable: false),
                WorkflowExecutionId = table.Column<Guid>(type: "RAW(16)", nullable: false),
                ConditionKind = table.Column<int>(type: "NUMBER(10)", nullable: false),
                WaitItemIndex = table.Column<int>(type: "NUMBER(10)", nullable: true),
                RequiredStageExecutionId = table.Column<Guid>(type: "RAW(16)", nullable: true),
                Status = table.Column<int>(type: "NUMBER(10)", nullable: false),
                OutputExternalRef = table.Column<int>(type: "NUMBER(10)", nullable: true),
                TerminalErrorCode = table.Column<string>(type: "NVARCHAR2(2000)", maxLength: 2000, nullable: true),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "TIMESTAMP WITH TIME ZONE", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "TIMESTAMP WITH TIME ZONE", nullable: false)
            },
            constraints: table =>
            {
                // The composite key allows one row per position. For example, (node A, group 0,
                // condition 0) and (node A, group 0, condition 1) can coexist, but a second row at
                // (A, 0, 1) is rejected. Because the key leads with WorkflowNodeId, it also serves
                // lookups by node.
                table.PrimaryKey("PK_cell_workflow_wait_conditions", x => new { x.WorkflowNodeId, x.GroupIndex, x.ConditionIndex });
                table.ForeignKey(
                    name: "FK_cell_workflow_wait_conditions_cell_workflow_executions_WorkflowExecutionId",
                    column: x => x.WorkflowExecutionId,
                    principalTable: "cell_workflow_executions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_cell_workflow_wait_conditions_cell_workflow_nodes_WorkflowNodeId",
                    column: x => x.WorkflowNodeId,
                    principalTable: "cell_workflow_nodes",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // RequiredStageExecutionId is nullable in this table. The Restrict rule is checked
                // only for rows that carry a value; rows with NULL are not tied to any stage
                // execution.
                table.ForeignKey(
                    name: "FK_cell_workflow_wait_conditions_cell_workflow_stage_executions_RequiredStageExecutionId",
                    column: x => x.RequiredStageExecutionId,
                    principalTable: "cell_workflow_stage_executions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // This index is not unique, so the table itself does not stop several wait sets from
        // sharing an execution and NodeId. Uniqueness per row comes from the WorkflowNodeId key.
        migrationBuilder.CreateIndex(
            name: "IX_cell_workflow_wait_sets_WorkflowExecutionId_NodeId",
            table: "cell_workflow_wait_sets",
            columns: new[] { "WorkflowExecutionId", "NodeId" });

        // Serves queries that filter wait sets of one execution by Status.
        migrationBuilder.CreateIndex(
            name: "IX_cell_workflow_wait_sets_WorkflowExecutionId_Status",
            table: "cell_workflow_wait_sets",
            columns: new[] { "WorkflowExecutionId", "Status" });

        // This single-column index covers lookups by stage execution alone, including the Restrict
        // check when a stage execution is deleted. The composite index below leads with
        // WorkflowExecutionId, so it can't serve those lookups.
        migrationBuilder.CreateIndex(
            name: "IX_cell_workflow_wait_items_RequiredStageExecutionId",
            table: "cell_workflow_wait_items",
            column: "RequiredStageExecutionId");

        // Serves lookups of wait items by execution, or by execution and stage execution together.
        migrationBuilder.CreateIndex(
            name: "IX_cell_workflow_wait_items_WorkflowExecutionId_RequiredStageExecutionId",
            table: "cell_workflow_wait_items",
            columns: new[] { "WorkflowExecutionId", "RequiredStageExecutionId" });

        // Because this index is unique, inserting a second item at the same node, group and item
        // index fails.
        migrationBuilder.CreateIndex(
            name: "IX_cell_workflow_wait_items_WorkflowNodeId_GroupIndex_ItemIndex",
            table: "cell_workflow_wait_items",
            columns: new[] { "WorkflowNodeId", "GroupIndex", "ItemIndex" },
            unique: true);

        // This has the same role as the wait-item index on RequiredStageExecutionId. Rows with a
        // NULL value are still stored, but no stage execution refers to them.
        migrationBuilder.CreateIndex(
            name: "IX_cell_workflow_wait_conditions_RequiredStageExecutionId",
            table: "cell_workflow_wait_conditions",
            column: "RequiredStageExecutionId");

        // Serves queries for the conditions of one execution, optionally narrowed to a single
        // stage execution.
        migrationBuilder.CreateIndex(
            name: "IX_cell_workflow_wait_conditions_WorkflowExecutionId_RequiredStageExecutionId",
            table: "cell_workflow_wait_conditions",
            columns: new[] { "WorkflowExecutionId", "RequiredStageExecutionId" });
    }

    /// <summary>
    /// Dropping a table also removes its indexes and foreign keys. All rows in the three tables are
    /// lost, as are the values in the two node columns.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The three new tables have no foreign keys between each other, so the order of these
        // drops is not forced by constraints.
        migrationBuilder.DropTable(
            name: "cell_workflow_wait_conditions");

        migrationBuilder.DropTable(
            name: "cell_workflow_wait_items");

        migrationBuilder.DropTable(
            name: "cell_workflow_wait_sets");

        // Columns are dropped after the tables, reversing Up. The values stored in them are
        // discarded.
        migrationBuilder.DropColumn(
            name: "ContinueAfterTotal",
            table: "cell_workflow_nodes");

        // This is the last step of the rollback. After it, cell_workflow_nodes has the shape it
        // had before Up.
        migrationBuilder.DropColumn(
            name: "ContinueAfterUnresolved",
            table: "cell_workflow_nodes");
    }
}
