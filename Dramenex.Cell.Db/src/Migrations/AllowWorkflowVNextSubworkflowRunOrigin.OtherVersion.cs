/*
 * Widens the check constraint on workflow_vnext_workflow_runs.origin_kind so a run may record
 * 'Subworkflow' as its origin, and narrows it back on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    public partial class AllowWorkflowVNextSubworkflowRunOrigin : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint is dropped first so the new one can reuse its name, since both
            // carry the same constraint name.
            migrationBuilder.DropCheckConstraint("CK_workflow_vnext_workflow_runs_origin_kind", "workflow_vnext_workflow_runs");

            migrationBuilder.AddCheckConstraint("CK_workflow_vnext_workflow_runs_origin_kind", "workflow_vnext_workflow_runs", "origin_kind IN ('Manual', 'Trigger', 'Subscriber', 'Subworkflow', 'Replay', 'WorkflowSelf')");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint("CK_workflow_vnext_workflow_runs_origin_kind", "workflow_vnext_workflow_runs");

            // This restored list excludes 'Subworkflow', so rows stored with that origin no longer
            // satisfy it.
            migrationBuilder.AddCheckConstraint("CK_workflow_vnext_workflow_runs_origin_kind", "workflow_vnext_workflow_runs", "origin_kind IN ('Manual', 'Trigger', 'Subscriber', 'Replay', 'WorkflowSelf')");
        }
    }
}
