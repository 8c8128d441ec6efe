using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Creates the tasks table the model holds (CellTask), which an execution-environment lifecycle
/// action writes, and the command_executions RemoteManagementAuthority column the durable
/// execution store reads.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261019120000_AddExecutionEnvironmentTasks")]
public sealed class AddExecutionEnvironmentTasks : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Only Id is the key, and this table has no foreign keys or check constraints, so no row
        // links to an account or environment here.
        migrationBuilder.CreateTable(
            name: "tasks",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", nullable: false),
                AccountId = table.Column<string>(type: "TEXT", nullable: false),
                ExecutionEnvironmentId = table.Column<string>(type: "TEXT", nullable: true),
                Type = table.Column<string>(type: "TEXT", nullable: false),
                State = table.Column<string>(type: "TEXT", nullable: false),
                AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                ClaimGeneration = table.Column<string>(type: "TEXT", nullable: false),
                Progress = table.Column<int>(type: "INTEGER", nullable: false),
                MessagesJson = table.Column<string>(type: "TEXT", nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                LeaseExpiresAt = table.Column<long>(type: "BIGINT", nullable: true),
            },
            constraints: table => table.PrimaryKey("PK_tasks", x => x.Id));
        // It is nullable, so existing execution rows stay valid without a value.
        migrationBuilder.AddColumn<string>(name: "RemoteManagementAuthority", table: "command_executions", type: "TEXT", nullable: true);
    }

    /// <summary>
    /// Down undoes the two steps in reverse order.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(name: "RemoteManagementAuthority", table: "command_executions");
        migrationBuilder.DropTable(name: "tasks");
    }
}
