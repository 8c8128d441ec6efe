/*
 * Widens the allowed TimeoutMs range on command_executions from 1–600000 ms (10 minutes) to
 * 1–900000 ms (15 minutes) by replacing its check constraint; Down restores the old cap.
 */
namespace Dramenex.Cell.Db.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20260929052259_ExtendCommandExecutionTimeoutLimit")]
public partial class ExtendCommandExecutionTimeoutLimit : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The old constraint is dropped first so the new one can reuse the same name.
        migrationBuilder.DropCheckConstraint(
            name: "CK_command_executions_timeout",
            table: "command_executions");

        migrationBuilder.AddCheckConstraint(
            name: "CK_command_executions_timeout",
            table: "command_executions",
            sql: "\"TimeoutMs\" BETWEEN 1 AND 900000");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropCheckConstraint(
            name: "CK_command_executions_timeout",
            table: "command_executions");

        // Rows stored with timeouts above 600000 under Up's wider range can make this restore
        // fail.
        migrationBuilder.AddCheckConstraint(
            name: "CK_command_executions_timeout",
            table: "command_executions",
            sql: "\"TimeoutMs\" BETWEEN 1 AND 600000");
    }
}
