/*
 * Widens the workflow_vnext_runs check constraint so TriggerKind may also be 'service-event',
 * keeping the Revision >= 1 rule; Down restores the four-value list.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261002168000_AllowWorkflowVNextServiceEventRunOrigin")]
public partial class AllowWorkflowVNextServiceEventRunOrigin : Migration
{
    private const string Constraint = "CK_workflow_vnext_runs_trigger";
    private const string Table = "workflow_vnext_runs";

    private const string PreviousSql = "\"TriggerKind\" IN ('manual', 'schedule', 'event', 'sub-workflow') AND \"Revision\" >= 1";
    private const string CurrentSql = "\"TriggerKind\" IN ('manual', 'schedule', 'event', 'sub-workflow', 'service-event') AND \"Revision\" >= 1";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The constraint is dropped first so the new expression can be added under the same name.
        migrationBuilder.DropCheckConstraint(Constraint, Table);
        migrationBuilder.AddCheckConstraint(Constraint, Table, CurrentSql);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back fails while any row still holds 'service-event', because the restored
        // constraint is checked against existing rows.
        migrationBuilder.DropCheckConstraint(Constraint, Table);
        migrationBuilder.AddCheckConstraint(Constraint, Table, PreviousSql);
    }
}
