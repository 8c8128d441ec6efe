/*
 * Rolls back the workflow agent event schema by dropping two tables: the deliveries table first,
 * then the subscriptions table, in that order.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

public sealed partial class AddWorkflowVNextAgentEventSubscriptions : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable("workflow_vnext_agent_event_deliveries");
        migrationBuilder.DropTable("workflow_vnext_agent_event_subscriptions");
    }
}
