/*
 * Adds nullable retry-identity columns to the retry schedule and node attempt tables, plus a
 * filtered unique index over the attempt columns. Down is guarded: it first runs provider-specific
 * SQL that aborts when any of the four columns holds a value, and only then drops the index and
 * columns. SQLite and Npgsql are handled; any other provider throws.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20261007120000_AddWorkflowVNextRetrySubgraphIdentity")]
    public sealed partial class AddWorkflowVNextRetrySubgraphIdentity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing durable projections deliberately remain NULL. Only future retry
            // schedules/attempts populate this subgraph member identity, so historical
            // replay and completion behavior cannot be retroactively amplified.
            migrationBuilder.AddColumn<string>(
                name: "FailedNodeId",
                table: "workflow_vnext_retry_schedules",
                type: "TEXT",
                maxLength: 80,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FailedAttemptId",
                table: "workflow_vnext_retry_schedules",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // RetryScheduleId and RetryIteration together form the retry group key that the unique
            // index below is built on.
            migrationBuilder.AddColumn<string>(
                name: "RetryScheduleId",
                table: "workflow_vnext_node_attempts",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // Unlike the text columns, this integer column has no maxLength.
            migrationBuilder.AddColumn<int>(
                name: "RetryIteration",
                table: "workflow_vnext_node_attempts",
                type: "INTEGER",
                nullable: true);

            // Allows one attempt per node for each schedule iteration within an account and run.
            // For example, two rows with the same AccountId, RunId, schedule "s1", iteration 1 and
            // node "n" conflict, but iteration 2 does not. Rows where either retry column is NULL,
            // including every existing row, are excluded from the index.
            migrationBuilder.CreateIndex(
                name: "IX_workflow_vnext_attempts_retry_group_member",
                table: "workflow_vnext_node_attempts",
                columns: new[] { "AccountId", "RunId", "RetryScheduleId", "RetryIteration", "NodeId" },
                unique: true,
                filter: "\"RetryScheduleId\" IS NOT NULL AND \"RetryIteration\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Retry identities are durable audit/recovery evidence, not disposable runtime
            // notification data. Once any minted value exists, rollback is unsafe because
            // dropping it would orphan recovery events while leaving run-local retry history
            // without its replay-critical attempted-subgraph identity. Fail closed instead.
            const string message = "Retry subgraph identities are durable execution history and cannot be rolled back while present.";
            // A null ActiveProvider makes both checks false, which falls through to the throw.
            if (ActiveProvider?.Contains("Sqlite", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                // SQLite has no RAISE outside triggers, so a CHECK constraint does the failing.
                // The INSERT writes 0 when any identity value exists, which violates the CHECK and
                // aborts the migration. Otherwise it writes 1 and the temp table is dropped.
                migrationBuilder.Sql(@"CREATE TEMP TABLE ""__wf_retry_identity_rollback_guard"" (
    ""Allowed"" INTEGER NOT NULL CHECK (""Allowed"" = 1)
);
INSERT INTO ""__wf_retry_identity_rollback_guard"" (""Allowed"")
SELECT CASE WHEN EXISTS (
    SELECT 1 FROM ""workflow_vnext_retry_schedules""
    WHERE ""FailedNodeId"" IS NOT NULL OR ""FailedAttemptId"" IS NOT NULL
) OR EXISTS (
    SELECT 1 FROM ""workflow_vnext_node_attempts""
    WHERE ""RetryScheduleId"" IS NOT NULL OR ""RetryIteration"" IS NOT NULL
) THEN 0 ELSE 1 END;
DROP TABLE ""__wf_retry_identity_rollback_guard"";");
            }
            else if (ActiveProvider?.Contains("Npgsql", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                // The message is spliced into a single-quoted SQL literal, so it must never
                // contain a single quote.
                migrationBuilder.Sql(@"DO $retry_identity_guard$
BEGIN
    IF EXISTS (
        SELECT 1 FROM ""workflow_vnext_retry_schedules""
        WHERE ""FailedNodeId"" IS NOT NULL OR ""FailedAttemptId"" IS NOT NULL
    ) OR EXISTS (
        SELECT 1 FROM ""workflow_vnext_node_attempts""
        WHERE ""RetryScheduleId"" IS NOT NULL OR ""RetryIteration"" IS NOT NULL
    ) THEN
        RAISE EXCEPTION '" + message + @"';
    END IF;
END
$retry_identity_guard$;");
            }
            else
            {
                // Throws before any schema change, so rollback fails even on empty tables for
                // unrecognised providers.
                throw new NotSupportedException(message);
            }

            // The index covers two of the columns dropped below, so it is removed first.
            migrationBuilder.DropIndex(
                name: "IX_workflow_vnext_attempts_retry_group_member",
                table: "workflow_vnext_node_attempts");

            // These drops run only after the guard has passed, so every value removed is NULL.
            migrationBuilder.DropColumn(
                name: "FailedNodeId",
                table: "workflow_vnext_retry_schedules");

            migrationBuilder.DropColumn(
                name: "FailedAttemptId",
                table: "workflow_vnext_retry_schedules");

            migrationBuilder.DropColumn(
                name: "RetryScheduleId",
                table: "workflow_vnext_node_attempts");

            migrationBuilder.DropColumn(
                name: "RetryIteration",
                table: "workflow_vnext_node_attempts");
        }
    }
}
