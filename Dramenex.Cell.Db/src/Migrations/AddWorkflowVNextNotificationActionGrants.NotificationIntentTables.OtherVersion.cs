/*
 * An Entity Framework Core migration on CellDbContext that adds three SQL Server tables:
 * notification intents, satisfaction records and validation grants, each with its indexes. Down
 * removes them again. Each intent has a unique idempotency key and may point at a workflow
 * instance and a task. Each satisfaction row links a workflow instance to an intent id. Grants
 * belong to an intent and are deleted with it. Up must create the intents table before the grants
 * table, whose foreign key points at it, and Down must drop the grants table before the intents
 * table. Every table takes its Id default from the shared sequence [dbo].[wf_ids].
 */
using System;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20260919200245_AddWorkflowVNextNotificationActionGrants")]
    public partial class AddWorkflowVNextNotificationActionGrants : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id defaults to the next value of the wf_ids sequence, so inserts may leave it out.
            // workflowInstanceId and taskId are nullable, so an intent can exist with neither an
            // instance nor a task.
            migrationBuilder.CreateTable(
                name: "wf_notification_intents",
                columns: table => new
                {
                    Id = table.Column<decimal>(type: "numeric(20,0)", nullable: false, defaultValueSql: "(next value for [dbo].[wf_ids])"),
                    idempotencyKey = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    requestFingerprint = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    definitionKey = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    version = table.Column<int>(type: "int", nullable: false),
                    workflowInstanceId = table.Column<decimal>(type: "numeric(20,0)", nullable: true),
                    taskId = table.Column<decimal>(type: "numeric(20,0)", nullable: true),
                    notificationCode = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    notificationVersion = table.Column<int>(type: "int", nullable: false),
                    notificationDefinitionFingerprint = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    recipientLogin = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    via = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    eventName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    state = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    certainty = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    observedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    reasonCode = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    correlationId = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    resultFingerprint = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    createdAtUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    // No onDelete is given for either foreign key, so the database rejects
                    // deleting an instance or task while an intent still references it.
                    table.PrimaryKey("PK_wf_notification_intents", x => x.Id);
                    // The principal column here is lowercase id, while the grants table further
                    // down references this table's Id.
                    table.ForeignKey(
                        name: "FK_wf_notification_intents_wf_instances_workflowInstanceId",
                        column: x => x.workflowInstanceId,
                        principalTable: "wf_instances",
                        principalColumn: "id");
                    table.ForeignKey(
                        name: "FK_wf_notification_intents_wf_tasks_taskId",
                        column: x => x.taskId,
                        principalTable: "wf_tasks",
                        principalColumn: "id");
                });

            // intentId has no foreign key constraint here, so the database does not check it
            // against wf_notification_intents. Only workflowInstanceId is enforced.
            migrationBuilder.CreateTable(
                name: "wf_notification_satisfactions",
                columns: table => new
                {
                    Id = table.Column<decimal>(type: "numeric(20,0)", nullable: false, defaultValueSql: "(next value for [dbo].[wf_ids])"),
                    workflowInstanceId = table.Column<decimal>(type: "numeric(20,0)", nullable: false),
                    intentId = table.Column<decimal>(type: "numeric(20,0)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_wf_notification_satisfactions", x => x.Id);
                    // Cascade means that deleting a workflow instance also deletes all of its
                    // satisfaction rows.
                    table.ForeignKey(
                        name: "FK_wf_notification_satisfactions_wf_instances_workflowInstanceId",
                        column: x => x.workflowInstanceId,
                        principalTable: "wf_instances",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Grant lifecycle columns such as consumedAt, supersededAt and revokedAt are nullable
            // and only set when that event happens. state holds at most 16 characters.
            migrationBuilder.CreateTable(
                name: "wf_notification_validation_grants",
                columns: table => new
                {
                    Id = table.Column<decimal>(type: "numeric(20,0)", nullable: false, defaultValueSql: "(next value for [dbo].[wf_ids])"),
                    intentId = table.Column<decimal>(type: "numeric(20,0)", nullable: false),
                    configHash = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    issuedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    expiresAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    consumedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    consumedByOperation = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    supersededAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    revokedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    state = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_wf_notification_validation_grants", x => x.Id);
                    // Cascade means that deleting an intent also deletes its grants. This
                    // constraint is the reason the intents table has to exist before this one.
                    table.ForeignKey(
                        name: "FK_wf_notification_validation_grants_wf_notification_intents_intentId",
                        column: x => x.intentId,
                        principalTable: "wf_notification_intents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A unique key lets a repeated request with the same idempotencyKey fail on insert
            // instead of creating a second intent row.
            migrationBuilder.CreateIndex(
                name: "IX_wf_notification_intents_idempotencyKey",
                table: "wf_notification_intents",
                column: "idempotencyKey",
                unique: true);

            // This non-unique index speeds up lookups and foreign key checks by task.
            migrationBuilder.CreateIndex(
                name: "IX_wf_notification_intents_taskId",
                table: "wf_notification_intents",
                column: "taskId");

            // This non-unique index speeds up lookups and foreign key checks by workflow instance.
            migrationBuilder.CreateIndex(
                name: "IX_wf_notification_intents_workflowInstanceId",
                table: "wf_notification_intents",
                column: "workflowInstanceId");

            // The unique pair allows at most one satisfaction row per intent within one instance.
            // For example, inserting (7, 42) twice fails on the second insert.
            migrationBuilder.CreateIndex(
                name: "IX_wf_notification_satisfactions_workflowInstanceId_intentId",
                table: "wf_notification_satisfactions",
                columns: new[] { "workflowInstanceId", "intentId" },
                unique: true);

            // The filter puts only rows with state 'active' into this unique index, so an intent
            // can have at most one active grant but any number in other states. For example, a
            // second active grant for intent 5 is rejected until the first one changes state.
            migrationBuilder.CreateIndex(
                name: "IX_wf_notification_validation_grants_intentId_state",
                table: "wf_notification_validation_grants",
                columns: new[] { "intentId", "state" },
                unique: true,
                filter: "[state] = N'active'");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This table has no foreign key to the other two, so it can be dropped first.
            migrationBuilder.DropTable(
                name: "wf_notification_satisfactions");

            // Grants reference intents, so this table has to go before wf_notification_intents.
            migrationBuilder.DropTable(
                name: "wf_notification_validation_grants");

            // The intents table is dropped last, once nothing in this migration references it.
            migrationBuilder.DropTable(
                name: "wf_notification_intents");
        }
    }
}
