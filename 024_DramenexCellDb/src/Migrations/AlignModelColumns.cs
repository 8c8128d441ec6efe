using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Adds the command_executions columns the model holds and the built AddCommandExecutions piece
/// lacks (its Designer holds them) and the execution resource occupancy columns the model configures, and creates the vNext schedule and event delivery tables
/// again in the shape the model holds: the built pieces created them in another version (no Id
/// key for schedules; an Id key and no DeliveryKey for deliveries).
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261018120000_AlignModelColumns")]
public sealed class AlignModelColumns : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<bool>(name: "CancelRequested", table: "command_executions", type: "INTEGER", nullable: false, defaultValue: false);
        migrationBuilder.AddColumn<string>(name: "ClaimId", table: "command_executions", type: "TEXT", maxLength: 200, nullable: true);
        migrationBuilder.AddColumn<long>(name: "ClaimLeaseExpiresAt", table: "command_executions", type: "BIGINT", nullable: true);
        migrationBuilder.AddColumn<string>(name: "ErrorCode", table: "command_executions", type: "TEXT", maxLength: 100, nullable: true);
        migrationBuilder.AddColumn<bool>(name: "OutputTruncated", table: "command_executions", type: "INTEGER", nullable: false, defaultValue: false);
        migrationBuilder.AddColumn<string>(name: "PrincipalId", table: "command_executions", type: "TEXT", maxLength: 200, nullable: true);
        migrationBuilder.AddColumn<string>(name: "SessionId", table: "command_executions", type: "TEXT", maxLength: 200, nullable: true);
        migrationBuilder.CreateIndex(
            name: "IX_command_executions_AccountId_MachineId_State_ClaimLeaseExpiresAt",
            table: "command_executions",
            columns: new[] { "AccountId", "MachineId", "State", "ClaimLeaseExpiresAt" });

        migrationBuilder.AddColumn<long>(name: "ReleasedAt", table: "execution_resource_occupancies", type: "BIGINT", nullable: true);
        migrationBuilder.AddColumn<string>(name: "ResourceIdentityDigest", table: "execution_resource_occupancies", type: "TEXT", maxLength: 128, nullable: true);

        migrationBuilder.DropTable(name: "workflow_vnext_schedules");
        migrationBuilder.CreateTable(
            name: "workflow_vnext_schedules",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                VersionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ScheduleId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ScheduleJson = table.Column<string>(type: "TEXT", maxLength: 16000, nullable: false),
                DefinitionHash = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                FenceGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                NextFireAt = table.Column<long>(type: "BIGINT", nullable: true),
                LastFireAt = table.Column<long>(type: "BIGINT", nullable: true),
                LeaseOwner = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                LeaseExpiresAt = table.Column<long>(type: "BIGINT", nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_schedules", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_schedules_AccountId_Id", x => new { x.AccountId, x.Id });
                table.CheckConstraint("CK_workflow_vnext_schedules_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wsked_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 6 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_' AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_' AND length(\"ScheduleId\") BETWEEN 1 AND 200 AND length(\"DefinitionHash\") BETWEEN 1 AND 80");
                table.CheckConstraint("CK_workflow_vnext_schedules_state", "\"Status\" IN ('enabled', 'paused', 'disabled') AND \"FenceGeneration\" >= 0 AND (\"NextFireAt\" IS NULL OR \"NextFireAt\" >= 0) AND (\"LastFireAt\" IS NULL OR \"LastFireAt\" >= 0) AND (\"LeaseExpiresAt\" IS NULL OR \"LeaseExpiresAt\" >= 0) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                table.ForeignKey(
                    name: "FK_workflow_vnext_schedules_instance",
                    columns: x => new { x.AccountId, x.InstanceId },
                    principalTable: "workflow_vnext_instances",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_vnext_schedules_version",
                    columns: x => new { x.AccountId, x.VersionId },
                    principalTable: "workflow_vnext_published_versions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Restrict);
            });
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_schedules_AccountId_InstanceId_ScheduleId",
            table: "workflow_vnext_schedules",
            columns: new[] { "AccountId", "InstanceId", "ScheduleId" },
            unique: true);
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_schedules_AccountId_Status_NextFireAt",
            table: "workflow_vnext_schedules",
            columns: new[] { "AccountId", "Status", "NextFireAt" });
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_schedules_AccountId_VersionId",
            table: "workflow_vnext_schedules",
            columns: new[] { "AccountId", "VersionId" });

        migrationBuilder.DropTable(name: "workflow_vnext_event_deliveries");
        migrationBuilder.CreateTable(
            name: "workflow_vnext_event_deliveries",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                DeliveryKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                TriggerId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                EventId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_event_deliveries", x => new { x.AccountId, x.DeliveryKey });
                table.CheckConstraint("CK_workflow_vnext_event_deliveries_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"DeliveryKey\") = 64 AND length(\"TriggerId\") BETWEEN 8 AND 200 AND length(\"EventId\") BETWEEN 1 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_' AND \"CreatedAt\" >= 0");
                table.ForeignKey(
                    name: "FK_workflow_vnext_event_deliveries_workflow_vnext_instance_triggers_AccountId_TriggerId",
                    columns: x => new { x.AccountId, x.TriggerId },
                    principalTable: "workflow_vnext_instance_triggers",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_vnext_event_deliveries_workflow_vnext_runs_AccountId_RunId",
                    columns: x => new { x.AccountId, x.RunId },
                    principalTable: "workflow_vnext_runs",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_event_deliveries_AccountId_RunId",
            table: "workflow_vnext_event_deliveries",
            columns: new[] { "AccountId", "RunId" });
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_event_deliveries_AccountId_TriggerId_CreatedAt",
            table: "workflow_vnext_event_deliveries",
            columns: new[] { "AccountId", "TriggerId", "CreatedAt" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex(name: "IX_command_executions_AccountId_MachineId_State_ClaimLeaseExpiresAt", table: "command_executions");
        foreach (var column in new[] { "CancelRequested", "ClaimId", "ClaimLeaseExpiresAt", "ErrorCode", "OutputTruncated", "PrincipalId", "SessionId" })
            migrationBuilder.DropColumn(name: column, table: "command_executions");
        migrationBuilder.DropColumn(name: "ReleasedAt", table: "execution_resource_occupancies");
        migrationBuilder.DropColumn(name: "ResourceIdentityDigest", table: "execution_resource_occupancies");
        migrationBuilder.DropTable(name: "workflow_vnext_schedules");
        migrationBuilder.DropTable(name: "workflow_vnext_event_deliveries");
    }
}
