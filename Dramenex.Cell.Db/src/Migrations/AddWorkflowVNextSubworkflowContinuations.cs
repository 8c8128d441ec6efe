/*
 * Adds five nullable columns to workflow_vnext_runs that tie a sub-workflow run to the parent run,
 * node, attempt and published version that launched it. A rule requires the five to be either all
 * null or all set and well-formed on a 'sub-workflow' run. A filtered unique index allows one
 * child per parent attempt. SQLite enforces the rule through insert and update triggers, because
 * its ALTER TABLE cannot add a CHECK constraint; other providers get a real CHECK. Down refuses to
 * run while any linked run is live, then removes the index, the rule and the columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261008170000_AddWorkflowVNextSubworkflowContinuations")]
public partial class AddWorkflowVNextSubworkflowContinuations : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Run and version ids are capped at 200 characters and node ids at 80, matching the length
        // bounds in the rule below.
        migrationBuilder.AddColumn<string>("SubworkflowParentRunId", "workflow_vnext_runs", "TEXT", maxLength: 200, nullable: true);
        migrationBuilder.AddColumn<string>("SubworkflowParentNodeId", "workflow_vnext_runs", "TEXT", maxLength: 80, nullable: true);
        migrationBuilder.AddColumn<int>("SubworkflowParentAttemptNumber", "workflow_vnext_runs", "INTEGER", nullable: true);
        migrationBuilder.AddColumn<string>("SubworkflowParentExecutionSourceKind", "workflow_vnext_runs", "TEXT", maxLength: 32, nullable: true);
        migrationBuilder.AddColumn<string>("SubworkflowParentExecutionSourceId", "workflow_vnext_runs", "TEXT", maxLength: 200, nullable: true);

        // Either all five parent columns are null, or every one is set and valid. For example, a
        // parent id of "wrun_a" (6 characters, prefix 'wrun_') passes, but "wrun_" alone fails the
        // 6–200 length check. The attempt must be at least 1, and the source id must start with
        // 'wver_'.
        const string parentConstraintSql = """
            ("SubworkflowParentRunId" IS NULL AND "SubworkflowParentNodeId" IS NULL AND "SubworkflowParentAttemptNumber" IS NULL AND "SubworkflowParentExecutionSourceKind" IS NULL AND "SubworkflowParentExecutionSourceId" IS NULL) OR ("TriggerKind" = 'sub-workflow' AND "SubworkflowParentRunId" IS NOT NULL AND length("SubworkflowParentRunId") BETWEEN 6 AND 200 AND substr("SubworkflowParentRunId", 1, 5) = 'wrun_' AND "SubworkflowParentNodeId" IS NOT NULL AND length("SubworkflowParentNodeId") BETWEEN 1 AND 80 AND "SubworkflowParentAttemptNumber" IS NOT NULL AND "SubworkflowParentAttemptNumber" >= 1 AND "SubworkflowParentExecutionSourceKind" IS NOT NULL AND "SubworkflowParentExecutionSourceKind" = 'published-version' AND "SubworkflowParentExecutionSourceId" IS NOT NULL AND length("SubworkflowParentExecutionSourceId") BETWEEN 6 AND 200 AND substr("SubworkflowParentExecutionSourceId", 1, 5) = 'wver_')
            """;
        if (ActiveProvider == "Microsoft.EntityFrameworkCore.Sqlite")
        {
            var unqualifiedConstraintSql = parentConstraintSql;
            // SQLite triggers must read the incoming row through NEW, so each quoted column name
            // in the rule becomes, for example, NEW."TriggerKind". Matching on the quoted name
            // keeps one column's replacement from touching another.
            foreach (var column in new[]
                     {
                         "TriggerKind",
                         "SubworkflowParentRunId",
                         "SubworkflowParentNodeId",
                         "SubworkflowParentAttemptNumber",
                         "SubworkflowParentExecutionSourceKind",
                         "SubworkflowParentExecutionSourceId"
                     })
            {
                unqualifiedConstraintSql = unqualifiedConstraintSql.Replace(
                    $"\"{column}\"",
                    $"NEW.\"{column}\"",
                    StringComparison.Ordinal);
            }

            // COALESCE treats an unknown (NULL) result as a failure, so the triggers reject rows
            // where the CHECK would not. Both triggers abort with the constraint's name as the
            // message. The update trigger fires only when one of the six listed columns appears in
            // the UPDATE.
            migrationBuilder.Sql($$"""
                CREATE TRIGGER "TR_workflow_vnext_runs_subworkflow_parent_insert"
                BEFORE INSERT ON "workflow_vnext_runs"
                WHEN NOT COALESCE(({{unqualifiedConstraintSql}}), 0)
                BEGIN
                    SELECT RAISE(ABORT, 'CK_workflow_vnext_runs_subworkflow_parent');
                END;
                CREATE TRIGGER "TR_workflow_vnext_runs_subworkflow_parent_update"
                BEFORE UPDATE OF "TriggerKind", "SubworkflowParentRunId", "SubworkflowParentNodeId",
                    "SubworkflowParentAttemptNumber", "SubworkflowParentExecutionSourceKind",
                    "SubworkflowParentExecutionSourceId" ON "workflow_vnext_runs"
                WHEN NOT COALESCE(({{unqualifiedConstraintSql}}), 0)
                BEGIN
                    SELECT RAISE(ABORT, 'CK_workflow_vnext_runs_subworkflow_parent');
                END;
                """, suppressTransaction: false);
        }
        else
        {
            // The same expression becomes a table CHECK constraint, trimmed of surrounding
            // whitespace.
            migrationBuilder.AddCheckConstraint(
                "CK_workflow_vnext_runs_subworkflow_parent",
                "workflow_vnext_runs",
                parentConstraintSql.Trim());
        }

        // Each parent attempt at a node can own at most one child run per account. The filter
        // leaves top-level runs, whose parent columns are all null, out of the index.
        migrationBuilder.CreateIndex(
            "IX_workflow_vnext_runs_subworkflow_parent_attempt",
            "workflow_vnext_runs",
            ["AccountId", "SubworkflowParentRunId", "SubworkflowParentNodeId", "SubworkflowParentAttemptNumber"],
            unique: true,
            filter: "\"SubworkflowParentRunId\" IS NOT NULL");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        if (ActiveProvider == "Microsoft.EntityFrameworkCore.Sqlite")
        {
            // SQLite has no procedural RAISE outside triggers, so this guard inserts 1 into a temp
            // table whose CHECK allows only 0. Any live relationship (an unfinished child, a
            // parent missing from the same account, or an unfinished parent) makes the insert fail
            // and aborts Down before anything is dropped.
            migrationBuilder.Sql("""
                CREATE TEMP TABLE "__workflow_vnext_subworkflow_downgrade_guard" (
                    "HasLiveRelationship" INTEGER NOT NULL CHECK ("HasLiveRelationship" = 0));
                INSERT INTO "__workflow_vnext_subworkflow_downgrade_guard" ("HasLiveRelationship")
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM "workflow_vnext_runs" child
                    LEFT JOIN "workflow_vnext_runs" parent
                        ON parent."AccountId" = child."AccountId"
                        AND parent."Id" = child."SubworkflowParentRunId"
                    WHERE child."SubworkflowParentRunId" IS NOT NULL
                        AND (child."FinishedAt" IS NULL OR parent."Id" IS NULL OR parent."FinishedAt" IS NULL))
                    THEN 1 ELSE 0 END;
                DROP TABLE "__workflow_vnext_subworkflow_downgrade_guard";
                """);
            // The triggers reference the parent columns, so they are dropped before those columns.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"TR_workflow_vnext_runs_subworkflow_parent_update\";");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"TR_workflow_vnext_runs_subworkflow_parent_insert\";");
        }
        else if (ActiveProvider == "Npgsql.EntityFrameworkCore.PostgreSQL")
        {
            // PostgreSQL runs the same live-relationship query in a DO block and raises an
            // exception to stop the downgrade.
            migrationBuilder.Sql("""
                DO $$
                BEGIN
                    IF EXISTS (
                        SELECT 1 FROM "workflow_vnext_runs" child
                        LEFT JOIN "workflow_vnext_runs" parent
                            ON parent."AccountId" = child."AccountId"
                            AND parent."Id" = child."SubworkflowParentRunId"
                        WHERE child."SubworkflowParentRunId" IS NOT NULL
                            AND (child."FinishedAt" IS NULL OR parent."Id" IS NULL OR parent."FinishedAt" IS NULL))
                    THEN
                        RAISE EXCEPTION 'workflow_vnext_subworkflow_downgrade_would_orphan_live_child';
                    END IF;
                END $$;
                """);
        }
        else
        {
            // Any other provider throws here, before any index, constraint or column is removed.
            throw new System.NotSupportedException(
                $"Subworkflow continuation downgrade is unsupported for provider '{ActiveProvider}'.");
        }

        // The index covers the parent columns, so it must go before the columns are dropped.
        migrationBuilder.DropIndex(
            "IX_workflow_vnext_runs_subworkflow_parent_attempt",
            "workflow_vnext_runs");
        // On SQLite the rule exists only as the triggers removed above, so there is no constraint
        // to drop.
        if (ActiveProvider != "Microsoft.EntityFrameworkCore.Sqlite")
        {
            migrationBuilder.DropCheckConstraint(
                "CK_workflow_vnext_runs_subworkflow_parent",
                "workflow_vnext_runs");
        }
        if (ActiveProvider == "Microsoft.EntityFrameworkCore.Sqlite")
        {
            // On SQLite each column is dropped with a direct ALTER TABLE statement, and the return
            // skips the provider-neutral drops below.
            migrationBuilder.Sql("ALTER TABLE \"workflow_vnext_runs\" DROP COLUMN \"SubworkflowParentRunId\";");
            migrationBuilder.Sql("ALTER TABLE \"workflow_vnext_runs\" DROP COLUMN \"SubworkflowParentNodeId\";");
            migrationBuilder.Sql("ALTER TABLE \"workflow_vnext_runs\" DROP COLUMN \"SubworkflowParentAttemptNumber\";");
            migrationBuilder.Sql("ALTER TABLE \"workflow_vnext_runs\" DROP COLUMN \"SubworkflowParentExecutionSourceKind\";");
            migrationBuilder.Sql("ALTER TABLE \"workflow_vnext_runs\" DROP COLUMN \"SubworkflowParentExecutionSourceId\";");
            return;
        }

        // Only PostgreSQL reaches this point, because every other non-SQLite provider has already
        // thrown.
        migrationBuilder.DropColumn("SubworkflowParentRunId", "workflow_vnext_runs");
        migrationBuilder.DropColumn("SubworkflowParentNodeId", "workflow_vnext_runs");
        migrationBuilder.DropColumn("SubworkflowParentAttemptNumber", "workflow_vnext_runs");
        migrationBuilder.DropColumn("SubworkflowParentExecutionSourceKind", "workflow_vnext_runs");
        migrationBuilder.DropColumn("SubworkflowParentExecutionSourceId", "workflow_vnext_runs");
    }
}
