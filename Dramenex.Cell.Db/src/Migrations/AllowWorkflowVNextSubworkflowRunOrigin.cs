/*
 * Replaces the trigger check constraint on the runs table so TriggerKind may also be
 * 'sub-workflow'; Up installs the wider rule and Down restores the earlier one.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
[DbContext(typeof(CellDbContext))]
[Migration("20261002167000_AllowWorkflowVNextSubworkflowRunOrigin")]
public partial class AllowWorkflowVNextSubworkflowRunOrigin : Migration
{
    private const string Constraint = "CK_workflow_vnext_runs_trigger";
    private const string Table = "workflow_vnext_runs";
    /// <summary>
    /// Both expressions keep the same Revision rule and differ only by 'sub-workflow' in the
    /// TriggerKind list.
    /// </summary>
    private const string PreviousSql =
        "\"TriggerKind\" IN ('manual', 'schedule', 'event') AND \"Revision\" >= 1";
    private const string CurrentSql =
        "\"TriggerKind\" IN ('manual', 'schedule', 'event', 'sub-workflow') AND \"Revision\" >= 1";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The old check is dropped first so its name is free when the new one is added.
        migrationBuilder.DropCheckConstraint(Constraint, Table);
        migrationBuilder.AddCheckConstraint(Constraint, Table, CurrentSql);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Re-adding the narrower check validates existing rows, so it fails if any run already has
        // TriggerKind 'sub-workflow'.
        migrationBuilder.DropCheckConstraint(Constraint, Table);
        migrationBuilder.AddCheckConstraint(Constraint, Table, PreviousSql);
    }
}
