/*
 * Adds an optional workspace-root column to execution grants, limited by a check constraint, and
 * refuses to be rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace Dramenex.Cell.Db.Migrations;
[DbContext(typeof(CellDbContext))]
[Migration("20261010160000_AddExecutionNativeDeclaredWorkspaceRoot")]
public partial class AddExecutionNativeDeclaredWorkspaceRoot : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>("DeclaredWorkspaceRoot", "workflow_run_execution_grants", "TEXT", maxLength: 4096, nullable: true);
        // A value may be set only when Purpose is 'native-work', and must be 1 to 4096 characters
        // long, so an empty string is rejected; a null is allowed for any purpose.
        migrationBuilder.AddCheckConstraint("CK_workflow_run_execution_grants_declared_workspace_root", "workflow_run_execution_grants", "(\"DeclaredWorkspaceRoot\" IS NULL OR (\"Purpose\" = 'native-work' AND length(\"DeclaredWorkspaceRoot\") BETWEEN 1 AND 4096))");
    }
    /// <summary>
    /// Reverting past this migration throws instead of dropping the column.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException("native_declared_workspace_roots_require_retained_schema");
}
