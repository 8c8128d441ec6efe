/*
 * Reverses a schema migration by dropping four workflow tables and removing the InputJson column
 * from workflow_runs.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

public partial class AddWorkflowStateAndActions : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "workflow_action_receipts");

        migrationBuilder.DropTable(name: "workflow_event_types");

        migrationBuilder.DropTable(name: "workflow_state_items");

        migrationBuilder.DropTable(name: "workflow_state_namespaces");

        // Existing workflow_runs rows are kept, but their InputJson values are discarded.
        migrationBuilder.DropColumn(name: "InputJson", table: "workflow_runs");
    }
}
