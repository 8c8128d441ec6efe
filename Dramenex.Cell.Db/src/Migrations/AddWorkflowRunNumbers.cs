/*
 * Adds a run number to each workflow run and two high-water counters, fills them from existing
 * rows, and then enforces one number per instance with a unique index. Published-version runs are
 * numbered within their instance, and draft-snapshot runs within the definition of their draft
 * source, both ordered by CreatedAt and then Id. Each counter is then set to the highest number
 * just assigned, or 0. The order matters: each counter reads RunNumber after it is filled, and the
 * index is built only after the renumbering.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// Persist one positive run number per published-version run and one per draft-snapshot debug run.
/// </summary>
[DbContext(typeof(CellDbContext))]
[Migration("20261014120000_AddWorkflowRunNumbers")]
public sealed class AddWorkflowRunNumbers : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The default of 0 fills existing rows so the NOT NULL column can be added, and it matches
        // the COALESCE fallback used below for definitions with no draft runs.
        migrationBuilder.AddColumn<long>(
            name: "LastDebugRunNumber",
            table: "workflow_vnext_definitions",
            type: "BIGINT",
            nullable: false,
            defaultValue: 0L);
        migrationBuilder.AddColumn<long>(
            name: "LastRunNumber",
            table: "workflow_vnext_instances",
            type: "BIGINT",
            nullable: false,
            defaultValue: 0L);
        // The published renumbering that follows gives three runs of one instance, created at t1 <
        // t2 < t3, the numbers 1, 2 and 3, and ties on CreatedAt are broken by Id.
        migrationBuilder.AddColumn<long>(
            name: "RunNumber",
            table: "workflow_vnext_runs",
            type: "BIGINT",
            nullable: false,
            defaultValue: 0L);

        // Existing published and draft runs are renumbered in durable creation order.
        // The unique index created below keeps the invariant after any later write path.
        migrationBuilder.Sql(
            """
            WITH numbered AS (
                SELECT "Id", ROW_NUMBER() OVER (PARTITION BY "InstanceId" ORDER BY "CreatedAt", "Id") AS "Number"
                FROM "workflow_vnext_runs"
                WHERE "ExecutionSourceKind" = 'published-version'
            )
            UPDATE "workflow_vnext_runs"
            SET "RunNumber" = (SELECT "Number" FROM numbered WHERE numbered."Id" = "workflow_vnext_runs"."Id")
            WHERE "ExecutionSourceKind" = 'published-version';
            """);
        // This reads the RunNumber just written, so it must follow the published renumbering; runs
        // numbered 1, 2 and 3 give LastRunNumber 3, and an instance with no published runs gets 0.
        migrationBuilder.Sql(
            """
            UPDATE "workflow_vnext_instances"
            SET "LastRunNumber" = COALESCE((
                SELECT MAX(run."RunNumber")
                FROM "workflow_vnext_runs" AS run
                WHERE run."InstanceId" = "workflow_vnext_instances"."Id"
                  AND run."ExecutionSourceKind" = 'published-version'
            ), 0);
            """);
        // The join matches on both AccountId and Id. A draft run without a matching source is
        // absent from numbered and keeps 0 through COALESCE.
        migrationBuilder.Sql(
            """
            WITH numbered AS (
                SELECT run."Id", ROW_NUMBER() OVER (PARTITION BY source."DefinitionId" ORDER BY run."CreatedAt", run."Id") AS "Number"
                FROM "workflow_vnext_runs" AS run
                INNER JOIN "workflow_vnext_draft_execution_sources" AS source
                    ON source."AccountId" = run."AccountId" AND source."Id" = run."DraftExecutionSourceId"
                WHERE run."ExecutionSourceKind" = 'draft-snapshot'
            )
            UPDATE "workflow_vnext_runs"
            SET "RunNumber" = COALESCE((SELECT "Number" FROM numbered WHERE numbered."Id" = "workflow_vnext_runs"."Id"), 0)
            WHERE "ExecutionSourceKind" = 'draft-snapshot';
            """);
        // This uses the same join as the draft numbering, so the counter equals the highest number
        // just assigned to that definition.
        migrationBuilder.Sql(
            """
            UPDATE "workflow_vnext_definitions"
            SET "LastDebugRunNumber" = COALESCE((
                SELECT MAX(run."RunNumber")
                FROM "workflow_vnext_runs" AS run
                INNER JOIN "workflow_vnext_draft_execution_sources" AS source
                    ON source."AccountId" = run."AccountId" AND source."Id" = run."DraftExecutionSourceId"
                WHERE source."DefinitionId" = "workflow_vnext_definitions"."Id"
                  AND run."ExecutionSourceKind" = 'draft-snapshot'
            ), 0);
            """);

        // Before the backfill, every existing run in an instance held RunNumber 0, so the unique
        // index can only be built after it.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_vnext_runs_InstanceId_RunNumber",
            table: "workflow_vnext_runs",
            columns: new[] { "InstanceId", "RunNumber" },
            unique: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index covers RunNumber, so it is dropped before that column.
        migrationBuilder.DropIndex(
            name: "IX_workflow_vnext_runs_InstanceId_RunNumber",
            table: "workflow_vnext_runs");
        migrationBuilder.Sql("ALTER TABLE \"workflow_vnext_runs\" DROP COLUMN \"RunNumber\";");
        migrationBuilder.Sql("ALTER TABLE \"workflow_vnext_instances\" DROP COLUMN \"LastRunNumber\";");
        migrationBuilder.Sql("ALTER TABLE \"workflow_vnext_definitions\" DROP COLUMN \"LastDebugRunNumber\";");
    }
}
