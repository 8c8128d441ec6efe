/*
 * Extends the workflow run schema with columns for tracking automation on approvals, stages and
 * steps, and adds a table holding an optional approval SLA timeout for each pair of run and stage
 * template. Up adds the columns first, then creates the new table with its foreign keys and index.
 * Down reverses every step: it drops the table first, then the columns, and the data in them is
 * lost. Each non-nullable column gets a default, so rows that already exist receive false or 0
 * when the column is added.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20261002160000_AddWorkflowVNextSchedules")]
    public class AddWorkflowVNextSchedules : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills this flag on every existing approval row, which lets the
            // column be NOT NULL on a populated table.
            migrationBuilder.AddColumn<bool>(
                name: "IsAutomated",
                table: "workflow_run_stage_approvals",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Existing stages start with a total of 0.
            migrationBuilder.AddColumn<int>(
                name: "AutomatedTotal",
                table: "workflow_run_stages",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // This counter and the next two all start at 0 on existing steps, so their counts run
            // only from this migration onward.
            migrationBuilder.AddColumn<int>(
                name: "AutomatedPolicyErrorCount",
                table: "workflow_run_stage_steps",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AutomationAttempt",
                table: "workflow_run_stage_steps",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AutomationErrorCount",
                table: "workflow_run_stage_steps",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Nullable, so existing steps and steps never attempted hold null rather than a
            // made-up timestamp.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "LastAutomationAttemptAt",
                table: "workflow_run_stage_steps",
                type: "timestamp with time zone",
                nullable: true);

            // Null on every existing step and on steps without a recorded error.
            migrationBuilder.AddColumn<string>(
                name: "LastAutomationError",
                table: "workflow_run_stage_steps",
                type: "text",
                nullable: true);

            // CreatedAt and UpdatedAt are required and have no default, so every insert must
            // supply them; ApprovalSlaTimeoutAt may stay null.
            migrationBuilder.CreateTable(
                name: "workflow_sla_snooze_anchors",
                columns: table => new
                {
                    WorkflowRunOid = table.Column<Guid>(type: "uuid", nullable: false),
                    StageTemplateOid = table.Column<Guid>(type: "uuid", nullable: false),
                    ApprovalSlaTimeoutAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows at most one anchor per run and stage template, and
                    // because WorkflowRunOid comes first, its index also serves lookups by run
                    // alone.
                    table.PrimaryKey("PK_workflow_sla_snooze_anchors", x => new { x.WorkflowRunOid, x.StageTemplateOid });
                    // With cascade, deleting a schedule template deletes every anchor that refers
                    // to it.
                    table.ForeignKey(
                        name: "FK_workflow_sla_snooze_anchors_workflow_stage_schedule_template~",
                        column: x => x.StageTemplateOid,
                        principalTable: "workflow_stage_schedule_templates",
                        principalColumn: "StageTemplateOid",
                        onDelete: ReferentialAction.Cascade);
                    // With cascade, deleting a workflow run deletes its anchors too.
                    table.ForeignKey(
                        name: "FK_workflow_sla_snooze_anchors_workflow_runs_WorkflowRunOid",
                        column: x => x.WorkflowRunOid,
                        principalTable: "workflow_runs",
                        principalColumn: "WorkflowRunOid",
                        onDelete: ReferentialAction.Cascade);
                });

            // The primary key leads with WorkflowRunOid, so this separate index covers lookups and
            // cascade deletes keyed on StageTemplateOid alone.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_sla_snooze_anchors_StageTemplateOid",
                table: "workflow_sla_snooze_anchors",
                column: "StageTemplateOid");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its keys and index, so Down needs no separate steps
            // for them.
            migrationBuilder.DropTable(
                name: "workflow_sla_snooze_anchors");

            // The columns no longer exist after this, so nothing stored in them can be recovered
            // by running Up again.
            migrationBuilder.DropColumn(
                name: "IsAutomated",
                table: "workflow_run_stage_approvals");

            migrationBuilder.DropColumn(
                name: "AutomatedTotal",
                table: "workflow_run_stages");

            migrationBuilder.DropColumn(
                name: "AutomatedPolicyErrorCount",
                table: "workflow_run_stage_steps");

            migrationBuilder.DropColumn(
                name: "AutomationAttempt",
                table: "workflow_run_stage_steps");

            migrationBuilder.DropColumn(
                name: "AutomationErrorCount",
                table: "workflow_run_stage_steps");

            migrationBuilder.DropColumn(
                name: "LastAutomationAttemptAt",
                table: "workflow_run_stage_steps");

            migrationBuilder.DropColumn(
                name: "LastAutomationError",
                table: "workflow_run_stage_steps");
        }
    }
}
