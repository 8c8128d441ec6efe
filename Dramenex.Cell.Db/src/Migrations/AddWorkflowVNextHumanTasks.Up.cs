using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up its name and the model imply: the human task tables, less what later migrations add.
/// </summary>
public partial class AddWorkflowVNextHumanTasks
{
    /// <summary>
    /// The admissions table needs workflow_vnext_instances, and the tasks table needs accounts and
    /// workflow_vnext_runs, each keyed so the references below resolve. Neither new table
    /// references the other.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "workflow_vnext_human_task_admissions",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Id = table.Column<string>(type: "TEXT", nullable: true),
                Paused = table.Column<int>(type: "INTEGER", nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                // One admission row per instance. Its key columns are also the foreign key, so the
                // instance must exist first.
                table.PrimaryKey("PK_workflow_vnext_human_task_admissions", x => new { x.AccountId, x.InstanceId });
                // InstanceId needs 7 to 200 characters, and UpdatedAt cannot be negative.
                table.CheckConstraint("CK_workflow_vnext_human_task_admissions_identity", "length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"InstanceId\") BETWEEN 7 AND 200 AND \"UpdatedAt\" >= 0");
                table.ForeignKey(
                    name: "FK_workflow_vnext_human_task_admissions_instance",
                    columns: x => new { x.AccountId, x.InstanceId },
                    principalTable: "workflow_vnext_instances",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_vnext_human_tasks",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreateKey = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                ExpiresAt = table.Column<long>(type: "BIGINT", nullable: false),
                InstanceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NodeId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                RecordJson = table.Column<string>(type: "TEXT", maxLength: 262144, nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Version = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_vnext_human_tasks", x => x.Id);
                // Notification actions and grants reference tasks through this (AccountId, Id)
                // pair.
                table.UniqueConstraint("AK_workflow_vnext_human_tasks_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'whtask_' is 7 characters, so an Id of at least 8 leaves at least one after it.
                // Version starts at 1. An UpdatedAt earlier than CreatedAt is rejected.
                table.CheckConstraint("CK_workflow_vnext_human_tasks_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 7) = 'whtask_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") >= 6 AND \"Version\" >= 1 AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // Any status outside these four fails the insert or update.
                table.CheckConstraint("CK_workflow_vnext_human_tasks_status", "\"Status\" IN ('pending', 'resolved', 'expired', 'cancelled')");
                // A task is deleted along with its account directly, and also along with its run
                // through the next key.
                table.ForeignKey(
                    name: "FK_workflow_vnext_human_tasks_account",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_workflow_vnext_human_tasks_run",
                    columns: x => new { x.AccountId, x.RunId },
                    principalTable: "workflow_vnext_runs",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        // A repeated create with the same CreateKey in one account fails instead of adding a
        // second task.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_human_tasks_AccountId_CreateKey",
            table: "workflow_vnext_human_tasks",
            columns: new[] { "AccountId", "CreateKey" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_human_tasks_AccountId_RunId_NodeId_CreatedAt",
            table: "workflow_vnext_human_tasks",
            columns: new[] { "AccountId", "RunId", "NodeId", "CreatedAt" });

        // Lets a query within an account find tasks of one status ordered by ExpiresAt.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_human_tasks_AccountId_Status_ExpiresAt",
            table: "workflow_vnext_human_tasks",
            columns: new[] { "AccountId", "Status", "ExpiresAt" });
    }
}
