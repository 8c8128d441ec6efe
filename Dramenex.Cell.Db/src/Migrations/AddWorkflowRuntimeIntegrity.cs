/*
 * An Entity Framework Core migration for CellDbContext that extends the workflow schema with run
 * claim and lease columns, retry bookkeeping, stored auth JSON and a lifecycle status for action
 * receipts. It also adds a 'waiting' node state, indexes and account-scoped cascading foreign
 * keys. Up applies the changes in an order where each constraint or key comes after the columns
 * and indexes it relies on. Down undoes them in roughly reverse order: foreign keys first, then
 * indexes and check constraints, then columns, and finally it restores the old node-state
 * constraint.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260912040050_AddWorkflowRuntimeIntegrity")]
    public partial class AddWorkflowRuntimeIntegrity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The node-state check is dropped here and re-created further down with the extra
            // 'waiting' value, because a check constraint's SQL is replaced by dropping and adding
            // it again.
            migrationBuilder.DropCheckConstraint(
                name: "CK_workflow_run_nodes_state",
                table: "workflow_run_nodes");

            // All three JSON columns here are nullable, so rows written before this migration keep
            // null rather than needing a backfill.
            migrationBuilder.AddColumn<string>(
                name: "ExecutionAuthJson",
                table: "workflows",
                type: "TEXT",
                maxLength: 4000,
                nullable: true);

            // Existing runs get 0 through the default, which satisfies the non-null requirement
            // without a data pass.
            migrationBuilder.AddColumn<int>(
                name: "AttemptCount",
                table: "workflow_runs",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "AuthContextJson",
                table: "workflow_runs",
                type: "TEXT",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "BackoffUntil",
                table: "workflow_runs",
                type: "BIGINT",
                nullable: true);

            // ClaimId, ClaimOwner and ClaimLeaseExpiresAt are all nullable, so an unclaimed run
            // has null in each.
            migrationBuilder.AddColumn<string>(
                name: "ClaimId",
                table: "workflow_runs",
                type: "TEXT",
                maxLength: 80,
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "ClaimLeaseExpiresAt",
                table: "workflow_runs",
                type: "BIGINT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ClaimOwner",
                table: "workflow_runs",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // ConfirmedAt becomes optional, so a receipt can exist without a confirmation time,
            // for example one whose Status is not 'confirmed'.
            migrationBuilder.AlterColumn<long>(
                name: "ConfirmedAt",
                table: "workflow_action_receipts",
                type: "BIGINT",
                nullable: true,
                oldClrType: typeof(long),
                oldType: "BIGINT");

            migrationBuilder.AddColumn<string>(
                name: "ProviderKey",
                table: "workflow_action_receipts",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // The 'confirmed' default fills every existing receipt row, so those rows already pass
            // the status check added later in Up.
            migrationBuilder.AddColumn<string>(
                name: "Status",
                table: "workflow_action_receipts",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "confirmed");

            // Each foreign key added at the end of Up gets a matching index here on its
            // (AccountId, ...) columns, so child rows can be found by parent without scanning the
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_state_namespaces_AccountId_WorkflowId",
                table: "workflow_state_namespaces",
                columns: ["AccountId", "WorkflowId"]);

            // Column order puts AccountId and State first, so queries that fix both can range over
            // lease expiry within that prefix.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_runs_AccountId_State_ClaimLeaseExpiresAt",
                table: "workflow_runs",
                columns: ["AccountId", "State", "ClaimLeaseExpiresAt"]);

            // Same list as before plus 'waiting'; any other value is rejected on insert or update.
            migrationBuilder.AddCheckConstraint(
                name: "CK_workflow_run_nodes_state",
                table: "workflow_run_nodes",
                sql: "\"State\" IN ('queued', 'running', 'waiting', 'succeeded', 'failed', 'cancelled', 'skipped')");

            migrationBuilder.CreateIndex(
                name: "IX_workflow_event_types_AccountId_OwnerWorkflowId",
                table: "workflow_event_types",
                columns: ["AccountId", "OwnerWorkflowId"]);

            migrationBuilder.CreateIndex(
                name: "IX_workflow_action_receipts_AccountId_RunId",
                table: "workflow_action_receipts",
                columns: ["AccountId", "RunId"]);

            // The allowed set is 'pending', 'dispatched', 'confirmed' and 'outcome_unknown'; the
            // column default 'confirmed' lies inside it.
            migrationBuilder.AddCheckConstraint(
                name: "CK_workflow_action_receipts_status",
                table: "workflow_action_receipts",
                sql: "\"Status\" IN ('pending', 'dispatched', 'confirmed', 'outcome_unknown')");

            // Composite keys tie a receipt to a run with the same AccountId, so a receipt can
            // never point at another account's run; deleting a run deletes its receipts.
            migrationBuilder.AddForeignKey(
                name: "FK_workflow_action_receipts_run",
                table: "workflow_action_receipts",
                columns: ["AccountId", "RunId"],
                principalTable: "workflow_runs",
                principalColumns: ["AccountId", "Id"],
                onDelete: ReferentialAction.Cascade);

            // Deleting a workflow also deletes the event types it owns, matched on both AccountId
            // and OwnerWorkflowId.
            migrationBuilder.AddForeignKey(
                name: "FK_workflow_event_types_owner",
                table: "workflow_event_types",
                columns: ["AccountId", "OwnerWorkflowId"],
                principalTable: "workflows",
                principalColumns: ["AccountId", "Id"],
                onDelete: ReferentialAction.Cascade);

            // State items are removed with their namespace. Together with the
            // workflow-to-namespace key below, deleting a workflow cascades through namespaces
            // down to their items.
            migrationBuilder.AddForeignKey(
                name: "FK_workflow_state_items_namespace",
                table: "workflow_state_items",
                columns: ["AccountId", "NamespaceId"],
                principalTable: "workflow_state_namespaces",
                principalColumns: ["AccountId", "Id"],
                onDelete: ReferentialAction.Cascade);

            // Deleting a workflow deletes its state namespaces, matched on both AccountId and
            // WorkflowId.
            migrationBuilder.AddForeignKey(
                name: "FK_workflow_state_namespaces_workflows_AccountId_WorkflowId",
                table: "workflow_state_namespaces",
                columns: ["AccountId", "WorkflowId"],
                principalTable: "workflows",
                principalColumns: ["AccountId", "Id"],
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys are dropped before the indexes on the same columns, so no key is left
            // depending on an index that is gone.
            migrationBuilder.DropForeignKey(
                name: "FK_workflow_action_receipts_run",
                table: "workflow_action_receipts");

            migrationBuilder.DropForeignKey(
                name: "FK_workflow_event_types_owner",
                table: "workflow_event_types");

            migrationBuilder.DropForeignKey(
                name: "FK_workflow_state_items_namespace",
                table: "workflow_state_items");

            migrationBuilder.DropForeignKey(
                name: "FK_workflow_state_namespaces_workflows_AccountId_WorkflowId",
                table: "workflow_state_namespaces");

            migrationBuilder.DropIndex(
                name: "IX_workflow_state_namespaces_AccountId_WorkflowId",
                table: "workflow_state_namespaces");

            migrationBuilder.DropIndex(
                name: "IX_workflow_runs_AccountId_State_ClaimLeaseExpiresAt",
                table: "workflow_runs");

            // This drops the constraint that includes 'waiting'; the older version is added back
            // at the very end of Down.
            migrationBuilder.DropCheckConstraint(
                name: "CK_workflow_run_nodes_state",
                table: "workflow_run_nodes");

            migrationBuilder.DropIndex(
                name: "IX_workflow_event_types_AccountId_OwnerWorkflowId",
                table: "workflow_event_types");

            migrationBuilder.DropIndex(
                name: "IX_workflow_action_receipts_AccountId_RunId",
                table: "workflow_action_receipts");

            // The status check must be gone before the Status column it references is dropped
            // below.
            migrationBuilder.DropCheckConstraint(
                name: "CK_workflow_action_receipts_status",
                table: "workflow_action_receipts");

            migrationBuilder.DropColumn(
                name: "ExecutionAuthJson",
                table: "workflows");

            migrationBuilder.DropColumn(
                name: "AttemptCount",
                table: "workflow_runs");

            migrationBuilder.DropColumn(
                name: "AuthContextJson",
                table: "workflow_runs");

            migrationBuilder.DropColumn(
                name: "BackoffUntil",
                table: "workflow_runs");

            migrationBuilder.DropColumn(
                name: "ClaimId",
                table: "workflow_runs");

            migrationBuilder.DropColumn(
                name: "ClaimLeaseExpiresAt",
                table: "workflow_runs");

            migrationBuilder.DropColumn(
                name: "ClaimOwner",
                table: "workflow_runs");

            migrationBuilder.DropColumn(
                name: "ProviderKey",
                table: "workflow_action_receipts");

            // Dropping Status removes its 'confirmed' default along with every receipt's status
            // value.
            migrationBuilder.DropColumn(
                name: "Status",
                table: "workflow_action_receipts");

            // ConfirmedAt becomes required again with a default of 0. The null-allowing state from
            // Up is given up on rollback.
            migrationBuilder.AlterColumn<long>(
                name: "ConfirmedAt",
                table: "workflow_action_receipts",
                type: "BIGINT",
                nullable: false,
                defaultValue: 0L,
                oldClrType: typeof(long),
                oldType: "BIGINT",
                oldNullable: true);

            // This restores the earlier node-state list without 'waiting', so any row still
            // holding 'waiting' would violate it and must be changed before rolling back.
            migrationBuilder.AddCheckConstraint(
                name: "CK_workflow_run_nodes_state",
                table: "workflow_run_nodes",
                sql: "\"State\" IN ('queued', 'running', 'succeeded', 'failed', 'cancelled', 'skipped')");
        }
    }
}
