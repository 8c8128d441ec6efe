using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up its name and the model imply: the notification action table, less what later migrations add.
/// </summary>
public partial class AddWorkflowVNextNotificationActions
{
    /// <summary>
    /// workflow_vnext_human_tasks must already exist with its (AccountId, Id) key. Grants later
    /// reference this table's own (AccountId, Id).
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "workflow_vnext_notification_actions",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                BindingVersion = table.Column<long>(type: "INTEGER", nullable: false),
                ChoiceId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                DeepLink = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                ExpiresAt = table.Column<long>(type: "BIGINT", nullable: false),
                IdempotencyKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NotificationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ResolvedAt = table.Column<long>(type: "BIGINT", nullable: true),
                SourceApplicationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SourcePrincipalId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                State = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                TaskId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                TaskVersion = table.Column<long>(type: "INTEGER", nullable: false),
                TokenHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_notification_actions", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_notification_actions_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'ntact_' is 6 characters, so an Id of at least 8 leaves at least two after it.
                // TaskVersion and BindingVersion start at 1, and UpdatedAt cannot precede
                // CreatedAt.
                table.CheckConstraint("CK_workflow_vnext_notification_actions_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'ntact_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"NotificationId\") BETWEEN 5 AND 200 AND substr(\"NotificationId\", 1, 4) = 'ntf_' AND length(\"TaskId\") BETWEEN 8 AND 200 AND substr(\"TaskId\", 1, 7) = 'whtask_' AND length(\"ChoiceId\") BETWEEN 1 AND 80 AND length(\"TokenHash\") = 64 AND \"TaskVersion\" >= 1 AND \"BindingVersion\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Four states. 'resolved' is allowed here but not for grants.
                table.CheckConstraint("CK_workflow_vnext_notification_actions_state", "\"State\" IN ('active', 'resolved', 'expired', 'revoked')");
                table.ForeignKey(
                    name: "FK_workflow_vnext_notification_actions_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_vnext_notification_actions_task",
                    columns: x => new { x.AccountId, x.TaskId },
                    principalTable: "workflow_vnext_human_tasks",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        // At most one action per choice of a notification within an account.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_notification_actions_AccountId_NotificationId_ChoiceId",
            table: "workflow_vnext_notification_actions",
            columns: new[] { "AccountId", "NotificationId", "ChoiceId" },
            unique: true);

        // Replaying the same IdempotencyKey from one source application for the same choice fails
        // on insert instead of creating a second action.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_notification_actions_AccountId_Source_Idempotency_Choice",
            table: "workflow_vnext_notification_actions",
            columns: new[] { "AccountId", "SourceApplicationId", "IdempotencyKey", "ChoiceId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_notification_actions_AccountId_TaskId_State",
            table: "workflow_vnext_notification_actions",
            columns: new[] { "AccountId", "TaskId", "State" });

        // AccountId is not part of this index, so a token hash matches at most one action across
        // all accounts.
        migrationBuilder.CreateIndex(
            name: "UX_workflow_vnext_notification_actions_TokenHash",
            table: "workflow_vnext_notification_actions",
            column: "TokenHash",
            unique: true);
    }
}
