/*
 * Rolls back the workflow trigger migration by dropping its two tables, deliveries first, then
 * triggers.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

/// <summary>Workflow triggers.</summary>
[DbContext(typeof(CellDbContext))]
[Migration("20260903150000_AddWorkflowTriggers")]
public partial class AddWorkflowTriggers : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // These names must match the created tables exactly, or the drop fails during rollback.
        migrationBuilder.DropTable(name: "workflow_trigger_deliveries");
        migrationBuilder.DropTable(name: "workflow_triggers");
    }
}
