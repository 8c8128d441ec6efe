/*
 * Reverts the workflow package migration by dropping its import and export tables. Before dropping
 * them, it runs a provider-specific check that aborts the downgrade if either table holds any row.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
public sealed partial class AddWorkflowPackagePersistence : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        if (string.Equals(ActiveProvider, "Microsoft.EntityFrameworkCore.Sqlite", StringComparison.Ordinal))
        {
            // When either table has rows, the SELECT yields 0, the CHECK on the temp column
            // rejects the insert, and the migration fails. Empty tables yield 1, and the guard
            // table is dropped.
            migrationBuilder.Sql("""
                CREATE TEMP TABLE "__workflow_package_downgrade_guard" (
                    "IsEmpty" INTEGER NOT NULL CHECK ("IsEmpty" = 1));
                INSERT INTO "__workflow_package_downgrade_guard" ("IsEmpty")
                SELECT CASE WHEN EXISTS (SELECT 1 FROM "workflow_package_imports")
                    OR EXISTS (SELECT 1 FROM "workflow_package_exports") THEN 0 ELSE 1 END;
                DROP TABLE "__workflow_package_downgrade_guard";
                """);
        }
        else if (string.Equals(ActiveProvider, "Npgsql.EntityFrameworkCore.PostgreSQL", StringComparison.Ordinal))
        {
            // RAISE EXCEPTION aborts the migration with a named error when either table has rows.
            migrationBuilder.Sql("""
                DO $$
                BEGIN
                    IF EXISTS (SELECT 1 FROM "workflow_package_imports")
                        OR EXISTS (SELECT 1 FROM "workflow_package_exports")
                    THEN
                        RAISE EXCEPTION 'workflow_package_downgrade_would_delete_data';
                    END IF;
                END $$;
                """);
        }
        else
        {
            // Any other provider throws before a drop is queued, so both tables stay in place.
            throw new NotSupportedException(
                $"Workflow package downgrade is unsupported for provider '{ActiveProvider}'.");
        }

        // The drops are queued after the guard SQL, so they run only once the emptiness check has
        // passed.
        migrationBuilder.DropTable("workflow_package_imports");

        migrationBuilder.DropTable("workflow_package_exports");
    }
}
