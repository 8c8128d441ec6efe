/*
 * Makes this migration irreversible: its EF Core rollback step throws rather than reverting the
 * schema.
 */
using System;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

public partial class AddExecutionNativeControllerRecovery : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Every rollback attempt fails here and leaves the schema unchanged.
        throw new NotSupportedException("native_live_scope_challenges_require_retained_schema");
    }
}
