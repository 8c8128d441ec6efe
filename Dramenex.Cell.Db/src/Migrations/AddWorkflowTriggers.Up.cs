using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up this migration's target model implies: what it holds beyond AddCommandExecutions's target model, for the
/// tables this migration owns.
/// </summary>
public partial class AddWorkflowTriggers
{
    /// <summary>
    /// workflow_triggers must be created before workflow_trigger_deliveries, whose foreign key
    /// names its (AccountId, Id) key. The workflows table must already have an (AccountId, Id) key.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "workflow_triggers",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkflowId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                BackoffUntil = table.Column<long>(type: "BIGINT", nullable: true),
                ChangeKind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                Collection = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Cron = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                CursorJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                EndAt = table.Column<long>(type: "BIGINT", nullable: true),
                FilterJson = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                Kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                LastError = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                LastFireAt = table.Column<long>(type: "BIGINT", nullable: true),
                Misfire = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                NextFireAt = table.Column<long>(type: "BIGINT", nullable: true),
                Observation = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                Overlap = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                Slug = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                SnapshotJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: true),
                SourceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                SourceKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                StartAt = table.Column<long>(type: "BIGINT", nullable: true),
                Timezone = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_triggers", x => x.Id);
                // This is the (AccountId, Id) key that workflow_trigger_deliveries references.
                table.UniqueConstraint("AK_workflow_triggers_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'wtrig_' is 6 characters, so an Id of at least 8 leaves at least two characters
                // after it. AccountId needs 5 to 200.
                table.CheckConstraint("CK_workflow_triggers_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wtrig_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                // Only these two values pass the check.
                table.CheckConstraint("CK_workflow_triggers_kind", "\"Kind\" IN ('schedule', 'event')");
                // The composite key means a trigger can only point at a workflow in its own
                // account. Deleting the workflow deletes its triggers, and through the deliveries'
                // cascade, their deliveries too.
                table.ForeignKey(
                    name: "FK_workflow_triggers_workflows_AccountId_WorkflowId",
                    columns: x => new { x.AccountId, x.WorkflowId },
                    principalTable: "workflows",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_trigger_deliveries",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                DeliveryKey = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                TriggerId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                // A DeliveryKey can be stored once per account. Inserting a repeat fails instead
                // of recording a second delivery.
                table.PrimaryKey("PK_workflow_trigger_deliveries", x => new { x.AccountId, x.DeliveryKey });
                table.ForeignKey(
                    name: "FK_workflow_trigger_deliveries_workflow_triggers_AccountId_TriggerId",
                    columns: x => new { x.AccountId, x.TriggerId },
                    principalTable: "workflow_triggers",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        // Leads with AccountId and TriggerId, so one trigger's deliveries can be read in CreatedAt
        // order.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_trigger_deliveries_AccountId_TriggerId_CreatedAt",
            table: "workflow_trigger_deliveries",
            columns: new[] { "AccountId", "TriggerId", "CreatedAt" });

        // Lets a query within an account find enabled triggers ordered by NextFireAt.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_triggers_AccountId_Enabled_NextFireAt",
            table: "workflow_triggers",
            columns: new[] { "AccountId", "Enabled", "NextFireAt" });

        // Leads with AccountId and WorkflowId, matching the workflows foreign key. The unique
        // index below puts WorkspaceId second, so it cannot serve that lookup.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_triggers_AccountId_WorkflowId",
            table: "workflow_triggers",
            columns: new[] { "AccountId", "WorkflowId" });

        // At most one trigger per account, workspace and workflow, whatever its Kind.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_triggers_AccountId_WorkspaceId_WorkflowId",
            table: "workflow_triggers",
            columns: new[] { "AccountId", "WorkspaceId", "WorkflowId" },
            unique: true);
    }
}
