/*
 * Blocks every UPDATE on workflow_vnext_log_records with a database trigger, so stored log records
 * stay as inserted; PostgreSQL gets its trigger SQL from the shared generator constant, and other
 * providers get an inline trigger.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261005233900_RestoreWorkflowVNextLogImmutability")]
public sealed partial class RestoreWorkflowVNextLogImmutability : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        if (migrationBuilder.IsNpgsql())
        {
            migrationBuilder.Sql(CellNpgsqlMigrationsSqlGenerator.LogRecordsImmutableTriggerSql);
            // Returning here keeps the inline trigger text from also running on PostgreSQL.
            return;
        }

        // IF NOT EXISTS lets this run where the trigger already exists; RAISE(ABORT) fails the
        // update with log_record_immutable.
        migrationBuilder.Sql("""
            CREATE TRIGGER IF NOT EXISTS TR_workflow_vnext_log_records_immutable
            BEFORE UPDATE ON workflow_vnext_log_records
            BEGIN
                SELECT RAISE(ABORT, 'log_record_immutable');
            END;
            """);
    }

    /// <summary>
    /// Down is empty, so rolling back leaves the trigger in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
