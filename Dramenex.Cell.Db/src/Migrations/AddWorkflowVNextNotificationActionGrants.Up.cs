using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up its name and the model imply: the notification action grant table, less what later migrations add.
/// </summary>
public partial class AddWorkflowVNextNotificationActionGrants
{
    /// <summary>
    /// workflow_vnext_notification_actions and workflow_vnext_human_tasks must already exist with
    /// (AccountId, Id) keys before this runs.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "workflow_vnext_notification_action_grants",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ActionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ChoiceId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                ExpiresAt = table.Column<long>(type: "BIGINT", nullable: false),
                IssuedAt = table.Column<long>(type: "BIGINT", nullable: false),
                NotificationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RevokedAt = table.Column<long>(type: "BIGINT", nullable: true),
                State = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                TaskId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                TaskVersion = table.Column<long>(type: "INTEGER", nullable: false),
                TokenHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_notification_action_grants", x => x.Id);
                table.UniqueConstraint("AK_workflow_vnext_notification_action_grants_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'ntgrant_' is 8 characters and Id needs 10, so at least two characters follow
                // it. The ActionId and TaskId prefixes match the Id rules of the tables they
                // reference. ExpiresAt must be strictly greater: IssuedAt 100 with ExpiresAt 100
                // is rejected.
                table.CheckConstraint("CK_workflow_vnext_notification_action_grants_identity", "length(\"Id\") BETWEEN 10 AND 200 AND substr(\"Id\", 1, 8) = 'ntgrant_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ActionId\") BETWEEN 8 AND 200 AND substr(\"ActionId\", 1, 6) = 'ntact_' AND length(\"NotificationId\") BETWEEN 5 AND 200 AND substr(\"NotificationId\", 1, 4) = 'ntf_' AND length(\"TaskId\") BETWEEN 8 AND 200 AND substr(\"TaskId\", 1, 7) = 'whtask_' AND length(\"ChoiceId\") BETWEEN 1 AND 80 AND length(\"TokenHash\") = 64 AND \"TaskVersion\" >= 1 AND \"IssuedAt\" >= 0 AND \"ExpiresAt\" > \"IssuedAt\" AND \"UpdatedAt\" >= \"IssuedAt\"");
                // Unlike notification actions, a grant has no 'resolved' state.
                table.CheckConstraint("CK_workflow_vnext_notification_action_grants_state", "\"State\" IN ('active', 'expired', 'revoked')");
                table.ForeignKey(
                    name: "FK_workflow_vnext_notification_action_grants_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // Deleting the action or the task deletes its grants, and so does deleting the
                // account.
                table.ForeignKey(
                    name: "FK_workflow_vnext_notification_action_grants_action",
                    columns: x => new { x.AccountId, x.ActionId },
                    principalTable: "workflow_vnext_notification_actions",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_vnext_notification_action_grants_task",
                    columns: x => new { x.AccountId, x.TaskId },
                    principalTable: "workflow_vnext_human_tasks",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_notification_action_grants_AccountId_ActionId_State",
            table: "workflow_vnext_notification_action_grants",
            columns: new[] { "AccountId", "ActionId", "State" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_notification_action_grants_AccountId_TaskId_State",
            table: "workflow_vnext_notification_action_grants",
            columns: new[] { "AccountId", "TaskId", "State" });

        // AccountId is not part of this index, so a token hash matches at most one grant across
        // all accounts.
        migrationBuilder.CreateIndex(
            name: "UX_workflow_vnext_notification_action_grants_TokenHash",
            table: "workflow_vnext_notification_action_grants",
            column: "TokenHash",
            unique: true);
    }
}
