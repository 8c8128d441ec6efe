using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up this migration's target model implies: what it holds beyond AddCommandExecutions's target model, for the
/// tables this migration owns.
/// </summary>
public partial class AddWorkflowCatalog
{
    /// <summary>
    /// Parents are created before children: workflows before its revisions and runs, and
    /// workflow_runs before workflow_run_nodes, because each child's foreign key names the parent's
    /// (AccountId, Id) key. All indexes are created after the tables.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "domain_event_watermarks",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NextCursor = table.Column<long>(type: "BIGINT", nullable: false),
                OldestCursor = table.Column<long>(type: "BIGINT", nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                // Holds one watermark row per account.
                table.PrimaryKey("PK_domain_event_watermarks", x => x.AccountId);
                // Both cursors start at 1 and OldestCursor may not pass NextCursor. For example,
                // Oldest 5 with Next 12 is accepted, and Oldest 13 with Next 12 is rejected.
                table.CheckConstraint("CK_domain_event_watermarks_cursors", "\"NextCursor\" >= 1 AND \"OldestCursor\" >= 1 AND \"OldestCursor\" <= \"NextCursor\"");
                table.ForeignKey(
                    name: "FK_domain_event_watermarks_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "domain_events",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CausationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CorrelationId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                Cursor = table.Column<long>(type: "BIGINT", nullable: false),
                DataJson = table.Column<string>(type: "TEXT", maxLength: 16000, nullable: false),
                OccurredAt = table.Column<long>(type: "BIGINT", nullable: false),
                Producer = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SchemaVersion = table.Column<int>(type: "INTEGER", nullable: false),
                SubjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                SubjectKind = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                Type = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_domain_events", x => x.Id);
                table.UniqueConstraint("AK_domain_events_AccountId_Id", x => new { x.AccountId, x.Id });
                // Cursor starts at 1, the same lower bound the watermark cursors have.
                table.CheckConstraint("CK_domain_events_cursor", "\"Cursor\" >= 1 AND \"SchemaVersion\" >= 1 AND \"OccurredAt\" >= 0 AND \"CreatedAt\" >= 0");
                table.CheckConstraint("CK_domain_events_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'evt_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                // DataJson must hold at least 2 characters, as in "{}", and at most 16000, the
                // column's length.
                table.CheckConstraint("CK_domain_events_payload", "length(\"Type\") BETWEEN 1 AND 160 AND length(\"SubjectKind\") BETWEEN 1 AND 80 AND length(\"SubjectId\") BETWEEN 1 AND 200 AND length(\"Producer\") BETWEEN 1 AND 200 AND length(\"DataJson\") BETWEEN 2 AND 16000");
                table.ForeignKey(
                    name: "FK_domain_events_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflows",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ContentHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                DeployedRevision = table.Column<int>(type: "INTEGER", nullable: true),
                Description = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                DocumentJson = table.Column<string>(type: "TEXT", maxLength: 16000, nullable: false),
                Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Revision = table.Column<int>(type: "INTEGER", nullable: false),
                Slug = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                SourceText = table.Column<string>(type: "TEXT", maxLength: 16000, nullable: true),
                TriggerKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflows", x => x.Id);
                // Workflow_revisions and workflow_runs reference this key, which ties each child
                // to its workflow's account.
                table.UniqueConstraint("AK_workflows_AccountId_Id", x => new { x.AccountId, x.Id });
                // 'wf_' is three characters, so the minimum length of 5 leaves at least two after
                // it.
                table.CheckConstraint("CK_workflows_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 3) = 'wf_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkspaceId\") BETWEEN 5 AND 200 AND length(\"Slug\") BETWEEN 1 AND 80");
                // ContentHash is exactly 64 characters.
                table.CheckConstraint("CK_workflows_payload", "length(\"ContentHash\") = 64 AND length(\"DocumentJson\") BETWEEN 2 AND 16000 AND length(\"Name\") BETWEEN 1 AND 200");
                // DeployedRevision, when set, must lie between 1 and the current Revision. With
                // Revision 3, values 1 to 3 pass and 4 fails, so lowering Revision below the
                // deployed value is rejected.
                table.CheckConstraint("CK_workflows_revision", "\"Revision\" >= 1 AND (\"DeployedRevision\" IS NULL OR \"DeployedRevision\" BETWEEN 1 AND \"Revision\")");
                table.CheckConstraint("CK_workflows_trigger", "\"TriggerKind\" IN ('manual', 'schedule', 'event')");
                table.ForeignKey(
                    name: "FK_workflows_accounts_AccountId",
                    column: x => x.AccountId,
                    principalTable: "accounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // (AccountId, Id, ProjectId) must form a key on workspaces, so a workflow's
                // ProjectId has to match its workspace's project. Deleting that workspace deletes
                // its workflows.
                table.ForeignKey(
                    name: "FK_workflows_workspaces_AccountId_WorkspaceId_ProjectId",
                    columns: x => new { x.AccountId, x.WorkspaceId, x.ProjectId },
                    principalTable: "workspaces",
                    principalColumns: new[] { "AccountId", "Id", "ProjectId" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_revisions",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkflowId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ContentHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                DocumentJson = table.Column<string>(type: "TEXT", maxLength: 16000, nullable: false),
                Revision = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_revisions", x => x.Id);
                // Unlike the other identity checks here, this one requires no fixed prefix on Id.
                table.CheckConstraint("CK_workflow_revisions_identity", "length(\"Id\") BETWEEN 5 AND 200 AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"WorkflowId\") BETWEEN 5 AND 200");
                table.CheckConstraint("CK_workflow_revisions_payload", "length(\"ContentHash\") = 64 AND length(\"DocumentJson\") BETWEEN 2 AND 16000");
                table.CheckConstraint("CK_workflow_revisions_revision", "\"Revision\" >= 1");
                table.ForeignKey(
                    name: "FK_workflow_revisions_workflows_AccountId_WorkflowId",
                    columns: x => new { x.AccountId, x.WorkflowId },
                    principalTable: "workflows",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_runs",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                WorkflowId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CancelRequested = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                ErrorCode = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                FinishedAt = table.Column<long>(type: "BIGINT", nullable: true),
                Revision = table.Column<int>(type: "INTEGER", nullable: false),
                Slug = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                State = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                TriggerKind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                WorkspaceId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_workflow_runs", x => x.Id);
                table.UniqueConstraint("AK_workflow_runs_AccountId_Id", x => new { x.AccountId, x.Id });
                // The terminal states succeeded, failed and cancelled require FinishedAt, and all
                // other states forbid it. A run moved back to queued or running must clear
                // FinishedAt in the same update.
                table.CheckConstraint("CK_workflow_runs_finished_state", "(\"State\" IN ('succeeded', 'failed', 'cancelled') AND \"FinishedAt\" IS NOT NULL) OR (\"State\" NOT IN ('succeeded', 'failed', 'cancelled') AND \"FinishedAt\" IS NULL)");
                // 'wfrun_' is six characters and the minimum length is 8, so at least two
                // characters follow it.
                table.CheckConstraint("CK_workflow_runs_identity", "length(\"Id\") BETWEEN 8 AND 200 AND substr(\"Id\", 1, 6) = 'wfrun_' AND length(\"AccountId\") BETWEEN 5 AND 200");
                table.CheckConstraint("CK_workflow_runs_state", "\"State\" IN ('queued', 'running', 'succeeded', 'failed', 'cancelled')");
                table.ForeignKey(
                    name: "FK_workflow_runs_workflows_AccountId_WorkflowId",
                    columns: x => new { x.AccountId, x.WorkflowId },
                    principalTable: "workflows",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "workflow_run_nodes",
            columns: table => new
            {
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RunId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NodeId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                ErrorCode = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                OutputJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                State = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                // Each node appears once per run. The key's leading (AccountId, RunId) columns
                // match the run foreign key.
                table.PrimaryKey("PK_workflow_run_nodes", x => new { x.AccountId, x.RunId, x.NodeId });
                // Allows 'skipped', which the state check on workflow_runs does not.
                table.CheckConstraint("CK_workflow_run_nodes_state", "\"State\" IN ('queued', 'running', 'succeeded', 'failed', 'cancelled', 'skipped')");
                table.ForeignKey(
                    name: "FK_workflow_run_nodes_workflow_runs_AccountId_RunId",
                    columns: x => new { x.AccountId, x.RunId },
                    principalTable: "workflow_runs",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        // Each cursor occurs once per account, so two events written with the same cursor cannot
        // both be inserted.
        migrationBuilder.CreateIndex(
            name: "IX_domain_events_AccountId_Cursor",
            table: "domain_events",
            columns: new[] { "AccountId", "Cursor" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_domain_events_AccountId_OccurredAt",
            table: "domain_events",
            columns: new[] { "AccountId", "OccurredAt" });

        // Revision numbers are unique per workflow within an account.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_revisions_AccountId_WorkflowId_Revision",
            table: "workflow_revisions",
            columns: new[] { "AccountId", "WorkflowId", "Revision" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_workflow_runs_AccountId_WorkflowId",
            table: "workflow_runs",
            columns: new[] { "AccountId", "WorkflowId" });

        migrationBuilder.CreateIndex(
            name: "IX_workflow_runs_AccountId_WorkspaceId_Slug_UpdatedAt",
            table: "workflow_runs",
            columns: new[] { "AccountId", "WorkspaceId", "Slug", "UpdatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_workflows_AccountId_WorkspaceId_ProjectId",
            table: "workflows",
            columns: new[] { "AccountId", "WorkspaceId", "ProjectId" });

        // Slugs are unique per workspace within an account.
        migrationBuilder.CreateIndex(
            name: "IX_workflows_AccountId_WorkspaceId_Slug",
            table: "workflows",
            columns: new[] { "AccountId", "WorkspaceId", "Slug" },
            unique: true);
    }
}
