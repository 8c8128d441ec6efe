/*
 * Reverts the AddDraftDebugRunStateContext migration, picking a path by database provider. On
 * SQLite it runs two stored SQL scripts in order: a preflight, then a published-only rebuild. On
 * PostgreSQL it runs its own preflight script and then DowngradePublishedOnlyWithAlterations,
 * which undoes the schema step by step through MigrationBuilder operations. Any other provider
 * makes the downgrade throw.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

public partial class AddDraftDebugRunStateContext : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // ActiveProvider is the provider's assembly name, such as
        // Microsoft.EntityFrameworkCore.Sqlite, so a case-insensitive substring test is enough to
        // pick the branch.
        if (migrationBuilder.ActiveProvider.Contains("Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            // With suppressTransaction false, both scripts run inside the migration's transaction,
            // in this order. The return keeps the SQLite path from reaching the PostgreSQL steps.
            migrationBuilder.Sql(SqliteDowngradePreflight, suppressTransaction: false);
            migrationBuilder.Sql(SqlitePublishedOnlyRebuild, suppressTransaction: false);
            return;
        }

        if (migrationBuilder.ActiveProvider.Contains("Npgsql", StringComparison.OrdinalIgnoreCase))
        {
            migrationBuilder.Sql(PostgresDowngradePreflight, suppressTransaction: false);
            DowngradePublishedOnlyWithAlterations(migrationBuilder);
            return;
        }

        // Reached for any provider matched by neither substring, so no partial downgrade is
        // attempted.
        throw new NotSupportedException("Downgrade of AddDraftDebugRunStateContext is only defined for SQLite and PostgreSQL.");
    }

    private static void DowngradePublishedOnlyWithAlterations(MigrationBuilder migrationBuilder)
    {
        // The steps run in a fixed order: foreign keys, check constraints and indexes are dropped,
        // then the draft state tables and the ExecutionSource columns, then the two ID columns are
        // tightened, and finally the run-only foreign keys are added back. This clears keyed and
        // constrained objects before the columns and tables behind them are removed.
        migrationBuilder.DropForeignKey(
            name: "FK_workflow_vnext_waits_run_source",
            table: "workflow_vnext_waits");

        migrationBuilder.DropForeignKey(
            name: "FK_wf_vnext_graph_wait_run_source",
            table: "workflow_vnext_graph_wait_sets");

        migrationBuilder.DropCheckConstraint(
            name: "CK_workflow_vnext_waits_execution_source",
            table: "workflow_vnext_waits");

        migrationBuilder.DropCheckConstraint(
            name: "CK_wf_vnext_graph_wait_sets_execution_source",
            table: "workflow_vnext_graph_wait_sets");

        migrationBuilder.DropIndex(
            name: "IX_workflow_vnext_waits_run_source",
            table: "workflow_vnext_waits");

        migrationBuilder.DropIndex(
            name: "IX_wf_vnext_graph_wait_run_source",
            table: "workflow_vnext_graph_wait_sets");

        // The items table is dropped before the namespaces table.
        migrationBuilder.DropTable(name: "workflow_vnext_draft_state_items");
        migrationBuilder.DropTable(name: "workflow_vnext_draft_state_namespaces");

        migrationBuilder.DropColumn(name: "ExecutionSourceKind", table: "workflow_vnext_waits");
        migrationBuilder.DropColumn(name: "ExecutionSourceId", table: "workflow_vnext_waits");
        migrationBuilder.DropColumn(name: "ExecutionSourceKind", table: "workflow_vnext_graph_wait_sets");
        migrationBuilder.DropColumn(name: "ExecutionSourceId", table: "workflow_vnext_graph_wait_sets");

        // Setting these four columns to NOT NULL fails if any remaining row still holds a null
        // InstanceId or VersionId, and the migration's transaction then aborts.
        migrationBuilder.AlterColumn<string>(
            name: "InstanceId",
            table: "workflow_vnext_waits",
            type: "TEXT",
            maxLength: 200,
            nullable: false,
            oldClrType: typeof(string),
            oldType: "TEXT",
            oldMaxLength: 200,
            oldNullable: true);

        migrationBuilder.AlterColumn<string>(
            name: "VersionId",
            table: "workflow_vnext_waits",
            type: "TEXT",
            maxLength: 200,
            nullable: false,
            oldClrType: typeof(string),
            oldType: "TEXT",
            oldMaxLength: 200,
            oldNullable: true);

        migrationBuilder.AlterColumn<string>(
            name: "InstanceId",
            table: "workflow_vnext_graph_wait_sets",
            type: "TEXT",
            maxLength: 200,
            nullable: false,
            oldClrType: typeof(string),
            oldType: "TEXT",
            oldMaxLength: 200,
            oldNullable: true);

        migrationBuilder.AlterColumn<string>(
            name: "VersionId",
            table: "workflow_vnext_graph_wait_sets",
            type: "TEXT",
            maxLength: 200,
            nullable: false,
            oldClrType: typeof(string),
            oldType: "TEXT",
            oldMaxLength: 200,
            oldNullable: true);

        // Both waits and graph wait sets are keyed to a run by (AccountId, RunId). With Cascade,
        // deleting a run also deletes its rows in both tables.
        migrationBuilder.AddForeignKey(
            name: "FK_workflow_vnext_waits_run",
            table: "workflow_vnext_waits",
            columns: ["AccountId", "RunId"],
            principalTable: "workflow_vnext_runs",
            principalColumns: ["AccountId", "Id"],
            onDelete: ReferentialAction.Cascade);

        migrationBuilder.AddForeignKey(
            name: "FK_wf_vnext_graph_wait_run",
            table: "workflow_vnext_graph_wait_sets",
            columns: ["AccountId", "RunId"],
            principalTable: "workflow_vnext_runs",
            principalColumns: ["AccountId", "Id"],
            onDelete: ReferentialAction.Cascade);
    }
}
