/*
 * Moves workflow log records from always describing a published version to recording their run's
 * execution source, so logs of draft-snapshot runs can be stored. It first checks that every
 * existing log matches a published-version run with the same version and instance, and aborts if
 * any does not. It then adds nullable source columns, copies them from each log's run, checks that
 * none stayed null, and only then makes them required. It ends by adding check constraints and a
 * four-column foreign key, so a log's source must equal its run's source.
 */
#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20261005231709_AddWorkflowVNextDraftRunLogs")]
    public partial class AddWorkflowVNextDraftRunLogs : Migration
    {
        /// <summary>
        /// The order matters: columns must be nullable while the backfill runs, and the constraints
        /// come last so that they only ever see filled rows.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each guard inserts 0 into a one-row temp table whose CHECK only accepts 1. A failing
            // row makes the insert raise an error, which stops the migration inside its
            // transaction. Here a log fails if it has no run, if its run is not published-version
            // or lacks a version or instance, or if the version, instance or run source disagree.
            migrationBuilder.Sql(
                """
                CREATE TEMP TABLE _workflow_vnext_log_source_guard
                    (Valid INTEGER NOT NULL CHECK (Valid = 1));
                INSERT INTO _workflow_vnext_log_source_guard (Valid)
                SELECT CASE WHEN EXISTS (
                    SELECT 1
                    FROM "workflow_vnext_log_records" AS log
                    LEFT JOIN "workflow_vnext_runs" AS run
                      ON run."AccountId" = log."AccountId" AND run."Id" = log."RunId"
                    WHERE run."Id" IS NULL
                       OR run."ExecutionSourceKind" <> 'published-version'
                       OR run."VersionId" IS NULL
                       OR run."InstanceId" IS NULL
                       OR log."VersionId" IS NULL
                       OR log."InstanceId" IS NULL
                       OR log."VersionId" <> run."VersionId"
                       OR log."InstanceId" <> run."InstanceId"
                       OR run."ExecutionSourceId" <> run."VersionId"
                ) THEN 0 ELSE 1 END;
                DROP TABLE _workflow_vnext_log_source_guard;
                """,
                suppressTransaction: false);
            // PostgreSQL's DROP TRIGGER needs the table name; the other branch uses the form that
            // has no ON clause.
            migrationBuilder.Sql(
                migrationBuilder.IsNpgsql()
                    ? "DROP TRIGGER IF EXISTS TR_workflow_vnext_log_records_immutable ON workflow_vnext_log_records;"
                    : "DROP TRIGGER IF EXISTS TR_workflow_vnext_log_records_immutable;",
                suppressTransaction: false);
            // Dropped before the columns change and added again further down with the definition
            // shown there.
            migrationBuilder.DropCheckConstraint("CK_workflow_vnext_log_records_identity", "workflow_vnext_log_records");
            // Made nullable because the draft-snapshot branch of the new check requires VersionId
            // to be null.
            migrationBuilder.AlterColumn<string>(
                name: "VersionId",
                table: "workflow_vnext_log_records",
                type: "TEXT",
                maxLength: 200,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldMaxLength: 200);

            // Same reason as VersionId: draft-snapshot rows must have no InstanceId.
            migrationBuilder.AlterColumn<string>(
                name: "InstanceId",
                table: "workflow_vnext_log_records",
                type: "TEXT",
                maxLength: 200,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldMaxLength: 200);

            // Added as nullable so existing rows can exist before the backfill fills them.
            migrationBuilder.AddColumn<string>(
                name: "ExecutionSourceId",
                table: "workflow_vnext_log_records",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // The 32-character limit matches the longest kind the check accepts,
            // 'published-version'.
            migrationBuilder.AddColumn<string>(
                name: "ExecutionSourceKind",
                table: "workflow_vnext_log_records",
                type: "TEXT",
                maxLength: 32,
                nullable: true);

            // Both values come from the run with the same AccountId and RunId. A log with no such
            // run, or a run whose source column is null, would leave a null here, and the guard
            // below then aborts.
            migrationBuilder.Sql(
                """
                UPDATE "workflow_vnext_log_records"
                SET "ExecutionSourceKind" = (
                        SELECT run."ExecutionSourceKind"
                        FROM "workflow_vnext_runs" AS run
                        WHERE run."AccountId" = "workflow_vnext_log_records"."AccountId"
                          AND run."Id" = "workflow_vnext_log_records"."RunId"
                    ),
                    "ExecutionSourceId" = (
                        SELECT run."ExecutionSourceId"
                        FROM "workflow_vnext_runs" AS run
                        WHERE run."AccountId" = "workflow_vnext_log_records"."AccountId"
                          AND run."Id" = "workflow_vnext_log_records"."RunId"
                    );

                CREATE TEMP TABLE _workflow_vnext_log_backfill_guard
                    (Valid INTEGER NOT NULL CHECK (Valid = 1));
                INSERT INTO _workflow_vnext_log_backfill_guard (Valid)
                SELECT CASE WHEN EXISTS (
                    SELECT 1
                    FROM "workflow_vnext_log_records"
                    WHERE "ExecutionSourceKind" IS NULL OR "ExecutionSourceId" IS NULL
                ) THEN 0 ELSE 1 END;
                DROP TABLE _workflow_vnext_log_backfill_guard;
                """,
                suppressTransaction: false);

            // Made NOT NULL only after the guard has shown that no row is still null.
            migrationBuilder.AlterColumn<string>(
                name: "ExecutionSourceId",
                table: "workflow_vnext_log_records",
                type: "TEXT",
                maxLength: 200,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldMaxLength: 200,
                oldNullable: true);

            // Made NOT NULL for the same reason as ExecutionSourceId.
            migrationBuilder.AlterColumn<string>(
                name: "ExecutionSourceKind",
                table: "workflow_vnext_log_records",
                type: "TEXT",
                maxLength: 32,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldMaxLength: 32,
                oldNullable: true);

            // Covers the same four columns, in the same order, as the foreign key added last.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_vnext_log_records_AccountId_RunId_ExecutionSourceKind_ExecutionSourceId",
                table: "workflow_vnext_log_records",
                columns: new[] { "AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId" });

            // Published-version rows need a version id 'wver_' plus at least one character, equal
            // to ExecutionSourceId. Draft-snapshot rows need a 'wdsnap_' id of length 8 to 64, so
            // 'wdsnap_a' passes and 'wdsnap_' alone fails.
            migrationBuilder.AddCheckConstraint(
                name: "CK_workflow_vnext_log_records_execution_source",
                table: "workflow_vnext_log_records",
                sql: "(\"ExecutionSourceKind\" = 'published-version' AND \"VersionId\" IS NOT NULL AND \"InstanceId\" IS NOT NULL AND \"ExecutionSourceId\" = \"VersionId\" AND length(\"VersionId\") BETWEEN 6 AND 200 AND substr(\"VersionId\", 1, 5) = 'wver_' AND length(\"InstanceId\") BETWEEN 7 AND 200 AND substr(\"InstanceId\", 1, 6) = 'winst_') OR (\"ExecutionSourceKind\" = 'draft-snapshot' AND \"VersionId\" IS NULL AND \"InstanceId\" IS NULL AND length(\"ExecutionSourceId\") BETWEEN 8 AND 64 AND substr(\"ExecutionSourceId\", 1, 7) = 'wdsnap_')");

            // Requires 'wlog_' ids and 'wrun_' run ids of at least six characters, and account ids
            // of at least five.
            migrationBuilder.AddCheckConstraint(
                name: "CK_workflow_vnext_log_records_identity",
                table: "workflow_vnext_log_records",
                sql: "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 5) = 'wlog_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"RunId\") BETWEEN 6 AND 200 AND substr(\"RunId\", 1, 5) = 'wrun_'");

            // Ties each log to its run's exact source, so a log cannot claim a kind or id its run
            // lacks. Deleting the run also deletes its logs.
            migrationBuilder.AddForeignKey(
                name: "FK_workflow_vnext_log_records_run_source",
                table: "workflow_vnext_log_records",
                columns: new[] { "AccountId", "RunId", "ExecutionSourceKind", "ExecutionSourceId" },
                principalTable: "workflow_vnext_runs",
                principalColumns: new[] { "AccountId", "Id", "ExecutionSourceKind", "ExecutionSourceId" },
                onDelete: ReferentialAction.Cascade);
        }
    }
}
