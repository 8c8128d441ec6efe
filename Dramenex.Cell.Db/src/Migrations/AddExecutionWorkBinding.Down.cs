/*
 * Blocks rolling back this migration, since Down throws instead of recording any schema
 * operations.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

public partial class AddExecutionWorkBinding : Migration
{
    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Nothing is added to migrationBuilder first, so the rollback stops before any change.
        throw new NotSupportedException("execution_foundation_downgrade_requires_retained_schema");
    }
}
