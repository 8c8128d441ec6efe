/*
 * Schema migration that puts a unique constraint on four columns of workflow_vnext_runs and
 * removes it on rollback. On SQLite, the rollback also recreates a trigger that blocks updates to
 * workflow_vnext_log_records.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20261005231623_AddWorkflowVNextRunSourceLogPrincipalKey")]
    public partial class AddWorkflowVNextRunSourceLogPrincipalKey : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows may not share the same combination of AccountId, Id, ExecutionSourceKind and
            // ExecutionSourceId, so an insert or update that would duplicate one fails.
            migrationBuilder.AddUniqueConstraint(
                name: "AK_workflow_vnext_runs_AccountId_Id_ExecutionSourceKind_ExecutionSourceId",
                table: "workflow_vnext_runs",
                columns: new[] { "AccountId", "Id", "ExecutionSourceKind", "ExecutionSourceId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The name must match the one used in Up exactly, or the drop will not find the
            // constraint.
            migrationBuilder.DropUniqueConstraint(
                name: "AK_workflow_vnext_runs_AccountId_Id_ExecutionSourceKind_ExecutionSourceId",
                table: "workflow_vnext_runs");

            // Restore the immutability trigger that the SQLite-rebuild path
            // would have cascade-dropped alongside the original table.
            if (migrationBuilder.ActiveProvider == "Microsoft.EntityFrameworkCore.Sqlite")
            {
                // IF NOT EXISTS makes this a no-op when the trigger survived. RAISE(ABORT) fails
                // every UPDATE on the table with the message log_record_immutable.
                migrationBuilder.Sql(
                    """
                    CREATE TRIGGER IF NOT EXISTS TR_workflow_vnext_log_records_immutable
                    BEFORE UPDATE ON workflow_vnext_log_records
                    BEGIN
                        SELECT RAISE(ABORT, 'log_record_immutable');
                    END;
                    """);
            }
        }
    }
}
