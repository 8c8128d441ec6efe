/*
 * Adds scheduling storage to the workflow database. Up first adds an optional schedule JSON column
 * to the existing instance trigger table. It then creates a separate schedules table, one row per
 * schedule, and three indexes on it. Down undoes these steps in reverse order.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20261002160000_AddWorkflowVNextSchedules")]
    public partial class AddWorkflowVNextSchedules : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so trigger rows that already exist need no value. They keep
            // null until something writes a schedule for them.
            migrationBuilder.AddColumn<string>(
                name: "ScheduleJson",
                table: "workflow_vnext_instance_triggers",
                type: "TEXT",
                maxLength: 16000,
                nullable: true);

            // Unlike the trigger column, ScheduleJson is required here. NextFireAt, LastFireAt,
            // LastRunId and LeasedUntil are nullable, so a schedule row can exist before it has
            // fired or been leased. Times are stored as BIGINT numbers.
            migrationBuilder.CreateTable(
                name: "workflow_vnext_schedules",
                columns: table => new
                {
                    AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ScheduleId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    TriggerId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ScheduleJson = table.Column<string>(type: "TEXT", maxLength: 16000, nullable: false),
                    Timezone = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    MisfirePolicy = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    NextFireAt = table.Column<long>(type: "BIGINT", nullable: true),
                    LastFireAt = table.Column<long>(type: "BIGINT", nullable: true),
                    LastRunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    LeasedUntil = table.Column<long>(type: "BIGINT", nullable: true),
                    FireCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                    UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
                },
                constraints: table =>
                {
                });

            // This index is unique. The same ScheduleId may appear under different instances or
            // accounts, but inserting a second row with an identical AccountId, InstanceId and
            // ScheduleId fails.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_vnext_schedules_AccountId_InstanceId_ScheduleId",
                table: "workflow_vnext_schedules",
                columns: new[] { "AccountId", "InstanceId", "ScheduleId" },
                unique: true);

            // The column order lets one index serve queries that fix AccountId and Status and then
            // range or sort over NextFireAt.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_vnext_schedules_AccountId_Status_NextFireAt",
                table: "workflow_vnext_schedules",
                columns: new[] { "AccountId", "Status", "NextFireAt" });

            // Supports looking up the schedules that belong to a given account and version.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_vnext_schedules_AccountId_VersionId",
                table: "workflow_vnext_schedules",
                columns: new[] { "AccountId", "VersionId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its three indexes.
            migrationBuilder.DropTable(name: "workflow_vnext_schedules");
            // Any schedule JSON stored on trigger rows is lost when this column is dropped.
            migrationBuilder.DropColumn(name: "ScheduleJson", table: "workflow_vnext_instance_triggers");
        }
    }
}
